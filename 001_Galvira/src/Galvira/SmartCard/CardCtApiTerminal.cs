using System;
using System.Text;
using Galvira.SmartCard.CtApi;

using System.Windows.Forms;

namespace Galvira.SmartCard
{
/** <summary>
 *	Specifies a smart card terminal according to the CT-API specification.
 *	<para>CT-API is an interface for connecting to smart card readers. It defines a C function interface that serves as an abstraction layer for drivers. CT-API drivers are available for many card readers.
 *	</para>
 * </summary>
 */
public class CardCtApiTerminal
    : CardTerminalBase,
    ICardTerminalClass2
{
    #region Private/Internal C-API

    private CtApiWrapper m_aCtApiWrapper;

    /** <summary>
     *	Represents a C-API wrapper class to DLLs implementing the CT-API specification.
     * </summary>
     */
    public CtApiWrapper CtApi
    {
        get { return m_aCtApiWrapper; }
    }

    #endregion

    #region Con-/Destructors

    /** <summary>
     *	Initializes a new instance of <see cref="CardCtApiTerminal" />. Do not forget to call <see cref="CardCtApiTerminal.Init" />.
     *	<para>This is the no-frills version of <see cref="CardCtApiTerminal.CardCtApiTerminal(string, int)" />: It supplies default values for everything, but this requires a call to <see cref="CardCtApiTerminal.Init" />.</para>
     * </summary>
     */
    public CardCtApiTerminal()
    {
    }

    /** <summary>
	 *	Initializes a new instance of <see cref="CardCtApiTerminal" /> to represent a certain smart card reader.
	 * </summary>
	 * <param name="sCtApiDll">The relative or absolute filename (including file extension) of the driver DLL file.</param>
	 * <param name="nCtApiPort">The port constant for the desired port being used.</param>
	 */
    public CardCtApiTerminal(string sCtApiDll, int nCtApiPort)
    {
		CardCtApiConfig aConfig = new CardCtApiConfig(sCtApiDll, nCtApiPort);
		Init(aConfig);
		this.m_fIsInitialised = true;
    }

    /** <summary>
	 *	Initializes a new instance of <see cref="CardCtApiTerminal" /> to represent a certain smart card reader.
	 * </summary>
	 * <param name="sCtApiDll">The relative or absolute filename (including file extension) of the driver DLL file.</param>
	 * <param name="nCtApiPort">The port constant for the desired port being used.</param>
	 * <param name="sCtInitProcName">The name of the CT_init function.</param>
	 * <param name="sCtDataProcName">The name of the CT_data function.</param>
	 * <param name="sCtCloseProcName">The name of the CT_close function.</param>
	 */
    public CardCtApiTerminal(string sCtApiDll, int nCtApiPort, string sCtInitProcName, string sCtDataProcName, string sCtCloseProcName)
    {
		CardCtApiConfig aConfig = new CardCtApiConfig(sCtApiDll, nCtApiPort);
		aConfig.CtInitProcName = sCtInitProcName;
		aConfig.CtDataProcName = sCtDataProcName;
		aConfig.CtCloseProcName = sCtCloseProcName;
		Init(aConfig);
		this.m_fIsInitialised = true;
    }


	private void Init(CardCtApiConfig aConfig)
	{
        m_aCtApiWrapper = new CtApiWrapper(aConfig.CtApiDll, aConfig.CtInitProcName, aConfig.CtDataProcName, aConfig.CtCloseProcName);

		// The internal name is built before CtInit, so it only uses the DLL's version resource and
		// the configured port.
		this.m_sInternalName = string.Format(ResourceStrings.zo(24878),
			m_aCtApiWrapper.DllVersionInfo.CompanyName,
			m_aCtApiWrapper.DllVersionInfo.ProductName,
			aConfig.CtApiPort,
			System.IO.Path.GetFileName(aConfig.CtApiDll),
			m_aCtApiWrapper.DllVersionInfo.FileVersion);


		try
		{
			m_aCtApiWrapper.CtInit(aConfig.CtApiCTN, aConfig.CtApiPort);
		}
		catch (CtApiException ex)
		{
			// The wrapper is released before the exception is thrown so the loaded driver library
			// is not left open when construction or Init fails.
			if (m_aCtApiWrapper != null) { m_aCtApiWrapper.Dispose();  m_aCtApiWrapper = null; }
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}


		byte[] vbResp;
		int nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsResetCt(CtApiFunctionalUnit.CardTerminal, 0x00, out vbResp);
		}
		catch (CtApiException ex)
		{
			if (m_aCtApiWrapper != null) { m_aCtApiWrapper.Dispose();  m_aCtApiWrapper = null; }
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		// On a non-OK status the wrapper is released too, as no object is handed out to dispose it.
		if (nSW != 0x9000)
		{
			if (m_aCtApiWrapper != null) { m_aCtApiWrapper.Dispose();  m_aCtApiWrapper = null; }
			throw new CardTerminalException(
				CardTerminalExceptionCode.DriverError,
				string.Format(ResourceStrings.zo(24900), nSW)
				);
		}


		// Both queries need the terminal already initialised and reset, and they set m_nSlots,
		// which the slot range checks and InternalIsCardPresent rely on.
		ReadManufacturerInfo();
		ReadFunctionalUnits();
		m_sPhysicalConnection = aConfig.CtApiPort.ToString();
	}
    #endregion

    #region CardTerminalBase Members

    protected override CardTransactionResult InternalBeginCardTransaction()
    {
        // Transactions are not supported through CT-API, so both begin and end report
        // NotImplemented instead of throwing.
        return CardTransactionResult.NotImplemented;
    }

    protected override CardTransactionResult InternalEndCardTransaction()
    {
        return CardTransactionResult.NotImplemented;
    }

    /// <summary>
    /// Unlike the parameterised constructors, this path does not set m_fIsInitialised itself.
    /// </summary>
    protected override void InternalInit(string sXmlConfig)
    {
		CardCtApiConfig aConfig = new CardCtApiConfig();
		aConfig.Load(sXmlConfig);

		Init(aConfig);
    }

    /// <summary>
    /// The wrapper is released only on explicit disposal, but the reference is cleared on both
    /// paths. The base class runs even if disposing the wrapper throws.
    /// </summary>
    protected override void Dispose(bool fDisposing)
    {
		if (!m_fDisposed) {
			try {
				if (fDisposing && m_aCtApiWrapper != null) {
					m_aCtApiWrapper.Dispose();
				}
				m_aCtApiWrapper = null;
			} finally {
				base.Dispose(fDisposing);
			}
		}
    }

	private void ReadManufacturerInfo()
	{
		byte[] vbResp;
		int nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsGetStatus(CtApiFunctionalUnit.CardTerminal, 0x46, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		if (nSW == 0x9000 && vbResp != null)
		{
			// Presumably unknown names first; the fields the reply holds replace them.
			m_sManufacturerName = ResourceStrings.zo(24929);
			m_sProductName		= ResourceStrings.zo(24929);
			m_sProductVersion	= ResourceStrings.zo(24940);
			m_sProductAdditionalInfo = "";
			if (vbResp.Length >= 5)
			{
				// The reply is split into fixed 5-byte fields read as code page 1252. Bytes 0-4
				// hold the manufacturer, 5-9 the product, 10-14 the version, and anything after
				// byte 15 is additional info. A 12-byte reply fills only the first two fields and
				// keeps the defaults above for the others.
				m_sManufacturerName = System.Text.Encoding.GetEncoding(1252).GetString(vbResp, 0, 5);
				if (vbResp.Length >= 10)
				{
					m_sProductName = System.Text.Encoding.GetEncoding(1252).GetString(vbResp, 5, 5);
					if (vbResp.Length >= 15)
					{
						m_sProductVersion = System.Text.Encoding.GetEncoding(1252).GetString(vbResp, 10, 5);
						m_sProductAdditionalInfo = System.Text.Encoding.GetEncoding(1252).GetString(vbResp, 15, vbResp.Length - 15);
						return;
					}
				}
			}
		}
		else
		{
			// Driver does not return a useable name
			m_sManufacturerName = ResourceStrings.zo(24929);
			m_sProductName		= ResourceStrings.zo(24929);
			m_sProductVersion	= ResourceStrings.zo(24940);
			m_sProductAdditionalInfo = "";
		}
	}

	private void ReadFunctionalUnits()
	{
		byte[] vbResp;
		int nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsGetStatus(CtApiFunctionalUnit.CardTerminal, 0x81, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		if (nSW == 0x9000 && vbResp != null)
		{
			if (vbResp.Length >= 1)
			{
				m_nFunctionalUnits = CardTerminalFunctionalUnits.None;
				m_nSlots = 0;
				for (int i = 0; i < vbResp.Length; i++)
				{
					byte nUnit = vbResp[i];
					// Units 1 to 14 are card slots, so a reply listing units 1 and 2 plus a
					// keyboard gives two slots and the PinPad flag. Other units that are neither
					// display nor keyboard are ignored.
					if (1 <= nUnit && nUnit <= 14)
					{
						m_nSlots += 1;
						continue;
					}
					switch ((CtApiFunctionalUnit)nUnit)
					{
					case CtApiFunctionalUnit.Display:
						m_nFunctionalUnits |= CardTerminalFunctionalUnits.Display;
						break;
					case CtApiFunctionalUnit.Keyboard:
						m_nFunctionalUnits |= CardTerminalFunctionalUnits.PinPad;
						break;
					}
				}
				// At least one slot is always reported, so slot 0 stays addressable even when the
				// driver lists only display or keyboard units.
				if (m_nSlots == 0)
					m_nSlots =1;
			}
			else
			{
				// No units? Hopefully this driver does not support any other slots or functional units. Fake it.
				m_nFunctionalUnits = CardTerminalFunctionalUnits.None;
				m_nSlots = 1;
			}
		}
		else
		{
			// Driver does not return the supported functional units: assume no other ports, no other functional units.
			m_nFunctionalUnits = CardTerminalFunctionalUnits.None;
			m_nSlots = 1;
		}
	}

	/** <summary>
	 *	Resets the CT-API terminal.
	 *	<para>Implementors: Calls the necessary driver functions. Throw appropriate exceptions if the driver does not support the functionality.</para>
	 * </summary>
	 */
	protected override void InternalResetCardTerminal()
	{
		byte[]	vbResp;
		int		nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsResetCt(CtApiFunctionalUnit.CardTerminal, 0x00, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		if (nSW != 0x9000)
		{
			throw new CardTerminalException(
				CardTerminalExceptionCode.DriverError,
				string.Format(ResourceStrings.zo(24942), nSW)
				);
		}

	}

    /** <summary>
     *	Gets a value indicating whether a card is present in a certain slot.
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
	 * <param name="requiresRemoval">Set by the method to <c>True</c> if a deactivated card must be removed before being usable again.</param>
     * <returns>If true, a card is present; otherwise, no card is present.</returns>
     *
     */
    protected override bool InternalIsCardPresent(int nSlot, ref bool requiresRemoval)
    {
		requiresRemoval = false;
		byte[] vbResp;
		int nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsGetStatus(CtApiFunctionalUnit.CardTerminal, 0x80, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		if (nSW != 0x9000)
		{
			throw new CardTerminalException(
				CardTerminalExceptionCode.DriverError,
				string.Format(ResourceStrings.zo(24971), nSW)
				);
		}
        // Check how many slots this driver has and whether a card is present in the current slot
		if (vbResp == null || vbResp.Length < m_nSlots)
			throw new CardTerminalException(CardTerminalExceptionCode.DriverIncompatible, ResourceStrings.zo(25020));
		// The first m_nSlots bytes hold one status byte per slot, and bit 0 set means a card is
		// present. The length check above covers indexes below m_nSlots, so nSlot is expected to
		// fall in that range.
		return (vbResp[nSlot] & 0x01) != 0;
    }

    /** <summary>
     *	Activates a smart card in a certain slot.
     *	<para>After activation, the card may be powered up but not yet ready for communication. Implementors perform additional magic on <paramref name="vbATR" /> to make it readable according to the standards.</para>
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="vbATR">When this method returns, contains the requested raw ATR (with unmodified historical bytes appendix) if activation sucesses. If the CAD/PC does not return an ATR, this parameter may be null.</param>
     * <returns></returns>
     */
    protected override CardActivationResult InternalConnectCard(int nSlot, out byte[] vbATR)
    {
		byte[] vbParm = null;
		int nSW;
		try
		{
			// Slots are numbered from 0 here but functional units from 1, so slot 0 is requested
			// as unit 1. No parameter block is sent.
			nSW = m_aCtApiWrapper.BcsRequestIcc((CtApiFunctionalUnit)(nSlot+1), 0x01, vbParm, out vbATR);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}

		// Status 0x6201 and 0x9001 both count as success, in the same way as 0x9000. Any status
		// not listed is reported as an unsupported card rather than raising an exception.
		switch (nSW)
		{
		case 0x6200:
		case 0x6401:
		case 0x64A1:
			return CardActivationResult.NoCard;
		case 0x6400:
		case 0x64A0:
		case 0x64A2:
		case 0x64A8:
		case 0x64A9:
		case 0x64AB:
		case 0x6F00:
			return CardActivationResult.UnresponsiveCard;
		case 0x64A3:
		case 0x64AA:
			return CardActivationResult.UnsupportedCard;
		case 0x6201:
		case 0x9000:
		case 0x9001:
			return CardActivationResult.Success;
		default:
			return CardActivationResult.UnsupportedCard;
		}
	}

    /** <summary>
     *	Re-activates and resets the smart card in a certain slot.
     *	<para>After activation, the card may be powered up but not yet ready for communication. Implementors perform additional magic on <paramref name="vbATR" /> to make it readable according to the standards.</para>
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="vbATR">When this method returns, contains the requested raw ATR (with unmodified historical bytes appendix) if activation sucesses. If the CAD/PC does not return an ATR, this parameter may be null.</param>
     * <returns></returns>
     */
	protected override CardActivationResult InternalReconnectCard(int nSlot, out byte[] vbATR)
	{
		int nSW;
		try
		{
			nSW = m_aCtApiWrapper.BcsResetCt((CtApiFunctionalUnit)(nSlot+1), 0x01, out vbATR);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}

		// Unlike connect, 0x6200, 0x6401 and 0x6201 are not mapped here, so they fall to the
		// default and come back as UnsupportedCard.
		switch (nSW)
		{
		case 0x64A1:
			return CardActivationResult.NoCard;
		case 0x6400:
		case 0x64A0:
		case 0x64A2:
		case 0x64A8:
		case 0x64A9:
		case 0x64AB:
		case 0x6F00:
			return CardActivationResult.UnresponsiveCard;
		case 0x64A3:
		case 0x64AA:
			return CardActivationResult.UnsupportedCard;
		case 0x9000:		// OK
		case 0x9001:		// OK
			return CardActivationResult.Success;
		default:
			return CardActivationResult.UnsupportedCard;
		}
	}

    /** <summary>
     *	Sends a command to the smart card in a certain slot.
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="aCommand">The command to send to the smart card.</param>
     * <returns>The smart card response to the command sent.</returns>
     */
    protected override CardResponseAPDU InternalSendCommand(int nSlot, CardCommandAPDU aCommand)
    {
		CtApiAddress nDAD;
		// Slot 0 is addressed as 0 and every later slot n as 2+n-1, so slot 1 maps to 2 and slot 2
		// maps to 3; the value the driver hands back replaces this and decides below whether the
		// card or the terminal answered.
		nDAD = (CtApiAddress)(2+nSlot-1);
		if (nSlot == 0)
			nDAD = (CtApiAddress)0;

		byte[] vbCmd, vbResp;
		CardResponseAPDU	aResp;
		try
		{
			vbCmd = aCommand.GenerateBytes();
			nDAD = m_aCtApiWrapper.SendCommand(nDAD, vbCmd.Length, vbCmd, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
		aResp = CardResponseAPDU.ParseBytes(vbResp);
		// A status from 0x64A0 to 0x64AF, such as 0x64A1, is treated as coming from the terminal
		// even when the driver reported the card as the source.
		if ((aResp.SW & 0xFFF0) == 0x64A0)
			nDAD = CtApiAddress.CardTerminal;

		// Every reply from the terminal ends in an exception here, so only answers from the card
		// are returned to the caller.
		if (nDAD == CtApiAddress.CardTerminal)
		{
			// CAD responded to us - evaluate status
			string sMsg = string.Format(ResourceStrings.zo(25069), aResp.SW);
			switch (aResp.SW)
			{
				case 0x64A1:
					throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);
				case 0x64A0:
				case 0x64A2:
				case 0x64A8:
				case 0x64A9:
				case 0x64AB:
				case 0x6F00:
					throw new CardTerminalException(CardTerminalExceptionCode.CardCommunicationError, sMsg);
				default:
					throw new CardTerminalException(CardTerminalExceptionCode.DriverIncompatible, sMsg);
			}
		}
		else
			return aResp;
	}
    /** <summary>
     *	Deactivates a smart card in a certain slot.
     *	<para>After deactivation, the card may still be physially present, but considered in "mute" state. Any further command may fail until the card is reactivated.</para>
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     */
	protected override void InternalDisconnectCard(int nSlot)
	{
		try
		{
			// Both disconnect and deliver ignore the returned status, so a failure reported by the
			// terminal goes unnoticed and only a driver exception is raised.
			m_aCtApiWrapper.BcsEjectIcc((CtApiFunctionalUnit)(nSlot+1), 0x04, null);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
	}

    /** <summary>
     *	Ejects the card in a certain slot.
     * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="fCapture">If true, captures the card; otherwise, ejects the card only.</param>
     */
	protected override void InternalDeliverCard(int nSlot, bool fCapture)
	{
		try
		{
			// fCapture is not passed on, so the same eject request is sent whether or not capture
			// was asked for.
			m_aCtApiWrapper.BcsEjectIcc((CtApiFunctionalUnit)(nSlot+1), 0x03, null);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}
	}
    #endregion

    #region ICardtTerminalClass2 Members

    /** <summary>
     *	This property is part of the <see cref="ICardTerminalClass2" /> specification and tells whether the terminal supports CHV functionality. It checks whether the card terminal reported a PIN pad among its functional units.
     * </summary>
     */
    public bool IsClass2
    {
		// This holds only after the unit query has run. Before that the flag comes from whatever
		// the base class holds.
		get { return (m_nFunctionalUnits & CardTerminalFunctionalUnits.PinPad) != 0; }
    }
    /** <summary>
     *	Sends a VERIFY command to a smart card using the card terminal as PinPad.
     *	<para>This method is part of the <see cref="ICardTerminalClass2" /> specification.</para>
     *	<para>Implementors: Ask the CAD to send a VERIFY command to the card in a specific slot. If the PIN entry was cancelled or timed out, return <c>null</c>, otherwise return the corresponding <see cref="CardResponseAPDU" />.</para>
	 * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="aOwner">Any object implementing <see cref="System.Windows.Forms.IWin32Window" />, e.g. a <see cref="Form" />. Used to position forms modally.</param>
     * <param name="aPinControl">The CHV control to be sent in a VERIFY command to the smart card in the specified slot.</param>
     */
	public CardResponseAPDU SendVerifyCommand(int nSlot, IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
	{
		if (m_fDisposed)
			throw new ObjectDisposedException(this.GetType().FullName);
		if (!(0 <= nSlot && nSlot < m_nSlots))
			throw new ArgumentOutOfRangeException();
		if (aPinControl == null)
			throw new ArgumentNullException();

		// The command goes to the terminal rather than the card, so the terminal itself collects
		// the PIN on its keypad. aOwner, aCardForm, sHeading and sPrompt are not used.
		byte[] vbCmd = aPinControl.BuildTerminalCommandAPDU(nSlot, null, 0).GenerateBytes();

		byte[] vbResp;
		CardResponseAPDU aResp;
		try
		{
			m_aCtApiWrapper.SendCommand(CtApiAddress.CardTerminal, vbCmd.Length, vbCmd, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}

		aResp = CardResponseAPDU.ParseBytes(vbResp);
		// Status 0x6400 (timeout) and 0x6401 (cancelled) are mapped to null, the value that means no
		// PIN was entered, as on the PC/SC path; every other status, including 0x9000, is returned
		// as the card's response.
		switch (aResp.SW)
		{
			case 0x6400:
			case 0x6401:
				return null;
			default:
				return aResp;
		}
	}
    /** <summary>
     *	Sends a MODIFY command to a smart card using the card terminal as PinPad.
     *	<para>This method is part of the <see cref="ICardTerminalClass2" /> specification.</para>
     *	<para>Implementors: Ask the CAD to send a MODIFY command to the card in a specific slot. If the PIN entry was cancelled, timed out or the new PINs differ, return <c>null</c>, otherwise return the corresponding <see cref="CardResponseAPDU" />.</para>
	 * </summary>
     * <param name="nSlot">The slot in which a card may be present. This is an index from 0 to <see cref="CardTerminalBase.Slots" /> - 1.</param>
     * <param name="aOwner">Any object implementing <see cref="System.Windows.Forms.IWin32Window" />, e.g. a <see cref="Form" />. Used to position forms modally.</param>
     * <param name="aPinControl">The CHV control to be sent in a MODIFY command to the smart card in the specified slot.</param>
     */
	public CardResponseAPDU SendModifyCommand(int nSlot, IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt)
	{
		if (m_fDisposed)
			throw new ObjectDisposedException(this.GetType().FullName);
		if (!(0 <= nSlot && nSlot < m_nSlots))
			throw new ArgumentOutOfRangeException();
		if (aPinControl == null)
			throw new ArgumentNullException();

		byte[] vbCmd = aPinControl.BuildTerminalModifyCommandAPDU(nSlot, null, 0).GenerateBytes();

		byte[] vbResp;
		CardResponseAPDU aResp;
		try
		{
			m_aCtApiWrapper.SendCommand(CtApiAddress.CardTerminal, vbCmd.Length, vbCmd, out vbResp);
		}
		catch (CtApiException ex)
		{
			throw new CardTerminalException(CardTerminalExceptionCode.DriverException, ex);
		}

		aResp = CardResponseAPDU.ParseBytes(vbResp);
		// In addition to the statuses the VERIFY path accepts, 0x6402 is also mapped to null here.
		switch (aResp.SW)
		{
			case 0x6402:
			case 0x6400:
			case 0x6401:
				return null;
			default:
				return aResp;
		}
	}
    #endregion
}
}
