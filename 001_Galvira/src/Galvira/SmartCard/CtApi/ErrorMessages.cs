/*
 * Holds the fixed error texts of the CT-API wrapper: one for a second connect while one is open,
 * two for a terminal number or port outside 0 to 65535.
 */
namespace Galvira.SmartCard.CtApi
{
	/// <summary>
	/// Error texts of the CT-API wrapper.
	/// </summary>
	internal static class ErrorMessages
	{
		internal const string CtApiWrapper_OperationBusy = "The CT-API wrapper is already connected to a card terminal.";
		internal const string CtApiWrapper_ParameterOutOfRange = "The card terminal number must be 0 to 65535.";
		internal const string CtApiWrapper_PortOutOfRange = "The port number must be 0 to 65535.";
	}
}
