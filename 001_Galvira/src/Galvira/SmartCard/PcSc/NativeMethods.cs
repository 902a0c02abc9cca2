/*
 * Declares the winscard.dll entry points used for PC/SC: context setup, reader listing, status
 * polling, card connect and reconnect, transactions, transmit, reader control and attributes. Each
 * call returns the PC/SC result code as a uint, zero meaning success. The CharSet.Ansi
 * declarations bind the A-suffixed exports.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvira.SmartCard.PcSc
{
	/// <summary>
	/// P/Invoke declarations of winscard.dll, with the Windows ABI: DWORD and LONG are 32 bits,
	/// handles are pointer-sized.
	/// </summary>
	internal static class NativeMethods
	{
		private const string WINSCARD = "winscard.dll";

		/// <summary>SCARD_IO_REQUEST, passed by pointer.</summary>
		[StructLayout(LayoutKind.Sequential)]
		internal class IoRequest
		{
			/// <summary>
			/// Because IoRequest is a class, it is marshaled as a pointer, and a null instance
			/// gives a null PCI pointer.
			/// </summary>
			public uint nProtocol;
			public uint nLength;
		}

		/// <summary>SCARD_READERSTATE; szReader points to an ANSI string.</summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct ReaderState
		{
			/// <summary>
			/// An IntPtr, so the marshaler does not manage the string; the caller allocates this
			/// ANSI memory, keeps it alive across the call and frees it.
			/// </summary>
			public IntPtr szReader;
			public IntPtr pvUserData;
			/// <summary>
			/// SCardGetStatusChange returns when the reader state differs from nCurrentState. The
			/// caller copies nEventState back into this field before the next call.
			/// </summary>
			public uint nCurrentState;
			public uint nEventState;
			public uint nAtrLength;
			/// <summary>
			/// Fixed at 36 bytes to match the native struct; nAtrLength gives how many of them hold
			/// the ATR.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
			public byte[] vbAtr;
		}

		[DllImport(WINSCARD)]
		internal static extern uint SCardEstablishContext(uint nScope, IntPtr pReserved1, IntPtr pReserved2, out IntPtr nContext);

		[DllImport(WINSCARD)]
		internal static extern uint SCardReleaseContext(IntPtr nContext);

		[DllImport(WINSCARD, CharSet = CharSet.Ansi)]
		internal static extern uint SCardListReaders(IntPtr nContext, string sGroups, byte[] vbReaders, ref uint nReadersLength);

		/// <summary>
		/// With a single ReaderState passed by ref, nReaders must be 1, or the native side reads
		/// past it.
		/// </summary>
		[DllImport(WINSCARD)]
		internal static extern uint SCardGetStatusChange(IntPtr nContext, uint nTimeout, ref ReaderState aReaderState, uint nReaders);

		[DllImport(WINSCARD, CharSet = CharSet.Ansi)]
		internal static extern uint SCardConnect(IntPtr nContext, string sReader, uint nShareMode, uint nPreferredProtocols, out IntPtr nCard, out uint nActiveProtocol);

		[DllImport(WINSCARD)]
		internal static extern uint SCardReconnect(IntPtr nCard, uint nShareMode, uint nPreferredProtocols, uint nInitialization, out uint nActiveProtocol);

		[DllImport(WINSCARD)]
		internal static extern uint SCardDisconnect(IntPtr nCard, uint nDisposition);

		[DllImport(WINSCARD, CharSet = CharSet.Ansi)]
		internal static extern uint SCardStatus(IntPtr nCard, StringBuilder sReaderName, ref uint nReaderNameLength, out uint nState, out uint nProtocol, byte[] vbAtr, ref uint nAtrLength);

		[DllImport(WINSCARD)]
		internal static extern uint SCardBeginTransaction(IntPtr nCard);

		[DllImport(WINSCARD)]
		internal static extern uint SCardEndTransaction(IntPtr nCard, uint nDisposition);

		/// <summary>
		/// nRecvLength is in and out: the buffer's capacity goes in, and the number of bytes
		/// received comes out.
		/// </summary>
		[DllImport(WINSCARD)]
		internal static extern uint SCardTransmit(IntPtr nCard, IoRequest aSendPci, byte[] vbSendBuffer, uint nSendLength, IoRequest aRecvPci, byte[] vbRecvBuffer, ref uint nRecvLength);

		[DllImport(WINSCARD)]
		internal static extern uint SCardControl(IntPtr nCard, uint nControlCode, byte[] vbInBuffer, uint nInBufferSize, byte[] vbOutBuffer, uint nOutBufferSize, out uint nBytesReturned);

		[DllImport(WINSCARD)]
		internal static extern uint SCardGetAttrib(IntPtr nCard, uint nAttrId, byte[] vbAttr, ref uint nAttrLength);

		[DllImport(WINSCARD)]
		internal static extern uint SCardSetAttrib(IntPtr nCard, uint nAttrId, byte[] vbAttr, uint nAttrLength);
	}
}
