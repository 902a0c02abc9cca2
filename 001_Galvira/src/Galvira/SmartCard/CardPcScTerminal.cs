using System;
using System.Windows.Forms;

using Galvira.SmartCard;

namespace Galvira.SmartCard
{
    /// <summary>
    /// Inherits the <see cref="CardTerminal"/> class and provides all functionality needed to access
    /// PC/SC compatible smart card terminals. This class handles CLASS 1 readers, which are
    /// readers without their own PIN pad, and through <see cref="ICardTerminalClass2"/> also
    /// CLASS 2 readers with modules capable of secure PIN entry (e.g. for banking).
    /// </summary>
    public class CardPcScTerminal : CardTerminalBase, ICardTerminalClass2
    {
        // Private members
        private bool m_fOwnResourceManager = false;
        private bool m_fInTransaction = false;
        private PcSc.SCardResourceManager m_aCardResourceManager;
        private CardPcScTerminalBase m_aCardComm = null;
        private PcSc.SCardAccessMode m_eAccessMode = PcSc.SCardAccessMode.Shared;
        private bool m_fIsReadPropertiesDone = false;
        ///
        /// <summary>
        /// Gets the <see cref="PcSc.SCardResourceManager"/> used by this terminal
        /// </summary>
        ///
        // Public Properties
        public PcSc.SCardResourceManager CardResourceManager { get { return m_aCardResourceManager; } }

