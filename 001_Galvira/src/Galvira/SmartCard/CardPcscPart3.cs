/*
 * Interprets the ATR of a card reached through PC/SC. The constructor checks the ATR's length and
 * its RID bytes. Only if both checks pass does it read a two-byte card identifier and a one-byte
 * card standard from fixed offsets. The CardName and CardProtocol properties then map those two
 * numbers to text through lookup switches. All state is set during construction and never changes
 * afterwards. If either check fails, the identifier stays at PCSC_PART3.KEY_NUMBER_INVALID and the
 * standard stays at zero.
 */
using Galvira.SmartCard;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Representation of the ATR of a PICC that conforms to Part 3 of the PC/SC standard.
	///
	/// Part 3 describes how to access PICC with PCSC by mapping the T=CL protocol onto PCSC T=1.
	/// The following APDUs are defined:
	/// - Load Keys
	///	- Authentication
	/// - Read Data Block
	/// - Write Data Block
	/// - Get Data
	/// - Increment Value
	/// - Decrement Value
	/// - Increment & Decrement Value (not used for memory cards)
	/// </summary>
    public class CardPcscPart3
    {
        // Private members
		private bool m_fIsValid;
        /// <summary>
        /// Set to true only for an ATR that passed both checks and whose standard is outside the
        /// four listed values. It stays false for an invalid ATR.
        /// </summary>
        private bool m_fIsContactlessCard;
		private byte[] m_vbATR;
        /// <summary>
        /// Keeps this default unless a valid ATR overwrites it. For a rejected ATR, CardName
        /// therefore returns the 0xFFFF text.
        /// </summary>
        private int m_nCardIdentifier = PCSC_PART3.KEY_NUMBER_INVALID;
        private byte m_nCardStandard;

        /// <summary>
        /// Zero-based offsets into the 20-byte ATR. The identifier occupies this index and the next
        /// one, 13 and 14.
        /// </summary>
        private const int ATR_RID_BYTE_INDEX = 7;
        private const int ATR_CARD_STANDARD_BYTE_INDEX = 12;
        private const int ATR_CARD_IDENTIFIER_BYTE_INDEX = 13;

		///
		/// <summary>
		/// Default construction of <see cref="CardPcscPart3"/>
		/// </summary>
		/// <param name="atr">ATR of a PCSC compatible PICC</param>
		///
        public CardPcscPart3( byte[] atr )
        {
            // Null is the only input that throws. Every other malformed ATR just yields an object
            // whose isValid is false.
            if( atr == null )
            {
                throw new System.ArgumentNullException( "atr" );
            }


            // Test for a valid prefix 
            if( atr.Length != 20 )
            {
				// With the early return, the card standard keeps its default of zero. CardProtocol
				// then returns the 0x00 text even for a rejected ATR, so callers should check
				// isValid first.
				m_fIsValid = false;
				return;
            }

            // Called with the RID table from offset 0, the ATR at index 7, and the RID length. A
            // false result rejects the ATR in the same way as a wrong length.
            if( !CardHex.IsEqual( PCSC_PART3.RID, 0, atr, ATR_RID_BYTE_INDEX, PCSC_PART3.RID.Length ) )
            {
				m_fIsValid = false;
				return;
            }

			// Looks to be a valid PCSC3 PICC
			m_fIsValid = true;

            // Copy and interpret
            m_vbATR = atr;		

            // Byte 13 and 14 are the card identifier
            // 0xFFFF is an invalid value.
            m_nCardIdentifier = m_vbATR[ATR_CARD_IDENTIFIER_BYTE_INDEX] << 8 | m_vbATR[ATR_CARD_IDENTIFIER_BYTE_INDEX+1];

            // Byte 12 is the card standard (0-63)
            m_nCardStandard = m_vbATR[ATR_CARD_STANDARD_BYTE_INDEX];

            // The four standards 0x0D, 0x0E, 0x0F and 0x10 fall through to the assignment of false
            // below. Every other standard takes the else branch and returns early with true. For
            // example, standard 0x03 yields contactless, while 0x0F does not.
            if( (CardStandard == 0x0F) | (CardStandard == 0x10) | (CardStandard == 0x0D) | (CardStandard == 0x0E) )
            {

            }
            else
            {
                // Returning here skips the assignment of false at the end of the constructor. That
                // assignment is reached only through the empty if branch.
                m_fIsContactlessCard = true;
                return;
            }

            m_fIsContactlessCard = false;
        }

		/// <summary>
		/// Gets wether the ATR is valid for this PCSC reader
		/// </summary>
		public bool isValid { get { return m_fIsValid; } }

		/// <summary>
		/// Gets wether the ATR is valid for a contactless card
		/// </summary>
        public bool isContactless { get { return m_fIsContactlessCard; } }

        /// <summary>
        /// Gets the card identifier specified in bytes 13 and 14
        /// </summary>
        public int CardIdentifier { get { return m_nCardIdentifier; } }

        /// <summary>
        ///  Get the Card standard specified in byte 12
        /// </summary>
        public int CardStandard { get { return m_nCardStandard; } }

        /// <summary>
        /// Get the card name
        /// </summary>
        public string CardName
        {
            // Decodes the identifier, built big-endian in the constructor. For example, ATR bytes
            // 0x00 at index 13 and 0x01 at index 14 give (0x00 << 8) | 0x01 = 1, which returns the
            // 0x0001 text.
            get
            {
                switch( CardIdentifier )
                {
                    case 0x0000: return ("MIFARE 1K");
                    case 0x0001: return ("MIFARE 4K");
                    case 0x0002: return ("MIFARE Ultralight");
                    case 0x0003: return ("MIFARE Pro");
                    case 0x0004: return ("MIFARE DESFire");
                    case 0x0005: return ("ISO 14443 A Part 1-3");
                    case 0x0006: return ("ISO 14443 B Part 1-3");
                    case 0x0007: return ("ISO 14443-4");
                    case 0x0008: return ("ISO 14443-4 type A");
                    case 0x0009: return ("ISO 14443-4 type B");
                    case 0x000A: return ("Calypso");
                    case 0x000B: return ("MIFARE Plus SL1 2K");
                    case 0x000C: return ("MIFARE Plus SL1 4K");
                    case 0x000D: return ("MIFARE Plus XL SL1 8K");
                    case 0x000E: return ("MIFARE Plus SL2 2K");
                    case 0x000F: return ("MIFARE Plus SL2 4K");
                    case 0x0010: return ("MIFARE Plus SL2 8K");
                    case 0x0011: return ("MIFARE Plus SL3");
                    case 0x0012: return ("MIFARE Ultralight C");
                    case 0x0013: return ("FeliCa");
                    case 0x0014: return ("Topaz and Jewel");
                    case 0x0015: return ("AT88SC153 Authentication Memory");
                    case 0x0016: return ("AT88SC1608 Authentication Memory");
                    case 0x0017: return ("AT88RF020 Authentication Memory");
                    case 0x0018: return ("AT88SA Authentication Memory");
                    case 0x0019: return ("Card type 0019");
                    case 0x001A: return ("Card type 001A");
                    case 0x001B: return ("Card type 001B");
                    case 0x001C: return ("Card type 001C");
                    case 0x001D: return ("Card type 001D");
                    case 0x001E: return ("Card type 001E");
                    case 0x001F: return ("Card type 001F");
                    case 0x0020: return ("2.4 GHz PayCD");
                    case 0x0021: return ("ISO 15693 vicinity cards");
                    case 0x0022: return ("ISO 15693 intelligent vicinity cards");
                    case 0x0023: return ("ISO 15693-4 vicinity cards");
                    case 0x0024: return ("HID icLASS Card");
                    case 0x0025: return ("Picotag");
                    case 0x0026: return ("Innovatron Calypso Stored Value Card");
                    case 0x0027: return ("AT88RF1280 Authentication Memory");
                    case 0x0028: return ("AT88RF1216 Authentication Memory");
                    case 0x0029: return ("Chinese ID card");
                    case 0x002A: return ("Card type 002A");
                    case 0x002B: return ("Contactless card for testing purpose");
                    case 0x002C: return ("Substitute PICC");
                    case 0x002D: return ("MIFARE 1K in EMV-CO card mode");
                    case 0x002E: return ("MIFARE 4K in EMV-CO card mode");
                    case 0x002F: return ("MIFARE Plus 1K SL3 in EMV-CO card mode");
                    case 0x0030: return ("MIFARE Plus 2K SL3 in EMV-CO card mode");
                    case 0x0031: return ("MIFARE Plus 4K SL3 in EMV-CO card mode");
                    case 0x0032: return ("MIFARE Plus XL 8K SL3 in EMV-CO card mode");
                    case 0x0033: return ("Division Data NFC MIFARE SL2 convertible card");
                    case 0x0034: return ("FeliCa Lite V2.0");
                    case 0x0035: return ("Sony IP-5/Sony IP-5S");
                    case 0x0036: return ("LEGIC Prime");
                    case 0x0037: return ("LEGIC Advant MCM L00ILP41S");
                    case 0x0038: return ("AEG NFC40 Wiegand transponder");
                    case 0x0039: return ("MIFARE DESFire EV1/MIFARE Plus MF3IC*_H_ with Write APPL Level 3");
                    case 0x003A: return ("LEGIC Advant MCM");
                    case 0x003B: return ("MIFARE DESFire EV2");
                    case 0x003C: return ("MIFARE DESFire EV2 in EMV-CO card mode");
                    case 0x003D: return ("Sony RC-S954 IDm");
                    // Matches the identifier left unchanged by a rejected ATR, because it equals
                    // KEY_NUMBER_INVALID.
                    case 0xFFFF: return ("Unknown card");
                    default:
                        // Catches every identifier not listed above, such as 0x003E or any value
                        // from 0x0040 upward.
                        return ("Reserved 0000-3FFF (standardised), D000-DFFF (reserved for Supplemental Device Code), E000-EFFF (reserved) F000-FFFF (random UID)");
                }
            }
        }

        /// <summary>
        /// Get the card Protocol
        /// </summary>
        public string CardProtocol
        {
            get
            {
                // Switches on the raw byte taken from index 12. Values with no case, such as 0x04,
                // 0x08 or anything from 0x12 to 0x3F, reach the error string.
                switch( m_nCardStandard )
                {
                    case 0x00: return ("MoW card conforming to FG_A");
                    case 0x01: return ("MoW card conforming to FG_B");
                    case 0x02: return ("ISO 14443 Type A Part 3 PICC");
                    case 0x03: return ("ISO 14443 Type B Part 3 PICC");
                    case 0x05: return ("ISO 14443 Type B Part 4 PICC");
                    case 0x06: return ("Eurochecklink/Eurochecknet GeldKarte and T=CL protocol-based applications");
                    case 0x07: return ("MoW garment tag");
                    case 0x09: return ("SpE I-Code 1 card");
                    case 0x0A: return ("SpE I-Code 1 ID only");
                    case 0x0B: return ("EMV-CO FeliCa");
                    case 0x0C: return ("MoW card other than FG_A, FG_B and FC_I");
                    case 0x0D: return ("ISO 15693");
                    case 0x0E: return ("ISO 15693-4");
                    case 0x0F: return ("PicoPass");
                    case 0x10: return ("Card standard 0x10");
                    case 0x11: return ("Card standard 0x11");
                    // 0x40 returns the same text as 0x00. This is the only standard value above
                    // 0x11 that has its own case.
                    case 0x40: return ("MoW card conforming to FG_A");
                    default: 
                        return ("Error. CardProtocol cannot be determined");
                }
            }
        }
    }
}
