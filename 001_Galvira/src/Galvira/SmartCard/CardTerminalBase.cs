using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Base class of smart card terminal implementations.
	/// </summary>
	public abstract class CardTerminalBase : IDisposable, ICardTerminal
	{
		#region Disposable Members

		/// <summary>
		/// Disposal flag.
		/// </summary>
		protected bool m_fDisposed = false;

		#endregion



		/// <summary>
		/// Flag that indicates whether Init has already been successfully called.
		/// </summary>
		protected	bool	m_fIsInitialised = false;

		/// <summary>
		/// The user-defined smart card terminal configuration.
		/// </summary>
		protected CardTerminalConfig m_aConfig;

		/// <summary>
		/// The internal name of this card terminal.
		/// </summary>
		protected	string	m_sInternalName;

		/// <summary>
		/// The name of the manufacturer of the card terminal.
		/// </summary>
		protected	string	m_sManufacturerName;

		/// <summary>
		/// The name of the product of the card terminal.
		/// </summary>
		protected	string	m_sProductName;

		/// <summary>
		/// The name and version of the product of the card terminal.
		/// </summary>
		protected	string	m_sProductVersion;

		/// <summary>
		/// Various additional informations about the card terminal product.
		/// </summary>
		protected	string	m_sProductAdditionalInfo;

		/// <summary>
		/// Describes the physical connection of the card terminal.
		/// </summary>
		protected	string	m_sPhysicalConnection;

		/// <summary>
		/// The serial number of the card terminal.
		/// </summary>
		protected	string	m_sProductSerialNumber;

		/// <summary>
		/// Specifies the functional units of the card terminal.
		/// </summary>
		protected	CardTerminalFunctionalUnits	m_nFunctionalUnits;

		/// <summary>
		/// The current card type to be connected.
		/// </summary>
		protected	CardTypes			m_nCardType;

		/// <summary>
		/// The number of available slots.
		/// </summary>
		protected	int		m_nSlots = 1;

		/// <summary>
		/// The number of available user slots.
		/// </summary>
		protected	int		m_nUserSlots = 1;



		/// <summary>
		/// Constructor
		/// protected CardTerminalBase
		/// </summary>
		protected CardTerminalBase()
		{
			// nothing more to do here
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~CardTerminalBase()
		{
			// The finalizer passes false because it runs on the finalizer thread, where other
			// managed objects may already be finalized.
			Dispose(false);
		}

		#region Disposable Members

		/// <summary>
		/// Disposes this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Finalization is suppressed only after Dispose(true) returns, so the finalizer does
			// not run Dispose again.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes this object, releasing all used object references.
		/// </summary>
		protected virtual void Dispose(bool fDisposing)
		{
			// The flag makes repeated calls do nothing. Because fDisposing is ignored, the same
			// fields are cleared from both Dispose and the finalizer.
			if (!m_fDisposed)
			{
				m_fDisposed							= true;
				m_sInternalName				= null;
				m_sManufacturerName		= null;
				m_sProductName				= null;
				m_sProductVersion			= null;
				m_sProductSerialNumber		= null;
				m_sProductAdditionalInfo	= null;
				m_sPhysicalConnection		= null;
				m_aConfig					= null;
				m_nSlots					= 0;
				m_nFunctionalUnits			= CardTerminalFunctionalUnits.None;
				m_fIsInitialised			= false;
			}
		}
		#endregion



		/// <summary>
		/// The card terminal Configuration.
		/// (interface ICardTerminal)
		/// </summary>
		public CardTerminalConfig Config
		{
			get
			{
				return m_aConfig;
			}
		}

		/// <summary>
		/// The internal name.
		/// (interface ICardTerminal)
		/// </summary>
		public string InternalName
		{
			get
			{
				return m_sInternalName;
			}
		}

		/// <summary>
		/// The name of the manufactorer.
		/// (interface ICardTerminal)
		/// </summary>
		public string ManufacturerName
		{
			get
			{
				return m_sManufacturerName;
			}
		}

		/// <summary>
		/// The name of the product.
		/// (interface ICardTerminal)
		/// </summary>
		public string ProductName
		{
			get
			{
				return m_sProductName;
			}
		}

		/// <summary>
		/// The product version.
		/// (interface ICardTerminal)
		/// </summary>
		public string ProductVersion
		{
			get
			{
				return m_sProductVersion;
			}
		}

		/// <summary>
		/// Additional informations.
		/// (interface ICardTerminal)
		/// </summary>
		public string ProductAdditionalInfo
		{
			get
			{
				return m_sProductAdditionalInfo;
			}
		}

		/// <summary>
		/// The serial number.
		/// (interface ICardTerminal)
		/// </summary>
		public string ProductSerialNumber
		{
			get
			{
				return m_sProductSerialNumber;
			}
		}

		/// <summary>
		/// The description of the physical connection.
		/// (interface ICardTerminal)
		/// </summary>
		public string PhysicalConnection
		{
			get
			{
				return m_sPhysicalConnection;
			}
		}

		/// <summary>
		/// The supported functional units.
		/// (interface ICardTerminal)
		/// </summary>
		public CardTerminalFunctionalUnits FunctionalUnits
		{
			get
			{
				return m_nFunctionalUnits;
			}
		}

		/// <summary>
		/// The number of slots.
		/// </summary>
		public int Slots
		{
			get
			{
				return m_nSlots;
			}
		}

		/// <summary>
		/// The number of user slots.
		/// </summary>
		public int UserSlots
		{
			get
			{
				return m_nUserSlots;
			}
		}



		/// <summary>
		/// Initializes the card terminal with the given configuration.
		/// Called by CardTerminalConfig.Create.
		/// (interface ICardTerminal)
		/// </summary>
		public void Init(CardTerminalConfig aConfig)
		{
			// Checks run in this order: disposed first, then already initialised, then a null
			// config; Init succeeds at most once per instance.
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (aConfig == null)
			{
				throw new ArgumentNullException();
			}
			// The config is stored before InternalInit so that Config is available to the driver
			// during initialisation.
			m_aConfig = aConfig;

			InternalInit(m_aConfig.Config);

			// The flag is set only after InternalInit returns; if InternalInit throws, the
			// terminal stays uninitialised and every guarded call keeps throwing
			// InvalidOperationException.
			m_fIsInitialised = true;
		}

		/// <summary>
		/// Resets the card terminal.
		/// (interface ICardTerminal)
		/// </summary>
		public void ResetCardTerminal()
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}

			// All driver calls after Init go through lock(this), so only one of them runs at a
			// time on a given terminal. The disposed and initialised checks happen before the lock
			// is taken.
			lock (this)
			{
				InternalResetCardTerminal();
			}
		}

		/// <summary>
		/// Checks if a smart card is present in the specified slot.
		/// (interface ICardTerminal)
		/// </summary>
		public bool IsCardPresent(int nSlot, ref bool requiresRemoval)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			// Valid slots are 0 to Slots - 1. Slots defaults to 1, so only slot 0 is valid unless
			// a driver changes it.
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}

			lock (this)
			{
				return InternalIsCardPresent(nSlot, ref requiresRemoval);
			}
		}

		/// <summary>
		/// Connects a card in the specified slot and provides its ATR.
		/// (interface ICardTerminal)
		/// </summary>
		public CardActivationResult ConnectCard(int           nSlot,
												CardTypes     nCardType,
												out byte[]    vbATR)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}

			// The card type reaches the driver only through m_nCardType, because
			// InternalConnectCard takes no type parameter; it is set under the same lock.
			lock (this)
			{
				m_nCardType = nCardType;
				return InternalConnectCard(nSlot, out vbATR);
			}
		}

		/// <summary>
		/// Re-connects a card in the specified slot.
		/// (interface ICardTerminal)
		/// </summary>
		public CardActivationResult ReconnectCard(int        nSlot,
												   out byte[] vbATR)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}

			lock (this)
			{
				return InternalReconnectCard(nSlot, out vbATR);
			}
		}

		/// <summary>
		/// Sends an APDU to a smart card and receives its response APDU.
		/// (interface ICardTerminal)
		/// </summary>
		public CardResponseAPDU SendCommand(int nSlot, CardCommandAPDU aCommand)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (aCommand == null)
			{
				throw new ArgumentNullException();
			}
			CardResponseAPDU aResponse;
			lock (this)
			{
				aResponse = InternalSendCommand(nSlot, aCommand);
			}
			return aResponse;
		}

		/// <summary>
		/// Begins a card transaction.
		/// (interface ICardTerminal)
		/// </summary>
		public CardTransactionResult BeginTransaction(int nSlot)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}
			CardTransactionResult nResult;
			lock (this)
			{
				// The slot is validated but not passed on, because the driver's transaction
				// methods take no slot argument.
				nResult = InternalBeginCardTransaction();
			}
			return nResult;
		}

		/// <summary>
		/// Ends a card transaction.
		/// (interface ICardTerminal)
		/// </summary>
		public CardTransactionResult EndTransaction(int nSlot)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}
			CardTransactionResult nResult;
			lock (this)
			{
				nResult = InternalEndCardTransaction();
			}
			return nResult;
		}

		/// <summary>
		/// Disconnects the card.
		/// (interface ICardTerminal)
		/// </summary>
		public void DisconnectCard(int nSlot)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}
			lock (this)
			{
				InternalDisconnectCard(nSlot);
			}
		}

		/// <summary>
		/// Delivers the card to the front of the terminal,
		/// optionally moving it to the capture area.
		/// (interface ICardTerminal)
		/// </summary>
		public void DeliverCard(int nSlot, bool fCapture)
		{
			if (m_fDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (!m_fIsInitialised)
			{
				throw new InvalidOperationException();
			}
			if (nSlot < 0 || nSlot >= m_nSlots)
			{
				throw new ArgumentOutOfRangeException();
			}
			lock (this)
			{
				InternalDeliverCard(nSlot, fCapture);
			}
		}



		#region Methods that must be implemented by successor class

		/// <summary>
		/// Inits the card terminal.
		/// </summary>
		protected abstract void InternalInit(string sXmlConfig);

		/// <summary>
		/// Performs the actual resetting of the card terminal.
		/// </summary>
		protected abstract void InternalResetCardTerminal();

		/// <summary>
		/// Performs the actual check for smart card.
		/// </summary>
		protected abstract bool InternalIsCardPresent(int  nSlot,
													  ref bool requiresRemoval);

		/// <summary>
		/// Performs the actual connection to a smart card.
		/// </summary>
		protected abstract CardActivationResult InternalConnectCard(int        nSlot,
																	 out byte[] vbATR);

		/// <summary>
		/// Performs the actual re-activation of a smart card.
		/// </summary>
		protected abstract CardActivationResult InternalReconnectCard(int nSlot,
																	   out byte[] vbATR);

		/// <summary>
		/// Performs the actual sending of the APDU to the smart card.
		/// </summary>
		protected abstract CardResponseAPDU InternalSendCommand(int nSlot,
																CardCommandAPDU aCommand);

		/// <summary>
		/// Performs the actual beginning of a card transaction.
		/// </summary>
		protected abstract CardTransactionResult InternalBeginCardTransaction();

		/// <summary>
		/// Performs the actual ending of a card transaction.
		/// </summary>
		protected abstract CardTransactionResult InternalEndCardTransaction();

		/// <summary>
		/// Performs the actual disconnection of a smart card.
		/// </summary>
		protected abstract void InternalDisconnectCard(int nSlot);

		/// <summary>
		/// Performs the actual delivery of a smart card.
		/// </summary>
		protected abstract void InternalDeliverCard(int  nSlot, bool fCapture);

		#endregion
	}
}
