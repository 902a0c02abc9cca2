namespace Galvira.SmartCard.PcSc
{
	using System;
	using System.Globalization;
	using System.Security.Permissions;

	/// <summary>
	/// Communication with smart cards over PC/SC.
	/// </summary>
	public class SCardComm : IDisposable
	{
		// PC/SC and Win32 return codes
		private const uint SCARD_E_UNKNOWN_READER = 0x80100009;
		private const uint SCARD_E_SHARING_VIOLATION = 0x8010000B;
		private const uint SCARD_E_PROTO_MISMATCH = 0x8010000F;
		private const uint SCARD_W_REMOVED_CARD = 0x80100069;
		private const uint ERROR_BAD_COMMAND = 22;
		private const uint ERROR_NOT_SUPPORTED = 50;

		// avoid repeated calls to Dispose
		private bool bDisposed;

		// PC/SC resource manager context
		private SCardResourceManager aResourceManager;

		// handle acquired by a connection
		private IntPtr nCardHandle;

		// protocol (T=0 or T=1) established by a connection
		private uint nActiveProtocol;

		// name of the reader the card is connected to
		private string sConnectedReader;

		// transaction flag
		private bool bInTransaction;

		// verification/modification in progress
		private bool bVerifyModifyStarted;

		// reader attributes
		private string sVendorName;
		private string sVendorIFDType;
		private Version aVendorIFDVersion;
		private string sVendorIFDSerialNo;

		// reader properties
		private uint nChannelID;
		private uint nCharacteristics;
		private uint nUserToCardAuthDevice;
		private uint nUserAuthInputDevice;

		// device control feature codes
		private bool bFeatureCodesChecked;
		private int nFeatureVerifyPinStart;
		private int nFeatureVerifyPinFinish;
		private int nFeatureModifyPinStart;
		private int nFeatureModifyPinFinish;
		private int nFeatureGetKeyPressed;
		private int nFeatureVerifyPinDirect;
		private int nFeatureModifyPinDirect;
		private int nFeatureMctReaderDirect;
		private int nFeatureMctUniversal;
		private int nFeatureIfdPinProp;
		private int nFeatureAbort;
		private int nFeatureSetSpeMessage;
		private int nFeatureVerifyPinDirectAppID;
		private int nFeatureModifyPinDirectAppID;
		private int nFeatureWriteDisplay;
		private int nFeatureGetKey;
		private int nFeatureIfdDisplayProperties;
		private int nFeatureGetTlvProperties;
		private int nFeatureCcidEscCommand;

		// PIN properties
		private bool bPinPropReady;
		private ushort sPinProperties;
		private byte bPinPropEntryValidationCondition;
		private byte bPinPropTimeOut2;

		/// <summary>
		/// Builds a smart card I/O control code from a function code.
		/// </summary>
		/// <param name="nFunctionCode">
		/// The function code.
		/// </param>
		/// <returns>
		/// The I/O control code.
		/// </returns>
		public static int SCardCtlCode(int nFunctionCode)
		{
			// The function code is shifted left by two and OR-ed into the high word 0x31. For
			// example, 3400 becomes 0x310000 | 0x3520 = 0x313520.
			return 0x310000 | nFunctionCode << 2;
		}

		/// <summary>
		/// Constructs a connection to a smart card.
		/// </summary>
		/// <param name="aResourceManager">
		/// A resource manager context.
		/// </param>
		public SCardComm(SCardResourceManager aResourceManager)
		{
			if (aResourceManager == null)
				throw new ArgumentNullException();
			
			this.aResourceManager = aResourceManager;
			nCardHandle = IntPtr.Zero;
			nActiveProtocol = 0;
			sConnectedReader = null;
			bInTransaction = false;
			bVerifyModifyStarted = false;
			ClearProperties();
		}

		/// <summary>
		/// Deconstructs the connection to the smart card.
		/// </summary>
		~SCardComm()
		{
			Dispose(false);
		}

		/// <summary>
		/// Disposes all resources associated with the object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes resources associated with the object.
		/// </summary>
		/// <param name="bDisposing">
		/// True if called from Dispose, false if called from the finalizer.
		/// </param>
		[System.Security.SecuritySafeCritical]
		private void Dispose(bool bDisposing)
		{
			if (bDisposed)
				return;

			// Unmanaged cleanup runs both from Dispose and from the finalizer; bDisposing is not
			// used to skip it.
			if (nCardHandle != IntPtr.Zero)
			{
				SecurityPermission anUnmanagedCodePermission
					= new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
				anUnmanagedCodePermission.Assert();
				
				// abort a started PIN entry
				if (bVerifyModifyStarted && nFeatureAbort != 0)
				{
					byte[] vbOutBuffer;
					Control(nFeatureAbort, null, out vbOutBuffer);
					bVerifyModifyStarted = false;
				}

				// end transaction if pending
				if (bInTransaction)
				{
					NativeMethods.SCardEndTransaction(nCardHandle, 0);
					bInTransaction = false;
				}

				// disconnect from card
				NativeMethods.SCardDisconnect(nCardHandle, (uint) SCardDisposition.EjectCard);
				nCardHandle = IntPtr.Zero;
				nActiveProtocol = 0;
				sConnectedReader = null;
			}

			// This is set even when no handle was open, so any later public call throws
			// ObjectDisposedException.
			bDisposed = true;
			aResourceManager = null;
			ClearProperties();
		}
		
		/// <summary>
		/// Clears the reader attributes, properties and I/O control codes.
		/// </summary>
		private void ClearProperties()
		{
			sVendorName = null;
			sVendorIFDType = null;
			aVendorIFDVersion = null;
			sVendorIFDSerialNo = null;
			nChannelID = 0;
			nCharacteristics = 0;
			nUserToCardAuthDevice = 0;
			nUserAuthInputDevice = 0;
			bFeatureCodesChecked = false;
			nFeatureVerifyPinStart = 0;
			nFeatureVerifyPinFinish = 0;
			nFeatureModifyPinStart = 0;
			nFeatureModifyPinFinish = 0;
			nFeatureGetKeyPressed = 0;
			nFeatureVerifyPinDirect = 0;
			nFeatureModifyPinDirect = 0;
			nFeatureMctReaderDirect = 0;
			nFeatureMctUniversal = 0;
			nFeatureIfdPinProp = 0;
			nFeatureAbort = 0;
			nFeatureSetSpeMessage = 0;
			nFeatureVerifyPinDirectAppID = 0;
			nFeatureModifyPinDirectAppID = 0;
			nFeatureWriteDisplay = 0;
			nFeatureGetKey = 0;
			nFeatureIfdDisplayProperties = 0;
			nFeatureGetTlvProperties = 0;
			nFeatureCcidEscCommand = 0;
			bPinPropReady = false;
			sPinProperties = 0;
			// 7 is the default entry validation condition reported when the reader supplies no PIN
			// properties.
			bPinPropEntryValidationCondition = 7;
			bPinPropTimeOut2 = 0;
		}

		/// <summary>
		/// Gets a value indicating whether the connection to the smart card
		/// is part of a transaction.
		/// </summary>
		public bool InTransaction
		{
			get
			{
				return bInTransaction;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the object is connected to a
		/// smart card.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return sConnectedReader != null;
			}
		}

		/// <summary>
		/// Gets the name of the reader the card is connected to.
		/// </summary>
		public string ConnectedReader
		{
			get
			{
				return sConnectedReader;
			}
		}
		
		/// <summary>
		/// Attempts to connect to a smart card.
		/// </summary>
		/// <param name="sReader">
		/// A reader name.
		/// </param>
		/// <param name="nAccessMode">
		/// The access mode with which the connection shall be established.
		/// </param>
		/// <param name="nPreferredProtocols">
		/// The preferred protocols with which the connection shall be
		/// established.
		/// </param>
		/// <returns>
		/// True if the connection was established, otherwise false.
		/// </returns>
		[System.Security.SecuritySafeCritical]
		public bool Connect(string sReader, SCardAccessMode nAccessMode,
			SCardProtocolIdentifiers nPreferredProtocols)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle != IntPtr.Zero)
				throw new InvalidOperationException();
			if (aResourceManager.Context == IntPtr.Zero)
				throw new InvalidOperationException();
			if (sConnectedReader != null)
				throw new InvalidOperationException();
			
			// connect with card through PC/SC
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			uint nReturnCode = NativeMethods.SCardConnect(aResourceManager.Context, sReader,
				(uint) nAccessMode, (uint) nPreferredProtocols, out nCardHandle, out nActiveProtocol);
			// The handle and protocol are written by SCardConnect even on failure; the reader name
			// is recorded only on success.
			if (nReturnCode == 0)
			{
				// connection successful
				sConnectedReader = sReader;
				return true;
			}
			
			// the reader is unknown, the card was removed or it is used
			// by another application
			if (nReturnCode == SCARD_E_UNKNOWN_READER)
				return false;
			if (nReturnCode == SCARD_W_REMOVED_CARD)
				return false;
			if (nReturnCode == SCARD_E_SHARING_VIOLATION)
				return false;
			
			// none of the preferred protocols is supported by the card
			if (nReturnCode == SCARD_E_PROTO_MISMATCH)
			{
				// On protocol mismatch, the logged text names a different code than the one
				// actually checked.
				LogHelper.WriteLine("Connect exception: SCARD_W_RESET_CARD");
				return false;
			}
			
			// something in our implementation went really wrong
			SCardException.ThrowExceptionFor(nReturnCode);
			throw new InvalidProgramException(); // NoCS
		}
		
		/// <summary>
		/// Reconnects to the smart card using a different mode of access
		/// or preferred protocol. This method can also be used to reset
		/// the smart card.
		/// </summary>
		/// <param name="nAccessMode">
		/// The new mode of access that this application is requesting
		/// from the connection to the smart card.
		/// </param>
		/// <param name="nPreferredProtocols">
		/// The new set of preferred protocols.
		/// </param>
		/// <param name="nInitialization">
		/// Specifies what should be done with the smart card when the
		/// connection is opened.
		/// </param>
		/// <returns>
		/// True if the reconnecting was successfull, otherwise false.
		/// </returns>
		[System.Security.SecuritySafeCritical]
		public bool Reconnect(SCardAccessMode nAccessMode,
			SCardProtocolIdentifiers nPreferredProtocols,
			SCardDisposition nInitialization)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero)
				throw new InvalidOperationException();
			if (sConnectedReader == null)
				throw new InvalidOperationException();
			// EjectCard is not accepted as the initialization action for a reconnect.
			if (nInitialization == SCardDisposition.EjectCard)
				throw new ArgumentException();
			
			// reconnect with card through PC/SC
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			// The protocol is reset first so that a failed reconnect does not leave the old
			// protocol in place; Transmit refuses to send while it is zero.
			nActiveProtocol = 0;
			uint nReturnCode = NativeMethods.SCardReconnect(nCardHandle, (uint) nAccessMode,
				(uint) nPreferredProtocols, (uint) nInitialization,
				out nActiveProtocol);
			if (nReturnCode == 0)
				return true;
			
			// card was removed during reconnecting
			if (nReturnCode == SCARD_W_REMOVED_CARD)
			{
				sConnectedReader = null;
				return false;
			}
			
			// something in our implementation went horribly wrong
			SCardException.ThrowExceptionFor(nReturnCode);
			throw new InvalidProgramException(); // NoCS
		}

		/// <summary>
		/// Disconnects from the smart card.
		/// </summary>
		/// <param name="nDisposition">
		/// Specifies what should be done with the smart card when the
		/// connection is closed.
		/// </param>
		[System.Security.SecuritySafeCritical]
		public void Disconnect(SCardDisposition nDisposition)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero)
				throw new InvalidOperationException();
			if (sConnectedReader == null)
				throw new InvalidOperationException();
			
			// disconnect from smart card through PC/SC
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			uint nReturnCode = NativeMethods.SCardDisconnect(nCardHandle,
				(uint) nDisposition);
			// Local state is cleared before the return code is checked, so the object counts as
			// disconnected even when SCardDisconnect fails and this method throws.
			nCardHandle = IntPtr.Zero;
			nActiveProtocol = 0;
			sConnectedReader = null;
			bInTransaction = false;
			bVerifyModifyStarted = false;
			ClearProperties();
			if (nReturnCode != 0)
				SCardException.ThrowExceptionFor(nReturnCode);
		}
		
		/// <summary>
		/// Retrieves status information about a smart card and its reader.
		/// </summary>
		/// <returns>
		/// The state of the card reader reader when the status was
		/// retrieved.
		/// </returns>
		public SCardReaderState Status()
		{
			byte[] vbDiscard;
			return Status(out vbDiscard);
		}

		/// <summary>
		/// Retrieves status information about a smart card and its reader.
		/// </summary>
		/// <param name="vbATR">
		/// The ATR retrieved from the card.
		/// </param>
		/// <returns>
		/// The state of the card reader reader when the status was
		/// retrieved.
		/// </returns>
		[System.Security.SecuritySafeCritical]
		public SCardReaderState Status(out byte[] vbATR)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			// When no ATR is reported, vbATR stays null. The ATR buffer holds up to 33 bytes.
			vbATR = null;
			
			// get status of the connected reader
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			System.Text.StringBuilder aReaderName = new
				System.Text.StringBuilder(256);
			uint nReaderNameLength = (uint) aReaderName.Capacity;
			uint nReaderState, nProtocolID;
			byte[] vbAtrWithTrailingZeros = new byte[33];
			uint nAtrLength = (uint) vbAtrWithTrailingZeros.Length;
			uint nReturnCode = NativeMethods.SCardStatus(nCardHandle,
				aReaderName, ref nReaderNameLength,
				out nReaderState, out nProtocolID, vbAtrWithTrailingZeros,
				ref nAtrLength);
			if (nReturnCode != 0)
				SCardException.ThrowExceptionFor(nReturnCode);
			if (nAtrLength > 0)
			{
				vbATR = new byte[nAtrLength];
				Buffer.BlockCopy(vbAtrWithTrailingZeros, 0, vbATR, 0,
					(int) nAtrLength);
			}

			return (SCardReaderState) nReaderState;
		}
		
		/// <summary>
		/// Establishes exclusive access to the smart card.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		public void BeginTransaction()
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero)
				throw new InvalidOperationException();
			if (sConnectedReader == null)
				throw new InvalidOperationException();
				
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			uint nReturnCode = NativeMethods.SCardBeginTransaction(nCardHandle);
			if (nReturnCode != 0)
				SCardException.ThrowExceptionFor(nReturnCode);
			bInTransaction = true;
		}

		/// <summary>
		/// Concludes a transaction with the smart card.
		/// </summary>
		/// <param name="nDisposition">
		/// Specifies what should be done with the smart card when the transaction
		/// is concluded.
		/// </param>
		[System.Security.SecuritySafeCritical]
		public void EndTransaction(SCardDisposition nDisposition)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			// With no connection, the flag is simply cleared and no exception is thrown.
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
			{
				bInTransaction = false;
				return;
			}
			if (!bInTransaction)
				throw new InvalidOperationException();
			
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			uint nReturnCode = NativeMethods.SCardEndTransaction(nCardHandle, (uint) nDisposition);
			if (nReturnCode != 0)
				SCardException.ThrowExceptionFor(nReturnCode);
			bInTransaction = false;
		}

		/// <summary>
		/// Transmits a command to the smart card without PinVerify or
		/// ModifyPin property.
		/// </summary>
		/// <param name="vbSendBuffer">
		/// The command to the sent to the card.
		/// </param>
		/// <param name="vbRecvBuffer">
		/// The answer received from the card.
		/// </param>
		[System.Security.SecuritySafeCritical]
		public void Transmit(byte[] vbSendBuffer, out byte[] vbRecvBuffer)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
				throw new InvalidOperationException();
			if (nActiveProtocol == 0)
				throw new InvalidOperationException();
				
			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();

			// send command to card
			NativeMethods.IoRequest aSendIO = new NativeMethods.IoRequest();
			aSendIO.nProtocol = nActiveProtocol;
			aSendIO.nLength = (uint) System.Runtime.InteropServices.Marshal.SizeOf(aSendIO);
			NativeMethods.IoRequest aRecvIO = new NativeMethods.IoRequest();
			aRecvIO.nProtocol = nActiveProtocol;
			aRecvIO.nLength = (uint) System.Runtime.InteropServices.Marshal.SizeOf(aRecvIO);
			// The receive buffer is sized for 65536 data bytes plus a 2-byte status word.
			byte[] vbRecvBufferWithExtraSpaceSW = new byte[65536+2];
			uint nRecvBufferSWLength = (uint) vbRecvBufferWithExtraSpaceSW.Length;
			uint nReturnCode = NativeMethods.SCardTransmit(nCardHandle,
				aSendIO, vbSendBuffer, (uint) vbSendBuffer.Length,
				aRecvIO, vbRecvBufferWithExtraSpaceSW, ref nRecvBufferSWLength);
			if (nReturnCode != 0)
			{
				SCardException.ThrowExceptionFor(nReturnCode);
				throw new InvalidProgramException(); // NoCS
			}
			
			// create buffer for return value
			if (nRecvBufferSWLength == 1 && vbRecvBufferWithExtraSpaceSW[0] == 0x1C)
			{
				// correct single byte return value '1C' into '6480'
				vbRecvBufferWithExtraSpaceSW[0] = 0x64;
				vbRecvBufferWithExtraSpaceSW[1] = 0x80;
				nRecvBufferSWLength = 2;
			}
			vbRecvBuffer = new byte[nRecvBufferSWLength];
			
			// copy PCSC output array to out parameter
			Buffer.BlockCopy(vbRecvBufferWithExtraSpaceSW, 0, vbRecvBuffer, 0,
				(int) nRecvBufferSWLength);
		}

		/// <summary>
		/// Sends a control command to the smart card.
		/// </summary>
		/// <param name="nControlCode">
		/// A control code for the operation. This value identifies the
		/// specific operation to be performed.
		/// </param>
		/// <param name="vbInBuffer">
		/// A buffer that contains the data required to perform the
		/// operation. This parameter can be null.
		/// </param>
		/// <param name="vbOutBuffer">
		/// A buffer that receives the operation's output data, or null if
		/// no data was returned.
		/// </param>
		[System.Security.SecuritySafeCritical]
		public void Control(int nControlCode,
			byte[] vbInBuffer, out byte[] vbOutBuffer)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
				throw new InvalidOperationException();

			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();

			// call control function
			byte[] vbOutBufferWithExtraSpaceSW = new byte[1024];
			uint nInBufferSize = (uint) (vbInBuffer != null ? vbInBuffer.Length : 0);
			uint nOutBufferSizeWithSW = (uint) vbOutBufferWithExtraSpaceSW.Length;
			uint nReturnedBytes = 0;
			uint nReturnCode = NativeMethods.SCardControl(nCardHandle,
				(uint) nControlCode, vbInBuffer, nInBufferSize,
				vbOutBufferWithExtraSpaceSW, nOutBufferSizeWithSW, out nReturnedBytes);
			if (nReturnCode != 0)
			{
				SCardException.ThrowExceptionFor(nReturnCode);
				throw new InvalidProgramException(); // NoCS
			}
			// Zero returned bytes is reported as a null output, so callers must test for null
			// rather than for an empty array.
			if (nReturnedBytes == 0)
			{
				vbOutBuffer = null;
				return;
			}

			// copy PCSC output array to out parameter
			vbOutBuffer = new byte[(int) nReturnedBytes];
			Buffer.BlockCopy(vbOutBufferWithExtraSpaceSW, 0, vbOutBuffer, 0,
				(int) nReturnedBytes);
		}

		/// <summary>
		/// Gets an attribute of the card reader.
		/// </summary>
		/// <param name="nTag">
		/// A reader attribute or property tag.
		/// </param>
		/// <param name="vbValue">
		/// The attribute or property value.
		/// </param>
		/// <returns>
		/// True if the attribute or property is available, otherwise false.
		/// </returns>
		[System.Security.SecuritySafeCritical]
		public bool GetReaderCapabilities(SCardReaderCapability nTag, out byte[] vbValue)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
				throw new InvalidOperationException();

			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			
			anUnmanagedCodePermission.Assert();
			// Attribute values longer than 512 bytes do not fit this buffer. Every non-zero return
			// code is reported as "not available" instead of throwing.
			byte[] vbAttr = new byte[512];
			uint nLen = (uint) vbAttr.Length;
			uint nReturnCode = NativeMethods.SCardGetAttrib(nCardHandle,
				(uint) nTag, vbAttr, ref nLen);
			if (nReturnCode == 0)
			{
				vbValue = new byte[nLen];
				Buffer.BlockCopy(vbAttr, 0, vbValue, 0, (int) nLen);
				return true;
			}
			
			// the attribute is not available
			vbValue = null;
			return false;
		}

		/// <summary>
		/// Gets a string attribute of the card reader.
		/// </summary>
		/// <param name="nTag">
		/// A reader attribute or property tag.
		/// </param>
		/// <returns>
		/// The attribute or property value or an empty string if it
		/// is not available.
		/// </returns>
		public string GetReaderCapabilitiesString(SCardReaderCapability nTag)
		{
			string sValue = "";
			byte[] vbValue;
			if (GetReaderCapabilities(nTag, out vbValue))
			{
				int nLength = vbValue.Length;
				// One trailing NUL terminator is dropped before decoding with code page 1252.
				if (nLength > 0 && vbValue[nLength-1] == 0)
					nLength--;
				sValue = System.Text.Encoding.GetEncoding(1252).GetString(
					vbValue, 0, nLength);
				if (sValue == null)
					return "";
				if (sValue == "null")
					return "";
				// Values of fewer than two characters, and the literal text "null", are treated as
				// empty.
				if (sValue.Length < 2)
					return "";
				return sValue;
			}
			return sValue;
		}

		/// <summary>
		/// Gets an integer attribute of the card reader.
		/// </summary>
		/// <param name="nTag">
		/// A reader attribute or property tag.
		/// </param>
		/// <param name="nDefaultValue">
		/// The default value.
		/// </param>
		/// <returns>
		/// The attribute or property value or the default value if it
		/// is not available.
		/// </returns>
		public int GetReaderCapabilitiesInteger(SCardReaderCapability nTag, int nDefaultValue)
		{
			byte[] vbValue;
			if (!GetReaderCapabilities(nTag, out vbValue))
				return nDefaultValue;
			// Values shorter than four bytes fall back to the default. Longer values are read from
			// their first four bytes in little-endian order.
			if (vbValue.Length < 4)
				return nDefaultValue;
			return BitConverter.ToInt32(vbValue, 0);
		}
		
		/// <summary>
		/// Gets a byte attribute of the card reader.
		/// </summary>
		/// <param name="nTag">
		/// A reader attribute or property tag.
		/// </param>
		/// <returns>
		/// The attribute or property value or -1 if it is not available.
		/// </returns>
		public int GetReaderCapabilitiesByte(SCardReaderCapability nTag)
		{
			byte[] vbValue;
			if (!GetReaderCapabilities(nTag, out vbValue))
				return -1;
			if (vbValue.Length < 1)
				return -1;
			return vbValue[0];
		}

		/// <summary>
		/// Sets an attribute of the card reader.
		/// </summary>
		/// <param name="nTag">
		/// A reader attribute or property tag.
		/// </param>
		/// <param name="vbValue">
		/// The attribute or property value.
		/// </param>
		/// <returns>
		/// True if the attribute or property could be set, otherwise false.
		/// </returns>
		[System.Security.SecuritySafeCritical]
		public bool SetReaderCapabilities(SCardReaderCapability nTag, byte[] vbValue)
		{
			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
				throw new InvalidOperationException();

			SecurityPermission anUnmanagedCodePermission = new
				SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			anUnmanagedCodePermission.Assert();
			uint nReturnCode = NativeMethods.SCardSetAttrib(nCardHandle, (uint) nTag,
				vbValue, (uint) vbValue.Length);
			if (nReturnCode == 0)
				return true;
			// "Not supported" and "bad command" return false; every other error throws.
			if (nReturnCode == ERROR_NOT_SUPPORTED)
				return false;
			if (nReturnCode == ERROR_BAD_COMMAND)
				return false;
			SCardException.ThrowExceptionFor(nReturnCode);
			throw new InvalidProgramException(); // NoCS
		}

		/// <summary>
		/// Gets the active protocol of the connection to the smart card.
		/// </summary>
		public SCardProtocolIdentifiers ActiveProtocol
		{
			get
			{
				return (SCardProtocolIdentifiers) nActiveProtocol;
			}
		}

		/// <summary>
		/// Gets the name of the smart card reader vendor.
		/// </summary>
		public string VendorName
		{
			get
			{
				if (sVendorName == null)
					sVendorName = GetReaderCapabilitiesString(
						SCardReaderCapability.VendorName);
				return sVendorName;
			}
		}

		/// <summary>
		/// Gets the vendor-supplied interface device type (model designation
		/// of the reader).
		/// </summary>
		public string VendorIFDType
		{
			get
			{
				if (sVendorIFDType == null)
					sVendorIFDType = GetReaderCapabilitiesString(
						SCardReaderCapability.VendorIFDType);
				return sVendorIFDType;
			}
		}

		/// <summary>
		/// Gets the vendor-supplied interface device version (DWORD in the
		/// form 0xMMmmbbbb where MM = major version, mm = minor version,
		/// and bbbb = build number).
		/// </summary>
		public Version VendorIFDVersion
		{
			get
			{
				if (aVendorIFDVersion == null)
				{
					int nVersion = GetReaderCapabilitiesInteger(
						SCardReaderCapability.VendorIFDVersion, -1);
					// Zero and negative values, including the -1 default, leave the version null,
					// so the attribute is queried again on the next read. For example, 0x01020003
					// gives 1.2.3.
					if (nVersion > 0)
					{
						int nVerHi = (nVersion >> 24) & 0xff;
						int nVerLo = (nVersion >> 16) & 0xff;
						int nBuild = nVersion & 0xffff;
						aVendorIFDVersion = new Version(nVerHi, nVerLo, nBuild);
					}
				}
				return aVendorIFDVersion;
			}
		}

		/// <summary>
		/// Gets the vendor-supplied interface device serial number.
		/// </summary>
		public string VendorIFDSerialNo
		{
			get
			{
				if (sVendorIFDSerialNo == null)
					sVendorIFDSerialNo  = GetReaderCapabilitiesString(
						SCardReaderCapability.VendorIFDSerialNo);
				return sVendorIFDSerialNo;
			}
		}

		/// <summary>
		/// Gets the channel type.
		/// </summary>
		public SCardChannelType ChannelType
		{
			get
			{
				// Zero serves as the "not read" marker, so a reader that reports channel ID 0 is
				// queried again on every access.
				if (nChannelID == 0)
					nChannelID = (uint) GetReaderCapabilitiesInteger(
						SCardReaderCapability.ChannelID, 0);
				// The high word of the channel ID is the type and the low word is the number; for
				// example, 0x00200001 gives type 0x20 and number 1.
				return (SCardChannelType)(nChannelID >> 16);
			}
		}

		/// <summary>
		/// Gets the channel number.
		/// </summary>
		public int ChannelNumber
		{
			get
			{
				if (nChannelID == 0)
					nChannelID = (uint) GetReaderCapabilitiesInteger(
						SCardReaderCapability.ChannelID, 0);
				return ((int) nChannelID) & 0xffff;
			}
		}

		/// <summary>
		/// Gets the mechanical characteristics of the card reader.
		/// </summary>
		public SCardMechanicalCharacteristics MechanicalCharacteristics
		{
			get
			{
				// Zero is the "not read" marker here as well, so a zero value is fetched again
				// each time.
				if (nCharacteristics == 0)
					nCharacteristics = (uint) GetReaderCapabilitiesInteger(
						SCardReaderCapability.Characteristics, 0);
				return (SCardMechanicalCharacteristics) nCharacteristics;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the reader is a
		/// REINER SCT smart card reader.
		/// </summary>
		public bool IsReinerSCT
		{
			get
			{
				if (sConnectedReader == null)
					return false;
				// The match is on the reader name prefix "AlcorMicro", not on "REINER SCT"; this
				// same test makes CheckFeatureCodes skip feature discovery.
				return sConnectedReader.StartsWith("AlcorMicro");
			}
		}

		/// <summary>
		/// Gets a value indicating whether the reader is an Omnikey smart
		/// card reader.
		/// </summary>
		public bool IsOmnikey
		{
			get
			{
				if (sConnectedReader == null)
					return false;
				return sConnectedReader.Contains("OMNIKEY CardMan");
			}
		}

		/// <summary>
		/// Gets the authentication device type from the driver's perspective.
		/// </summary>
		public SCardAuthDevices UserToCardAuthDevice
		{
			get
			{
				if (nUserToCardAuthDevice == 0)
					nUserToCardAuthDevice = (uint) GetReaderCapabilitiesInteger(
						SCardReaderCapability.UserToCardAuthDevice, 0);
				return (SCardAuthDevices) nUserToCardAuthDevice;
			}
		}

		/// <summary>
		/// Gets the actual authentication device type from the user's
		/// perspective.
		/// </summary>
		public SCardAuthDevices UserAuthInputDevice
		{
			get
			{
				if (nUserAuthInputDevice == 0)
					nUserAuthInputDevice = (uint) GetReaderCapabilitiesInteger(
						SCardReaderCapability.UserAuthInputDevice, 0);
				return (SCardAuthDevices) nUserAuthInputDevice;
			}
		}

		/// <summary>
		/// Gets a value indicating whether a PIN is requested from or by
		/// the user.
		/// </summary>
		public bool VerifyModifyStarted
		{
			get
			{
				return bVerifyModifyStarted;
			}
		}

		/// <summary>
		/// Gets the I/O control code for the verification start command.
		/// </summary>
		public int FeatureVerifyPinStart
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureVerifyPinStart;
			}
		}

		/// <summary>
		/// Gets the I/O control code for the verification finish command.
		/// </summary>
		public int FeatureVerifyPinFinish
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureVerifyPinFinish;
			}
		}

		/// <summary>
		/// Gets the I/O control code for the modification start command.
		/// </summary>
		public int FeatureModifyPinStart
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureModifyPinStart;
			}
		}

		/// <summary>
		/// Gets the I/O control code for the modification finish command.
		/// </summary>
		public int FeatureModifyPinFinish
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureModifyPinFinish;
			}
		}

		/// <summary>
		/// Gets the I/O control code for the key pressed retrieval command.
		/// </summary>
		public int FeatureGetKeyPressed
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureGetKeyPressed;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the direct verification command.
		/// </summary>
		public int FeatureVerifyPinDirect
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureVerifyPinDirect;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the direct modification command.
		/// </summary>
		public int FeatureModifyPinDirect
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureModifyPinDirect;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the MCT reader direct command.
		/// </summary>
		public int FeatureMctReaderDirect
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureMctReaderDirect;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the MCT universal command.
		/// </summary>
		public int FeatureMctUniversal
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureMctUniversal;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the PIN properties retrieval command.
		/// </summary>
		public int FeatureIfdPinProp
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureIfdPinProp;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the PIN pad abort command.
		/// </summary>
		public int FeatureAbort
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureAbort;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the set SPE message command.
		/// </summary>
		public int FeatureSetSpeMessage
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureSetSpeMessage;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the direct verification command
		/// with application identifier.
		/// </summary>
		public int FeatureVerifyPinDirectAppId
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureVerifyPinDirectAppID;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the direct modification command
		/// with application identifier.
		/// </summary>
		public int FeatureModifyPinDirectAppId
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureModifyPinDirectAppID;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the write display command.
		/// </summary>
		public int FeatureWriteDisplay
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureWriteDisplay;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the get key command.
		/// </summary>
		public int FeatureGetKey
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureGetKey;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the IFD display properties command.
		/// </summary>
		public int FeatureIfdDisplayProperties
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureIfdDisplayProperties;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the GetTLV properties command.
		/// </summary>
		public int FeatureGetTlvProperties
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureGetTlvProperties;
			}
		}
		
		/// <summary>
		/// Gets the I/O control code for the CCID escape command.
		/// </summary>
		public int FeatureCcidEscCommand
		{
			get
			{
				CheckFeatureCodes();
				return nFeatureCcidEscCommand;
			}
		}

		/// <summary>
		/// Starts a verification of the PIN.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		public void VerifyPinStart(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bEntryValidationCondition, byte[] vbData)
		{
			if (aPinBlock == null)
				throw new ArgumentNullException();
			if (vbData == null)
				throw new ArgumentNullException();

			CheckFeatureCodes();
			if (nFeatureVerifyPinStart == 0)
				throw new NotSupportedException(ExceptionMessage.sVerifyPinStartNotSupported);

			byte[] vbInBuffer = BuildStructureVerify(aPinBlock,
				bTimeOut, bTimeOut2, bEntryValidationCondition, vbData);
			byte[] vbOutBuffer;
			Control(nFeatureVerifyPinStart, vbInBuffer, out vbOutBuffer);
			// The flag is set only after the start request succeeds, so Dispose sends an abort
			// only for an entry that actually began.
			bVerifyModifyStarted = true;
		}
		
		/// <summary>
		/// Starts a modification of the PIN.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bInsertionOffsetOld">
		/// Insertion position offset for the old PIN.
		/// </param>
		/// <param name="bInsertionOffsetNew">
		/// Insertion position offset for the new PIN.
		/// </param>
		/// <param name="bConfirmPIN">
		/// Flags governing need for PIN confirmation.
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		public void ModifyPinStart(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bInsertionOffsetOld,
			byte bInsertionOffsetNew, byte bConfirmPIN,
			byte bEntryValidationCondition, byte[] vbData)
		{
			if (aPinBlock == null)
				throw new ArgumentNullException();
			if (vbData == null)
				throw new ArgumentNullException();

			CheckFeatureCodes();
			if (nFeatureModifyPinStart == 0)
				throw new NotSupportedException(ExceptionMessage.sModifyPinStartNotSupported);

			byte[] vbInBuffer = BuildStructureModify(aPinBlock,
				bTimeOut, bTimeOut2, bInsertionOffsetOld, bInsertionOffsetNew,
				bConfirmPIN, bEntryValidationCondition, vbData);
			// The flag is set before the control call here, unlike VerifyPinStart, so a start that
			// throws still counts as started and Dispose will try to abort it.
			bVerifyModifyStarted = true;
			byte[] vbOutBuffer;
			Control(nFeatureModifyPinStart, vbInBuffer, out vbOutBuffer);
		}
		
		/// <summary>
		/// Gets the native PCSC smart card handle.
		/// </summary>
		/// <remarks>
		/// This property is required to call the native PCSC methods SCardGetAttrib
		/// and SCardSetAttrib.
		/// </remarks>
		public IntPtr NativePcscCardHandle
		{
			get
			{
				return nCardHandle;
			}
		}
		
		/// <summary>
		/// Finishes a verification of the PIN.
		/// </summary>
		public int VerifyPinFinish()
		{
			CheckFeatureCodes();
			if (nFeatureVerifyPinFinish == 0)
				throw new NotSupportedException(ExceptionMessage.sVerifyPinFinishNotSupported);

			// The started flag is cleared before the control call, so a failing finish never
			// leaves Dispose trying to abort.
			bVerifyModifyStarted = false;
			byte[] vbOutBuffer;
			Control(nFeatureVerifyPinFinish, null, out vbOutBuffer);
			// Any reply other than exactly two bytes is reported as status word 0x6B80. Otherwise
			// the two bytes are combined big endian, so 90 00 becomes 0x9000.
			if (vbOutBuffer == null || vbOutBuffer.Length != 2)
				return 0x6B80;
			return (vbOutBuffer[0] << 8) + vbOutBuffer[1];
		}

		/// <summary>
		/// Finishes a modification of the PIN.
		/// </summary>
		public int ModifyPinFinish()
		{
			CheckFeatureCodes();
			if (nFeatureModifyPinFinish == 0)
				throw new NotSupportedException(ExceptionMessage.sModifyPinFinishNotSupported);

			byte[] vbOutBuffer;
			Control(nFeatureModifyPinFinish, null, out vbOutBuffer);
			bVerifyModifyStarted = false;
			if (vbOutBuffer == null || vbOutBuffer.Length != 2)
				return 0x6B80;
			return (vbOutBuffer[0] << 8) + vbOutBuffer[1];
		}
		
		/// <summary>
		/// Gets the last key pressed by the user.
		/// </summary>
		public byte GetKeyPressed()
		{
			CheckFeatureCodes();
			if (nFeatureGetKeyPressed == 0)
				throw new NotSupportedException(ExceptionMessage.sGetKeyPressedNotSupported);

			byte[] vbOutBuffer;
			Control(nFeatureGetKeyPressed, null, out vbOutBuffer);
			if (vbOutBuffer == null || vbOutBuffer.Length != 1)
				return 0;
			return vbOutBuffer[0];
		}
		
		/// <summary>
		/// Aborts a PIN entry.
		/// </summary>
		public void Abort()
		{
			CheckFeatureCodes();
			if (nFeatureAbort == 0)
				throw new NotSupportedException(ExceptionMessage.sAbortNotSupported);

			bVerifyModifyStarted = false;
			byte[] vbOutBuffer;
			Control(nFeatureAbort, null, out vbOutBuffer);
		}

		/// <summary>
		/// Perform the verification using a secure pin pad entry device.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		/// <returns>
		/// The status word returned by the reader.
		/// </returns>
		public int VerifyPinDirect(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bEntryValidationCondition, byte[] vbData)
		{
			if (aPinBlock == null)
				throw new ArgumentNullException();
			if (vbData == null)
				throw new ArgumentNullException();

			CheckFeatureCodes();
			if (nFeatureVerifyPinDirect == 0)
				throw new NotSupportedException(ExceptionMessage.sVerifyPinDirectNotSupported);

			// build feature request
			byte[] vbInBuffer = BuildStructureVerify(aPinBlock,
				bTimeOut, bTimeOut2, bEntryValidationCondition, vbData);
			byte[] vbOutBuffer;
			Control(nFeatureVerifyPinDirect, vbInBuffer, out vbOutBuffer);
			if (vbOutBuffer == null || vbOutBuffer.Length != 2)
				return 0x6B80;
			return (vbOutBuffer[0] << 8) + vbOutBuffer[1];
		}

		/// <summary>
		/// Perform the modification using a secure pin pad entry device.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bInsertionOffsetOld">
		/// Insertion position offset for the old PIN.
		/// </param>
		/// <param name="bInsertionOffsetNew">
		/// Insertion position offset for the new PIN.
		/// </param>
		/// <param name="bConfirmPIN">
		/// Flags governing need for PIN confirmation.
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		/// <returns>
		/// The status word returned by the reader.
		/// </returns>
		public int ModifyPinDirect(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bInsertionOffsetOld,
			byte bInsertionOffsetNew, byte bConfirmPIN,
			byte bEntryValidationCondition, byte[] vbData)
		{
			if (aPinBlock == null)
				throw new ArgumentNullException();
			if (vbData == null)
				throw new ArgumentNullException();

			CheckFeatureCodes();
			if (nFeatureModifyPinDirect == 0)
				throw new NotSupportedException(ExceptionMessage.sModifyPinDirectNotSupported);

			// build feature request
			byte[] vbInBuffer = BuildStructureModify(aPinBlock,
				bTimeOut, bTimeOut2, bInsertionOffsetOld, bInsertionOffsetNew,
				bConfirmPIN, bEntryValidationCondition, vbData);
			byte[] vbOutBuffer;
			Control(nFeatureModifyPinDirect, vbInBuffer, out vbOutBuffer);
			if (vbOutBuffer == null || vbOutBuffer.Length != 2)
				return 0x6B80;
			return (vbOutBuffer[0] << 8) + vbOutBuffer[1];
		}

		/// <summary>
		/// Sends an MCT command directly to the reader.
		/// </summary>
		/// <param name="vbMctIn">
		/// The MCT command.
		/// </param>
		/// <returns>
		/// The answer of the reader.
		/// </returns>
		public byte[] MctReaderDirect(byte[] vbMctIn)
		{
			CheckFeatureCodes();
			if (nFeatureMctReaderDirect == 0)
				throw new NotSupportedException(ExceptionMessage.sMctReaderDirectNotSupported);

			byte[] vbOutBuffer;
			Control(nFeatureMctReaderDirect, vbMctIn, out vbOutBuffer);
			return vbOutBuffer;
		}

		/// <summary>
		/// Sends a command APDU through the MCT universal interface.
		/// </summary>
		/// <param name="nSAD">
		/// The source address; receives the source address of the answer.
		/// </param>
		/// <param name="nDAD">
		/// The destination address; receives the destination address of
		/// the answer.
		/// </param>
		/// <param name="vbCmdAPDU">
		/// The command APDU.
		/// </param>
		/// <returns>
		/// The response APDU.
		/// </returns>
		public byte[] MctUniversal(ref byte nSAD, ref byte nDAD, byte[] vbCmdAPDU)
		{
			CheckFeatureCodes();
			if (nFeatureMctUniversal == 0)
				throw new NotSupportedException(ExceptionMessage.sMctUniversalNotSupported);

			// build request: SAD, DAD, length and command
			int nCmdLength = vbCmdAPDU.Length;
			// The request layout is SAD, DAD, a 16-bit little-endian length and the command. For
			// example, a 5-byte APDU gives a 9-byte request whose bytes 2-3 are 05 00.
			byte[] vbInBuffer = new byte[4 + nCmdLength];
			vbInBuffer[0] = nSAD;
			vbInBuffer[1] = nDAD;
			Buffer.BlockCopy(BitConverter.GetBytes((UInt16) nCmdLength),
				0, vbInBuffer, 2, 2);
			Buffer.BlockCopy(vbCmdAPDU, 0, vbInBuffer, 4, nCmdLength);

			byte[] vbOutBuffer;
			Control(nFeatureMctUniversal, vbInBuffer, out vbOutBuffer);
			// A reply shorter than 6 bytes is rejected. The response length is then taken from
			// bytes 2-3, and a length larger than the reply holds makes the block copy throw.
			if (vbOutBuffer == null || vbOutBuffer.Length < 6)
				throw new ApplicationException(ExceptionMessage.sMctUniversalNotSupported);

			// parse answer: SAD, DAD, length and response
			nSAD = vbOutBuffer[0];
			nDAD = vbOutBuffer[1];
			int nRspLength = BitConverter.ToUInt16(vbOutBuffer, 2);
			byte[] vbRspAPDU = new byte[nRspLength];
			Buffer.BlockCopy(vbOutBuffer, 4, vbRspAPDU, 0, nRspLength);
			return vbRspAPDU;
		}

		/// <summary>
		/// Build PIN message structure for verification.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		/// <param name="vbData">
		/// Data or SCARD_SECURE_USE_ABOVE string.
		/// </param>
		/// <returns>
		/// Control buffer data.
		/// </returns>
		private byte[] BuildStructureVerify(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bEntryValidationCondition, byte[] vbData)
		{
			// build PIN_VERIFY_STRUCTURE (19 bytes)
			byte[] vbDataPart = new byte[19 + vbData.Length];
			vbDataPart[0] = bTimeOut;
			vbDataPart[1] = bTimeOut2;
			vbDataPart[2] = aPinBlock.GetPinFormatByte();
			vbDataPart[3] = aPinBlock.GetLengthInfoByte();
			vbDataPart[4] = aPinBlock.GetCharOffsetByte();
			// NbCharMax and NbCharMin are truncated to one byte each.
			vbDataPart[5] = (byte) aPinBlock.NbCharMax;
			vbDataPart[6] = (byte) aPinBlock.NbCharMin;
			vbDataPart[7] = bEntryValidationCondition;
			// Byte 8 is fixed at 1.
			vbDataPart[8] = 1;
			Buffer.BlockCopy(BitConverter.GetBytes((UInt16)
				CultureInfo.CurrentUICulture.LCID), 0, vbDataPart, 9, 2);
			vbDataPart[11] = 0;
			vbDataPart[12] = 0;
			vbDataPart[13] = 0;
			vbDataPart[14] = 0;
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) vbData.Length),
				0, vbDataPart, 15, 4);
			Buffer.BlockCopy(vbData, 0, vbDataPart, 19, vbData.Length);
			return vbDataPart;
		}

		/// <summary>
		/// Build PIN message structure for modification.
		/// </summary>
		/// <param name="aPinBlock">
		/// The block with the PIN data.
		/// </param>
		/// <param name="bTimeOut">
		/// Timeout for the first character (seconds).
		/// </param>
		/// <param name="bTimeOut2">
		/// Timeout between two keys (seconds).
		/// </param>
		/// <param name="bInsertionOffsetOld">
		/// Insertion position offset for the old PIN.
		/// </param>
		/// <param name="bInsertionOffsetNew">
		/// Insertion position offset for the new PIN.
		/// </param>
		/// <param name="bConfirmPIN">
		/// Flags governing need for PIN confirmation.
		/// </param>
		/// <param name="bEntryValidationCondition">
		/// Condition for input completion.
		/// </param>
		/// <param name="vbData">
		/// Data or SCARD_SECURE_USE_ABOVE string.
		/// </param>
		/// <returns>
		/// Control buffer data.
		/// </returns>
		private byte[] BuildStructureModify(SCardPinBlock aPinBlock,
			byte bTimeOut, byte bTimeOut2, byte bInsertionOffsetOld,
			byte bInsertionOffsetNew, byte bConfirmPIN,
			byte bEntryValidationCondition, byte[] vbData)
		{
			// build PIN_MODIFY_STRUCTURE (24 bytes)
			byte[] vbDataPart = new byte[24 + vbData.Length];
			vbDataPart[0] = bTimeOut;
			vbDataPart[1] = bTimeOut2;
			vbDataPart[2] = aPinBlock.GetPinFormatByte();
			vbDataPart[3] = aPinBlock.GetLengthInfoByte();
			vbDataPart[4] = aPinBlock.GetCharOffsetByte();
			vbDataPart[5] = bInsertionOffsetOld;
			vbDataPart[6] = bInsertionOffsetNew;
			vbDataPart[7] = (byte) aPinBlock.NbCharMax;
			vbDataPart[8] = (byte) aPinBlock.NbCharMin;
			vbDataPart[9] = bConfirmPIN;
			vbDataPart[10] = bEntryValidationCondition;
			vbDataPart[11] = 0xff;
			Buffer.BlockCopy(BitConverter.GetBytes((UInt16)
				CultureInfo.CurrentUICulture.LCID), 0, vbDataPart, 12, 2);
			vbDataPart[14] = 0x00;
			vbDataPart[15] = 0x01;
			vbDataPart[16] = 0x02;
			vbDataPart[17] = 0;
			vbDataPart[18] = 0;
			vbDataPart[19] = 0;
			Buffer.BlockCopy(BitConverter.GetBytes((UInt32) vbData.Length),
				0, vbDataPart, 20, 4);
			Buffer.BlockCopy(vbData, 0, vbDataPart, 24, vbData.Length);
			return vbDataPart;
		}
	
		/// <summary>
		/// Gets the number of LCD display LINES.
		/// </summary>
		public int PinPropLcdLayoutLines
		{
			get
			{
				CheckPropertyPin();
				return (sPinProperties >> 8) & 0xff;
			}
		}
		
		/// <summary>
		/// Gets the number of LCD display CHARACTERS/LINE.
		/// </summary>
		public int PinPropLcdLayoutChars
		{
			get
			{
				CheckPropertyPin();
				return sPinProperties & 0xff;
			}
		}
		
		/// <summary>
		/// Gets the default PIN entry validation condition.
		/// </summary>
		public byte PinPropEntryValidationCondition
		{
			get
			{
				CheckPropertyPin();
				return bPinPropEntryValidationCondition;
			}
		}
		
		/// <summary>
		/// Gets a value indicating whether the reader supports a second timeout.
		/// </summary>
		/// <remarks>
		/// If the second timeout is supported, it can be set and it is used
		/// between multiple key strokes.
		/// </remarks>
		public bool PinPropTimeOut2
		{
			get
			{
				CheckPropertyPin();
				return bPinPropTimeOut2 != 0;
			}
		}

		/// <summary>
		/// Determines the device control codes of the reader once.
		/// </summary>
		private void CheckFeatureCodes()
		{
			if (bFeatureCodesChecked)
				return;

			if (bDisposed)
				throw new ObjectDisposedException(ExceptionMessage.sObjectDisposed);

			// check that connection is active
			if (nCardHandle == IntPtr.Zero || sConnectedReader == null)
				throw new InvalidOperationException();

			// Readers whose name starts with "AlcorMicro" skip the feature query entirely, so all
			// their feature codes stay zero.
			if (!IsReinerSCT)
				ReadFeatureCodes();

			// This is set even when reading fails or is skipped, so the query is never repeated
			// until ClearProperties resets it on disconnect or dispose.
			bFeatureCodesChecked = true;
		}

		/// <summary>
		/// Reads the device control codes from the feature list (TLV) of
		/// the reader.
		/// </summary>
		private void ReadFeatureCodes()
		{
			// retrieve the feature list
			byte[] vbOutBuffer;
			try
			{
				// Function 3400 gives the control code 0x313520 (0x310000 | 3400 << 2). Any
				// failure of this request is swallowed, and the reader is then treated as offering
				// no features.
				Control(SCardCtlCode(3400), null, out vbOutBuffer);
			}
			catch (Exception)
			{
				return;
			}
			if (vbOutBuffer == null)
				return;

			// each entry consists of tag, length and a four byte control code
			for (int nn = 0; nn + 6 <= vbOutBuffer.Length; nn += 6)
			{
				byte bTag = vbOutBuffer[nn];
				// Byte 1 of each entry is the length and is not checked, so every value is taken
				// as four bytes. For example, bytes 42 00 31 00 read little endian give
				// 0x00310042.
				int nControlCode = vbOutBuffer[nn + 2] +
					(vbOutBuffer[nn + 3] << 8) +
					(vbOutBuffer[nn + 4] << 16) +
					(vbOutBuffer[nn + 5] << 24);
				// control codes not recognized in little endian order are
				// read in big endian order
				if ((nControlCode & 0xffff0000L) != 0x310000L &&
					(nControlCode & 0xffff0000L) != 0x220000L)
				{
					nControlCode = (vbOutBuffer[nn + 2] << 24) +
						(vbOutBuffer[nn + 3] << 16) +
						(vbOutBuffer[nn + 4] << 8) +
						vbOutBuffer[nn + 5];
				}
				// Tags not listed leave their code at zero, and zero is what every feature method
				// treats as "not supported".
				switch (bTag)
				{
				case 0x01: // FEATURE_VERIFY_PIN_START
					nFeatureVerifyPinStart = nControlCode;
					break;
				case 0x02: // FEATURE_VERIFY_PIN_FINISH
					nFeatureVerifyPinFinish = nControlCode;
					break;
				case 0x03: // FEATURE_MODIFY_PIN_START
					nFeatureModifyPinStart = nControlCode;
					break;
				case 0x04: // FEATURE_MODIFY_PIN_FINISH
					nFeatureModifyPinFinish = nControlCode;
					break;
				case 0x05: // FEATURE_GET_KEY_PRESSED
					nFeatureGetKeyPressed = nControlCode;
					break;
				case 0x06: // FEATURE_VERIFY_PIN_DIRECT
					nFeatureVerifyPinDirect = nControlCode;
					break;
				case 0x07: // FEATURE_MODIFY_PIN_DIRECT
					nFeatureModifyPinDirect = nControlCode;
					break;
				case 0x08: // FEATURE_MCT_READER_DIRECT
					nFeatureMctReaderDirect = nControlCode;
					break;
				case 0x09: // FEATURE_MCT_UNIVERSAL
					nFeatureMctUniversal = nControlCode;
					break;
				case 0x0A: // FEATURE_IFD_PIN_PROPERTIES
					nFeatureIfdPinProp = nControlCode;
					break;
				case 0x0B: // FEATURE_ABORT
					nFeatureAbort = nControlCode;
					break;
				case 0x0C: // FEATURE_SET_SPE_MESSAGE
					nFeatureSetSpeMessage = nControlCode;
					break;
				case 0x0D: // FEATURE_VERIFY_PIN_DIRECT_APP_ID
					nFeatureVerifyPinDirectAppID = nControlCode;
					break;
				case 0x0E: // FEATURE_MODIFY_PIN_DIRECT_APP_ID
					nFeatureModifyPinDirectAppID = nControlCode;
					break;
				case 0x0F: // FEATURE_WRITE_DISPLAY
					nFeatureWriteDisplay = nControlCode;
					break;
				case 0x10: // FEATURE_GET_KEY
					nFeatureGetKey = nControlCode;
					break;
				case 0x11: // FEATURE_IFD_DISPLAY_PROPERTIES
					nFeatureIfdDisplayProperties = nControlCode;
					break;
				case 0x12: // FEATURE_GET_TLV_PROPERTIES
					nFeatureGetTlvProperties = nControlCode;
					break;
				case 0x13: // FEATURE_CCID_ESC_COMMAND
					nFeatureCcidEscCommand = nControlCode;
					break;
				}
			}
		}
	
		/// <summary>
		/// Determines the PIN properties of the reader once.
		/// </summary>
		private void CheckPropertyPin()
		{
			// This runs once per connection; if feature lookup throws because there is no
			// connection, bPinPropReady stays false and the next call tries again.
			if (bPinPropReady)
				return;

			CheckFeatureCodes();
			if (nFeatureIfdPinProp != 0)
				GetPropertyPin();

			bPinPropReady = true;
		}
	
		/// <summary>
		/// Reads the PIN properties from the reader.
		/// </summary>
		private void GetPropertyPin()
		{
			byte[] vbOutBuffer;
			try
			{
				Control(nFeatureIfdPinProp, null, out vbOutBuffer);
			}
			catch (Exception)
			{
				return;
			}
			if (vbOutBuffer == null)
				return;
			// A reply shorter than 4 bytes leaves the defaults: no LCD layout, validation
			// condition 7 and no second timeout.
			if (vbOutBuffer.Length < 4)
				return;
			// PIN properties are read little endian: bytes 0-1 are the LCD layout (high byte
			// lines, low byte characters), byte 2 is the validation condition and byte 3 is the
			// TimeOut2 flag. For example, 14 02 03 01 gives 2 lines of 20 characters, condition 3
			// and TimeOut2 supported.
			sPinProperties = BitConverter.ToUInt16(vbOutBuffer, 0);
			bPinPropEntryValidationCondition = vbOutBuffer[2];
			bPinPropTimeOut2 = vbOutBuffer[3];
		}
	}
}
