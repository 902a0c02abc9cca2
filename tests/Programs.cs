/*
 * Runs a built program from the test output directory and returns all it printed, standard output
 * first, then standard error.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Runs a program of the solution under mono, as its README command does.</summary>
    static class Programs
    {
        public static string Run(string sExe, params string[] vsArgs)
        {
            string sDir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);
            // The program path and each argument are put in double quotes so paths with spaces
            // stay whole.
            ProcessStartInfo aInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(sDir, sExe) + "\" " + Quote(vsArgs));
            aInfo.UseShellExecute = false;
            aInfo.RedirectStandardInput = true;
            aInfo.RedirectStandardOutput = true;
            aInfo.RedirectStandardError = true;
            using (Process aProcess = Process.Start(aInfo))
            {
                // Closing standard input gives EOF to a program that reads it, so it cannot wait
                // for input.
                aProcess.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read, so a
                // full pipe on either side cannot stall the child.
                string sErr = aProcess.StandardError.ReadToEndAsync().Result;
                string sOut = aProcess.StandardOutput.ReadToEnd();
                aProcess.WaitForExit();
                return sOut + sErr;
            }
        }

        static string Quote(string[] vsArgs)
        {
            string s = "";
            foreach (string a in vsArgs)
                s += "\"" + a + "\" ";
            return s;
        }
    }
}
