using System;
using System.Diagnostics;

namespace RaldaRix.Services
{
    /// <summary>
    /// Small timing helper for AI workflow steps.
    /// <code>
    /// using (var sw = StopwatchScope.Start("phase.read"))
    /// {
    ///     /* work */
    /// }
    /// </code>
    /// Dispose stops the stopwatch; <see cref="Elapsed"/> gives the measured time.
    /// </summary>
    public sealed class StopwatchScope : IDisposable
    {
        private readonly Stopwatch _sw;

        public string TaskKey { get; }

        private StopwatchScope(string taskKey)
        {
            // A null key is stored as empty.
            TaskKey = taskKey ?? string.Empty;
            _sw = Stopwatch.StartNew();
        }

        public static StopwatchScope Start(string taskKey)
        {
            return new StopwatchScope(taskKey);
        }

        /// <summary>
        /// Keeps rising until Dispose, then holds the final time.
        /// </summary>
        public TimeSpan Elapsed => _sw.Elapsed;

        public void Dispose()
        {
            _sw.Stop();
        }
    }
}
