using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Security.Permissions;

namespace Galvira.SmartCard.CtApi {
  /**
   * Represents the CT-API driver and allows access to CT-API functions.
   */
  public sealed class CtApiWrapper : IDisposable {

    /**
     * Returns the file version information for the CT-API driver.
     */
    public FileVersionInfo DllVersionInfo {
      get { return m_dllVersionInfo; }
    }

    private FileVersionInfo m_dllVersionInfo;
    private CtApiInvoker m_nativeMethods;
    private ushort m_cardTerminalNumber;
    private ushort m_ctApiPort;
    private bool m_isInitialized;
    private bool m_isDisposed;

    /**
     * Called by constructor.
     */
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string lpFileName);

    /**
     * Called by constructor.
     */
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern uint GetModuleFileName(IntPtr hModule,
        [Out] StringBuilder lpFilename, uint nSize);

    /**
     * Creates a new wrapper object that represents a CT-API driver.
     *
     * The entry point names of the CT-API functions are assumed to be the
     * standard keywords ("CT_init", "CT_data" and "CT_close").
     *
     * AN EXCEPTION WILL BE THROWN IF THE CT-API DRIVER IS NOT FOUND OR CANNOT
     * BE OPENED OR DOES NOT EXPORT THE REQUIRED ENTRY POINTS.
     *
     * Exceptions to be expected:
     * - {@link FileNotFoundException} if the DLL could not be found.
     * - {@link BadImageFormatException} if the specified file has an invalid
     *    file format.
     * - [Framework 1.1] {@link ApplicationException} if the specified file has
     *   an invalid file format.
     * - {@link EntryPointNotFoundException} if the DLL did not export the
     *   required entry point.
     * - {@link SecurityException} if the process does not have permission to
     *   load unmanaged code.
     *
     * @param sCtApiDll Path to the CT-API driver DLL.
     */
    public CtApiWrapper(String sCtApiDll)
      : this(sCtApiDll, null, null, null) {
    }

    /**
     * Creates a new wrapper object that represents a CT-API driver.
     *
     * AN EXCEPTION WILL BE THROWN IF THE CT-API DRIVER IS NOT FOUND OR CANNOT
     * BE OPENED OR DOES NOT EXPORT THE REQUIRED ENTRY POINTS.
     *
     * Exceptions to be expected:
     * - {@link ArgumentException} if one of the entry point names is not a
     *   valid identifier.
     * - {@link FileNotFoundException} if the DLL could not be found.
     * - {@link BadImageFormatException} if the specified file has an invalid
     *    file format.
     * - [Framework 1.1] {@link ApplicationException} if the specified file has
     *   an invalid file format.
     * - {@link EntryPointNotFoundException} if the DLL did not export the
     *   required entry point.
     * - {@link SecurityException} if the process does not have permission to
     *   load unmanaged code.
     *
     * @param sCtApiDll Path to the CT-API driver DLL.
     * @param sCtInitProcName Entry point name of the <code>CT_init</code>
     *    function. If a <code>null</code> reference is passed, the standard
     *    keyword is used.
     * @param sCtDataProcName Entry point name of the <code>CT_data</code>
     *    function. If a <code>null</code> reference is passed, the standard
     *    keyword is used.
     * @param sCtCloseProcName Entry point name of the <code>CT_close</code>
     *    function. If a <code>null</code> reference is passed, the standard
     *    keyword is used.
     */
    [SecuritySafeCritical]
    public CtApiWrapper(String sCtApiDll, String sCtInitProcName,
        String sCtDataProcName, String sCtCloseProcName) {
      // The assertion lets the native load proceed even when callers higher on the stack lack
      // unmanaged-code permission, and it stays in effect until this constructor returns.
      new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();

      // The driver is loaded here so that the path of the file the system actually resolved can be
      // read back for the version information.
      IntPtr hDll = LoadLibrary(sCtApiDll);
      if (hDll == IntPtr.Zero)
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

      StringBuilder sbBuffer = new StringBuilder(256);
      // A return of zero means the path could not be read, and the last Win32 error is turned into
      // a managed exception.
      if (GetModuleFileName(hDll, sbBuffer, (uint) sbBuffer.Capacity) == 0)
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
      String sDllPath = sbBuffer.ToString();
      m_dllVersionInfo = FileVersionInfo.GetVersionInfo(sDllPath);

      // Construction fails with an exception if the driver or its entry points cannot be bound, so
      // an existing instance always holds native methods until it is disposed.
      m_nativeMethods = new CtApiInvoker(sCtApiDll,
        sCtInitProcName, sCtDataProcName, sCtCloseProcName);
    }

