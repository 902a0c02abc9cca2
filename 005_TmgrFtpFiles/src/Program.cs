/*
 * Reads a parameter file of key=value pairs, transfers one file over FTP in binary mode in the
 * direction it names, then appends SUCCESS or FAILURE to a results file. Main fills a ReadParmFile
 * from the file, which sets its public string fields. It then calls Upload when the action type is
 * "U" and Download for any other value. Both transfer methods catch their own exceptions, print
 * the message and return false, so Main only sees a boolean. In diagnostic mode the parsed values
 * are printed, with the password masked, and the run waits for a key before transferring.
 */
using System;
using System.IO;
using System.Net;

namespace TmgrFtpFiles
{
    internal class Program
    {
        /// <summary>
        /// The parameter file path is taken from the first command-line argument; every other
        /// setting comes from that file.
        /// </summary>
        private static void Main(string[] args)
        {
            string parmFile = args[0];
            ReadParmFile theParmFile = new ReadParmFile();
            // An unreadable parameter file names no results file, so the run stops with its error.
            if (theParmFile.getParmValues(parmFile) == false)
            {
                Console.WriteLine(theParmFile.errorMsg);
                return;
            }
            // The check is case-sensitive, so only an exact "Y" turns on the printout.
            if (theParmFile.DiagnosticMode == "Y")
            {
                theParmFile.printMembers();
            }

            Console.WriteLine("Please Wait. Transfering file...");

            // The result starts as success and only a failed transfer changes it; WriteLine adds a
            // line terminator after the embedded "\n", so each entry is followed by a blank line.
            string strResultFile = "SUCCESS\n";
            // Any other value, including "" when the key is absent from the file, takes the
            // download path.
            if (theParmFile.szActionType == "U")
            {
                // Upload the file with specified path filename.
                if (Upload(theParmFile.szURL, theParmFile.szUserName, theParmFile.szPassword, theParmFile.szInFileName, theParmFile.szSubDirectory) == false)
                {
                    Console.WriteLine("Error transferring file " + theParmFile.szInFileName + "  Press any key to continue.");
                    strResultFile = "FAILURE\n";
                }
            }
            else
            {
                // Download the file with specified path filename and make a new name for it.
                if (Download(theParmFile.szURL, theParmFile.szUserName, theParmFile.szPassword, theParmFile.szInFileName, theParmFile.szSubDirectory, theParmFile.szDownloadFile) == false)
                {
                    Console.WriteLine("Error transferring file " + theParmFile.szInFileName + "  Press any key to continue.");
                    strResultFile = "FAILURE\n";
                }
            }

            // Open result file for writing.
            try
            {
                // Write the result
                StreamWriter theFile = new StreamWriter(File.Open(theParmFile.szResultsFileName, FileMode.Append, FileAccess.Write));
                // The file was opened in Append mode, which creates it when absent and otherwise
                // keeps the results of earlier runs.
                theFile.WriteLine(strResultFile);
                theFile.Flush();
                theFile.Close();
            }
            catch (Exception e)
            {
                // A failure to write the result is only printed; Main returns normally either way.
                Console.WriteLine(e);
            }
        }
        private static bool Upload(
            string szURL,
            string szUserName,
            string szPassword,
            string szInFileName,
            string szSubDirectory)
        {
            try
            {
                // create the conditions for this upload request.
                FileInfo fileInfo = new FileInfo(szInFileName);
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + szURL + "/" + szSubDirectory + "/" + fileInfo.Name));

                request.Credentials = new NetworkCredential(szUserName, szPassword);
                // Closes the control connection after this one request instead of keeping it open.
                request.KeepAlive = false;
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.UseBinary = true;
                // Tells the server the exact byte count to expect, taken from the local file's
                // length.
                request.ContentLength = fileInfo.Length;

                // transfer the remote file.
                int buffLength = 2048;  // 2048 byte buffer.
                byte[] buff = new byte[buffLength];
                int contentLen;

                // Stream to which the file to be upload is written; both streams close on a failure too.
                using (FileStream fs = fileInfo.OpenRead())
                using (Stream strm = request.GetRequestStream())
                {
                    // Read returns 0 only at end of file, and each write uses the count actually
                    // read; a 5000-byte file goes out as 2048, 2048 and 904 bytes.
                    contentLen = fs.Read(buff, 0, buffLength);

                    while (contentLen != 0)
                    {
                        strm.Write(buff, 0, contentLen);
                        contentLen = fs.Read(buff, 0, buffLength);
                    }

                    strm.Close();
                    fs.Close();
                }

                // Reached only after every chunk was written without an exception.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upload Error ex=" + ex.Message);  // process the exception....
            }