        ///
        /// <summary>
        /// Gets the <see cref="CardPcScTerminalBase"/> that contains magement function for the PCSC
        /// </summary>
        ///
        public PcSc.SCardComm CardComm { get { return m_aCardComm; } }
        ///
		/// <summary>
		/// Gets or sets the <see cref="PcSc.SCardAccessMode">SCardAccessMode</see> that should be used by PC/SC connections.
		/// If shared access is requested and the platform is not running Windows XP or later, then
		/// exclusive access is used instead.
		/// </summary>
        ///
        public PcSc.SCardAccessMode AccessMode
        {
            get
            {
                // Any mode other than Shared is returned unchanged; only Shared depends on the
                // platform check.
                if (m_eAccessMode != PcSc.SCardAccessMode.Shared)
                    return m_eAccessMode;

                // The check reads the registry on every get, so each connect or reconnect repeats
                // it.
                if (!IsWinXpOrLater())
                    return PcSc.SCardAccessMode.Exclusive;
                else
                    return PcSc.SCardAccessMode.Shared;
            }
            set
            {
                m_eAccessMode = value;
            }
        }
        public CardPcScTerminal()
        {
        }
        /// <summary>
        /// Default construction of <see cref="CardPcScTerminal"/>. Since this constructor is also used internally, the 
        /// <see cref="CardResourceManager"/> and the <see cref="CardComm"/> object are passed.
        /// </summary>
        /// <param name="aCardResourceManager">An initialized <see cref="PcSc.SCardResourceManager"/> /></param>
        /// <param name="fOwnResourceManager">
        /// True if the Dispose method should dispose the <see cref="PcSc.SCardResourceManager"/>, otherwise false
        /// </param>
        /// <param name="sReaderName">The name of the card reader that should be accessed</param>
        public CardPcScTerminal(PcSc.SCardResourceManager aCardResourceManager, bool fOwnResourceManager, string sReaderName)
        {
            // With fOwnResourceManager false, Dispose leaves the shared resource manager open for
            // its owner.
            m_aCardResourceManager = aCardResourceManager; // Use shared Resource Manager
            m_fOwnResourceManager = fOwnResourceManager;
            m_aCardComm = new CardPcScTerminalBase(m_aCardResourceManager);
            m_sInternalName = sReaderName;
            // This constructor sets a fixed serial number and does not establish a context or read
            // properties.
            m_sProductSerialNumber = "0001";
            m_fIsInitialised = true;
        }
        ///
        ///  <summary>
        ///  Constructor
        ///  <para>
        ///		Opens a connection to a smart card terminal with the specified name and initializes all
        ///		device information. <see cref="CardTerminalManager">CardTerminalManager</see> uses this
        ///		constructor when instantiating card terminal classes.
        ///	</para>
        /// </summary>
        /// <param name="sReaderName">
        /// Name of an individual PC/SC smart card reader, e,g. <b>CINTERGY2200 0</b>
        /// </param>
        ///
        public CardPcScTerminal(string sReaderName)
        {
            CardPcScConfig aReaderConfig = new CardPcScConfig(sReaderName);
            Init(aReaderConfig);
            m_fIsInitialised = true;
        }
        ///
        ///  <summary>
        ///  Creation of <see cref="CardPcScTerminal">CardPcScTerminal</see>. Called by class constructor
        /// </summary>
        ///
        private void Init(CardPcScConfig aReaderConfig)
        {
            // A new resource manager is created on every Init, and this terminal then owns it and
            // disposes of it.
            m_aCardResourceManager = new PcSc.SCardResourceManager(); // This class' own resource manager

            m_fOwnResourceManager = true;
            m_sManufacturerName = null;
            m_sProductName = null;
            m_sProductVersion = null;
            m_sProductAdditionalInfo = null;
            m_aCardComm = new CardPcScTerminalBase(m_aCardResourceManager);
            m_fIsReadPropertiesDone = false;
            m_fInTransaction = false;

            try
            {
                // A false return and a thrown SCardException both become CardTerminalException,
                // with DriverError and DriverException codes respectively.
                if (!m_aCardResourceManager.EstablishContext(PcSc.SCardContextScope.User))
                    throw new CardTerminalException(CardTerminalExceptionCode.DriverError);
            }
            catch (PcSc.SCardException e)
            {
                throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
            }

            m_sInternalName = aReaderConfig.ReaderName;

            // When ReadProperties is off here, the properties are read after the first successful
            // connect instead.
            if (aReaderConfig.ReadProperties)
                ReadProperties();
        }
        ///
        /// <summary>
        /// Is called from the manager, when the specific terminal is created
        /// </summary>
        ///
        protected override void InternalInit(string sXmlConfig)
        {
            CardPcScConfig aReaderConfig = new CardPcScConfig();

            aReaderConfig.Load(sXmlConfig);
            Init(aReaderConfig);
        }
        ///
        /// <summary>
        /// Deallocate all object-owned resources. Called by base class Dispose().
        /// </summary>
        ///
        protected override void Dispose(bool fDisposing)
        {
            // See the Class Library Overview for additional details.
            // If the object doesn't control any unmanaged resources, no finalize is needed:
            if (!this.m_fDisposed)
            {
                try
                {
                    if (fDisposing)
                    {
                        // Managed members are disposed only when called from Dispose; the fields
                        // are cleared in both cases, and the base class is disposed even if this
                        // throws.
                        m_aCardComm.Dispose();

                        if (m_fOwnResourceManager)
                            m_aCardResourceManager.Dispose();
                    }

                    // Clearing the fields makes ReadProperties and IsClass2 treat the object as
                    // disposed.
                    m_fOwnResourceManager = false;
                    m_aCardResourceManager = null;
                    m_aCardComm = null;
                    m_fInTransaction = false;
                }
                finally
                {
                    // Dispose base class
                    base.Dispose(fDisposing);
                }
            }
        }
        #region Read reader properties
        ///
        ///	<summary>
        ///	Read the terminal properties, this is
        /// <list type="bullet">
        /// <item>Manufacturer Name</item>
        /// <item>Product Name</item>
        /// <item>Product Version</item>
        /// <item>Serial Number</item>
        /// <item>PC/SC Connection type</item>
        /// </list>
        ///  </summary>
        ///
        public void ReadProperties()
        {
            // The properties are read only once. Later calls, including those after each connect,
            // return at once.
            if (m_aCardComm == null || m_fIsReadPropertiesDone)
            {
                LogHelper.WriteLine("CardPCSCTerminal::readProperties() Free'ed Card is already Disposed or Repeated call");
                return;
            }

            LogHelper.WriteLine("CardPCSCTerminal::readProperties() Start");

            PcSc.SCardComm aCardComm = m_aCardComm;
            // Get all the informations about the card reader
            try
            {
                m_sManufacturerName = aCardComm.VendorName;
                LogHelper.WriteLine("CardPCSCTerminal::readProperties()         Manufacturer.Name = " + m_sManufacturerName);

                m_sProductName = aCardComm.VendorIFDType;
                LogHelper.WriteLine("CardPCSCTerminal::readProperties()              Product.Name = " + m_sProductName);

                System.Version aVersion = aCardComm.VendorIFDVersion;

                if (aVersion == null)
                    m_sProductVersion = "";
                else
                    m_sProductVersion = aVersion.ToString();

                LogHelper.WriteLine("CardPCSCTerminal::readProperties()           Product.Version = " + m_sProductVersion);


                m_sProductSerialNumber = aCardComm.VendorIFDSerialNo;
                LogHelper.WriteLine("CardPCSCTerminal::readProperties()     Product.SerialNumber = " + m_sProductSerialNumber);

                m_sProductAdditionalInfo = "Reader address 0x" + "unknown";
                LogHelper.WriteLine(m_sProductAdditionalInfo);

                // The driver supports USB or serial readers
                PcSc.SCardChannelType eChannelType = aCardComm.ChannelType;
                string sChannelNumber = aCardComm.ChannelNumber.ToString();

                switch (eChannelType)
                {
                    case PcSc.SCardChannelType.Unknown:
                        m_sPhysicalConnection = "Connection unknown";
                        break;

                    case PcSc.SCardChannelType.Keyboard:
                        m_sPhysicalConnection = "Keyboard emulation";
                        break;

                    case PcSc.SCardChannelType.Parallel:
                        m_sPhysicalConnection = "Parallel port #" + sChannelNumber;
                        break;

                    case PcSc.SCardChannelType.PCMCIA:
                        m_sPhysicalConnection = "PCMCIA slot";
                        break;

                    case PcSc.SCardChannelType.Serial:
                        m_sPhysicalConnection = "Serial port #" + sChannelNumber;
                        break;

                    case PcSc.SCardChannelType.USB:
                        m_sPhysicalConnection = "USB #" + sChannelNumber;
                        break;

                    case PcSc.SCardChannelType.IDE:
                        m_sPhysicalConnection = "IDE #" + sChannelNumber;
                        break;

                    case PcSc.SCardChannelType.SCSI:
                        m_sPhysicalConnection = "SCSI #" + sChannelNumber;
                        break;

                    default:
                        m_sPhysicalConnection = "Connection unknown";
                        break;
                }
                LogHelper.WriteLine(m_sPhysicalConnection);

                // The done flag is set only after every property has been read, so a driver
                // exception lets the next call try again.
                m_fIsReadPropertiesDone = true;
            }
            catch (PcSc.SCardException e)
            {
                throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
            }
        }
        #endregion