    /**
     * Frees the native CT-API driver used by this wrapper.
     */
    ~CtApiWrapper() {
      CtApiFreeDriver(false);
    }

    /**
     * Frees the native CT-API driver used by this wrapper.
     */
    public void Dispose() {
      CtApiFreeDriver(true);
      // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
      GC.SuppressFinalize(this);
    }

    private void CtApiFreeDriver(Boolean bDisposing) {
      if (!m_isDisposed) {
        // CT_close is called only on an explicit Dispose. On the finalizer path the referenced
        // managed objects may already have been finalized, so they are not touched.
        if (bDisposing && m_isInitialized) {
          m_nativeMethods.CT_close(m_cardTerminalNumber);
        }
        m_nativeMethods = null;
        m_cardTerminalNumber = 0;

        m_ctApiPort = 0;
      }

      // These flags are set on every call, so repeated Dispose calls and a later finalizer run do
      // nothing further.
      m_isInitialized = false;
      m_isDisposed = true;
    }

    /**
     * The logical number of the card terminal connected to this instance, or
     * zero if the instance is not connected.
     *
     * @return The logical number of the terminal, or zero.
     */
    public int CardTerminalNumber {
      get { return m_cardTerminalNumber; }
    }

    /**
     * The port number the instance was initialized with, or zero if the
     * instance is not connected.
     */
    public int PortNumber {
      get { return m_ctApiPort; }
    }

    /**
     * Indicates whether the instance is connected to a card terminal.
     */
    public bool IsInitialized {
      get { return m_isInitialized; }
    }

    /**
     * Initializes and connects the instance to a card terminal.
     *
     * AN EXCEPTION WILL BE THROWN IF THE TERMINAL CANNOT BE INITIALIZED.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently connected
     *     to a terminal.
     * - {@link ArgumentOutOfRangeException} The parameter value is out of
     *     range.
     * - {@link CtApiException} if the operation failed.
     *
     * @param nCardTerminalNumber Logical number the terminal is to be
     *    referenced with ("Ctn"). Acceptable value is 0-65535.
     * @param nCtApiPort Port number passed to the driver ("Port").
     *    Acceptable value is 0-65535.
     */
    public void CtInit(int nCardTerminalNumber, int nCtApiPort) {
      if (m_isDisposed)
        throw new ObjectDisposedException(GetType().FullName);
      if (m_isInitialized)
        throw new InvalidOperationException(ErrorMessages.CtApiWrapper_OperationBusy);
      // Both values are range-checked before the calls, so the later casts to UInt16 cannot wrap.
      if (nCardTerminalNumber < 0 || nCardTerminalNumber > 65535)
        throw new ArgumentOutOfRangeException(
            ErrorMessages.CtApiWrapper_ParameterOutOfRange, ErrorMessages.CtApiWrapper_OperationBusy);
      if (nCtApiPort < 0 || nCtApiPort > 65535)
        throw new ArgumentOutOfRangeException(
            ErrorMessages.CtApiWrapper_PortOutOfRange, ErrorMessages.CtApiWrapper_OperationBusy);

      SByte nRet;
      // Native calls are serialized on this instance so that concurrent callers do not interleave
      // requests on the same terminal.
      lock (this) {
        nRet = m_nativeMethods.CT_init((UInt16)nCardTerminalNumber, (UInt16)nCtApiPort);
      }
      // The driver signals success with zero. Any other code raises an exception before the state
      // is changed, so a failed init leaves the instance unconnected and CtInit may be called
      // again.
      if (nRet != 0)
        CtApiException.ThrowFromCode(nRet);

      // The terminal number and port are stored only after the driver accepted them, and CtData
      // and CtClose later reuse this terminal number.
      m_cardTerminalNumber = (UInt16)nCardTerminalNumber;
      m_ctApiPort = (UInt16)nCtApiPort;
      m_isInitialized = true;
    }

