using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Starts the card terminals of a <see cref="CardTerminalRegistry"/>, watches their slots and
	/// raises an event whenever a card is inserted or removed.
	/// </summary>
	/// <remarks>
	/// One background thread polls every slot a few times a second. The events are raised on
	/// that thread.
	/// </remarks>
	public sealed class CardTerminalManager
	{
		private static readonly CardTerminalManager m_aSingleton = new CardTerminalManager();

		/// <summary>
		/// The lock every slot takes while a card is acquired, released or polled.
		/// </summary>
		internal readonly object SyncRoot = new object();

		private ArrayList m_aTerminals = new ArrayList();
		private CardTerminalSlot[] m_vaSlots = new CardTerminalSlot[0];
		private Thread m_aPollThread;
		private volatile bool m_fRunning;

		/// <summary>The milliseconds between two polls of the slots.</summary>
		private const int POLLINTERVAL = 250;

		private CardTerminalManager()
		{
		}

		/// <summary>
		/// The one manager of the process.
		/// </summary>
		public static CardTerminalManager Singleton
		{
			get { return m_aSingleton; }
		}

		/// <summary>Raised when a card is inserted into a slot.</summary>
		public event CardTerminalEventHandler CardInsertedEvent;

		/// <summary>Raised when a card is removed from a slot.</summary>
		public event CardTerminalEventHandler CardRemovedEvent;

		/// <summary>Raised when the card in a slot must be removed before it can be used.</summary>
		public event CardTerminalEventHandler CardRequiresRemovalEvent;

		/// <summary>Raised when the terminal of a slot is no longer available.</summary>
		public event CardTerminalEventHandler CardTerminalLostEvent;

		/// <summary>
		/// The slots of all started terminals.
		/// </summary>
		public CardTerminalSlot[] Slots
		{
			get { return m_vaSlots; }
		}

		/// <summary>
		/// Creates the terminal of each enabled registry entry, makes its slots and starts polling
		/// them. Entries whose terminal cannot be created are skipped; their
		/// <see cref="CardTerminalConfig.ErrorInfo"/> tells why.
		/// </summary>
		/// <returns>The number of slots.</returns>
		public int Startup(CardTerminalRegistry aRegistry)
		{
			LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");
			if (aRegistry == null)
				throw new ArgumentNullException();
			if (m_fRunning)
				throw new InvalidOperationException();

			ArrayList aSlots = new ArrayList();
			foreach (CardTerminalConfig aConfig in aRegistry)
			{
				ICardTerminal aTerminal = aConfig.Create();
				if (aTerminal == null)
				{
					LogHelper.WriteLine("Terminal " + aConfig.AssignedName + " not started: " + aConfig.ErrorInfo);
					continue;
				}
				m_aTerminals.Add(aTerminal);
				for (int n = 0; n < aTerminal.Slots; n++)
					aSlots.Add(new CardTerminalSlot(aTerminal, n));
			}
			m_vaSlots = (CardTerminalSlot[]) aSlots.ToArray(typeof(CardTerminalSlot));

			m_fRunning = true;
			m_aPollThread = new Thread(new ThreadStart(Poll));
			m_aPollThread.IsBackground = true;
			m_aPollThread.Start();
			LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
			return m_vaSlots.Length;
		}

		/// <summary>
		/// Stops polling and disposes the terminals.
		/// </summary>
		public void Shutdown()
		{
			if (!m_fRunning)
				return;
			m_fRunning = false;
			m_aPollThread.Join();
			m_aPollThread = null;
			lock (SyncRoot)
			{
				foreach (ICardTerminal aTerminal in m_aTerminals)
				{
					IDisposable aDisposable = aTerminal as IDisposable;
					if (aDisposable != null)
						aDisposable.Dispose();
				}
				m_aTerminals.Clear();
				m_vaSlots = new CardTerminalSlot[0];
			}
		}

		private void Poll()
		{
			while (m_fRunning)
			{
				lock (SyncRoot)
				{
					foreach (CardTerminalSlot aSlot in m_vaSlots)
						aSlot.UpdateCardPresence();
				}
				Thread.Sleep(POLLINTERVAL);
			}
		}

		private void Raise(CardTerminalEventHandler aHandler, CardTerminalSlot aSlot)
		{
			if (aHandler != null)
				aHandler(this, new CardTerminalEventArgs(aSlot));
		}

		/// <summary>A card was inserted into the slot.</summary>
		internal void OnCardInserted(CardTerminalSlot aSlot)
		{
			Raise(CardInsertedEvent, aSlot);
		}

		/// <summary>The card was removed from the slot.</summary>
		internal void OnCardRemoved(CardTerminalSlot aSlot)
		{
			Raise(CardRemovedEvent, aSlot);
		}

		/// <summary>The card in the slot must be removed.</summary>
		internal void OnCardRequiresRemoval(CardTerminalSlot aSlot)
		{
			Raise(CardRequiresRemovalEvent, aSlot);
		}

		/// <summary>The terminal of the slot is unavailable.</summary>
		internal void OnCardTerminalLost(CardTerminalSlot aSlot)
		{
			Raise(CardTerminalLostEvent, aSlot);
		}
	}
}
