/*
 * Sends command APDUs to a card through the reader connection inherited from SCardComm and runs
 * PIN entry on the reader's own keypad. SendCommand picks a path from ActiveProtocol. Under T0,
 * short and extended APDU cases are rebuilt as plain transmissions, GET RESPONSE chains, resends
 * with a corrected length, or ENVELOPE sequences. Every path ends in TransmitT1, which serializes
 * the APDU, calls Transmit and parses the reply. VerifyPinSecure and ModifyPinSecure each pick one
 * mechanism, in a fixed order, from the feature values and flags of the base class.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Galvira.SmartCard.PcSc;

namespace Galvira.SmartCard
{
    public class CardPcScTerminalBase : SCardComm
    {
        public CardPcScTerminalBase(SCardResourceManager aResourceManager)
            : base(aResourceManager)
        { }

        /// <summary>
        /// Returns whatever buffer GetReaderCapabilities writes for the ATR attribute, unchanged.
        /// </summary>
        public byte[] ATR
        {
            get
            {
                byte[] aAttribute;
                GetReaderCapabilities(SCardReaderCapability.ATRString, out aAttribute);
                return aAttribute;
            }
        }


        public string TerminalSerialNumber
        {
            get
            {
                // Because the argument is passed as out, the callee replaces this 33-byte array,
                // so its size does not bound the result.
                byte[] aAttribute = new byte[33];
                GetReaderCapabilities(SCardReaderCapability.VendorIFDSerialNo, out aAttribute);
                // The ASCII bytes are read as text and trailing NUL padding is removed.
                return Encoding.ASCII.GetString(aAttribute).TrimEnd('\0');
            }
        }


        public CardResponseAPDU SendCommand(CardCommandAPDU aCommandAPDU)
        {
            if (aCommandAPDU == null)
                throw new ArgumentNullException();

            // Only T0 gets case-specific handling. T1 and any other protocol value send the APDU
            // as it is.
            switch (ActiveProtocol)
            {
                case SCardProtocolIdentifiers.T0: return TransmitT0(aCommandAPDU);
                case SCardProtocolIdentifiers.T1: return TransmitT1(aCommandAPDU);
            }

            return TransmitT1(aCommandAPDU);
        }


        /// <summary>
        /// Tries the mechanisms in this order: IsReinerSCT, the start/finish pair with key polling,
        /// the direct verify feature, then the two Mct features. It returns null on timeout, cancel
        /// or the other listed statuses, returns a response otherwise, and throws
        /// NotSupportedException when none is available.
        /// </summary>
        public CardResponseAPDU VerifyPinSecure(IWin32Window aOwner,
                                                ICardDialogs aDialogs, CardPinControl aPinControl,
                                                string sHeading, string sPrompt)
        {
            if (aDialogs == null)
                throw new ArgumentNullException();

            if (aPinControl == null)
                throw new ArgumentNullException();

            if (sHeading == null)
                throw new ArgumentNullException();

            if (sPrompt == null)
                throw new ArgumentNullException();


            CardResponseAPDU aResponse = null;

            CardCommandAPDU aCommandAPDU;
            SCardPinBlock aPinBlock;
            byte cPatternIndex;
            int iRetCode;


            // --- Reiner SCT
            if (IsReinerSCT)
            {
                // The terminal command built by the PIN control goes out through SendCommand, so
                // the T0/T1 handling above applies to it.
                aCommandAPDU = aPinControl.BuildTerminalCommandAPDU(0, null, 0);
                aResponse = SendCommand(aCommandAPDU);
                if (aResponse != null && (
                      (aResponse.SW == 0x6400) ||        // User timeout
                      (aResponse.SW == 0x6401) ))        // User cancelled
                    aResponse = null;
            }

            // --- PC/SC
            else if (FeatureVerifyPinStart != 0 && FeatureVerifyPinFinish != 0 &&
                     FeatureGetKeyPressed != 0)
            {
                aPinBlock = aPinControl.CreatePinBlock();
                // The index is 2 when confirmation is required and 3 otherwise, then ANDed with
                // PinPropEntryValidationCondition. For example, if that value is 1, then 2 becomes
                // 0 and 3 becomes 1.
                cPatternIndex = (aPinControl.MustConfirm
                                                ? (byte) 2
                                                : (byte) 3);
                cPatternIndex &= PinPropEntryValidationCondition;

                // The reader is started before the dialog opens. The dialog then polls keys
                // through OnGetKeyPressed, and VerifyPinFinish is called only after it returns OK.
                VerifyPinStart(aPinBlock, 60, 10, cPatternIndex,
                                aPinControl.Template.GenerateBytes());

                if (aDialogs.EnterPinSecure(aOwner, aPinControl,
                                     new CardGetKeyPressedEventHandler( OnGetKeyPressed ),
                                     sHeading, sPrompt, ConnectedReader,
                                     FeatureAbort != 0) == DialogResult.OK)
                {
                    iRetCode = VerifyPinFinish();
                    // Only these five values are mapped to null. Every other value, including
                    // other error statuses, is wrapped in a response for the caller to check.
                    if ((iRetCode == 0x6400) || // User timeout
                        (iRetCode == 0x6401) || // User cancelled
                        (iRetCode == 0x6402) ||
                        (iRetCode == 0x6403) ||
                        (iRetCode == 0x6b80) )
                        aResponse = null;
                    else
                        aResponse = new CardResponseAPDU(iRetCode);
                }
                else
                {
                    // When the dialog does not return OK, the started operation is still closed:
                    // by Abort when the reader supports it, otherwise by VerifyPinFinish with its
                    // result discarded.
                    if (FeatureAbort != 0)
                        Abort();
                    else
                        VerifyPinFinish();
                    aResponse = null;
                }
            }


            // --- PC/SC Direct
            else if (FeatureVerifyPinDirect != 0)
            {
                aPinBlock = aPinControl.CreatePinBlock();
                cPatternIndex = (aPinControl.MustConfirm
                                                ? (byte) 2
                                                : (byte) 3);
                cPatternIndex &= PinPropEntryValidationCondition;

                // One blocking call with no dialog; the same five status values as in the
                // start/finish path map to null.
                iRetCode = VerifyPinDirect(aPinBlock, 60, 10, cPatternIndex,
                                aPinControl.Template.GenerateBytes());

                if ((iRetCode == 0x6400) || // User timeout
                    (iRetCode == 0x6401) || // User cancelled
                    (iRetCode == 0x6402) ||
                    (iRetCode == 0x6403) ||
                    (iRetCode == 0x6b80) )
                    aResponse = null;
                else
                    aResponse = new CardResponseAPDU(iRetCode);
            }


            // --- Multilink MCT Universal or MCT Reader Direct
            else if (   (FeatureMctReaderDirect != 0)
                     || (FeatureMctUniversal    != 0) )
            {
                // The addresses are passed by ref to MctUniversal, but any values it writes back
                // are not read afterwards.
                const byte DEVICE_CT = 2;

                Byte[] aCommandBytes = aPinControl.BuildTerminalCommandAPDU(0, null, 0).GenerateBytes();
                Byte[] aResponseBytes = null;
                Byte   cDestinationAddr = DEVICE_CT;
                Byte   cSourceAddr = 1;

                // FeatureMctReaderDirect wins when both Mct features are present.
                if (FeatureMctReaderDirect != 0)
                {
                    aResponseBytes = MctReaderDirect(aCommandBytes);
                }
                else
                {
                    aResponseBytes = MctUniversal(ref cDestinationAddr, ref cSourceAddr,
                        aCommandBytes);
                }
                // The parsed response is checked for null before SW is read. Only timeout and
                // cancel are mapped to null here; other statuses are returned.
                aResponse = CardResponseAPDU.ParseBytes(aResponseBytes);

                // Cancel/timeout leads to null return
                if  ( (aResponse != null)
                   && ( (aResponse.SW == 0x6400) || // User timeout
                        (aResponse.SW == 0x6401) ) ) // User cancelled
                    aResponse = null;
            }


            // --- No support
            else
                throw new NotSupportedException();


            return aResponse;
        }


        /// <summary>
        /// Tests the same four conditions VerifyPinSecure branches on, so a true result means
        /// VerifyPinSecure will not throw NotSupportedException for lack of a mechanism.
        /// </summary>
        public bool CanVerifyPinSecure
        {
            get
            {
                if (IsReinerSCT)
                    return true;

                if (   (FeatureMctReaderDirect != 0)
                    || (FeatureMctUniversal    != 0)
                    || (FeatureVerifyPinDirect != 0) )
                    return true;

                if ( (FeatureVerifyPinStart  != 0)
                  && (FeatureVerifyPinFinish != 0)
                  && (FeatureGetKeyPressed   != 0) )
                    return true;

                return false;
            }
        }


        /// <summary>
        /// Only two mechanisms are tried: FeatureMctUniversal first, then the start/finish pair. No
        /// timeout or cancel status is mapped to null here, so the caller always gets the parsed or
        /// wrapped response.
        /// </summary>
        public CardResponseAPDU ModifyPinSecure(IWin32Window aOwner,
                                                ICardDialogs aDialogs, CardPinControl aPinControl,
                                                string sHeading, string sPrompt)
        {
            if (aDialogs == null)
                throw new ArgumentNullException();

            if (aPinControl == null)
                throw new ArgumentNullException();

            if (sHeading == null)
                throw new ArgumentNullException();

            if (sPrompt == null)
                throw new ArgumentNullException();


            CardResponseAPDU aResponse = null;


            // --- Multilink MCT Universal
            if (FeatureMctUniversal != 0)
            {
                const byte DEVICE_CT = 2;

                Byte cDestinationAddr = DEVICE_CT;
                Byte cSourceAddr = 1;

                aResponse = CardResponseAPDU.ParseBytes(
                        MctUniversal( ref cDestinationAddr, ref cSourceAddr,
                            aPinControl.BuildTerminalModifyCommandAPDU(0, null, 0).GenerateBytes()) );
            }

            // --- PC/SC
            else if (   (FeatureModifyPinStart  != 0)
                     && (FeatureModifyPinFinish != 0)
                     && (FeatureGetKeyPressed   != 0) )
            {
                SCardPinBlock aPinBlock = aPinControl.CreatePinBlock();
                byte cPatternIndex = (aPinControl.MustConfirm
                                       ? (byte) 2
                                       : (byte) 3);
                cPatternIndex &= PinPropEntryValidationCondition;

                // Offset and Offset2 are cast to byte, which keeps only their low 8 bits in the
                // default unchecked context.
                ModifyPinStart(aPinBlock, 60, 10,
                               (Byte) aPinControl.Offset, (Byte) aPinControl.Offset2,
                               3, cPatternIndex,
                               aPinControl.Template.GenerateBytes());
                // ModifyPinFinish is called right after ModifyPinStart, with no dialog or key
                // polling in between.
                aResponse = new CardResponseAPDU( ModifyPinFinish() );
            }

            // --- No support
            else
                throw new NotSupportedException();


            return aResponse;
        }


        public bool CanModifyPinSecure
        {
            get
            {
                // Reports false for every reader, independent of the features that ModifyPinSecure
                // checks.
                return false;
            }
        }


        /// <summary>
        /// Passed to the dialog as its key-poll callback. Any exception from GetKeyPressed is
        /// swallowed and 0x40 is returned, so polling never throws into the dialog.
        /// </summary>
        private byte OnGetKeyPressed(object sender, EventArgs e)
        {
            try
            {
                return GetKeyPressed();
            }
            catch
            {
                return 0x40;
            }
        }


        //--------------------------------------------------------------------------
        // T0 Command APDU Transmit
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0(CardCommandAPDU aCommandAPDU)
        {
            // Case 2 and 4 short, and case 2, 3 and 4 extended, each get their own handler. Cases
            // 1 and 3 short, and any other case value, go out through TransmitT1 unchanged.
            if (aCommandAPDU.Case == 2)
            {
                if (!aCommandAPDU.IsExtended)
                    return TransmitT0Case2S(aCommandAPDU);
            }

            if (aCommandAPDU.Case == 4)
            {
                if (!aCommandAPDU.IsExtended)
                    return TransmitT0Case4S(aCommandAPDU);
            }

            if (aCommandAPDU.Case == 2 && aCommandAPDU.IsExtended)
                return TransmitT0Case2E(aCommandAPDU);

            if (aCommandAPDU.Case == 3 && aCommandAPDU.IsExtended)
                return TransmitT0Case3E(aCommandAPDU);

            if (aCommandAPDU.Case == 4 && aCommandAPDU.IsExtended)
                return TransmitT0Case4E(aCommandAPDU);

            return TransmitT1(aCommandAPDU);
        }


        //--------------------------------------------------------------------------
        // Resend the command with the length reported by the card
        //--------------------------------------------------------------------------
        private CardResponseAPDU ResendWithLength(CardCommandAPDU aCommandAPDU, int iLengthLeft)
        {
            // A clone is used so the caller's APDU keeps its Le. An SW2 of 0 means 256, so status
            // 6C00 resends with Le 0x100.
            CardCommandAPDU aNewCommandAPDU = (CardCommandAPDU) aCommandAPDU.Clone();

            aNewCommandAPDU.Le = ((iLengthLeft == 0) ? 0x100 : iLengthLeft);

            // The reply is cut to the Le of the APDU passed in. For example, with Le 16 and status
            // 6C20, the command is resent with Le 32 and the data is truncated to 16 bytes.
            CardResponseAPDU aResponseAPDU = TransmitT1(aNewCommandAPDU);

            // Truncate the returned data part of the response APDU to the initially
            // expected number of bytes
            aResponseAPDU.TruncateData(aCommandAPDU.Le);

            return aResponseAPDU;
        }


        private CardResponseAPDU GetResponse(byte cClassByte, int iLengthLeft)
        {
            // GET RESPONSE with P1 and P2 set to zero, asking for iLengthLeft bytes.
            CardCommandAPDU aGetResponseAPDU = new CardCommandAPDU(cClassByte, CardISO7816.INS_GET_RESPONSE, 0x00, 0x00,
                iLengthLeft);

            return TransmitT1(aGetResponseAPDU);
        }


        /// <summary>
        /// Collects data from repeated GET RESPONSE commands while the card answers 61xx and
        /// requested bytes remain. Each request asks for the smaller of the offered count (SW2,
        /// with 0 read as 256) and the bytes still needed. For example, Le 600 with 6100: ask 256
        /// (344 left), ask 256 (88 left, 6158), ask 88, stop.
        /// </summary>
        private CardResponseAPDU GetResponseChained(byte cClassByte, int iLengthLeft, int iBytesProvided)
        {
            // The 0x9000 here is only a placeholder. The do-while runs at least once, so the
            // status is always replaced by that of the last GET RESPONSE.
            CardResponseAPDU aResponseAPDU = new CardResponseAPDU(0x9000);
            CardResponseAPDU aGetResponseAPDU;

            do
            {
                if (iBytesProvided == 0)
                    iBytesProvided = 0x100;

                aGetResponseAPDU =
                    GetResponse(cClassByte, Math.Min(iBytesProvided, iLengthLeft));

                if (aGetResponseAPDU.DataLength > 0)
                {
                    // Append response data returned by GET RESPONSE command
                    aResponseAPDU.AppendData(aGetResponseAPDU.GetData());
                    iLengthLeft -= aGetResponseAPDU.DataLength;
                }

                iBytesProvided = aGetResponseAPDU.SW2;
            }
            while ((iLengthLeft > 0) && (aGetResponseAPDU.SW1 == 0x61));

            aResponseAPDU.SW = aGetResponseAPDU.SW;
            return aResponseAPDU;
        }


        private CardResponseAPDU Envelope(byte cCLA, byte[] acData, int iOffset, int iLength)
        {
            // A single ENVELOPE, with P1 and P2 set to zero, carrying iLength bytes of acData
            // starting at iOffset.
            CardCommandAPDU aPutDataAPDU = new CardCommandAPDU(cCLA, CardISO7816.INS_ENVELOPE, 0x00, 0x00);
            aPutDataAPDU.SetData(acData, iOffset, iLength);

            return TransmitT1(aPutDataAPDU);
        }


        private CardResponseAPDU EnvelopeAll(byte cCLA, byte[] acData)
        {
            // Sends the bytes in segments of at most 255. For example, 600 bytes go out as 255,
            // 255 and 90. The loop stops at the first segment whose status is not 9000.
            int iRemainder = acData.Length;
            while (iRemainder > 0)
            {
                int iSegmentSize = Math.Min(iRemainder, 0xFF);
                CardResponseAPDU aPutDataAPDU =
                    Envelope(cCLA, acData, acData.Length - iRemainder, iSegmentSize);
                if (aPutDataAPDU.SW != 0x9000)
                    break;

                iRemainder -= iSegmentSize;
            }

            // After the loop, whether it finished or stopped early, an ENVELOPE without data is
            // sent. Its response, not the status of any segment, is what this method returns.
            CardCommandAPDU aGetResponseAPDU = new CardCommandAPDU(cCLA, CardISO7816.INS_ENVELOPE, 0x00, 0x00);
            return TransmitT1(aGetResponseAPDU);
        }


        //--------------------------------------------------------------------------
        // Command APDU Type 2 Short Transmission
        // Case 2S: Lc = 0, Ne > 0
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0Case2S(CardCommandAPDU aCommandAPDU)
        {
            CardResponseAPDU aResponseAPDU = TransmitT1(aCommandAPDU);

            // 6Cxx means the card wants the exact length given in SW2, so the command is resent
            // with it.
            if (aResponseAPDU.SW1 == 0x6C)
                aResponseAPDU = ResendWithLength(aCommandAPDU, aResponseAPDU.SW2);

            return aResponseAPDU;
        }


        //--------------------------------------------------------------------------
        // Command APDU Type 4 Short Transmission
        // Case 4S, Ne <= 256 decimal (00 - FF)
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0Case4S(CardCommandAPDU aCommandAPDU)
        {
            // The copy is sent with Le cleared, so no expected length goes out with the data; any
            // response data is fetched afterwards with GET RESPONSE.
            CardCommandAPDU aNewCommandAPDU = (CardCommandAPDU) aCommandAPDU.Clone();

            aNewCommandAPDU.Le = 0;

            CardResponseAPDU aResponseAPDU = TransmitT1(aNewCommandAPDU);

            // Two outcomes trigger a follow-up fetch. 9000 without data fetches the caller's Le
            // using the caller's CLA. 61xx without data fetches with class byte 0. For example,
            // 6110 with Le 0x20 asks for 0x10 bytes. Any other status is returned as received.
            if (aResponseAPDU.SW == 0x9000 && aResponseAPDU.DataLength == 0)
            {
                aResponseAPDU = GetResponse(aCommandAPDU.CLA, aCommandAPDU.Le);

                // The resend goes out with the caller's command, so it is truncated to its Le.
                if (aResponseAPDU.SW1 == 0x6C)
                    aResponseAPDU = ResendWithLength(aCommandAPDU, aResponseAPDU.SW2);
            }

            else if (aResponseAPDU.SW1 == 0x61 && aResponseAPDU.DataLength == 0)
            {
                // The T0 reports how many bytes are expected to be received via GET RESPONSE.
                aResponseAPDU = GetResponse(0, Math.Min(aResponseAPDU.SW2, aCommandAPDU.Le));
            }

            return aResponseAPDU;
        }


        //--------------------------------------------------------------------------
        // Command APDU Type 2 Extended Transmission
        // Case 2E, Ne <= 65536 (0001 - FFFF)
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0Case2E(CardCommandAPDU aCommandAPDU)
        {
            CardCommandAPDU aNewCommandAPDU = (CardCommandAPDU) aCommandAPDU.Clone();

            // The first attempt asks for 0x100, the largest short Le. Because ResendWithLength
            // receives this copy, a 6Cxx resend is truncated to 0x100 bytes.
            aNewCommandAPDU.Le = 0x100;

            CardResponseAPDU aResponseAPDU = TransmitT1(aNewCommandAPDU);

            if (aResponseAPDU.SW1 == 0x6C)
            {
                aResponseAPDU = ResendWithLength(aNewCommandAPDU, aResponseAPDU.SW2);
            }

            else if (aResponseAPDU.SW1 == 0x61)
            {
                // The T0 reports how many bytes are expected to be received via GET RESPONSE.
                if (aResponseAPDU.DataLength == 0)
                {
                    // The chain runs up to the caller's full extended Le, starting with the count
                    // the card offered in SW2.
                    aResponseAPDU = GetResponseChained(aCommandAPDU.CLA, aCommandAPDU.Le, aResponseAPDU.SW2);
                }
            }

            return aResponseAPDU;
        }


        //--------------------------------------------------------------------------
        // Command APDU Type 3 Extended Transmission
        // Case 3E: Lc > 0, Ne == 0
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0Case3E(CardCommandAPDU aCommandAPDU)
        {
            // The whole serialized extended APDU, header included, becomes the payload of the
            // ENVELOPE sequence.
            byte[] acData = aCommandAPDU.GenerateBytes();

            return EnvelopeAll(aCommandAPDU.CLA, acData);
        }


        //--------------------------------------------------------------------------
        // Command APDU Type 4 Extended Transmission
        // Case 4E, Ne <= 65536 (0001 - FFFF)
        //--------------------------------------------------------------------------
        private CardResponseAPDU TransmitT0Case4E(CardCommandAPDU aCommandAPDU)
        {
            CardResponseAPDU aResponseAPDU;

            // An Lc above 255 cannot be sent as a short command, so the serialized APDU is
            // enveloped. Otherwise a copy is sent with Le cleared.
            if (aCommandAPDU.Lc > 0xFF)
            {
                byte[] acData = aCommandAPDU.GenerateBytes();

                aResponseAPDU = EnvelopeAll(aCommandAPDU.CLA, acData);
            }
            else
            {
                CardCommandAPDU aNewCommandAPDU = (CardCommandAPDU) aCommandAPDU.Clone();
                aNewCommandAPDU.Le = 0;
                aResponseAPDU = TransmitT1(aNewCommandAPDU);
            }

            // After 90xx, the data is pulled with GET RESPONSE. The first request is Le when Le is
            // at most 0x100, else 0, which the chain reads as 256. For example, Le 1000 starts
            // with a 256-byte request.
            if (aResponseAPDU.SW1 == 0x90)
            {
                aResponseAPDU = GetResponseChained(aCommandAPDU.CLA, aCommandAPDU.Le,
                                       (aCommandAPDU.Le < 0x101)
                                        ? aCommandAPDU.Le : 0);
            }
            else if (aResponseAPDU.SW1 == 0x61)
            {
                // Request not fully satisfied
                // Do a repeated 'Get Response' command w. rem. of SW2

                aCommandAPDU.CLA = 0x00;
                // SW2 from the 61xx reply is the first count offered to the chain.
                aResponseAPDU = GetResponseChained(aCommandAPDU.CLA, aCommandAPDU.Le,
                                     aResponseAPDU.SW2);
            }

            return aResponseAPDU;
        }


        /// <summary>
        /// The single point where bytes reach the reader. It serializes, calls Transmit and parses,
        /// with no status handling of its own.
        /// </summary>
        private CardResponseAPDU TransmitT1(CardCommandAPDU aCommandAPDU)
        {
            byte[] acResponse;
            Transmit(aCommandAPDU.GenerateBytes(), out acResponse);
            return CardResponseAPDU.ParseBytes(acResponse);
        }
    }
}
