/*
 * Checks the device crypto wrappers against the framework. The DES provider must yield ciphertext
 * that the framework's DES decrypts, and DSAPublicKey must accept a framework-made signature and
 * reject one with a flipped bit.
 */
using System.Security.Cryptography;
using Tallelio.PKI;
using Xunit;

namespace zaTelnet.Tests
{
	public class CryptoTests
	{
		[Fact]
		public void DesRoundTripIsRealDes()
		{
			OpenNETCF.Security.Cryptography.DESCryptoServiceProvider des = new OpenNETCF.Security.Cryptography.DESCryptoServiceProvider();
			byte[] plain = System.Text.Encoding.ASCII.GetBytes("attack at dawn");
			byte[] c = des.EncryptValue(plain);
			// The 14 plain bytes are padded to two 8-byte DES blocks.
			Assert.Equal(16, c.Length);
			Assert.Equal(plain, des.DecryptValue(c));
			Assert.NotEqual(des.Key, new OpenNETCF.Security.Cryptography.DESCryptoServiceProvider().Key);
			System.Security.Cryptography.DES sys = System.Security.Cryptography.DES.Create();
			// The framework decrypting with the same key and IV shows the cipher is standard
			// DES-CBC.
			Assert.Equal(plain, sys.CreateDecryptor(des.Key, des.IV).TransformFinalBlock(c, 0, c.Length));
		}

		[Fact]
		public void DsaVerifiesFrameworkSignature()
		{
			DSA dsa = DSA.Create();
			DSAParameters p = dsa.ExportParameters(false);
			byte[] hash = SHA1.Create().ComputeHash(new byte[] { 1, 2, 3 });
			byte[] sig = dsa.CreateSignature(hash);
			DSAPublicKey key = new DSAPublicKey(new BigInteger(p.P), new BigInteger(p.G), new BigInteger(p.Q), new BigInteger(p.Y));
			// Verify returns nothing; passing means it did not throw.
			key.Verify(sig, hash);
			sig[5] ^= 1;
			Assert.Throws<VerifyException>(() => key.Verify(sig, hash));
		}
	}
}
