/*
 * Exercises the PC/SC terminal stack end to end against VirtualReader, which is built from a small
 * text script describing a card, or from null for an empty reader. Most tests either Acquire a
 * CardHandle on the scripted card or Start the reader to get a CardTerminalSlot and drive
 * insertion and removal themselves. CardTerminalManager.Singleton and LogHelper are static, so a
 * test that attaches event handlers or turns tracing on puts them back in a finally block. The
 * last two tests reach the card through the lower-level CardQuickXs wrapper and through
 * SyncApiCardTerminal.
 */
using System;
using System.Threading;
using Galvira.SmartCard;
using Galvira.SmartCard.PcSc;
using Galvira.SmartCard.SyncApi;
using Xunit;

namespace Tests
{
    public class PcScTests
    {
        /// <summary>
        /// Card script holding an ATR, the protocol placeholder, a 10-byte transparent file 2F01, a
        /// file 2F02 with two records, an application A000000003 with the data its SELECT returns,
        /// and a PIN line; Card fills {0} with T0 or T1.
        /// </summary>
        const string PROCESSOR_CARD = "atr 3B8F8001804F0CA000000306030001000000006A\nprotocol {0}\n" +
            "ef 2F01 binary 0102030405060708090A\n" +
            "ef 2F02 record 7003500141\nef 2F02 record 7003500142\n" +
            "df A000000003 6F0784054130303033\n" +
            "pin 3132333400000000 3\n";

        static string Card(string sProtocol)
        {
            return PROCESSOR_CARD.Replace("{0}", sProtocol);
        }

        [Fact]
        public void AutoRegisterAddsTheReaderAndRemoveDeadEntriesDropsIt()
        {
            // A null script gives a reader with no card, which is all registration needs.
            using (VirtualReader aReader = new VirtualReader(null))
            {
                CardTerminalRegistry aRegistry = new CardTerminalRegistry(true);
                aRegistry.AutoRegisterPcSc();
                // A second registry is loaded here to show AutoRegisterPcSc persisted the entry
                // rather than only holding it in memory.
                CardTerminalConfig aConfig = new CardTerminalRegistry(true).GetRegistered(VirtualReader.NAME);
                Assert.Equal(CardTerminalType.PCSC, aConfig.Type);
                CardPcScConfig aPcSc = new CardPcScConfig();
                // The entry's Config string is a saved CardPcScConfig, and loading it back must
                // yield the reader name.
                aPcSc.Load(aConfig.Config);
                Assert.Equal(VirtualReader.NAME, aPcSc.ReaderName);

                // With WINSCARD_READER naming another reader, the virtual reader's entry is
                // expected to count as dead, so RemoveDeadPcscEntries drops it and a freshly
                // loaded registry is empty.
                Environment.SetEnvironmentVariable("WINSCARD_READER", "Another Reader");
                aRegistry.RemoveDeadPcscEntries(true);
                Assert.Equal(0, new CardTerminalRegistry(true).Count);
            }
        }

        [Fact]
        public void CreatedTerminalReadsReaderPropertiesOnConnect()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T1")))
            {
                // The terminal behind an acquired slot is a CardPcScTerminal whose vendor
                // properties are already filled in once the card is connected.
                CardPcScTerminal aTerminal = (CardPcScTerminal) aReader.Acquire().Slot.CardTerminal;
                Assert.Equal("Galvira", aTerminal.ManufacturerName);
                Assert.Equal("Virtual Reader", aTerminal.ProductName);
                Assert.Equal("1.2.3", aTerminal.ProductVersion);
                Assert.Equal("VR-0001", aTerminal.ProductSerialNumber);
                Assert.Equal("USB #1", aTerminal.PhysicalConnection);
            }
        }

