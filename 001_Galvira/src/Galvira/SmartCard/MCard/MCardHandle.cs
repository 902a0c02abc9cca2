using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;



namespace Galvira.SmartCard.MCard
{
	/// <summary>
	/// Provides direct API access to the card.
	/// </summary>
	public sealed class MCardHandle : IDisposable
	{

		// MEMBER VARIABLES

		private bool mbDisposed = false;
		/// <summary>
		/// Held only so Connect can pass its native context; cleared on cleanup so a disposed
		/// handle keeps no reference to it.
		/// </summary>
		private MCardContext mMCardContext;
		/// <summary>
		/// IntPtr.Zero means not connected; every card operation checks this before calling the
		/// native library.
		/// </summary>
		private IntPtr mhCard = IntPtr.Zero;


		#pragma warning disable 1591
		public MCardHandle(MCardContext aMCardContext)
		{
			if (aMCardContext == null)
			{
				throw new System.ArgumentNullException();
			}
			mMCardContext = aMCardContext;
		}


		/// <summary>
		/// The finalizer only releases the native card handle; managed objects are not touched
		/// because they may already be finalized.
		/// </summary>
		~MCardHandle()
		{
			// Both paths do the same work today; the flag is passed but not consulted.
			cleanup(false);
		}


		public void Dispose()
		{
			cleanup(true);
			// The connection is already released, so the finalizer would only repeat a no-op pass.
			GC.SuppressFinalize(this);
		}


		[SecuritySafeCritical()]
		void cleanup(bool bDisposing)
		{
			// Guards against a second Dispose or a Dispose followed by finalization disconnecting
			// twice.
			if (!mbDisposed)
			{
				if (mhCard != IntPtr.Zero)
				{
					// The assert lets the disconnect run even when partially trusted callers are
					// on the stack.
					SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
					lPermission.Assert();
					// The return code is ignored here because cleanup may run on the finalizer
					// thread, where throwing would end the process.
					MCardNative.MCardDisconnect(mhCard, 0);
					// Cleared even if the disconnect failed, so the handle is never reused or
					// released again.
					mhCard = IntPtr.Zero;
				}

				mMCardContext = null;

				// Remember that we're already disposed.
				mbDisposed = true;
			}
		}


		#region Connection

		/// <summary>
		/// Indicates whether the card is connected.
		/// </summary>
		public bool IsConnected
		{
			get { return mhCard != IntPtr.Zero; }
		}
		#pragma warning restore 1591


		/// <summary>
		/// Connects the context to a card.
		/// </summary>
		/// <exception cref="MCardException" />
		/// <exception cref="InvalidOperationException">
		/// Attempt to connect when already connected.
		/// </exception>
		/// <exception cref="ObjectDisposedException" />
		/// <param name="nCardType">The type of card.</param>
		/// <returns>True if the connection was successful;
		/// false if a card was not present in the reader.</returns>
		[SecuritySafeCritical()]
		public bool Connect(MCardType nCardType)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			// A second connect would overwrite and leak the existing native handle, so it is
			// refused.
			if (mhCard != IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			IntPtr lSCardHandle;
			// Card type 0 selects the alternate layer mode, every other type the default one; the
			// enum value is narrowed to a byte, so only values 0 to 255 reach the library.
			int lReturnCode = MCardNative.MCardConnect(mMCardContext.mhContext, nCardType == 0 ? MCardNative.ModeAlternate : MCardNative.ModeDefault, (byte)nCardType, out lSCardHandle);
			// No card in the reader is an expected state reported as false rather than an
			// exception; mhCard stays zero.
			if (lReturnCode == MCardNative.CardAbsent)
			{
				return false;
			}
			if (lReturnCode != 0)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
			// Stored only after success, so a failed connect leaves the object unconnected and
			// reusable.
			mhCard = lSCardHandle;
			return true;
		}