        #region Card Terminal Functions

        ///
        /// <summary>
        /// Reset USB smart card terminal
        /// </summary>
        ///
        protected override void InternalResetCardTerminal()
        {
            // The driver doesn't explicitely support resetting the reader.
            // We could use the DISABLE_XP_COMPATIBILITY and do a shared exclusive mode swap.
            // Let the application handle this.
        }

        ///
        /// <summary>
        /// Returns true if a card is inserted or requires physical removal
        /// </summary>
        ///
        protected override bool InternalIsCardPresent(int nSlot, ref bool requiresRemoval)
        {
            // The driver supports polling of status changes. The returned events must
            // allow the driver to determine if a card is inserted.
            // The caller must check when the card is removed, as we cannot find out
            // if it got removed or inserted.
            // NOTE: Though the description says that all reader states are supported
            // this dependes on the driver. USB Smartreaders do generate all of them.
            PcSc.SCardTrackStates eState;
            bool fIsPresent = false;

            try
            {
                m_aCardResourceManager.GetStatusChange
                (
                    0, // Poll immediatly
                    m_sInternalName,
                    PcSc.SCardTrackStates.Unaware,
                    out eState
                );

                // No second state is used to follow status changes from one status
                // to another. Any status change is returned here.
                requiresRemoval = false; // Current driver does not block for timeout

                // The state is polled with a zero timeout from Unaware, so each call reports the
                // current state and not a change since the last call.
                fIsPresent = (eState & PcSc.SCardTrackStates.Present) != 0;

                // Get the card status from time to time if card is already activated
                if (fIsPresent && m_fInTransaction)
                {
                    LogHelper.WriteLine("CardPCSCTerminal::isCardPresent() Not in Transaction");
                    m_aCardComm.Status();
                    LogHelper.WriteLine("CardPCSCTerminal::isCardPresent() Card State check done");
                }
            }
            catch (PcSc.SCardException e)
            {
                LogHelper.WriteLine("CardPCSCTerminal::isCardPresent() SCardException: " + e.Message);

                if (e.ResponseCode == PcSc.SCardResponseCode.RemovedCard)
                {
                    LogHelper.WriteLine("CardPCSCTerminal::isCardPresent() --> CardWithdrawn");
                    throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn, e);
                }
                // Service-down codes are logged separately but still raise DriverException.
                if ((e.ResponseCode == PcSc.SCardResponseCode.ServiceStopped) ||
                    (e.ResponseCode == PcSc.SCardResponseCode.UnknownInterface) ||
                    (e.ResponseCode == PcSc.SCardResponseCode.NoService))
                {
                    LogHelper.WriteLine("CardPCSCTerminal::isCardPresent() --> PC/SC service has stopped");
                }
                throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
            }
            return fIsPresent;
        }

