using System;

namespace Tallelio.PKI
{
	public enum PublicKeyAlgorithm
	{
		DSA,
		RSA
	}

	/// <summary>
	/// Writes the numbers of a public key in the key's wire format.
	/// </summary>
	public interface IKeyWriter
	{
		void Write(BigInteger data);
	}

	public interface IVerifier
	{
		void Verify(byte[] data, byte[] expecteddata);
	}

	public class VerifyException : Exception
	{
		public VerifyException(string msg) : base(msg)
		{
		}
	}

	/// <summary>
	/// A non-negative big number over System.Numerics.BigInteger.
	/// </summary>
	public class BigInteger
	{
		System.Numerics.BigInteger _value;

		BigInteger(System.Numerics.BigInteger value)
		{
			_value = value;
		}

		/// <summary>
		/// From unsigned big-endian bytes.
		/// </summary>
		public BigInteger(byte[] data)
		{
			byte[] le = new byte[data.Length + 1];
			for(int i=0; i<data.Length; i++)
				le[i] = data[data.Length - 1 - i];
			_value = new System.Numerics.BigInteger(le);
		}

		/// <summary>
		/// Unsigned big-endian bytes, with a leading zero where the top bit is set, as an mpint.
		/// </summary>
		public byte[] GetBytes()
		{
			byte[] b = _value.ToByteArray();
			Array.Reverse(b);
			return b;
		}

		public BigInteger modPow(BigInteger exp, BigInteger mod)
		{
			return new BigInteger(System.Numerics.BigInteger.ModPow(_value, exp._value, mod._value));
		}

		public BigInteger modInverse(BigInteger mod)
		{
			System.Numerics.BigInteger a = _value % mod._value, m = mod._value, x = 0, x1 = 1;
			while(a != 0)
			{
				System.Numerics.BigInteger q = m / a, t = m - q * a;
				m = a; a = t;
				t = x - q * x1; x = x1; x1 = t;
			}
			if(m != 1)
				throw new ArithmeticException("no inverse");
			return new BigInteger(x < 0 ? x + mod._value : x);
		}

		public static BigInteger operator *(BigInteger a, BigInteger b)
		{
			return new BigInteger(a._value * b._value);
		}

		public static BigInteger operator %(BigInteger a, BigInteger b)
		{
			return new BigInteger(a._value % b._value);
		}

		public static bool operator ==(BigInteger a, BigInteger b)
		{
			return Equals(a, b);
		}

		public static bool operator !=(BigInteger a, BigInteger b)
		{
			return !Equals(a, b);
		}

		public override bool Equals(object o)
		{
			return o is BigInteger && ((BigInteger)o)._value == _value;
		}

		public override int GetHashCode()
		{
			return _value.GetHashCode();
		}
	}
}
