using Galvira.SmartCard;
using Galvira.SmartCard.SyncApi;

namespace Galvira.SmartCard.SyncApi
{
	/// <summary>
	/// Card terminal for the SyncApi interface that answers every command with an error status word
	/// </summary>
	public sealed class SyncApiCardTerminal : CardPcScTerminal
	{
		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="aSlot">cardReader's slot</param>
		public SyncApiCardTerminal(CardTerminalSlot aSlot) : base(aSlot.CardTerminalName)
		{
		}

		#region Terminal Control Methods

		/// <summary>
		/// Disposes CardTerminal object so Garbage Collector can free it.
		/// </summary>
		protected override void Dispose(bool fDisposing)
		{				 
			// A second Dispose call returns here, so the base Dispose runs at most once per object
			// as far as this class goes.
			if (m_fDisposed)
				return;

			try
			{
  				if (fDisposing) {}
			}
			finally
			{
				// In finally so the base class still releases its resources even if the disposing
				// branch throws.
				base.Dispose(fDisposing);
			}
		}

		#endregion
	
		#region communication with card
		
		/// <summary>
		/// answers an APDU command with an error status word
		/// </summary>
		/// <param name="nSlot">index of terminal</param>
		/// <param name="aCommand">card command</param>
		/// <returns>card response</returns>
		protected override CardResponseAPDU InternalSendCommand(int nSlot, CardCommandAPDU aCommand)
		{
			// Never reaches a card; the reply depends only on whether the command is extended.
			return ErrorResponse(aCommand); // also checks the aCommand.IsExtended

		}
		
		private CardResponseAPDU ErrorResponse(CardCommandAPDU aCommand)
		{
			// Ordinary commands get 0x6D00, instruction not supported; extended-length ones get
			// 0x6700, wrong length.
			if(!aCommand.IsExtended)
				return new CardResponseAPDU(0x6D00);
			return new CardResponseAPDU(0x6700);
		}
		#endregion
	}
}
