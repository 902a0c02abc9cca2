/*
 * Collects EMV data elements from one BER-TLV template into byte arrays that callers read through
 * properties. Import parses the bytes with CardDataObject.Parse and checks that the root is a
 * constructed object tagged 0x70. It then looks up each known EMV_TAG through AddDataElement,
 * which stores the value in the matching field and appends a hex line to a text log. IsValid then
 * reports whether four required elements were found, and Reset clears the stored fields between
 * cards. ApplicationInterchangeProfile is not taken from the template; a caller sets it through
 * its property.
 */
using System;
using System.Collections.Generic;

using Galvira.SmartCard;

namespace SmartCardAPI.CardModule.EMV
{
    public class EmvCardData
    {
        /// <summary>
        /// Each field stays null until an imported template contains its tag. Import only
        /// overwrites a field when the tag is found and never clears one, so a value from an
        /// earlier template survives when a later template lacks that tag.
        /// </summary>
        byte[] ApplicationCurrencyExponentField;
        byte[] ApplicationDiscretionaryDataField;
        byte[] ApplicationEffectiveDateField;
        byte[] ApplicationExpirationDateField;
        byte[] ApplicationInterchangeProfileField;
        byte[] ApplicationPrimaryAccountNumberField;
        byte[] ApplicationPrimaryAccountNumberSequenceNumberField;
        byte[] ApplicationUsageControlField;
        byte[] ApplicationVersionNumberField;
        byte[] CardholderNameField;
        byte[] CardholderNameExtendedField;
        byte[] CardholderVerificationMethodListField;
        byte[] CardRiskManagementDataObjectList1Field;
        byte[] CardRiskManagementDataObjectList2Field;
        byte[] IssuerActionCodeDefaultField;
        byte[] IssuerActionCodeDenialField;
        byte[] IssuerActionCodeOnlineField;
        byte[] IssuerCountryCodeField;
        byte[] ServiceCodeField;
        byte[] StaticDataAuthenticationTagListField;
        byte[] Track1DiscretionaryDataField;
        byte[] Track2DiscretionaryDataField;
        byte[] Track2EquivalentDataField;

        /// <summary>
        /// Grows by one line, ending in CRLF, for each element found. Neither Import nor Reset
        /// empties it, so it keeps accumulating over every import on this instance.
        /// </summary>
        string mDataLog = "";

        /// <summary>
        /// Root object from the most recent Import, kept so AddDataElement can search it. It is
        /// null after a parse that returned null, and every lookup then fails.
        /// </summary>
        CardDataObject mTlvTemplate;

        public EmvCardData()
        {

        }

