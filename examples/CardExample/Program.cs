/*
 * A command-line example that waits for a card in a PC/SC reader and then acts on its first
 * argument: it reads an EMV payment card, runs key, authenticate, read, write and decrement steps
 * on one contactless storage block, or verifies a PIN. Main registers the PC/SC terminals and
 * hooks the manager's card-inserted event to capture the slot. It then starts the manager, waits,
 * acquires the card and hands the handle to one mode method. Once started, the manager is shut
 * down in the finally block on every exit path. The exit code is 0 when a mode ran, 1 for no card
 * or no handle, and 2 for bad arguments.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Galvira.SmartCard;
using SmartCardAPI.CardModule.ELVITO;
using SmartCardAPI.CardModule.EMV;

namespace CardExample
{
    /// <summary>
    /// Waits for a card in a PC/SC reader and reads it with the EMV or the ELVITO card module:
    ///   CardExample emv
    ///   CardExample elvito &lt;block&gt;
    /// or has its PIN verified: CardExample pin
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // The elvito mode also needs the block number; it is parsed with int.Parse only after
            // the card has been acquired.
            if (args.Length < 1 || (args[0] != "emv" && args[0] != "pin" && !(args[0] == "elvito" && args.Length > 1)))
            {
                Console.WriteLine("Usage: CardExample emv | elvito <block> | pin");
                return 2;
            }

            CardTerminalRegistry aRegistry = new CardTerminalRegistry(true);
            aRegistry.AutoRegisterPcSc();

            CardTerminalSlot aSlot = null;
            ManualResetEvent aInserted = new ManualResetEvent(false);
            // The handler stores the slot before it sets the event, so aSlot is already set once
            // WaitOne returns true; a later insertion overwrites it.
            CardTerminalManager.Singleton.CardInsertedEvent += (s, e) => { aSlot = e.Slot; aInserted.Set(); };
            int nSlots = CardTerminalManager.Singleton.Startup(aRegistry);
            Console.WriteLine("Slots: " + nSlots + ". Waiting for a card...");
            try
            {
                // Waits at most 30000 ms; on timeout it returns 1, and the finally block still
                // shuts the manager down.
                if (!aInserted.WaitOne(30000))
                {
                    Console.WriteLine("No card.");
                    return 1;
                }
                CardActivationResult nResult;
                // Asks for a T=0 or T=1 card. The line below prints nResult and the ATR before the
                // null check, so a failed activation is still reported.
                CardHandle aHandle = aSlot.AcquireCard(CardTypes.T0 | CardTypes.T1, out nResult);
                Console.WriteLine("Card in " + aSlot.CardTerminalName + ": " + nResult + ", ATR " + CardHex.FromByteArray(aSlot.ATR));
                if (aHandle == null)
                    return 1;
                // The handle is disposed when the mode method returns, before Shutdown runs in the
                // finally block.
                using (aHandle)
                {
                    if (args[0] == "emv")
                        ReadEmv(aHandle);
                    else if (args[0] == "pin")
                        VerifyPin(aHandle);
                    else
                        ReadElvito(aHandle, int.Parse(args[1]));
                }
                return 0;
            }
            finally
            {
                CardTerminalManager.Singleton.Shutdown();
            }
        }

        private static void ReadEmv(CardHandle aHandle)
        {
            EmvCard aCard = new EmvCard(aHandle);
            Console.WriteLine("CardName: " + aCard.CardName);
            Console.WriteLine("AID: " + CardHex.FromByteArray(aCard.AID));
            Console.WriteLine("IsEMV: " + aCard.IsEMV);
            Console.Write(aCard.CardData.DataLog);
            Console.WriteLine("IsValid: " + aCard.CardData.IsValid());
            // GetData sends its own request for the one tag; with the shipped test card this
            // prints 0021.
            Console.WriteLine("ApplicationTransactionCounter: " + CardHex.FromByteArray(aCard.GetData(EMV_TAG.ApplicationTransactionCounter)));
        }

        private static void ReadElvito(CardHandle aHandle, int nBlock)
        {
            ElvitoCard aCard = new ElvitoCard(aHandle);
            Console.WriteLine("UID: " + CardHex.FromByteArray(aCard.UID));
            Console.WriteLine("CardName: " + aCard.CardName);
            Console.WriteLine("Standard: " + aCard.Standard);
            Console.WriteLine("IsStorageCard: " + aCard.IsStorageCard);

            // Loads the six-byte all-FF key under the reader's key number 0, the number that
            // Authenticate's last argument then names.
            Report("LoadKey", aCard.LoadKey(0x00, 0x00, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));
            // Each step is reported but none stops the sequence, so a failed authentication is
            // followed by reads and writes that fail as well.
            Report("Authenticate", aCard.Authenticate(nBlock, PCSC_PART3.KEY_TYPE_MIFARE_A, 0x00));
            Report("Read", aCard.Read(nBlock, 16));
            // a value block of 100: value, its complement, value, then the block address twice
            byte[] vbValue = { 100, 0, 0, 0, 0x9B, 0xFF, 0xFF, 0xFF, 100, 0, 0, 0,
                               (byte) nBlock, (byte) ~nBlock, (byte) nBlock, (byte) ~nBlock };
            // Writing this layout makes the block hold the value 100 (0x64). The Read that follows
            // then shows 640000009BFFFFFF6400000005FA05FA for block 5, since ~5 is 0xFA.
            Report("Write", aCard.Write(nBlock, vbValue));
            Report("Read", aCard.Read(nBlock, 16));
            // Lowers the value by 1; the new value is not read back.
            Report("ValueDecrement", aCard.ValueDecrement(nBlock, 1));
        }

        private static void VerifyPin(CardHandle aHandle)
        {
            // An alphanumeric PIN: the PIN box's filter of digits is a hidden string (see README).
            CardPinControl aPinControl = new CardPinControl(
                new CardCommandAPDU(0x00, 0x20, 0x00, 0x80, CardHex.ToByteArray("FFFFFFFFFFFFFFFF")), CardPinEncoding.Ascii, 0);
            // The PIN control wraps an ISO 7816 VERIFY command (INS 0x20) whose data field is
            // eight FF bytes, to carry the PIN in ASCII.
            CardDialogsForm aDialogs = new CardDialogsForm();
            CardResponseAPDU aResponse = null;
            // A class 2 reader takes the PIN on its own pad, and the program only sees the card's
            // response. Other readers get a dialog, and the program builds the command from the
            // typed PIN.
            if (aHandle.Slot.IsClass2)
            {
                Console.WriteLine("Enter the PIN on the reader's PIN pad.");
                aResponse = aHandle.Slot.SendVerifyCommand(null, aDialogs, aPinControl, "PIN", "Enter your PIN on the reader's PIN pad.");
            }
            else
            {
                string sPin;
                // Only an OK result sends the command; any other result leaves aResponse null.
                if (aDialogs.EnterPin(null, aPinControl, "PIN", "Enter your PIN.", aHandle.Slot.CardTerminalName, out sPin) == DialogResult.OK)
                    aResponse = aHandle.SendCommand(aPinControl.BuildCardCommandAPDU(sPin));
            }
            // A null response is printed as a cancel, whichever branch produced it.
            if (aResponse == null)
                Console.WriteLine("PIN entry cancelled.");
            else
                Console.WriteLine("VERIFY: SW " + CardHex.FromWord(aResponse.SW) + " " + CardISO7816.StringifyStatusWord(aResponse.SW));
        }

        /// <summary>
        /// ElvitoCardError holds the message of the most recent failing call, so it has to be read
        /// right after the step it reports.
        /// </summary>
        private static void Report(string sStep, bool fResult)
        {
            Console.WriteLine(sStep + ": " + (fResult ? "OK" : ElvitoCardError.ErrorMessage));
        }

        /// <summary>
        /// A null array counts as a failure; otherwise the bytes are printed in hex.
        /// </summary>
        private static void Report(string sStep, byte[] vbData)
        {
            Console.WriteLine(sStep + ": " + (vbData != null ? CardHex.FromByteArray(vbData) : ElvitoCardError.ErrorMessage));
        }
    }
}
