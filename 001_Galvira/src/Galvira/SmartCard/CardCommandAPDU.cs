using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// The <c>CardCommandAPDU</c> encapsulates a command-APDU sent
	/// to the card as defined in ISO/IEC 7816-4.
	/// </summary>
	public class CardCommandAPDU : ICloneable
	{
		/// <summary>
		/// Maximum length of the data field of a short command-APDU.
		/// </summary>
		public const int MAXSHORTLC = 255;

		/// <summary>
		/// Maximum expected length of a short command-APDU.
		/// </summary>
		public const int MAXSHORTLE = 256;

		/// <summary>
		/// Maximum length of the data field of an extended command-APDU.
		/// </summary>
		public const int MAXEXTENDEDLC = 65535;

		/// <summary>
		/// Maximum expected length of an extended command-APDU.
		/// </summary>
		public const int MAXEXTENDEDLE = 65536;

		private byte	m_bCLA;
		private byte	m_bINS;
		private byte	m_bP1;
		private byte	m_bP2;

		/// <summary>
		/// The data field, or null for none.
		/// </summary>
		private byte[]	m_vbData;

		/// <summary>
		/// The expected response length; 0 means no Le field.
		/// </summary>
		private int		m_nLe;

		/// <summary>
		/// Creates a case 1 command-APDU: header only.
		/// </summary>
		public CardCommandAPDU(byte bCLA, byte bINS, byte bP1, byte bP2)
		{
			m_bCLA = bCLA;
			m_bINS = bINS;
			m_bP1  = bP1;
			m_bP2  = bP2;
		}

		/// <summary>
		/// Creates a case 3 command-APDU: header and data.
		/// </summary>
		public CardCommandAPDU(byte bCLA, byte bINS, byte bP1, byte bP2, byte[] vbData)
			: this(bCLA, bINS, bP1, bP2)
		{
			SetData(vbData);
		}

		/// <summary>
		/// Creates a case 2 command-APDU: header and expected length.
		/// </summary>
		public CardCommandAPDU(byte bCLA, byte bINS, byte bP1, byte bP2, int nLe)
			: this(bCLA, bINS, bP1, bP2)
		{
			Le = nLe;
		}

		/// <summary>
		/// Creates a case 4 command-APDU: header, data and expected length.
		/// </summary>
		public CardCommandAPDU(byte bCLA, byte bINS, byte bP1, byte bP2, byte[] vbData, int nLe)
			: this(bCLA, bINS, bP1, bP2, vbData)
		{
			Le = nLe;
		}

		/// <summary>
		/// Clone member of interface ICloneable; the clone has its own copy of the data.
		/// </summary>
		public object Clone()
		{
			CardCommandAPDU aClone = (CardCommandAPDU) MemberwiseClone();
			if (m_vbData != null)
				aClone.m_vbData = (byte[]) m_vbData.Clone();
			return aClone;
		}

		/// <summary>
		/// The class byte.
		/// </summary>
		public byte CLA
		{
			get { return m_bCLA; }
			set { m_bCLA = value; }
		}

		/// <summary>
		/// The length of the data field.
		/// </summary>
		public int Lc
		{
			get { return m_vbData == null ? 0 : m_vbData.Length; }
		}

		/// <summary>
		/// The expected length of the response data: 0 for none, up to 256 in the short form,
		/// up to 65536 in the extended form.
		/// </summary>
		public int Le
		{
			get { return m_nLe; }
			set
			{
				if (value < 0 || value > MAXEXTENDEDLE)
					throw new ArgumentOutOfRangeException();
				m_nLe = value;
			}
		}

		/// <summary>
		/// The ISO/IEC 7816-4 case: 1 no data and no Le, 2 Le only, 3 data only, 4 both.
		/// </summary>
		public int Case
		{
			get
			{
				if (Lc == 0)
					return (m_nLe == 0) ? 1 : 2;
				return (m_nLe == 0) ? 3 : 4;
			}
		}

		/// <summary>
		/// True if the command needs the extended length fields.
		/// </summary>
		public bool IsExtended
		{
			get { return Lc > MAXSHORTLC || m_nLe > MAXSHORTLE; }
		}

		/// <summary>
		/// Returns the data field itself (not a copy), or null.
		/// </summary>
		public byte[] GetData()
		{
			return m_vbData;
		}

		/// <summary>
		/// Sets the data field; null or an empty array clears it.
		/// </summary>
		private void SetData(byte[] vbData)
		{
			if (vbData != null && vbData.Length > MAXEXTENDEDLC)
				throw new ArgumentOutOfRangeException();
			m_vbData = (vbData == null || vbData.Length == 0) ? null : vbData;
		}

		/// <summary>
		/// Sets the data field to a copy of part of a byte array.
		/// </summary>
		public void SetData(byte[] vbData, int nOffset, int nLength)
		{
			if (vbData == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nLength > MAXEXTENDEDLC || nOffset + nLength > vbData.Length)
				throw new ArgumentOutOfRangeException();
			byte[] vbNew = new byte[nLength];
			Buffer.BlockCopy(vbData, nOffset, vbNew, 0, nLength);
			SetData(vbNew);
		}

		/// <summary>
		/// Appends bytes to the data field.
		/// </summary>
		public void AppendData(byte[] vbData)
		{
			if (vbData == null)
				throw new ArgumentNullException();
			if (Lc + vbData.Length > MAXEXTENDEDLC)
				throw new ArgumentOutOfRangeException();
			byte[] vbNew = new byte[Lc + vbData.Length];
			if (m_vbData != null)
				Buffer.BlockCopy(m_vbData, 0, vbNew, 0, m_vbData.Length);
			Buffer.BlockCopy(vbData, 0, vbNew, Lc, vbData.Length);
			SetData(vbNew);
		}

		/// <summary>
		/// Generates the bytes of the command-APDU in the short or, where needed, the extended form.
		/// A length of 256 (short Le) or 65536 (extended Le) is encoded as zero.
		/// </summary>
		public byte[] GenerateBytes()
		{
			bool fExtended = IsExtended;
			int nLc = Lc;
			int nLcField = (nLc == 0) ? 0 : (fExtended ? 3 : 1);
			int nLeField = (m_nLe == 0) ? 0 : (fExtended ? (nLc == 0 ? 3 : 2) : 1);
			byte[] vb = new byte[4 + nLcField + nLc + nLeField];
			vb[0] = m_bCLA;
			vb[1] = m_bINS;
			vb[2] = m_bP1;
			vb[3] = m_bP2;
			int nIndex = 4;
			if (nLc > 0)
			{
				if (fExtended)
				{
					vb[nIndex++] = 0;
					vb[nIndex++] = (byte) (nLc >> 8);
				}
				vb[nIndex++] = (byte) nLc;
				Buffer.BlockCopy(m_vbData, 0, vb, nIndex, nLc);
				nIndex += nLc;
			}
			if (m_nLe > 0)
			{
				if (nLeField == 3)
					vb[nIndex++] = 0;
				if (fExtended)
					vb[nIndex++] = (byte) (m_nLe >> 8);
				vb[nIndex] = (byte) m_nLe;
			}
			return vb;
		}
	}
}
