/*
 * Finds and opens a payment application on a smart card by sending ISO 7816 command APDUs through
 * a CardHandle. Construction runs TryToSelect, which selects a payment system directory (2PAY,
 * then 1PAY). Where that directory's FCI names a directory file, it reads one application entry
 * from it; if no selectable AID results, it tries a fixed list of RID/PIX pairs in order. Each
 * successful Select immediately runs Get Processing Options, which reads the records listed in the
 * Application File Locator into one EmvCardData held by the instance. GetData, GetChallenge and
 * Read each send a single command to the application currently selected on the card.
 */
using Galvira.SmartCard;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SmartCardAPI.CardModule.EMV
{
    public class EmvCard
    {

        #region FIELDS

        /// <summary>
        /// CardName reports this until a Select call overwrites it. Select stores the name before
        /// sending its command, so a refused attempt also leaves its name here.
        /// </summary>
        private string _cardName = "UNKNOWN EMV CARD";
        private CardHandle _cardHandle;

        /// <summary>
        /// Set only by the constructor, from the result of TryToSelect.
        /// </summary>
        private bool _isEmv = false;
        /// <summary>
        /// Directory FCI from the 2PAY or 1PAY selection. It is set back to null when it fails the
        /// template and length check in TryToSelect.
        /// </summary>
        private byte[] _fci;
        /// <summary>
        /// Last FCI returned by a successful SelectSystemEnvironment; a refused call leaves the
        /// previous value in place.
        /// </summary>
        private byte[] _fciOfSystemEnvironment;
        /// <summary>
        /// FCI of the application from the latest Select call. It is cleared at the start of each
        /// call, so it is null after a refused one.
        /// </summary>
        private byte[] _fciOfApplication;
        /// <summary>
        /// Cleared at the start of TryToSelect, then set from the directory record or by a
        /// successful Select.
        /// </summary>
        private byte[] _aid;
        /// <summary>
        /// Created once in the constructor and shared by every selection made through this
        /// instance; GetProcessingOptions fills it.
        /// </summary>
        private EmvCardData _cardData;
        #endregion

        #region CONSTRUCTORS AND DESTRUCTORS
        public EmvCard(CardHandle cardHandle)
        {

            this._isEmv = false;

            // Every command goes through the handle, so it is checked before anything is sent.
            if (cardHandle == null)
            {
                throw new ArgumentNullException("Can not create EMVCard. cardHandle argument is null.");
            }
            this._cardHandle = cardHandle;

            this._cardData = new EmvCardData();

            // An empty ATR ends construction with an exception, whereas a card that accepts no
            // selection only leaves IsEMV false.
            if (this._cardHandle.GetATR().Length == 0)
            {
                throw new Exception("_card._reader.GetATR().Length == 0.");
            }
            else if (TryToSelect())
            {
                this._isEmv = true;
            }

        }
        #endregion

        #region PUBLIC METHODS AND PROPERTIES
        public string CardName { get { return _cardName; } }
        public byte[] AID { get { return _aid; } }
        public bool IsEMV { get { return _isEmv; } }
        /// <summary>
        /// Returns true at the first successful selection: the AID from the directory first, then
        /// the fixed list in order.
        /// </summary>
        private bool TryToSelect()
        {
            _aid = null;

            #region PPSE
            {
                // The 2PAY name is tried first, and the 1PAY name only when the card refuses that
                // selection.
                _fci = SelectSystemEnvironment(System.Text.Encoding.ASCII.GetBytes("2PAY.SYS.DDF01"));
            }
            #endregion





            if (_fci == null)
            {
                _fci = SelectSystemEnvironment(System.Text.Encoding.ASCII.GetBytes("1PAY.SYS.DDF01"));
            }



            if (_fci != null)
            {

                // The length check only holds when the FCI uses a one-byte length, that is, a body
                // under 128 bytes; a directory FCI that fails it is not read, and the known
                // applications are tried instead.
                if (_fci[0] != 0x6F || _fci[1] != _fci.Length - 2)
                    _fci = null;


                // Stays -1 unless the proprietary template carries tag 88. Only values above zero
                // lead to a record read.
                int directorySfi = -1;
                CardDataObject fciTemplate = _fci == null ? null : CardDataObject.Parse(_fci);
                if (fciTemplate != null && fciTemplate.IsConstructed)
                {
                    CardDataObject dfName = fciTemplate.List.Find(0x84);
                    if (dfName != null)
                    {
                        byte[] ignore = dfName.Value;
                    }
                    CardDataObject proprietaryFci = fciTemplate.List.Find(0xA5);
                    if (proprietaryFci != null)
                    {
                        if (proprietaryFci.IsConstructed)
                        {
                            CardDataObject shortFileIdentifier = proprietaryFci.List.Find(0x88);
                            if (shortFileIdentifier != null)
                            {
                                directorySfi = shortFileIdentifier.Value[0];
                            }



                            CardDataObject languagePreference = proprietaryFci.List.Find(0x5F2D);
                            if (languagePreference != null)
                            {
                                byte[] ignore = languagePreference.Value;
                            }

                            CardDataObject issuerCodeTableIndex = proprietaryFci.List.Find(0x9F11);
                            if (issuerCodeTableIndex != null)
                            {
                                byte ignore = issuerCodeTableIndex.Value[0];
                            }

                        }

                        if (directorySfi > 0)
                        {
                            // READ RECORD puts the SFI in the top five bits of P2 and binary 100
                            // in the low three, which marks P1 as a record number; SFI 1 gives P2
                            // 0x0C. Only record 1 is read, and one 61 template is taken from it.
                            byte p2 = (byte)((directorySfi << 3) | 0x04);
                            byte p1 = 0x01;
                            CardCommandAPDU readRecordCommand = new CardCommandAPDU(0x00, 0xB2, p1, p2, 256);


                            CardResponseAPDU readRecordResponse = _cardHandle.SendCommand(readRecordCommand);
                            bool recordRead = readRecordResponse.IsSuccessful && readRecordResponse.GetData() != null;

                            CardDataObject dataObject = recordRead ? CardDataObject.Parse(readRecordResponse.GetData()) : null;
                            // The record must be a 70 template holding a constructed 61 template.
                            // Any other shape leaves _aid null and falls through to the list of
                            // known applications.
                            if (dataObject != null && dataObject.Tag == 0x70)
                            {
                                if (dataObject.IsConstructed)
                                {
                                    CardDataObject applTemplate = dataObject.List.Find(0x61);
                                    if (applTemplate != null && applTemplate.IsConstructed)
                                    {

                                        CardDataObject adfName = applTemplate.List.Find(0x4F);
                                        if (adfName != null)
                                        {
                                            // The ADF name (tag 4F) becomes the candidate AID, and
                                            // the application label (tag 50), passed through
                                            // CardHex.DataToTrace, becomes the card name.
                                            _aid = adfName.Value;
                                        }

                                        CardDataObject appPreferredName = applTemplate.List.Find(0x50);
                                        if (appPreferredName != null)
                                        {
                                            _cardName = CardHex.DataToTrace(appPreferredName.Value);
                                        }

                                        CardDataObject applicationPriorityIndicator = applTemplate.List.Find(0x87);
                                        if (applicationPriorityIndicator != null)
                                        {
                                            byte ignore = applicationPriorityIndicator.Value[0];
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // The directory AID counts only if selecting it succeeds; the outcome of the GPO that
            // Select runs does not affect this result.
            if ((_aid != null) && Select(_cardName, _aid))
            {
                return true;
            }
          
            // Each call builds an AID from a RID and a PIX and stops at the first one the card
            // accepts. This order decides which application is chosen when several are present,
            // and false follows only when all are refused.
            if (this.Select("VISA", EMV.RID_VISA, "CREDIT/DEBIT", EMV.PIX_VISA_CREDIT_OR_DEBIT)) { return true; }
            if (this.Select("VISA", EMV.RID_VISA, "ELECTRON", EMV.PIX_VISA_ELECTRON)) { return true; }
            if (this.Select("VISA", EMV.RID_VISA, "PLUS", EMV.PIX_VISA_PLUS)) { return true; }
            if (this.Select("MASTERCARD", EMV.RID_MASTERCARD, "CREDIT/DEBIT", EMV.PIX_MASTERCARD_CREDIT_OR_DEBIT)) { return true; }
            if (this.Select("MASTERCARD", EMV.RID_MASTERCARD, "UNKNOWN", EMV.PIX_MASTERCARD_UNKNOWN)) { return true; }
            if (this.Select("MASTERCARD", EMV.RID_MASTERCARD, "MAESTRO DEBIT", EMV.PIX_MASTERCARD_MAESTRO_DEBIT)) { return true; }
            if (this.Select("MASTERCARD", EMV.RID_MASTERCARD, "CIRRUS ATM", EMV.PIX_MASTERCARD_CIRRUS_ATM)) { return true;  }
            if (this.Select("MASTERCARD", EMV.RID_MASTERCARD_UK, "UK MAESTRO", EMV.PIX_MASTERCARD_UK_MAESTRO)) { return true; }       // premise: if it's a Maestro debit card it may or may not have AIDs registered to RID_MASTERCARD.
            if (this.Select("AMEX", EMV.RID_AMEX, "CREDIT", EMV.PIX_AMEX_CREDIT)) { return true; }
            if (this.Select("LINK", EMV.RID_LINK, "ATM", EMV.PIX_LINK_ATM)) { return true; }
            if (this.Select("CB", EMV.RID_CB, "ATM", EMV.PIX_CB_DEBIT)) { return true; }
            if (this.Select("JCB", EMV.RID_JCB, "CREDIT", EMV.PIX_JCB_CREDIT)) { return true; }
            if (this.Select("DANKORT", EMV.RID_DANKORT, "DEBIT", EMV.PIX_DANKORT_DEBIT)) { return true; }
            if (this.Select("COGEBAN", EMV.RID_COGEBAN, "PAGO BANCOMAT", EMV.PIX_COGEBAN_PAGO_BANCOMAT)) { return true; }
            if (this.Select("DINERS/CLUB/DISCOVER", EMV.RID_DINERS_CLUB_DISCOVER, "DINERS/CLUB/DISCOVER", EMV.PIX_DINERS_CLUB_DISCOVER)) { return true; }
            if (this.Select("BANRISUL", EMV.RID_BANRISUL, "BANRICOMPRAS DEBITO", EMV.PIX_BANRISUL_BANRICOMPRAS_DEBITO)) { return true; }
            if (this.Select("SPAN2", EMV.RID_SPAN2, "SPAN", EMV.PIX_SPAN2_SPAN)) { return true; }
            if (this.Select("INTERAC", EMV.RID_INTERAC, "DEBIT CARD", EMV.PIX_INTERAC_DEBIT_CARD)) { return true; }
            if (this.Select("DISCOVER", EMV.RID_DISCOVER, "ZIP", EMV.PIX_DISCOVER_ZIP)) { return true; }
            if (this.Select("UNIONPAY", EMV.RID_UNIONPAY, "DEBIT", EMV.PIX_UNIONPAY_DEBIT)) { return true; }
            if (this.Select("UNIONPAY", EMV.RID_UNIONPAY, "CREDIT", EMV.PIX_UNIONPAY_CREDIT)) { return true; }
            if (this.Select("UNIONPAY", EMV.RID_UNIONPAY, "QUASI CREDIT", EMV.PIX_UNIONPAY_QUASI_CREDIT)) { return true; }
            if (this.Select("UNIONPAY", EMV.RID_UNIONPAY, "ELECTRONIC CASH", EMV.PIX_UNIONPAY_ELECTRONIC_CASH)) { return true; }
            if (this.Select("ZKA", EMV.RID_ZKA, "GIROCARD", EMV.PIX_ZKA_GIROCARD)) { return true; }
            if (this.Select("EAPS/BANCOMAT", EMV.RID_EAPS_BANCOMAT, "PAGO BANCONMAT", EMV.PIX_EAPS_BANCOMAT_PAGO_BANCONMAT)) { return true; }
            if (this.Select("EAPS/VERVE", EMV.RID_EAPS_VERVE, "VERVE", EMV.PIX_EAPS_VERVE_VERVE)) { return true; }
            if (this.Select("EXCHANGE NETWORK", EMV.RID_EXCHANGE_NETWORK, "ATM CARD", EMV.PIX_EXCHANGE_NETWORK_ATM_CARD)) { return true; }
            if (this.Select("EAPS/VERVE", EMV.RID_RUPAY, "VERVE", EMV.PIX_RUPAY_RUPAY)) { return true; }

            return false;
        }
        #region SELECT SECTION
        /// <summary>
        /// Sends SELECT by DF name (P1 04, P2 00 for the first or only occurrence), keeps the
        /// returned FCI and AID, then runs GetProcessingOptions. It returns false only when the
        /// card refuses SELECT, and true otherwise, whatever GPO and the record reads return.
        /// </summary>
        public bool Select(string cardName, byte[] aid)
        {
            this._cardName = cardName;

            #region select date file
            CardCommandAPDU selectCommand = new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, aid,256);
            CardResponseAPDU response = _cardHandle.SendCommand(selectCommand);
            this._fciOfApplication = null;
            if (!response.IsSuccessful)
            {
                return false;
            }
            else
            {
                this._fciOfApplication = response.GetData();
                this._aid = aid;
                this._cardName = cardName;
            }
            CardDataObject cdo = CardDataObject.Parse(this._fciOfApplication);
            if (cdo != null && cdo.IsConstructed)
            {
                CardDataObject dfName = cdo.List.Find(0x84);
                if (dfName != null)
                {
                    byte[] ignore = dfName.Value;
                }
                CardDataObject proprietaryFci = cdo.List.Find(0xA5);
                if (proprietaryFci != null && proprietaryFci.IsConstructed)
                {
                    CardDataObject applicationLabel = proprietaryFci.List.Find(0x50);
                    if (applicationLabel != null)
                    {
                        byte[] ignore = applicationLabel.Value;
                    }
                    CardDataObject applicationPriorityIndicator = proprietaryFci.List.Find(0x87);
                    if (applicationPriorityIndicator != null)
                    {
                        byte ignore = applicationPriorityIndicator.Value[0];
                    }
                    CardDataObject languagePreference = proprietaryFci.List.Find(0x5F2D);
                    if (languagePreference != null)
                    {
                        byte[] ignore = languagePreference.Value;
                    }
                    CardDataObject issuerCodeTableIndex = proprietaryFci.List.Find(0x9F11);
                    if (issuerCodeTableIndex != null)
                    {
                        byte ignore = issuerCodeTableIndex.Value[0];
                    }


                }

            }
            #endregion


            #region GPO(READING THE APPLICATION DEPENDENT DATA IN THE CARD)
            // GPO is sent right after SELECT because the card answers it for the application just
            // selected. Its return value is discarded; its results go into _cardData.
            GetProcessingOptions();
            #endregion



            return true;
        }

       
        /// <summary>
        /// Joins RID then PIX into one AID, so a 5-byte RID and a 2-byte PIX give a 7-byte AID. The
        /// name becomes "cardName/label", for example "VISA/ELECTRON".
        /// </summary>
        private bool Select(string cardName, byte[] rid, string pixCountryAndAppCode, byte[] pix)
        {
            string fullCardName = cardName + "/" + pixCountryAndAppCode;

            byte[] aid = new byte[rid.Length + pix.Length];
            Array.Copy(rid, aid, rid.Length);
            Array.Copy(pix, 0, aid, rid.Length, pix.Length);
            return this.Select(fullCardName, aid);
        }

        /// <summary>
        /// Selects a directory by name with the same SELECT as Select, but runs no GPO and leaves
        /// _aid and _cardName untouched. Returns null when the card refuses.
        /// </summary>
        public byte[] SelectSystemEnvironment(byte[] aid)
        {
            CardCommandAPDU selectCommand = new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, aid, 256);

            CardResponseAPDU response = this._cardHandle.SendCommand(selectCommand);
            if (!response.IsSuccessful)
            {
                return null;
            }
            this._fciOfSystemEnvironment = response.GetData();
            return this._fciOfSystemEnvironment;
        }
        #endregion
        #region GPO COMMAND
        /// <summary>
        /// Runs GPO for the selected application and reads every record the AFL lists. Returns the
        /// raw GPO response, or null if the card refuses, the format is not recognised, or any
        /// locator entry or record fails its check.
        /// </summary>
        public byte[] GetProcessingOptions()
        {//GPO 

            // 83 00 is the command template tag with zero length, so the command carries empty
            // PDOL data.
            byte[] commandData = new byte[] { 0x83,0x00 };
            //GetProcessingOptions
            CardCommandAPDU GPOCommand = new CardCommandAPDU(EMV.CLA, EMV.INS_GET_PROCESSING_OPTIONS, 0x00, 0x00, commandData, 256);
            CardResponseAPDU response = _cardHandle.SendCommand(GPOCommand);
            if (!response.IsSuccessful)
            {
                return null;
            }

            byte[] responseData = response.GetData();
            int index = 0;
            EMV_TAG responseFormat = EMV_TAG.Unknown;
            // The first byte sets the format. 80 is a primitive object holding the AIP followed by
            // the AFL; 77 is a constructed template holding tagged AIP and AFL objects.
            if (responseData[index] == 0x80)
            {
                responseFormat = EMV_TAG.ResponseMessageFormat1;
            }
            if (responseData[index] == 0x77)
            {
                responseFormat = EMV_TAG.ResponseMessageFormat2;
            }
            if (responseFormat == EMV_TAG.Unknown)
            {
                return null;
            }
            
            CardDataObject cdo = CardDataObject.Parse(responseData);
            if (cdo == null)
            {
                return null;
            }
            byte[] AIPBytes = new byte[2];

            if (responseFormat == EMV_TAG.ResponseMessageFormat1)
            {
                if (cdo.IsConstructed)
                {
                    return null;
                }
                index++;
                // Format 1 has a one-byte length, so the response must be exactly that length plus
                // the tag and length bytes. For example, 80 0A followed by 10 bytes is 12 bytes
                // long and passes, with the AIP at offsets 2 and 3.
                if (responseData.Length != responseData[index++] + 2)
                {
                    return null;
                }
                
                AIPBytes[0] = responseData[index++];
                AIPBytes[1] = responseData[index++];
            }
            else //responseFormat == EMV_TAG.ResponseMessageFormat2
            {
                if (!cdo.IsConstructed)
                {
                    return null;
                }
                CardDataObject applicationInterchangeProfile = cdo.Find((int)EMV_TAG.ApplicationInterchangeProfile);
                if (applicationInterchangeProfile.Value != null)
                {
                    AIPBytes[0] = applicationInterchangeProfile.Value[0];
                    AIPBytes[1] = applicationInterchangeProfile.Value[1];
                }
            }
            // The AIP is stored before any record is read, so it stays in CardData even when the
            // record loop later returns null.
            this._cardData.ApplicationInterchangeProfile = AIPBytes;

            byte[] fileLocator = new byte[4];
            if (responseFormat == EMV_TAG.ResponseMessageFormat1)
            {
                // In format 1 the AFL is everything after the 2-byte AIP, starting at offset 4. A
                // 12-byte response therefore gives an 8-byte AFL, which is two entries.
                Array.Resize(ref fileLocator, responseData.Length - 4);
                Array.Copy(responseData, 4, fileLocator, 0, fileLocator.Length);
            }
            else //responseFormat == EMV_TAG.ResponseMessageFormat2
            {
                CardDataObject applicationFileLocator = cdo.Find((int)EMV_TAG.ApplicationFileLocator);
                if (applicationFileLocator.Value == null)
                {
                    return null;
                }                
                Array.Resize(ref fileLocator, applicationFileLocator.Value.Length);
                Array.Copy(applicationFileLocator.Value, fileLocator, fileLocator.Length);
            }

            int locatorIndex = 0;
            // Each AFL entry has four bytes: the SFI shifted into the top five bits, the first
            // record, the last record, and a count of records for offline data authentication.
            // Entry 08 01 03 00 reads records 1 to 3 of SFI 1.
            while (locatorIndex < fileLocator.Length)
            {
                byte sfiByte = fileLocator[locatorIndex++];
                // The low three bits must be zero, record numbers start at 1, and the range must
                // not run backwards. Any breach ends the whole method with null.
                if ((sfiByte & 0x07) != 0)
                {
                    return null;
                }
                byte sfi = (byte)((sfiByte & 0xF8) >> 3);
                byte startingRecordNumber = fileLocator[locatorIndex++];
                if (startingRecordNumber == 0)
                {
                    return null;
                }
                byte endingRecordNumber = fileLocator[locatorIndex++];
                if (endingRecordNumber < startingRecordNumber)
                {
                    return null;
                }
                byte numRecordsInvolvedInOfflineDataAuthentication = fileLocator[locatorIndex++];

                for (int j = startingRecordNumber; j <= endingRecordNumber; j++)
                {
                    byte[] record = Read(sfi, j);
                    // Each record goes to _cardData.Import, including a null from a refused read.
                    // The first record Import rejects ends the method with null.
                    if (!this._cardData.Import(record))
                    {                      
                        return null;
                    }
                }
            }            
            return responseData;
        }
        /// <summary>
        /// Sends GET CHALLENGE (INS 84) with Le 0 and returns the card's reply. Unlike the other
        /// commands here, a refusal throws instead of returning null.
        /// </summary>
        public byte[] GetChallenge()
        {
            CardCommandAPDU challengeCommand = new CardCommandAPDU(0x00, 0x84, 0, 0, 0);
            CardResponseAPDU response = this._cardHandle.SendCommand(challengeCommand);

            if (!response.IsSuccessful)
                throw new Exception("Incorrent challengre");

            return response.GetData();


        }
        #endregion
        /// <summary>
        /// Sends GET DATA (INS CA) for a tag and returns the value of the parsed response object.
        /// Only the four tags tested below return a value; any other tag yields null even when the
        /// card answered.
        /// </summary>
        public byte[] GetData(EMV_TAG dataObjectTag)
        {
            // The tag is split into P1 (high byte) and P2 (low byte), so a two-byte tag 0x9F36
            // gives P1 0x9F and P2 0x36.
            byte p1 = (byte)((((int)dataObjectTag) & 0xff00) >> 8);
            byte p2 = (byte)(((int)dataObjectTag) & 0x00ff);


            CardCommandAPDU getDataCommand = new CardCommandAPDU(EMV.CLA, 0xCA, p1, p2, 256);
            CardResponseAPDU response = this._cardHandle.SendCommand(getDataCommand);
            if (!response.IsSuccessful)
            {
                return null;
            }

            byte[] responseData = response.GetData();
            if (responseData == null)
                return null;
            CardDataObject cdo = CardDataObject.Parse(responseData);
            if (cdo == null)
            {
                return null;
            }
            byte[] value = cdo.Value;



            if (dataObjectTag == EMV_TAG.LastOnlineApplicationTransactionCounterRegister)
            {
            }
            else if (dataObjectTag == EMV_TAG.PersonalIdentificationNumberTryCounter)
            {
            }
            else if (dataObjectTag == EMV_TAG.ApplicationTransactionCounter)
            {
            }
            else if (dataObjectTag == EMV_TAG.LogFormat)
            {

            }

            else
                value = null;
            return value;


        }
        #region OTHER COMMANDS


        /// <summary>
        /// Sends READ RECORD for one record of file sfi, with P2 carrying the SFI in the top five
        /// bits and binary 100 below it; SFI 2 gives P2 0x14. Returns the record body, or null when
        /// the card refuses.
        /// </summary>
        public byte[] Read(int sfi, int recordNumber)
        {

            byte p2 = (byte)((sfi << 3) | 0x04);
            CardCommandAPDU readRecordCommand = new CardCommandAPDU(0x00, 0xB2, (byte)recordNumber, p2, 256);
            CardResponseAPDU readRecordResponse = _cardHandle.SendCommand(readRecordCommand);
            if (!readRecordResponse.IsSuccessful)
            {
                return null;
            }
            return readRecordResponse.GetData();
        }
        /// <summary>
        /// The object created in the constructor, filled only through GetProcessingOptions.
        /// </summary>
        public EmvCardData CardData { get { return this._cardData; } }
    }
    #endregion
    #endregion
}
