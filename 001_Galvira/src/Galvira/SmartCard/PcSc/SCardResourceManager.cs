using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvira.SmartCard.PcSc
{
	/// <summary>
	/// A context of the PC/SC resource manager.
	/// </summary>
	public class SCardResourceManager : IDisposable
	{
		private const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

		// context established by EstablishContext, IntPtr.Zero while none
		private IntPtr nContext = IntPtr.Zero;

		/// <summary>
		/// The context handle, or IntPtr.Zero when no context is established.
		/// </summary>
		public IntPtr Context
		{
			get { return nContext; }
		}

		/// <summary>
		/// Establishes the context. Returns false where the PC/SC service is not there.
		/// </summary>
		public bool EstablishContext(SCardContextScope nScope)
		{
			if (nContext != IntPtr.Zero)
				throw new InvalidOperationException();
			try
			{
				return NativeMethods.SCardEstablishContext((uint) nScope, IntPtr.Zero, IntPtr.Zero, out nContext) == 0;
			}
			catch (DllNotFoundException)
			{
				return false;
			}
		}

		/// <summary>
		/// Adds the names of all readers known to the resource manager.
		/// </summary>
		public void ListReaders(StringCollection aReaders)
		{
			if (aReaders == null)
				throw new ArgumentNullException();
			if (nContext == IntPtr.Zero)
				throw new InvalidOperationException();

			uint nLength = 0;
			uint nReturnCode = NativeMethods.SCardListReaders(nContext, null, null, ref nLength);
			if (nReturnCode == 0)
			{
				byte[] vbReaders = new byte[nLength];
				nReturnCode = NativeMethods.SCardListReaders(nContext, null, vbReaders, ref nLength);
				if (nReturnCode == 0)
				{
					// a multi-string: names ended by NUL, the list by a second NUL
					foreach (string sReader in Encoding.Default.GetString(vbReaders, 0, (int) nLength).Split('\0'))
						if (sReader.Length > 0)
							aReaders.Add(sReader);
					return;
				}
			}
			if (nReturnCode != SCARD_E_NO_READERS_AVAILABLE)
				SCardException.ThrowExceptionFor(nReturnCode);
		}

		/// <summary>
		/// Waits up to nTimeout milliseconds until the state of the reader differs from the
		/// current state, and returns the state then.
		/// </summary>
		public void GetStatusChange(int nTimeout, string sReader, SCardTrackStates nCurrentState, out SCardTrackStates nEventState)
		{
			if (sReader == null)
				throw new ArgumentNullException();
			if (nContext == IntPtr.Zero)
				throw new InvalidOperationException();

			NativeMethods.ReaderState aState = new NativeMethods.ReaderState();
			aState.szReader = Marshal.StringToHGlobalAnsi(sReader);
			aState.nCurrentState = (uint) nCurrentState;
			aState.vbAtr = new byte[36];
			uint nReturnCode;
			try
			{
				nReturnCode = NativeMethods.SCardGetStatusChange(nContext, (uint) nTimeout, ref aState, 1);
			}
			finally
			{
				Marshal.FreeHGlobal(aState.szReader);
			}
			if (nReturnCode != 0)
				SCardException.ThrowExceptionFor(nReturnCode);
			nEventState = (SCardTrackStates) aState.nEventState;
		}

		/// <summary>
		/// Releases the context.
		/// </summary>
		public void Dispose()
		{
			if (nContext != IntPtr.Zero)
			{
				NativeMethods.SCardReleaseContext(nContext);
				nContext = IntPtr.Zero;
			}
		}
	}
}
