#region Using directives

using System.Runtime.InteropServices;

#endregion

namespace Galvira.SmartCard.SyncApi
{
  #region class ScardSynDll

  /// <summary>
  /// Imports the functions of scardsyn.dll, which is the SCM Microsystems
  /// chip card driver API. Also defines constants used with this API.
  /// </summary>
  /// <remarks>
  /// The scope of this class is "assembly", which is the .NET term for
  /// an internal or "friend" visibility.
  /// </remarks>
  internal sealed class ScardSynDll
  {
    #region CardType

    internal const byte SYNCAPI_CARDTYPE_UNKNOWN = 0;
    internal const byte SYNCAPI_CARDTYPE_ICLASS = 1;

    #endregion CardType

    #region ExceptionCode

    /// <summary>
    /// unchecked is needed because 0xA0100801 exceeds int.MaxValue; the cast keeps the same 32 bits
    /// as a negative int, so comparisons against the function's int return value match the native
    /// code.
    /// </summary>
    internal const int SYNCAPI_E_INTERNAL_ERROR = unchecked((int)0xA0100801);

    #endregion ExceptionCode

    #region Functions

    /// <summary>
    /// responseData must be allocated by the caller before the call; only its first responseLength
    /// bytes hold the response.
    /// </summary>
    [DllImport("scardsyn.dll", EntryPoint = "SCardCLICCTransmit", CharSet = CharSet.Ansi)]
    internal static extern int SCardCLICCTransmit
          (int cardHandle,
          [In] byte[] dataToSend,
          int sendBufferLength,
          [Out] byte[] responseData,
          out int responseLength);

    #endregion Functions
  }

  #endregion class ScardSynDll
}