        ///
        /// <summary>
        /// Activate the card in the first slot, it uses given protocols in the appropriate sequence. Outgoing parameter contains the ATR.
        /// </summary>
        ///
        protected override CardActivationResult InternalConnectCard(int nSlot, out byte[] vbATR)
        {
            CardActivationResult eResult = CardActivationResult.UnsupportedCard;
            vbATR = null; // Initialize the outgoing parameter

            // Connect via T.1
            if ((m_nCardType & CardTypes.T1) != 0)
            {
                eResult = ConnectUsingProtocol(PcSc.SCardProtocolIdentifiers.T1);
            }

            // Connect via T.0
            if ((eResult != CardActivationResult.Success) && ((m_nCardType & CardTypes.T0) != 0))
            {
                eResult = ConnectUsingProtocol(PcSc.SCardProtocolIdentifiers.T0);
            }

            // Connect via RAW for contactless cards
            if ((eResult != CardActivationResult.Success) && ((m_nCardType & CardTypes.MemoryCards) != 0))
            {
                eResult = ConnectUsingProtocol(PcSc.SCardProtocolIdentifiers.Raw);
            }

            if (eResult == CardActivationResult.Success)
            {
                vbATR = m_aCardComm.ATR;
                // Reading properties needs a connected card handle, so it is done only after a
                // successful connect.
                ReadProperties();
            }
            return eResult;
        }

