/*
 * Sends a single installation event per process to the API, in the background.
 * TryReportInstallationOnce claims a flag atomically and starts ReportInstallationAsync on the
 * thread pool. If the send throws, it clears the flag, so a later call, such as the one after the
 * next credit refresh, can try again.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    public static class ProductAnalyticsClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// 0 means the event has not been reported or the last attempt failed; 1 means it was
        /// reported or an attempt is in progress.
        /// </summary>
        private static int _installationReported;

        private static string ApiBase =>
            (Environment.GetEnvironmentVariable("LANRETIA_API_BASE") ?? "https://api.lanretia.com").TrimEnd('/');

        public static void TryReportInstallationOnce()
        {
            // Interlocked.Exchange lets only the first of several concurrent callers proceed.
            if (System.Threading.Interlocked.Exchange(ref _installationReported, 1) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await ReportInstallationAsync().ConfigureAwait(false);
                }
                catch
                {
                    System.Threading.Interlocked.Exchange(ref _installationReported, 0);
                }
            });
        }

        private static async Task ReportInstallationAsync()
        {
            var anchor = GuestDeviceService.GetMachineAnchor();
            // Without a machine anchor this returns without throwing, so the flag stays set and no
            // further attempt is made in this process.
            if (string.IsNullOrWhiteSpace(anchor))
            {
                return;
            }

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            var payload = "{\"platform\":\"windows\",\"plugin_version\":\"" + version + "\"}";
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/events/installation")
            {
                Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("X-Machine-Anchor", anchor);
            req.Headers.TryAddWithoutValidation("X-Device-Id", GuestDeviceService.GetOrCreateDeviceId());

            var token = AuthenticationService.GetAuthTokenCached();
            var user = AuthenticationService.GetCurrentUserCached();
            // The bearer token and user id headers are added only when a non-blank token and a
            // user with a non-blank id are both cached.
            if (!string.IsNullOrWhiteSpace(token) && user != null && !string.IsNullOrWhiteSpace(user.Id))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                req.Headers.TryAddWithoutValidation("X-User-Id", user.Id);
            }

            using var response = await Http.SendAsync(req).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Throwing here is what resets the flag in TryReportInstallationOnce.
                throw new InvalidOperationException($"installation report failed: {(int)response.StatusCode}");
            }
        }
    }
}
