using System;

namespace Galvira.SmartCard
{
    public static class CardISO7816
    {
        // See ISO/IEC 7816-4 table 39 .  INST byte of card command APDU.
        // See examples in 'Using MIFARE...' page 56.
        /// <summary>The CLA byte.</summary>
        public const byte CLA = 0x00;
        /// <summary>The CLA byte in the class byte for many commands used by the PC/SC 3 standard.</summary>
        public const byte CLA_PCSC3 = 0xFF;
        /// <summary>INS Interindustry command:  Verify.</summary>
        public const byte INS_VERIFY = 0x20;
        /// <summary>INS Interindustry command:  Manage security environment.  Compute cryptographic checksum RETAIl-MAC.</summary>
        public const byte INS_MANAGE_SECURITY_ENVIRONMENT = 0x22;
        /// <summary>INS Interindustry command:  Change reference data.</summary>
        public const byte INS_CHANGE_REFERENCE_DATA = 0x24;
        /// <summary>INS Interindustry command:  Disable verification requirement.</summary>
        public const byte INS_DISABLE_VERIFICATION_REQUIREMENT = 0x26;
        /// <summary>INS Interindustry command:  Enable verification requirement.</summary>
        public const byte INS_ENABLE_VERIFICATION_REQUIREMENT = 0x28;
        /// <summary>INS Interindustry command:  Get response.  Used for T=0.</summary>
        public const byte INS_GET_RESPONSE = 0xC0;
        /// <summary>INS Interindustry command:
        /// Read binary or read data object.
        /// Can be used for transparent file (binary) or record file.
        /// T=0:  set MSB to set it up for reading binary files.  Then use offset data in P1, P2 to read from specific offset (P1 has offset MSB).
        /// See T=0 example in 'Using MIFARE...' page 55.
        /// If T=1 and Card does not return all the bytes the Interface Device must repeat the command with a corrected Le or with procedure bytes.
        /// </summary>
        public const byte INS_READ_BINARY = 0xB0;
        /// <summary>INS Interindustry command:
        /// Read Record marked by P1.
        /// Can be used for transparent file (binary) or record file.
        /// T=0:  set MSB to set it up for reading binary files.  Then use offset data in P1, P2 to read from specific offset (P1 has offset MSB).
        /// if record has data in it, reads the record identified by P1.
        /// if record is empty, returns the status word no data given or wrong parameters.
        /// P2 sets up tags, etc.  See ISO/IEC 7816-4 table 44.
        /// If the record is shorter than the expected length, the card shall return the entire record the entire record, followed by Status Word '62 82' (End of file/record reached before reading Le bytes).
        /// </summary>
        public const byte INS_READ_RECORD = 0xB2;
        /// <summary>INS Interindustry command:  Select file.  Used by .NET provider.</summary>
        public const byte INS_SELECT = 0xA4;
        /// <summary>INS Interindustry command:  Update Binary.
        /// Can be used for transparent file (binary) or record file.
        /// T=0:  set MSB to set it up for reading binary files.  Then use offset data in P1, P2 to read from specific offset (P1 has offset MSB).
        /// </summary>
        public const byte INS_UPDATE_BINARY = 0xD6;
        /// <summary>INS Interindustry command:  Update Record.
        /// Can be used for transparent file (binary) or record file.</summary>
        public static byte INS_UPDATE_RECORD = 0xDC;
        /// <summary>INS Interindustry command:  Write Binary.</summary>
        public const byte INS_WRITE_BINARY = 0xD0;
        /// <summary>INS Interindustry command:  Perform security operation.</summary>
        public const byte INS_PERFORM_SECURITY_OPERATION = 0x2A;
        /// <summary>INS Interindustry command:  Disable security card retry counting.</summary>
        public const byte INS_DISABLE_RETRY_COUNTER = 0x2C;
        /// <summary>INS Interindustry command:  Generate public key pair.</summary>
        public const byte INS_GENERATE_PUBLIC_KEY_PAIR = 0x46;
        /// <summary>INS Interindustry command:  Erase binary file.</summary>
        public const byte INS_ERASE_BINARY = 0x0E;
        /// <summary>INS Interindustry command:  Write record file.</summary>
        public const byte INS_WRITE_RECORD = 0xD2;
        /// <summary>INS Interindustry command:  Create file.</summary>
        public const byte INS_CREATE_FILE = 0xE0;
        /// <summary>INS Interindustry command:  Delete file.</summary>
        public const byte INS_DELETE_FILE = 0xE4;
        /// <summary>INS Interindustry command:  Append record.</summary>
        public const byte INS_APPEND_RECORD = 0xE2;
        /// <summary>INS Interindustry command:  Get data.</summary>
        public const byte INS_GET_DATA = 0xCA;
        /// <summary>INS Interindustry command:  Put data.</summary>
        public const byte INS_PUT_DATA = 0xDA;
        /// <summary>INS Interindustry command:  Select file.</summary>
        public const byte INS_SELECT_FILE = 0xA4;

