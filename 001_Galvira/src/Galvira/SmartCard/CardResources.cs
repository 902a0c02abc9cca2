namespace Galvira.SmartCard
{
	/// <summary>
	/// Error texts of the card terminal configuration, as format strings.
	/// </summary>
	internal static class CardResources
	{
		/// <summary>
		/// Returns the text of the key, or the key itself if it is unknown.
		/// </summary>
		internal static string GetString(string sKey)
		{
			switch (sKey)
			{
				case "Err_AssemblyWithClassNameAndSlotNameWasNotFound":
					return "The class {0} of the card terminal {1} was not found in the assembly {2}.";
				case "Err_AssemblyWithSlotNameWasNotFound":
					return "The assembly {0} of the card terminal {1} was not found.";
				case "Err_CouldNotCreateInstanceOfTypeForSlotName":
					return "Could not create an instance of the type {0} for the card terminal {1}.";
				case "Err_CouldNotInitializeCardTerminalForSlotName":
					return "Could not initialize the card terminal {0}: {1}";
				default:
					return sKey;
			}
		}
	}
}
