using System;

namespace Galvira.SmartCard
{
	#region Delegates

	/// <summary>Handler for receiving card terminal events.</summary>
	/// <param name="aSender">Originating sender.</param>
	/// <param name="aEventArgs">Event args.</param>
	public delegate void CardTerminalEventHandler (Object aSender,
		CardTerminalEventArgs aEventArgs);

	#endregion Delegates
}
