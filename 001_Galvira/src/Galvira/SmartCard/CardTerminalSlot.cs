using System;
using System.Reflection;
using System.Windows.Forms;

namespace Galvira.SmartCard
{
    /// <summary>
    /// Represents a slot (reader location) and a card that may be inserted in it.
    /// </summary>
    /// <remarks>
    /// Responsible for keeping track of the state of the one card that may be inserted
    /// in this slot. Notifies the <see cref="CardTerminalManager"/> every time a
    /// different card is inserted or a card is removed, allowing the session object
    /// to detect card changes.
    /// </remarks>
    public class CardTerminalSlot
    {
        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="ct">
        /// A <see cref="ICardTerminal"/> object implementing the reader.
        /// </param>
        /// <param name="n">
        /// Unique number assigned to the slot by the implementing <see cref="ICardTerminal"/> object.
        /// </param>
        internal CardTerminalSlot(ICardTerminal ct, int n)
        {
            // The terminal and a non-negative slot number are required; every other member relies
            // on both.
            if (ct == null)
                throw new ArgumentNullException();
            if (n < 0)
                throw new ArgumentOutOfRangeException();

            this.cardTerminal= ct;
            // A terminal without the class 2 interface leaves this null, and the verify and modify
            // commands then throw InvalidOperationException.
            this.cardTerminalClass2= ct as ICardTerminalClass2;
            this.slotNumber= n;
        }

