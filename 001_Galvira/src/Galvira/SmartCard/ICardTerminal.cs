namespace Galvira.SmartCard
{
	/// <summary>
	/// A card terminal driver, created by <see cref="CardTerminalConfig.Create"/>.
	/// </summary>
	public interface ICardTerminal
	{
		/// <summary>The configuration the terminal was initialized with.</summary>
		CardTerminalConfig Config { get; }

		/// <summary>The internal name of the terminal.</summary>
		string InternalName { get; }

		/// <summary>The number of slots.</summary>
		int Slots { get; }

		/// <summary>Initializes the terminal with its configuration.</summary>
		void Init(CardTerminalConfig aConfig);

		/// <summary>Checks if a card is present in the slot.</summary>
		bool IsCardPresent(int nSlot, ref bool requiresRemoval);

		/// <summary>Connects the card in the slot and provides its ATR.</summary>
		CardActivationResult ConnectCard(int nSlot, CardTypes nCardType, out byte[] vbATR);

		/// <summary>Re-connects the card in the slot.</summary>
		CardActivationResult ReconnectCard(int nSlot, out byte[] vbATR);

		/// <summary>Sends a command-APDU to the card and returns its response.</summary>
		CardResponseAPDU SendCommand(int nSlot, CardCommandAPDU aCommand);

		/// <summary>Begins a card transaction.</summary>
		CardTransactionResult BeginTransaction(int nSlot);

		/// <summary>Ends a card transaction.</summary>
		CardTransactionResult EndTransaction(int nSlot);

		/// <summary>Disconnects the card.</summary>
		void DisconnectCard(int nSlot);

		/// <summary>Delivers the card, optionally capturing it.</summary>
		void DeliverCard(int nSlot, bool fCapture);
	}
}