        ///
        /// <summary>
        /// Reactivate the card in the first slot using the previous protocol. Outgoing parameter contains the ATR.
        /// </summary>
        ///
        protected override CardActivationResult InternalReconnectCard(int nSlot, out byte[] vbATR)
        {
            CardActivationResult eResult;
            vbATR = null; // Initialize the outgoing parameter

            try
            {
                // Any protocol is accepted and the card is reset, so the returned ATR reflects the
                // reset.
                if (m_aCardComm.Reconnect(AccessMode, PcSc.SCardProtocolIdentifiers.Any, PcSc.SCardDisposition.ResetCard))
                {
                    eResult = CardActivationResult.Success;
                    vbATR = m_aCardComm.ATR;
                }
                else
                {
                    eResult = CardActivationResult.NoCard;
                }
            }
            catch (PcSc.SCardException e)
            {
                switch (e.ResponseCode)
                {
                    case PcSc.SCardResponseCode.SharingViolation:
                    case PcSc.SCardResponseCode.ReaderUnavailable:
                        eResult = CardActivationResult.InUse;
                        break;

                    case PcSc.SCardResponseCode.ProtoMismatch:
                    case PcSc.SCardResponseCode.UnsupportedCard:
                        eResult = CardActivationResult.UnsupportedCard;
                        break;

                    case PcSc.SCardResponseCode.UnresponsiveCard:
                        eResult = CardActivationResult.UnresponsiveCard;
                        break;

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            return eResult;
        }

        ///
        /// <summary>
        /// Begin a transaction for the first slot and return the transaction result
        /// </summary>
        ///
        protected override CardTransactionResult InternalBeginCardTransaction()
        {
            CardTransactionResult eResult = CardTransactionResult.Success;

            try
            {
                m_aCardComm.BeginTransaction();
            }
            catch (PcSc.SCardException e)
            {
                PcSc.SCardResponseCode eCode = e.ResponseCode;
                switch (eCode)
                {
                    case PcSc.SCardResponseCode.NoSmartCard:
                    case PcSc.SCardResponseCode.ReaderUnavailable:
                    case PcSc.SCardResponseCode.RemovedCard:
                        throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn, "Card withdrawn");

                    // A reset card returns ResetCard without setting the in-transaction flag, so
                    // the caller has to reconnect.
                    case PcSc.SCardResponseCode.ResetCard:
                        eResult = CardTransactionResult.ResetCard;
                        break;

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            if (eResult == CardTransactionResult.Success)
                m_fInTransaction = true;

            return eResult;
        }

        ///
        /// <summary>
        /// End the transaction for the first slot and return the transaction result
        /// </summary>
        ///
        protected override CardTransactionResult InternalEndCardTransaction()
        {
            LogHelper.WriteLine("CARD/READER issue in calling SCardEndTransaction::");
            CardTransactionResult eResult = CardTransactionResult.Success;
            // The flag is cleared before the call, so a thrown driver exception still leaves the
            // terminal marked as outside a transaction.
            m_fInTransaction = false;

            try
            {
                m_aCardComm.EndTransaction(PcSc.SCardDisposition.LeaveCard);
            }
            catch (PcSc.SCardException e)
            {
                PcSc.SCardResponseCode eCode = e.ResponseCode;

                switch (eCode)
                {
                    // Removal or reset when the transaction ends is reported as success, because
                    // nothing is left to release.
                    case (PcSc.SCardResponseCode.NoSmartCard):                     // Card removed between transactions=transaction intact
                    case (PcSc.SCardResponseCode.ResetCard):
                    case (PcSc.SCardResponseCode.RemovedCard):
                        eResult = CardTransactionResult.Success;
                        break;

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            LogHelper.WriteLine("CARD/READER issue in calling SCardEndTransaction::DONE");
            return eResult;
        }

        ///
        /// <summary>
        /// Send the <see cref="CardCommandAPDU" /> to the card in <c>nSlot</c>. No support for chained APDU.
        /// </summary>
        ///
        protected override CardResponseAPDU InternalSendCommand(int nSlot, CardCommandAPDU aCommandAPDU)
        {
            LogHelper.WriteLine("InternalSendCommand::SendCommand::Start");
            // 0xFFFF is returned if a non-SCard exception occurs. That exception is logged and
            // swallowed, not rethrown.
            CardResponseAPDU aResponseAPDU = new CardResponseAPDU(0xFFFF);

            try
            {
                aResponseAPDU = m_aCardComm.SendCommand(aCommandAPDU);
            }
            catch (PcSc.SCardException e)
            {
                switch (e.ResponseCode)
                {
                    case PcSc.SCardResponseCode.NoSmartCard:
                    case PcSc.SCardResponseCode.CommunicationLost:
                    case PcSc.SCardResponseCode.RemovedCard:
                        throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn, "Card withdrawn from card slot");

                    case PcSc.SCardResponseCode.ReaderUnavailable:
                    case PcSc.SCardResponseCode.NoService:
                    case PcSc.SCardResponseCode.ServiceStopped:
                    case PcSc.SCardResponseCode.ReaderNotFunctioning:
                    case PcSc.SCardResponseCode.ReaderCommunicationAborted:	// generic READER communicaiton issue, settle
                    case PcSc.SCardResponseCode.UnknownInterface:
                    case PcSc.SCardResponseCode.ReaderCallFailed:
                        throw new CardTerminalException(CardTerminalExceptionCode.TerminalUnavailable, "Smart card terminal is unavailable");

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLine("InternalSendCommand::SendCommand::Exception" + e.ToString());
            }
            finally
            {
                LogHelper.WriteLine("InternalSendCommand::SendCommand::Done");
            }
            return aResponseAPDU;
        }

        ///
        /// <summary>
        /// Connect to the card using the given protocol. Returns the activation result whenever
        /// the card couldn't be activated; throws an exception on driver errors or unhandled situations.
        /// </summary>
        ///
        private CardActivationResult ConnectUsingProtocol(PcSc.SCardProtocolIdentifiers eProtocol)
        {
            string sMsg = System.Reflection.MethodBase.GetCurrentMethod().Name + "::";
            LogHelper.WriteLine(sMsg);

            CardActivationResult eResult = CardActivationResult.UnsupportedCard;

            try
            {
                // A false return from Connect means no card is present; other failures arrive as
                // SCardException and are mapped below.
                eResult = (m_aCardComm.Connect(m_sInternalName, AccessMode, eProtocol)) ? CardActivationResult.Success : CardActivationResult.NoCard;
            }
            catch (PcSc.SCardException e)
            {
                switch (e.ResponseCode)
                {
                    case PcSc.SCardResponseCode.SharingViolation:
                    case PcSc.SCardResponseCode.ReaderUnavailable:
                        eResult = CardActivationResult.InUse;
                        LogHelper.WriteLine("\t\t==> ERROR::PCSC SCardConnect() SHARE_EXCLUSIVE SCARD_PROTOCOL_T0");
                        break;

                    case PcSc.SCardResponseCode.ProtoMismatch:
                    case PcSc.SCardResponseCode.UnsupportedCard:
                        eResult = CardActivationResult.UnsupportedCard;
                        LogHelper.WriteLine("\t==> ERROR::PCSC ERROR_UNSUPPORTED_CARD::SCARD_PROTOCOL_T0");
                        break;

                    case PcSc.SCardResponseCode.UnresponsiveCard:
                        eResult = CardActivationResult.UnresponsiveCard;
                        LogHelper.WriteLine("\t==> WARNING::PCSC ERROR_UNRESPONSIVE_CARD::SCARD_PROTOCOL_T0");
                        break;

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            LogHelper.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name + "::" + "SCardConnect() Done");

            return eResult;
        }

        ///
        /// <summary>
        /// Disconnect the card in the first slot
        /// </summary>
        ///
        protected override void InternalDisconnectCard(int nSlot)
        {
            LogHelper.WriteLine("InternalDisconnectCard::SCardDisconnect::start");
            try
            {
                // LeaveCard keeps the card powered and unreset for the next connection.
                m_aCardComm.Disconnect(PcSc.SCardDisposition.LeaveCard);
            }
            catch (PcSc.SCardException e)
            {
                switch (e.ResponseCode)
                {
                    case (PcSc.SCardResponseCode.NoSmartCard):
                    case (PcSc.SCardResponseCode.RemovedCard):
                        throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn, e);

                    case PcSc.SCardResponseCode.NoService:
                        throw new CardTerminalException(CardTerminalExceptionCode.TerminalUnavailable, e);

                    default:
                        throw new CardTerminalException(CardTerminalExceptionCode.DriverException, e);
                }
            }
            LogHelper.WriteLine("InternalDisconnectCard::SCardDisconnect::done");
        }

        ///
        /// <summary>
        /// CardDeliver not supported
        /// </summary>
        ///
        protected override void InternalDeliverCard(int nSlot, bool fCapture)
        {
            // For motorized card terminal only. Not supported by the driver
        }

        #endregion

        #region Implementation of ICardTerminalClass2
        ///
        /// <summary>
        /// Check if this is a CLASS2 compatible smart card reader
        /// </summary>
        ///
        public bool IsClass2 { get { return m_aCardComm == null ? false : m_aCardComm.CanVerifyPinSecure; } }

        ///
        /// <summary>
        /// Perform a secure PIN xChange VERIFY operation
        /// </summary>
        ///
        public CardResponseAPDU SendVerifyCommand(int nSlot, System.Windows.Forms.IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
        {
            return m_aCardComm.VerifyPinSecure(aOwner, aCardForm, aPinControl, sHeading, sPrompt);
        }

        ///
        /// <summary>
        /// Perform a secure PIN xChange MODIFY operation
        /// </summary>
        ///
        public CardResponseAPDU SendModifyCommand(int nSlot, System.Windows.Forms.IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
        {
            return m_aCardComm.ModifyPinSecure(aOwner, aCardForm, aPinControl, sHeading, sPrompt);
        }
        #endregion
        ///
        /// <summary>
        /// This function can be used to check if the system is running
        /// under Windows XP. In this case CARD_SHARE_SHARED is an option.
        /// </summary>
        ///
        private static bool IsWinXpOrLater()
        {
            bool fIsWinXpOrLater = true;
            Microsoft.Win32.RegistryKey aRegistryKey = null;

            try
            {

                aRegistryKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Windows");

                if (aRegistryKey != null)
                {
                    // The result is true only when CSDVersion is exactly "Service Pack 1". A
                    // missing key leaves the default of true, and any exception is swallowed and
                    // also returns true.
                    fIsWinXpOrLater = ((string)aRegistryKey.GetValue("CSDVersion") == "Service Pack 1");
                }
            }
            catch
            {
            }
            finally
            {
                if (aRegistryKey != null)
                {
                    aRegistryKey.Close();
                }
            }
            return fIsWinXpOrLater;
        }
    }
}