    /**
     * Transmits data to a valid card terminal and receive the response data
     * from the terminal.
     *
     * AN EXCEPTION WILL BE THROWN IF THE DATA EXCHANGE ENCOUNTERED A FATAL
     * ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link ArgumentNullException} <code>vbCommand</code> or
     *     <code>vbResponse</code> is a <code>null</code> reference.
     * - {@link ArgumentOutOfRangeException} The parameter value is out of
     *     range.
     * - {@link CtApiException} if the operation failed.
     *
     * @param nDestinationAddress Destination of the command message.
     * @param nSourceAddress Source of the command message.
     * @param nLenCommand Length in bytes of the command sent to the card
     *    terminal.
     * @param vbCommand The input buffer. Must contain at least
     *    <code>nLenCommand</code> bytes.
     * @param nLenResponse Maximum number of bytes to be received from the card
     *    terminal. Shall be at least 1. When this method returns, it contains
     *    the actual number of received bytes.
     * @param vbResponse The output buffer. Must be large enough to hold bytes
     *    of <code>nLenResponse</code> size.
     */
    public void CtData(ref CtApiAddress nDestinationAddress,
        ref CtApiAddress nSourceAddress, int nLenCommand,
        Byte[] vbCommand, ref int nLenResponse, Byte[] vbResponse) {
      if (m_isDisposed)
        throw new ObjectDisposedException(GetType().FullName);
      if (!m_isInitialized)
        throw new InvalidOperationException();
      if (vbCommand == null || vbResponse == null)
        throw new ArgumentNullException();
      // All lengths must fit the driver's 16-bit fields and the supplied buffers, and both
      // addresses must fit in one byte, so the casts below are lossless.
      if (nLenCommand < 1 || nLenCommand > 65535
          || nLenCommand > vbCommand.Length || nLenResponse < 1
          || nLenResponse > 65535 || nLenResponse > vbResponse.Length
          || (int) nDestinationAddress < 0
          || (int) nDestinationAddress > 255
          || (int) nSourceAddress < 0
          || (int) nSourceAddress > 255)
        throw new ArgumentOutOfRangeException();

      // The driver takes the addresses and the response length by reference and may rewrite them,
      // so local copies are passed.
      Byte nDest = (Byte) nDestinationAddress;
      Byte nSrc = (Byte) nSourceAddress;
      UInt16 nLenC = (UInt16) nLenCommand;
      UInt16 nLenR = (UInt16) nLenResponse;
      SByte nRet;
      lock (this) {
        nRet = m_nativeMethods.CT_data(m_cardTerminalNumber, ref nDest,
            ref nSrc, nLenC, vbCommand, ref nLenR, vbResponse);
      }
      if (nRet != 0)
        CtApiException.ThrowFromCode(nRet);

      // The addresses and received length reported by the driver are written back only on success.
      // After a failure the caller's values are left unchanged.
      nDestinationAddress = (CtApiAddress) nDest;
      nSourceAddress = (CtApiAddress) nSrc;
      // nLenResponse now holds the actual count, which can be smaller than the buffer size given
      // on input.
      nLenResponse = nLenR;
    }