        /// <summary>INS Interindustry commands for authentication (CAP algorithm feature keys).
        /// Authentication is related to:
        ///     - Authentication algorithm, or
        ///     - Key (-pair) generation.
        ///     - Between card and terminal.
        /// It can also be seen as a challenge-response between card and terminal.
        /// The card can define one or more of following methods to authenticate itself:
        ///     - INTERNAL AUTHENTICATION
        ///     - EXTERNAL AUTHENTICATION
        ///     - MUTUAL AUTHENTICATION
        ///     - GET CHALLENGE (generate a nonce)
        /// </summary>
        public const byte INS_INTERNAL_AUTHENTICATE = 0x88;
        /// <summary>INS Interindustry command: for external authentication. </summary>
        public const byte INS_EXTERNAL_AUTHENTICATE = 0x82;
        /// <summary>INS Interindustry command: for mutual authentication. </summary>
        public const byte INS_MUTUAL_AUTHENTICATE = 0x82;
        /// <summary>INS Interindustry command: for generating a nonce. </summary>
        public const byte INS_GET_CHALLENGE = 0x84;

        // Other commands
        /// <summary>INS Interindustry command:  Manage channel.  ISO/IEC 7816-4 4.3.4.2.</summary>
        public const byte INS_MANAGE_CHANNEL = 0x70;
        /// <summary>INS Interindustry command:  Envelope.  Used for contactless T=CL protocol.  Should check FCI data to determine card proprietary commands.</summary>
        public const byte INS_ENVELOPE = 0xC2;

        /// <summary>P1 for PSO COMPUTE CHECKSUM command.  Compute cryptographic checksum.  See ISO/IEC 7816-8 page 35.</summary>
        public static byte PSO_P1_COMPUTE_CHECKSUM = 0x8E;
        /// <summary>P2 for PSO COMPUTE CHECKSUM command.  Compute cryptographic checksum.  See ISO/IEC 7816-8 page 35.</summary>
        public static byte PSO_P2_COMPUTE_CHECKSUM = 0x80;

        //Select file command (P1 values of the 0xA4 instruction), where XX is the two byte file, MF, DF or EF
        /// <summary>P1 for Select MF, DF, or EF command.  Select file ID XXXX under current path.</summary>
        public static byte P1_SELECT_MF_DF_EF = 0x00;
        /// <summary>P1 for Select MF, DF, or EF command.  Select child DF XXXX of current path.</summary>
        public static byte P1_SELECT_CHILD_DF = 0x01;
        /// <summary>P1 for Select MF, DF, or EF command.  Select EF XXXX under current DF.</summary>
        public static byte P1_SELECT_EF_UNDER_CURRENT_DF = 0x02;
        /// <summary>P1 for Select MF, DF, or EF command.  Select parent of current DF.</summary>
        public static byte P1_SELECT_PARENT_OF_CURRENT_DF = 0x03;
        /// <summary>P1 for Select MF, DF, or EF command.  Select by DF name.</summary>
        public static byte P1_SELECT_DIRECTLY_BY_DF_NAME = 0x04;
        /// <summary>P1 for Select MF, DF, or EF command.  Select by path from MF.</summary>
        public static byte P1_SELECT_BY_PATH_FROM_MF = 0x08;
        /// <summary>P1 for Select MF, DF, or EF command.  Start from current DF.</summary>
        public static byte P1_SELECT_BY_PATH_FROM_CURRENT_DF = 0x09;

