/*
 * Runs ElvitoCard against a VirtualReader loaded with a card description, either the shipped
 * mifare.txt or inline lines. It checks identification, key loading, authentication, block reads
 * and writes, value decrement, and the texts left in ElvitoCardError after each failure. The error
 * texts are checked both through card calls and by feeding SWs to ElvitoCardError.Update directly.
 * It also checks how ReaderInterface decides from a reader's name alone whether it is contactless.
 */
using Galvira.SmartCard;
using SmartCardAPI.CardModule.ELVITO;
using Xunit;

namespace Tests
{
    public class ElvitoCardTests
    {
        /// <summary>
        /// The same six FF bytes as the shipped card's key 1 line, which the wrong-key test
        /// replaces.
        /// </summary>
        static readonly byte[] DEFAULT_KEY = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };


        [Fact]
        public void StorageCardIsReadAndWrittenAfterAuthentication()
        {
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard("mifare.txt")))
            {
                ElvitoCard aCard = new ElvitoCard(aReader.Acquire());
                Assert.True(aCard.IsValid);
                Assert.True(aCard.IsStorageCard);
                Assert.Equal("04A1B2C3", CardHex.FromByteArray(aCard.UID));
                Assert.Equal("MIFARE 1K", aCard.CardName);
                Assert.Equal("ISO 14443 Type A Part 3 PICC", aCard.Standard);
                Assert.Equal(VirtualReader.NAME, aCard.ReaderName);

                // LoadKey's third argument is the reader key number that Authenticate's last
                // argument refers to; 0x01 is used here and 0x00 in the next test.
                Assert.True(aCard.LoadKey(0x00, 0x01, DEFAULT_KEY));
                Assert.True(aCard.Authenticate(4, PCSC_PART3.KEY_TYPE_MIFARE_A, 0x01));
                Assert.Equal("48656C6C6F2C20636172642100000000", CardHex.FromByteArray(aCard.Read(4, 16)));
                byte[] vbData = CardHex.ToByteArray("00112233445566778899AABBCCDDEEFF");
                // Block 6 is written and then read back unchanged.
                Assert.True(aCard.Write(6, vbData));
                Assert.Equal(vbData, aCard.Read(6, 16));
            }
        }

        [Fact]
        public void ValueDecrementLowersTheCounter()
        {
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard("mifare.txt")))
            {
                ElvitoCard aCard = new ElvitoCard(aReader.Acquire());
                aCard.LoadKey(0x00, 0x00, DEFAULT_KEY);
                // Authenticates with key type B; the decrement by 30 then leaves 46000000, the
                // value 70 stored low byte first, so the block held 100.
                aCard.Authenticate(5, PCSC_PART3.KEY_TYPE_MIFARE_B, 0x00);
                Assert.True(aCard.ValueDecrement(5, 30));
                Assert.Equal("46000000", CardHex.FromByteArray(aCard.Read(5, 16)).Substring(0, 8));
                // Decrementing block 4 fails, and the message carries the card's SW 6981.
                Assert.False(aCard.ValueDecrement(4, 1));
                Assert.Equal("Cannot decrement value! SW=6981", ElvitoCardError.ErrorMessage);
            }
        }

        [Fact]
        public void WrongKeyFailsAuthenticationAndUnauthenticatedReadFails()
        {
            // The card's key 1 line is changed, so the FF key loaded below no longer opens block
            // 4.
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard("mifare.txt").Replace("key 1 FFFFFFFFFFFF", "key 1 A0A1A2A3A4A5")))
            {
                ElvitoCard aCard = new ElvitoCard(aReader.Acquire());
                Assert.True(aCard.LoadKey(0x00, 0x00, DEFAULT_KEY));
                Assert.False(aCard.Authenticate(4, PCSC_PART3.KEY_TYPE_MIFARE_A, 0x00));
                Assert.Equal("Authentication error! 6300", ElvitoCardError.ErrorMessage);
                // SW keeps the last status word the card returned.
                Assert.Equal(0x6300, aCard.SW);
                // After the failed authentication, Read returns null, with SW 6982 in the message.
                Assert.Null(aCard.Read(4, 16));
                Assert.Equal("Error while reading the card! SW=6982", ElvitoCardError.ErrorMessage);
                // Key number 0x40 is refused. The message joins the caller's prefix with the SW
                // and its explanation.
                Assert.False(aCard.LoadKey(0x00, 0x40, DEFAULT_KEY));
                Assert.Equal("Could not load the key!Card cannot be accessed: SW = 6982: Key not found. Supplied key number does not refer to a valid key.", ElvitoCardError.ErrorMessage);
            }
        }

        [Fact]
        public void CardWithoutPartThreeAtrIsRefused()
        {
            // This ATR does not mark a PC/SC part 3 storage card, so block calls are refused with
            // a fixed message.
            using (VirtualReader aReader = new VirtualReader("atr 3B6800000073C84000009000\nprotocol T1\nuid 04A1B2C3\n"))
            {
                ElvitoCard aCard = new ElvitoCard(aReader.Acquire());
                Assert.False(aCard.IsStorageCard);
                Assert.Null(aCard.Read(4, 16));
                Assert.Equal("Only storage contactless cards are suported. Please use a storage card and try again!", ElvitoCardError.ErrorMessage);
            }
        }

        [Theory]
        [InlineData(0x00, "Could not load the key!Invalid SW: SW = 6A00: Memory failure. Replace the key slots")]
        [InlineData(0x84, "Could not load the key!Invalid SW: SW = 6A84: Format not valid. Key storage format is invalid, or key value if plain")]
        [InlineData(0x89, "Could not load the key!Invalid SW: SW = 6A89: Cannot set position. Cannot write the key to the given position")]
        [InlineData(0x99, "Could not load the key!Invalid SW: SW = 6A99: Unknown load key error.")]
        public void LoadKeyErrorTextsFollowSw2(int nSW2, string sText)
        {
            // Update picks a text by SW2 for a 6Axx SW and prints the SW in hex; an unlisted SW2
            // gets a generic text. A 9000 replaces the whole message with the success text.
            ElvitoCardError.Update("Could not load the key!", 0x6A00 | nSW2);
            Assert.Equal(sText, ElvitoCardError.ErrorMessage);
            ElvitoCardError.Update("Could not load the key!", 0x9000);
            Assert.Equal("Received success SW.", ElvitoCardError.ErrorMessage);
        }

        [Theory]
        [InlineData("ACS ACR122 Contactless Reader", true)]
        [InlineData("IST CR20 Contact Reader", true)]
        [InlineData("RFID Contact Reader", true)]
        [InlineData("LTR Contact Reader", true)]
        [InlineData("Generic Contact Reader", false)]
        [InlineData("Dual CR20", true)]
        [InlineData("SCR33x USB", true)]
        [InlineData("Dual Interface PICC", true)]
        [InlineData("Dual Interface", false)]
        [InlineData("JCOP3 Reader", true)]
        [InlineData("Galvira Virtual Reader 0", false)]
        public void ReaderInterfaceTellsContactlessReaders(string sName, bool fContactless)
        {
            // The answer depends on the name alone. Dual Interface counts only together with PICC,
            // and a plain Contact Reader counts only with one of the listed prefixes.
            Assert.Equal(fContactless, ReaderInterface.IsContactless(sName));
        }
    }
}
