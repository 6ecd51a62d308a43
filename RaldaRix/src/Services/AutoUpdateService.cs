/*
 * Checks a remote update endpoint for a newer release and, based on the status it reports, walks
 * the user through message boxes. A Yes answer downloads an installer and hands it to a batch
 * script that runs after the host application exits. CheckAndPromptForUpdatesAsync is the entry
 * point: it calls CheckForUpdatesAsync, then picks the critical or the optional dialog. A Yes in
 * either dialog leads to DownloadAndInstallUpdateAsync, then CreateUpdateScript, then
 * ShowRestartRequiredDialog. VersionCheckResult is the JSON shape of the server reply, and its
 * defaults decide what happens when fields are missing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;

namespace RaldaRix.Services
{
    public class AutoUpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiBaseUrl;
        private const string CurrentVersion = "1.0.0"; // Update this with each release

        public AutoUpdateService()
        {
            _httpClient = new HttpClient();
            // The base address comes from an environment variable when it is set, with any
            // trailing slash removed so that appending the request path gives a single slash;
            // otherwise a fixed default is used.
            _apiBaseUrl = Environment.GetEnvironmentVariable("LANRETIA_UPDATE_BASE")?.TrimEnd('/') ?? "https://api.vendor-updates.example";
        }

        /// <summary>
        /// Posts the built-in version and platform name as JSON and returns the parsed reply. It
        /// never throws: a non-success status, a null parse and any exception each map to Status
        /// "error" with its own Message, so callers can always read Status.
        /// </summary>
        public async Task<VersionCheckResult> CheckForUpdatesAsync()
        {
            try
            {
                var platform = GetPlatform();
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { current_version = CurrentVersion, platform = platform }),
                    System.Text.Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync(
                    $"{_apiBaseUrl}/plugin/check-version",
                    content);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<VersionCheckResult>(json);
                    // DeserializeObject yields null for a body such as the JSON literal null,
                    // hence the fallback.
                    return result ?? new VersionCheckResult { Status = "error", Message = "Failed to parse response" };
                }
                else
                {
                    return new VersionCheckResult { Status = "error", Message = "Unable to check for updates" };
                }
            }
            catch (Exception)
            {
                return new VersionCheckResult { Status = "error", Message = "Update check failed" };
            }
        }

        public async Task CheckAndPromptForUpdatesAsync()
        {
            var result = await CheckForUpdatesAsync();

            // Only "blocked" and "update_available" show a dialog; "error" or any other status,
            // including the default when the reply omits it, ends silently.
            if (result.Status == "blocked")
            {
                ShowCriticalUpdateDialog(result);
            }
            else if (result.Status == "update_available")
            {
                ShowUpdateAvailableDialog(result);
            }
        }

        /// <summary>
        /// Returns true once the restart dialog has been shown, whether or not the user chose to
        /// close; a failure while downloading or writing the script shows an error box and returns
        /// false.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync(string downloadUrl)
        {
            try
            {
                // The returned path is baked into the script as the installer to run and later
                // delete.
                var tempPath = await InstallerClient.DownloadAsync(downloadUrl, null);

                // Create batch script to install after AutoCAD closes
                var scriptPath = CreateUpdateScript(tempPath);

                // Show message to restart
                ShowRestartRequiredDialog(scriptPath);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to download update: {ex.Message}", "Update Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Shown for "blocked" with the server's current and required versions; Yes starts the
        /// download, while No only shows a further warning box.
        /// </summary>
        private void ShowCriticalUpdateDialog(VersionCheckResult result)
        {
            var message = $"CRITICAL UPDATE REQUIRED\n\n" +
                         $"{result.Message}\n\n" +
                         $"Current: {result.CurrentVersion}\n" +
                         $"Required: {result.LatestVersion}\n\n" +
                         "Lanretia will not work until you update.\n\n" +
                         "Download update now?";

            var response = MessageBox.Show(message, "Critical Update - Action Required",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (response == MessageBoxResult.Yes)
            {
                DownloadAndInstallUpdateAsync(result.DownloadUrl);
            }
            else
            {
                MessageBox.Show("Lanretia cannot function without this update.\n" +
                              "Please update as soon as possible.", "Update Required",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowUpdateAvailableDialog(VersionCheckResult result)
        {
            // A changelog sent as JSON null overrides the empty-array default, so it is replaced
            // here to keep string.Join from throwing; entries appear one per line.
            var changelog = string.Join("\n", result.Changelog ?? new string[0]);
            var message = $"Update Available\n\n" +
                         $"Current: {result.CurrentVersion}\n" +
                         $"Latest: {result.LatestVersion}\n\n" +
                         $"What's New:\n{changelog}\n\n" +
                         "Would you like to download and install the update?";

            var response = MessageBox.Show(message, "Lanretia Update Available",
                MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (response == MessageBoxResult.Yes)
            {
                DownloadAndInstallUpdateAsync(result.DownloadUrl);
            }
        }

        /// <summary>
        /// Yes launches the script elevated through the shell ("runas" needs UseShellExecute), then
        /// shuts down the WPF application; the script's first three-second wait gives the process
        /// time to exit. No leaves the script on disk, not run.
        /// </summary>
        private void ShowRestartRequiredDialog(string scriptPath)
        {
            var response = MessageBox.Show(
                "Update downloaded successfully!\n\n" +
                "The update will be installed when you close AutoCAD.\n\n" +
                "Close AutoCAD now to apply the update?",
                "Restart Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (response == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = scriptPath,
                    UseShellExecute = true,
                    Verb = "runas"
                });

                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Writes a batch file with a fixed name in the user's temp folder, overwriting any earlier
        /// copy, and returns its path. The script waits three seconds, runs msiexec with a basic
        /// progress UI and no reboot, waits again, then deletes the installer and, through %~f0,
        /// itself.
        /// </summary>
        internal static string CreateUpdateScript(string installerPath)
        {
            var scriptPath = Path.Combine(Path.GetTempPath(), "LanretiaUpdate.bat");
            var script = $@"@echo off
echo Waiting for AutoCAD to close...
timeout /t 3 /nobreak > nul

echo Installing Lanretia update...
msiexec /i ""{installerPath}"" /qb /norestart

echo Update complete!
timeout /t 3 /nobreak > nul

del ""{installerPath}""
del ""%~f0""
";
            File.WriteAllText(scriptPath, script);
            return scriptPath;
        }

        /// <summary>
        /// Any OS family other than Windows NT is reported to the server as "mac".
        /// </summary>
        private string GetPlatform()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                return "windows";
            return "mac";
        }

        /// <summary>
        /// Same constant that is sent in the check request.
        /// </summary>
        public static string GetCurrentVersion()
        {
            return CurrentVersion;
        }
    }

    /// <summary>
    /// Server reply mapped by JsonProperty names; because Status defaults to "error", a reply
    /// lacking status triggers no dialog.
    /// </summary>
    public class VersionCheckResult
    {
        [JsonProperty("status")]
        public string Status { get; set; } = "error";

        [JsonProperty("message")]
        public string Message { get; set; } = "";

        [JsonProperty("current_version")]
        public string CurrentVersion { get; set; } = "";

        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; } = "";

        [JsonProperty("min_supported_version")]
        public string MinSupportedVersion { get; set; } = "";

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = "";

        [JsonProperty("changelog")]
        public string[] Changelog { get; set; } = new string[0];

        [JsonProperty("release_date")]
        public string ReleaseDate { get; set; } = "";

        [JsonProperty("is_critical")]
        public bool IsCritical { get; set; }
    }
}
