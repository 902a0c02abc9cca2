namespace Galvira.SmartCard.CtApi
{
	/// <summary>Functional units of a CT-BCS card terminal.</summary>
	public enum CtApiFunctionalUnit
	{
		CardTerminal = 0x00,
		Slot1 = 0x01,
		Slot2 = 0x02,
		Slot3 = 0x03,
		Slot4 = 0x04,
		Slot5 = 0x05,
		Slot6 = 0x06,
		Slot7 = 0x07,
		Slot8 = 0x08,
		Slot9 = 0x09,
		Slot10 = 0x0A,
		Slot11 = 0x0B,
		Slot12 = 0x0C,
		Slot13 = 0x0D,
		Slot14 = 0x0E,
		Display = 0x40,
		Keyboard = 0x50
	}

	/// <summary>CT-API source and destination addresses.</summary>
	public enum CtApiAddress
	{
		Card = 0,
		CardTerminal = 1,
		Host = 2
	}

	/// <summary>CT-API return codes.</summary>
	public enum CtApiReturnCode
	{
		OK = 0,
		ERR_INVALID = -1,
		ERR_CT = -8,
		ERR_TRANS = -10,
		ERR_MEMORY = -11,
		ERR_HTSI = -128,
		/// <summary>The terminal answered with fewer data than the command needs.</summary>
		CTBCS_DataLenError = -129
	}
}
