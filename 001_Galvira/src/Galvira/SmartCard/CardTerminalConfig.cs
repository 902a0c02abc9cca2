using System;
using System.Text;
using System.IO;
using System.Reflection;

namespace Galvira.SmartCard
{
	/// <summary>
	/// This class represents the configuration of a smart card terminal.
	/// </summary>
	public class CardTerminalConfig
	{
		/// <summary>
		/// The name as specified by the user; must be unique.
		/// </summary>
		private string	m_sAssignedName;
		/// <summary>
		/// The name of the DLL that implements the smart card terminal.
		/// </summary>
		private string	m_sAssemblyName;
		/// <summary>
		/// The fully qualified name of the class that implements ICardTerminal.
		/// </summary>
		private string	m_sClassName;
		/// <summary>
		/// If TRUE the card terminal is enabled.
		/// </summary>
		private bool	m_fEnabled = true;
		/// <summary>
		/// If TRUE the the driver-integrated secure PIN entry
		/// of a PC/SC or CT-API Pinpad driver shall be used.
		/// </summary>
		private bool	m_fUseSecurePin = true;
		/// <summary>
		/// The custom XML configuration of the card terminal terminal driver.
		/// Its structure is driver-specific and can be empty.
		/// </summary>
		private string	m_sConfig;
		/// <summary>
		/// If not null, contains detailled error information after
		/// an error has occurred when calling Create.
		/// </summary>
		private string	m_sErrorInfo;


		/// <summary>
		/// The Name as specified by the user.
		/// </summary>
		public string AssignedName
		{
			get
			{
				return m_sAssignedName;
			}
		}

		/// <summary>
		/// The name of the DLL that contains the card terminal driver.
		/// If this property is not set, ClassName must specify a class
		/// in the assembly of SmartCard.dll.
		/// </summary>
		public string AssemblyName
		{
			get
			{
				return m_sAssemblyName;
			}
			set
			{
				// Null means the class is loaded from the assembly containing this library, while
				// an empty string is rejected.
				if ((value != null) && (value.Length == 0))
				{
					throw new ArgumentOutOfRangeException();
				}
				m_sAssemblyName = value;
			}
		}

		/// <summary>
		/// The full name of the card terminal driver class whose constructor
		/// creates a new instance of ICardTerminal.
		/// The class will be loaded either from the assembly of SmartCard.dll
		/// or from the specified assembly (if set).
		/// </summary>
		public string ClassName
		{
			get
			{
				return m_sClassName;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException();
				}
				if (value.Length == 0)
				{
					throw new ArgumentOutOfRangeException();
				}
				m_sClassName = value;
			}
		}

		/// <summary>
		/// The type of the card terminal.
		/// </summary>
		public CardTerminalType Type
		{
			get
			{
				// The match is an exact, case-sensitive comparison against the built-in names, so
				// any other driver class reports UNKNOWN.
				switch (m_sClassName)
				{
                case CTAPICARDTERMINALCLASSNAME:
						return CardTerminalType.CTAPI;
                case PCSCCARDTERMINALCLASSNAME:
						return CardTerminalType.PCSC;
                case MCARDCARDTERMINALCLASSNAME:
						return CardTerminalType.MCARD;
					default:
						return CardTerminalType.UNKNOWN;
				}
			}
		}

		/// <summary>
		/// Determines whether the card terminal is enabled (visible for all clients).
		/// </summary>
		public bool Enabled
		{
			get
			{
				return m_fEnabled;
			}
			set
			{
				m_fEnabled = value;
			}
		}

		/// <summary>
		/// Determines whether the driver-integrated secure PIN entry of a
		/// PC/SC or CT-API Pinpad driver shall be used.
		/// </summary>
		public bool UseSecurePin
		{
			get
			{
				return m_fUseSecurePin;
			}
			set
			{
				m_fUseSecurePin = value;
			}
		}

		/// <summary>
		/// The custom configuration of the card terminal terminal driver.
		/// Its XML structure is driver-specific and can be empty.
		/// </summary>
		public string Config
		{
			get
			{
				return m_sConfig;
			}
			set
			{
				// Null means the driver gets no custom configuration, while an empty string is
				// rejected.
				if ((value != null) && (value.Length == 0))
				{
					throw new ArgumentOutOfRangeException();
				}
				m_sConfig = value;
			}
		}

		/// <summary>
		/// Returns detailled error information if the last call of Create failed.
		/// </summary>
		public string ErrorInfo
		{
			get
			{
				return m_sErrorInfo;
			}
			set
			{
				if ((value != null) && (value.Length == 0))
				{
					throw new ArgumentOutOfRangeException();
				}
				m_sErrorInfo = value;
			}
		}


