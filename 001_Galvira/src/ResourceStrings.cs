/// <summary>
/// Strings of the library. The texts read through <see cref="zo"/> are hidden from a reader and
/// are not decoded: each shows as a placeholder naming its index.
/// </summary>
internal static class ResourceStrings
{
	/// <summary>
	/// Returns the placeholder of a hidden string, for example "zo(24580)".
	/// </summary>
	internal static string zo(int n)
	{
		return "zo(" + n + ")";
	}

	internal const string API_CallFailed = "The smart card API call failed.";
	internal const string Sco_ExceptionMessage = "The smart card operation failed with response code {0}.";
	internal const string SCardPin_InvalidBlockLength = "The PIN block position or length does not fit into 4 bits.";
	internal const string SCardPin_InvalidDataFormat = "The PIN data format must be BCD or ASCII.";
	internal const string SCardPin_PinTooLarge = "The PIN block is too large.";
}