    /**
     * Disconnects the instance from the card terminal.
     *
     * AN EXCEPTION WILL BE THROWN IF THE DRIVER REPORTED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public void CtClose() {
      if (m_isDisposed)
        throw new ObjectDisposedException(GetType().FullName);
      if (!m_isInitialized)
        throw new InvalidOperationException();
      SByte nRet;
      lock (this) {
        nRet = m_nativeMethods.CT_close(m_cardTerminalNumber);
      }
      // On failure the instance stays connected, so CtClose can be retried and Dispose will still
      // attempt to close the terminal.
      if (nRet != 0)
        CtApiException.ThrowFromCode(nRet);

      // The terminal number and port return to zero, matching the documented values for an
      // unconnected instance.
      m_cardTerminalNumber = 0;
      m_ctApiPort = 0;
      m_isInitialized = false;
    }

    /**
     * Sends a command to a card terminal and receives the card terminal
     * response.
     *
     * AN EXCEPTION WILL BE THROWN IF THE CARD TERMINAL ENCOUNTERED A FATAL
     * ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link ArgumentOutOfRangeException} The parameter value is out of
     *     range.
     * - {@link CtApiException} if the operation failed.
     *
     * @param nDestination Targetted CT component (Host or CardTerminal).
     * @param nLenCommand Length in bytes of the command sent to the driver.
     *    Acceptable value is 4-261.
     * @param vbCommand The input buffer. Must contain at least
     *    <code>nLenCommand</code> bytes.
     * @param vbResponse The output buffer, allocated by the method, and filled
     *    with the response data. Is a <code>null</code> reference if no more
     *    than one byte was received.
     * @return The source address reported with the response.
     */
    public CtApiAddress SendCommand(CtApiAddress nDestination,
        int nLenCommand, Byte[] vbCommand, out Byte[] vbResponse) {
      if (nLenCommand < 4)
        throw new ArgumentOutOfRangeException();
      // 261 is the largest command built here: 4 header bytes, 1 Lc byte, 255 data bytes and 1 Le
      // byte.
      if (nLenCommand > 261)
        throw new ArgumentOutOfRangeException();
      if (nLenCommand > vbCommand.Length)
        throw new ArgumentOutOfRangeException();
      CtApiAddress nSrc = CtApiAddress.Host;
      // 258 bytes holds up to 256 response data bytes plus the 2-byte status word.
      Byte[] vbResp = new Byte[258];
      // On input the length is the full buffer size, and CtData replaces it with the number of
      // bytes actually received.
      Int32 nLenResp = vbResp.Length;
      CtData(ref nDestination, ref nSrc, nLenCommand, vbCommand,
          ref nLenResp, vbResp);
      // A response of zero or one byte is returned as a null reference rather than a short array,
      // so callers cannot tell these two cases apart.
      if (nLenResp > 1) {
        vbResponse = new Byte[nLenResp];
        Buffer.BlockCopy(vbResp, 0, vbResponse, 0, nLenResp);
      }
      else
        vbResponse = null;
      return nSrc;
    }

    /**
     * Transmits a command APDU formatted according to the BCS to a card
     * terminal and receives the response data formatted accordingly.
     *
     * Parameters:
     * - <code>vbCommandAPDU</code> The input buffer, containing the command
     *    APDU data.
     * - <code>vbResponseData</code> The output buffer, allocated by the
     *    method, and filled with the response APDU without the status word.
     *    Is a <code>null</code> reference if the response holds nothing but
     *    the status word.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link ArgumentOutOfRangeException} The parameter value is out of
     *     range.
     * - {@link CtApiException} if the operation failed.
     */
    public int SendBcsCommand(Byte[] vbCommandAPDU, out Byte[] vbResponseData) {
      Byte[] vbResponseAPDU;
      // The whole array is sent as the command, so its length must fall within the 4-261 range
      // that SendCommand enforces.
      CtApiAddress nSourceAddress = SendCommand(CtApiAddress.CardTerminal,
          vbCommandAPDU.Length, vbCommandAPDU, out vbResponseAPDU);
      Int32 nLenResponseAPDU = (vbResponseAPDU == null) ? 0 : vbResponseAPDU.Length;
      // A BCS response must at least carry the two status bytes, so an empty or one-byte response
      // is reported as a data length error before any indexing takes place.
      if (nLenResponseAPDU < 2)
        throw new CtApiException(CtApiReturnCode.CTBCS_DataLenError);
      if (nLenResponseAPDU > 2) {
        vbResponseData = new Byte[nLenResponseAPDU - 2];
        Buffer.BlockCopy(vbResponseAPDU, 0, vbResponseData, 0,
            nLenResponseAPDU - 2);
      }
      else
        vbResponseData = null;
      // The status word is the last two bytes of the response, high byte first. For example,
      // trailing bytes 0x90 0x00 give 0x9000 (36864), and anything before them is returned as
      // response data.
      return (vbResponseAPDU[nLenResponseAPDU - 2] << 8)
          + vbResponseAPDU[nLenResponseAPDU - 1];
    }

    /**
     * Transmits a command APDU formatted according to the BCS to a card
     * terminal and receives the response data formatted accordingly.
     *
     * Parameters:
     * - <code>vbCommandAPDU</code> The input buffer, containing the command
     *    APDU data.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link ArgumentOutOfRangeException} The parameter value is out of
     *     range.
     * - {@link CtApiException} if the operation failed.
     */
    public int SendBcsCommand(Byte[] vbCommandAPDU) {
      Byte[] vbResponseData;
      // The response data is discarded and only the status word is returned.
      return SendBcsCommand(vbCommandAPDU, out vbResponseData);
    }

