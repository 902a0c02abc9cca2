using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Exception that is thrown when some severe error occurs
	/// in the smart card manager.
	/// </summary>
	public sealed class CardTerminalException : ApplicationException
	{
		/// <summary> 
		/// Returns the error code of this exception.
		/// </summary>
		public CardTerminalExceptionCode Code
		{
			get
			{
				return m_nCode;
			}
		}

		/// <summary>
		/// Constructs a new card terminal exception object.
		/// </summary>
		public CardTerminalException(CardTerminalExceptionCode nCode)
		{
			// This constructor does not pass a message, so Message holds the base class's default
			// text and the error is identified by Code alone.
			m_nCode = nCode;
		}

		/// <summary>
		/// Constructs a new card terminal exception object.
		/// </summary>
		public CardTerminalException(CardTerminalExceptionCode nCode,
									 string                    sMessage) : base(sMessage)
		{
			m_nCode = nCode;
		}

		/// <summary>
		/// Constructs a new card terminal exception object.
		/// </summary>
		public CardTerminalException(CardTerminalExceptionCode nCode,
									 Exception                 aInnerException) :
																	base("", aInnerException)
		{
			// The empty message is passed on purpose, so Message stays empty; details of the
			// failure come from InnerException and Code.
			m_nCode = nCode;
		}



		/// <summary>
		/// The error code of this exception.
		/// </summary>
		private CardTerminalExceptionCode	m_nCode;
	}
}
