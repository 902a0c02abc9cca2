using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A CardTerminalEventArgs object is used when raising any card terminal event.
	/// </summary>
	public class CardTerminalEventArgs : EventArgs
	{
		/// <summary>
		/// The event argument: The card terminal slot.
		/// </summary>
		private readonly CardTerminalSlot m_aSlot;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="aSlot">Specifies the card terminal slot.</param>
		internal CardTerminalEventArgs(CardTerminalSlot aSlot)
		{
			// The slot is stored as given, with no null check, so Slot returns exactly what the
			// raising code passed.
			m_aSlot = aSlot;
		}

		/// <summary>
		/// Returns the card terminal slot.
		/// </summary>
		public CardTerminalSlot Slot
		{
			get
			{
				return m_aSlot;
			}
		}
	}
}