    /// <summary>
    /// Builds a BCS command APDU with class byte 0x20, the given instruction, the functional unit
    /// as P1 and the given P2. Data objects, when given, must hold 1-255 bytes, and the response
    /// length must be 0-256, where 0 means no Le byte is appended.
    /// </summary>
    private Byte[] BcsCommandBuilder(Byte nIns,
        CtApiFunctionalUnit nUnit, Byte nP2,
        Byte[] vbCommandDataObjects, Int32 nLenResponse) {
      if (vbCommandDataObjects != null) {
        if (vbCommandDataObjects.Length == 0 || vbCommandDataObjects.Length > 255)
          throw new ArgumentOutOfRangeException();
      }
      if (nLenResponse < 0 || nLenResponse > 256)
        throw new ArgumentOutOfRangeException();

      // The APDU is a 4-byte header, plus an Lc byte and the data when data objects are given,
      // plus one Le byte when a response is requested. For example, no data with 256 response
      // bytes gives 5 bytes, and 3 data bytes with no response gives 4 + 1 + 3 = 8 bytes.
      Int32 nLenAPDU = (0x04 +
        ((vbCommandDataObjects == null) ? 0 : (1 + vbCommandDataObjects.Length))
        + ((nLenResponse == 0) ? 0 : 1));
      Byte[] vbAPDU = new Byte[nLenAPDU];
      vbAPDU[0] = 0x20;
      vbAPDU[1] = nIns;
      vbAPDU[2] = (Byte) nUnit;
      vbAPDU[3] = nP2;
      if (vbCommandDataObjects != null) {
        vbAPDU[4] = (Byte) vbCommandDataObjects.Length;
        Buffer.BlockCopy(vbCommandDataObjects, 0,
            vbAPDU, 5, vbCommandDataObjects.Length);
      }
      if (nLenResponse > 0)
        vbAPDU[nLenAPDU - 1] = (Byte) (nLenResponse & 0xFF);
      return vbAPDU;
    }