		/// <summary>
		/// Disconnects from the card.
		/// </summary>
		/// <exception cref="MCardException">
		/// The card was removed or the disconnect operation failed.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// Attempt to disconnect when not connected.
		/// </exception>
		/// <exception cref="ObjectDisposedException" />
		[SecuritySafeCritical()]
		public void Disconnect()
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			int lReturnCode = MCardNative.MCardDisconnect(mhCard, 0);
			// Cleared before checking the result: after a failed disconnect the handle is treated
			// as gone and Connect may be called again.
			mhCard = IntPtr.Zero;
			if (lReturnCode != 0)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
		}
		#endregion


		#pragma warning disable 1591
		#region MCard

		#region Memory Access

		/// <include file='include.xml' path='MCard/ReadMemory[@name="first"]/*' />
		public int ReadMemory(int nMemZone, int nMemOffset, byte[] vbData)
		{
			if (vbData == null)
			{
				throw new System.ArgumentNullException();
			}
			// Reads into the whole array starting at element 0.
			return ReadMemory(nMemZone, nMemOffset, vbData,
				0, vbData.Length);
		}


		/// <summary>
		/// Reads from the device memory into an array of bytes.
		/// </summary>
		/// <include file='include.xml' path='MCard/General/Exceptions/MCardException[@name="general"]/*' />
		/// <exception cref="ArgumentNullException">
		/// vbData is a null reference.
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// One of the offsets or lengths is outside the bounds of vbData.
		/// </exception>
		/// <param name="nMemZone">
		/// The memory zone to access.
		/// </param>
		/// <param name="nMemOffset">
		/// The byte offset to start at within the memory.
		/// </param>
		/// <param name="vbData">
		/// The array of bytes that will be read into.
		/// </param>
		/// <param name="nDataOffset">
		/// The byte offset into vbData where the method should copy the bytes to.
		/// </param>
		/// <param name="nDataLength">
		/// The length of the data.
		/// </param>
		/// <returns>
		/// The number of bytes that were read.
		/// </returns>
		[SecuritySafeCritical()]
		public int ReadMemory(int nMemZone, int nMemOffset, byte[] vbData, int nDataOffset, int nDataLength)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			if (vbData == null)
			{
				throw new System.ArgumentNullException();
			}
			// Zones are passed as a byte, so anything outside 0 to 255 is rejected instead of
			// being silently truncated. Negative nDataOffset or nDataLength are not caught here;
			// they fail later in the array allocation or the block copy.
			if (nMemZone < 0 || nMemZone > 255 ||
				nMemOffset < 0 || nDataOffset + nDataLength > vbData.Length)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			// A separate buffer is used because the native call writes from index 0 and has no
			// offset parameter; the result is copied into vbData at nDataOffset afterwards.
			byte[] lvbData = new byte[nDataLength];
			uint lnDataLength = (uint)nDataLength;
			// On input lnDataLength is the buffer size; on return it holds the number of bytes the
			// library reports as read.
			int lReturnCode = MCardNative.MCardReadMemory(mhCard, (byte)nMemZone, (uint)nMemOffset, lvbData, ref lnDataLength);
			// A read warning still returns data, so only other non-zero codes throw.
			if (lReturnCode != 0 && lReturnCode != MCardNative.ReadWarning)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
			// The copy is capped at nDataLength so a reported count larger than the buffer cannot
			// overrun it; for example a request of 16 bytes reported as 20 copies 16 and returns
			// 20.
			Buffer.BlockCopy(lvbData, 0, vbData, nDataOffset, System.Math.Min((int)lnDataLength, nDataLength));
			return (int)lnDataLength;
		}


		/// <summary>
		/// Writes the contents of an array of bytes into the device memory.
		/// </summary>
		/// <include file='include.xml' path='MCard/General/Exceptions/MCardException[@name="general"]/*' />
		/// <exception cref="ArgumentNullException">
		/// vbData is a null reference.
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// One of the offsets or lengths is outside the bounds of vbData.
		/// </exception>
		/// <exception cref="MCardException">
		/// The operation failed.
		/// </exception>
        /// <param name="nMemZone">
		/// The memory zone to access.
		/// </param>
		/// <param name="nMemOffset">
		/// The byte offset to start at within the memory.
		/// </param>
		/// <param name="vbData">
		/// The array of bytes that will be written from.
		/// </param>
		/// <returns>
		/// The number of bytes that were written.
		/// </returns>
		public int WriteMemory(int nMemZone, int nMemOffset, byte[] vbData)
		{
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			// Writes the whole array starting at element 0.
			return WriteMemory(nMemZone, nMemOffset, vbData,
				0, vbData.Length);
		}


		/// <summary>
		/// Writes the contents of an array of bytes into the device memory.
		/// </summary>
		[SecuritySafeCritical()]
		public int WriteMemory(int nMemZone, int nMemOffset, byte[] vbData, int nDataOffset, int nDataLength)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			if (vbData == null)
			{
				throw new ArgumentNullException();
			}
			// Same bounds rule as ReadMemory: zone 0 to 255, non-negative memory offset, and the
			// slice must end within vbData.
			if (nMemZone < 0 || nMemZone > 255 ||
				nMemOffset < 0 || nDataOffset + nDataLength > vbData.Length)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			// The slice is copied into a zero-based buffer because the native call takes no data
			// offset.
			byte[] lvbData = new byte[nDataLength];
			uint lnDataLength = (uint)nDataLength;
			Buffer.BlockCopy(vbData, nDataOffset, lvbData, 0, nDataLength);
			// lnDataLength goes in as the number of bytes to write and comes back as the number
			// actually written.
			int lReturnCode = MCardNative.MCardWriteMemory(mhCard, (byte)nMemZone, (uint)nMemOffset, lvbData, ref lnDataLength);
			// A write warning is not an error; the possibly shorter count is returned to the
			// caller.
			if (lReturnCode != 0 && lReturnCode != MCardNative.WriteWarning)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
			return (int)lnDataLength;
		}


		/// <summary>
		/// Sets memory as write-protected.
		/// </summary>
		[SecuritySafeCritical()]
		public int SetMemoryWriteProtection(int nMemZone, int nMemOffset, int nMemLength)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			// Zone and offset are not range-checked here; the casts keep only the low byte of
			// nMemZone and reinterpret a negative offset or length as a large unsigned value.
			uint lnMemLength = (uint)nMemLength;
			// The library may adjust the length; the value it returns is passed back to the
			// caller.
			int lReturnCode = MCardNative.MCardSetMemoryWriteProtection(mhCard, (byte)nMemZone, (uint)nMemOffset, ref lnMemLength);
			if (lReturnCode != 0)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
            return (int)lnMemLength;
		}
		#endregion


		#region PIN / Counter Functions

		/// <summary>
		/// Verifies a PIN with the card.
		/// </summary>
		/// <include file='include.xml' path='MCard/General/Exceptions/MCardException[@name="general"]/*' />
		/// <exception cref="ArgumentNullException">
		/// vbPin is a null reference.
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// nPinNumber is outside its valid range or the length of vbPin is
        /// greater than 255.
		/// </exception>
		/// <param name="nPinNumber">Identifier for the PIN object.</param>
		/// <param name="vbPin">The PIN.</param>
		[SecuritySafeCritical()]
		public void VerifyPIN(int nPinNumber, byte[] vbPin)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			if (vbPin == null)
			{
				throw new ArgumentNullException();
			}
			// The PIN number and its length are each sent as one byte, so both must fit in 0 to
			// 255; an empty PIN passes this check.
			if (nPinNumber < 0 || nPinNumber > 255 || vbPin.Length > 255)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			int lReturnCode = MCardNative.MCardVerifyPIN(mhCard,
				(byte)nPinNumber, vbPin, (byte)vbPin.Length);
			if (lReturnCode != 0)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
		}


		/// <summary>
		/// Changes a PIN.
		/// </summary>
		/// <include file='include.xml' path='MCard/General/Exceptions/MCardException[@name="general"]/*' />
		/// <exception cref="ArgumentNullException">
		/// vbOldPin or vbNewPin is a null reference.
		/// </exception>
		/// <exception cref="ArgumentOutOfRangeException">
		/// nPinNumber is outside its valid range or the length of vbOldPin is
        /// greater than 255 or the length of vbNewPin is
        /// greater than 255.
		/// </exception>
		/// <param name="nPinNumber">Identifier for the PIN object.</param>
		/// <param name="vbOldPin">The old PIN.</param>
		/// <param name="vbNewPin">The new PIN.</param>
		[SecuritySafeCritical()]
		public void ChangePIN(int nPinNumber, byte[] vbOldPin, byte[] vbNewPin)
		{
			if (mbDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (mhCard == IntPtr.Zero)
			{
				throw new InvalidOperationException();
			}
			if (vbOldPin == null || vbNewPin == null)
			{
				throw new ArgumentNullException();
			}
			// Both PINs travel with one-byte lengths, so each is limited to 255 bytes.
			if (nPinNumber < 0 || nPinNumber > 255 || vbOldPin.Length > 255 || vbNewPin.Length > 255)
			{
				throw new System.ArgumentOutOfRangeException();
			}
			SecurityPermission lPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
			lPermission.Assert();
			int lReturnCode = MCardNative.MCardChangePIN(mhCard,
				(byte)nPinNumber, vbOldPin, (byte)vbOldPin.Length,
				vbNewPin, (byte)vbNewPin.Length);
			if (lReturnCode != 0)
			{
				throw new MCardException((MCardErrorCode)lReturnCode);
			}
		}
		#endregion
		#endregion
		#pragma warning restore 1591
	}
}

