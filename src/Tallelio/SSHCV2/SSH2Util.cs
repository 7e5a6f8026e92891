/*
 * Maps a PublicKeyAlgorithm value to its SSH2 name, "ssh-dss" for DSA or "ssh-rsa" for RSA, and
 * throws SSHException for any other value.
 */
using Tallelio;
using Tallelio.PKI;
using Tallelio.SSHC;

namespace Tallelio.SSHCV2
{
	/// <summary>
	/// Utility functions for SSH2
	/// </summary>
	internal class SSH2Util : SSHUtil
	{
		public static string PublicKeyAlgorithmName(PublicKeyAlgorithm algorithm)
		{
			switch(algorithm){
				case PublicKeyAlgorithm.DSA:
					return "ssh-dss";
				case PublicKeyAlgorithm.RSA:
					return "ssh-rsa";
				default:
					throw new SSHException("unknown HostKeyAlgorithm " + algorithm);
			}
		}		
	}
}
