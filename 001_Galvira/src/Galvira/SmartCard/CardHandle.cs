using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A handle to a card acquired through <see cref="CardTerminalSlot.AcquireCard"/>.
	/// </summary>
	/// <remarks>
	/// The handle is valid until it is disposed or the card goes away. Disposing it releases the
	/// card, so that the slot can be acquired again.
	/// </remarks>
	public sealed class CardHandle : IDisposable
	{
		private CardTerminalSlot m_aSlot;
		private bool m_fValid;

		internal CardHandle(CardTerminalSlot aSlot)
		{
			m_aSlot = aSlot;
			m_fValid = true;
		}

		/// <summary>
		/// The slot holding the card.
		/// </summary>
		public CardTerminalSlot Slot
		{
			get { return m_aSlot; }
		}

		/// <summary>
		/// Returns the ATR of the card.
		/// </summary>
		public byte[] GetATR()
		{
			return m_aSlot.ATR;
		}

		/// <summary>
		/// Sends a command-APDU to the card.
		/// </summary>
		/// <exception cref="CardTerminalException"><b>CardWithdrawn</b>: the handle is no longer valid.</exception>
		public CardResponseAPDU SendCommand(CardCommandAPDU aCommand)
		{
			if (!m_fValid)
				throw new CardTerminalException(CardTerminalExceptionCode.CardWithdrawn);
			return m_aSlot.SendCommand(aCommand);
		}

		/// <summary>
		/// Invalidates the handle; called by the slot when the card goes away.
		/// </summary>
		internal void Invalidate()
		{
			m_fValid = false;
		}

		/// <summary>
		/// Releases the card.
		/// </summary>
		public void Dispose()
		{
			lock (CardTerminalManager.Singleton.SyncRoot)
			{
				if (m_fValid)
					m_aSlot.MarkReinserted();
			}
		}
	}
}
