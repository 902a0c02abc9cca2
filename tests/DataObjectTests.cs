/*
 * Checks CardDataObject's BER-TLV parsing, searching and generation, its simple encoding, the
 * skipping of 00 and FF padding, and the FormatException cases for malformed BER input. Inputs and
 * expected outputs are written as hex.
 */
using System;
using Galvira.SmartCard;
using Xunit;

namespace Tests
{
    public class DataObjectTests
    {
        [Fact]
        public void BerParsesNestedObjectsAndFinds()
        {
            // The 6F object (15 bytes) holds 84 (two bytes) and A5, which in turn holds 50 and 87.
            // Find with false searches only direct children, so 50 is found only with true.
            CardDataObject aFci = CardDataObject.Parse(CardHex.ToByteArray("6F0F8402A000A509500456495341870101"));
            Assert.Equal(0x6F, aFci.Tag);
            Assert.True(aFci.IsConstructed);
            Assert.Equal(new byte[] { 0xA0, 0x00 }, aFci.Find(0x84, false).Value);
            Assert.Null(aFci.Find(0x50, false));
            Assert.Equal("VISA", CardHex.DataToTrace(aFci.Find(0x50, true).Value));
            Assert.Equal(1, aFci.List.Find(0xA5, false).List.Find(0x87, false).GetIntegerValue());
        }

        [Fact]
        public void BerGeneratesTwoByteTagsAndLongLengths()
        {
            CardDataObject aTemplate = new CardDataObject(0x70);
            aTemplate.List.Add(0x5F24, new byte[] { 0x25, 0x12, 0x31 });
            aTemplate.List.Add(0x9F4F, new byte[200]);
            // The 200-byte value is written with length 81 C8. The template's body is 6 + 204 =
            // 210 bytes, so its length is 81 D2: a length above 127 takes the 81 prefix.
            byte[] vb = aTemplate.Generate(CardDataObjectEncoding.BER);
            Assert.Equal("7081D25F2403251231", CardHex.FromByteArray(vb).Substring(0, 18));
            Assert.Equal("9F4F81C8", CardHex.FromByteArray(vb).Substring(18, 8));
            Assert.Equal(vb.Length, aTemplate.ComputeTotalSize(CardDataObjectEncoding.BER));
            Assert.Equal(new byte[] { 0x25, 0x12, 0x31 }, CardDataObject.Parse(vb).Find(0x5F24, false).Value);
        }

        [Fact]
        public void SimpleEncodingUsesFfForLongLengths()
        {
            CardDataObject aObject = new CardDataObject(0x01, new byte[300]);
            byte[] vb = aObject.Generate(CardDataObjectEncoding.Simple);
            // In the simple encoding a length of 300 is written as FF followed by 012C.
            Assert.Equal("01FF012C", CardHex.FromByteArray(vb).Substring(0, 8));
            Assert.Equal(300, CardDataObject.ParseSimple(vb).Length);
            // In the simple encoding a tag with bit 6 set is still primitive.
            Assert.False(CardDataObject.ParseSimple(CardHex.ToByteArray("6F0101")).IsConstructed);
        }

        [Fact]
        public void PaddingIsSkippedAndEmptyInputGivesNull()
        {
            CardDataObjectList aList = new CardDataObjectList();
            // The 00 and FF bytes between objects are skipped, which leaves two 50 objects.
            aList.Parse(CardHex.ToByteArray("00FF500141FF00500142"));
            Assert.Equal(2, aList.Count);
            // Input holding only padding gives null, not an exception.
            Assert.Null(CardDataObject.Parse(new byte[] { 0x00, 0xFF }));
        }

        [Theory]
        [InlineData("5F")]        // input ends inside the tag
        [InlineData("5F00")]      // a tag cannot continue with 00
        [InlineData("5F818501")]  // a tag of more than three bytes
        [InlineData("5080")]      // BER length 80 has no length bytes
        [InlineData("5083010000")] // more than two length bytes
        [InlineData("500341")]    // the value runs past the data
        public void MalformedBerThrowsFormatException(string sHex)
        {
            Assert.Throws<FormatException>(() => CardDataObject.Parse(CardHex.ToByteArray(sHex)));
        }

        [Fact]
        public void FindOnPrimitiveObjectThrows()
        {
            // Find needs a constructed object; on a primitive one it throws.
            Assert.Throws<InvalidOperationException>(() => new CardDataObject(0x50, null).Find(0x50, true));
        }
    }
}
