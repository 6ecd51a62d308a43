using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Downloads the update installer and starts it; AutoUpdateService and UpdatePopup share it.
    /// </summary>
    public static class InstallerClient
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Saves the installer to the temp folder and returns its path. Progress goes from 0 to 100
        /// when the server sends a length; without one only 100 is reported at the end.
        /// </summary>
        public static async Task<string> DownloadAsync(string url, IProgress<int> progress)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "LanretiaUpdate.msi");

            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;

                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        done += read;
                        if (total > 0) progress?.Report((int)(done * 100 / total.Value));
                    }
                }
            }

            progress?.Report(100);
            return tempPath;
        }

        /// <summary>Starts the script that installs the update once AutoCAD has closed.</summary>
        public static void LaunchInstaller(string path)
        {
            var scriptPath = AutoUpdateService.CreateUpdateScript(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true,
                Verb = "runas"
            });
        }
    }
}
