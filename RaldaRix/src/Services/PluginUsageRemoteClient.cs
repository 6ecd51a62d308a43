/*
 * Reads and writes a signed-in user's usage totals (seconds saved, queries answered, tasks
 * executed) against a remote HTTP endpoint, using the bearer token from
 * AuthenticationService.GetAuthToken. Both calls share one HttpClient with an 8-second timeout,
 * and an environment variable can override the base address. Any failure, including a missing
 * token, comes back as null or false rather than as an exception.
 */
using Newtonsoft.Json.Linq;
using RaldaRix.Models;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    public static class PluginUsageRemoteClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// Trailing slashes are trimmed so that appending a path that starts with '/' gives a
        /// single slash.
        /// </summary>
        private static string ApiBase =>
            (Environment.GetEnvironmentVariable("LANRETIA_API_BASE") ?? "https://api.usage-service.example").TrimEnd('/');

        public static async Task<UsageSnapshot> TryGetRemoteAsync(CancellationToken ct = default)
        {
            var token = AuthenticationService.GetAuthToken();
            // With no token, no request is sent, and callers get null, the same as for a failed
            // call.
            if (string.IsNullOrWhiteSpace(token)) return null;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/api/v1/plugin-usage"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                    using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var o = JObject.Parse(json);
                        // A missing or null field counts as 0, and Math.Max below clamps
                        // negatives, so a body of {"queries_answered":-3} yields 0 queries; a
                        // non-numeric value throws and the catch returns null.
                        var sec = o["total_seconds_saved"]?.Value<double?>() ?? 0;
                        var q = o["queries_answered"]?.Value<long?>() ?? 0;
                        var t = o["tasks_executed"]?.Value<long?>() ?? 0;
                        return new UsageSnapshot
                        {
                            TotalSecondsSaved = Math.Max(0, sec),
                            QueriesAnswered = Math.Max(0, q),
                            TasksExecuted = Math.Max(0, t),
                            LastUpdatedUtc = DateTime.UtcNow,
                            UserId = string.Empty
                        };
                    }
                }
            }
            catch { return null; }
        }

        public static async Task<bool> TryPushRemoteAsync(double totalSecondsSaved, long queriesAnswered, long tasksExecuted, CancellationToken ct = default)
        {
            var token = AuthenticationService.GetAuthToken();
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                // The body is built by hand, and the seconds value uses the invariant culture, so
                // 12.5 is written with a dot and stays valid JSON under cultures that use a
                // decimal comma.
                var body = $"{{\"total_seconds_saved\":{totalSecondsSaved.ToString(CultureInfo.InvariantCulture)},\"queries_answered\":{queriesAnswered},\"tasks_executed\":{tasksExecuted}}}";
                using (var req = new HttpRequestMessage(HttpMethod.Put, ApiBase + "/api/v1/plugin-usage"))
                {
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                    using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                        return resp.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }
    }
}