#pragma warning disable 1591
/// <summary>
/// Native declarations of the MCard library.
/// </summary>
internal sealed class MCardNative
{
	internal const uint ModeDefault = 0u;
	internal const uint ModeAlternate = 1u;

	internal const byte ProtocolCode00 = 0;
	internal const byte ProtocolCode01 = 1;
	internal const byte ProtocolCode02 = 2;
	internal const byte ProtocolCode03 = 3;
	internal const byte ProtocolCode04 = 4;
	internal const byte ProtocolCode05 = 5;
	internal const byte ProtocolCode06 = 6;
	internal const byte ProtocolCode07 = 7;
	internal const byte ProtocolCode08 = 8;
	internal const byte ProtocolCode09 = 9;
	internal const byte ProtocolCode10 = 10;
	internal const byte ProtocolCode11 = 11;
	internal const byte ProtocolCode12 = 12;
	internal const byte ProtocolCode13 = 13;
	internal const byte ProtocolCode14 = 14;
	internal const byte ProtocolCode15 = 15;
	internal const byte ProtocolCode16 = 16;
	internal const byte ProtocolCode17 = 17;
	internal const byte ProtocolCode18 = 18;
	internal const byte ProtocolCode19 = 19;
	internal const byte ProtocolCode20 = 20;

