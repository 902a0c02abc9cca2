using System;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// The <c>CardResponseAPDU</c> 
	/// encapsulates a response-APDU sent by the card
	/// to the card terminal class as defined in ISO/IEC 7816-4.
	/// </summary>
	public class CardResponseAPDU : ICloneable
	{
		#region Public Constants

		/// <summary>
		/// Maximum allowed length of APDUs with short length field.
		/// May contain up to 256 data bytes and 2 status bytes.
		/// </summary>
		public const int MAXSHORTLENGTH = 256 + 2; // 258

		/// <summary>
		/// Maximum allowed length of APDUs with extended length field.
		/// May contain up to 65536 data bytes and 2 status bytes.
		/// </summary>
		public const int MAXEXTENDEDLENGTH = 65536 + 2; // 65538

		/// <summary>
		/// Minimum length of all response-APDUs: 2 status bytes (SW1 and SW2).
		/// </summary>
		public const int MINLENGTH = 2;

		/// <summary>
		/// Maximum length of short length field of response-APDUs.
		/// </summary>
		public const int MAXSHORTLR = 256;

		/// <summary>
		/// Maximum length of extended length field of response-APDUs.
		/// </summary>
		public const int MAXEXTENDEDLR = 65536;

		#endregion



		/// <summary>
		/// The data part of the response-APDU.
		/// </summary>
		private byte[]		m_vbData;

		/// <summary>
		/// The SW1-SW2 part of the response-APDU in one Int32 value.
		/// </summary>
		private int			m_nSW;

		/// <summary>
		/// Creates a new card response object from a SW part.
		/// </summary>
		public CardResponseAPDU(int nSW)
		{
			// The combined status word must fit in two bytes, so 0 to 0xFFFF are accepted; for
			// example, 0x9000 is SW1 = 0x90 and SW2 = 0x00.
			if (nSW < 0 || nSW > 0xFFFF)
			{
				throw new ArgumentOutOfRangeException();
			}
			m_vbData = null;
			m_nSW    = nSW;
		}

		/// <summary>
		/// Creates a new card response object from a data field and a SW part.
		/// </summary>
		public CardResponseAPDU(byte[] vbData, int nSW)
		{
			// This constructor rejects an empty data array, because null data is the only way to
			// represent "no data"; use the status-word-only constructor for a bare status reply.
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			if (vbData.Length == 0 || vbData.Length > MAXEXTENDEDLR)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (nSW < 0 || nSW > 0xFFFF)
			{
				throw new ArgumentOutOfRangeException();
			}
			// The caller's array is stored without copying, so later changes to it show through in
			// this response.
			m_vbData = vbData;
			m_nSW    = nSW;
		}

		/// <summary>
		/// Creates a new card response object
		/// from a part of a data field and a SW part.
		/// </summary>
		public CardResponseAPDU(byte[] vbData, int nOffset, int nLength, int nSW)
		{
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			if (nOffset < 0
			 || nLength <= 0
			 || nLength > MAXEXTENDEDLR
			 || nOffset + nLength > vbData.Length)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (nSW < 0 || nSW > 0xFFFF)
			{
				throw new ArgumentOutOfRangeException();
			}
			// The slice is copied, so the response does not share storage with the caller's
			// buffer.
			m_vbData = new byte[nLength];
			Buffer.BlockCopy(vbData, nOffset, m_vbData, 0, nLength);
			m_nSW = nSW;
		}



		/// <summary>
		/// Clone member of interface ICloneable.
		/// </summary>
		public object Clone()
		{
			// The clone is built from the status word and then given its own copy of the data, so
			// the two objects never share the data array.
			CardResponseAPDU aClone = new CardResponseAPDU(m_nSW);
			if (m_vbData != null)
			{
				aClone.SetData((byte[])m_vbData.Clone());
			}
			return aClone;
		}



		/// <summary>
		/// Returns the card response-APDU from the specified byte array.
		/// The array must contain the whole response-APDU,
		/// containing the status bytes "SW1" and "SW2" at the end.
		/// Support for extended APDUs.
		/// </summary>
		public static CardResponseAPDU ParseBytes(byte[] vbResponseAPDU)
		{
			if (vbResponseAPDU == null)
			{
				throw new ArgumentNullException();
			}
			return ParseBytes(vbResponseAPDU, 0, vbResponseAPDU.Length);
		}

		/// <summary>
		/// Returns the card response-APDU from the specified byte array.
		/// The array is specified by the offset and the length.
		/// Support for extended APDUs.
		/// </summary>
		public static CardResponseAPDU ParseBytes(byte[] vbResponseAPDU,
												  int    nOffset,
												  int    nLength)
		{
			if (vbResponseAPDU == null)
			{
				throw new ArgumentNullException();
			}
			if (nOffset < 0
			 || nLength < 2 || nLength > MAXEXTENDEDLENGTH
			 || nOffset + nLength > vbResponseAPDU.Length)
			{
				throw new ArgumentOutOfRangeException();
			}
			// The status bytes are the last two bytes, high byte first; for example, a reply
			// ending in 0x6A 0x82 gives SW = 0x6A82.
			int nSW = (vbResponseAPDU[nOffset + nLength - 2] << 8)
					+ vbResponseAPDU[nOffset + nLength - 1];

			// A 2-byte reply has no data part and yields null data, not an empty array.
			int nLr = nLength - 2;
			if (nLr > 0)
			{
				byte[] vbData = new byte[nLr];
				Buffer.BlockCopy(vbResponseAPDU, nOffset, vbData, 0, nLr);
				return new CardResponseAPDU(vbData, nSW);
			}
			return new CardResponseAPDU(nSW);
		}

		/// <summary>
		/// Generates the byte array.
		/// </summary>
		public byte[] GenerateBytes()
		{
			// Null data produces a 2-byte array holding only SW1 and SW2.
			int nLr = (m_vbData == null) ? 0 : m_vbData.Length;
			byte[] vbResponseAPDU = new byte[nLr + 2];
			if (nLr > 0)
			{
				Buffer.BlockCopy(m_vbData, 0, vbResponseAPDU, 0, nLr);
			}
			vbResponseAPDU[nLr]     = SW1;
			vbResponseAPDU[nLr + 1] = SW2;
			return vbResponseAPDU;
		}



		/// <summary>
		/// The combined SW1 and SW2 bytes as one Int32 value.
		/// </summary>
		public int SW
		{
			get
			{
				return m_nSW;
			}
			set
			{
				if (value < 0 || value > 0xFFFF)
				{
					throw new ArgumentOutOfRangeException();
				}
				m_nSW = value;
			}
		}

		/// <summary>
		/// The SW1 status byte.
		/// </summary>
		public byte SW1
		{
			get
			{
				return (byte)((m_nSW >> 8) & 0xFF);
			}
			set
			{
				// Only the high byte changes and SW2 is kept; for example, SW 0x6A82 with SW1 set
				// to 0x90 becomes 0x9082.
				m_nSW = (value << 8) + SW2;
			}
		}

		/// <summary>
		/// The SW2 status byte.
		/// </summary>
		public byte SW2
		{
			get
			{
				return (byte)(m_nSW & 0xFF);
			}
			set
			{
				m_nSW = (SW1 << 8) + value;
			}
		}

		/// <summary>
		/// Returns true if the result was SUCCESS.
		/// </summary>
		public bool IsSuccessful
		{
			get
			{
				// Only exactly 0x9000 counts among the 90xx codes, but every 61xx and 9Fxx counts
				// as success regardless of SW2; in ISO/IEC 7816-4, 61xx means more response bytes
				// are available.
				return m_nSW == 0x9000 || SW1 == 0x61 || SW1 == 0x9F;
			}
		}

		/// <summary>
		/// Returns true if the result was a WARNING.
		/// </summary>
		public bool IsWarning
		{
			get
			{
				byte bSW1 = SW1;
				return bSW1 == 0x62 || bSW1 == 0x63;
			}
		}

		/// <summary>
		/// Returns true if the result was an ERROR.
		/// </summary>
		public bool IsError
		{
			get
			{
				byte bSW1 = SW1;
				// This range includes 0x66, which is neither an execution error nor a checking
				// error, so IsError can be true while both sub-checks are false.
				return (bSW1 >= 0x64) && (bSW1 <= 0x6F);
			}
		}

		/// <summary>
		/// Returns true if the result was an EXECUTION ERROR.
		/// </summary>
		public bool IsExecutionError
		{
			get
			{
				byte bSW1 = SW1;
				return bSW1 == 0x64 || bSW1 == 0x65;
			}
		}

		/// <summary>
		/// Returns true if the result was a CHECKING ERROR.
		/// </summary>
		public bool IsCheckingError
		{
			get
			{
				byte bSW1 = SW1;
				return bSW1 >= 0x67 && bSW1 <= 0x6F;
			}
		}



		/// <summary>
		/// Returns the length of the data part of the response-APDU.
		/// </summary>
		public int DataLength
		{
			get
			{
				return m_vbData == null ? 0 : m_vbData.Length;
			}
		}

		/// <summary>
		/// Returns true if the response-APDU is expected with extended
		/// length field.
		/// </summary>
		public bool IsExtended
		{
			get
			{
				// A reply is extended only when its data exceeds 256 bytes; exactly 256 still fits
				// the short form.
				return DataLength > MAXSHORTLR;
			}
		}

		/// <summary>
		/// Returns the data part of the response-APDU as byte array.
		/// </summary>
		public byte[] GetData()
		{
			// This returns the internal array itself, or null when there is no data, so changes to
			// it alter this response.
			return m_vbData;
		}

		/// <summary>
		/// Sets the data part of the response-APDU as byte array.
		/// </summary>
		public void SetData(byte[] vbData)
		{
			// Null is accepted and clears the data, while an empty array is rejected, which keeps
			// null as the single "no data" state.
			if (     vbData != null
				&& (vbData.Length == 0
				 || vbData.Length > MAXEXTENDEDLR))
			{
				throw new ArgumentOutOfRangeException();
			}
			m_vbData = vbData;
		}

		/// <summary>
		/// Sets the data part of the response-APDU as part of a byte array.
		/// </summary>
		public void SetData(byte[] vbData, int nOffset, int nLength)
		{
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			if (nOffset < 0
				|| nLength <= 0
				|| nLength > MAXEXTENDEDLR
				|| nOffset + nLength > vbData.Length)
			{
				throw new ArgumentOutOfRangeException();
			}
			m_vbData = new byte[nLength];
			Buffer.BlockCopy(vbData, nOffset, m_vbData, 0, nLength);
		}

		/// <summary>
		/// Appends data to the response-APDU.
		/// The resulting data must not exceed 65536 bytes.
		/// </summary>
		public void AppendData(byte[] vbData)
		{
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			// The limit applies to the combined length: existing data plus new data may not exceed
			// 65536 bytes.
			if (DataLength + vbData.Length > MAXEXTENDEDLR)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (m_vbData == null)
			{
				// When there is no data yet, the caller's array is stored without copying;
				// otherwise a new combined array is built.
				m_vbData = vbData;
			}
			else
			{
				byte[] aNew = new byte[m_vbData.Length + vbData.Length];
				Buffer.BlockCopy(m_vbData, 0, aNew, 0, m_vbData.Length);
				Buffer.BlockCopy(vbData, 0, aNew, m_vbData.Length, vbData.Length);
				m_vbData = aNew;
			}
		}

		/// <summary>
		/// Truncates the response-APDU by removing remaining data bytes.
		/// </summary>
		public void TruncateData(int nLr)
		{
			if (nLr < 0 || nLr > MAXEXTENDEDLR)
			{
				throw new ArgumentOutOfRangeException();
			}
			// A length of 0 clears the data to null, and a length at or above the current length
			// leaves the data unchanged.
			if (nLr == 0)
			{
				m_vbData = null;
			}
			else if (nLr < DataLength)
			{
				byte[] vbNewData = new byte[nLr];
				Buffer.BlockCopy(m_vbData, 0, vbNewData, 0, nLr);
				m_vbData = vbNewData;
			}
		}



		/// <summary>
		/// Returns a string representation of the card response APDU.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sbText = new StringBuilder(80);
			sbText.Append("Response-APDU: ("); // Do not translate!
			if (m_vbData != null)
			{
				sbText.AppendFormat(null, "Lr={0}, DATA=", m_vbData.Length); // Do not translate!
				sbText.Append(CardHex.FromByteArray(m_vbData));
				sbText.Append(" \""); // Do not translate!
				sbText.Append(CardHex.DataToTrace(m_vbData));
				sbText.Append("\", "); // Do not translate!
			}
			sbText.AppendFormat(null, "SW=0x{0:X4})", m_nSW); // Do not translate!
			return sbText.ToString();
		}
	}
}