        /// <summary>
        /// Checks and updates the state of the object for one poll cycle.
        /// </summary>
        internal void UpdateCardPresence ()
        {
                // Both flags stay false when polling throws, so a failed poll is handled as if no
                // card were present.
                bool fCardPresent= false;
                bool fCardMoved= false;

            try
            {
                // Poll the terminal and get card presence and move detection status
                fCardPresent= this.cardTerminal.IsCardPresent(this.slotNumber, ref fCardMoved);
            }
            catch(CardTerminalException x)
            {
                // Only TerminalUnavailable changes the state. Other CardTerminalException codes
                // are ignored, and exceptions of any other type propagate to the caller.
                if (x.Code == CardTerminalExceptionCode.TerminalUnavailable)
                    this.state= CardTerminalSlotState.NoTerminal;
            }

            switch (this.state)
            {
                case CardTerminalSlotState.Empty:
                    if (fCardPresent)
                    {
                        // A card found already moved while the slot is Empty goes straight to
                        // RequiresRemoval. It must be withdrawn before it can be Inserted again.
                        if (fCardMoved)
                        {
                            this.state= CardTerminalSlotState.RequiresRemoval;
                            CardTerminalManager.Singleton.OnCardRequiresRemoval(this);
                        }
                        else
                        {
                            this.state= CardTerminalSlotState.Inserted;
                            CardTerminalManager.Singleton.OnCardInserted(this);
                        }
                    }
                    break;

                case CardTerminalSlotState.Inserted:
                    if (!fCardPresent)
                    {
                        this.state= CardTerminalSlotState.Empty;
                        CardTerminalManager.Singleton.OnCardRemoved(this);
                    }
                    else if (fCardMoved)
                    {
                        this.state= CardTerminalSlotState.RequiresRemoval;
                        CardTerminalManager.Singleton.OnCardRequiresRemoval(this);
                    }
                    break;

                case CardTerminalSlotState.Accepted:
                    // The card is disconnected before the state changes, so the handle is
                    // invalidated before the manager is notified.
                    if (!fCardPresent)
                    {
                        this.DisconnectCard();
                        this.state= CardTerminalSlotState.Empty;
                        CardTerminalManager.Singleton.OnCardRemoved(this);
                    }
                    else if (fCardMoved)
                    {
                        this.DisconnectCard();
                        this.state= CardTerminalSlotState.RequiresRemoval;
                        CardTerminalManager.Singleton.OnCardRequiresRemoval(this);
                    }
                    break;

                case CardTerminalSlotState.RequiresRemoval:
                    // Only withdrawal leaves RequiresRemoval. A moved or re-detected card in this
                    // state is ignored.
                    if (!fCardPresent)
                    {
                        this.state= CardTerminalSlotState.Empty;
                        CardTerminalManager.Singleton.OnCardRemoved(this);
                    }
                    break;

                // NoTerminal always falls back to Empty, so the next poll starts over. The
                // OnCardTerminalLost call is made on every pass through this case.
                case CardTerminalSlotState.NoTerminal:
                    if (this.cardHandle != null)
                    {
                        DisconnectCard();
                        this.state= CardTerminalSlotState.Empty;
                        CardTerminalManager.Singleton.OnCardRemoved(this);
                    }
                    else
                    {
                        this.state= CardTerminalSlotState.Empty;
                    }
                    CardTerminalManager.Singleton.OnCardTerminalLost(this);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Equalizes the state of the object with its underlying card terminal, if necessary.
        /// </summary>
        /// <remarks>
        /// This method is called from the synchronization thread upon entering a critical
        /// section. The relevant state for resynchronization is the state of the card. If
        /// it remains inserted, the object is moved to the <b>Inserted</b>. If the object's
        /// state is <see cref="CardTerminalSlotState.Accepted"/>,
        /// the card is disconnected. No attempt is made to revalidate the authenticity of
        /// the card.
        /// </remarks>
        internal void MarkReinserted ()
        {
            // The card is disconnected first, so any outstanding handle is invalidated before the
            // state reads Inserted.
            this.DisconnectCard();
            this.state= CardTerminalSlotState.Inserted;

        }
        #region Public methods

        /// <summary>
        /// Notifies the terminal that the specified card is being used.
        /// </summary>
        /// <param name="nCardTypes">Enumerated flags indicating which card types are acceptable.</param>
        /// <param name="nActivationResult">The result of attempting to interact with the card.</param>
        /// <returns>A <see cref="CardHandle"/> handle object to the card, or <b>null</b> if no
        /// card present, or the terminal was not ready to accept the card at the time, or was
        /// unable to interact with the card.
        /// </returns>
        /// <remarks>
        /// Once accepted, the card must be released through the returned <b>CardHandle</b> object before it
        /// can be used with another process or application.
        /// <para>
        /// This method does not return until the PC/SC IFD Handler's CSCL notification callback
        /// method completes. In the general case, this means after the card has been activated, or has
        /// been returned to the initial state.
        /// </para>
        /// </remarks>
        public CardHandle AcquireCard (CardTypes nCardTypes, out CardActivationResult nActivationResult)
        {
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");

            // One object owned by the manager is locked by every slot, so card acquisition is
            // serialized across all slots.
            lock (CardTerminalManager.Singleton.SyncRoot)
            {
                // A second acquire while a card is held gets InUse rather than the existing
                // handle.
                if (this.state == CardTerminalSlotState.Accepted)
                {
                    nActivationResult= CardActivationResult.InUse;
                    return null;
                }

                // RequiresRemoval and NoTerminal are not rejected here; in those states
                // ConnectCard is still attempted.
                if (this.state == CardTerminalSlotState.Empty)
                {
                    nActivationResult= CardActivationResult.NoCard;
                    return null;
                }

                byte[] bAtr= null;
                // On failure the state is left unchanged, and the returned value is whatever
                // handle the slot already held.
                nActivationResult = this.cardTerminal.ConnectCard(this.slotNumber, nCardTypes, out bAtr);
                if (nActivationResult == CardActivationResult.Success)
                {
                    this.cardTypes = nCardTypes;
                    this.atr = bAtr;
                    this.state= CardTerminalSlotState.Accepted;
                    // A new handle is created on each success. The previous one is released only
                    // through DisconnectCard.
                    this.cardHandle = new CardHandle(this);
                }

                LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
                return this.cardHandle;
            }
        }

        /// <summary>
        /// Begin a sequence of operations that need to be atomic.
        /// </summary>
        /// <returns>A value indicating the outcome of the operation.</returns>
        public CardTransactionResult BeginTransaction ()
        {
            // Only the slot state is checked. EndTransaction has no such check, so it can run
            // after the card was withdrawn.
            if (this.State != CardTerminalSlotState.Accepted)
                throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);

            return this.cardTerminal.BeginTransaction(this.SlotNumber);
        }

        /// <summary>
        /// End a sequence of operations that was marked with the <see cref="BeginTransaction"/> method.
        /// </summary>
        /// <returns>A value indicating the outcome of the operation.</returns>
        public CardTransactionResult EndTransaction ()
        {
            return this.cardTerminal.EndTransaction(this.SlotNumber);
        }


        /// <summary>
        /// Commands the underlying card terminal to eject the inserted card.
        /// </summary>
        /// <remarks>Some card terminals may not be programmed to eject cards.</remarks>
        public void EjectCard ()
        {
            // This flag value is passed unchanged to the terminal's DeliverCard.
            const bool RETURN_WITHDRAWN= true;
            if (this.cardTerminal == null)
                return;
            this.cardTerminal.DeliverCard(this.SlotNumber, RETURN_WITHDRAWN);
        }

        /// <summary>
        /// Reconnects the underlying card terminal hardware. Some card terminal hardware requires periodic
        /// acknowledgement to reset its inactivity timer.
        /// </summary>
        /// <param name="vbAtr">A <see cref="System.Byte"/> type output parameter that
        /// upon return passes <b>null</b> if the card has not been reset by the reconnect operation,
        /// or the new ATR of the card after reset.</param>
        /// <returns>Passes a <see cref="CardActivationResult"/> value describing the outcome of
        /// the operation. A value of <b>CardActivationResult.Reset</b> means that the card
        /// was reset during connection and a new ATR is being passed.</returns>
        /// <exception cref="CardTerminalException">The accepted card was withdrawn.</exception>
        public CardActivationResult ReconnectCard(out byte[] vbAtr)
        {
            // When the card was reset, vbAtr carries the new ATR, and the stored atr field takes it.
            if (this.State != CardTerminalSlotState.Accepted)
                throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);

            CardActivationResult nResult = this.cardTerminal.ReconnectCard(this.SlotNumber, out vbAtr);
            if (vbAtr != null)
                this.atr = vbAtr;
            return nResult;
        }
        #endregion

