/*
 * Tests the TmgrFtpFiles program against a local FTP server. The program reads a parameter file of
 * key=value pairs joined by |, uploads or downloads one file in a subdirectory, and writes SUCCESS
 * or FAILURE to a results file. xUnit's IClassFixture shares one FtpServer across the test class.
 * Each test gets a new class instance and with it a fresh temp folder for the parameter, results
 * and download files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Debian's pyftpdlib on 127.0.0.1, a free port, a home folder and a user of the test's own.</summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The folder the server serves; the tests read uploads from it directly.
        /// </summary>
        public readonly string Home = Temp.Dir();
        public readonly int Port;
        readonly Process m_aProcess;

        public FtpServer()
        {
            // Port 0 lets the OS choose a free port, which is read and then released so the server
            // can bind it.
            TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
            aListener.Start();
            Port = ((IPEndPoint)aListener.LocalEndpoint).Port;
            aListener.Stop();
            // -w gives write access, -d sets the home folder, and -u and -P set the single login
            // the tests use.
            ProcessStartInfo aInfo = new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -w -d \"" + Home + "\" -u tester -P secret");
            aInfo.UseShellExecute = false;
            aInfo.RedirectStandardError = true;
            aInfo.RedirectStandardOutput = true;
            m_aProcess = Process.Start(aInfo);
            // Both streams are read asynchronously with no handler attached, so the server's
            // output is consumed and dropped.
            m_aProcess.BeginErrorReadLine();
            m_aProcess.BeginOutputReadLine();
            // Tries to connect up to 100 times, 100 ms apart, about 10 seconds in all, then
            // throws.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("FTP server did not start");
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when there is no running process; that case is
            // ignored.
            try { m_aProcess.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public class FtpFilesTests : IClassFixture<FtpServer>
    {
        readonly FtpServer m_aServer;
        readonly string m_sDir = Temp.Dir();

        public FtpFilesTests(FtpServer aServer)
        {
            m_aServer = aServer;
            // inbox is the szSubDirectory that every Parms call names; creating a folder that
            // already exists does nothing.
            Directory.CreateDirectory(Path.Combine(aServer.Home, "inbox"));
        }

        string Run(string sParms)
        {
            string sParmFile = Path.Combine(m_sDir, "parms.txt");
            File.WriteAllText(sParmFile, sParms);
            // Returns the program's console output; the results file is read separately through
            // Results.
            return Programs.Run("TmgrFtpFiles.exe", sParmFile);
        }

        string Parms(string sAction, string sFile, string sPassword)
        {
            // The URL is host:port with no scheme; every run writes its results file and download
            // into this test's folder.
            return "szActionType=" + sAction + "|szResultsFileName=" + Path.Combine(m_sDir, "results.txt") +
                   "|szURL=127.0.0.1:" + m_aServer.Port + "|szUserName=tester|szPassword=" + sPassword +
                   "|szInFileName=" + sFile + "|szSubDirectory=inbox|szDownloadFile=" + Path.Combine(m_sDir, "down.txt");
        }

        string Results()
        {
            return File.ReadAllText(Path.Combine(m_sDir, "results.txt"));
        }

        [Fact]
        public void UploadPutsFileUnderSubDirectoryAndDownloadFetchesIt()
        {
            string sLocal = Path.Combine(m_sDir, "up.txt");
            File.WriteAllText(sLocal, new string('x', 5000));

            Run(Parms("U", sLocal, "secret"));

            Assert.Equal(new string('x', 5000), File.ReadAllText(Path.Combine(m_aServer.Home, "inbox", "up.txt")));
            Assert.StartsWith("SUCCESS", Results());

            Run(Parms("D", "up.txt", "secret"));

            Assert.Equal(new string('x', 5000), File.ReadAllText(Path.Combine(m_sDir, "down.txt")));
            // The results file is checked for no FAILURE rather than for a leading SUCCESS, since
            // it may still hold the upload's line.
            Assert.DoesNotContain("FAILURE", Results());
        }

        [Fact]
        public void WrongPasswordAppendsFailure()
        {
            string sLocal = Path.Combine(m_sDir, "up.txt");
            File.WriteAllText(sLocal, "data");

            string sOut = Run(Parms("U", sLocal, "wrong"));

            Assert.Contains("Upload Error", sOut);
            Assert.StartsWith("FAILURE", Results());
        }

        [Fact]
        public void MissingLocalFileOrResultsFileNameFailsWithoutCrashing()
        {
            string sOut = Run(Parms("U", Path.Combine(m_sDir, "nothere.txt"), "secret"));

            Assert.Contains("Upload Error", sOut);
            Assert.StartsWith("FAILURE", Results());

            // With no szResultsFileName, the program reports an ArgumentException in its output
            // and does not end with an unhandled exception.
            sOut = Run("szActionType=U|szInFileName=" + Path.Combine(m_sDir, "nothere.txt"));

            Assert.Contains("ArgumentException", sOut);
            Assert.DoesNotContain("Unhandled", sOut);
        }

        [Fact]
        public void MissingRemoteFileAppendsFailure()
        {
            string sOut = Run(Parms("D", "nothere.txt", "secret"));

            Assert.Contains("Download Error", sOut);
            Assert.StartsWith("FAILURE", Results());
        }

        [Fact]
        public void ParameterFileKeepsEqualsInValuesSkipsUnknownKeysAndKeepsLastRepeat()
        {
            // Each pair is split at its first =, so a=b stays whole. The unknown key and the pair
            // without = are skipped, and the second szUserName wins. DiagnosticMode=Y makes the
            // program print each parameter as a padded name, =, a tab, then the value.
            string sOut = Run("DiagnosticMode=Y|szUserName=first|bogus=1|szUserName=a=b|noequals|szActionType=D");

            Assert.Contains("szUserName       =\ta=b", sOut);
            Assert.Contains("szActionType     =\tD", sOut);
        }
    }
}
