/*
 * Runs the plug-in's UI bootstrap once, on the main thread, when AutoCAD is ready.
 * RegisterExtensionInitialize subscribes to Idle and DocumentActivated, and whichever fires first
 * with a drawing present calls TryRunBootstrap. TryRunBootstrap claims _bootstrapCompleted,
 * detaches both hooks and runs RunDeferredUiBootstrap. The Idle path first waits for two ticks and
 * an active document. RunWhenUiReady lets a feature trigger the same bootstrap on demand before
 * its action runs, and a failed attempt clears the flag so a later one can retry.
 */
using System;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix.Services
{
    /// <summary>
    /// Orchestrates deferred plugin bootstrap. Dock/ribbon/document work is never run
    /// from AutoCAD's [InitializationExtension]; we register an idle/document gate and
    /// run the sequence exactly once on the main thread when the editor is ready.
    /// </summary>
    internal static class LanretiaStartupCoordinator
    {
        // Number of Idle ticks to wait before bootstrapping.
        private const int RequiredIdleTicks = 2;
        /// <summary>
        /// Guards against subscribing the startup hooks twice; it resets to 0 if subscribing fails
        /// so a later call can retry.
        /// </summary>
        private static int _extensionRegistered;
        private static int _bootstrapCompleted;
        /// <summary>
        /// Counted only in the Idle handler, which runs on the main thread.
        /// </summary>
        private static int _idleTicks;

        /// <summary>
        /// True from the moment the bootstrap is claimed, before RunDeferredUiBootstrap has
        /// finished, and back to false if an attempt throws.
        /// </summary>
        public static bool IsUiReady => Volatile.Read(ref _bootstrapCompleted) == 1;

        public static void RegisterExtensionInitialize()
        {
            if (Interlocked.Exchange(ref _extensionRegistered, 1) != 0) return;

            try
            {
                StartupDiagnostics.Log("LanretiaStartupCoordinator: Idle gate registered");
                Application.Idle += OnStartupIdle;
                Application.DocumentManager.DocumentActivated += OnDocumentActivatedForStartup;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("RegisterExtensionInitialize failed", ex);
                Interlocked.Exchange(ref _extensionRegistered, 0);
            }
        }

        private static void OnDocumentActivatedForStartup(object sender, DocumentCollectionEventArgs e)
        {
            // Document activation skips the idle-tick wait and bootstraps at once.
            if (e?.Document == null) return;
            StartupDiagnostics.Log("startup document activated");
            TryRunBootstrap("DocumentActivated");
        }

        private static void OnStartupIdle(object sender, EventArgs e)
        {
            // Idle ticks that arrive after another path has bootstrapped only remove the hooks.
            if (Volatile.Read(ref _bootstrapCompleted) == 1)
            {
                DetachStartupHooks();
                return;
            }

            try
            {
                _idleTicks++;
                // With RequiredIdleTicks at 2, the first tick returns here and every later tick
                // goes on to the document check.
                if (_idleTicks < RequiredIdleTicks) return;

                var doc = Application.DocumentManager?.MdiActiveDocument;
                if (doc == null)
                {
                    StartupDiagnostics.Log("startup idle waiting for a drawing");
                    return;
                }

                TryRunBootstrap("Idle");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("OnStartupIdle failed", ex);
                // Clears the completion flag so a later trigger can still bootstrap.
                Interlocked.Exchange(ref _bootstrapCompleted, 0);
            }
        }

        private static void TryRunBootstrap(string source)
        {
            // Only the caller that flips 0 to 1 continues, and the hooks are detached first so no
            // further startup events arrive.
            if (Interlocked.Exchange(ref _bootstrapCompleted, 1) != 0) return;

            DetachStartupHooks();
            StartupDiagnostics.Log($"startup bootstrap via {source}");

            try
            {
                RunDeferredUiBootstrap();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("TryRunBootstrap failed", ex);
                // Releases the claim so RunWhenUiReady can retry, while the startup hooks stay
                // detached.
                Interlocked.Exchange(ref _bootstrapCompleted, 0);
            }
        }

        private static void DetachStartupHooks()
        {
            try { Application.Idle -= OnStartupIdle; } catch { }
            try { Application.DocumentManager.DocumentActivated -= OnDocumentActivatedForStartup; } catch { }
        }

        /// <summary>
        /// Each step catches and logs its own failure, so one failing step does not stop the later
        /// ones. The thread is registered first so later Schedule calls from here run inline, and
        /// the update check follows opening the palette.
        /// </summary>
        private static void RunDeferredUiBootstrap()
        {
            StartupDiagnostics.Log("LanretiaStartupCoordinator.RunDeferredUiBootstrap enter");

            try
            {
                AutoCadMainThread.RegisterMainThread();
                LanretiaBootstrap.EnsureInitialized();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("startup thread/bootstrap failed", ex);
            }

            try
            {
                TrustedPathHelper.EnsureBundlePathIsTrusted();
                StartupDiagnostics.Log("TrustedPathHelper ok");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("TrustedPathHelper failed", ex);
            }

            try
            {
                RibbonInit.EnsureRibbon();
                StartupDiagnostics.Log("RibbonInit.EnsureRibbon ok");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("RibbonInit.EnsureRibbon failed", ex);
            }

            try
            {
                LanretiaBootstrap.OpenLanretia();
                StartupDiagnostics.Log("startup OpenLanretia ok");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("startup OpenLanretia failed", ex);
            }

            try
            {
                PluginUpdateCoordinator.ScheduleStartupUpdateCheck();
                PluginUpdateCoordinator.NotifyUiMayBeReady();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("startup update offer failed", ex);
            }
        }

        public static void RunWhenUiReady(Action action, string featureLabel)
        {
            if (action == null) return;

            // Already bootstrapped: the action just runs on the main thread, inline when called
            // from there.
            if (Volatile.Read(ref _bootstrapCompleted) == 1)
            {
                AutoCadMainThread.Schedule(() => SafeInvoke(action, featureLabel), featureLabel);
                return;
            }

            // Otherwise the check is repeated on the main thread, where the bootstrap may have
            // completed meanwhile. The Exchange settles a race with the startup hooks, and the
            // action runs even when the bootstrap fails.
            AutoCadMainThread.Schedule(() =>
            {
                if (Volatile.Read(ref _bootstrapCompleted) == 0)
                {
                    try
                    {
                        if (Interlocked.Exchange(ref _bootstrapCompleted, 1) == 0)
                            RunDeferredUiBootstrap();
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostics.LogException("RunWhenUiReady bootstrap failed", ex);
                        Interlocked.Exchange(ref _bootstrapCompleted, 0);
                    }
                }

                SafeInvoke(action, featureLabel);
            }, featureLabel);
        }

        /// <summary>
        /// Catches action failures so they are reported with the feature label instead of reaching
        /// Schedule's own handler.
        /// </summary>
        private static void SafeInvoke(Action action, string featureLabel)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AutoCadMainThread.ReportUnhandled(ex, featureLabel);
            }
        }
    }
}
