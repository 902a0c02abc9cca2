using System;

namespace Galvira.SmartCard
{
	#region Enumerations

	/// <summary>Card activation results.</summary>
	public enum CardActivationResult
	{
		/// <summary>The card was successfully activated.</summary>
		Success = 0,

		/// <summary>The card is missing.</summary>
		NoCard = -1,

		/// <summary>The card is present, but did not respond.</summary>
		UnresponsiveCard = -2,

		/// <summary>The card is unsupported.</summary>
		UnsupportedCard = -3,

		/// <summary>The card is already in use for a transaction.</summary>
		InUse = -4,

		/// <summary>The operation was cancelled.</summary>
		Cancelled = -7,

		/// <summary>The function is not implemented.</summary>
		NotImplemented = -8,

		/// <summary>The card is a removable card (non-contacted).</summary>
		RemovableCard = -9,

		/// <summary>The card could not be removed from the terminal.</summary>
		JammedCard = -10,

		/// <summary>An unknown error occurred while activating the card.</summary>
		Unknown = -11
	}

	/// <summary>Encodings of card data objects.</summary>
	[Flags]
	public enum CardDataObjectEncoding
	{
		/// <summary>The encoding is undefined.</summary>
		Undefined = 0,

		/// <summary>BER encoding.</summary>
		BER = 1,

		/// <summary>Simple encoding.</summary>
		Simple = 2,

		/// <summary>ZKA notepad F0 encoding.</summary>
		ZkaNotepadF0 = 0x10000
	}

	/// <summary>Encodings of a PIN.</summary>
	public enum CardPinEncoding
	{
		/// <summary>BCD encoding.</summary>
		BCD = 0,

		/// <summary>ASCII encoding.</summary>
		Ascii = 1,

		/// <summary>Format 2 PIN block.</summary>
		Format2PinBlock = 2,

		/// <summary>EMVCo encoding.</summary>
		EMVCo = 3,

		/// <summary>Binary encoding.</summary>
		Binary = 4,

		/// <summary>Unicode encoding.</summary>
		Unicode = 5
	}

	/// <summary>Position of a card in the card terminal.</summary>
	[Flags]
	public enum CardPosition
	{
		/// <summary>The position is unknown.</summary>
		Unknown = 0,

		/// <summary>No card is present.</summary>
		NoCard = 0x80,

		/// <summary>The card is at the front.</summary>
		Front = 0x10,

		/// <summary>The card is in the middle.</summary>
		Middle = 0x20,

		/// <summary>The card is at the rear.</summary>
		Rear = 0x40
	}

	/// <summary>Add-on functionality that is available in a CardTerminal.</summary>
	[Flags]
	public enum CardTerminalFunctionalUnits
	{
		/// <summary>No functional units.</summary>
		None = 0,

		/// <summary>Terminal has a PIN pad.</summary>
		PinPad = 0x01,

		/// <summary>Terminal has an LCD display.</summary>
		Display = 0x02,

		/// <summary>Terminal has a card transport mechanism.</summary>
		TransportMechanism = 0x10,

		/// <summary>Terminal has a front card sensor.</summary>
		CardSensorFront = 0x20,

		/// <summary>Terminal has a middle card sensor.</summary>
		CardSensorMiddle = 0x40,

		/// <summary>Terminal has a rear card sensor.</summary>
		CardSensorRear = 0x80
	}

	/// <summary>Status of the card terminal's card slot.</summary>
	public enum CardTerminalSlotState
	{
		/// <summary>The card terminal's slot is empty.</summary>
		Empty = 0,

		/// <summary>A card is present in the card terminal's slot, but is not
		/// positioned to allow card operations and must be removed.</summary>
		RequiresRemoval = 1,

		/// <summary>A card is present in the card terminal's slot.</summary>
		Inserted = 2,

		/// <summary>A card is present in the card terminal's slot and has been
		/// positioned to allow card operations.</summary>
		Accepted = 3,

		/// <summary>The slot is unreachable because the terminal is not
		/// connected.</summary>
		NoTerminal = 4
	}

	/// <summary>
	/// Defines the type of terminal conforming to a provided interface.
	/// </summary>
	public enum CardTerminalType
	{
		/// <summary>
		/// Values are powers of two, but nothing shown combines them, so each terminal is expected
		/// to have exactly one type.
		/// </summary>
		UNKNOWN			= 0x00,		// unknown/undefined terminal
		PCSC			= 0x01,		// PC/SC terminal
		CTAPI			= 0x02,		// CT-API terminal
		MCARD			= 0x04,		// M-CARD smart card terminals
	}

	/// <summary>Card transaction results.</summary>
	public enum CardTransactionResult
	{
		/// <summary>The transaction succeeded.</summary>
		Success = 0,

		/// <summary>The transaction is not implemented.</summary>
		NotImplemented = -1,

		/// <summary>The card must be reset.</summary>
		ResetCard = -2
	}

	/// <summary>Types of cards.</summary>
	public enum CardTypes
	{
		/// <summary>
		/// Low values name processor-card protocols and bits from 0x10000 upward name memory-card
		/// models, so the two groups never share bits.
		/// </summary>
		Invalid = 0,
		T0 = 1,
		T1 = 2,
		ProcessorCards = 3,
		/// <summary>
		/// Memory-card models step by 0x10000, keeping the low 16 bits free; a new model should
		/// take the next step, 0x150000.
		/// </summary>
		SLE4406 = 0x10000,
		SLE4418 = 0x20000,
		SLE4428 = 0x30000,
		SLE4432 = 0x40000,
		SLE4436 = 0x50000,
		SLE4442 = 0x60000,
		SLE5536 = 0x70000,
		AT24C01ASC = 0x80000,
		AT24C02SC = 0x90000,
		AT24C04SC = 0xA0000,
		AT24C08SC = 0xB0000,
		AT24C16SC = 0xC0000,
		AT24C32SC = 0xD0000,
		AT24C64SC = 0xE0000,
		AT24C128SC = 0xF0000,
		AT24C256SC = 0x100000,
		AT24C512SC = 0x110000,
		AT88SC153 = 0x120000,
		AT88SC1608 = 0x130000,
		SLE4404 = 0x140000,
		/// <summary>
		/// MemoryCards is 0x7FFF0000 and covers every memory-card value, so masking a type with it
		/// is nonzero only for memory cards.
		/// </summary>
		MemoryCards = 0x7FFF0000
	}

	#endregion Enumerations
}
