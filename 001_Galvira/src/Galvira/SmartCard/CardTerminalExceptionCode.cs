using System;

namespace Galvira.SmartCard
{
	/// <summary>Exception codes for CardTerminal driver exceptions.</summary>
	public enum CardTerminalExceptionCode
	{
		/// <summary>An invalid APDU was provided to the ExecuteCardTransaction function.</summary>
		InvalidAPDU = 0x00,

		/// <summary>A previously-inserted card has been withdrawn.</summary>
		CardWithdrawn = 0x01,

		/// <summary>An error was encountered communicating with the card in the terminal.</summary>
		CardCommunicationError = 0x02,

		/// <summary>There is an error with the card terminal driver.</summary>
		DriverError = 0x03,

		/// <summary>An unhandled exception occurred in the driver.</summary>
		DriverException = 0x04,

		/// <summary>An incompatible driver has been installed.</summary>
		DriverIncompatible = 0x05,

		/// <summary>The terminal is unavailable.</summary>
		TerminalUnavailable = 0x06
	}
}
