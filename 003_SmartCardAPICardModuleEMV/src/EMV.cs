/*
 * Holds EMV constants as static members of a sealed class with no methods: a class byte and an
 * instruction byte for a GET PROCESSING OPTIONS command, one-bit masks for testing a byte of the
 * Application Interchange Profile, and registered application provider identifiers (RID) paired
 * with proprietary extensions (PIX) for each payment scheme. Callers combine these values
 * themselves. Nothing here sends commands or reads cards.
 */
namespace SmartCardAPI.CardModule.EMV
{
    public sealed class EMV
    {
        /// <summary>
        /// Class byte to pair with the INS values below when a command header is built; with
        /// INS_GET_PROCESSING_OPTIONS the header starts 80 A8.
        /// </summary>
        public const byte CLA = 0x80;

        //One hot
        public const byte AIP_SDA_SUPPORTED = 0x40;
        public const byte AIP_DDA_SUPPORTED = 0x20;
        public const byte AIP_CARDHOLDER_VERIFICATION_SUPPORTED = 0x10;
        public const byte AIP_TERMINAL_RISK_MANAGENMENT_REQUIRED = 0x08;
        public const byte AIP_ISSUER_AUTHENTICATION_SUPPORTED = 0x04;
        /// <summary>
        /// Each mask isolates one bit, so a flag is tested as (aip &amp; mask) != 0; an AIP byte of
        /// 0x61, for example, has SDA (0x40), DDA (0x20) and CDA (0x01) set. No mask is defined
        /// here for 0x80 or 0x02.
        /// </summary>
        public const byte AIP_CDA_SUPPORTED = 0x01;

        // INS
        public const byte INS_GET_PROCESSING_OPTIONS = 0xA8;

        // Registered PIXes: http://www.openscdp.org/scripts/tutorial/emv/aid.html

        public static byte[] RID_VISA = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x03 };
        /// <summary>
        /// A full application identifier is the five-byte RID followed directly by one PIX, so
        /// RID_VISA with PIX_VISA_ELECTRON gives the seven bytes A0 00 00 00 03 20 10.
        /// </summary>
        public static byte[] PIX_VISA_CREDIT_OR_DEBIT = { 0x10, 0x10 };
        public static byte[] PIX_VISA_ELECTRON = { 0x20, 0x10 };
        public static byte[] PIX_VISA_VPAY = { 0x20, 0x20 };
        public static byte[] PIX_VISA_PLUS = { 0x80, 0x10 };
        /// <summary>
        /// PIX values repeat across schemes, with 10 10 appearing under Visa, Mastercard, Link, CB,
        /// JCB and others, so a PIX only identifies an application together with its RID.
        /// </summary>
        public static byte[] RID_MASTERCARD = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x04 };
        public static byte[] PIX_MASTERCARD_CREDIT_OR_DEBIT = { 0x10, 0x10 };
        public static byte[] PIX_MASTERCARD_UNKNOWN = new byte[] { 0x99, 0x99 };
        public static byte[] PIX_MASTERCARD_MAESTRO_DEBIT = new byte[] { 0x30, 0x60 };
        public static byte[] PIX_MASTERCARD_CIRRUS_ATM = new byte[] { 0x60, 0x00 };
        public static byte[] RID_MASTERCARD_UK = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x05 };
        public static byte[] PIX_MASTERCARD_UK_MAESTRO = { 0x00, 0x01 };
        public static byte[] RID_AMEX = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x25 };
        /// <summary>
        /// PIX lengths run from this single byte up to five bytes for ZKA, so code that compares or
        /// joins them must use each array's Length, not a fixed size.
        /// </summary>
        public static byte[] PIX_AMEX_CREDIT = { 0x01 };
        public static byte[] RID_LINK = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x29 };
        public static byte[] PIX_LINK_ATM = { 0x10, 0x10 };
        public static byte[] RID_CB = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x42 };
        public static byte[] PIX_CB_CREDIT_DEBIT = { 0x10, 0x10 };
        public static byte[] PIX_CB_DEBIT = { 0x20, 0x10 };
        public static byte[] RID_JCB = new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x65 };
        public static byte[] PIX_JCB_CREDIT = { 0x10, 0x10 };
        public static byte[] RID_DANKORT = new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x21 };
        public static byte[] PIX_DANKORT_DEBIT = { 0x10, 0x10 };
        public static byte[] RID_COGEBAN = new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x41 };
        public static byte[] PIX_COGEBAN_PAGO_BANCOMAT = new byte[] { 0x00, 0x01 };
        public static byte[] RID_DINERS_CLUB_DISCOVER = new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x52 };
        public static byte[] PIX_DINERS_CLUB_DISCOVER = new byte[] { 0x30, 0x10 };
        public static byte[] RID_BANRISUL = new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x54 };
        public static byte[] PIX_BANRISUL_BANRICOMPRAS_DEBITO = new byte[] { 0x44, 0x42 };
        public static byte[] RID_SPAN2 = new byte[] { 0xA0, 0x00, 0x00, 0x02, 0x28 };
        public static byte[] PIX_SPAN2_SPAN = { 0x10, 0x10 };
        public static byte[] RID_INTERAC = new byte[] { 0xA0, 0x00, 0x00, 0x02, 0x77 };
        public static byte[] PIX_INTERAC_DEBIT_CARD = { 0x10, 0x10 };
        public static byte[] RID_DISCOVER = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x24 };
        public static byte[] PIX_DISCOVER_ZIP = { 0x10, 0x10 };
        public static byte[] RID_UNIONPAY = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x33 };
        public static byte[] PIX_UNIONPAY_DEBIT = { 0x01, 0x01, 0x01 };
        public static byte[] PIX_UNIONPAY_CREDIT = { 0x01, 0x01, 0x02 };
        public static byte[] PIX_UNIONPAY_QUASI_CREDIT = { 0x01, 0x01, 0x03 };
        public static byte[] PIX_UNIONPAY_ELECTRONIC_CASH = { 0x01, 0x01, 0x06 };
        public static byte[] RID_ZKA = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x59 };
        public static byte[] PIX_ZKA_GIROCARD = { 0x10, 0x10, 0x02, 0x80, 0x00 };
        /// <summary>
        /// RID_EAPS_BANCOMAT holds the same five bytes as RID_ZKA, so matching an AID on the RID
        /// alone cannot tell these two apart; the PIX that follows (10 10 02 80 00 versus 10 10 03
        /// 80) does.
        /// </summary>
        public static byte[] RID_EAPS_BANCOMAT = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x59 };
        public static byte[] PIX_EAPS_BANCOMAT_PAGO_BANCONMAT = new byte[] { 0x10, 0x10, 0x03, 0x80 };
        public static byte[] RID_EAPS_VERVE = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x71 };
        public static byte[] PIX_EAPS_VERVE_VERVE = { 0x00, 0x01 };
        public static byte[] RID_EXCHANGE_NETWORK = new byte[] { 0xA0, 0x00, 0x00, 0x04, 0x39 };
        public static byte[] PIX_EXCHANGE_NETWORK_ATM_CARD = { 0x10, 0x10 };
        public static byte[] RID_RUPAY = new byte[] { 0xA0, 0x00, 0x00, 0x05, 0x24 };
        public static byte[] PIX_RUPAY_RUPAY = { 0x10, 0x10 };
    }
}
