using System;
using Galvira.SmartCard;

namespace SmartCardAPI.CardModule.ELVITO
{
    /// <summary>
    /// Wraps one card session. Each command throws when the handle is null. Each also returns false
    /// or null, with an ERROR message, when the ATR does not describe a storage card.
    /// </summary>
    public class ElvitoCard
    {
        /// <summary>
        /// Default success status word
        /// </summary>
        private const int SW_SUCCESS = 0x9000;

        /// <summary>
        /// Default unsuccessful status word
        /// </summary>
        private const int SW_NULL = 0xFFFF;

        /// <summary>
        /// Card session handle
        /// </summary>
        private CardHandle cardHandle;

        /// <summary>
        /// Card unique identifier
        /// </summary>
        private byte[] cardUID;

        /// <summary>
        /// Card status word
        /// </summary>
        private int cardSW = 0x00;

        /// <summary>
        /// Sector number of the authenticated card
        /// </summary>
        private int authSector = PCSC_PART3.KEY_NUMBER_INVALID;

        /// <summary>
        /// Type of key used to authenticate the card
        /// </summary>
        private int authKeyType = PCSC_PART3.KEY_TYPE_INVALID;

        /// <summary>
        /// Card part 3
        /// </summary>
        private CardPcscPart3 cardPart3;

        /// <summary>
        /// True if the card UID could be read
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Public class constructor
        /// </summary>
        /// <param name="hCard">CardHandle to connect</param>
        public ElvitoCard(CardHandle hCard)
        {
            // Throws ArgumentNullException with no parameter name.
            if (hCard == null)
            {
                throw new ArgumentNullException();
            }

            cardHandle = hCard;

            // The ATR is parsed once here. IsStorageCard and the guard in every command read this
            // result, and it is never refreshed.
            cardPart3 = new CardPcscPart3(cardHandle.GetATR());

            // A failed or too-short UID read does not throw. The object is still built, with
            // IsValid false and UID null.
            byte[] uid = getUID();
            if (uid == null)
            {
                cardUID = null;
                isValid = false;
                return;
            }

            // cardUID is still null here, so Resize allocates a new array of the UID length. The
            // copy keeps the stored UID apart from the array getUID returned.
            Array.Resize<byte>(ref cardUID, uid.Length);
            Array.Copy(uid, cardUID, uid.Length);

            isValid = true;
        }

        /// <summary>
        /// Destructor to set cardUID to null
        /// </summary>
        ~ElvitoCard()
        {
            cardUID = null;
        }

        /// <summary>
        /// Authenticate a card block for read/write operations using volatile keys
        /// </summary>
        /// <param name="blockAddress">block number (0x00-0xFF)</param>
        /// <param name="keyType">keyA (0xAA) or keyB (0xBB)</param>
        /// <param name="keyNumber">needs to be 00 for now unless the card or reader supports multiple keys (0-0xFF)</param>
        /// <returns>true if the authentication operation is successful. false otherwise</returns>
        public bool Authenticate(int blockAddress, int keyType, int keyNumber)
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }

            if (!cardPart3.isValid) { ElvitoCardError.Update("Only storage contactless cards are suported. Please use a storage card and try again!"); return false; }

            // Cleared before sending, so a failed attempt leaves no earlier authentication
            // recorded.
            authSector = PCSC_PART3.KEY_NUMBER_INVALID;
            authKeyType = PCSC_PART3.KEY_TYPE_INVALID;