        /// <summary>
        /// Returns false without touching any data field when the bytes do not parse, the root is
        /// primitive, or its tag is not 0x70. Returns true once those checks pass, even if no
        /// element was found, so callers need IsValid to judge the content.
        /// </summary>
        public bool Import(byte[] tlvTemplate)
        {
            CardDataObject cdo = CardDataObject.Parse(tlvTemplate);
            // Assigned before the checks, so a template rejected below still replaces the previous
            // root here.
            mTlvTemplate = cdo;

            if (mTlvTemplate == null)
                return false;

            if (mTlvTemplate.IsConstructed == false)
            {
                return false; // bad tag
            }

            // A primitive root carrying tag 0x70 was already rejected above, so both conditions
            // must hold for loading to go on.
            if (mTlvTemplate.Tag != 0x0070)
            {
                return false; // bad tag
            }

            // load them all
            AddDataElement("Application Currency Exponent", EMV_TAG.ApplicationCurrencyExponent, ref ApplicationCurrencyExponentField);
            // Each lookup is independent and its bool result is ignored, so a missing tag only
            // leaves its field unchanged while the remaining lookups still run.
            AddDataElement("Application Discretionary Data", EMV_TAG.ApplicationDiscretionaryData, ref ApplicationDiscretionaryDataField);
            AddDataElement("Application Effective Date", EMV_TAG.ApplicationEffectiveDate, ref ApplicationEffectiveDateField);
            AddDataElement("Application Expiration Date", EMV_TAG.ApplicationExpirationDate, ref ApplicationExpirationDateField);
            AddDataElement("Application Primary Account Number", EMV_TAG.ApplicationPrimaryAccountNumber, ref ApplicationPrimaryAccountNumberField);
            AddDataElement("Application Primary Account Number Sequence Number", EMV_TAG.ApplicationPrimaryAccountNumberSequenceNumber, ref ApplicationPrimaryAccountNumberSequenceNumberField);
            AddDataElement("Application Usage Control", EMV_TAG.ApplicationUsageControl, ref ApplicationUsageControlField);
            AddDataElement("Application Version Number", EMV_TAG.ApplicationVersionNumber, ref ApplicationVersionNumberField);
            AddDataElement("Cardholder Name", EMV_TAG.CardholderName, ref CardholderNameField);
            AddDataElement("Cardholder Name Extended", EMV_TAG.CardholderNameExtended, ref CardholderNameExtendedField);
            AddDataElement("Cardholder Verification Method List", EMV_TAG.CardholderVerificationMethodList, ref CardholderVerificationMethodListField);
            AddDataElement("Card Risk Management Data Object List 1", EMV_TAG.CardRiskManagementDataObjectList1, ref CardRiskManagementDataObjectList1Field);
            AddDataElement("Card Risk Management Data Object List 2", EMV_TAG.CardRiskManagementDataObjectList2, ref CardRiskManagementDataObjectList2Field);
            AddDataElement("Issuer Action Code - Default", EMV_TAG.IssuerActionCodeDefault, ref IssuerActionCodeDefaultField);
            AddDataElement("Issuer Action Code - Denial", EMV_TAG.IssuerActionCodeDenial, ref IssuerActionCodeDenialField);
            AddDataElement("Issuer Action Code - Online", EMV_TAG.IssuerActionCodeOnline, ref IssuerActionCodeOnlineField);
            AddDataElement("Issuer Country Code", EMV_TAG.IssuerCountryCode, ref IssuerCountryCodeField);
            AddDataElement("Service Code", EMV_TAG.ServiceCode, ref ServiceCodeField);
            AddDataElement("Static Data Authentication Tag List", EMV_TAG.StaticDataAuthenticationTagList, ref StaticDataAuthenticationTagListField);
            AddDataElement("Track 1 Discretionary Data", EMV_TAG.Track1DiscretionaryData, ref Track1DiscretionaryDataField);
            AddDataElement("Track 2 Discretionary Data", EMV_TAG.Track2DiscretionaryData, ref Track2DiscretionaryDataField);
            AddDataElement("Track 2 Equivalent Data", EMV_TAG.Track2EquivalentData, ref Track2EquivalentDataField);

            return true;
        }

        /// <summary>
        /// Searches the stored root for the tag with List.Find. On a hit it points element at the
        /// found object's Value and logs the title with the value in hex. Taking the field by ref
        /// lets this one method fill any field. It returns false, leaving element and the log
        /// unchanged, when no template is loaded or the tag is absent.
        /// </summary>
        private bool AddDataElement(string title, EMV_TAG tag, ref byte[] element)
        {
            if (mTlvTemplate == null)
            {
                return false;
            }

            CardDataObject o = mTlvTemplate.List.Find((int)tag, true);
            if (o == null)
            {
                return false;
            }

            element = o.Value;
            string dataString = title + ": " + CardHex.FromByteArray(element);
            mDataLog += dataString + "\r\n";

            return true;
        }

