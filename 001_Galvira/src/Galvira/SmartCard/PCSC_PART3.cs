using Galvira.SmartCard;

namespace Galvira.SmartCard
{

    /// <summary>
    /// Standardisation of the T=CL protocol to the PC/SC T = 1 transmission protocol.
    /// </summary>
    public static class PCSC_PART3
    {
        /// <summary>
        /// This is the revision of the PCSC Part 3 API supported by CardModule.CLR software.
        /// </summary>
        public const string API_VERSION = "CardModule.ELVITO rev. 20JUN2018";

        /// <summary>
        /// CLA is always 0xFF
        /// </summary>
        public const byte CLA = 0xFF;

        /// <summary>
        /// This command mainly gets the serial number of a contactless card.
        /// </summary>
        public const byte INS_GET_DATA = 0xCA;

        /// <summary>
        /// Perform mutual authentication of the reader and the PICC
        /// </summary>
        public const byte INS_GENERAL_AUTHENTICATE = 0x86;

        /// <summary>
        /// Decrement an already stored value
        /// </summary>
        public const byte INS_DECREMENT = 0xD8;

        /// <summary>
        /// Increment an already stored value
        /// </summary>
        public const byte INS_INCREMENT = 0xD4;

        /// <summary>
        /// Increment and decrement an already stored value
        /// </summary>
        public const byte INS_INCREMENT_DECREMENT = 0xC2;

        /// <summary>
        /// Load the key into the Card Module so that the Authenticate command can access it
        /// </summary>
        public const byte INS_LOAD_KEY = 0x82;

        /// <summary>
        /// Read a data block (xx bytes)
        /// </summary>
        public const byte INS_READ_DATA = 0xB0;

        /// <summary>
        /// Store a value block
        /// </summary>
        public const byte INS_WRITE_DATA = 0xD6;

        /// <summary>
        /// Type of key: PicoPass debit key
        /// </summary>
        public const byte KEY_TYPE_PICOPASS_DEBIT = 0x00;
        /// <summary>
        /// Type of key: PicoPass credit key
        /// </summary>
        public const byte KEY_TYPE_PICOPASS_CREDIT = 0x01;
        /// <summary>
        /// Type of key: The token backwards compatibly support MIFARE Classic type A keys
        /// </summary>
        public const byte KEY_TYPE_MIFARE_A = 0x60;
        /// <summary>
        /// Type of key: The token backwards compatibly support MIFARE Classic type B keys
        /// </summary>
        public const byte KEY_TYPE_MIFARE_B = 0x61;

        /// <summary>
        /// Invalid key type
        /// </summary>
        public const byte KEY_TYPE_INVALID = 0xFF;

        /// <summary>
        /// Invalid key number
        /// </summary>
        public const int KEY_NUMBER_INVALID = 0xFFFF;
    
		/// <summary>
		/// This is the application ID (truncated AID) of the PICC OS application in the token
		/// </summary>
		public static byte[] RID = { 0xA0, 0x00, 0x00, 0x03, 0x06 };
    }
}
