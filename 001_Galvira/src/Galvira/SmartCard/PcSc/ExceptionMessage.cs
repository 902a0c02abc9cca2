/*
 * Holds the fixed exception texts of the PC/SC connection. One is for use after disposal; each of
 * the others names a reader feature the reader lacks: PIN verify and modify, key-press polling,
 * abort, and direct and MCT commands.
 */
namespace Galvira.SmartCard.PcSc
{
	/// <summary>
	/// Exception texts of the PC/SC communication.
	/// </summary>
	internal static class ExceptionMessage
	{
		internal const string sObjectDisposed = "The PC/SC connection has been disposed.";
		internal const string sVerifyPinStartNotSupported = "The reader does not support VERIFY_PIN_START.";
		internal const string sVerifyPinFinishNotSupported = "The reader does not support VERIFY_PIN_FINISH.";
		internal const string sModifyPinStartNotSupported = "The reader does not support MODIFY_PIN_START.";
		internal const string sModifyPinFinishNotSupported = "The reader does not support MODIFY_PIN_FINISH.";
		internal const string sGetKeyPressedNotSupported = "The reader does not support GET_KEY_PRESSED.";
		internal const string sAbortNotSupported = "The reader does not support ABORT.";
		/// <summary>
		/// The Direct texts name the single-call forms of PIN verify and modify, apart from the
		/// Start and Finish pairs above.
		/// </summary>
		internal const string sVerifyPinDirectNotSupported = "The reader does not support VERIFY_PIN_DIRECT.";
		internal const string sModifyPinDirectNotSupported = "The reader does not support MODIFY_PIN_DIRECT.";
		internal const string sMctReaderDirectNotSupported = "The reader does not support MCT_READER_DIRECT.";
		internal const string sMctUniversalNotSupported = "The reader does not support MCT_UNIVERSAL.";
	}
}