        [Fact]
        public void ManagerRaisesInsertedAndRemovedEvents()
        {
            using (VirtualReader aReader = new VirtualReader(null))
            {
                // The events are raised off the test thread, so the test blocks on these
                // AutoResetEvents, at most 5 seconds each.
                AutoResetEvent aInserted = new AutoResetEvent(false), aRemoved = new AutoResetEvent(false);
                CardTerminalSlot aEventSlot = null;
                // The handler keeps the slot so the test can check the event names the very slot
                // Start returned.
                CardTerminalEventHandler aOnInserted = (s, e) => { aEventSlot = e.Slot; aInserted.Set(); };
                CardTerminalEventHandler aOnRemoved = (s, e) => aRemoved.Set();
                CardTerminalManager.Singleton.CardInsertedEvent += aOnInserted;
                CardTerminalManager.Singleton.CardRemovedEvent += aOnRemoved;
                try
                {
                    CardTerminalSlot aSlot = aReader.Start();
                    CardActivationResult nResult;
                    // With no card yet, AcquireCard returns null and reports NoCard rather than
                    // throwing.
                    Assert.Null(aSlot.AcquireCard(CardTypes.T1, out nResult));
                    Assert.Equal(CardActivationResult.NoCard, nResult);

                    aReader.Insert(Card("T1"));
                    Assert.True(aInserted.WaitOne(5000));
                    Assert.Same(aSlot, aEventSlot);
                    aReader.Remove();
                    Assert.True(aRemoved.WaitOne(5000));
                    Assert.Equal(CardTerminalSlotState.Empty, aSlot.State);
                }
                finally
                {
                    // The singleton outlives this test, so handlers left attached would keep
                    // firing in later tests.
                    CardTerminalManager.Singleton.CardInsertedEvent -= aOnInserted;
                    CardTerminalManager.Singleton.CardRemovedEvent -= aOnRemoved;
                }
            }
        }

        [Fact]
        public void HandleReachesTheCardAndIsReleasedOnDispose()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T1")))
            {
                CardHandle aHandle = aReader.Acquire();
                CardTerminalSlot aSlot = aHandle.Slot;
                Assert.Equal("3B8F8001804F0CA000000306030001000000006A", CardHex.FromByteArray(aHandle.GetATR()));
                // SELECT by AID with Le 256, which the script answers with the application's data
                // and 9000.
                CardResponseAPDU aResponse = aHandle.SendCommand(new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, CardHex.ToByteArray("A000000003"), 256));
                Assert.Equal(0x9000, aResponse.SW);
                Assert.Equal("6F0784054130303033", CardHex.FromByteArray(aResponse.GetData()));

                CardActivationResult nResult;
                // While the first handle is held, a second AcquireCard on the same slot fails with
                // InUse.
                Assert.Null(aSlot.AcquireCard(CardTypes.T1, out nResult));
                Assert.Equal(CardActivationResult.InUse, nResult);
                Assert.Equal(CardTransactionResult.Success, aSlot.BeginTransaction());
                Assert.Equal(CardTransactionResult.Success, aSlot.EndTransaction());
                byte[] vbAtr;
                // Reconnecting while the handle is live must hand back the same ATR the handle
                // reports.
                Assert.Equal(CardActivationResult.Success, aSlot.ReconnectCard(out vbAtr));
                Assert.Equal(aHandle.GetATR(), vbAtr);

