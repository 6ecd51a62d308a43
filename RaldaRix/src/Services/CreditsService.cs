/*
 * Keeps one process-wide credit summary and notifies subscribers whenever it changes. Data reaches
 * the cache in two ways. ApplyResponseHeaders reads the credit headers from any API response.
 * RefreshAsync fetches the summary endpoint, parses the JSON body and stores it. Every write goes
 * through UpdateCachedSummary under SyncRoot, which clamps the counts and restores the cost
 * defaults. Readers only get copies from GetCachedSummary, so callers cannot alter the cache.
 * CreditsChanged fires after the lock is released, with a fresh copy after an update or with null
 * after Clear.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RaldaRix.Services
{
    public static class CreditsService
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Null until the first response carrying credit data arrives, and null again after Clear;
        /// every read and write of it is guarded by SyncRoot.
        /// </summary>
        private static CreditSummary _cachedSummary;

        /// <summary>
        /// Raised on whichever thread caused the change, after SyncRoot is released; the argument
        /// is null when the cache was cleared.
        /// </summary>
        public static event Action<CreditSummary> CreditsChanged;

        public static CreditSummary GetCachedSummary()
        {
            lock (SyncRoot)
            {
                // Returns a new instance, so a caller editing the result cannot change the cached
                // values that other callers see.
                return _cachedSummary == null ? null : new CreditSummary
                {
                    RemainingCredits = _cachedSummary.RemainingCredits,
                    ChargedCredits = _cachedSummary.ChargedCredits,
                    GrantedCredits = _cachedSummary.GrantedCredits,
                    Alert = _cachedSummary.Alert ?? string.Empty,
                    PlanTier = _cachedSummary.PlanTier ?? "pro",
                    PremiumModelsEnabled = _cachedSummary.PremiumModelsEnabled,
                    AgentChatCogsSpentUsd = _cachedSummary.AgentChatCogsSpentUsd,
                    AgentChatCogsLimitUsd = _cachedSummary.AgentChatCogsLimitUsd,
                    AgentChatCogsRemainingUsd = _cachedSummary.AgentChatCogsRemainingUsd,
                    AgentChatCogsBlocked = _cachedSummary.AgentChatCogsBlocked,
                    AgentChatCreditsStandard = _cachedSummary.AgentChatCreditsStandard,
                    AgentChatCreditsThinking = _cachedSummary.AgentChatCreditsThinking,
                };
            }
        }

        public static void Clear()
        {
            lock (SyncRoot)
            {
                _cachedSummary = null;
            }

            // Subscribers receive null as the signal that no summary is known any more.
            CreditsChanged?.Invoke(null);
        }

        public static void ApplyResponseHeaders(HttpResponseHeaders headers)
        {
            if (headers == null)
            {
                return;
            }

            // Starts from a fresh instance, so when this replaces the cache the plan tier, premium
            // flag, spending figures and agent chat costs take their defaults rather than keeping
            // earlier values.
            var summary = new CreditSummary();
            var any = false;

            if (TryGetInt(headers, "X-Credits-Remaining", out var remaining))
            {
                summary.RemainingCredits = remaining;
                any = true;
            }

            if (TryGetInt(headers, "X-Credits-Charged", out var charged))
            {
                summary.ChargedCredits = charged;
                any = true;
            }

            if (TryGetInt(headers, "X-Credits-Granted", out var granted))
            {
                summary.GrantedCredits = granted;
                any = true;
            }

            // An alert header counts as data even when its value is empty; several values are
            // joined with no separator.
            if (headers.TryGetValues("X-Credits-Alert", out var alertValues))
            {
                summary.Alert = string.Join("", alertValues ?? Array.Empty<string>());
                any = true;
            }

            // A response with none of the four headers leaves the cache untouched and raises no
            // event.
            if (any)
            {
                UpdateCachedSummary(summary);
            }
        }

        public static async Task<CreditSummary> RefreshAsync()
        {
            // Returns null without any network call when no authenticated session is cached.
            if (!AuthenticationService.IsAuthenticatedCached())
            {
                return null;
            }

            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
            };

            var apiBase = Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/') ?? "https://api.lanretia.com";

            // The token and user id are read on each call, so the retry after a session refresh
            // sends the new token.
            async Task<(HttpResponseMessage response, string body)> SendSummaryRequestAsync()
            {
                var token = AuthenticationService.GetAuthTokenForApi();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("Unable to load credits (missing session token).");
                }

                var userId = AuthenticationService.GetApiUserId();
                using var req = new HttpRequestMessage(HttpMethod.Get, apiBase + "/credits/summary");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    req.Headers.TryAddWithoutValidation("X-User-Id", userId);
                }

                // The machine anchor header is added only when the registry value could be read.
                var machineAnchor = GuestDeviceService.GetMachineAnchor();
                if (!string.IsNullOrWhiteSpace(machineAnchor))
                {
                    req.Headers.TryAddWithoutValidation("X-Machine-Anchor", machineAnchor);
                }

                var response = await httpClient.SendAsync(req).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return (response, body);
            }

            // A 401 triggers one forced session refresh and one retry; a second 401 is not retried
            // and fails below with "(401)".
            var (res, body) = await SendSummaryRequestAsync().ConfigureAwait(false);
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The first response is disposed here because the retry replaces res before the
                // using block below.
                res.Dispose();
                var refreshed = await AuthenticationService.TryRefreshSessionAsync(forceRefresh: true).ConfigureAwait(false);
                if (!refreshed)
                {
                    throw new InvalidOperationException("Unable to load credits (401).");
                }

                (res, body) = await SendSummaryRequestAsync().ConfigureAwait(false);
            }

            using (res)
            {
                // The status code goes into the message in parentheses; for example, 402 gives
                // "Unable to load credits (402).", which
                // FeatureAccessService.IsInsufficientCreditsError recognises.
                if (!res.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Unable to load credits ({(int)res.StatusCode}).");
                }

                var summary = ParseSummary(body);
                // Headers are applied before the body summary. When the body parses, its values
                // overwrite the cache built from the headers. When it does not, the headers alone
                // update the cache.
                ApplyResponseHeaders(res.Headers);
                if (summary != null)
                {
                    UpdateCachedSummary(summary);
                }
            }

            ProductAnalyticsClient.TryReportInstallationOnce();
            // Returns a copy of the cache, which can still be the earlier summary, or null, if
            // this response carried no usable data.
            return GetCachedSummary();
        }

        private static CreditSummary ParseSummary(string body)
        {
            // An empty body, or any JSON or conversion error, yields null, leaving the caller to
            // rely on the headers.
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                var data = JObject.Parse(body);
                return new CreditSummary
                {
                    RemainingCredits = data["remaining_credits"]?.Value<int>() ?? 0,
                    ChargedCredits = data["charged_credits"]?.Value<int>() ?? 0,
                    GrantedCredits = data["granted_credits"]?.Value<int>() ?? 0,
                    Alert = data["alert"]?.Value<string>() ?? string.Empty,
                    PlanTier = data["plan_tier"]?.Value<string>() ?? "pro",
                    PremiumModelsEnabled = data["premium_models_enabled"]?.Value<bool>()
                        ?? data["is_pro_plus"]?.Value<bool>()
                        ?? false,
                    AgentChatCogsSpentUsd = data["agent_chat_cogs_spent_usd"]?.Value<double>() ?? 0,
                    AgentChatCogsLimitUsd = data["agent_chat_cogs_limit_usd"]?.Value<double>() ?? 0,
                    AgentChatCogsRemainingUsd = data["agent_chat_cogs_remaining_usd"]?.Value<double>() ?? 0,
                    AgentChatCogsBlocked = data["agent_chat_cogs_blocked"]?.Value<bool>() ?? false,
                    AgentChatCreditsStandard = data["agent_chat_credits_standard"]?.Value<int>() ?? 1000,
                    AgentChatCreditsThinking = data["agent_chat_credits_thinking"]?.Value<int>() ?? 4000,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the first value of a repeated header that parses as an int; returns false with
        /// value 0 when the header is missing or no value parses.
        /// </summary>
        private static bool TryGetInt(HttpResponseHeaders headers, string name, out int value)
        {
            value = 0;
            if (!headers.TryGetValues(name, out var values))
            {
                return false;
            }

            foreach (var raw in values)
            {
                if (int.TryParse(raw, out value))
                {
                    return true;
                }
            }

            return false;
        }

        private static void UpdateCachedSummary(CreditSummary summary)
        {
            lock (SyncRoot)
            {
                // Negative counts are clamped to 0, and non-positive agent chat costs become 1000
                // and 4000, so the cache never holds such values for these fields.
                _cachedSummary = new CreditSummary
                {
                    RemainingCredits = Math.Max(0, summary.RemainingCredits),
                    ChargedCredits = Math.Max(0, summary.ChargedCredits),
                    GrantedCredits = Math.Max(0, summary.GrantedCredits),
                    Alert = summary.Alert ?? string.Empty,
                    PlanTier = summary.PlanTier ?? "pro",
                    PremiumModelsEnabled = summary.PremiumModelsEnabled,
                    AgentChatCogsSpentUsd = summary.AgentChatCogsSpentUsd,
                    AgentChatCogsLimitUsd = summary.AgentChatCogsLimitUsd,
                    AgentChatCogsRemainingUsd = summary.AgentChatCogsRemainingUsd,
                    AgentChatCogsBlocked = summary.AgentChatCogsBlocked,
                    AgentChatCreditsStandard = summary.AgentChatCreditsStandard > 0 ? summary.AgentChatCreditsStandard : 1000,
                    AgentChatCreditsThinking = summary.AgentChatCreditsThinking > 0 ? summary.AgentChatCreditsThinking : 4000,
                };
            }

            // Subscribers get their own copy, taken after the lock is released.
            CreditsChanged?.Invoke(GetCachedSummary());
        }
    }
}
