/*
 * Downloads a data file over FTP with SSL from the server named in the EphemerisServer app
 * setting, saves it under its own name in the current directory and, on request, turns it into a
 * console script. Main prints a notice, checks web access, reads the arguments into a file name
 * and a script flag, streams the download to disk and then re-reads that saved file to write the
 * script. Every failure, including bad arguments, lands in one catch that prints a red failure
 * status with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using static System.Net.ServicePointManager;
using static System.Net.WebRequestMethods;

namespace getephemeris
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string filename = "mellenia000.bee";
                // The same notice lines go to the console now and, when a script is written, into
                // the script as comment lines.
                List<string> copyrightNotice = FormCopyrightNotice();

                copyrightNotice.ForEach(line => Console.WriteLine("{0}", line));

                // Verify connection to internet
                if (IsInternetAvailable() != true)
                {
                    throw new Exception("Internet connection is unavailable.");
                }

                bool writeScript = false;

                // Arguments are read in order, so a later file choice replaces an earlier one; an
                // argument shorter than the characters indexed below throws, and the catch reports
                // that as a failed download.
                foreach (string s in args)
                {
                    if (s[0] == '-')
                    {
                        if (s[1] == 's')
                        {
                            writeScript = true;
                        }
                        else
                        {
                            throw new Exception("Unknown option."); 
                        }
                    }

                    else if (s[0] == '+')
                    {
                        if (s[1] == 'c')
                        {
                            filename = "mellenia001.bee";
                        }
                        else if (s[1] == 'g')
                        {
                            filename = "mellenia101.bee";
                        }
                        else if (char.IsDigit(s[1]) && char.IsDigit(s[2]) && char.IsDigit(s[3]))
                        {
                            filename = "mellenia" + s[1] + s[2] + s[3] + ".bee";
                        }
                        else
                        {
                            throw new Exception("Unknown option.");
                        }

                        
                    }
                    else
                    {
                        throw new Exception("Unknown parameter.");
                    }
                }

                string ephemerisFtpAddress = "ftp://" + ConfigurationManager.AppSettings["EphemerisServer"] + "//CurrentDataFiles/" + filename;

                string ftpUserName = "<ftp-user>";
                string ftpPassword = "<ftp-password>";

                // Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ephemerisFtpAddress);
                // Passive mode lets the client open the data connection, binary mode keeps the
                // bytes unchanged, and EnableSsl asks for an encrypted session.
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.KeepAlive = true;
                request.UsePassive = true;
                request.UseBinary = true;
                request.EnableSsl = true;

                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);

                Console.WriteLine("Progress");                
                Console.WriteLine("  Connecting to server");
                Console.WriteLine("  Logging in");

                // Connecting, logging in and starting the transfer happen here, which is why the
                // progress lines above are printed first.
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream);

                Console.WriteLine("  Downloading Ephemeris file \"{0}\"", Path.GetFileName(ephemerisFtpAddress));

                // FileMode.Create overwrites any earlier copy of the same file.
                using (FileStream writer = new FileStream(filename, FileMode.Create))
                {
                    int bufferSize = 2048;
                    int readCount;
                    byte[] buffer = new byte[bufferSize];

                    // Read returns 0 only at end of stream, so the loop copies whole chunks of up
                    // to 2048 bytes until the download is complete.
                    readCount = responseStream.Read(buffer, 0, bufferSize);
                    while (readCount > 0)
                    {
                        writer.Write(buffer, 0, readCount);
                        readCount = responseStream.Read(buffer, 0, bufferSize);
                    }
                }

                // Personalization
                if (writeScript == true)
                {
                    // The downloaded file is opened before filename is reassigned below; swapping
                    // the two steps would open the script name instead of the data.
                    using (FileStream outFile = new FileStream(filename, FileMode.Open))
                    {
                        // String that identifies the GPS console script will be generated here
                        filename = "ephemeris.gc";
                        using (StreamWriter scriptWriter = new StreamWriter(filename))
                        {
                            // A leading "#" turns each notice line into a script comment.
                            copyrightNotice.ForEach(line => scriptWriter.WriteLine("# {0}", line));

                            scriptWriter.WriteLine("# Convention");
                            scriptWriter.WriteLine("# @ command: performed by the board");
                            scriptWriter.WriteLine("# $ command: performed by the PC client (i.e. gpsconsole.exe)");
                            scriptWriter.WriteLine("");

                            scriptWriter.WriteLine("# Force entering configuration state");
                            scriptWriter.WriteLine("@STOP");
                            scriptWriter.WriteLine("");

                            scriptWriter.WriteLine("# Inject Extended Ephemeris into GPS board");
                            // The whole file follows this prefix on one line with no separators.
                            scriptWriter.Write("@EPHEM,");

                            int bufferSize = 2048;
                            int readCount;
                            byte[] buffer = new byte[bufferSize];

                            readCount = outFile.Read(buffer, 0, bufferSize);
                            while (readCount > 0)
                            {
                                for (int i = 0; i < readCount; i++)
                                {
                                    // Each byte becomes two uppercase hex digits, for example 10
                                    // becomes "0A", so a 2048-byte file adds 4096 characters to
                                    // the line.
                                    scriptWriter.Write(buffer[i].ToString("X2"));
                                }

                                readCount = outFile.Read(buffer, 0, bufferSize);
                            }

                            // Ends the hex line and leaves a blank line before the closing
                            // commands.
                            scriptWriter.Write("\n\n");

                            scriptWriter.WriteLine("$PAUSE 0.5");
                            scriptWriter.WriteLine("$QUIT");
                        }
                    }
                }

                // These closes come after the script step, so on success the connection stays open
                // until the script is written.
                reader.Close();
                response.Close();

                Console.WriteLine("  Disconnecting from server\r\n");
                Console.WriteLine("Status");
                Console.Write("  Ephemeris file download: ");
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Success!\r\n");
                Console.ResetColor();
            }
            catch (Exception exception)
            {
                // Exceptions from the web check, argument parsing, the transfer, file access or
                // the notice attributes all reach this block.
                Console.WriteLine("\r\nStatus");
                Console.Write("  Ephemeris file download: ");
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Failed!");
                Console.ResetColor();

                Console.Write("  Error message:");
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(" {0}\n", exception.Message);
                Console.ResetColor();
            }
        }

        /// <summary>
        /// Returns false when the file does not exist; otherwise starts Explorer with the file
        /// selected and returns true at once, without waiting for the process.
        /// </summary>
        public static bool ExploreFile(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
                return false;

            // The full path makes the argument name the file no matter what the current directory
            // is.
            filePath = System.IO.Path.GetFullPath(filePath);
            Process.Start("explorer.exe", $"/select,\"{filePath}\"");

            return true;
        }

        private static List<string> FormCopyrightNotice()
        {
            Assembly assm = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assm.Location);
            string version = fileVersion.FileVersion;

            string versionInfo = string.Format("Version: {0}", version);

            string title = ((AssemblyTitleAttribute)assm.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
            string company = ((AssemblyCompanyAttribute)assm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
            string copyright = ((AssemblyCopyrightAttribute)assm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;

            List<string> retValue = new List<string>();

            // Splitting on every line-break form puts each line of a multi-line attribute value
            // into the list as its own entry.
            retValue.AddRange(company.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));
            retValue.AddRange(title.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));
            retValue.AddRange(versionInfo.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));
            retValue.AddRange(copyright.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));

            // Blank entries set the fixed warning text apart from the lines above it and from
            // output that follows.
            retValue.Add("");
            retValue.Add("Warning: This computer program is protected by copyright law and international");
            retValue.Add("treaties. Unauthorized reproduction  or distribution  of this  program, or any");
            retValue.Add("portion of it, may result in severe civil and criminal penalties, and  will be");
            retValue.Add("prosecuted to the maximum extent possible under the law.");
            retValue.Add("");

            return retValue;
        }

        /// <summary>
        /// Indicates whether the internet can be reached.
        /// </summary>        
        /// <returns>
        ///     <c>true</c> if a network connection is available; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsInternetAvailable()
        {
            // Opening the stream is the whole test; any exception counts as no connection, and
            // nothing is read before the stream is closed.
            try
            {
                WebClient client = new WebClient();
                Stream stream = client.OpenRead("http://www.google.com");

                stream.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }


}
