/*
 * Compares a supplied license key with a fixed key and, when they differ, shows a trial-mode
 * message box. A static flag shared by all callers limits the message to once per process.
 */
using System;
using System.Windows.Forms;


namespace Licensing
{
	sealed public class TrialVersion
	{
		public TrialVersion():base()
		{
		}

		
		internal readonly static string licenseKeyReq = "LICENSE-KEY-PLACEHOLDER";
		/// <summary>
		/// Set to true after the first prompt, so later calls skip the loop and return at once.
		/// </summary>
		internal static bool hasPrompted = false;
		public static void Check(string licenseKey)
		{
			// The body runs at most once: a matching key returns, otherwise the prompt sets the
			// flag and ends the loop.
			while (!hasPrompted)
			{
				// A null key is not compared and falls through to the prompt, like a wrong key.
				if (licenseKey != null)
				{
					if (licenseKey.Equals(licenseKeyReq))
					{
						return;
					}
				}
				var promptMessage = "This is a trial version. In trial mode you can only send less than 100 messages or you can use it for seven (7) days without restriction. Licensed version has no restrictions. Buy it now to use lots of cool features and support the continuing development of SmartCard software. Do you want to buy it now?";
				System.Windows.Forms.MessageBox.Show(promptMessage, "InstanceRemaining", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.None);
				hasPrompted = true;
			}
		}
	}
}
