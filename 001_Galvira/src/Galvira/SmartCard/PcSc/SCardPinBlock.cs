using System;
using System.Text;

namespace Galvira.SmartCard.PcSc
{
	#region SCardPinBlock
	/* -------------------------------------------------------------------------
	 * SCardPinBlock
	 * -------------------------------------------------------------------------
	 */
	/// <summary>
	/// Describes the format of a PIN submitted to an asynchronous card.
	/// </summary>
	/// <remarks>See PC/SC 2.0, ISO 7816-4.</remarks>
	public class SCardPinBlock
	{
		/// <summary>
		/// Format attributes of this PIN.
		/// </summary>
		public SCardPinAttributes Attributes;

		/// <summary>
		/// Length of the PIN block in octets.
		/// </summary>
		public int PINBlockLength;

		/// <summary>
		/// Minimum length in characters of the PIN.
		/// </summary>
		public int NbCharMin;

		/// <summary>
		/// Maximum length in characters of the PIN.
		/// </summary>
		public int NbCharMax;

		/// <summary>
		/// Offset in bits of the PIN within the PIN block.
		/// </summary>
		public int PINBitOffset;

		/// <summary>
		/// Length in bits of a block of octets supporting the value of
		/// the updated PIN in character encoded binary or BCD format.
		/// </summary>
		public int NbCharBitLength;

		/// <summary>
		/// Relative offset in bits of the value of the PIN within a block of octets.
		/// </summary>
		public int NbCharBitOffset;


		/// <summary>
		/// Packs PIN position, justification and format into one byte. Bit 7 chooses octet or bit
		/// units, bits 3-6 hold the position, bit 2 marks right justification, and bits 0-1 the
		/// format. BCD wins if both BCD and Ascii are set. A bit offset of 16 with right-justified
		/// ASCII gives 0x80 + 0x10 | 0x04 | 0x02 = 0x96.
		/// </summary>
		internal byte GetPinFormatByte()
		{
			byte bFormatString;

			if ((PINBitOffset & 0x7) == 0)
			{
				// octet-aligned: position is given in octets
				int nByteOffset = PINBitOffset >> 3;
				if (nByteOffset > 0x0F)
					throw new NotSupportedException(ResourceStrings.SCardPin_InvalidBlockLength);	// must fit into 4 bits

				bFormatString = (byte)(0x80 + (nByteOffset << 3));
			}
			else
			{
				// position is given in bits
				if (PINBitOffset > 0x0F)
					throw new NotSupportedException(ResourceStrings.SCardPin_InvalidBlockLength);	// must fit into 4 bits

				// Bit 7 stays clear to mark bit units; an offset of 3 gives 0x18.
				bFormatString = (byte)(PINBitOffset << 3);
			}

			// PIN justification
			if ((this.Attributes & SCardPinAttributes.RightJustified) != 0)
				bFormatString |= 0x04;

			// PIN data format
			if ((this.Attributes & SCardPinAttributes.BCD) != 0)
				bFormatString |= 0x01;
			else if ((this.Attributes & SCardPinAttributes.Ascii) != 0)
				bFormatString |= 0x02;
			else
				throw new NotSupportedException(ResourceStrings.SCardPin_InvalidDataFormat);

			return bFormatString;
		}


		/// <summary>
		/// High nibble holds the bit length and low nibble the block length, so 8 and 8 give 0x88.
		/// </summary>
		internal byte GetLengthInfoByte()
		{
			if (this.NbCharBitLength > 0x0F)
				throw new NotSupportedException(ResourceStrings.SCardPin_InvalidBlockLength);		// must fit into 4 bits
			if (this.PINBlockLength > 0x0F)
				throw new NotSupportedException(ResourceStrings.SCardPin_PinTooLarge);				// must fit into 4 bits

			return (byte)((this.NbCharBitLength << 4) | PINBlockLength);
		}


		internal byte GetCharOffsetByte()
		{
			if (this.NbCharBitOffset > 0x0F)
				throw new NotSupportedException(ResourceStrings.SCardPin_InvalidBlockLength);		// must fit into 4 bits

			return (byte)this.NbCharBitOffset;
		}
	}
	#endregion
}