        /// <summary>
        /// Requires the expiration date, the primary account number and both card risk management
        /// data object lists, while every other field may be null. Before any Import, or right
        /// after Reset, it returns false.
        /// </summary>
        public bool IsValid()
        {
            if (ApplicationExpirationDateField == null)
            {
                return false;
            }

            if (ApplicationPrimaryAccountNumberField == null)
            {
                return false;
            }

            if (CardRiskManagementDataObjectList1Field == null)
            {
                return false;
            }

            if (CardRiskManagementDataObjectList2Field == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nulls every data field, ApplicationInterchangeProfile included, but leaves mDataLog and
        /// mTlvTemplate as they are, so DataLog still shows lines from earlier imports.
        /// </summary>
        public void Reset()
        {
            ApplicationCurrencyExponentField = null;
            ApplicationDiscretionaryDataField = null;
            ApplicationEffectiveDateField = null;
            ApplicationExpirationDateField = null;
            ApplicationInterchangeProfileField = null;
            ApplicationPrimaryAccountNumberField = null;
            ApplicationPrimaryAccountNumberSequenceNumberField = null;
            ApplicationUsageControlField = null;
            ApplicationVersionNumberField = null;
            CardholderNameField = null;
            CardholderNameExtendedField = null;
            CardholderVerificationMethodListField = null;
            CardRiskManagementDataObjectList1Field = null;
            CardRiskManagementDataObjectList2Field = null;
            IssuerActionCodeDefaultField = null;
            IssuerActionCodeDenialField = null;
            IssuerActionCodeOnlineField = null;
            IssuerCountryCodeField = null;
            ServiceCodeField = null;
            StaticDataAuthenticationTagListField = null;
            Track1DiscretionaryDataField = null;
            Track2DiscretionaryDataField = null;
            Track2EquivalentDataField = null;
        }

        public byte[] ApplicationCurrencyExponent
        {
            get { return ApplicationCurrencyExponentField; }
        }

        public byte[] ApplicationDiscretionaryData
        {
            get { return ApplicationDiscretionaryDataField; }
        }

        public byte[] ApplicationEffectiveDate
        {
            get { return ApplicationEffectiveDateField; }
        }

        public byte[] ApplicationExpirationDate
        {
            get { return ApplicationExpirationDateField; }
        }

        /// <summary>
        /// The only property with a setter, because Import never loads this element; Reset still
        /// clears it along with the rest.
        /// </summary>
        public byte[] ApplicationInterchangeProfile
        {
            get { return ApplicationInterchangeProfileField; }
            set { ApplicationInterchangeProfileField = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so any change a caller makes to its contents is also
        /// seen through this object.
        /// </summary>
        public byte[] ApplicationPrimaryAccountNumber
        {
            get { return ApplicationPrimaryAccountNumberField; }
        }

        public byte[] ApplicationPrimaryAccountNumberSequenceNumber
        {
            get { return ApplicationPrimaryAccountNumberSequenceNumberField; }
        }

        public byte[] ApplicationUsageControl
        {
            get { return ApplicationUsageControlField; }
        }

        public byte[] ApplicationVersionNumber
        {
            get { return ApplicationVersionNumberField; }
        }

        public byte[] CardholderName
        {
            get { return CardholderNameField; }
        }

        public byte[] CardholderNameExtended
        {
            get { return CardholderNameExtendedField; }
        }

        public byte[] CardholderVerificationMethodList
        {
            get { return CardholderVerificationMethodListField; }
        }

        public byte[] CardRiskManagementDataObjectList1
        {
            get { return CardRiskManagementDataObjectList1Field; }
        }

        public byte[] CardRiskManagementDataObjectList2
        {
            get { return CardRiskManagementDataObjectList2Field; }
        }

        public byte[] IssuerActionCodeDefault
        {
            get { return IssuerActionCodeDefaultField; }
        }

        public byte[] IssuerActionCodeDenial
        {
            get { return IssuerActionCodeDenialField; }
        }

        public byte[] IssuerActionCodeOnline
        {
            get { return IssuerActionCodeOnlineField; }
        }

        public byte[] ServiceCode
        {
            get { return ServiceCodeField; }
        }

        public byte[] StaticDataAuthenticationTagList
        {
            get { return StaticDataAuthenticationTagListField; }
        }

        public byte[] Track1DiscretionaryData
        {
            get { return Track1DiscretionaryDataField; }
        }

        public byte[] Track2DiscretionaryData
        {
            get { return Track2DiscretionaryDataField; }
        }

        public byte[] Track2EquivalentData
        {
            get { return Track2EquivalentDataField; }
        }

        /// <summary>
        /// Holds every line added by successful lookups, in the order Import requests the tags,
        /// across all imports on this instance.
        /// </summary>
        public string DataLog
        {
            get { return mDataLog; }
        }
    }
}
