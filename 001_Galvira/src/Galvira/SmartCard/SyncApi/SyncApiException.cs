using System;

namespace Galvira.SmartCard.SyncApi
{
	/// <summary>
	/// Values are cast with unchecked because 0xA0100801 exceeds int.MaxValue, so the stored int is
	/// negative.
	/// </summary>
	public enum SyncApiErrorCode : int
	{
		//lib wrapper parameters
		InternalError = unchecked((int)0xA0100801),
	}
	
	public enum CardType : int
	{
		/// <summary>
		/// Unknown type of the card
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// The card is Fixed Data iClass Card
		/// </summary>
		iCLASS = 0x0001,
	}
	
	/// <summary>
	/// Thrown by SyncApi versions of the .NET SmartCard library
	/// </summary>
	public sealed class SyncApiException : ApplicationException
	{
		/// <summary>
		/// Set only in the constructor; the class never changes it afterwards.
		/// </summary>
		private SyncApiErrorCode nErrorCode_;
		public SyncApiErrorCode ErrorCode
		{ 
			get { return nErrorCode_; } 
		}

		public SyncApiException(SyncApiErrorCode nErrorCode)
		{
			nErrorCode_ = nErrorCode;
		}

	}
}
