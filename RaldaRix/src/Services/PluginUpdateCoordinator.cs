using System;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Config;

namespace RaldaRix.Services
{
    /// <summary>
    /// Checks for a newer plug-in version once per session in the background and offers it with
    /// UpdatePopup on the main thread once the UI may be ready. A version the user dismissed is
    /// kept in the profile and not offered again.
    /// </summary>
    internal static class PluginUpdateCoordinator
    {
        internal const string DismissedVersionKey = "update_dismissed_version";
        private static int _checkScheduled;
        private static int _uiMayBeReady;
        private static UpdateInfo _pendingOffer;

        public static void ScheduleStartupUpdateCheck()
        {
            if (Interlocked.Exchange(ref _checkScheduled, 1) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var offer = await CheckAsync().ConfigureAwait(false);
                    if (offer == null) return;
                    Volatile.Write(ref _pendingOffer, offer);
                    TryOffer();
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.LogException("update check failed", ex);
                }
            });
        }

        public static void NotifyUiMayBeReady()
        {
            Interlocked.Exchange(ref _uiMayBeReady, 1);
            TryOffer();
        }

        public static void RecordDismissed(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return;
            // Before the profile is initialized the dismissal cannot be kept.
            try { PreferencesService.SetKv(DismissedVersionKey, version); } catch { }
        }

        /// <summary>
        /// The update to offer, or null: nothing newer, the version was dismissed, or the service
        /// could not be reached.
        /// </summary>
        internal static async Task<UpdateInfo> CheckAsync()
        {
            var result = await new AutoUpdateService().CheckForUpdatesAsync().ConfigureAwait(false);
            if (result == null || (result.Status != "update_available" && result.Status != "blocked")) return null;
            if (string.IsNullOrWhiteSpace(result.LatestVersion) || string.IsNullOrWhiteSpace(result.DownloadUrl)) return null;
            if (string.Equals(result.LatestVersion, VersionInfo.Current, StringComparison.OrdinalIgnoreCase)) return null;
            string dismissed = null;
            try { dismissed = PreferencesService.GetKv(DismissedVersionKey); } catch { }
            if (string.Equals(dismissed, result.LatestVersion, StringComparison.OrdinalIgnoreCase)) return null;
            return new UpdateInfo
            {
                Version = result.LatestVersion,
                Notes = string.Join(Environment.NewLine, result.Changelog ?? new string[0]),
                Url = result.DownloadUrl
            };
        }

        private static void TryOffer()
        {
            if (Volatile.Read(ref _uiMayBeReady) == 0) return;
            var offer = Interlocked.Exchange(ref _pendingOffer, null);
            if (offer == null) return;
            AutoCadMainThread.Schedule(() => ShowOffer(offer), "update offer");
        }

        /// <summary>The popup is WPF, so it sits in its own method.</summary>
        private static void ShowOffer(UpdateInfo offer) => RaldaRix.Ui.UpdatePopup.ShowDialog(offer);
    }
}
