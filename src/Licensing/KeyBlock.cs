using System;
using System.Numerics;

namespace Licensing
{
	internal partial class HardwareIdentifier
	{
		/// <summary>
		/// An unsigned number of 32-bit words, least significant first; BigInteger does the
		/// arithmetic.
		/// </summary>
		internal partial class KeyBlock
		{
			internal enum Sign
			{
				Negative = -1,
				Zero = 0,
				Positive = 1
			}

			/// <summary>
			/// Reads big-endian bytes, as RSA parameters and signatures carry them.
			/// </summary>
			public KeyBlock(byte[] data) : this(Sign.Positive, (uint)Math.Max(1, (data.Length + 3) / 4))
			{
				for (int i = 0; i < data.Length; i++)
				{
					words[i / 4] |= (uint)data[data.Length - 1 - i] << (8 * (i % 4));
				}
				while (wordCount > 1 && words[wordCount - 1] == 0) wordCount--;
			}

			/// <summary>
			/// Big-endian bytes without leading zeros; zero is a single 0 byte.
			/// </summary>
			public byte[] GetBytes()
			{
				byte[] bytes = new byte[wordCount * 4];
				for (int i = 0; i < bytes.Length; i++)
				{
					bytes[bytes.Length - 1 - i] = (byte)(words[i / 4] >> (8 * (i % 4)));
				}
				int skip = 0;
				while (skip < bytes.Length - 1 && bytes[skip] == 0) skip++;
				byte[] result = new byte[bytes.Length - skip];
				Array.Copy(bytes, skip, result, 0, result.Length);
				return result;
			}

			public KeyBlock ModPow(KeyBlock exponent, KeyBlock modulus)
			{
				byte[] bytes = BigInteger.ModPow(ToBigInteger(), exponent.ToBigInteger(), modulus.ToBigInteger()).ToByteArray();
				Array.Reverse(bytes);
				return new KeyBlock(bytes);
			}

			public static bool operator >=(KeyBlock left, KeyBlock right)
			{
				return left.ToBigInteger() >= right.ToBigInteger();
			}

			public static bool operator <=(KeyBlock left, KeyBlock right)
			{
				return left.ToBigInteger() <= right.ToBigInteger();
			}

			private BigInteger ToBigInteger()
			{
				byte[] bytes = GetBytes();
				Array.Reverse(bytes);
				// A trailing zero byte keeps the value unsigned.
				Array.Resize(ref bytes, bytes.Length + 1);
				return new BigInteger(bytes);
			}
		}
	}
}
