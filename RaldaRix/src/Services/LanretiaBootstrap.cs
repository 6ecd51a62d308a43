/*
 * Records the calling thread as the main thread and registers the exception policy once. Opens the
 * palette with log breadcrumbs around it. Starts telemetry on the main thread 45 seconds after the
 * first request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    internal static class LanretiaBootstrap
    {
        private static bool _initialized;
        private static int _deferredServicesScheduled;

        public static bool IsInitialized => _initialized;

        public static void EnsureInitialized()
        {
            // This is a plain flag: a call after success returns at once. Failures of either step
            // are swallowed, so the flag is still set.
            if (_initialized) return;

            try
            {
                AutoCadMainThread.RegisterMainThread();
            }
            catch { }

            // Unhandled and unobserved exceptions are reported like the plug-in's own failures.
            try { PluginExceptionPolicy.Register(); } catch { }

            _initialized = true;
        }

        public static void OpenLanretia()
        {
            StartupDiagnostics.Log("LanretiaBootstrap.OpenLanretia enter");
            EnsureInitialized();
            StartupDiagnostics.Log("LanretiaBootstrap.EnsureInitialized done");
            StartupDiagnostics.Log("before PaletteHost.ShowPaletteCore");
            PaletteHost.ShowPaletteCore();
            StartupDiagnostics.Log("after PaletteHost.ShowPaletteCore");
        }

        /// <summary>
        /// Starts low-priority services only after the shell has stayed alive for
        /// a grace period.
        /// </summary>
        internal static void ScheduleDeferredServicesOnce()
        {
            // Exchange lets only the first call start the timer, even if that run later fails.
            if (Interlocked.Exchange(ref _deferredServicesScheduled, 1) != 0) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 45000 ms (45 s) on a pool thread, then Schedule moves Telemetry.Start
                    // to the main thread.
                    await Task.Delay(45000).ConfigureAwait(false);

                    AutoCadMainThread.Schedule(() =>
                    {
                        try { Telemetry.Start(); } catch { }
                    }, "telemetry");
                }
                catch { }
            });
        }
    }
}