            return false;
        }
        /// <summary>
        /// Unlike Upload, szInFileName goes into the URI as given, so it names the remote file
        /// relative to the subdirectory; the bytes are saved under szDownloadFile.
        /// </summary>
        private static bool Download(
            string szURL,
            string szUserName,
            string szPassword,
            string szInFileName,
            string szSubDirectory,
            string szDownloadFile)
        {
            try
            {
                // Create the request with network credentials
                FtpWebRequest theRequest = (FtpWebRequest)WebRequest.Create(new Uri("ftp://" + szURL + "/" + szSubDirectory + "/" + szInFileName));
                // Binary mode keeps the bytes unchanged instead of converting line endings.
                theRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                theRequest.UseBinary = true;
                theRequest.Credentials = new NetworkCredential(szUserName, szPassword);

                // Create a response for download that resides on the server
                FtpWebResponse response = (FtpWebResponse)theRequest.GetResponse();

                // Create FileStream to write to the file, once the server has the file to send
                FileStream outputStream = new FileStream(szDownloadFile, FileMode.Create);

                // Get the stream to read the remote file from.
                Stream responseStream = response.GetResponseStream();
                int bufferSize = 2048;

                int readCount;

                byte[] buffer = new byte[bufferSize];
                // Same chunked copy as in Upload: reading stops when Read returns 0, and only the
                // bytes actually read are written.
                readCount = responseStream.Read(buffer, 0, bufferSize);

                while (readCount > 0)
                {
                    outputStream.Write(buffer, 0, readCount);
                    readCount = responseStream.Read(buffer, 0, bufferSize);
                }

                // The local file holds all received bytes once outputStream is closed.
                responseStream.Close();
                outputStream.Close();
                response.Close();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Download Error ex=" + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// All fields start as "" so a key missing from the parameter file leaves an empty string
        /// rather than null.
        /// </summary>
        class ReadParmFile
        {
            public string szActionType;
            public string szResultsFileName;
            public string szURL;
            public string szUserName;
            public string szPassword;
            public string szInFileName;
            public string szSubDirectory;
            public string szDownloadFile;
            public string DiagnosticMode;
            public string errorMsg;
            public ReadParmFile()
            {
                szActionType = "";
                szResultsFileName = "";
                szURL = "";
                szUserName = "";
                szPassword = "";
                szInFileName = "";
                szSubDirectory = "";
                szDownloadFile = "";
                DiagnosticMode = "";
                errorMsg = "";
            }

            /// <summary>
            /// The text is split on '|', and each piece only at its first '=', so a value may
            /// itself contain '=': "szURL=srv|szPassword=a=b" gives szPassword "a=b". Unknown keys
            /// are skipped, and a key given twice keeps its last value. Whitespace and newlines are
            /// not trimmed, so a line break after the last pair becomes part of that value. A piece
            /// that is exactly a key name with no '=' leaves keyValue with one element, and
            /// indexing [1] throws.
            /// </summary>
            public bool getParmValues(string tmgrParmFile)
            {
                try
                {
                    string blockText = File.ReadAllText(tmgrParmFile);
                    string[] pairs = blockText.Split('|');
                    foreach (string s in pairs)
                    {
                        string[] keyValue = s.Split(new char[] { '=' }, 2);
                        if (keyValue[0] == "szActionType")
                        {
                            szActionType = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szResultsFileName")
                        {
                            szResultsFileName = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szURL")
                        {
                            szURL = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szUserName")
                        {
                            szUserName = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szPassword")
                        {
                            szPassword = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szInFileName")
                        {
                            szInFileName = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szSubDirectory")
                        {
                            szSubDirectory = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "szDownloadFile")
                        {
                            szDownloadFile = keyValue[1];
                            continue;
                        }
                        else if (keyValue[0] == "DiagnosticMode")
                        {
                            DiagnosticMode = keyValue[1];
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A missing or unreadable file, or that out-of-range index, ends up here;
                    // fields set before the failure keep their values.
                    errorMsg = ex.Message;
                    return false;
                }
                return true;
            }
            /// <summary>
            /// The password shows only as asterisks, or blank when empty, and the call blocks until
            /// a key is pressed.
            /// </summary>
            public void printMembers()
            {
                Console.WriteLine("szActionType     =\t" + szActionType);
                Console.WriteLine("szResultsFileName=\t" + szResultsFileName);
                Console.WriteLine("szURL            =\t" + szURL);
                Console.WriteLine("szUserName       =\t" + szUserName);
                Console.WriteLine("szPassword       =\t" + (string.IsNullOrEmpty(szPassword) ? "" : "********"));
                Console.WriteLine("szInFileName     =\t" + szInFileName);
                Console.WriteLine("szSubDirectory   =\t" + szSubDirectory);
                Console.WriteLine("szDownloadFile   =\t" + szDownloadFile);
                Console.WriteLine("DiagnosticMode   =\t" + DiagnosticMode);
                Console.WriteLine("errorMsg=\t" + errorMsg);
                Console.WriteLine("Press the ENTER key to continue...");
                Console.ReadKey();
            }
        }
    }
}
