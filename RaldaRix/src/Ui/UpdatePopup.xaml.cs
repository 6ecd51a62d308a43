/*
 * A modal window that offers an available update and records that the offer was answered on every
 * path that closes it. "Update now" disables both buttons, downloads the installer with progress,
 * launches it, records the dismissal and closes. On failure it shows an error and re-enables the
 * buttons so the user can retry. "Remind later" records the dismissal and closes. Closing the
 * window any other way reaches the Closed handler with no committed choice, which records the
 * dismissal there instead. The static helpers show the window modally and return its result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RaldaRix.Config;
using RaldaRix.Services;

namespace RaldaRix.Ui
{
    public partial class UpdatePopup : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly string _currentVersion;
        /// <summary>
        /// Set by both button paths just before Close, so the Closed handler does not record the
        /// dismissal a second time.
        /// </summary>
        private bool _choiceCommitted = false;

        /// <summary>
        /// Stays RemindLater unless the update path completes, so closing the window from its frame
        /// reports RemindLater.
        /// </summary>
        private UpdateChoice _result = UpdateChoice.RemindLater;

        public UpdatePopup(UpdateInfo updateInfo)
        {
            InitializeComponent();
            _updateInfo = updateInfo ?? throw new ArgumentNullException(nameof(updateInfo));
            _currentVersion = VersionInfo.Current;
            Closed += UpdatePopup_Closed;
            InitializeUI();
        }

        private void UpdatePopup_Closed(object sender, EventArgs e)
        {
            if (!_choiceCommitted)
            {
                PluginUpdateCoordinator.RecordDismissed(_updateInfo.Version);
            }
        }

        private void InitializeUI()
        {
            VersionText.Text = "A new version " + _updateInfo.Version + " is available (you have " + _currentVersion + ").";
            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(_updateInfo.Notes) ? "No release notes available." : _updateInfo.Notes;
            try
            {
                // Borrows the host's main window icon when there is one. Any failure here is
                // ignored, leaving the default icon.
                this.Icon = System.Windows.Application.Current?.MainWindow?.Icon;
            }
            catch { }
        }

        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateNowButton.IsEnabled = false;
                RemindLaterButton.IsEnabled = false;
                DownloadProgressPanel.Visibility = Visibility.Visible;

                Dispatcher dispatcher = this.Dispatcher;
                // Each reported percentage is queued onto this window's dispatcher, so the
                // progress bar is only changed on the UI thread.
                var progress = new Progress<int>(percent =>
                {
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        DownloadProgress.Value = percent;
                        DownloadStatus.Text = string.Format("Downloaded {0}%", percent);
                    }));
                });

                DownloadStatus.Text = "Starting download...";
                var installerPath = await InstallerClient.DownloadAsync(_updateInfo.Url, progress);

                DownloadStatus.Text = "Download completed. Starting installer...";
                DownloadProgress.Value = 100;
                // Leaves the completed status on screen for half a second before the installer
                // starts.
                await Task.Delay(500);

                InstallerClient.LaunchInstaller(installerPath);

                PluginUpdateCoordinator.RecordDismissed(_updateInfo.Version);
                _result = UpdateChoice.UpdateNow;
                _choiceCommitted = true;
                Close();
            }
            catch (Exception ex)
            {
                // The window stays open. The code below restores both buttons and hides the
                // progress panel so the user can retry or choose "Remind later".
                System.Windows.MessageBox.Show("Failed to download or install the update:\n\n" + ex.Message + "\n\nPlease try again later or download manually from the Lanretia website.", "Lanretia — Update Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                UpdateNowButton.IsEnabled = true;
                RemindLaterButton.IsEnabled = true;
                DownloadProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            _result = UpdateChoice.RemindLater;
            _choiceCommitted = true;
            PluginUpdateCoordinator.RecordDismissed(_updateInfo.Version);
            Close();
        }

        public static Task<UpdateChoice> ShowDialogAsync(UpdateInfo updateInfo)
        {
            var popup = new UpdatePopup(updateInfo);
            // ShowDialog blocks until the window closes, so the returned task is already complete.
            popup.ShowDialog();
            return Task.FromResult(popup._result);
        }

        public static UpdateChoice ShowDialog(UpdateInfo updateInfo)
        {
            var popup = new UpdatePopup(updateInfo);
            popup.ShowDialog();
            return popup._result;
        }
    }
}
