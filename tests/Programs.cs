/*
 * Finds the built programs from the test assembly's own folder and runs them under mono in a given
 * folder with all three streams redirected, returning the exit code and the output. For example, a
 * test folder of root/tests/bin/Debug/net48 gives Configuration "Debug" and Root four levels up.
 * So gpsconsole is looked for in root/gpsconsole/bin/Debug/net48.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Runs the built programs as a user does: mono <program>.exe args, in a folder of the test's own.
    public static class Programs
    {
        /// <summary>
        /// Without TrimEnd a trailing separator would make GetDirectoryName drop only that
        /// separator instead of the last folder.
        /// </summary>
        static readonly string TestsBin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(TestsBin));
        public static readonly string Root = Path.GetFullPath(Path.Combine(TestsBin, "..", "..", "..", ".."));

        public static readonly string Getephemeris = Built("getephemeris", "getephemeris.exe");
        public static readonly string Gpsconsole = Built("gpsconsole", "gpsconsole.exe");

        static string Built(string folder, string exe)
        {
            return Path.Combine(Root, folder, "bin", Configuration, "net48", exe);
        }

        public static string NewFolder()
        {
            // A new GUID per call gives each test its own folder under the temp path. Nothing here
            // deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "gpstests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        public static Result Run(string folder, string exe, string args, string input = "", string httpProxy = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Both spellings are removed so a proxy set for the test process never reaches the
            // program. Only the lowercase one is set again when httpProxy is given.
            start.EnvironmentVariables.Remove("HTTP_PROXY");
            start.EnvironmentVariables.Remove("http_proxy");
            if (httpProxy != null)
            {
                start.EnvironmentVariables["http_proxy"] = httpProxy;
            }
            using (Process process = Process.Start(start))
            {
                // Both reads start before input is written and the wait begins, so a child that
                // fills a pipe cannot block forever. Stderr is appended after all of stdout, not
                // interleaved.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // After 60 seconds the process is killed, and the exception carries the output
                // read so far.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " " + args + " did not end:\n" + output.Result);
                }
                return new Result { ExitCode = process.ExitCode, Output = output.Result + error.Result };
            }
        }
    }
}