        #region Card command methods

        /// <summary>
        /// Commands the card terminal to transmit the specified command to the accepted card.
        /// </summary>
        /// <param name="aCommand">The command APDU to send.</param>
        /// <returns>A response APDU.</returns>
        /// <exception cref="CardTerminalException"><b>Exception code:</b> <br/>
        /// - <b>CardWithdrawn</b> : The accepted card was withdrawn.</exception>
        public CardResponseAPDU SendCommand (CardCommandAPDU aCommand)
        {
            if (this.State != CardTerminalSlotState.Accepted)
                throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);

            return this.cardTerminal.SendCommand(this.SlotNumber, aCommand);
        }

        /// <summary>
        /// Sends a verify command to the card, prompting the user for a <see cref="CardPin"/>
        /// or biometric as necessary.
        /// </summary>
        /// <param name="aOwner">An object that implements <see cref="System.Windows.Forms.IWin32Window"/>
        /// that represents any windows owned by the caller for the duration of the method call.
        /// This can be <b>null</b> if unknown or on a separate thread.</param>
        /// <param name="aCardForm">An implementation of the <see cref="ICardDialogs"/> interface that
        /// defines the appearance of the dialog or water-mark, to use when displaying the form.
        /// All <see cref="CardPinControl"/> classes implement this interface.</param>
        /// <param name="aPinControl">An instance of a class derived from <see cref="CardPinControl"/>
        /// that initiates the verify test. The CardPinControl object identifies the desired PIN, PIN format,
        /// use pattern, and other data required to seek and retrieve a PIN from the user and pass it on 
        /// to the card terminal.</param>
        /// <param name="sHeading">An optional heading placed above the PIN input form for
        /// user prompting, or <b>null</b>. Format the text for simple HTML display.</param>
        /// <param name="sPrompt">An optional user prompt placed within the PIN input form for
        /// user prompting, or <b>null</b>. Format the text for simple HTML display.</param>
        /// <returns>A <see cref="CardResponseAPDU"/> reponse APDU to the verify command.</returns>
        /// <exception cref="CardTerminalException"><b>Exception code:</b> <br/>
        /// - <b>CardWithdrawn</b> : The accepted card was withdrawn.<br/>
        /// - <b>FunctionNotSupported</b> : The card terminal does not support the verify sequence.</exception>
        /// <remarks>
        /// When <i>sHeading</i> or <i>sPrompt</i>
        /// parameters are <b>null</b>, defaults values specified by the reader are used when
        /// prompting the user.
        /// </remarks>
        /// <seealso cref="CardPinControl"/>
        /// <seealso cref="CardBioFormControl"/>
        /// <seealso cref="CardPinFormControl"/>
        public CardResponseAPDU SendVerifyCommand
            (IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
        {
            if (this.State != CardTerminalSlotState.Accepted)
                throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);

            // This requires the terminal to implement ICardTerminalClass2; IsClass2 is not
            // consulted.
            if (this.cardTerminalClass2 == null)
                throw new InvalidOperationException();

            return this.cardTerminalClass2.SendVerifyCommand(this.SlotNumber, aOwner, aCardForm, aPinControl, sHeading, sPrompt);
        }

