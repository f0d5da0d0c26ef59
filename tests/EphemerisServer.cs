using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    // Starts stubs/ephemeris_server.py on a folder of files made here, for the getephemeris tests.
    public class EphemerisServer : IDisposable
    {
        public const string HttpProxy = "http://127.0.0.1:3128";
        public readonly string Files = Programs.NewFolder();
        readonly Process server;

        public EphemerisServer()
        {
            foreach (string number in new[] { "000", "001", "101", "123" })
            {
                // Each file is 3000 bytes plus the character code of the number's last digit, so
                // "123" gives 3051 bytes. Its bytes mix in the first and last digits, so no two
                // files match in length or content.
                File.WriteAllBytes(Path.Combine(Files, "mellenia" + number + ".bee"),
                    Enumerable.Range(0, 3000 + number[2]).Select(n => (byte)(n * 31 + number[0] + number[2])).ToArray());
            }
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Programs.Root, "stubs", "ephemeris_server.py") + "\" \"" + Files + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line = server.StandardOutput.ReadLine();
            // A null line means the script's output ended before it printed anything, and any
            // other first line counts as a failed start too.
            if (line == null || !line.StartsWith("serving"))
            {
                throw new InvalidOperationException("the stand-in ephemeris server did not start");
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
