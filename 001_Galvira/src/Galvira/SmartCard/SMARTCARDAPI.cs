namespace Galvira.SmartCard
{
    /// <summary>
    /// Defines constants used in the Open API.
    /// </summary>
    /// <remarks>
    /// Use the definitions defined here to ensure binary compatibility with
    /// future versions of the products the API defines (see text).
    /// </remarks>
    public static class SMARTCARDAPI
    {
        /// <summary>
        /// The KEYWORD for a .NET hook for PnP notification (see text).
        /// </summary>
        /// <remarks>
        /// The .NET framework version 1.1 Card Terminal interface
        /// does not directly support notification of Windows Plug-n-Play Card Terminal
        /// events (like hot swapping a reader). The underlying architecture does, though,
        /// through Windows Win32 PC/SC API calls. You can set this constant as a
        /// <b>devicename</b> for an entry in the Card Terminal registry, making PnP
        /// Terminal support appear like any other Card Terminal component.
        /// </remarks>
        public const string PNP_CARD_TERMINAL= @"\\?PnP?\Notification";

        /// <summary>
        /// The version string for the API.
        /// </summary>
        /// <remarks>
        /// Use the <see cref="ApiVersionInfo"/> property to obtain this value in a
        /// traditional string format.
        /// </remarks>
        public const string API_VERSION= "SmartCard API (professional) rev. 17JAN2021";

        /// <summary>
        /// The string indicating the API license.
        /// </summary>
        public const string API_LICENSE = "LICENSED";

        /// <summary>
        /// The version string of Microsoft.NET targeted by this API.
        /// </summary>
        public const string TARGET_VERSION= "NET 4.5";

        /// <summary>
        /// Get the current API version info and license status for display and version testing.
        /// </summary>
        public static string ApiVersionInfo
        {
            get
            {
                // This yields API_VERSION followed by " / LICENSED / NET 4.5".
                return ""
                    +   SMARTCARDAPI.API_VERSION
                    +   " / " + SMARTCARDAPI.API_LICENSE
                    +   " / " + SMARTCARDAPI.TARGET_VERSION
                    ;
            }
        }
    }
}
