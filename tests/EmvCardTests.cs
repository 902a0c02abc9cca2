/*
 * Runs EmvCard against VirtualReader cards described line by line: ATR, protocol, files by name,
 * the processing-options answer, records and data. It checks how an application is chosen, with or
 * without a usable directory, and that records listed in the file locator land in CardData. It
 * also checks GetData, GetChallenge and the refusal of a card without a payment application. Cards
 * come from the shipped emv.txt or are built inline from RECORDS plus one selectable application.
 */
using System;
using Galvira.SmartCard;
using SmartCardAPI.CardModule.EMV;
using Xunit;

namespace Tests
{
    public class EmvCardTests
    {
        // the application's records: SFI 2, record 1 with PAN and expiry, record 2 with CDOL1 and CDOL2
        const string RECORDS =
            "record 2 1 701B5A0847617390010100105F24032712315F2008444F452F4A4F484E\n" +
            "record 2 2 70248C159F02069F03069F1A0295055F2A029A039C019F37048D0B8A029F02069F03069F1A02\n";


        [Fact]
        public void DirectoryNamesTheApplicationAndItsRecordsLandInCardData()
        {
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard("emv.txt")))
            {
                EmvCard aCard = new EmvCard(aReader.Acquire());
                Assert.True(aCard.IsEMV);
                // With a readable directory, the name is the label the card gives, not the one
                // used in the fallback tests.
                Assert.Equal("VISA CREDIT", aCard.CardName);
                Assert.Equal("A0000000031010", CardHex.FromByteArray(aCard.AID));
                Assert.Equal("4761739001010010", CardHex.FromByteArray(aCard.CardData.ApplicationPrimaryAccountNumber));
                Assert.Equal("271231", CardHex.FromByteArray(aCard.CardData.ApplicationExpirationDate));
                Assert.Equal("1C00", CardHex.FromByteArray(aCard.CardData.ApplicationInterchangeProfile));
                Assert.True(aCard.CardData.IsValid());
                Assert.Contains("Application Primary Account Number: 4761739001010010", aCard.CardData.DataLog);
            }
        }

        [Fact]
        public void WithoutDirectoryTheFirstKnownApplicationIsChosen()
        {
            // format 1 processing options: 80, length, AIP 1C00, AFL 10 01 02 00
            string sCard = "atr 3B6800000073C84000009000\nprotocol T0\n" +
                "df A0000000041010 6F098407A0000000041010\ngpo 80061C0010010200\n" + RECORDS;
            // The AFL entry 10 01 02 00 names SFI 2 (0x10 >> 3), records 1 to 2, and none for
            // offline authentication, which matches RECORDS.
            using (VirtualReader aReader = new VirtualReader(sCard))
            {
                EmvCard aCard = new EmvCard(aReader.Acquire());
                Assert.True(aCard.IsEMV);
                // Without a directory, the name comes from the module's own naming of the known
                // AID, not from the card.
                Assert.Equal("MASTERCARD/CREDIT/DEBIT", aCard.CardName);
                Assert.Equal("1C00", CardHex.FromByteArray(aCard.CardData.ApplicationInterchangeProfile));
                Assert.True(aCard.CardData.IsValid());
            }
        }

        [Fact]
        public void DirectoryThatCannotBeReadFallsBackToTheKnownApplications()
        {
            // A format 2 answer: a 77 template with AIP 82 02 1C00 and AFL 94 04 10010200.
            string sApplication = "df A0000000031010 6F098407A0000000031010\ngpo 770A82021C00940410010200\n" + RECORDS;
            // a directory FCI with a two-byte length (a body of 128 bytes), then one whose SFI holds no record
            string sLongFci = "6F8180840E315041592E5359532E4444463031A56E8801015F2D02656E5064" + new string('4', 200);
            string sShortFci = "6F1A840E315041592E5359532E4444463031A5088801015F2D02656E";
            // In either case EmvCard still selects the one application the card holds and names it
            // from its known AIDs.
            foreach (string sFci in new[] { sLongFci, sShortFci })
                using (VirtualReader aReader = new VirtualReader("atr 3B6800000073C84000009000\nprotocol T1\n" +
                    "df 315041592E5359532E4444463031 " + sFci + "\n" + sApplication))
                {
                    EmvCard aCard = new EmvCard(aReader.Acquire());
                    Assert.True(aCard.IsEMV);
                    Assert.Equal("VISA/CREDIT/DEBIT", aCard.CardName);
                }
        }

        [Fact]
        public void LocatorEntryWithLowBitsStopsReading()
        {
            // The AFL's first byte 13 keeps SFI 2 but sets the low bits. No record is read, so the
            // PAN stays null and CardData fails IsValid.
            string sCard = "atr 3B6800000073C84000009000\nprotocol T1\n" +
                "df A0000000031010 6F098407A0000000031010\ngpo 770A82021C00940413010200\n" + RECORDS;
            using (VirtualReader aReader = new VirtualReader(sCard))
            {
                EmvCard aCard = new EmvCard(aReader.Acquire());
                Assert.True(aCard.IsEMV);
                Assert.Equal("VISA/CREDIT/DEBIT", aCard.CardName);
                Assert.Null(aCard.CardData.ApplicationPrimaryAccountNumber);
                Assert.False(aCard.CardData.IsValid());
            }
        }

        [Fact]
        public void GetDataAnswersOnlyItsFourTags()
        {
            // Although a data line for 9F44 is added, GetData below still returns null for that
            // tag, because the module answers only the tags it handles.
            string sCard = VirtualReader.ShippedCard("emv.txt") + "data 9F44 02\n";
            using (VirtualReader aReader = new VirtualReader(sCard))
            {
                EmvCard aCard = new EmvCard(aReader.Acquire());
                Assert.Equal("0021", CardHex.FromByteArray(aCard.GetData(EMV_TAG.ApplicationTransactionCounter)));
                Assert.Equal("03", CardHex.FromByteArray(aCard.GetData(EMV_TAG.PersonalIdentificationNumberTryCounter)));
                Assert.Null(aCard.GetData(EMV_TAG.ApplicationCurrencyExponent));
                Assert.Null(aCard.GetData(EMV_TAG.LogFormat));
                // GET CHALLENGE returns eight bytes from this card.
                Assert.Equal(8, aCard.GetChallenge().Length);
            }
        }

        [Fact]
        public void CardWithoutPaymentApplicationsIsNoEmvCardAndRefusesChallenge()
        {
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard("mifare.txt")))
            {
                EmvCard aCard = new EmvCard(aReader.Acquire());
                // A storage card has no payment application. Assert.Throws<Exception> needs
                // GetChallenge to throw the base Exception type itself, not a subclass.
                Assert.False(aCard.IsEMV);
                Assert.Null(aCard.AID);
                Assert.Throws<Exception>(() => aCard.GetChallenge());
            }
        }
    }
}
