/*
 * Hooks the AppDomain unhandled-exception event and the task scheduler's unobserved-task event
 * once per process. Each exception is forwarded to AutoCadMainThread.ReportUnhandled with a fixed
 * label.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Registers process-wide handlers so unhandled exceptions are reported through <see cref="AutoCadMainThread.ReportUnhandled"/>.
    /// </summary>
    internal static class PluginExceptionPolicy
    {
        private static int _registered;

        public static void Register()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 1) return;

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    AutoCadMainThread.ReportUnhandled(ex, "AppDomain");
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                try
                {
                    // SetObserved makes the runtime treat the task exception as observed; any
                    // failure inside this handler is ignored.
                    e.SetObserved();
                    if (e.Exception != null)
                        AutoCadMainThread.ReportUnhandled(e.Exception, "background task");
                }
                catch { /* ignore */ }
            };
        }
    }
}