	internal const byte MemoryZone0 = 0;
	internal const byte MemoryZone1 = 1;
	internal const byte MemoryZone2 = 2;
	internal const byte MemoryZone3 = 3;
	internal const byte MemoryZone4 = 4;
	internal const byte MemoryZone5 = 5;
	internal const byte MemoryZone6 = 6;
	internal const byte MaxMemoryZone = 255;

	internal const uint Attribute0 = 0u;
	internal const uint Attribute1 = 1u;
	internal const uint Attribute2 = 2u;
	internal const uint Attribute3 = 3u;
	internal const uint Attribute4 = 4u;
	internal const uint Attribute5 = 5u;
	internal const uint Attribute6 = 6u;
	internal const uint Attribute7 = 7u;
	internal const uint Attribute8 = 8u;
	internal const uint Attribute9 = 9u;

	internal const uint FlagNone = 0u;
	internal const uint FlagOne = 1u;
	internal const uint FlagTwo = 2u;
	internal const uint FlagFour = 4u;
	internal const uint FlagEight = 8u;
	internal const uint FlagSixteen = 16u;
	internal const uint FlagThirtyTwo = 32u;
	internal const uint FlagSixtyFour = 64u;
	internal const uint Flag128 = 128u;
	internal const uint Flag256 = 256u;
	internal const uint Flag512 = 512u;
	internal const uint Flag1024 = 1024u;

