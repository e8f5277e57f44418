/*
 * Starts a program through the stubs/start script, passing the program name and its arguments, and
 * points it at this instance's own temp folder through STANDIN_MACHINE. It returns standard output
 * as non-empty lines. One instance can run several programs against the same folder state.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZalreRia.BritezaHardwareService.Tests
{
    /// <summary>
    /// Starts a built program through stubs/start on a new stand-in machine folder.
    /// </summary>
    public class StandIn
    {
        /// <summary>
        /// Walks up from the test binaries' folder until one contains stubs/start.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// Each instance gets a new temp subdirectory, so separate instances share no machine
        /// state.
        /// </summary>
        public readonly string Machine = Directory.CreateTempSubdirectory().FullName;

        public string[] Start(string program, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "start"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(program);
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["STANDIN_MACHINE"] = Machine;
            using var process = Process.Start(start)!;
            // Standard error is drained in the background so a full error pipe cannot stall the
            // child while standard output is read to its end; its text is discarded.
            _ = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Splitting on \n with RemoveEmptyEntries drops the trailing empty entry and any blank
            // lines.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        public string Devices => File.ReadAllText(Path.Combine(Machine, "devices"));

        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "stubs", "start")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    }
}
