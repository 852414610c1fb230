using System.Diagnostics;
using System.Threading.Tasks;

namespace CyneRex.VsExt.AssemblyTools
{
    public static class ProcessLauncher
    {
        public class ProcessResult
        {
            public int ExitCode { get; set; }

            public string StdErr { get; set; }
        }

        /// <summary>
        /// Starts a process without waiting for it.
        /// </summary>
        public static Process SimpleLaunch(string exe, string args, bool createNoWindow)
        {
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = createNoWindow });
        }

        /// <summary>
        /// Runs a process to its end and captures its error output.
        /// </summary>
        public static async Task<ProcessResult> LaunchProcessAsync(string exe, string args, bool createNoWindow)
        {
            var startInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = createNoWindow, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var stdOut = process.StandardOutput.ReadToEndAsync();
                var stdErr = await process.StandardError.ReadToEndAsync();
                await stdOut;
                await Task.Run(() => process.WaitForExit());
                return new ProcessResult { ExitCode = process.ExitCode, StdErr = stdErr };
            }
        }
    }
}
