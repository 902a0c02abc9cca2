using System;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Conversions between bytes and hexadecimal text.
	/// </summary>
	public static class CardHex
	{
		/// <summary>
		/// Two upper-case hex digits, e.g. "0A".
		/// </summary>
		public static string FromByte(byte b)
		{
			return b.ToString("X2");
		}

		/// <summary>
		/// Four upper-case hex digits of the low 16 bits, e.g. "6A82".
		/// </summary>
		public static string FromWord(int n)
		{
			return (n & 0xFFFF).ToString("X4");
		}

		/// <summary>
		/// The bytes as upper-case hex digits without separators; null gives "".
		/// </summary>
		public static string FromByteArray(byte[] vb)
		{
			if (vb == null)
				return "";
			StringBuilder sb = new StringBuilder(vb.Length * 2);
			foreach (byte b in vb)
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>
		/// A readable trace of the bytes: printable ASCII characters as they are, others as '.'.
		/// </summary>
		public static string DataToTrace(byte[] vb)
		{
			if (vb == null)
				return "";
			StringBuilder sb = new StringBuilder(vb.Length);
			foreach (byte b in vb)
				sb.Append((b >= 0x20 && b < 0x7F) ? (char) b : '.');
			return sb.ToString();
		}

		/// <summary>
		/// True if nLength bytes of both arrays are equal from the given offsets.
		/// </summary>
		public static bool IsEqual(byte[] vbA, int nOffsetA, byte[] vbB, int nOffsetB, int nLength)
		{
			if (vbA == null || vbB == null)
				throw new ArgumentNullException();
			if (nOffsetA < 0 || nOffsetB < 0 || nLength < 0 || nOffsetA + nLength > vbA.Length || nOffsetB + nLength > vbB.Length)
				return false;
			for (int i = 0; i < nLength; i++)
				if (vbA[nOffsetA + i] != vbB[nOffsetB + i])
					return false;
			return true;
		}

		/// <summary>
		/// Converts an even number of hex digits to bytes, e.g. "3F00" to 3F 00.
		/// </summary>
		public static byte[] ToByteArray(string sHex)
		{
			if (sHex == null)
				throw new ArgumentNullException();
			byte[] vb = new byte[sHex.Length / 2];
			ToByteArray(sHex, vb, 0);
			return vb;
		}

		/// <summary>
		/// Converts an even number of hex digits to bytes written into vbBuffer from nOffset on.
		/// </summary>
		public static void ToByteArray(string sHex, byte[] vbBuffer, int nOffset)
		{
			if (sHex == null || vbBuffer == null)
				throw new ArgumentNullException();
			if ((sHex.Length & 1) != 0)
				throw new FormatException();
			if (nOffset < 0 || nOffset + sHex.Length / 2 > vbBuffer.Length)
				throw new ArgumentOutOfRangeException();
			for (int i = 0; i < sHex.Length; i += 2)
				vbBuffer[nOffset + i / 2] = (byte) ((Digit(sHex[i]) << 4) | Digit(sHex[i + 1]));
		}

		private static int Digit(char c)
		{
			if (c >= '0' && c <= '9')
				return c - '0';
			if (c >= 'A' && c <= 'F')
				return c - 'A' + 10;
			if (c >= 'a' && c <= 'f')
				return c - 'a' + 10;
			throw new FormatException();
		}
	}
}
