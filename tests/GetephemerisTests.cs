/*
 * Runs a copy of the built getephemeris.exe, whose config is rewritten to reach localhost port
 * 2121, against the EphemerisServer fixture that xUnit shares across this class. It checks console
 * text, downloaded bytes and the written script. Each test instance gets a fresh folder, so one
 * test's files never meet another's. Every run gets the fixture's proxy unless a test passes its
 * own or null.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class GetephemerisTests : IClassFixture<EphemerisServer>
    {
        readonly EphemerisServer server;
        readonly string folder = Programs.NewFolder();

        public GetephemerisTests(EphemerisServer server)
        {
            this.server = server;
            // The program as shipped, with its setting pointed at the stand-in server.
            File.Copy(Programs.Getephemeris, Path.Combine(folder, "getephemeris.exe"));
            string config = File.ReadAllText(Programs.Getephemeris + ".config");
            // Asserting the address first makes the test fail loudly if the shipped config
            // changes, instead of the Replace silently doing nothing and the program going to the
            // real server.
            Assert.Contains("\"203.0.113.10:21\"", config);
            // The copy must be named after the exe with ".config" added, or the runtime does not
            // read it as the program's settings.
            File.WriteAllText(Path.Combine(folder, "getephemeris.exe.config"), config.Replace("203.0.113.10:21", "localhost:2121"));
        }

        /// <summary>
        /// The test folder is the working directory, so downloads and the script land there, and
        /// stdin is empty.
        /// </summary>
        Programs.Result Run(string args, string httpProxy = EphemerisServer.HttpProxy)
        {
            return Programs.Run(folder, Path.Combine(folder, "getephemeris.exe"), args, "", httpProxy);
        }

        byte[] Served(string name)
        {
            return File.ReadAllBytes(Path.Combine(server.Files, name));
        }

        [Fact]
        public void DownloadsTheDefaultFile()
        {
            var result = Run("");

            Assert.Contains("getephemeris\nVersion: 1.0.0.0\nCopyright ©", result.Output);
            // The progress lines are matched as one block, so their order and their "\n" endings
            // both matter.
            Assert.Contains("Progress\n  Connecting to server\n  Logging in\n  Downloading Ephemeris file \"mellenia000.bee\"\n  Disconnecting from server", result.Output);
            Assert.Contains("Ephemeris file download: Success!", result.Output);
            Assert.Equal(Served("mellenia000.bee"), File.ReadAllBytes(Path.Combine(folder, "mellenia000.bee")));
            // Without "-s" no injection script is written.
            Assert.False(File.Exists(Path.Combine(folder, "ephemeris.gc")));
        }

        [Theory]
        [InlineData("+c", "mellenia001.bee")]
        [InlineData("+g", "mellenia101.bee")]
        [InlineData("+123", "mellenia123.bee")]
        public void OptionsChooseTheFile(string option, string name)
        {
            var result = Run(option);

            Assert.Contains("Success!", result.Output);
            Assert.Equal(Served(name), File.ReadAllBytes(Path.Combine(folder, name)));
        }

        [Fact]
        public void WritesTheScriptThatInjectsTheFile()
        {
            var result = Run("-s");

            Assert.Contains("Success!", result.Output);
            // Splitting on '\n' leaves an empty last element when the file ends with a newline,
            // which is why the expected tail ends in "".
            string[] script = File.ReadAllText(Path.Combine(folder, "ephemeris.gc")).Split('\n');
            // Two uppercase hex digits per byte, so the "@EPHEM," line must carry the whole served
            // file.
            string hex = string.Concat(Served("mellenia000.bee").Select(b => b.ToString("X2")));
            Assert.Equal("# getephemeris", script[1]);
            Assert.StartsWith("# Copyright ©", script[3]);
            Assert.Contains("@STOP", script);
            Assert.Contains("@EPHEM," + hex, script);
            Assert.Equal(new[] { "$PAUSE 0.5", "$QUIT", "" }, script.Skip(script.Length - 3));
        }

        [Fact]
        public void GpsconsoleRunsTheWrittenScript()
        {
            Run("-s");

            // "1 ephemeris" means COM1 and the script ephemeris.gc written by the previous run in
            // the same folder.
            var result = Programs.Run(folder, Programs.Gpsconsole, "1 ephemeris");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("[STOP] Done", result.Output);
            Assert.Contains("[EPHEM] Done", result.Output);
            Assert.Contains("$QUIT", result.Output);
        }

        [Theory]
        [InlineData("-x", EphemerisServer.HttpProxy, "Unknown option.")]
        [InlineData("mellenia", EphemerisServer.HttpProxy, "Unknown parameter.")]
        [InlineData("", null, "Internet connection is unavailable.")]
        [InlineData("+999", EphemerisServer.HttpProxy, "(550)")]
        public void FailuresAreReported(string args, string httpProxy, string message)
        {
            var result = Run(args, httpProxy);

            Assert.Contains("Ephemeris file download: Failed!", result.Output);
            Assert.Contains("Error message: ", result.Output);
            // Only the text after "Error message:" is searched, so the message must be part of the
            // reported error. The assertion above ensures there is an element [1].
            Assert.Contains(message, result.Output.Split(new[] { "Error message:" }, System.StringSplitOptions.None)[1]);
            // A failed run must leave no downloaded file behind.
            Assert.Empty(Directory.GetFiles(folder, "*.bee"));
        }
    }
}
