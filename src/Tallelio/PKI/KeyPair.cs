/*
 * Defines abstract key-pair and public-key types and a DSA public key that holds p, g, q and y.
 * The DSA key serializes its parameters through an IKeyWriter and checks signatures against a
 * given message value.
 */
using System;

namespace Tallelio.PKI
{
	public abstract class KeyPair 
	{
		protected KeyPair(){}
		public abstract PublicKey PublicKey {get;}
		public abstract PublicKeyAlgorithm Algorithm {get;}
	}

	public abstract class PublicKey
	{
		public abstract void WriteTo(IKeyWriter writer);
		public abstract PublicKeyAlgorithm Algorithm {get;}
	}

	public class DSAPublicKey : PublicKey, IVerifier
	{
		internal BigInteger _p;
		internal BigInteger _g;
		internal BigInteger _q;
		internal BigInteger _y;

		public DSAPublicKey(BigInteger p, BigInteger g, BigInteger q, BigInteger y)
		{
			_p = p;
			_g = g;
			_q = q;
			_y = y;
		}

		public override PublicKeyAlgorithm Algorithm {get{return PublicKeyAlgorithm.DSA;}}
		public BigInteger P {get{return _p;}}
		public BigInteger Q {get{return _q;}}
		public BigInteger G {get{return _g;}}
		public BigInteger Y {get{return _y;}}

		public override void WriteTo(IKeyWriter writer)
		{
			// Write order is p, q, g, y, which differs from the constructor order p, g, q, y, so a
			// reader must follow this order.
			writer.Write(_p);
			writer.Write(_q);
			writer.Write(_g);
			writer.Write(_y);
		}

		public void Verify(byte[] data, byte[] expecteddata)
		{
			// The signature is split at its midpoint: 40 bytes give r from bytes 0–19 and s from
			// bytes 20–39, and an odd length drops the last byte.
			byte[] r = new byte[data.Length / 2]; 
			byte[] s = new byte[data.Length / 2]; 
			System.Array.Copy(data, 0, r, 0, r.Length);
			System.Array.Copy(data, r.Length, s, 0, s.Length);

			BigInteger b_r = new BigInteger(r);
			BigInteger b_s = new BigInteger(s);

			BigInteger w = b_s.modInverse(_q);
			BigInteger v = new BigInteger(expecteddata) * w % _q;
			BigInteger u = b_r * w % _q;
			// Verification passes only when ((g^v · y^u) mod p) mod q equals r; any mismatch
			// throws VerifyException.
			BigInteger v1 = _g.modPow(v, _p) * _y.modPow(u, _p) % _p % _q;
			if(v1 != b_r)
				throw new VerifyException("Failed to verify");
		}
	}
}