                // Disposing releases the slot: the old handle throws afterwards, while a new
                // AcquireCard succeeds and its GET CHALLENGE for 8 bytes answers 9000.
                aHandle.Dispose();
                Assert.Throws<CardTerminalException>(() => aHandle.SendCommand(new CardCommandAPDU(0x00, 0x84, 0, 0, 8)));
                CardHandle aAgain = aSlot.AcquireCard(CardTypes.T1, out nResult);
                Assert.Equal(CardActivationResult.Success, nResult);
                Assert.Equal(0x9000, aAgain.SendCommand(new CardCommandAPDU(0x00, 0x84, 0, 0, 8)).SW);
            }
        }

        [Fact]
        public void TraceWritesTheTerminalsStepsOnceTurnedOn()
        {
            System.IO.StringWriter aLog = new System.IO.StringWriter();
            System.Diagnostics.TextWriterTraceListener aListener = new System.Diagnostics.TextWriterTraceListener(aLog);
            System.Diagnostics.Trace.Listeners.Add(aListener);
            try
            {
                using (VirtualReader aReader = new VirtualReader(Card("T1")))
                {
                    CardHandle aHandle = aReader.Acquire();
                    // Tracing is turned on only after Acquire, so the step looked for below comes
                    // from SendCommand.
                    LogHelper.SetTrace(true);
                    aHandle.SendCommand(new CardCommandAPDU(0x00, 0x84, 0, 0, 8));
                }
            }
            finally
            {
                // Both the trace switch and Trace.Listeners are process-wide, so they are reset
                // even when the test fails.
                LogHelper.SetTrace(false);
                System.Diagnostics.Trace.Listeners.Remove(aListener);
            }
            // The StringWriter still holds everything written before the listener was removed.
            Assert.Contains("InternalSendCommand::SendCommand::Done", aLog.ToString());
        }

        [Fact]
        public void RemovedCardInvalidatesTheHandle()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T1")))
            {
                CardHandle aHandle = aReader.Acquire();
                aReader.Remove();
                // Removal is noticed asynchronously, so the test waits for Empty before expecting
                // the old handle to throw CardWithdrawn.
                VirtualReader.WaitFor(() => aHandle.Slot.State == CardTerminalSlotState.Empty);
                CardTerminalException aException = Assert.Throws<CardTerminalException>(() => aHandle.SendCommand(new CardCommandAPDU(0x00, 0x84, 0, 0, 8)));
                Assert.Equal(CardTerminalExceptionCode.CardWithdrawn, aException.Code);
            }
        }

        [Fact]
        public void CardOfOtherProtocolIsNotConnected()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T1")))
            {
                CardTerminalSlot aSlot = aReader.Start();
                // Start only begins polling; the card is present only once the slot reaches
                // Inserted.
                VirtualReader.WaitFor(() => aSlot.State == CardTerminalSlotState.Inserted);
                CardActivationResult nResult;
                // SCardComm.Connect answers a protocol mismatch with false, which reads as NoCard
                Assert.Null(aSlot.AcquireCard(CardTypes.T0, out nResult));
                Assert.Equal(CardActivationResult.NoCard, nResult);
                // The same slot connects for the card's own protocol, so the earlier null came
                // from the protocol and not the slot.
                Assert.NotNull(aSlot.AcquireCard(CardTypes.T1, out nResult));
            }
        }

        [Fact]
        public void ShutdownStopsPollingAndClosesTheTerminals()
        {
            using (VirtualReader aReader = new VirtualReader(null))
            {
                CardTerminalSlot aSlot = aReader.Start();
                CardTerminalManager.Singleton.Shutdown();
                Assert.Empty(CardTerminalManager.Singleton.Slots);
                aReader.Insert(Card("T1"));
                // 600 ms would let a running poller see the inserted card; the slot staying Empty
                // shows nothing polls after Shutdown.
                Thread.Sleep(600);
                Assert.Equal(CardTerminalSlotState.Empty, aSlot.State);
                // The terminal behind the old slot has been disposed along with the manager's
                // slots.
                Assert.Throws<ObjectDisposedException>(() => aSlot.CardTerminal.DisconnectCard(0));
            }
        }

        [Fact]
        public void T0CardHandsOutDataThroughGetResponseAndLengthRetries()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T0")))
            {
                CardHandle aHandle = aReader.Acquire();
                // case 4: sent without Le, answered 61xx, data fetched with GET RESPONSE
                CardResponseAPDU aSelect = aHandle.SendCommand(new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, CardHex.ToByteArray("A000000003"), 256));
                Assert.Equal(0x9000, aSelect.SW);
                Assert.Equal("6F0784054130303033", CardHex.FromByteArray(aSelect.GetData()));
                // case 2 with a Le the data does not fit: 6Cxx, resent with the card's length
                aHandle.SendCommand(new CardCommandAPDU(0x00, 0xA4, 0x02, 0x0C, new byte[] { 0x2F, 0x01 }));
                // Le 256 asks for more than the 10-byte file holds, so the card answers 6C0A and
                // the command is resent with Le 0A, returning all 10 bytes and 9000.
                CardResponseAPDU aRead = aHandle.SendCommand(new CardCommandAPDU(0x00, 0xB0, 0x00, 0x00, 256));
                Assert.Equal(0x9000, aRead.SW);
                Assert.Equal("0102030405060708090A", CardHex.FromByteArray(aRead.GetData()));
            }
        }

        [Fact]
        public void QuickXsWorksOnTheCardsFiles()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T0")))
            using (SCardResourceManager aManager = new SCardResourceManager())
            {
                // CardQuickXs needs an established context, and protocol Any lets it connect to
                // this T=0 card.
                Assert.True(aManager.EstablishContext(SCardContextScope.User));
                using (CardQuickXs aCard = new CardQuickXs(aManager))
                {
                    Assert.True(aCard.Connect(VirtualReader.NAME, SCardAccessMode.Shared, SCardProtocolIdentifiers.Any));
                    Assert.Equal(0x9000, aCard.SelectRoot().SW);
                    Assert.Equal(0x9000, aCard.SelectApplication(CardHex.ToByteArray("A000000003")).SW);
                    // 6A82 is the ISO 7816 status for a file that is not found.
                    Assert.Equal(0x6A82, aCard.SelectFile(0x2F09).SW);
                    Assert.Equal(0x9000, aCard.SelectFile(0x2F01).SW);
                    // Two bytes from offset 2 of 01..0A give 03 04.
                    Assert.Equal("0304", CardHex.FromByteArray(aCard.ReadBinary(2, 2).GetData()));
                    Assert.Equal(0x9000, aCard.UpdateBinary(0, new byte[] { 0xAA }).SW);
                    Assert.Equal(0x9000, aCard.WriteBinary(1, new byte[] { 0xBB }).SW);
                    // After AA at offset 0 and BB at offset 1, the first three bytes read back as
                    // AA BB 03.
                    Assert.Equal("AABB03", CardHex.FromByteArray(aCard.ReadBinary(0x01, 0, 3).GetData()));

                    Assert.Equal(0x9000, aCard.SelectFile(0x2F02).SW);
                    Assert.Equal("7003500142", CardHex.FromByteArray(aCard.ReadRecord(2, 0).GetData()));
                    // 2F02 holds only two records, so record 3 gives 6A83, record not found.
                    Assert.Equal(0x6A83, aCard.ReadRecord(3, 0).SW);
                    Assert.Equal(0x9000, aCard.UpdateRecord(1, CardHex.ToByteArray("7003500143")).SW);
                    // UpdateRecord replaced record 1 whole, and reading 5 bytes of it returns the
                    // new content.
                    Assert.Equal("7003500143", CardHex.FromByteArray(aCard.ReadRecord(1, 5).GetData()));

                    // a case 4 command on T=0: SendCommandEx fetches the data after 61xx
                    CardResponseAPDU aResponse = aCard.SendCommandEx(new CardCommandAPDU(0x00, 0xA4, 0x04, 0x00, CardHex.ToByteArray("A000000003")));
                    Assert.Equal("6F0784054130303033", CardHex.FromByteArray(aResponse.GetData()));
                }
            }
        }

        [Fact]
        public void SyncApiTerminalAnswersWithoutReachingTheCard()
        {
            using (VirtualReader aReader = new VirtualReader(Card("T1")))
            using (SyncApiCardTerminal aTerminal = new SyncApiCardTerminal(aReader.Start()))
            {
                // SyncApiCardTerminal answers these itself: GET CHALLENGE comes back 6D00,
                // instruction not supported, and READ BINARY with Le 65536 comes back 6700, wrong
                // length.
                Assert.Equal(0x6D00, aTerminal.SendCommand(0, new CardCommandAPDU(0x00, 0x84, 0, 0, 8)).SW);
                Assert.Equal(0x6700, aTerminal.SendCommand(0, new CardCommandAPDU(0x00, 0xB0, 0, 0, 65536)).SW);
            }
        }
    }
}