        /// <summary>Convert a hex integer status word into string description.</summary>
        /// <param name="statusWord">Status word</param>
        /// <returns>Detailed meaning of status word in short string.</returns>
        public static string StringifyStatusWord(int statusWord)
        {
            // See ISO/IEC 7816-4:2005(E) Table 42 and ISO/IEC 7816-8 Table 1.
            string strmsg = "";
            // Bits above 0xFFFF are masked off, so an int like 0x19000 yields sw1 0x90. Yet the
            // full statusWord still drives the second switch, so it then falls to the
            // unknown-response text. Example: 0x6A82 gives sw1 0x6A and sw2 0x82.
            byte sw1 = (byte)((0xFF00 & statusWord) >> 8);
            // The cast keeps only the low eight bits. For 0x63C2 this gives 0xC2.
            byte sw2 = (byte)statusWord;

            // This first pass handles families whose meaning depends on sw2 as a parameter. A
            // non-empty result here skips the exact-match table below, so an entry added to this
            // switch can hide a matching exact case further down.
            switch (sw1)
            {
                case 0x61:
                    // For 0x61 the text embeds sw2 in decimal, because ToString() on a byte gives
                    // decimal. Example: 0x6110 gives "16", not "10".
                    strmsg = ResourceStrings.zo(25999) + sw2.ToString() + ResourceStrings.zo(26031);
                    break;
                case 0x62:
                    // For sw2 from 0x81 to 0x84 no message is set. This lets the exact cases
                    // 0x6281 to 0x6284 below give their specific text. Every other 0x62xx,
                    // including 0x6200, gets the generic warning here.
                    if (!(sw2 > 0x80 & sw2 < 0x85))
                        strmsg = "Warning, response data are available.";
                    break;
                case 0x63:
                    // A high nibble of 0xC marks a counter held in the low nibble, for 0 to 15.
                    // Example: 0x63C2 embeds 2.
                    if ((sw2 & 0xF0) == 0xC0)
                        strmsg = ResourceStrings.zo(25676) + (sw2 & 0x0F).ToString() + ResourceStrings.zo(25705);
                    else
                        strmsg = "Wrong verification number.";
                    break;
                case 0x64:
                    // Every 0x64xx value maps to the same resource text whatever sw2 is.
                    strmsg = ResourceStrings.zo(25801);
                    break;
                case 0x65:
                    // 0x6581 is left unset here so that the exact memory-failure message below is
                    // used. All other 0x65xx values get the generic text.
                    if (sw2 != 0x81)
                        strmsg = "No info given.  Memory failure.";
                    break;
                case 0x67:
                    // 0x6700 is left unset so that the exact "Wrong length field." case applies.
                    // Any other 0x67xx is reported with both bytes in hex.
                    if (sw2 != 0)
                        strmsg = ResourceStrings.zo(27451) + CardHex.FromByte(sw1) + CardHex.FromByte(sw2) + ResourceStrings.zo(27470);
                    break;
                case 0x6C:
                    // For 0x6C, sw2 is embedded in hex through CardHex.FromByte. This differs from
                    // the decimal formatting used in the 0x61 branch.
                    strmsg = ResourceStrings.zo(27519) + CardHex.FromByte(sw2) + ResourceStrings.zo(27536);
                    break;
            }

            // An empty string means no family rule matched, or the family rule deliberately
            // deferred to an exact match. Either way, the whole status word is then looked up.
            if (strmsg.Length > 0)
                return strmsg;

            // These cases compare the full int. A status word carrying extra high bits therefore
            // never matches, and it reaches the default branch.
            switch (statusWord)
            {
                // Normal processing
                case 0x9000:
                    strmsg = "Command correct.";
                    break;

                //Execution error - see ISO/IEC 7816-8
                case 0x6700:
                    // Reached only for exactly 0x6700, because the 0x67 family branch skips sw2
                    // equal to 0.
                    strmsg = "Wrong length field.";
                    break;
                case 0x6900:
                    strmsg = "Command not allowed, or another no info from status word.";
                    break;
                case 0x6982:
                    strmsg = "Security status not satisfied.  Authentication not completed.";
                    break;
                case 0x6983:
                    strmsg = "Authentication method blocked.  Security error.";
                    break;
                case 0x6984:
                    strmsg = "Reference key data not usable.  Security error.";
                    break;
                case 0x6A00:
                    strmsg = "Wrong parameters.  No info given.";
                    break;
                case 0x6A80:
                    strmsg = "Wrong data field parameters.  No info given.";
                    break;
                case 0x6A88:
                    strmsg = "Referenced data not found.";
                    break;
                case 0x6B00:
                    // 0x6B00 returns the same text as 0x6A00, so the two cannot be told apart by
                    // message alone.
                    strmsg = "Wrong parameters.  No info given.";
                    break;
                case 0x6D00:
                    strmsg = "Command not implemented.";
                    break;
                case 0x6E00:
                    strmsg = "Application class not found.";
                    break;
                case 0x6F00:
                    strmsg = "Execution error.  No info from status word.";
                    break;

                case 0x6581:
                    // Reachable only because the 0x65 branch above defers when sw2 is 0x81.
                    strmsg = "Memory failure (unsuccessful modification of writing in EEPROM, PROM or RAM.)";
                    break;
                case 0x6800:
                    strmsg = "Internal error, logical channel not supported";
                    break;
                case 0x6881:
                    strmsg = "Internal error, secure messaging not supported.";
                    break;
                case 0x6882:
                    // Only 0x6882 draws its text from ResourceStrings. The neighbouring 0x68xx
                    // cases use literals.
                    strmsg = ResourceStrings.zo(26982);
                    break;

                //Execution error - ISO/IEC 7816-4
                case 0x6281:
                    // Cases 0x6281 to 0x6284 are reachable only because the 0x62 branch leaves sw2
                    // from 0x81 to 0x84 unset.
                    strmsg = "Warning, data authenticity not assured.";
                    break;
                case 0x6282:
                    strmsg = "Read: end of record.";
                    break;
                case 0x6283:
                    strmsg = "Command OK, but file is deactivated.";
                    break;
                case 0x6284:
                    strmsg = "FCI not formatted according to ISO/IEC 7816-4.";
                    break;
                case 0x6981:
                    strmsg = "Command incompatible with file structure.";
                    break;
                case 0x6985:
                    strmsg = "Conditions of use not satisfied.";
                    break;
                case 0x6986:
                    strmsg = "Command not allowed (no current EF).";
                    break;
                case 0x6987:
                    strmsg = "Expected secure messaging data objects missing.";
                    break;
                case 0x6988:
                    strmsg = "Incorrect secure messaging data objects.";
                    break;
                case 0x6A81:
                    strmsg = "Function not supported.";
                    break;
                case 0x6A82:
                    strmsg = "File or application not found.";
                    break;
                case 0x6A83:
                    strmsg = "Record not found.";
                    break;
                case 0x6A84:
                    strmsg = "oN memory space left.";
                    break;
                case 0x6A85:
                    strmsg = "Nc TLV structure incompatible with P1-2";
                    break;
                case 0x6A86:
                    strmsg = "Incorrect parameters P1-P2";
                    break;
                case 0x6A87:
                    strmsg = "Nc inconsistent with P1-2";
                    break;

                default:
                    // Built from the masked bytes rather than statusWord. An out-of-range int is
                    // therefore shown as its low two bytes only.
                    strmsg = "Unknown command response.  SW is " + CardHex.FromByte(sw1) + CardHex.FromByte(sw2);
                    break;
            }

            // The result is never null or empty. Every path either returns a family message or
            // sets one in this switch, including the default.
            return strmsg;
        }
    }
}