        /// <summary>
        /// Sends a modify command to the card, prompting the user for existing and new
        /// <see cref="CardPin"/>s or biometric templates as necessary.
        /// </summary>
        /// <param name="aOwner">An object that implements <see cref="System.Windows.Forms.IWin32Window"/>
        /// that represents any windows owned by the caller for the duration of the method call.
        /// This can be <b>null</b> if unknown or on a separate thread.</param>
        /// <param name="aCardForm">An implementation of the <see cref="ICardDialogs"/> interface that
        /// defines the appearance of the dialog or water-mark, to use when displaying the form.
        /// All <see cref="CardPinControl"/> classes implement this interface.</param>
        /// <param name="aPinControl">An instance of a class derived from <see cref="CardPinControl"/>
        /// that initiates the verify test. The CardPinControl object identifies the desired PIN, PIN format,
        /// use pattern, and other data required to seek and retrieve existing and new PINs from the user and
        /// pass it on to the card terminal.</param>
        /// <param name="sHeading">An optional heading placed above the PIN input form for
        /// user prompting, or <b>null</b>. Format the text for simple HTML display.</param>
        /// <param name="sPrompt">An optional user prompt placed within the PIN input form for
        /// user prompting, or <b>null</b>. Format the text for simple HTML display.</param>
        /// <returns>A <see cref="CardResponseAPDU"/> reponse APDU to the verify command.</returns>
        /// <exception cref="CardTerminalException"><b>Exception code:</b> <br/>
        /// - <b>CardWithdrawn</b> : The accepted card was withdrawn.<br/>
        /// - <b>FunctionNotSupported</b> : The card terminal does not support the verify sequence.</exception>
        /// <remarks>
        /// When <i>sHeading</i> or <i>sPrompt</i>
        /// parameters are <b>null</b>, defaults values specified by the reader are used when
        /// prompting the user.
        /// </remarks>
        /// <seealso cref="CardPinControl"/>
        /// <seealso cref="CardBioFormControl"/>
        /// <seealso cref="CardPinFormControl"/>
        public CardResponseAPDU SendModifyCommand
            (IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
        {
            if (this.State != CardTerminalSlotState.Accepted)
                throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);

            if (this.cardTerminalClass2 == null)
                throw new InvalidOperationException();

            return this.cardTerminalClass2.SendModifyCommand(this.SlotNumber, aOwner, aCardForm, aPinControl, sHeading, sPrompt);
        }
        #endregion

        #region Object properties

        /// <summary>
        /// Gets the reader object underlying the slot.
        /// </summary>
        public ICardTerminal CardTerminal
        {
            get 
            {
                return this.cardTerminal;
            }
        }

        /// <summary>
        /// Gets the name of the reader underlying the slot.
        /// </summary>
        public string CardTerminalName
        {
            get
            {
                return this.cardTerminal.Config.AssignedName;
            }
        }

        /// <summary>
        /// Gets the unique number of the slot assigned by the reader object.
        /// </summary>
        public int SlotNumber
        {
            get
            {
                return slotNumber;
            }
        }

        /// <summary>
        /// Gets the current state of the slot and card terminal.
        /// </summary>
        public CardTerminalSlotState State
        {
            get
            {
                return this.state;
            }
        }

        /// <summary>
        /// Gets an indication of whether this is a PC/SC Class 2 Card Terminal.
        /// </summary>
        public bool IsClass2
        {
            get
            {
                return (cardTerminalClass2 != null && cardTerminalClass2.IsClass2);
            }
        }

        /// <summary>
        /// Gets the last card ATR the card terminal reported, if any.
        /// </summary>
        public byte[] ATR
        {
            get
            {
                return atr;
            }
        }

        #endregion

        public override string ToString()
        {
            // A NUL character is appended after the slot number, for example "name - 0\0".
            return cardTerminal.InternalName + " - " + slotNumber.ToString() + "\0";
        }

        /// <summary>
        /// The handle is invalidated first, then the terminal is told to disconnect. Terminal
        /// errors are swallowed so that state transitions always complete.
        /// </summary>
        private void DisconnectCard()
        {
            if (this.cardHandle != null)
            {
                this.cardHandle.Invalidate();
                this.cardHandle= null;
            }
            try {this.cardTerminal.DisconnectCard(this.slotNumber);} catch { }
        }

        #region IRIS Scanner commands

        /// <summary>
        /// Gets the terminal serial number of the iris scanner. Not supported; always returns <b>null</b>.
        /// </summary>
        public byte[] GetTerminalSerialNumber()
        {
            return null;
        }
        #endregion

#region members
private ICardTerminal     cardTerminal;
private ICardTerminalClass2 cardTerminalClass2;
private CardTerminalSlotState state;
private CardHandle           cardHandle;
private byte[]            atr;
private CardTypes cardTypes;
/// <summary>
/// This stays -1 only until the constructor assigns a validated number of zero or more.
/// </summary>
private int               slotNumber= -1;
#endregion
    }
}
