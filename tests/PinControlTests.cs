/*
 * Checks CardPinControl: how EncodePin turns a PIN string into bytes for each encoding, how a
 * VERIFY or CHANGE template gets the PIN written into its data or appended, which PINs are
 * refused, and how the command for a PIN-pad terminal wraps the card command in tagged data
 * objects.
 */
using System;
using Galvira.SmartCard;
using Xunit;

namespace Tests
{
    public class PinControlTests
    {
        static CardCommandAPDU VerifyTemplate()
        {
            // VERIFY template whose 8 FF data bytes are where the PIN block is written at offset
            // 0.
            return new CardCommandAPDU(0x00, 0x20, 0x00, 0x80, CardHex.ToByteArray("FFFFFFFFFFFFFFFF"));
        }

        [Fact]
        public void EncodesPinsInEachEncoding()
        {
            Assert.Equal("1234", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.BCD, "1234")));
            // BCD packs two digits a byte and pads an odd count with an F nibble, so 123 becomes
            // 12 3F.
            Assert.Equal("123F", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.BCD, "123")));
            // Format 2 block: nibble 2, the PIN length, the digits, then F up to 8 bytes, so 1234
            // gives 24 1234 FFFFFFFFFF.
            Assert.Equal("241234FFFFFFFFFF", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.Format2PinBlock, "1234")));
            Assert.Equal("2512345FFFFFFFFF", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.Format2PinBlock, "12345")));
            // Ascii does no digit check, passing a letter and a newline through as their byte
            // values; Binary gives one byte per digit.
            Assert.Equal("61620A", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.Ascii, "ab\n")));
            Assert.Equal("010203", CardHex.FromByteArray(CardPinControl.EncodePin(CardPinEncoding.Binary, "123")));
            // EMVCo has no encoding here and yields null.
            Assert.Null(CardPinControl.EncodePin(CardPinEncoding.EMVCo, "1234"));
        }

        [Fact]
        public void CardCommandCarriesPinAtOffsetOrAppended()
        {
            CardPinControl aFormat2 = new CardPinControl(VerifyTemplate(), CardPinEncoding.Format2PinBlock, 0);
            // Offset 0 lays the block over the template's FF bytes, so Lc stays 08.
            Assert.Equal("0020008008241234FFFFFFFFFF", CardHex.FromByteArray(aFormat2.BuildCardCommandAPDU("1234").GenerateBytes()));
            // the template stays as it was
            Assert.Equal("FFFFFFFFFFFFFFFF", CardHex.FromByteArray(aFormat2.Template.GetData()));

            CardPinControl aAppend = new CardPinControl(new CardCommandAPDU(0x00, 0x20, 0x00, 0x81), CardPinEncoding.Ascii, 0);
            // With no template data the PIN is appended and Lc becomes 02; only the first 7 bytes
            // are compared.
            Assert.Equal("00200081023132", CardHex.FromByteArray(aAppend.BuildCardCommandAPDU("12").GenerateBytes()).Substring(0, 14));
        }

        [Fact]
        public void LengthAndCharacterRulesRejectPins()
        {
            CardPinControl aControl = new CardPinControl(VerifyTemplate(), CardPinEncoding.Format2PinBlock, 0);
            // Format 2 allows 4 to 12 digits; a short or non-digit PIN makes BuildCardCommandAPDU
            // return null rather than throw.
            Assert.Equal(4, aControl.MinLength);
            Assert.Equal(12, aControl.MaxLength);
            Assert.Null(aControl.BuildCardCommandAPDU("123"));
            Assert.Null(aControl.BuildCardCommandAPDU("12a4"));
            aControl.MinLength = 6;
            Assert.False(aControl.IsAcceptablePin("12345"));
            // A 4-byte template cannot hold the 8-byte block, so the constructor throws.
            Assert.Throws<ArgumentException>(() => new CardPinControl(new CardCommandAPDU(0, 0x20, 0, 0x80, new byte[4]), CardPinEncoding.Format2PinBlock, 0));
        }

        [Fact]
        public void ModifyCommandCarriesBothPins()
        {
            CardCommandAPDU aTemplate = new CardCommandAPDU(0x00, 0x24, 0x00, 0x80, new byte[8]);
            // The fourth argument puts the new PIN at byte 4, after the old one at byte 0.
            CardPinControl aControl = new CardPinControl(aTemplate, CardPinEncoding.BCD, 0, 4);
            Assert.Equal("1234FFFF5678FFFF", CardHex.FromByteArray(aControl.BuildModifyCardCommandAPDU("1234FFFF", "5678FFFF").GetData()));
        }

        [Fact]
        public void TerminalCommandWrapsTheCardCommand()
        {
            CardPinControl aControl = new CardPinControl(VerifyTemplate(), CardPinEncoding.BCD, 0);
            CardCommandAPDU aCommand = aControl.BuildTerminalCommandAPDU(1, "PIN", 300);
            byte[] vb = aCommand.GenerateBytes();
            Assert.Equal("20180200", CardHex.FromByteArray(vb).Substring(0, 8));
            CardDataObjectList aList = new CardDataObjectList();
            aList.Parse(aCommand.GetData());
            Assert.Equal("PIN", CardHex.DataToTrace(aList.Find(0x50, false).Value));
            // A timeout of 300 is expected as the single byte FF, the largest value one byte
            // holds.
            Assert.Equal(new byte[] { 0xFF }, aList.Find(0x80, false).Value);
            // Tag 52 carries two bytes followed by the whole card command.
            Assert.Equal("0006" + CardHex.FromByteArray(VerifyTemplate().GenerateBytes()), CardHex.FromByteArray(aList.Find(0x52, false).Value));
            // Unicode PINs cannot be put into the terminal command, so building it throws.
            Assert.Throws<NotSupportedException>(() => new CardPinControl(VerifyTemplate(), CardPinEncoding.Unicode, 0).BuildTerminalCommandAPDU(0, null, 0));
        }
    }
}
