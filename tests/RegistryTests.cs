/*
 * Checks CardTerminalRegistry and CardTerminalConfig: saving entries and loading them back in a
 * new registry, revoking them, reporting a damaged registry file, and what Create returns for an
 * unknown class, a CT-API entry without its driver and a disabled entry.
 */
using System;
using System.IO;
using Galvira.SmartCard;
using Xunit;

namespace Tests
{
    public class RegistryTests
    {
        public RegistryTests()
        {
            // xUnit builds a new instance for each test, so each one starts with XDG_DATA_HOME on
            // a fresh directory and, as the first asserts expect, an empty registry.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp.Dir());
        }

        [Fact]
        public void SavedEntriesLoadBackAndRevokeByName()
        {
            CardTerminalRegistry aRegistry = new CardTerminalRegistry(true);
            Assert.Equal(0, aRegistry.Count);
            CardTerminalConfig aConfig = new CardTerminalConfig("Reader A");
            aConfig.ClassName = CardTerminalConfig.PCSCCARDTERMINALCLASSNAME;
            aConfig.UseSecurePin = false;
            aConfig.Config = new CardPcScConfig("Reader A").Save();
            aRegistry.Register(aConfig);
            // A second entry under the same name does not replace the first: after reload there is
            // one entry, still PC/SC with UseSecurePin false.
            aRegistry.Register(new CardTerminalConfig("Reader A"));
            Assert.True(File.Exists(aRegistry.RegistryFilename));

            // A new instance reads the file, so the checks below see what was saved.
            CardTerminalRegistry aLoaded = new CardTerminalRegistry(true);
            Assert.Equal(1, aLoaded.Count);
            CardTerminalConfig aBack = aLoaded.GetRegistered("Reader A");
            Assert.Equal(CardTerminalType.PCSC, aBack.Type);
            Assert.False(aBack.UseSecurePin);
            CardPcScConfig aPcSc = new CardPcScConfig();
            aPcSc.Load(aBack.Config);
            Assert.Equal("Reader A", aPcSc.ReaderName);

            aLoaded.Revoke("Reader A");
            Assert.False(aLoaded.IsRegistered("Reader A"));
            // Revoke also rewrites the file, since a fresh registry finds nothing.
            Assert.Equal(0, new CardTerminalRegistry(true).Count);
        }

        [Fact]
        public void MalformedRegistryFileIsALoadError()
        {
            CardTerminalRegistry aRegistry = new CardTerminalRegistry(true);
            File.WriteAllText(aRegistry.RegistryFilename, "<CardTerminalClasses><CardTerminalClass><AssignedName>Reader A</AssignedName>" +
                "<ClassName>PC_SC</ClassName></CardTerminalClass><Unknown/></CardTerminalClasses>");
            // An unknown element makes LoadRegistry return a negative value, yet the entry read
            // before it stays registered.
            Assert.True(aRegistry.LoadRegistry() < 0);
            Assert.True(aRegistry.IsRegistered("Reader A"));
        }

        [Fact]
        public void CreateOfUnknownClassReturnsNullWithErrorInfo()
        {
            CardTerminalConfig aConfig = new CardTerminalConfig("Nowhere");
            aConfig.ClassName = "Galvira.SmartCard.NoSuchTerminal";
            // Create returns null for a missing class and puts the reason, naming the assembly
            // searched, in ErrorInfo.
            Assert.Null(aConfig.Create());
            Assert.Equal("The class Galvira.SmartCard.NoSuchTerminal of the card terminal Nowhere was not found in the assembly "
                + typeof(CardTerminalConfig).Assembly.FullName + ".", aConfig.ErrorInfo);
        }

        [Fact]
        public void CreateOfCtApiTerminalWithoutDriverReturnsNullWithErrorInfo()
        {
            CardTerminalConfig aConfig = new CardTerminalConfig("CT");
            aConfig.ClassName = CardTerminalConfig.CTAPICARDTERMINALCLASSNAME;
            aConfig.Config = "<Configuration><CtApiDll>ctapi.dll</CtApiDll><CtApiPort>1</CtApiPort></Configuration>";
            Assert.Equal(CardTerminalType.CTAPI, aConfig.Type);
            // Without its driver the CT-API terminal cannot start, and ErrorInfo begins with the
            // terminal's name.
            Assert.Null(aConfig.Create());
            Assert.StartsWith("Could not initialize the card terminal CT: ", aConfig.ErrorInfo);
        }

        [Fact]
        public void DisabledEntryCreatesNothing()
        {
            CardTerminalConfig aConfig = new CardTerminalConfig("Off");
            aConfig.ClassName = CardTerminalConfig.PCSCCARDTERMINALCLASSNAME;
            aConfig.Enabled = false;
            // A disabled entry yields null with no ErrorInfo, so only ErrorInfo tells it apart
            // from a failure.
            Assert.Null(aConfig.Create());
            Assert.Null(aConfig.ErrorInfo);
        }
    }
}
