/*
 * Appends timestamped lines to lanretia-startup.log in the user's temp folder. Each call opens,
 * appends to and closes the file, so a line is on disk before the call returns. A shared lock
 * keeps lines from different threads whole, and failures inside each call are swallowed so logging
 * does not break startup.
 */
using System;
using System.IO;
using System.Threading;

namespace RaldaRix.Services
{
    /// <summary>
    /// Startup breadcrumbs survive host crashes by flushing each write to
    /// lanretia-startup.log while the host is still alive.
    /// </summary>
    internal static class StartupDiagnostics
    {
        private static readonly object Gate = new object();

        private static readonly string LogPath =
            Path.Combine(Path.GetTempPath(), "lanretia-startup.log");

        public static string LogFilePath => LogPath;

        public static void Log(string stage)
        {
            try
            {
                // Example: "14:03:07.512 [1] stage", which is the time to milliseconds followed by
                // the managed thread id.
                var line = $"{DateTime.Now:HH:mm:ss.fff} " +
                           $"[{Thread.CurrentThread.ManagedThreadId}] {stage}{Environment.NewLine}";
                lock (Gate) File.AppendAllText(LogPath, line);
            }
            catch { }
        }

        public static void LogException(string stage, Exception ex)
        {
            try
            {
                // Adds the exception type and innermost message on one line, then the full
                // ToString with its stack trace; a null ex leaves those parts empty.
                var line = $"{DateTime.Now:HH:mm:ss.fff} " +
                           $"[{Thread.CurrentThread.ManagedThreadId}] {stage} :: " +
                           $"{ex?.GetType().Name}: {ex?.GetBaseException().Message}" +
                           $"{Environment.NewLine}{ex}{Environment.NewLine}";
                lock (Gate) File.AppendAllText(LogPath, line);
            }
            catch { }
        }

        /// <summary>Marks the beginning of one AutoCAD process run.</summary>
        public static void ResetForRun()
        {
            try
            {
                lock (Gate)
                {
                    // Only appends, so runs are separated by this dated marker and the log keeps
                    // growing across runs.
                    File.AppendAllText(
                        LogPath,
                        $"{Environment.NewLine}" +
                        $"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} run start =====" +
                        $"{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