	#region Return Codes

	/// <summary>
	/// Return codes from the native library; MCardHandle treats zero as success and passes other
	/// values on as MCardErrorCode.
	/// </summary>
	internal const int ErrorCode01 = -1609562111;
	internal const int ErrorCode02 = -1609562110;
	internal const int ErrorCode03 = -1609562109;
	internal const int ErrorCode04 = -1609562108;
	internal const int ErrorCode05 = -1609562107;
	internal const int ErrorCode06 = -1609562095;
	internal const int ErrorCode07 = -1609562094;
	internal const int ErrorCode08 = -1609562079;
	internal const int ErrorCode09 = -1609562078;
	internal const int ErrorCode10 = -1609562077;
	internal const int ErrorCode11 = -1609562076;
	internal const int ErrorCode12 = -1609562063;
	internal const int ErrorCode13 = -1609562062;
	internal const int ErrorCode14 = -1609562061;
	internal const int ErrorCode15 = -1609562060;
	internal const int ErrorCode16 = -1609562059;
	/// <summary>
	/// The two warnings are the only non-zero codes the memory calls accept as success.
	/// </summary>
	internal const int ReadWarning = -1609562010;
	internal const int WriteWarning = -1609562009;
	internal const int ErrorCode19 = -1609561994;
	internal const int ErrorCode20 = -1609561993;
	internal const int ErrorCode21 = -1609561992;
	internal const int ErrorCode22 = -1609561991;
	/// <summary>
	/// Returned by MCardConnect when no card is present; Connect maps it to false.
	/// </summary>
	internal const int CardAbsent = -1609561978;
	internal const int ErrorCode24 = -1609561962;
	internal const int ErrorCode25 = -1609561961;
	internal const int ErrorCode26 = -1609561960;
	#endregion


	//
	// Library start / stop
	//

	[DllImport("mcscm.dll", EntryPoint="MCardInitialize", CharSet=CharSet.Ansi)]
	internal static extern /* MCARD_STATUS */ int MCardInitialize(IntPtr hScardContext, string szReaderName, out IntPtr phCard, out uint pdwCLayerMode);

	[DllImport("mcscm.dll", EntryPoint="MCardShutdown")]
	internal static extern /* MCARD_STATUS */ int MCardShutdown(/* SCARDCONTEXT */ IntPtr hScardContext);


	//
	// Connection
	//

	[DllImport("mcscm.dll", EntryPoint="MCardConnect")]
	internal static extern /* MCARD_STATUS */ int MCardConnect(IntPtr hSCARDCONTEXT, uint dwCLayerMode, byte CardType, out IntPtr phCard);

	[DllImport("mcscm.dll", EntryPoint="MCardDisconnect")]
	internal static extern /* MCARD_STATUS */ int MCardDisconnect(IntPtr hCard, uint dwReaderOption);

	[DllImport("mcscm.dll", EntryPoint="MCardWaitForCardState")]
	internal static extern /* MCARD_STATUS */ int MCardWaitForCardState(IntPtr hSCARDCONTEXT, uint dwTimeout, out uint pdwReaderState, uint dwState);


	//
	// Attributes
	//

	[DllImport("mcscm.dll", EntryPoint="MCardGetAttrib")]
	internal static extern /* MCARD_STATUS */ int MCardGetAttrib(IntPtr hCard, uint FileNbr, [Out] byte[] pbDeviceFile, ref uint pdwByteSize);

