using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZalreRia.BritezaHardwareService
{
    /// <summary>
    /// Runs one program without a shell or window and keeps its standard output and standard
    /// error together, as lines in the order they arrive.
    /// </summary>
    public class ProcessRunner : IDisposable
    {
        private readonly Process process = new Process();

        public ProcessRunner(string program)
        {
            process.StartInfo.FileName = program;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += OnLine;
            process.ErrorDataReceived += OnLine;
        }

        public List<string> CombinedLns { get; } = new List<string>();

        public string Combined => string.Join(Environment.NewLine, CombinedLns);

        public int ExitCode => process.ExitCode;

        /// <summary>
        /// Returns once the program has exited and both streams are read to their end.
        /// </summary>
        public void RunCommand(string arguments)
        {
            process.StartInfo.Arguments = arguments;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
        }

        private void OnLine(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            lock (CombinedLns)
            {
                CombinedLns.Add(e.Data);
            }
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
