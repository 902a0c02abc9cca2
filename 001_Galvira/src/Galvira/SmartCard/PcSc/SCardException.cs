using System;
using System.Resources;
using System.Runtime.InteropServices;

namespace Galvira.SmartCard.PcSc
{
	#region class SCardException
	/* -------------------------------------------------------------------------
	 * SCardException
	 * -------------------------------------------------------------------------
	 */
	/// <summary>
	///   Indicates processing or communication errors with a smart card.
	/// </summary>
	public sealed class SCardException : ApplicationException
	{
		private SCardResponseCode sCardResponseCode;

		/// <summary>
		///   Initializes the exception with a response code.
		/// </summary>
		/// <param name="nResponseCode">
		///   The response code returned by the smart card reader in response to a call.
		/// </param>
		public SCardException(SCardResponseCode nResponseCode)
		{
			sCardResponseCode = nResponseCode;
		}


		/// <summary>
		/// Every path throws, so this never returns normally; it turns any non-success status into
		/// an exception.
		/// </summary>
		internal static void ThrowExceptionFor(uint nErrorCode)
		{
			SCardResponseCode nResponseCode;

			// Smart card facility codes keep only their low 16 bits, so 0x8010000C becomes
			// response code 0x000C.
			if ((nErrorCode & 0xFFFF0000) == 0x80100000)		// smart card facility code
				throw new SCardException((SCardResponseCode)(nErrorCode & 0xFFFF));

			// With the high bit clear this is a Win32 error code, not a failure HRESULT; the known
			// ones map to reader conditions.
			if (nErrorCode < 0x80000000)						// plain Win32 error code
			{
				switch (nErrorCode)
				{
					case 6:									// ERROR_INVALID_HANDLE
						nResponseCode = SCardResponseCode.InvalidHandle;
						break;

					case 31:								// ERROR_GEN_FAILURE
						nResponseCode = SCardResponseCode.ReaderNotFunctioning;
						break;

					case 50:								// ERROR_NOT_SUPPORTED
						nResponseCode = SCardResponseCode.UnsupportedCard;
						break;

					case 22:								// ERROR_BAD_COMMAND
						nResponseCode = SCardResponseCode.UnsupportedCard;
						break;

					case 995:								// ERROR_OPERATION_ABORTED
						nResponseCode = SCardResponseCode.ReaderCommunicationAborted;
						break;

					case 1717:
						nResponseCode = SCardResponseCode.UnknownInterface;
						break;

					case 1727:
						nResponseCode = SCardResponseCode.ReaderCallFailed;
						break;

					case 1785:
						nResponseCode = SCardResponseCode.UnresponsiveCard;
						break;

					case 460469:
						nResponseCode = SCardResponseCode.ServiceStopped;
						break;

					default:
						// OR-ing 0x80070000 makes the Win32 code a failure HRESULT, so 5 becomes
						// 0x80070005. The next throw applies only if no exception was raised here.
						Marshal.ThrowExceptionForHR(unchecked((int)nErrorCode | (int)0x80070000));		// HRESULT_FROM_WIN32
						throw new ExternalException(ResourceStrings.API_CallFailed, unchecked((int)nErrorCode));
				}

				// Reached only from the mapped cases, since the default case always throws.
				throw new SCardException(nResponseCode);
			}
			else                                                    // any other error
			{
				Marshal.ThrowExceptionForHR(unchecked((int)nErrorCode));
				throw new ExternalException(ResourceStrings.API_CallFailed, unchecked((int)nErrorCode));
			}
		}


		/// <summary>
		///   The response code from the call to the smart card API.
		/// </summary>
		public SCardResponseCode ResponseCode
		{
			get { return sCardResponseCode; }
		}

		/// <summary>
		///   Returns a text messages describing the exception.
		/// </summary>
		public override string Message
		{
			// The message shows the response code as a number, not the enum name.
			get { return string.Format(ResourceStrings.Sco_ExceptionMessage, (int)sCardResponseCode); }
		}
	}
	#endregion
}