	[DllImport("mcscm.dll", EntryPoint="MCardSetAttrib")]
	internal static extern /* MCARD_STATUS */ int MCardSetAttrib(IntPtr hCard, uint FileNbr, [In] byte[] pbDeviceFile, uint dwByteSize);


	//
	// Memory Access
	//

	[DllImport("mcscm.dll", EntryPoint="MCardReadMemory")]
	internal static extern /* MCARD_STATUS */ int MCardReadMemory(IntPtr hCard, byte MemZone, uint OffSet, [Out] byte[] pbData, ref uint pdwByteSize);

	[DllImport("mcscm.dll", EntryPoint="MCardWriteMemory")]
	internal static extern /* MCARD_STATUS */ int MCardWriteMemory(IntPtr hCard, byte MemZone, uint OffSet, [In] byte[] pbData, ref uint pdwByteSize);

	[DllImport("mcscm.dll", EntryPoint="MCardSetMemoryWriteProtection")]
	internal static extern /* MCARD_STATUS */ int MCardSetMemoryWriteProtection(IntPtr hCard, byte MemZone, uint dwOffset, ref uint pdwByteSize);

	[DllImport("mcscm.dll", EntryPoint="MCardSetMemoryReadProtection")]
	internal static extern /* MCARD_STATUS */ int MCardSetMemoryReadProtection(IntPtr hCard, byte MemZone, uint dwOffset, ref uint pdwByteSize);

	[DllImport("mcscm.dll", EntryPoint="MCardReadMemoryStatus")]
	internal static extern /* MCARD_STATUS */ int MCardReadMemoryStatus(IntPtr hCard, byte MemZone, uint OffSet, [Out] byte[] pbData, ref uint pdwByteSize);


	//
	// PIN / Counter Functions
	//

	[DllImport("mcscm.dll", EntryPoint="MCardVerifyPIN")]
	internal static extern /* MCARD_STATUS */ int MCardVerifyPIN(IntPtr hCard, byte PINNbr, [In] byte[] pbPIN, byte dwPINLength);

	[DllImport("mcscm.dll", EntryPoint="MCardChangePIN")]
	internal static extern /* MCARD_STATUS */ int MCardChangePIN(IntPtr hCard, byte PINNbr, [In] byte[] pbOldPIN, byte dwOldPINLength, [In] byte[] pbNewPIN, byte dwNewPINLength);

	[DllImport("mcscm.dll", EntryPoint="MCardChallengeResponse")]
	internal static extern /* MCARD_STATUS */ int MCardChallengeResponse(IntPtr hCard, byte KeyNumber, [In] byte[] pbIn, byte OutLen, [Out] byte[] pbOut, out byte pbStatusWord);

	[DllImport("mcscm.dll", EntryPoint="MCardDeductCounter")]
	internal static extern /* MCARD_STATUS */ int MCardDeductCounter(IntPtr hCard, byte CounterNumber, uint AmtToDeduct);

	[DllImport("mcscm.dll", EntryPoint="MCardSetCounter")]
	internal static extern /* MCARD_STATUS */ int MCardSetCounter(IntPtr hCard, byte CounterNumber, [In] byte[] pbNewValue, byte NewValueLength);


	internal struct CardInfo
	{
		internal uint Flags;
		internal byte Major;
		internal byte Minor;
		internal byte Reserved1;
		internal byte Reserved2;
	}


	internal struct MemoryRange
	{
		internal uint Offset;
		internal uint Length;
	}


	internal struct MemoryHeader
	{
		internal uint Size;
		internal byte Type;
		internal byte Attribute;
	}


	internal struct MemoryStatusInfo
	{
		internal uint Start;
		internal uint End;
		internal uint Value;
		internal byte Protection;
	}


	internal struct CounterInfo
	{
		internal uint Id;
		internal byte Kind;
		internal uint Counter;
	}
}
#pragma warning restore 1591
