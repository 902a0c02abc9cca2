/*
 * Gives the EMV tag numbers names, so that card code can ask for a data object or look it up by
 * name rather than by number. A two-byte tag is kept as one number with its first byte high:
 * 0x5F20 stands for the tag bytes 5F 20.
 */
namespace SmartCardAPI.CardModule.EMV
{
    /// <summary>
    /// EMV data object tags, with the tag numbers of the EMV specification.
    /// </summary>
    public enum EMV_TAG
    {
        /// <summary>No tag.</summary>
        Unknown = 0,
        ApplicationPrimaryAccountNumber = 0x5A,
        Track2EquivalentData = 0x57,
        /// <summary>
        /// The test cards' processing-options answers come in both forms. Format 2 (0x77) is a
        /// template holding tagged objects such as 0x82 and 0x94. Format 1 (0x80) holds the same
        /// values run together with no tags.
        /// </summary>
        ResponseMessageFormat2 = 0x77,
        ResponseMessageFormat1 = 0x80,
        ApplicationInterchangeProfile = 0x82,
        CardRiskManagementDataObjectList1 = 0x8C,
        CardRiskManagementDataObjectList2 = 0x8D,
        CardholderVerificationMethodList = 0x8E,
        ApplicationFileLocator = 0x94,
        CardholderName = 0x5F20,
        ApplicationExpirationDate = 0x5F24,
        ApplicationEffectiveDate = 0x5F25,
        IssuerCountryCode = 0x5F28,
        ServiceCode = 0x5F30,
        ApplicationPrimaryAccountNumberSequenceNumber = 0x5F34,
        ApplicationDiscretionaryData = 0x9F05,
        ApplicationUsageControl = 0x9F07,
        ApplicationVersionNumber = 0x9F08,
        CardholderNameExtended = 0x9F0B,
        IssuerActionCodeDefault = 0x9F0D,
        IssuerActionCodeDenial = 0x9F0E,
        IssuerActionCodeOnline = 0x9F0F,
        LastOnlineApplicationTransactionCounterRegister = 0x9F13,
        PersonalIdentificationNumberTryCounter = 0x9F17,
        Track1DiscretionaryData = 0x9F1F,
        Track2DiscretionaryData = 0x9F20,
        ApplicationTransactionCounter = 0x9F36,
        ApplicationCurrencyExponent = 0x9F44,
        StaticDataAuthenticationTagList = 0x9F4A,
        LogFormat = 0x9F4F
    }
}
