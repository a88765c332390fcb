using System;
using System.Numerics;

namespace ValvoVia.Crypto
{
	// A signed big integer as SSH's mpint carries it (two's complement, big-endian).
	public class IChBigInteger
	{
		private readonly BigInteger m_Value;

		public IChBigInteger()
		{
			m_Value = BigInteger.Zero;
		}

		public IChBigInteger(byte[] ARR_btBigEndian)
		{
			m_Value = new BigInteger(ARR_btBigEndian, isUnsigned: false, isBigEndian: true);
		}

		// The mpint encoding: no bytes for zero, else the shortest two's complement form.
		public byte[] ToByteArray() => m_Value.IsZero ? Array.Empty<byte>() : m_Value.ToByteArray(isUnsigned: false, isBigEndian: true);

		public static bool IsEqual(byte[] ARR_btValue_1, byte[] ARR_btValue_2, bool bIgnoreLeadingZeros)
		{
			ReadOnlySpan<byte> Value_1 = ARR_btValue_1 ?? Array.Empty<byte>(), Value_2 = ARR_btValue_2 ?? Array.Empty<byte>();
			if (bIgnoreLeadingZeros)
			{
				Value_1 = Value_1.TrimStart((byte)0);
				Value_2 = Value_2.TrimStart((byte)0);
			}
			return Value_1.SequenceEqual(Value_2);
		}
	}
}
