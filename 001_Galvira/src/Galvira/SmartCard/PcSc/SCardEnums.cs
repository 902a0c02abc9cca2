using System;

namespace Galvira.SmartCard.PcSc
{
	/// <summary>Scope of a resource manager context (SCARD_SCOPE_*).</summary>
	public enum SCardContextScope
	{
		User = 0,
		Terminal = 1,
		System = 2
	}

	/// <summary>Share mode of a connection (SCARD_SHARE_*).</summary>
	public enum SCardAccessMode
	{
		Exclusive = 1,
		Shared = 2,
		Direct = 3
	}

	/// <summary>Transmission protocols (SCARD_PROTOCOL_*).</summary>
	[Flags]
	public enum SCardProtocolIdentifiers
	{
		Undefined = 0,
		T0 = 0x0001,
		T1 = 0x0002,
		Raw = 0x10000,
		Any = T0 | T1
	}

	/// <summary>What is done with the card on disconnect or reconnect.</summary>
	public enum SCardDisposition
	{
		LeaveCard = 0,
		ResetCard = 1,
		UnpowerCard = 2,
		EjectCard = 3
	}

	/// <summary>Reader states of SCardGetStatusChange (SCARD_STATE_*).</summary>
	[Flags]
	public enum SCardTrackStates
	{
		Unaware = 0x0000,
		Present = 0x0020
	}

	/// <summary>Card states of SCardStatus.</summary>
	public enum SCardReaderState
	{
		Unknown = 0,
		Absent = 1,
		Present = 2,
		Swallowed = 3,
		Powered = 4,
		Negotiable = 5,
		Specific = 6
	}

	/// <summary>Reader attributes (SCARD_ATTR_*).</summary>
	public enum SCardReaderCapability
	{
		VendorName = 0x00010100,
		VendorIFDType = 0x00010101,
		VendorIFDVersion = 0x00010102,
		VendorIFDSerialNo = 0x00010103,
		ChannelID = 0x00020110,
		UserToCardAuthDevice = 0x00050140,
		UserAuthInputDevice = 0x00050142,
		Characteristics = 0x00060150,
		ATRString = 0x00090303
	}

	/// <summary>Channel types, the high word of SCARD_ATTR_CHANNEL_ID.</summary>
	public enum SCardChannelType
	{
		Unknown = 0x00,
		Serial = 0x01,
		Parallel = 0x02,
		Keyboard = 0x04,
		SCSI = 0x08,
		IDE = 0x10,
		USB = 0x20,
		PCMCIA = 0x40
	}

	/// <summary>Mechanical characteristics of a reader (SCARD_ATTR_CHARACTERISTICS).</summary>
	[Flags]
	public enum SCardMechanicalCharacteristics
	{
		None = 0,
		Swallows = 1,
		Ejects = 2,
		Captures = 4
	}

	/// <summary>Authentication devices (SCARD_ATTR_USER_TO_CARD_AUTH_DEVICE).</summary>
	[Flags]
	public enum SCardAuthDevices
	{
		None = 0
	}

	/// <summary>Format attributes of a PIN block.</summary>
	[Flags]
	public enum SCardPinAttributes
	{
		BCD = 0x01,
		Ascii = 0x02,
		RightJustified = 0x04,
		Numeric = 0x08
	}

	/// <summary>
	/// Response codes: the low 16 bits of the SCARD_E_ and SCARD_W_ codes, and above 0xFFFF
	/// 0x10000 plus the Win32 error codes that SCardException maps to reader conditions.
	/// </summary>
	public enum SCardResponseCode
	{
		InvalidHandle = 0x0003,
		SharingViolation = 0x000B,
		NoSmartCard = 0x000C,
		ProtoMismatch = 0x000F,
		ReaderUnavailable = 0x0017,
		NoService = 0x001D,
		ServiceStopped = 0x001E,
		CommunicationLost = 0x002F,
		UnsupportedCard = 0x0065,
		UnresponsiveCard = 0x0066,
		ResetCard = 0x0068,
		RemovedCard = 0x0069,
		ReaderNotFunctioning = 0x10000 + 31,
		ReaderCommunicationAborted = 0x10000 + 995,
		UnknownInterface = 0x10000 + 1717,
		ReaderCallFailed = 0x10000 + 1727
	}
}