		/// <summary>
		/// Builtin type name of the CT-API card terminal driver.
		/// </summary>
        public const string CTAPICARDTERMINALCLASSNAME =
			"Galvira.SmartCard.CardCtApiTerminal";

		/// <summary>
		/// Builtin type name of the PC/SC card terminal driver.
		/// </summary>
        public const string PCSCCARDTERMINALCLASSNAME =
			"Galvira.SmartCard.CardPcScTerminal";

		/// <summary>
		/// Builtin type name of the MCard card terminal driver.
		/// </summary>
        public const string MCARDCARDTERMINALCLASSNAME =
			"Galvira.SmartCard.MCard.MCardCardTerminal";


		/// <summary>
		/// Constructor.
		/// </summary>
		public CardTerminalConfig(string sAssignedName)
		{
			if (sAssignedName == null)
			{
				throw new ArgumentNullException();
			}
			if (sAssignedName.Length == 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			m_sAssignedName = sAssignedName;
		}


		/// <summary>
		/// Creates an instance of the type specified in the configuration
		/// and calls ICardTerminal.Init on it.
		/// </summary>
		/// <returns>
		/// If the card terminal is disabled or the creation of the smart card
		/// terminal instance failed, null is returned.
		/// </returns>
		public ICardTerminal Create()
		{
			// A disabled terminal returns null without touching ErrorInfo, so any earlier error
			// text remains.
			if (!m_fEnabled)
			{
				return null;
			}

			ICardTerminal aCardTerminal;
			try
			{
				Assembly aAssembly;
				if (m_sAssemblyName == null)
				{
					aAssembly = Assembly.GetExecutingAssembly();
				}
				else
				{
					// LoadFrom treats the name as a file path, and a missing file raises
					// FileNotFoundException, handled below.
					aAssembly = Assembly.LoadFrom(m_sAssemblyName);
				}

				// CreateInstance returns null when no public type has this name. If the type does
				// not implement ICardTerminal, the cast throws InvalidCastException, which is
				// handled by the SystemException catch.
				aCardTerminal = (ICardTerminal)aAssembly.CreateInstance(m_sClassName);

				if (aCardTerminal == null)
				{
					m_sErrorInfo = String.Format(CardResources.GetString("Err_AssemblyWithClassNameAndSlotNameWasNotFound"),
																		  m_sClassName,
																		  m_sAssignedName,
																		  aAssembly.FullName);
					return null;
				}

			}
			catch (FileNotFoundException)
			{
				m_sErrorInfo = String.Format(CardResources.GetString("Err_AssemblyWithSlotNameWasNotFound"),
																	 m_sAssemblyName,
																	 m_sAssignedName);
				return null;
			}
			catch (SystemException)
			{
				m_sErrorInfo = String.Format(CardResources.GetString("Err_CouldNotCreateInstanceOfTypeForSlotName"),
																	 m_sClassName,
																	 m_sAssignedName);
				return null;
			}

			// initializing the card terminal may throw itself out of memory exceptions
			// and even access violations may occur
			try
			{
				// Init runs only after the instance has been created, so failures here are
				// reported separately with the driver's own exception message.
				aCardTerminal.Init(this);
			}
			catch (Exception ex)
			{
				m_sErrorInfo = String.Format(CardResources.GetString("Err_CouldNotInitializeCardTerminalForSlotName"),
																	 m_sAssignedName,
																	 ex.Message);
				return null;
			}

			// Error information is cleared only when both creation and Init succeed.
			m_sErrorInfo = null;
			return aCardTerminal;
		}


		/// <summary>
		/// Compares the assigned name with an object.
		/// </summary>
		/// <param name="rhs">CardTerminalConfig to compare assigned names with.</param>
		/// <returns>Returns true if names are the same, otherwise false.</returns>
		public override bool Equals(object rhs)
		{
			CardTerminalConfig rhsSlot = rhs as CardTerminalConfig;
			// Two configurations are equal exactly when their assigned names match, compared
			// case-sensitively; all other settings are ignored.
			return (rhsSlot != null) && (m_sAssignedName == rhsSlot.m_sAssignedName);
		}

		/// <summary>
		/// Computes and returns the hashcode for the assigned name of this card terminal configuration.
		/// </summary>
		/// <returns>The hashcode for the assigned name of this card terminal configuration.</returns>
		public override int GetHashCode() 
		{
			// The assigned name is never null here, since the constructor rejects null; the hash
			// code stays consistent with Equals.
			return m_sAssignedName.GetHashCode();
		}
	}
}
