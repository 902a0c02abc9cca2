using System.Reflection;
using System.Resources;

/// <summary>
/// Accessory routines to obtain localized strings from resources.
/// </summary>
internal sealed class Localizer
{
    private static System.Resources.ResourceManager resourceManager;
    static Localizer()
    {
        Assembly self = System.Reflection.Assembly.GetExecutingAssembly();
        // The resource base name is looked up in this assembly. The lookup happens once, on first
        // use of the class.
        resourceManager = new ResourceManager("Galvira.SmartCard.Galvira.SmartCard.resources", self);
    }

    /// <summary>
    /// Gets the localized resource string or the string itself if none available.
    /// </summary>
    /// <param name="s">The resource key.</param>
    /// <returns>The string, or a localized version if present.</returns>
    public static string GetLocalizedString(string s)
    {
        // A missing key returns the key itself, so callers never receive null for a non-null key.
        return resourceManager.GetString(s) ?? s;
    }
}
