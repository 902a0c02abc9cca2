/*
 * Runs the CardExample program in each of its three modes against a VirtualReader holding a
 * shipped card file, and checks the console output.
 */
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        static string RunExample(string sCardFile, params string[] vsArgs)
        {
            // The virtual reader exists only while Programs.Run runs the program and returns its
            // output.
            using (VirtualReader aReader = new VirtualReader(VirtualReader.ShippedCard(sCardFile)))
                return Programs.Run("CardExample.exe", vsArgs);
        }

        [Fact]
        public void EmvModePrintsTheCardsData()
        {
            string sOut = RunExample("emv.txt", "emv");
            Assert.Contains("CardName: VISA CREDIT", sOut);
            Assert.Contains("IsValid: True", sOut);
            Assert.Contains("ApplicationTransactionCounter: 0021", sOut);
        }

        [Fact]
        public void ElvitoModeReadsWritesAndDecrementsTheBlock()
        {
            string sOut = RunExample("mifare.txt", "elvito", "5");
            Assert.Contains("UID: 04A1B2C3", sOut);
            // The second Read after the value layout is written to block 5: 100, its complement,
            // 100, then 05 FA twice.
            Assert.Contains("Read: 640000009BFFFFFF6400000005FA05FA", sOut);
            Assert.Contains("ValueDecrement: OK", sOut);
        }
    
        [Fact]
        public void PinModeVerifiesThePinTypedOnThePad()
        {
            Assert.Contains("VERIFY: SW 9000 Command correct.", RunExample("pin.txt", "pin"));
        }
    }
}