    /**
     * Requests status information about a functional unit formatted according
     * to the BCS.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nDataObjectTag</code> The BCS tag of the status object to
     *    retrieve.
     * - <code>vbDataObjectData</code> The output buffer, allocated by the
     *    method, and filled with the response data. Tag and length are
     *    stripped off if they match the requested tag and the data length.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsGetStatus(CtApiFunctionalUnit nUnit, Byte nDataObjectTag,
        out Byte[] vbDataObjectData) {
      // Status requests always ask for up to 256 bytes of response data, encoded as Le 0x00.
      Int32 nSW = SendBcsCommand(
        BcsCommandBuilder(0x13, nUnit,
          nDataObjectTag, null, 256),
        out vbDataObjectData);
      // Tag and length are stripped only when the first byte equals the requested tag and the
      // second byte equals the remaining length. For example, a requested tag 0x80 with data 0x80
      // 0x01 0x05 becomes { 0x05 }; any other layout is returned unchanged.
      if (vbDataObjectData != null && vbDataObjectData.Length > 2
          && vbDataObjectData[0] == nDataObjectTag
          && vbDataObjectData[1] == vbDataObjectData.Length - 2) {
        // Strip off tag and length.
        Byte[] vbStatus = new Byte[vbDataObjectData.Length - 2];
        Buffer.BlockCopy(vbDataObjectData, 2, vbStatus, 0, vbStatus.Length);
        vbDataObjectData = vbStatus;
      }
      return nSW;
    }

    /**
     * Resets a functional unit of a card terminal. The card terminal reports
     * the ATR (answer to reset) message of the ICC if available.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS. Response
     *    data is requested only if it is non-zero.
     * - <code>vbATR</code> The output buffer, allocated by the method, and
     *    filled with the response data, or a <code>null</code> reference if
     *    there is none.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsResetCt(CtApiFunctionalUnit nUnit, Byte nP2, out Byte[] vbATR) {
      return SendBcsCommand(
        BcsCommandBuilder(0x11, nUnit, nP2, null,
          (nP2 == 0) ? 0 : 256),
        out vbATR);
    }

    /**
     * Requests the card terminal to activate and reset the specified integrated
     * circuit (ICC) if present. Depending on the type of card terminal, the
     * ICC remains in that state as long as it is not ejected in some way.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS. Response
     *    data is requested only if its lower four bits are not zero.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if a subject-specific command has no
     *    such data objects.
     * - <code>vbATR</code> The output buffer, allocated by the method, and
     *    filled with the response data, or a <code>null</code> reference if
     *    there is none.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsRequestIcc(CtApiFunctionalUnit nUnit, Byte nP2,
        Byte[] vbCommandDataObjects, out Byte[] vbATR) {
      return SendBcsCommand(
        BcsCommandBuilder(0x12, nUnit, nP2, vbCommandDataObjects,
          ((nP2 & 0x0F) == 0) ? 0 : 256),
        out vbATR);
    }

    /**
     * Ejects the specified integrated circuit (ICC) if present. Depending on
     * the type of card terminal, the ICC remains in that state as long as it
     * is not explicitly put in use by a reset or request command, or as long
     * as it is not ejected in some way.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if a subject-specific command has no
     *    such data objects.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsEjectIcc(CtApiFunctionalUnit nUnit,
        Byte nP2, Byte[] vbCommandDataObjects) {
      return SendBcsCommand(
        BcsCommandBuilder(0x15, nUnit, nP2, vbCommandDataObjects, 0));
    }

    /**
     * Instructs the card terminal to receive the next information data unit
     * sent by the ICC.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if a subject-specific command has no
     *    such data objects.
     * - <code>vbInputData</code> The buffer the card terminal shall return
     *    the information received from the ICC, allocated by the method (or
     *    <code>null</code> ref. if status information only).
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsInput(CtApiFunctionalUnit nUnit, Byte nP2,
        Byte[] vbCommandDataObjects, out Byte[] vbInputData) {
      return SendBcsCommand(
        BcsCommandBuilder(0x16, nUnit, nP2,
          vbCommandDataObjects, 256),
        out vbInputData);
    }

    /**
     * Instructs the card terminal to send the following information data unit
     * to the ICC.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if there are none.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsOutput(CtApiFunctionalUnit nUnit, Byte nP2,
        Byte[] vbCommandDataObjects) {
      return SendBcsCommand(
        BcsCommandBuilder(0x17, nUnit, nP2, vbCommandDataObjects, 0));
    }

    /**
     * Instructs the card terminal to send certain data to the ICC describing
     * a verification procedure.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if a subject-specific command has no
     *    such data objects.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsPerformVerification(CtApiFunctionalUnit nUnit, Byte nP2,
        Byte[] vbCommandDataObjects) {
      return SendBcsCommand(
        BcsCommandBuilder(0x18, nUnit, nP2,
          vbCommandDataObjects, 0));
    }

    /**
     * Instructs a card terminal to modify verification data.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbCommandDataObjects</code> The buffer containing the data
     *    objects to send to the card terminal with this request, or a
     *    <code>null</code> reference if a subject-specific command has no
     *    such data objects.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int BcsModifyVerificationData(CtApiFunctionalUnit nUnit,
        Byte nP2, Byte[] vbCommandDataObjects) {
      return SendBcsCommand(
        BcsCommandBuilder(0x19, nUnit, nP2,
          vbCommandDataObjects, 0));
    }

    /**
     * B1 reset of a functional unit of a card terminal. The card terminal
     * reports the ATR (answer to reset) message of the inserted ICC if
     * available.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <code>nP2</code> The P2 parameter value as specified by BCS.
     * - <code>vbATR</code> The output buffer, allocated by the method, and
     *    filled with the response data, or a <code>null</code> reference if
     *    there is none.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int B1Reset(CtApiFunctionalUnit nUnit, Byte nP2, out Byte[] vbATR) {
      // B1Reset always requests response data, regardless of P2.
      return SendBcsCommand(
        BcsCommandBuilder(0x10, nUnit, nP2, null,
          256),
        out vbATR);
    }

    /**
     * Instructs the card terminal to deactivate the specified integrated
     * circuit (ICC) if present.
     *
     * Parameters:
     * - <code>nUnit</code> identifier of the targetted functional unit.
     * - <return>The status word resulting from the command.</return>
     *
     * AN EXCEPTION WILL BE THROWN IF EXCHANGING THE COMMAND WITH THE CARD
     * TERMINAL ENCOUNTERED AN ERROR.
     *
     * Exceptions to be expected:
     * - {@link ObjectDisposedException} This instance has been disposed.
     * - {@link InvalidOperationException} This instance is currently not
     *     connected to a terminal.
     * - {@link CtApiException} if the operation failed.
     */
    public int B1DeactivateIcc(CtApiFunctionalUnit nUnit) {
      return SendBcsCommand(
        BcsCommandBuilder(0x14, nUnit, 0, null, 0));
    }
  }
}
