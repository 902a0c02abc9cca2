/*
 * Drives the Windows Forms dialogs of CardDialogsForm and the PIN-pad commands of a slot. Each
 * dialog runs on its own STA thread through OnUiThread, and Typing fills the form's private text
 * boxes by reflection from its Shown event and clicks OK, so no person has to type. The PIN-pad
 * tests give VirtualReader a pad line naming what the reader's keypad enters, and a reader without
 * that line is expected not to be class 2.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Galvira.SmartCard;
using Xunit;

namespace Tests
{
    public class PinEntryTests
    {
        const string PIN_CARD = "atr 3B6800000073C84000009000\nprotocol T1\npin 31323334FFFFFFFF 3\n";

        static CardPinControl AsciiPin()
        {
            return new CardPinControl(new CardCommandAPDU(0x00, 0x20, 0x00, 0x80, CardHex.ToByteArray("FFFFFFFFFFFFFFFF")), CardPinEncoding.Ascii, 0);
        }

        /// <summary>Runs a dialog on a thread of its own, as a UI thread.</summary>
        static T OnUiThread<T>(Func<T> aDialog)
        {
            T aResult = default(T);
            Exception aError = null;
            // Exceptions on the dialog thread are carried back and rethrown here, wrapped so the
            // original stays the InnerException.
            Thread aThread = new Thread(() => { try { aResult = aDialog(); } catch (Exception e) { aError = e; } });
            // Windows Forms dialogs need a single-threaded apartment.
            aThread.SetApartmentState(ApartmentState.STA);
            aThread.Start();
            // A dialog that never closes fails the test after 30 seconds instead of hanging it.
            Assert.True(aThread.Join(30000));
            if (aError != null)
                throw new TargetInvocationException(aError);
            return aResult;
        }

        /// <summary>Once the dialog shows, types into its PIN boxes and presses OK, as a person would.</summary>
        static CardDialogsForm Typing(params string[] vsFields)
        {
            CardDialogsForm aForm = new CardDialogsForm();
            aForm.Shown += (s, e) =>
            {
                // Arguments come in pairs: a private field name of the form, then the text for
                // that box.
                for (int i = 0; i < vsFields.Length; i += 2)
                    ((TextBox) typeof(CardDialogsForm).GetField(vsFields[i], BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aForm)).Text = vsFields[i + 1];
                // Pressing OK from Shown closes the modal dialog as soon as it appears.
                FindOk(aForm).PerformClick();
            };
            return aForm;
        }

        static Button FindOk(CardDialogsForm aForm)
        {
            return (Button) typeof(CardDialogsForm).GetField("dv_okButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aForm);
        }

        [Fact]
        public void NotifyClosesItselfAfterTheTimeoutAndTheFormDisposes()
        {
            Stopwatch aWatch = Stopwatch.StartNew();
            int nIcon = -1;
            bool fDisposed = false;
            DialogResult nResult = OnUiThread(() =>
            {
                CardDialogsForm aForm = new CardDialogsForm();
                // A timeout of 1 with at least 900 ms elapsed shows it counts in seconds, and
                // closing by timeout yields Cancel.
                aForm.NotificationTimeout = 1;
                DialogResult n = aForm.Notify(null, MessageBoxIcon.Information, "Heading", "Prompt");
                object aIcons = typeof(CardDialogsForm).GetField("dz_headingIconPanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aForm);
                nIcon = (int) aIcons.GetType().GetField("IconIndex").GetValue(aIcons);
                aForm.Dispose();
                fDisposed = aForm.IsDisposed;
                return n;
            });
            Assert.Equal(DialogResult.Cancel, nResult);
            Assert.InRange(aWatch.ElapsedMilliseconds, 900, 20000);
            // the image list holds the error, warning and information icons in that order
            Assert.Equal(2, nIcon);
            Assert.True(fDisposed);
        }

        [Fact]
        public void InsertCardReturnsYesWhenTheManagerSeesACard()
        {
            using (VirtualReader aReader = new VirtualReader(null))
            {
                CardDialogsForm aForm = new CardDialogsForm();
                // The form learns of a card only through OnCardInserted, so the manager's event is
                // forwarded to it and unhooked in finally.
                CardTerminalEventHandler aHandler = (s, e) => aForm.OnCardInserted();
                CardTerminalManager.Singleton.CardInsertedEvent += aHandler;
                try
                {
                    aReader.Start();
                    // The card goes in once the dialog is on screen, and the form answers with
                    // Yes.
                    aForm.Shown += (s, e) => aReader.Insert(PIN_CARD);
                    Assert.Equal(DialogResult.Yes, OnUiThread(() => aForm.InsertCard(null, "Card", "Insert your card", new[] { VirtualReader.NAME })));
                }
                finally
                {
                    CardTerminalManager.Singleton.CardInsertedEvent -= aHandler;
                }
            }
        }

        [Fact]
        public void EnterPinReturnsThePinTyped()
        {
            string sPin = null;
            // Ascii PINs accept letters, so ab12 comes back unchanged with OK.
            DialogResult nResult = OnUiThread(() => Typing("dv_pinBox", "ab12").EnterPin(null, AsciiPin(), "PIN", "Enter your PIN", VirtualReader.NAME, out sPin));
            Assert.Equal(DialogResult.OK, nResult);
            Assert.Equal("ab12", sPin);
        }

        [Fact]
        public void ChangePinReturnsBothPinsOrAbortsWhenTheNewOnesDiffer()
        {
            string sOld = null, sNew = null;
            Assert.Equal(DialogResult.OK, OnUiThread(() => Typing("dv_oldPinBox", "1234", "dv_newPinBox", "5678", "dv_repeatNewPinBox", "5678")
                .ChangePin(null, AsciiPin(), "PIN", "Change your PIN", null, out sOld, out sNew)));
            Assert.Equal("1234", sOld);
            Assert.Equal("5678", sNew);

            // A repeat that differs from the new PIN makes the dialog return Abort and leave the
            // new PIN null.
            Assert.Equal(DialogResult.Abort, OnUiThread(() => Typing("dv_oldPinBox", "1234", "dv_newPinBox", "5678", "dv_repeatNewPinBox", "5679")
                .ChangePin(null, AsciiPin(), "PIN", "Change your PIN", null, out sOld, out sNew)));
            Assert.Null(sNew);
        }

        [Fact]
        public void SecureVerifyOnThePinPadChecksThePinTyped()
        {
            Assert.Equal(0x9000, SecureVerify("1234"));
            // A wrong PIN on the pad gives 63C2, the ISO 7816 status for a failed verify with 2
            // tries left.
            Assert.Equal(0x63C2, SecureVerify("9999"));
        }

        static int SecureVerify(string sTyped)
        {
            using (VirtualReader aReader = new VirtualReader(PIN_CARD + "pad " + sTyped + "\n"))
            {
                CardTerminalSlot aSlot = aReader.Acquire().Slot;
                // Only a script with a pad line gives a class 2 slot.
                Assert.True(aSlot.IsClass2);
                return OnUiThread(() => aSlot.SendVerifyCommand(null, new CardDialogsForm(), AsciiPin(), "PIN", "Enter your PIN on the reader")).SW;
            }
        }

        [Fact]
        public void SecureModifyChangesThePin()
        {
            using (VirtualReader aReader = new VirtualReader("atr 3B6800000073C84000009000\nprotocol T0\npin 1234FFFFFFFFFFFF 3\npad 1234 5678\n"))
            {
                CardHandle aHandle = aReader.Acquire();
                // Sixteen FF bytes hold the old and new 8-byte BCD PIN fields, the new one at
                // offset 8.
                CardPinControl aControl = new CardPinControl(new CardCommandAPDU(0x00, 0x24, 0x00, 0x80, CardHex.ToByteArray("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")), CardPinEncoding.BCD, 0, 8);
                Assert.Equal(0x9000, aHandle.Slot.SendModifyCommand(null, new CardDialogsForm(), aControl, "PIN", "Change your PIN on the reader").SW);

                CardPinControl aVerify = new CardPinControl(new CardCommandAPDU(0x00, 0x20, 0x00, 0x80, CardHex.ToByteArray("FFFFFFFFFFFFFFFF")), CardPinEncoding.BCD, 0);
                // After the change the old PIN fails and the new one verifies.
                Assert.Equal(0x63C2, aHandle.SendCommand(aVerify.BuildCardCommandAPDU("1234")).SW);
                Assert.Equal(0x9000, aHandle.SendCommand(aVerify.BuildCardCommandAPDU("5678")).SW);
            }
        }

        [Fact]
        public void ReaderWithoutPadHasNoSecureVerify()
        {
            using (VirtualReader aReader = new VirtualReader(PIN_CARD))
            {
                CardTerminalSlot aSlot = aReader.Acquire().Slot;
                Assert.False(aSlot.IsClass2);
                // Without a pad the slot refuses secure verify with NotSupportedException.
                Assert.Throws<NotSupportedException>(() => aSlot.SendVerifyCommand(null, new CardDialogsForm(), AsciiPin(), "PIN", "Enter your PIN"));
            }
        }
    }
}
