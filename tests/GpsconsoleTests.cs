using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class GpsconsoleTests
    {
        readonly string folder = Programs.NewFolder();

        /// <summary>
        /// Any extra arguments follow "1 script", so the baud rate and options come after the port
        /// and script name. The input text is written to the program's stdin.
        /// </summary>
        Programs.Result Run(string script, string args = "", string input = "")
        {
            File.WriteAllText(Path.Combine(folder, "script.gc"), script);
            return Programs.Run(folder, Programs.Gpsconsole, "1 script " + args, input);
        }

        string Log()
        {
            // Single throws unless exactly one log matches, so a test must make just one scripted
            // run in its folder.
            return File.ReadAllText(Directory.GetFiles(folder, "script_*.log").Single());
        }

        [Fact]
        public void WithoutArgumentsPrintsNoticeAndUsage()
        {
            var result = Programs.Run(folder, Programs.Gpsconsole, "1");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("gpsconsole\n", result.Output);
            Assert.Contains("Copyright ©", result.Output);
            Assert.Contains("Arguments missing!!", result.Output);
            Assert.Contains("Usage: <COM#> <filename> [<baud>] [<options(parameters)>]", result.Output);
        }

        [Fact]
        public void ScriptRunsAgainstTheBoardAndIsLogged()
        {
            // The script has a comment line, a blank line, leading spaces with a trailing comment,
            // a line without "@" or "$", and a command after $QUIT, which must never run.
            var result = Run("# comment\n\n   @GSTP  # trailing\nGSTP\n$PAUSE 0.5\n$QUIT\n@GTIM\n");

            Assert.Equal(0, result.ExitCode);
            string log = Log();
            // Console and log must agree on every check.
            foreach (string text in new[] { result.Output, log })
            {
                Assert.Contains("@GSTP\r\n", text);
                Assert.Contains("[GSTP] Done", text);
                Assert.Contains("Command \"GSTP\" must start with with \"@\" or \"$\"", text);
                Assert.DoesNotContain("comment", text);
                Assert.DoesNotContain("trailing", text);
                Assert.DoesNotContain("GTIM", text);
            }
        }

        [Fact]
        public void ClientCommandsRunInThePC()
        {
            // "115200 +t" gives a baud rate and an option. $QUIET x and $PAUSE x must be rejected,
            // and after $QUIET 1 the board's replies, such as "[GSTP] Done" and the data frames,
            // must not reach the console, while $PAUSE waits for the quoted text.
            var result = Run("$ECHO hello board\n$SYNCTIME\n@SYNCTIME\n$QUIET x\n$PAUSE x\n$PAUSE 0.5\n$QUIET 1\n@START\n$PAUSE \"[DATA] 1\"\n@GSTP\n$PAUSE 0.5\n$QUIT\n", "115200 +t");

            Assert.Equal(0, result.ExitCode);
            // An $ECHO line is printed after a bracketed stamp whose time has four decimal places.
            Assert.Matches(@"\[\d\d \d+ \d+ \d+:\d\d:\d\d\.\d{4}\] hello board\n", result.Output);
            Assert.Contains("[TIME] Done", result.Output);
            Assert.Contains("[GTIM] Done", result.Output);
            Assert.Contains("Invalid QUIET arguments", result.Output);
            Assert.Contains("Invalid PAUSE arguments", result.Output);
            Assert.Contains("Pausing for 0.5 seconds", result.Output);
            Assert.DoesNotContain("[GSTP] Done", result.Output);
            // The newline keeps this check to a line ending in "[DATA] 1", not the same text
            // inside the quoted $PAUSE argument.
            Assert.DoesNotContain("[DATA] 1\n", result.Output);
            Assert.DoesNotContain("Options:", result.Output);
        }

        [Fact]
        public void MemoriesSentToTheBoardComeBack()
        {
            // The four files are 1000, 1777, 2554 and 3331 bytes, each with its own byte pattern.
            string[] files = { "ephem.gpsepm", "ephem.glnepm", "alm.gpsalm", "alm.glnalm" };
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(folder, files[i]), Enumerable.Range(0, 1000 + i * 777).Select(n => (byte)(n * 7 + i)).ToArray());
            }
            var sent = files.Select(f => File.ReadAllBytes(Path.Combine(folder, f))).ToList();

            // The first four GETs run before any SEND, while the board holds nothing, so each must
            // report "Err Receiving". Each SEND then loads a file and the GET after it writes the
            // board's copy back over the same file.
            var result = Run("@GETEPHEM\n@GETGLOEPHEM\n@GETALM\n@GETGLOALM\n@SENDEPHEM\n@GETEPHEM\n@SENDGLOEPHEM\n@GETGLOEPHEM\n@SENDALM\n@GETALM\n@SENDGLOALM\n@GETGLOALM\n$QUIT\n");

            Assert.Equal(0, result.ExitCode);
            foreach (string name in new[] { "EPHEM", "GLOEPHEM", "ALM", "GLOALM" })
            {
                Assert.Contains("[SEND" + name + "] Done", result.Output);
                Assert.Contains("[GET" + name + "] Done", result.Output);
                Assert.Matches(@"\[GET" + name + @"\] Err Receiving (Ephemeris|Almanac)\n", result.Output);
            }
            for (int i = 0; i < files.Length; i++)
            {
                // After the round trip each file must hold exactly the bytes first written.
                Assert.Equal(sent[i], File.ReadAllBytes(Path.Combine(folder, files[i])));
            }
        }

        [Fact]
        public void SendEphemerisWithoutItsFileEndsTheRun()
        {
            // No ephem.gpsepm exists in the folder, so the send fails and the run must end with a
            // nonzero exit code.
            var result = Run("@SENDEPHEM\n$QUIT\n");

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Error message: Could not find file", result.Output);
            Assert.Contains("An error occurred: Could not find file", Log());
        }

        [Fact]
        public void DataFramesGoToTheLogOnly()
        {
            // The board sends one frame a second after START, so waiting for "[DATA] 2" takes
            // about two seconds.
            var result = Run("@START\n$PAUSE \"[DATA] 2\"\n@STOP\n$PAUSE 0.5\n$QUIT\n");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("[DATA] 2", result.Output);
            Assert.Contains("[STOP] Done", result.Output);
            Assert.DoesNotContain("$DATASTART", result.Output);
            // In the log the pattern expects a bare "\r" after $DATASTART and after $DATASTOP, and
            // "\r\n" only after the time.
            Assert.Matches(@"\$DATASTART\r[^\n]*\d\d:\d\d:\d\d\r\n\$DATASTOP\r\[DATA\] 2", Log());
        }

        [Theory]
        [InlineData("no", false)]
        [InlineData("KILL FIRMWARE NOW", true)]
        public void KillFirmwareNeedsItsConfirmation(string answer, bool killed)
        {
            // The answer goes to stdin, where the program reads the confirmation.
            var result = Run("@KILL FIRMWARE\n$PAUSE 0.5\n$QUIT\n", "", answer + "\n");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Type \"KILL FIRMWARE NOW\" to confirm:", result.Output);
            // Exactly one of the abort message and the board's "[KILL] Done" may appear.
            Assert.Equal(!killed, result.Output.Contains("KILL FIRMWARE ABORTED"));
            Assert.Equal(killed, result.Output.Contains("[KILL] Done"));
        }

        [Theory]
        [InlineData("2 script", "Unable to establish connection to COM PORT 2 (COM2).")]
        [InlineData("1 other", "File \"other.gc\" does not exist.")]
        [InlineData("1 script abc", "\"abc\" is not a valid baud rate.")]
        [InlineData("1 script +x", "Unknown option.")]
        public void StartErrorsEndTheRun(string args, string message)
        {
            // script.gc exists, so each case fails only for its own argument; "other" is looked up
            // as other.gc.
            File.WriteAllText(Path.Combine(folder, "script.gc"), "$QUIT\n");

            var result = Programs.Run(folder, Programs.Gpsconsole, args);

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Error message: " + message, result.Output);
        }
    }
}
