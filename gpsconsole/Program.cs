/*
 * Drives a device on a serial port from a script of text commands, echoing what is sent and
 * received to the console and to a log file. Main checks the arguments, opens the log and the
 * port, starts the Read and KeyStroke threads, then passes each script line to SendCommand, which
 * the KeyStroke thread also calls for typed commands. Static flags (paused, operationStopped,
 * pauseOnString, quietRead) are shared across these threads to coordinate pauses and start/stop
 * state. The Get and Inject methods suspend the Read thread and talk to the port themselves,
 * moving binary blocks between the device and fixed files in the working directory.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System;
using System.Threading;
using System.Linq;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;

namespace gpsconsole
{
    /// <summary>
    /// All state is static and shared by three threads: the main thread running the script, the
    /// Read thread and the KeyStroke thread.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Opened once in Main. SendCommand writes to it from the main and keystroke threads, and
        /// ReadLine is called on it by Read and by the Get and Inject methods while Read is
        /// suspended.
        /// </summary>
        static SerialPort mySerialPort;
        /// <summary>
        /// Log file writer, set in Main before either thread starts; the catch in Main checks for
        /// null because a failure can happen before it is created.
        /// </summary>
        static StreamWriter myStreamWriter;
        /// <summary>
        /// Every timestamp is this UTC start time plus the stopwatch's elapsed time, so printed
        /// times advance with the monotonic stopwatch rather than being re-read from the system
        /// clock.
        /// </summary>
        static DateTime startTime = DateTime.UtcNow;
        static Stopwatch stopWatch = Stopwatch.StartNew();
        /// <summary>
        /// Created here but started only after the port is open and the log writer exists, since
        /// Read uses both from its first iteration.
        /// </summary>
        static Thread readThread = new Thread(Read);
        /// <summary>
        /// When true, Read keeps logging incoming lines but stops printing them; those lines are
        /// written raw, with no timestamp and no added newline.
        /// </summary>
        static bool quietRead = false;
        static Thread keyStrokeThread = new Thread(KeyStroke);

        /// <summary>
        /// Set by SendCommand for PAUSE "text"; SendCommand then polls it until Read clears it on
        /// seeing a line that contains pauseOnStringText.
        /// </summary>
        static bool pauseOnString = false;
        /// <summary>
        /// Set by Read when the awaited text arrives, so the matching line can be highlighted
        /// before both flags are cleared.
        /// </summary>
        static bool pauseOnStringDetected = false;
        static string pauseOnStringText;

        static bool operationStopped = true;
        /// <summary>
        /// True while a PAUSE is being handled; KeyStroke ignores 's', '@' and '$' while it is set,
        /// and the spacebar clears it to end an untimed pause.
        /// </summary>
        static bool paused = false;

        /// <summary>
        /// Turned on by the +t option; every FormTimeString call passes this value, so it controls
        /// timestamps on the console and in the log alike.
        /// </summary>
        static bool enableTimeStamp = false;

        public static void Main(string[] args)
        {

            try
            {
                // The notice is printed before argument checks, so it appears even when the usage
                // text follows.
                List<string> copyrightNotice = FormCopyrightNotice();
                copyrightNotice.ForEach(line => Console.WriteLine("{0}", line));

                // At least a COM port number and a script name are needed; with fewer, Main prints
                // usage and returns normally.
                if (args.Length < 2)
                {
                    PrintUsage();
                    return;
                }

                // args[0] is only the number: "3" becomes "COM3", which must be among the port
                // names the system reports, otherwise the exception below is caught and the
                // program exits with -1.
                string[] existingPortNames = SerialPort.GetPortNames();
                string comPortName = "COM" + args[0];
                if (!existingPortNames.Contains(comPortName))
                {
                    throw new Exception(string.Format("Unable to establish connection to COM PORT {0} ({1}).",
                        args[0],
                        comPortName));
                }

                // The name is tried as given and then with ".gc" appended, so "init" finds
                // "init.gc"; if neither exists the message shows the ".gc" form.
                string scriptFileName = args[1];
                if (!File.Exists(scriptFileName))
                {
                    scriptFileName = scriptFileName + ".gc";
                    if (!File.Exists(scriptFileName))
                    {
                        throw new Exception(string.Format("File \"{0}\" does not exist.", scriptFileName));
                    }
                }
                // Log name is the script's base name, an underscore, the start time as
                // yyyyMMddHHmmss in UTC, and ".log", created in the current directory; "init.gc"
                // yields "init_" followed by fourteen digits and ".log".
                string logFileName = Path.GetFileNameWithoutExtension(scriptFileName) + "_" + (startTime + stopWatch.Elapsed).ToString("yyyyMMddHHmmss") + ".log";
                myStreamWriter = new StreamWriter(logFileName);
                // AutoFlush pushes each write to disk at once, so the log is complete up to the
                // moment Environment.Exit ends the process.
                myStreamWriter.AutoFlush = true;

                string[] file = File.ReadAllLines(scriptFileName);
                // Leading whitespace is trimmed first so indented comments are recognised and
                // whitespace-only lines become empty for the filter below.
                file = file.Select(s => s.TrimStart()).ToArray(); //remove leading white space
                // Only whole-line comments are dropped here; a trailing "# ..." after a command is
                // stripped later in SendCommand.
                file = file.Where(s => !s.StartsWith("#") && !string.IsNullOrEmpty(s)).ToArray(); //remove comment and empty lines

                // Default rate, kept unless a numeric argument follows the script name.
                int baudRate = 115200;

                // Arguments after the first two are taken in any order: "+t" enables timestamps
                // and any integer becomes the baud rate, the last one winning. Any other "+x" is
                // an error, and an empty argument or a bare "+" throws on the index and also ends
                // as an error in the catch below.
                foreach (string arg in args.Skip(2))
                {
                    if (arg[0] == '+')
                    {
                        if (arg[1] == 't')
                        {
                            enableTimeStamp = true;
                        }
                        else
                        {
                            throw new Exception("Unknown option.");
                        }
                    }
                    else
                    {
                        // TryParse writes 0 into baudRate on failure, but the exception is thrown
                        // right after, so that value is never used.
                        if (!Int32.TryParse(arg, out baudRate))
                        {
                            throw new Exception(string.Format("\"{0}\" is not a valid baud rate.", arg));
                        }
                    }
                }

                // Port settings are 8 data bits, no parity, one stop bit, no handshake, with RTS
                // and DTR asserted and 8 KB buffers.
                mySerialPort = new SerialPort(comPortName);
                mySerialPort.BaudRate = baudRate;
                mySerialPort.Parity = Parity.None;
                mySerialPort.StopBits = StopBits.One;
                mySerialPort.DataBits = 8;
                mySerialPort.Handshake = Handshake.None;
                mySerialPort.RtsEnable = true;
                mySerialPort.DtrEnable = true;
                mySerialPort.WriteBufferSize = 8192;
                mySerialPort.ReadBufferSize = 8192;
                // The 500 ms read timeout is what makes every ReadLine loop in Read and the Get
                // and Inject methods wake with TimeoutException instead of blocking indefinitely;
                // those loops count attempts against it.
                mySerialPort.ReadTimeout = 500;
                mySerialPort.WriteTimeout = 500;
                mySerialPort.Open();
                // Bytes left in the driver buffers from before the program started are discarded
                // so the first lines Read sees are replies to this session.
                mySerialPort.DiscardInBuffer();
                mySerialPort.DiscardOutBuffer();
                // The reader starts before the first command is sent so replies to the script are
                // captured from the beginning.
                readThread.Start();
                keyStrokeThread.Start();
                
                // Lines are sent one at a time in file order; SendCommand blocks for PAUSE and for
                // the transfer commands, so later lines wait for them. The option hint prints
                // after the last line, so an empty script never shows it.
                for (int i = 0; i < file.Length; i++)
                {
                    SendCommand(file[i]);

                    if (i == file.Length - 1)
                    {
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("Options:");
                        Console.WriteLine("    s: Start/Stop");
                        Console.WriteLine("  Esc: Quit");
                    }
                }

                // Both thread bodies loop without a break, so the process normally ends through
                // Environment.Exit from QUIT, Esc, a declined KILL or a read error, rather than by
                // these joins returning.
                readThread.Join();
                keyStrokeThread.Join();

                mySerialPort.Close();

            }
            catch (Exception ex)
            {
                // Any exception from setup or from the script loop on this thread ends here: the
                // message is shown in red, appended to the log if it was opened, and the process
                // exits with code -1.
                Console.WriteLine("\r\nStatus");
                Console.Write("  Error message: ");
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("{0}\n", ex.Message);
                Console.ResetColor();
                if (myStreamWriter != null)
                {
                    myStreamWriter.Write("An error occurred: {0}", ex.Message);
                }
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Normalises one command, echoes and logs it, updates the shared flags, handles the
        /// commands that are acted on locally, and writes the rest to the port. Runs on the main
        /// thread for script lines and on the keystroke thread for typed ones.
        /// </summary>
        public static void SendCommand(string command)
        {
            int commentStartLocation = command.IndexOf('#');
            // Only a '#' after the first character is treated as a trailing comment; "@GSTP #
            // idle" becomes "@GSTP ", and the trailing space disappears when tokens are split.
            if (commentStartLocation > 0)
            {
                command = command.Substring(0, commentStartLocation);
            }

            // Splitting on '@', '$' and space with empties removed collapses spacing: "@ PAUSE
            // 2" gives ["PAUSE", "2"]. An '@' or '$' inside the text also separates tokens.
            string[] tokens = command.Split(new[] { "@", "$", " " }, StringSplitOptions.RemoveEmptyEntries);

            string commandLine;
            // The prefix is kept and the tokens rejoined with single spaces and a CRLF ending, so
            // "$ECHO   hi" becomes "$ECHO hi\r\n".
            if (command.StartsWith("@"))
            {
                commandLine = "@" + string.Join(" ", tokens) + "\r\n";
            }
            else if (command.StartsWith("$"))
            {
                commandLine = "$" + string.Join(" ", tokens) + "\r\n";
            }
            else
            {
                // A line with neither prefix is reported on the console and in the log and never
                // reaches the port.
                string currentTime = FormTimeString(enableTimeStamp);

                Console.WriteLine(currentTime + "Command \"{0}\" must start with with \"@\" or \"$\". Command was not sent", command);
                myStreamWriter.WriteLine(currentTime + "Command \"{0}\" must start with with \"@\" or \"$\"Command was not sent", command);
                return;
            }

            string now = FormTimeString(enableTimeStamp);

            // Write is used without a newline because commandLine already ends in CRLF; the echo
            // shows the normalised line even for commands later replaced or handled locally.
            Console.Write(now + commandLine);
            myStreamWriter.Write(now + commandLine);

            // Tokens are matched whole and anywhere in the line, so any command containing a START
            // token, such as "@ECHO START", also marks the operation as running.
            if (tokens.Contains("START"))
            {
                operationStopped = false;
            }

            if (tokens.Contains("STOP"))
            {
                operationStopped = true;
            }

            // PAUSE is never sent to the device. A bare PAUSE waits for the spacebar, a number
            // waits that many seconds, a quoted text waits for a device line containing it, and
            // anything else is reported as invalid.
            if (tokens.Contains("PAUSE")) 
            {
                paused = true;
                if (tokens.Length == 1)
                {
                    Pause();
                }
                else
                {
                    double sleepTimeInSeconds = 0;
                    // Parsing with the en-US culture makes "1.5" mean one and a half seconds
                    // whatever the system locale; 1.5 gives 1500 ms.
                    if (Double.TryParse(tokens[1], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out sleepTimeInSeconds))
                    {
                        int sleepTimeInMilliSeconds = (int)(sleepTimeInSeconds * 1000);
                        // Fractions below a millisecond truncate to zero, so "0" or "0.0004" fall
                        // back to waiting for the spacebar instead of not waiting.
                        if (sleepTimeInMilliSeconds == 0)
                        {
                            Pause();
                        }
                        else
                        {
                            Pause(sleepTimeInMilliSeconds);
                        }
                    }
                    else if (tokens[1].StartsWith("\""))
                    {
                        // Splitting the original command on quotes and taking element 1 yields the
                        // text between the first pair: @PAUSE "Fix ok" splits into "@PAUSE " and
                        // "Fix ok", so the awaited text is "Fix ok".
                        pauseOnStringText = command.Split(new[] { "\"" }, StringSplitOptions.RemoveEmptyEntries)[1];
                        pauseOnString = true;
                        // The detected flag is cleared before waiting so a detection left from an
                        // earlier pause cannot end this one.
                        pauseOnStringDetected = false;
                        // There is no timeout; this thread polls every 50 ms until Read sees a
                        // line containing the text and clears pauseOnString.
                        while (pauseOnString)
                        {
                            Thread.Sleep(50);
                        }
                    }
                    else
                    {
                        paused = false;
                        Console.WriteLine(now + "Invalid PAUSE arguments");
                        myStreamWriter.Write(now + "Invalid PAUSE arguments");
                    }
                }
                // paused is cleared on every path, including the invalid-argument one, before
                // returning without touching the port.
                paused = false;
                return;
            }

            // SYNCTIME is replaced by the current UTC time; the '@' form sends "@GTIM" and the '$'
            // form sends "@TIME", both with an '@' prefix. The format gives unpadded year parts
            // for month, day and hour and two-digit minutes and seconds, separated by spaces.
            if (tokens.Contains("SYNCTIME"))
            {
                if (command.StartsWith("@"))
                {
                    commandLine = "@GTIM " + DateTime.UtcNow.ToString("yyyy M d H mm ss") + "\r\n";
                }
                else if (command.StartsWith("$"))
                {
                    commandLine = "@TIME " + DateTime.UtcNow.ToString("yyyy M d H mm ss") + "\r\n";
                }
            }
            else if (tokens.Contains("KILL"))
            {
                if (tokens.Contains("FIRMWARE"))
                {
                    Console.WriteLine("\n");
                    Console.WriteLine("         *** W A R N I N G ***");
                    Console.WriteLine("THIS COMMAND WILL ERASE THE FIRMWARE!!\n");
                    Console.Write("Type \"KILL FIRMWARE NOW\" to confirm: ");
                    string confirmation = Console.ReadLine();
                    // Trim allows surrounding spaces, but the comparison is case-sensitive, so
                    // "kill firmware now" aborts.
                    if (confirmation.Trim() != "KILL FIRMWARE NOW")
                    {
                        Console.Write("KILL FIRMWARE ABORTED");
                        // The reader is suspended so nothing more is printed, then the process
                        // ends with Environment.ExitCode, which is 0 unless set elsewhere.
                        readThread.Suspend();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                }
                else if (tokens.Contains("AUTH"))
                {
                    Console.WriteLine("\n");
                    Console.WriteLine("         *** W A R N I N G ***");
                    Console.WriteLine("THIS COMMAND WILL UNAUTHORIZE THE BOARD!!\n");
                    Console.Write("Type \"KILL AUTH NOW\" to confirm: ");
                    string confirmation = Console.ReadLine();
                    if (confirmation.Trim() != "KILL AUTH NOW")
                    {
                        Console.Write("KILL AUTH ABORTED");
                        readThread.Suspend();
                        Environment.Exit(Environment.ExitCode);
                        return;
                    }
                }
            }
            else if (tokens.Contains("GETEPHEM"))
            {
                // The transfer commands are handled locally. Read is suspended so its ReadLine
                // cannot consume the replies the transfer method waits for, and 500 ms pass before
                // the method starts. Each method reports failure by printing and returning, so
                // Resume runs after both Done and Err outcomes.
                readThread.Suspend();
                Thread.Sleep(500);
                GetEphemeris();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("SENDEPHEM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                InjectEphemeris();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("GETGLOEPHEM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                GetGlonassEphemeris();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("SENDGLOEPHEM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                InjectGlonassEphemeris();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("GETALM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                GetAlmanac();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("SENDALM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                InjectAlmanac();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("GETGLOALM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                GetGlonassAlmanac();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("SENDGLOALM"))
            {
                readThread.Suspend();
                Thread.Sleep(500);
                InjectGlonassAlmanac();
                readThread.Resume();
                return;
            }
            else if (tokens.Contains("QUIT"))
            {
                // QUIT is not sent to the device; it stops the reader and ends the process.
                readThread.Suspend();
                Environment.Exit(Environment.ExitCode);
                return;
            }
            else if (tokens.Contains("ECHO"))
            {
                // Skip(1) drops the first token, so "@ECHO  hello   world" prints "hello world";
                // spacing is collapsed because the text is rebuilt from tokens.
                string textToEcho = string.Join(" ", tokens.Skip(1));
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine(now + textToEcho);
                myStreamWriter.WriteLine(now + textToEcho);
                Console.ResetColor();
                return;
            }
            else if (tokens.Contains("QUIET"))
            {
                // A bare QUIET turns quiet mode on; an integer argument sets it, nonzero meaning
                // on and 0 off, so "QUIET 0" restores printing of incoming lines.
                if (tokens.Length == 1)
                {
                    quietRead = true;
                    return;
                }
                else
                {
                    int quietMode;
                    if (Int32.TryParse(tokens[1], out quietMode))
                    {
                        quietRead = quietMode != 0;
                        return;
                    }
                    else
                    {
                        Console.WriteLine(now + "Invalid QUIET arguments");
                        myStreamWriter.Write(now + "Invalid QUIET arguments");
                        return;
                    }
                }
            }

            // Reached by ordinary commands, START and STOP, SYNCTIME with its replaced line, and
            // confirmed KILL commands.
            mySerialPort.Write(commandLine);
        }

        public static void GetEphemeris()
        {
            string currentTime;
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s = "";
            string ss = "";
            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                // Reads that time out still count as attempts, so silence from the device uses up
                // the 3 tries in about 1.5 s before the command is resent.
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        // The previous line is joined to the current one with Environment.NewLine
                        // removed, so the marker is found whether it lies in either line or across
                        // their junction.
                        string sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            // If the device never answers "[GSTP] Done" after 5 rounds, nothing else is sent and
            // no file is written.
            if (!isAtDone)
            {
                string sz = "[GETEPHEM] Err Idling";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }

            mySerialPort.Write("@GEMG\r\n");
            bool isReady = false;
            int bytesAvailable = 0;
            // Fixed 20 KB buffer; the reply must fit in it along with the trailing marker.
            byte[] bufferBytes = new byte[20 * 1024];
            int nextIndex = 0;
            readTries = 0;
            while (!isReady && readTries < 1000)
            {
                try
                {
                    bytesAvailable = mySerialPort.BytesToRead;
                    readTries++;
                    // Every poll counts, empty ones included, so 1000 polls with 5 ms sleeps give
                    // roughly 5 seconds of silence before giving up.
                    if (bytesAvailable == 0) { Thread.Sleep(5); continue; }
                    mySerialPort.Read(bufferBytes, nextIndex, bytesAvailable);
                    nextIndex += bytesAvailable;
                    // "[GEMG] Done" is 11 characters; looking in the last 13 bytes leaves room for
                    // two trailing bytes, so a stream ending "...[GEMG] Done\r\n" matches with the
                    // marker and CRLF exactly filling the window.
                    if (nextIndex < 13) continue;
                    string fileBufferString = Encoding.ASCII.GetString(bufferBytes, nextIndex - 13, 13);
                    isReady = fileBufferString.Contains("[GEMG] Done");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}.{1},{2}", ex.Message, ex.ToString(), bytesAvailable.ToString());
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isReady)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + "[GETEPHEM] Err Receiving Ephemeris");
                Console.ResetColor();
                return;
            }
            Console.WriteLine(currentTime + "[GETEPHEM] Done");

            // FileMode.Create replaces any earlier file. The last 13 bytes, the marker window, are
            // left out: with 4109 bytes received, 4096 are written.
            BinaryWriter output = new BinaryWriter(File.Open("ephem.gpsepm", FileMode.Create));
            if (nextIndex >= 13)
                output.Write(bufferBytes, 0, nextIndex - 13);
            output.Close();
        }

        public static void GetGlonassEphemeris()
        {
            string currentTime;
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s = "";
            string ss = "";
            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        string sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isAtDone)
            {
                string sz = "[GETGLOEPHEM] Err Idling";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }

            mySerialPort.Write("@LEMG\r\n");
            bool isReady = false;
            int bytesAvailable = 0;
            byte[] bufferBytes = new byte[20 * 1024];
            int nextIndex = 0;
            readTries = 0;
            while (!isReady && readTries < 1000)
            {
                try
                {
                    bytesAvailable = mySerialPort.BytesToRead;
                    readTries++;
                    if (bytesAvailable == 0) { Thread.Sleep(5); continue; }
                    mySerialPort.Read(bufferBytes, nextIndex, bytesAvailable);
                    nextIndex += bytesAvailable;
                    if (nextIndex < 13) continue;
                    string fileBufferString = Encoding.ASCII.GetString(bufferBytes, nextIndex - 13, 13);
                    isReady = fileBufferString.Contains("[LEMG] Done");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}.{1},{2}", ex.Message, ex.ToString(), bytesAvailable.ToString());
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isReady)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + "[GETGLOEPHEM] Err Receiving Ephemeris");
                Console.ResetColor();
                return;
            }
            Console.WriteLine(currentTime + "[GETGLOEPHEM] Done");

            BinaryWriter output = new BinaryWriter(File.Open("ephem.glnepm", FileMode.Create));
            if (nextIndex >= 13)
                output.Write(bufferBytes, 0, nextIndex - 13);
            output.Close();
        }

         public static void InjectEphemeris()
        {
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s;
            string currentTime;
            string ss = "";
            string sz = "";

            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }   
            }

            if (!isAtDone)
            {
                currentTime = FormTimeString(enableTimeStamp);
                string status = "[SENDEPHEM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + status);
                Console.ResetColor();
                return;
            }
            mySerialPort.Write("@GEMS\r\n");
            // ss is not reset here, so the first join in this loop includes the last line read in
            // the idle phase.
            readTries = 0;
            bool isReady = false;
            while (isAtDone && !isReady && readTries < 10)
            {
                try
                {
                    readTries++;
                    s = mySerialPort.ReadLine();
                    sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                    ss = s;
                    isReady = sz.Contains("[GEMS] Ready");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}", ex.Message);
                }
            }
            if (!isReady)
            {
                currentTime = FormTimeString(enableTimeStamp);
                string status = "[SENDEPHEM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + status);
                Console.ResetColor();
                return;
            }

            // The file is read whole into memory; it is the one GetEphemeris writes, in the
            // current directory.
            byte[] memBlock = File.ReadAllBytes("ephem.gpsepm");

            retries = 0;
            bool isDone = false;
            while (isAtDone && isReady && !isDone && retries < 2)
            {
                retries++;

                // On a retry the entire block is sent again from the start. Two rounds of 10 reads
                // at up to 500 ms each bound the wait at about 10 seconds of silence.
                mySerialPort.Write(memBlock, 0, memBlock.Length);

                // ss is reset so the "[GEMS] Ready" line from the previous phase cannot be joined
                // with a new line.
                s = "";
                ss = "";
                sz = "";
                readTries = 0;
                while (!isDone && readTries < 10)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isDone = sz.Contains("[GEMS] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isDone)
            {
                sz = "[SENDEPHEM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }
            sz = "[SENDEPHEM] Done";
            Console.WriteLine(currentTime + sz);
        }

         public static void InjectAlmanac()
         {
             bool isAtDone = false;
             int readTries = 0;
             int retries = 0;
             string s;
             string currentTime;
             string ss = "";
             string sz = "";

             while (!isAtDone && retries < 5)
             {
                 retries++;

                 mySerialPort.Write("@GSTP\r\n");

                 s = "";
                 ss = "";
                 readTries = 0;
                 while (!isAtDone && readTries < 3)
                 {
                     try
                     {
                         readTries++;
                         s = mySerialPort.ReadLine();
                         sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                         ss = s;
                         isAtDone = sz.Contains("[GSTP] Done");
                     }
                     catch (TimeoutException) { }
                     catch (Exception ex)
                     {
                         Console.WriteLine("An error occurred: {0}", ex.Message);
                     }
                 }
             }

             if (!isAtDone)
             {
                 currentTime = FormTimeString(enableTimeStamp);
                 string status = "[SENDALM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + status);
                 Console.ResetColor();
                 return;
             }
             mySerialPort.Write("@GALS\r\n");
             readTries = 0;
             bool isReady = false;
             while (isAtDone && !isReady && readTries < 10)
             {
                 try
                 {
                     readTries++;
                     s = mySerialPort.ReadLine();
                     sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                     ss = s;
                     isReady = sz.Contains("[GALS] Ready");
                 }
                 catch (TimeoutException) { }
                 catch (Exception ex)
                 {
                     Console.WriteLine("An error occurred: {0}", ex.Message);
                 }
             }
             if (!isReady)
             {
                 currentTime = FormTimeString(enableTimeStamp);
                 string status = "[SENDALM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + status);
                 Console.ResetColor();
                 return;
             }

             byte[] memBlock = File.ReadAllBytes("alm.gpsalm");

             retries = 0;
             bool isDone = false;
             while (isAtDone && isReady && !isDone && retries < 2)
             {
                 retries++;

                 mySerialPort.Write(memBlock, 0, memBlock.Length);

                 s = "";
                 ss = "";
                 sz = "";
                 readTries = 0;
                 while (!isDone && readTries < 10)
                 {
                     try
                     {
                         readTries++;
                         s = mySerialPort.ReadLine();
                         sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                         ss = s;
                         isDone = sz.Contains("[GALS] Done");
                     }
                     catch (TimeoutException) { }
                     catch (Exception ex)
                     {
                         Console.WriteLine("An error occurred: {0}", ex.Message);
                     }
                 }
             }

             currentTime = FormTimeString(enableTimeStamp);

             if (!isDone)
             {
                 sz = "[SENDALM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + sz);
                 Console.ResetColor();
                 return;
             }
             sz = "[SENDALM] Done";
             Console.WriteLine(currentTime + sz);
         }

         public static void InjectGlonassEphemeris()
         {
             bool isAtDone = false;
             int readTries = 0;
             int retries = 0;
             string s;
             string currentTime;
             string ss = "";
             string sz = "";

             while (!isAtDone && retries < 5)
             {
                 retries++;

                 mySerialPort.Write("@GSTP\r\n");

                 s = "";
                 ss = "";
                 readTries = 0;
                 while (!isAtDone && readTries < 3)
                 {
                     try
                     {
                         readTries++;
                         s = mySerialPort.ReadLine();
                         sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                         ss = s;
                         isAtDone = sz.Contains("[GSTP] Done");
                     }
                     catch (TimeoutException) { }
                     catch (Exception ex)
                     {
                         Console.WriteLine("An error occurred: {0}", ex.Message);
                     }
                 }
             }

             if (!isAtDone)
             {
                 currentTime = FormTimeString(enableTimeStamp);
                 string status = "[SENDGLOEPHEM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + status);
                 Console.ResetColor();
                 return;
             }
             mySerialPort.Write("@LEMS\r\n");
             readTries = 0;
             bool isReady = false;
             while (isAtDone && !isReady && readTries < 10)
             {
                 try
                 {
                     readTries++;
                     s = mySerialPort.ReadLine();
                     sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                     ss = s;
                     isReady = sz.Contains("[LEMS] Ready");
                 }
                 catch (TimeoutException) { }
                 catch (Exception ex)
                 {
                     Console.WriteLine("An error occurred: {0}", ex.Message);
                 }
             }
             if (!isReady)
             {
                 currentTime = FormTimeString(enableTimeStamp);
                 string status = "[SENDGLOEPHEM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + status);
                 Console.ResetColor();
                 return;
             }

             byte[] memBlock = File.ReadAllBytes("ephem.glnepm");

             retries = 0;
             bool isDone = false;
             while (isAtDone && isReady && !isDone && retries < 2)
             {
                 retries++;

                 mySerialPort.Write(memBlock, 0, memBlock.Length);

                 s = "";
                 ss = "";
                 sz = "";
                 readTries = 0;
                 while (!isDone && readTries < 10)
                 {
                     try
                     {
                         readTries++;
                         s = mySerialPort.ReadLine();
                         sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                         ss = s;
                         isDone = sz.Contains("[LEMS] Done");
                     }
                     catch (TimeoutException) { }
                     catch (Exception ex)
                     {
                         Console.WriteLine("An error occurred: {0}", ex.Message);
                     }
                 }
             }

             currentTime = FormTimeString(enableTimeStamp);

             if (!isDone)
             {
                 sz = "[SENDGLOEPHEM] Err";
                 Console.ForegroundColor = ConsoleColor.Red;
                 Console.WriteLine(currentTime + sz);
                 Console.ResetColor();
                 return;
             }
             sz = "[SENDGLOEPHEM] Done";
             Console.WriteLine(currentTime + sz);
         }

        public static void GetAlmanac()
        {
            string currentTime;
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s = "";
            string ss = "";
            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        string sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isAtDone)
            {
                string sz = "[GETALM] Err Idling";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }

            mySerialPort.Write("@GALG\r\n");
            bool isReady = false;
            int bytesAvailable = 0;
            byte[] bufferBytes = new byte[20 * 1024];
            int nextIndex = 0;
            readTries = 0;
            while (!isReady && readTries < 1000)
            {
                try
                {
                    bytesAvailable = mySerialPort.BytesToRead;
                    readTries++;
                    if (bytesAvailable == 0) { Thread.Sleep(5); continue; }
                    mySerialPort.Read(bufferBytes, nextIndex, bytesAvailable);
                    nextIndex += bytesAvailable;
                    if (nextIndex < 13) continue;
                    string fileBufferString = Encoding.ASCII.GetString(bufferBytes, nextIndex - 13, 13);
                    isReady = fileBufferString.Contains("[GALG] Done");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}.{1},{2}", ex.Message, ex.ToString(), bytesAvailable.ToString());
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isReady)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + "[GETALM] Err Receiving Almanac");
                Console.ResetColor();
                return;
            }
            Console.WriteLine(currentTime + "[GETALM] Done");

            BinaryWriter output = new BinaryWriter(File.Open("alm.gpsalm", FileMode.Create));
            if (nextIndex >= 13)
                output.Write(bufferBytes, 0, nextIndex - 13);
            output.Close();
        }
        public static void GetGlonassAlmanac()
        {
            string currentTime;
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s = "";
            string ss = "";
            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        string sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isAtDone)
            {
                string sz = "[GETGLOALM] Err Idling";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }

            mySerialPort.Write("@LALG\r\n");
            bool isReady = false;
            int bytesAvailable = 0;
            byte[] bufferBytes = new byte[20 * 1024];
            int nextIndex = 0;
            readTries = 0;
            while (!isReady && readTries < 1000)
            {
                try
                {
                    bytesAvailable = mySerialPort.BytesToRead;
                    readTries++;
                    if (bytesAvailable == 0) { Thread.Sleep(5); continue; }
                    mySerialPort.Read(bufferBytes, nextIndex, bytesAvailable);
                    nextIndex += bytesAvailable;
                    if (nextIndex < 13) continue;
                    string fileBufferString = Encoding.ASCII.GetString(bufferBytes, nextIndex - 13, 13);
                    isReady = fileBufferString.Contains("[LALG] Done");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}.{1},{2}", ex.Message, ex.ToString(), bytesAvailable.ToString());
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isReady)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + "[GETGLOALM] Err Receiving Almanac");
                Console.ResetColor();
                return;
            }
            Console.WriteLine(currentTime + "[GETGLOALM] Done");

            BinaryWriter output = new BinaryWriter(File.Open("alm.glnalm", FileMode.Create));
            if (nextIndex >= 13)
                output.Write(bufferBytes, 0, nextIndex - 13);
            output.Close();
        }

        public static void InjectGlonassAlmanac()
        {
            bool isAtDone = false;
            int readTries = 0;
            int retries = 0;
            string s;
            string currentTime;
            string ss = "";
            string sz = "";

            while (!isAtDone && retries < 5)
            {
                retries++;

                mySerialPort.Write("@GSTP\r\n");

                s = "";
                ss = "";
                readTries = 0;
                while (!isAtDone && readTries < 3)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isAtDone = sz.Contains("[GSTP] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            if (!isAtDone)
            {
                currentTime = FormTimeString(enableTimeStamp);
                string status = "[SENDGLOALM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + status);
                Console.ResetColor();
                return;
            }
            mySerialPort.Write("@LALS\r\n");
            readTries = 0;
            bool isReady = false;
            while (isAtDone && !isReady && readTries < 10)
            {
                try
                {
                    readTries++;
                    s = mySerialPort.ReadLine();
                    sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                    ss = s;
                    isReady = sz.Contains("[LALS] Ready");
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: {0}", ex.Message);
                }
            }
            if (!isReady)
            {
                currentTime = FormTimeString(enableTimeStamp);
                string status = "[SENDGLOALM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + status);
                Console.ResetColor();
                return;
            }

            byte[] memBlock = File.ReadAllBytes("alm.glnalm");

            retries = 0;
            bool isDone = false;
            while (isAtDone && isReady && !isDone && retries < 2)
            {
                retries++;

                mySerialPort.Write(memBlock, 0, memBlock.Length);

                s = "";
                ss = "";
                sz = "";
                readTries = 0;
                while (!isDone && readTries < 10)
                {
                    try
                    {
                        readTries++;
                        s = mySerialPort.ReadLine();
                        sz = (ss + s).Replace(Environment.NewLine, string.Empty);
                        ss = s;
                        isDone = sz.Contains("[LALS] Done");
                    }
                    catch (TimeoutException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred: {0}", ex.Message);
                    }
                }
            }

            currentTime = FormTimeString(enableTimeStamp);

            if (!isDone)
            {
                sz = "[SENDGLOALM] Err";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(currentTime + sz);
                Console.ResetColor();
                return;
            }
            sz = "[SENDGLOALM] Done";
            Console.WriteLine(currentTime + sz);
        }
        /// <summary>
        /// Zero means wait for the spacebar: the KeyStroke thread clears paused and this loop
        /// notices within 100 ms. Any other value sleeps that long and ignores the spacebar; 1500
        /// prints "Pausing for 1.5 seconds".
        /// </summary>
        public static void Pause(int sleepTimeInMilliSeconds = 0)
        {
            if (sleepTimeInMilliSeconds == 0)
            {
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("Press space bar to continue");
                Console.ResetColor();
                while (paused)
                {
                    Thread.Sleep(100);
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("Pausing for {0} seconds", sleepTimeInMilliSeconds / 1000.0);
                Console.ResetColor();
                Thread.Sleep(sleepTimeInMilliSeconds);
            }
        }

        /// <summary>
        /// Reads keys without echoing them. 's' toggles START and STOP from operationStopped, space
        /// ends an untimed pause, '@' and '$' begin a typed command, and Esc ends the program; 's',
        /// '@' and '$' are ignored while a pause is active.
        /// </summary>
        public static void KeyStroke()
        {
            string inputString = "";
            ConsoleKeyInfo key = new ConsoleKeyInfo();
            while (true)
            {
                key = Console.ReadKey(true);

                if (key.Key == ConsoleKey.S)
                {
                    if (!paused)
                    {
                        if (!operationStopped)
                        {
                            SendCommand("@STOP");
                        }
                        else
                        {
                            SendCommand("@START");
                        }
                    }
                }

                if (key.Key == ConsoleKey.Spacebar)
                {
                    paused = false;
                }

                // The physical key is matched, not the character, so on layouts where '@' is
                // Shift+2 both '2' and '@' begin entry. The rest of the line is read with echo and
                // prefixed with '@'.
                if (key.Key == ConsoleKey.D2) // @
                {
                    if (!paused)
                    {
                        inputString = "@" + Console.ReadLine();
                        SendCommand(inputString);
                    }
                }
                if (key.Key == ConsoleKey.D4) // $
                {
                    if (!paused)
                    {
                        inputString = "$" + Console.ReadLine();
                        SendCommand(inputString);
                    }
                }

                // The reader is suspended first so device output does not interleave with the
                // prompt. If a session is running the user is asked whether to stop it; either way
                // @QUIT follows, which SendCommand handles by exiting the process.
                if (key.Key == ConsoleKey.Escape)
                {
                    readThread.Suspend();
                    if (!operationStopped)
                    {
                        ConsoleKey doneKey;
                        do
                        {
                            Console.Write("End the current data collection session? [Y/n]");
                            doneKey = Console.ReadKey(true).Key;
                            Console.WriteLine("");
                            // Enter counts as yes, matching the capital Y in the prompt.
                            if (doneKey == ConsoleKey.Enter || doneKey == ConsoleKey.Y)
                            {
                                Thread.Sleep(50);
                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.WriteLine("\n\nData collection terminated.\n\n");
                                Console.ResetColor();
                                SendCommand("@STOP");
                            }
                            else if (doneKey == ConsoleKey.N)
                            {
                                Thread.Sleep(50);
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                Console.WriteLine("\n\n*** REMINDER ***");
                                Console.WriteLine("*** Press the SW3 button to end the data collection session manually. ***\n\n");
                                Console.ResetColor();
                            }
                            else if (doneKey != ConsoleKey.N)
                            {
                                Thread.Sleep(50);
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("Invalid entry.");
                                Console.ResetColor();
                            }
                        } while (doneKey != ConsoleKey.Enter && (doneKey != ConsoleKey.Y && doneKey != ConsoleKey.N));
                    }
                    SendCommand("@QUIT");
                }
            }
        }

        /// <summary>
        /// Reads lines forever. Timeouts are ignored so the loop keeps polling; any other exception
        /// is shown, logged, and ends the process with -2. Lines between a "$DATASTART" line and a
        /// "$DATASTOP" line are logged raw and not printed.
        /// </summary>
        public static void Read()
        {
            bool isReading = false;
            while (true)
            {
                try
                {
                    string s = mySerialPort.ReadLine();
                    // Detection is checked on every line, including quiet and data-block lines, so
                    // the PAUSE wait in SendCommand can end even when the line is not printed.
                    if (pauseOnString && s.Contains(pauseOnStringText))
                    {
                        pauseOnStringDetected = true;
                    }

                    // Closing a data block writes a newline to the log before the raw "$DATASTOP"
                    // line, so the block's raw text is separated from that marker.
                    if (isReading && s.StartsWith("$DATASTOP"))
                    {
                        myStreamWriter.Write('\n');
                        isReading = false;
                    }
                    // Printed and timestamped only when quiet mode is off, no data block is open,
                    // and the line is not itself a block marker; both markers fall to the raw
                    // branch below.
                    if (!quietRead && !isReading && !s.StartsWith("$DATASTART") && !s.StartsWith("$DATASTOP"))
                    {
                        // The line that ended a text pause is shown in green between blank lines;
                        // ResetColor after the print ends the colour.
                        if (pauseOnStringDetected)
                        {
                            Thread.Sleep(50);
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine("\n");
                        }

                        string now = FormTimeString(enableTimeStamp);

                        Console.WriteLine(now + s);
                        Console.ResetColor();
                        myStreamWriter.Write(now + s + "\n");

                        if (pauseOnStringDetected)
                        {
                            // Clearing pauseOnString here is what releases the polling loop in
                            // SendCommand.
                            pauseOnStringDetected = false;
                            pauseOnString = false;
                            Console.WriteLine("\n");
                        }
                    }
                    else
                    {
                        // Raw lines get no timestamp and no added newline, since ReadLine has
                        // already removed the line ending.
                        myStreamWriter.Write(s);
                        if (pauseOnStringDetected)
                        {
                            pauseOnStringDetected = false;
                            pauseOnString = false;
                        }
                    }

                    // Set after the line is handled so the "$DATASTART" line itself is logged raw
                    // and only the following lines count as inside the block.
                    if (!isReading && s.StartsWith("$DATASTART"))
                    {
                        isReading = true;
                    }
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("An error occurred: {0}", ex.Message);
                    myStreamWriter.Write("An error occurred: {0}", ex.Message);
                    Console.ResetColor();
                    Environment.Exit(-2);
                }
            }
        }

        private static List<string> FormCopyrightNotice()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fileVersionInfo.FileVersion;

            string strVersionMsg = string.Format("Version: {0}", version);
            string title = ((AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
            string company = ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
            string strCopyright = ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;

            List<string> strCopyrightNotice = new List<string>();
            strCopyrightNotice.AddRange(company.Split(new[] {  "\r\n", "\r", "\n"}, StringSplitOptions.None));
            strCopyrightNotice.AddRange(title.Split(new[] {  "\r\n", "\r", "\n"}, StringSplitOptions.None));
            strCopyrightNotice.AddRange(strVersionMsg.Split(new[] {  "\r\n", "\r", "\n"}, StringSplitOptions.None));
            strCopyrightNotice.AddRange(strCopyright.Split(new[] {  "\r\n", "\r", "\n"}, StringSplitOptions.None));
            strCopyrightNotice.Add("");
            strCopyrightNotice.Add("Warning: This computer program is protected by copyright law and international");
            strCopyrightNotice.Add("treaties. Unauthorized reproduction  or distribution  of this  program, or any");
            strCopyrightNotice.Add("portion of it, may result in severe civil and criminal penalties, and  will be");
            strCopyrightNotice.Add("prosecuted to the maximum extent possible under the law.");
            strCopyrightNotice.Add("");
            return strCopyrightNotice;
        }

        /// <summary>
        /// The parameter shadows the static field of the same name; callers pass the field in.
        /// Returns an empty string when disabled so concatenation adds nothing. Otherwise it gives
        /// a bracketed UTC time with two-digit year, unpadded month, day and hour, then minutes,
        /// seconds and four fractional digits, followed by a space.
        /// </summary>
        private static string FormTimeString(bool enableTimeStamp = true)
        {
            string result = "";
            if (enableTimeStamp)
                result = "[" + (startTime + stopWatch.Elapsed).ToString("yy M d H:mm:ss.ffff") + "] ";
            return result;
        }

        /// <summary>
        /// Shown in red when fewer than two arguments are given; Main then returns without opening
        /// the port or creating a log.
        /// </summary>
        private static void PrintUsage()
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Arguments missing!!");
            Console.Write("Usage: <COM#> <filename> [<baud>]");
            Console.Write(" [<options(parameters)>]");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("  Options:");
            Console.WriteLine("     +t: to add/enable timestamp");
            Console.WriteLine();
            Console.ResetColor();
        }
    }
}
