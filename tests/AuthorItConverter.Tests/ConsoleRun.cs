/*
 * Launches the built console converter as a mono child process, writes the given text to its
 * standard input and returns its exit code with all it printed. The executable's path is derived
 * from the test assembly's own folder, so both projects are expected to be built with the same
 * configuration.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AuthorItConverter.Tests
{
    /// <summary>
    /// Runs the built console program under Mono, as the README does, and gives back what it printed.
    /// </summary>
    public static class ConsoleRun
    {
        /// <summary>
        /// BaseDirectory ends with a separator; trimming it makes GetDirectoryName return the
        /// parent, e.g. ".../bin/Debug/net48" gives ".../bin/Debug", whose name "Debug" picks the
        /// console build.
        /// </summary>
        static readonly string TestDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// Five levels up from the test output folder: net48, Debug, bin, the test project and
        /// tests.
        /// </summary>
        public static string Repo { get; } = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", "..", ".."));

        public static string Program { get; } = Path.Combine(Repo, "Console.AuthorItConverter", "bin",
            Path.GetFileName(Path.GetDirectoryName(TestDir)), "net48", "Console.AuthorItConverter.exe");

        public static (int Code, string Output) Run(string arguments, string input = "")
        {
            var info = new ProcessStartInfo("mono", $"\"{Program}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                // Closing input gives the program an end of input, so one that reads it does not
                // wait forever.
                process.StandardInput.Close();
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // stall the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // 300000 ms is five minutes; after that the process is killed and the arguments
                // name the run in the exception.
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                    throw new TimeoutException(arguments);
                }
                // Standard output comes first and error after it, not interleaved as printed.
                return (process.ExitCode, output.Result + error.Result);
            }
        }
    }
}
