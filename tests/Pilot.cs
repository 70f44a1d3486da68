using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AirspacesPlugin.Tests
{
    /// <summary>gdGCS.exe started in a process of its own, as a pilot starts it, on a given user data folder</summary>
    public static class Pilot
    {
        /// <summary>Runs until a line holds the expected text, or for some seconds; gives its standard output</summary>
        public static string Run(string userData, string arguments, string expected, int seconds = 20)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdGCS.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // the host's user data folder is the application data folder: $XDG_CONFIG_HOME/gdGCS
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.GetDirectoryName(userData.TrimEnd('/'));
            // Both output handlers run on other threads, so every access to the builder is locked.
            var output = new StringBuilder();
            var seen = new ManualResetEvent(false);
            using (Process process = Process.Start(start))
            {
                process.OutputDataReceived += (s, e) =>
                {
                    lock (output) output.AppendLine(e.Data);
                    // Data is null once the stream ends.
                    if (e.Data != null && e.Data.Contains(expected)) seen.Set();
                };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // This returns after the timeout even when the text never appeared, so callers
                // must check the output themselves.
                seen.WaitOne(TimeSpan.FromSeconds(seconds));
                // The GUI keeps running on its own, so it is killed once the wait ends.
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
            }
            lock (output) return output.ToString();
        }
    }
}
