/*
 * Checks three things: how CardCommandAPDU encodes the four ISO 7816 command cases in short and
 * extended form, how CardResponseAPDU splits the data from the trailing status word, and which
 * texts CardISO7816 gives for status words. Encoded bytes are compared as hex strings produced by
 * CardHex.
 */
using System;
using Galvira.SmartCard;
using Xunit;

namespace Tests
{
    public class ApduTests
    {
        [Fact]
        public void CommandEncodesCasesOneToFourShort()
        {
            byte[] vbData = { 0x3F, 0x00 };
            Assert.Equal("00A40000", CardHex.FromByteArray(new CardCommandAPDU(0x00, 0xA4, 0x00, 0x00).GenerateBytes()));
            // An Le of 256 still fits the short form, as the single byte 00.
            CardCommandAPDU aCase2 = new CardCommandAPDU(0x00, 0xB0, 0x00, 0x00, 256);
            Assert.Equal(2, aCase2.Case);
            Assert.Equal("00B0000000", CardHex.FromByteArray(aCase2.GenerateBytes()));
            CardCommandAPDU aCase3 = new CardCommandAPDU(0x00, 0xA4, 0x00, 0x0C, vbData);
            Assert.Equal(3, aCase3.Case);
            Assert.Equal("00A4000C023F00", CardHex.FromByteArray(aCase3.GenerateBytes()));
            // Case 4 short: Lc 02, the two data bytes, then Le 10.
            CardCommandAPDU aCase4 = new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, vbData, 0x10);
            Assert.Equal(4, aCase4.Case);
            Assert.False(aCase4.IsExtended);
            Assert.Equal("00A40400023F0010", CardHex.FromByteArray(aCase4.GenerateBytes()));
        }

        [Fact]
        public void CommandEncodesExtendedForms()
        {
            // An Le of 65536 needs the extended form: a 00 marker, then 0000 as the two-byte Le,
            // seven bytes in all.
            CardCommandAPDU aCase2E = new CardCommandAPDU(0x00, 0xB0, 0x00, 0x00, 65536);
            Assert.True(aCase2E.IsExtended);
            Assert.Equal("00B00000000000", CardHex.FromByteArray(aCase2E.GenerateBytes()));
            byte[] vbData = new byte[300];
            // 300 data bytes force the extended form. After the header come 00 and Lc 012C (300),
            // then the data at indexes 7 to 306, then Le 0200 (512) at 307 and 308, 309 bytes in
            // all.
            byte[] vbCase4E = new CardCommandAPDU(0x00, 0xD6, 0x00, 0x00, vbData, 0x200).GenerateBytes();
            Assert.Equal(4 + 3 + 300 + 2, vbCase4E.Length);
            Assert.Equal("00012C", CardHex.FromByteArray(new[] { vbCase4E[4], vbCase4E[5], vbCase4E[6] }));
            Assert.Equal("0200", CardHex.FromByteArray(new[] { vbCase4E[307], vbCase4E[308] }));
            // 65537 is above the largest extended Le and is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CardCommandAPDU(0, 0, 0, 0, 65537));
        }

        [Fact]
        public void ResponseParsesDataAndStatus()
        {
            // The last two bytes form the SW 6A82; the two bytes before them are the data.
            CardResponseAPDU aResponse = CardResponseAPDU.ParseBytes(new byte[] { 0x01, 0x02, 0x6A, 0x82 });
            Assert.Equal(0x6A82, aResponse.SW);
            Assert.Equal(2, aResponse.DataLength);
            // An answer with no data gives null from GetData, not an empty array. A single byte,
            // too short for an SW, throws.
            Assert.Null(CardResponseAPDU.ParseBytes(new byte[] { 0x90, 0x00 }).GetData());
            Assert.Throws<ArgumentOutOfRangeException>(() => CardResponseAPDU.ParseBytes(new byte[] { 0x90 }));
        }

        [Fact]
        public void StatusWordTextsForExactCodes()
        {
            Assert.Equal("Command correct.", CardISO7816.StringifyStatusWord(0x9000));
            Assert.Equal("File or application not found.", CardISO7816.StringifyStatusWord(0x6A82));
            Assert.Equal("Authentication method blocked.  Security error.", CardISO7816.StringifyStatusWord(0x6983));
            Assert.Equal("Wrong length field.", CardISO7816.StringifyStatusWord(0x6700));
            Assert.Equal("Warning, data authenticity not assured.", CardISO7816.StringifyStatusWord(0x6281));
            // An SW without a text of its own gets the generic message with the SW in hex.
            Assert.Equal("Unknown command response.  SW is 9001", CardISO7816.StringifyStatusWord(0x9001));
        }
    }
}
