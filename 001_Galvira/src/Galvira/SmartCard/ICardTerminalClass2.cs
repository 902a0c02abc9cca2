using System.Windows.Forms;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A card terminal that can handle PIN entry on its own (PC/SC class 2).
	/// </summary>
	public interface ICardTerminalClass2
	{
		/// <summary>True if the terminal supports secure PIN entry.</summary>
		bool IsClass2 { get; }

		/// <summary>Sends a verify command, the PIN entered on the terminal.</summary>
		CardResponseAPDU SendVerifyCommand(int nSlot, IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt);

		/// <summary>Sends a modify command, the PINs entered on the terminal.</summary>
		CardResponseAPDU SendModifyCommand(int nSlot, IWin32Window aOwner, ICardDialogs aCardForm, CardPinControl aPinControl, string sHeading, string sPrompt);
	}
}
