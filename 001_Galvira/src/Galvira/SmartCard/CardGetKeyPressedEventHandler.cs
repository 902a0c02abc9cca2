using System;

namespace Galvira.SmartCard
{
	/// <summary>Polled when the CardTerminal is searching for keys pressed on the
	/// terminal device while the calling application is not waiting for receiving
	/// key presses explicitly.</summary>
	/// <param name="aSender">Originating sender.</param>
	/// <param name="aEventArgs">Event args.</param>
	public delegate byte CardGetKeyPressedEventHandler (Object aSender,
		EventArgs aEventArgs);
}