            //1.Generate the authentication command to be sent to the reader
            byte[] abGeneralAuthenticate = new byte[5] { 0x01, (byte)((0xFF00 & blockAddress) >> 8), (byte)blockAddress, (byte)keyType, (byte)keyNumber };
            // Data is 0x01, the block address high and low bytes, the key type and the key number.
            // For example, block 4 with keyA 0xAA and key 0 gives 01 00 04 AA 00. Only the low 16
            // bits of blockAddress are sent.
            CardCommandAPDU requestAuth = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_GENERAL_AUTHENTICATE, 0x00, 0x00, abGeneralAuthenticate);

            //2.Setup CLA for contactless and send authentication command to the card
            CardResponseAPDU responseAuth = cardHandle.SendCommand(requestAuth);

            //3.Check for success
            if (responseAuth.SW != SW_SUCCESS)
            {
                ElvitoCardError.Update("Authentication error! " + CardHex.FromWord(responseAuth.SW));
                // Only this method and ValueDecrement store the failing status in SW. The other
                // commands report failures through ERROR alone.
                cardSW = responseAuth.SW;
                return false;
            }

            //4.Update sector number for later use
            authSector = keyNumber;

            //5.Update keytype
            authKeyType = keyType;

            //6.Return true if everything went without a problem
            return true;
        }

        /// <summary>
        /// Load a key structure or key value value into the reader
        /// </summary>
        /// <param name="keyStructure">CardCommunication.KEY_TYPE_A; CardCommunication.KEY_TYPE_B</param>
        /// <param name="keyNumber">CardCommunication.KEY_NUMBER_0, CardCommunication.KEY_NUMBER_1</param>
        /// <param name="keyValue">key value to load in the reader</param>
        /// <returns>true if everything went without a problem, false otherwise</returns>
        public bool LoadKey(int keyStructure, int keyNumber, byte[] keyValue)
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }

            if (!cardPart3.isValid) { ElvitoCardError.Update("Only storage contactless cards are suported. Please use a storage card and try again!"); return false; }

            // keyStructure and keyNumber become P1 and P2 and are cut to one byte each. keyValue
            // is sent as the command data.
            CardCommandAPDU requestLoadKey = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_LOAD_KEY, (byte)keyStructure, (byte)keyNumber, keyValue);
            CardResponseAPDU responseLoadKey = cardHandle.SendCommand(requestLoadKey);

            if (responseLoadKey.SW != SW_SUCCESS)
            {
                // This overload appends an explanation chosen by the SW when the description names
                // a load key failure.
                ElvitoCardError.Update("Could not load the key!", responseLoadKey.SW);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read a card block
        /// </summary>
        /// <param name="address"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public byte[] Read(int address, int length)
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }

            if (!cardPart3.isValid) { ElvitoCardError.Update("Only storage contactless cards are suported. Please use a storage card and try again!"); return null; }

            // The address is split into P1 (high byte) and P2 (low byte), so 0x0105 gives P1=01
            // and P2=05. length is passed as the expected response length.
            CardCommandAPDU requestRead = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_READ_DATA, (byte)((0xFF00 & address) >> 8), (byte)address, length);
            CardResponseAPDU responseRead = cardHandle.SendCommand(requestRead);

            if (responseRead.SW != SW_SUCCESS)
            {
                ElvitoCardError.Update("Error while reading the card! SW=" + CardHex.FromWord(responseRead.SW));
                return null;
            }

            // The data is returned as received; its length is not checked against the requested
            // length.
            return responseRead.GetData();
        }

        /// <summary>
        /// Writes data at the address, split into P1 and P2 as in Read. Returns false and sets
        /// ERROR on any SW other than 9000.
        /// </summary>
        public bool Write(int address, byte[] data)
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }

            if (!cardPart3.isValid) { ElvitoCardError.Update("Only storage contactless cards are suported. Please use a storage card and try again!"); return false; }

            CardCommandAPDU requestWrite = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_WRITE_DATA, (byte)((0xFF00 & address) >> 8), (byte)address, data);
            CardResponseAPDU responseWrite = cardHandle.SendCommand(requestWrite);

            if (responseWrite.SW != SW_SUCCESS)
            {
                ElvitoCardError.Update("Write error! SW=" + CardHex.FromWord(responseWrite.SW));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a data object holding tag 80 (a one-byte area number) and tag 81 (a four-byte
        /// value). P1 is 0 and P2 is 3.
        /// </summary>
        public bool ValueDecrement(int address, int newValue)
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }

            if (!cardPart3.isValid) { ElvitoCardError.Update("Only storage contactless cards are suported. Please use a storage card and try again!"); return false; }

            byte cur = 0;
            byte p2 = 3;
            byte[] tag_array = new byte[]{   0xa1, 0x08, //(tag: data object
                                               0x80, 0x01, cur, //tag: increment area number is 'cur'
                                               0x81, 0x04, 0x00, 0x00, 0x00, 0x00 //tag: increment value
                                           };
            // Replaces the cur placeholder; only the low byte of address is used.
            tag_array[4] = (byte)address; //tag: transaction number

            // The value is stored low byte first, so 0x01020304 becomes 04 03 02 01.
            tag_array[7] = (byte)(newValue);
            tag_array[8] = (byte)(newValue >> 8);
            tag_array[9] = (byte)(newValue >> 16);
            tag_array[10] = (byte)(newValue >> 24);

            CardCommandAPDU datacommand = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_INCREMENT_DECREMENT, cur, p2, tag_array);
            CardResponseAPDU dataresponse = cardHandle.SendCommand(datacommand);
            if (dataresponse.SW != SW_SUCCESS)
            {
                ElvitoCardError.Update("Cannot decrement value! SW=" + CardHex.FromWord(dataresponse.SW));
                cardSW = dataresponse.SW;
                return false;
            }

            return true;
        }

        public string GetVersion()
        {
            return "v1.0.06.602";
        }

        #region PROPERTIES

        /// <summary>
        /// Returns the card name. Only defined or supported cards will return a string.
        /// </summary>
        public string CardName
        {
            get { return cardPart3.CardName; }
        }

        /// <summary>
        /// True if the card is valid and supported.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
        }

        /// <summary>
        /// True if the card is valid in terms of storage (not a DESFire card, NewLook1K, NewLook4K). This means that only MF1K and MF4K cards will be valid for authentication, reading and writing. (considered as traditional or storage cards)
        /// </summary>
        public bool IsStorageCard
        {
            get
            {
                return cardPart3.isValid;
            }
        }

        /// <summary>
        /// The connected reader name. (CardTerminalName).
        /// </summary>
        public string ReaderName
        {
            get { return cardHandle.Slot.CardTerminalName; }
        }

        /// <summary>
        /// The specific standards met by the reader or the module.
        /// E.g. contact, contactless, etc.
        /// </summary>
        public string Standard
        {
            get { return cardPart3.CardProtocol; }
        }

        /// <summary>
        /// UID of the card. It could be 4 or 7 btyes.
        /// </summary>
        public byte[] UID
        {
            // Null when the UID read failed. The stored array itself is returned, so changes by
            // callers affect this object.
            get { return cardUID; }
        }

        public string ERROR
        {
            get
            {
                // The message is static and shared, so it shows the latest error from any card
                // object, not necessarily this one.
                return ElvitoCardError.ErrorMessage;
            }
        }

        public int SW
        {
            get
            {
                // Starts at 0 and keeps the last recorded failure. A later success does not reset
                // it.
                return cardSW;
            }
        }
        #endregion

        #region PRIVATE MEMBERS

        /// <summary>
        /// Get the card UID in bytes (4 or 7bytes) including the checksum byte.
        /// </summary>
        /// <returns></returns>
        private byte[] getUID()
        {
            if (cardHandle == null) { throw new ArgumentNullException(); }
            //Create the UID reading command, UID command is 0xFFCA000000
            CardCommandAPDU cmd = new CardCommandAPDU(PCSC_PART3.CLA, PCSC_PART3.INS_GET_DATA, 0x00, 0x00, 0x0100);

            //Send command to the reader
            CardResponseAPDU resp = cardHandle.SendCommand(cmd);
            //Check success
            if (!resp.IsSuccessful) { return null; }

            //Get and return the UID
            byte[] uid = resp.GetData();

            //Only UIDs of at least 4bytes (Mifare 1K,4K) or 7bytes (Ultralight C, DESFire, Mifare Au Light C, etc.) will be accepted
            if (uid.Length < 4) { return null; }

            // Any length of 4 or more passes unchanged, not only 4 or 7.
            return uid;
        }

        /// <summary>
        /// Get n bytes from an integer.
        /// </summary>
        /// <param name="num">integer</param>
        /// <param name="givenLength">number of bytes to return</param>
        /// <returns>n bytes of an integer</returns>
        private byte[] GetBytes(int num, int givenLength)
        {
            // Little-endian. A givenLength below 4 drops the high bytes, above 4 pads with zeros,
            // and a negative one throws. For example, 0x1234 with length 2 gives 34 12.
            byte[] bytes=new byte[4];
            {
                bytes[0] = (byte)((num & 0x000000FF));
                bytes[1] = (byte)((num & 0x0000FF00) >> 08);
                bytes[2] = (byte)((num & 0x00FF0000) >> 16);
                // 0xFF000000 is a uint, so this is computed as long, and the top byte shifts down
                // without sign extension.
                bytes[3] = (byte)((num & 0xFF000000) >> 24);
            }
            
            Array.Resize<byte>(ref bytes, givenLength);

            return bytes;
        }

        private void ConcatenateBytes(byte[] src, ref byte[] dest)
        {
            // The old length is saved before Resize because it marks where src is placed. A null
            // dest or src throws.
            int destLength = dest.Length;

            //enlarge the destination's length to be able to copy src into it
            Array.Resize<byte>(ref dest, (dest.Length + src.Length));

            //copy src into dest
            Array.Copy(src, 0, dest, destLength, src.Length);
        }
        #endregion
    } //ElvitoCard class
}
