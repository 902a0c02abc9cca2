using System.Windows.Forms;

namespace Galvira.SmartCard
{
	/// <summary>
	/// The dialogs shown while a card terminal asks for a PIN.
	/// </summary>
	public interface ICardDialogs
	{
		/// <summary>
		/// Shows the prompt while the PIN is entered on the terminal's own PIN pad; the key
		/// presses are polled through iGetKeyPressed.
		/// </summary>
		DialogResult EnterPinSecure(IWin32Window iOwner, CardPinControl iPinControl, CardGetKeyPressedEventHandler iGetKeyPressed,
			string iHeading, string iPrompt, string iReaderName, bool iCanCancel);
	}
}
