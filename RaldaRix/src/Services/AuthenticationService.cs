/*
 * Holds the desktop app's signed-in session (access token, refresh token and user record) in
 * static fields, and mirrors it in three files under the roaming application-data folder for users
 * who chose to stay signed in. Initialize loads those files on first use, and the public entry
 * points call it themselves. Sign-in runs by email and password, by a browser session polled by
 * id, or by a Google flow whose session id and state are recorded before completion is polled.
 * IsAuthenticated and GetAuthToken refresh an access token that expires within five minutes,
 * trying several endpoint and body shapes and checking the new token against the profile endpoint
 * before swapping it in. Most paths that change the user also point PreferencesService at that
 * user's email or id, or else at a guest device id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaldaRix.Ui;

namespace RaldaRix.Services
{
    public static class AuthenticationService
    {

        /// <summary>
        /// The token and refresh-token files hold bytes produced by EncryptString, while the user
        /// file holds indented JSON as plain text; all three sit in one folder under
        /// ApplicationData.
        /// </summary>
        private const string TOKEN_FILE = "lanretia_token.dat";
        private const string REFRESH_TOKEN_FILE = "lanretia_refresh_token.dat";
        private const string USER_FILE = "lanretia_user.json";
        public const string WebsiteSignupFallbackUrl = "https://www.service.example/us/?signup=1";
        public const string WebsitePricingUrl = "https://www.service.example/us/#pricing";
        /// <summary>Sign-in service root; LANRETIA_AUTH_BASE overrides the fixed address.</summary>
        internal static string AuthBase =>
            (Environment.GetEnvironmentVariable("LANRETIA_AUTH_BASE") ?? "https://api.service.example").TrimEnd('/');
        /// <summary>Where the Google sign-in page returns with code and state (watched by OAuthWindow).</summary>
        internal static Uri GoogleOAuthCallbackUri => new Uri(AuthBase + "/auth/oauth/google/callback");
        /// <summary>
        /// A token counts as expired this long before its exp claim, so refresh starts early: with
        /// exp at 12:00:00 UTC, a check at 11:55:01 already reports it expired.
        /// </summary>
        private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Serializes the blocking refresh in EnsureFreshAuthToken; TryRefreshSessionAsync holds it
        /// only for its freshness check, because an await cannot sit inside a lock block.
        /// </summary>
        private static readonly object RefreshLock = new object();
        /// <summary>
        /// An access token that is null or whitespace counts as no session in every check here; the
        /// refresh token may be null even while an access token is held.
        /// </summary>
        private static string _cachedToken;
        private static string _cachedRefreshToken;
        /// <summary>
        /// The user record that sign-in, refresh and LoadStoredCredentials replace; most checks
        /// treat null or IsActive false as signed out.
        /// </summary>
        private static UserData _cachedUser;
        /// <summary>
        /// Set by GetGoogleOAuthUrlAsync from the returned URL, compared and then cleared by
        /// CompleteGoogleOAuthAsync.
        /// </summary>
        private static string _pendingOAuthState;
        /// <summary>
        /// Set together with the state above; CompleteGoogleOAuthAsync refuses to poll while it is
        /// blank.
        /// </summary>
        private static string _pendingOAuthSessionId;
        /// <summary>
        /// Set before loading begins, so a load that throws is not retried later in the process,
        /// and any nested call back into Initialize returns at once.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Limits the backfill of a blank user id from the JWT subject to one success per session;
        /// ClearInMemoryCredentials resets it.
        /// </summary>
        private static bool _userIdBackfilledFromToken;

        /// <summary>
        /// Shape of a successful email-and-password login; AuthenticateAsync prefers access_token
        /// and uses token only when access_token is null.
        /// </summary>
        private class LoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }
            [JsonProperty("token")]
            public string LegacyToken { get; set; }
            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("user")]
            public UserData User { get; set; }
        }

        /// <summary>
        /// Error body with a message field, the last shape tried before a fixed fallback message.
        /// </summary>
        private class ErrorResponse
        {
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Error body with a detail field; login and OTP reset try it before the message shape.
        /// </summary>
        private class DetailErrorResponse
        {
            [JsonProperty("detail")]
            public string Detail { get; set; }
        }

        /// <summary>
        /// Reply that starts the Google flow: the URL to open, plus the session id that completion
        /// later polls.
        /// </summary>
        private class GoogleAuthInitResponse
        {
            [JsonProperty("auth_url")]
            public string AuthUrl { get; set; }

            [JsonProperty("session_id")]
            public string SessionId { get; set; }
        }

        /// <summary>
        /// Reply that starts a browser sign-in or sign-up; both fields must be non-empty or
        /// StartDesktopAuthAsync throws.
        /// </summary>
        private class DesktopSignInStartResponse
        {
            [JsonProperty("session_id")]
            public string SessionId { get; set; }

            [JsonProperty("redirect_url")]
            public string RedirectUrl { get; set; }
        }

        /// <summary>
        /// Login payload nested under data in a successful session poll; completion requires a
        /// non-null AccessToken and User and treats a missing expires_in as 3600 seconds.
        /// </summary>
        private class OAuthLoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }
            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("user")]
            public UserData User { get; set; }

            [JsonProperty("needs_profile_completion")]
            public bool NeedsProfileCompletion { get; set; }
        }

        /// <summary>
        /// One poll of a browser or Google sign-in session; pending, error and success, matched
        /// without regard to case, are acted on, and any other value or a blank one is polled
        /// again.
        /// </summary>
        private class OAuthSessionStatus
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("data")]
            public OAuthLoginResponse Data { get; set; }
        }

        private class RefreshTokenResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }

            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("user")]
            public UserData User { get; set; }
        }

        /// <summary>
        /// Serialized as the user file. The initializers (plan free, active, stay signed in) remain
        /// in effect for any field absent from the JSON.
        /// </summary>
        public class UserData
        {
            [JsonProperty("id")]
            public string Id { get; set; } = string.Empty;

            /// <summary>
            /// Json.NET can set this private property because of its attribute, and since it has no
            /// getter it is never written back, so the stored file only carries id. It fills Id
            /// only while Id is blank, but an id field read after it still overwrites the value.
            /// </summary>
            [JsonProperty("user_id")]
            private string UserIdAlias
            {
                set
                {
                    if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(Id))
                    {
                        Id = value;
                    }
                }
            }

            [JsonProperty("email")]
            public string Email { get; set; } = string.Empty;

            [JsonProperty("first_name")]
            public string FirstName { get; set; } = string.Empty;

            [JsonProperty("last_name")]
            public string LastName { get; set; } = string.Empty;

            [JsonProperty("plan")]
            public string Plan { get; set; } = "free";

            [JsonProperty("is_active")]
            public bool IsActive { get; set; } = true;

            /// <summary>
            /// Set locally by each sign-in and refresh path from expires_in; the freshness checks
            /// in this class read the JWT exp claim instead.
            /// </summary>
            [JsonProperty("expires_at")]
            public DateTime ExpiresAt { get; set; }

            /// <summary>
            /// Decides whether credentials go to disk and whether EnsureFreshAuthToken may refresh;
            /// sign-in paths overwrite it with the caller's choice, whatever the server sent.
            /// </summary>
            [JsonProperty("stay_signed_in")]
            public bool StaySignedIn { get; set; } = true;
        }

        /// <summary>
        /// Result of both browser and Google completion; NeedsProfileCompletion comes from the
        /// server only on success and is false on every failure path.
        /// </summary>
        public class GoogleAuthCompletionResult
        {
            public bool Success { get; }
            public string Message { get; }
            public bool NeedsProfileCompletion { get; }

            public GoogleAuthCompletionResult(bool success, string message, bool needsProfileCompletion)
            {
                Success = success;
                Message = message;
                NeedsProfileCompletion = needsProfileCompletion;
            }
        }

        /// <summary>
        /// Runs once per process: reads any stored credentials, then points preferences at the
        /// loaded user or a guest id; exceptions are swallowed, so callers simply see a signed-out
        /// state.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized) return;
            _isInitialized = true;

            try
            {
                LoadStoredCredentials();
                EnsurePreferencesInitializedForCurrentUser();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Unlike IsAuthenticatedCached, this can block on network calls, because
        /// EnsureFreshAuthToken may refresh an access token that is near expiry.
        /// </summary>
        public static bool IsAuthenticated()
        {
            Initialize();

            if (_cachedUser == null)
            {
                return false;
            }

            if (!_cachedUser.IsActive)
            {
                return false;
            }

            if (!EnsureFreshAuthToken())
            {
                return false;
            }

            EnsurePreferencesInitializedForCurrentUser();

            return true;
        }

        /// <summary>
        /// Uses only cached state and never refreshes. After the dialog closes it checks the cache
        /// again, so a sign-in made inside the dialog returns true, unlike RequireAuthentication.
        /// </summary>
        public static bool RequireAuthenticationCached(string featureName = "this feature")
        {
            if (IsAuthenticatedCached())
            {
                return true;
            }

            ShowAuthenticationRequired(featureName);
            return IsAuthenticatedCached();
        }

        /// <summary>
        /// No expiry check: a stored token past its exp still counts, as long as the user is active
        /// and a token string is present.
        /// </summary>
        public static bool IsAuthenticatedCached()
        {
            Initialize();
            return _cachedUser != null && _cachedUser.IsActive && !string.IsNullOrWhiteSpace(_cachedToken);
        }

        /// <summary>
        /// Returns the cached user without any freshness check; null when nobody is signed in.
        /// </summary>
        public static UserData GetCurrentUserCached()
        {
            Initialize();
            return _cachedUser;
        }

        /// <summary>
        /// Reads only the JWT payload's exp claim without verifying the signature. It returns true
        /// for a blank token or for exp inside RefreshSkew, and false for a token it cannot read,
        /// so an opaque or malformed token is treated as current.
        /// </summary>
        private static bool IsJwtExpired(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return true;
            try
            {
                var parts = token.Split('.');
                // A value with no dot-separated payload section reports not expired rather than
                // failing.
                if (parts.Length < 2) return false;
                // Base64url uses - and _ and drops padding; these steps turn it back into standard
                // base64. Example: a 22-character payload has length mod 4 equal to 2, so == is
                // appended to make 24.
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                switch (b64.Length % 4)
                {
                    case 2: b64 += "=="; break;
                    case 3: b64 += "="; break;
                }
                string json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                var obj = JObject.Parse(json);
                var expToken = obj["exp"];
                // With no exp claim at all the token is treated as never expiring.
                if (expToken == null || expToken.Type == JTokenType.Null) return false;
                if (!long.TryParse(expToken.ToString(), out var exp)) return false;

                var now = DateTimeOffset.UtcNow;
                // Example: exp 1,700,000,000 against a clock reading 1,699,999,800 plus 300
                // seconds of skew gives 1,700,000,000 <= 1,700,000,100, so the token reports
                // expired.
                return DateTimeOffset.FromUnixTimeSeconds(exp) <= now.Add(RefreshSkew);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Answers whether a usable access token exists, refreshing it when possible. Once past the
        /// fresh-token checks, it returns true whenever any token string remains, even an expired
        /// one, if refresh is not allowed, has no refresh token or throws; a refresh that returns
        /// false gives false.
        /// </summary>
        private static bool EnsureFreshAuthToken()
        {
            Initialize();

            if (_cachedUser == null || !_cachedUser.IsActive)
            {
                return false;
            }

            // Fast path without the lock for the common case of a token still outside the skew
            // window.
            if (!string.IsNullOrWhiteSpace(_cachedToken) && !IsJwtExpired(_cachedToken))
            {
                return true;
            }

            lock (RefreshLock)
            {
                // Checked again under the lock because another thread may have finished a refresh
                // while this one waited.
                if (!string.IsNullOrWhiteSpace(_cachedToken) && !IsJwtExpired(_cachedToken))
                {
                    return true;
                }

                // Session-only sign-ins never refresh and keep whatever token they hold until
                // sign-out.
                if (!_cachedUser.StaySignedIn)
                {
                    return !string.IsNullOrWhiteSpace(_cachedToken);
                }

                if (string.IsNullOrWhiteSpace(_cachedRefreshToken))
                {
                    return !string.IsNullOrWhiteSpace(_cachedToken);
                }

                try
                {
                    // Blocks the calling thread until the refresh completes; every await on this
                    // path uses ConfigureAwait(false), so its continuations do not need to return
                    // to the blocked caller's context.
                    return TryRefreshTokenAsync().GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    return !string.IsNullOrWhiteSpace(_cachedToken);
                }
            }
        }

        /// <summary>
        /// Async refresh that, unlike EnsureFreshAuthToken, ignores StaySignedIn and needs a
        /// refresh token. forceRefresh skips the freshness check, so a still-valid token is
        /// replaced anyway. Any exception gives false.
        /// </summary>
        public static async Task<bool> TryRefreshSessionAsync(bool forceRefresh = false)
        {
            Initialize();

            if (_cachedUser == null || !_cachedUser.IsActive)
                return false;

            if (string.IsNullOrWhiteSpace(_cachedRefreshToken))
                return false;

            try
            {
                // The lock guards only this check; the refresh below runs outside it.
                lock (RefreshLock)
                {
                    if (!forceRefresh
                        && !string.IsNullOrWhiteSpace(_cachedToken)
                        && !IsJwtExpired(_cachedToken))
                    {
                        return true;
                    }
                }

                bool ok = await TryRefreshTokenAsync().ConfigureAwait(false);
                // HandleRefreshResponse has already re-pointed preferences on success, and this
                // call repeats that step for this entry point.
                if (ok)
                {
                    EnsurePreferencesInitializedForCurrentUser();
                }
                return ok;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries four refresh endpoints in turn, and for each one up to five request shapes: query
        /// string, form body, then three JSON key spellings. Every request also carries the refresh
        /// token as a bearer token and in X-Refresh-Token. It returns at the first response
        /// HandleRefreshResponse accepts, so at most 20 requests of up to 20 seconds each.
        /// </summary>
        private static async Task<bool> TryRefreshTokenAsync()
        {
            if (string.IsNullOrWhiteSpace(_cachedRefreshToken))
            {
                return false;
            }

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(20);

                string[] refreshEndpoints = new string[]
                {
                    AuthBase + "/auth/refresh",
                    AuthBase + "/auth/refresh-token",
                    AuthBase + "/auth/token/refresh",
                    AuthBase + "/auth/refresh-session"
                };

                foreach (var endpoint in refreshEndpoints)
                {
                    try
                    {
                        // The refresh token is escaped so characters such as + or = survive the
                        // query string.
                        var queryEndpoint = endpoint + "?refresh_token=" + Uri.EscapeDataString(_cachedRefreshToken);
                        using (var req = new HttpRequestMessage(HttpMethod.Post, queryEndpoint))
                        {
                            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cachedRefreshToken);
                            req.Headers.TryAddWithoutValidation("X-Refresh-Token", _cachedRefreshToken);
                            using (var resp = await httpClient.SendAsync(req).ConfigureAwait(false))
                            {
                                if (await HandleRefreshResponse(httpClient, resp).ConfigureAwait(false))
                                {
                                    return true;
                                }
                            }
                        }

                        // Second shape for the same endpoint: a form-encoded body with the same
                        // field name.
                        using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            req.Content = new FormUrlEncodedContent(new[]
                            {
                                new KeyValuePair<string, string>("refresh_token", _cachedRefreshToken)
                            });

                            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cachedRefreshToken);
                            req.Headers.TryAddWithoutValidation("X-Refresh-Token", _cachedRefreshToken);

                            using (var resp = await httpClient.SendAsync(req).ConfigureAwait(false))
                            {
                                if (await HandleRefreshResponse(httpClient, resp).ConfigureAwait(false))
                                {
                                    return true;
                                }
                            }
                        }

                        // Key spellings tried in order: snake case, camel case, then plain token.
                        var jsonPayloads = new[]
                        {
                            JsonConvert.SerializeObject(new { refresh_token = _cachedRefreshToken }),
                            JsonConvert.SerializeObject(new { refreshToken = _cachedRefreshToken }),
                            JsonConvert.SerializeObject(new { token = _cachedRefreshToken })
                        };

                        // An exception from any request skips the remaining shapes of this
                        // endpoint and moves to the next endpoint.
                        foreach (var payload in jsonPayloads)
                        {
                            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
                            {
                                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cachedRefreshToken);
                                req.Headers.TryAddWithoutValidation("X-Refresh-Token", _cachedRefreshToken);
                                using (var resp = await httpClient.SendAsync(req).ConfigureAwait(false))
                                {
                                    if (await HandleRefreshResponse(httpClient, resp).ConfigureAwait(false))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Accepts a refresh reply only if the status is 2xx, the body is non-empty, an access
        /// token can be extracted and the profile endpoint accepts that token. Cached state changes
        /// only after all checks pass, and failures return false without throwing.
        /// </summary>
        private static async Task<bool> HandleRefreshResponse(HttpClient httpClient, HttpResponseMessage response)
        {
            try
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                {
                    return false;
                }

                string nextAccessToken;
                string nextRefreshToken;
                int expiresIn;
                UserData refreshedUser;

                if (!TryExtractRefreshResult(body, out nextAccessToken, out nextRefreshToken, out expiresIn, out refreshedUser))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(nextAccessToken))
                {
                    return false;
                }

                if (!await ValidateAccessTokenAsync(httpClient, nextAccessToken).ConfigureAwait(false))
                {
                    return false;
                }

                // The new access token is installed first; the refresh token is replaced only when
                // the reply sent one, so a reply without it keeps the old value.
                _cachedToken = nextAccessToken;
                if (!string.IsNullOrWhiteSpace(nextRefreshToken))
                {
                    _cachedRefreshToken = nextRefreshToken;
                }

                if (refreshedUser != null)
                {
                    // A user object in the refresh response replaces the cached user entirely.
                    // Whatever the payload said, StaySignedIn keeps the session's own choice, so a
                    // stored user keeps being refreshed on later starts.
                    refreshedUser.StaySignedIn = _cachedUser?.StaySignedIn ?? true;
                    _cachedUser = refreshedUser;
                }

                if (_cachedUser != null)
                {
                    // Example: expires_in 0 gives 3600 seconds, 120 is raised to the 300-second
                    // floor, and 7200 stays 7200.
                    var safeExpiresInSec = expiresIn > 0 ? expiresIn : 3600;
                    _cachedUser.ExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(300, safeExpiresInSec));
                    // A new token may carry a subject that fills in a still-blank user id.
                    EnsureUserIdFromToken();
                    // Credentials are written to disk only for stay-signed-in users, so a
                    // session-only sign-in leaves no files behind.
                    if (_cachedUser.StaySignedIn)
                    {
                        StoreCredentials(_cachedToken, _cachedUser, _cachedRefreshToken);
                    }
                    // Runs for session-only users too, who skip the disk write above.
                    EnsurePreferencesInitializedForCurrentUser();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the reply loosely: each value may sit at the top level or under data, in snake or
        /// camel case, and the first non-null wins. It returns true even when no access token was
        /// found, which the caller checks, and false only when parsing throws, for example on a
        /// non-object body.
        /// </summary>
        private static bool TryExtractRefreshResult(
            string responseBody,
            out string accessToken,
            out string refreshToken,
            out int expiresIn,
            out UserData user)
        {
            accessToken = null;
            refreshToken = null;
            expiresIn = 0;
            user = null;

            try
            {
                var json = JObject.Parse(responseBody);
                var data = json["data"] as JObject;

                // Top-level keys are tried before the nested data keys, so a top-level token wins
                // when both are present.
                accessToken = (string)json["access_token"]
                              ?? (string)json["accessToken"]
                              ?? (string)json["token"]
                              ?? (string)data?["access_token"]
                              ?? (string)data?["accessToken"]
                              ?? (string)data?["token"];

                refreshToken = (string)json["refresh_token"]
                               ?? (string)json["refreshToken"]
                               ?? (string)data?["refresh_token"]
                               ?? (string)data?["refreshToken"];

                // A missing expires_in falls through to 0, which HandleRefreshResponse turns into
                // 3600 seconds.
                expiresIn = (json["expires_in"]?.Value<int?>()
                             ?? json["expiresIn"]?.Value<int?>()
                             ?? data?["expires_in"]?.Value<int?>()
                             ?? data?["expiresIn"]?.Value<int?>()) ?? 0;

                var userToken = json["user"] ?? data?["user"];
                // An explicit JSON null for user leaves user null, so the cached user is kept.
                if (userToken != null && userToken.Type != JTokenType.Null)
                {
                    user = userToken.ToObject<UserData>();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A new token counts as valid when a GET of the profile endpoint with it returns any 2xx
        /// status; network errors and timeouts give false. It reuses the caller's client and its
        /// 20-second timeout.
        /// </summary>
        private static async Task<bool> ValidateAccessTokenAsync(HttpClient httpClient, string accessToken)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + "/auth/profile"))
                {
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                    using (var resp = await httpClient.SendAsync(req).ConfigureAwait(false))
                    {
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// May refresh over the network; null whenever IsAuthenticated fails.
        /// </summary>
        public static UserData GetCurrentUser()
        {
            if (!IsAuthenticated())
                return null;

            return _cachedUser;
        }

        /// <summary>
        /// Cached access token without any expiry check; a whitespace value is returned as null.
        /// </summary>
        public static string GetAuthTokenCached()
        {
            Initialize();
            if (!string.IsNullOrWhiteSpace(_cachedToken))
                return _cachedToken;
            return null;
        }

        /// <summary>
        /// Returns the user id, filling a blank one from the token's sub claim first. The direct
        /// sub read at the end covers a token held without a user record, and the result is null
        /// when neither source has a value.
        /// </summary>
        public static string GetApiUserId()
        {
            Initialize();
            EnsureUserIdFromToken();
            if (_cachedUser != null && !string.IsNullOrWhiteSpace(_cachedUser.Id))
                return _cachedUser.Id;

            return TryExtractJwtSub(_cachedToken);
        }

        /// <summary>
        /// Prefers a refreshed token, but falls back to the cached one when the freshness check
        /// refuses, for example when the cached user is null or inactive while a token string
        /// remains.
        /// </summary>
        public static string GetAuthTokenForApi()
        {
            Initialize();

            var fresh = GetAuthToken();
            if (!string.IsNullOrWhiteSpace(fresh))
                return fresh;

            return GetAuthTokenCached();
        }

        /// <summary>
        /// Null when there is no active user or the refresh attempt failed; otherwise the cached
        /// token, which may still be expired on the fallback paths of EnsureFreshAuthToken.
        /// </summary>
        public static string GetAuthToken()
        {
            if (!EnsureFreshAuthToken())
            {
                return null;
            }
            return _cachedToken;
        }

        /// <summary>
        /// Fills a blank user id from the token's sub claim, at most once per session, and saves
        /// the change to disk for stay-signed-in users. It does nothing for a missing user, an id
        /// already set or a token without sub.
        /// </summary>
        private static void EnsureUserIdFromToken()
        {
            if (_cachedUser == null || !string.IsNullOrWhiteSpace(_cachedUser.Id))
            {
                return;
            }

            if (_userIdBackfilledFromToken)
            {
                return;
            }

            var subject = TryExtractJwtSub(_cachedToken);
            if (string.IsNullOrWhiteSpace(subject))
            {
                return;
            }

            _cachedUser.Id = subject;
            _userIdBackfilledFromToken = true;

            // StoreCredentials catches its own errors; this catch also covers anything raised
            // while it is called.
            if (_cachedUser.StaySignedIn && !string.IsNullOrWhiteSpace(_cachedToken))
            {
                try
                {
                    StoreCredentials(_cachedToken, _cachedUser, _cachedRefreshToken);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Decodes the JWT payload the same way IsJwtExpired does and returns sub as text, so a
        /// numeric sub becomes its digits. Any decode or parse failure gives null.
        /// </summary>
        private static string TryExtractJwtSub(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return null;
                }

                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                switch (b64.Length % 4)
                {
                    case 2:
                        b64 += "==";
                        break;
                    case 3:
                        b64 += "=";
                        break;
                }

                var jsonBytes = Convert.FromBase64String(b64);
                var json = Encoding.UTF8.GetString(jsonBytes);
                var payload = JObject.Parse(json);
                var sub = payload["sub"]?.ToString();
                return string.IsNullOrWhiteSpace(sub) ? null : sub;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Email-and-password login. On success it replaces all cached state, sets expiry and
        /// storage by staySignedIn, and points preferences at the user. Errors come back as a
        /// message, never as an exception: detail first, then message, then a fixed text.
        /// </summary>
        public static async Task<(bool Success, string Message)> AuthenticateAsync(string email, string password, bool staySignedIn = true)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // A timeout here raises TaskCanceledException, which the general catch below
                    // turns into an error message.
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var requestData = new { email = email, password = password };
                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await httpClient.PostAsync(AuthBase + "/auth/login", content);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseContent);

                        var token = loginResponse?.AccessToken ?? loginResponse?.LegacyToken;

                        // A 2xx reply without both a token and a user does not sign in and drops
                        // through to the generic failure at the end.
                        if (!string.IsNullOrWhiteSpace(token) && loginResponse?.User != null)
                        {
                            _cachedToken = token;
                            _cachedRefreshToken = loginResponse.RefreshToken;
                            _cachedUser = loginResponse.User;
                            // The caller's choice replaces whatever the server sent for
                            // stay_signed_in.
                            _cachedUser.StaySignedIn = staySignedIn;
                            EnsureUserIdFromToken();

                            int expiresInSec;
                            if (staySignedIn)
                            {
                                // 3600 * 24 * 30 is 2,592,000 seconds, a 30-day default when the
                                // server omits expires_in.
                                expiresInSec = (loginResponse.ExpiresIn > 0) ? loginResponse.ExpiresIn : 3600 * 24 * 30;
                                _cachedUser.ExpiresAt = DateTime.UtcNow.AddSeconds(expiresInSec);
                                StoreCredentials(token, _cachedUser, _cachedRefreshToken);
                            }
                            else
                            {
                                // Session-only sign-ins get a fixed 8-hour ExpiresAt, and any
                                // files left by an earlier stay-signed-in user are deleted so that
                                // user is not reloaded at the next start.
                                _cachedUser.ExpiresAt = DateTime.UtcNow.AddHours(8);
                                ClearCredentials(); 
                            }

                            EnsurePreferencesInitializedForCurrentUser();

                            return (true, "Authentication successful!");
                        }
                    }
                    else
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        try
                        {
                            var detailError = JsonConvert.DeserializeObject<DetailErrorResponse>(errorContent);
                            if (!string.IsNullOrWhiteSpace(detailError?.Detail))
                            {
                                return (false, detailError.Detail);
                            }
                        }
                        catch (JsonException)
                        {
                        }

                        try
                        {
                            // An empty body deserializes to null, so error is null and the fixed
                            // message is used.
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(errorContent);
                            return (false, error?.Message ?? "Authentication failed. Please check your credentials.");
                        }
                        catch (JsonException)
                        {
                            return (false, "Authentication failed. Please check your credentials.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, $"Authentication error: {ex.Message}");
            }

            // Reached only when the login reply was 2xx but lacked a token or a user.
            return (false, "Authentication failed. Please try again.");
        }

        /// <summary>
        /// Asks the server to send a reset email. It returns normally on a 2xx reply and otherwise
        /// throws InvalidOperationException carrying the server's message or a fixed text,
        /// including for network failures and timeouts.
        /// </summary>
        public static async Task RequestPasswordResetAsync(string email)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var requestData = new { email = email };
                    var json = JsonConvert.SerializeObject(requestData);

                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        var response = await httpClient.PostAsync(AuthBase + "/auth/forgot-password", content);

                        if (response.IsSuccessStatusCode)
                        {
                            return;
                        }

                        var errorContent = await response.Content.ReadAsStringAsync();
                        try
                        {
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(errorContent);
                            if (!string.IsNullOrWhiteSpace(error?.Message))
                            {
                                // This exception is not a JsonException, so it passes through the
                                // catch below and out of the method.
                                throw new InvalidOperationException(error.Message);
                            }
                        }
                        catch (JsonException)
                        {
                        }

                        throw new InvalidOperationException("We couldn't send the reset email. Please try again later.");
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                throw new InvalidOperationException("Unable to reach Lanretia servers: " + httpEx.Message);
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("The password reset request timed out. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Sets a new password using the emailed one-time code; both password fields are sent as
        /// given. Failures throw InvalidOperationException, using the server's detail first, then
        /// its message, then a fixed text.
        /// </summary>
        public static async Task ResetPasswordWithOtpAsync(string email, string otpCode, string newPassword, string confirmPassword)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var payload = new
                    {
                        email = email,
                        otp_code = otpCode,
                        new_password = newPassword,
                        confirm_password = confirmPassword
                    };

                    var json = JsonConvert.SerializeObject(payload);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        var response = await httpClient.PostAsync(AuthBase + "/auth/reset-password", content);

                        if (response.IsSuccessStatusCode)
                        {
                            return;
                        }

                        var errorContent = await response.Content.ReadAsStringAsync();
                        try
                        {
                            // The fixed-text throw at the end also leaves this try, because only
                            // JsonException is caught.
                            var detailedError = JsonConvert.DeserializeObject<DetailErrorResponse>(errorContent);
                            if (!string.IsNullOrWhiteSpace(detailedError?.Detail))
                            {
                                throw new InvalidOperationException(detailedError.Detail);
                            }

                            var error = JsonConvert.DeserializeObject<ErrorResponse>(errorContent);
                            if (!string.IsNullOrWhiteSpace(error?.Message))
                            {
                                throw new InvalidOperationException(error.Message);
                            }

                            throw new InvalidOperationException("Unable to reset password. Please try again.");
                        }
                        catch (JsonException)
                        {
                            throw new InvalidOperationException("Unable to reset password. Please try again.");
                        }
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                throw new InvalidOperationException("Unable to reach Lanretia servers: " + httpEx.Message);
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("The password reset request timed out. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Starts a browser sign-in; the caller opens RedirectUrl and passes SessionId to
        /// CompleteBrowserSignInAsync.
        /// </summary>
        public static async Task<(string SessionId, string RedirectUrl)> StartBrowserSignInAsync()
        {
            return await StartDesktopAuthAsync(signup: false);
        }

        /// <summary>
        /// Same as sign-in, but the start endpoint is told the intent is sign-up.
        /// </summary>
        public static async Task<(string SessionId, string RedirectUrl)> StartBrowserSignupAsync()
        {
            return await StartDesktopAuthAsync(signup: true);
        }

        /// <summary>
        /// Asks the server for a session id and redirect URL and throws InvalidOperationException
        /// on a non-2xx reply or if either is empty. Network errors and the 15-second timeout
        /// propagate unchanged.
        /// </summary>
        private static async Task<(string SessionId, string RedirectUrl)> StartDesktopAuthAsync(bool signup)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                var endpoint = signup
                    ? AuthBase + "/auth/desktop-signin/start?intent=signup"
                    : AuthBase + "/auth/desktop-signin/start";

                var response = await httpClient.GetAsync(endpoint);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(signup ? "Unable to start sign-up. Please try again." : "Unable to start sign-in. Please try again.");
                }

                var startResponse = JsonConvert.DeserializeObject<DesktopSignInStartResponse>(responseBody);
                if (string.IsNullOrEmpty(startResponse?.SessionId) ||
                    string.IsNullOrEmpty(startResponse?.RedirectUrl))
                {
                    throw new InvalidOperationException(signup ? "Invalid response from sign-up service." : "Invalid response from sign-in service.");
                }

                return (startResponse.SessionId, startResponse.RedirectUrl);
            }
        }

        /// <summary>
        /// Polls the session every 1.5 seconds for up to five minutes until the browser flow ends.
        /// A non-2xx reply or an error status ends it at once. A blank or unknown status, or
        /// success without data, keeps polling. On success the session is installed as in
        /// AuthenticateAsync, with a one-hour default expiry.
        /// </summary>
        public static async Task<GoogleAuthCompletionResult> CompleteBrowserSignInAsync(
            string sessionId,
            bool staySignedIn = true)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return new GoogleAuthCompletionResult(
                    false,
                    "Sign-in session was not started. Please try again.",
                    false);
            }

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var maxWait = TimeSpan.FromMinutes(5);
                    var start = DateTime.UtcNow;

                    // Elapsed time is checked only at the top of each pass, so a request already
                    // under way at the deadline still completes; with instant replies this allows
                    // about 200 polls.
                    while (DateTime.UtcNow - start < maxWait)
                    {
                        var statusResponse = await httpClient.GetAsync(
                            $"{AuthBase}/auth/oauth/session/{sessionId}");
                        var responseContent = await statusResponse.Content.ReadAsStringAsync();

                        if (!statusResponse.IsSuccessStatusCode)
                        {
                            try
                            {
                                var error = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                                return new GoogleAuthCompletionResult(
                                    false,
                                    error?.Message ?? "Sign-in failed. Please try again.",
                                    false);
                            }
                            catch (JsonException)
                            {
                                return new GoogleAuthCompletionResult(
                                    false,
                                    "Sign-in failed. Please try again.",
                                    false);
                            }
                        }

                        var statusData = JsonConvert.DeserializeObject<OAuthSessionStatus>(responseContent);
                        if (statusData == null || string.IsNullOrWhiteSpace(statusData.Status))
                        {
                            await Task.Delay(1500);
                            continue;
                        }

                        if (string.Equals(statusData.Status, "pending", StringComparison.OrdinalIgnoreCase))
                        {
                            await Task.Delay(1500);
                            continue;
                        }

                        if (string.Equals(statusData.Status, "error", StringComparison.OrdinalIgnoreCase))
                        {
                            return new GoogleAuthCompletionResult(
                                false,
                                statusData.Message ?? "Sign-in failed. Please try again.",
                                false);
                        }

                        if (string.Equals(statusData.Status, "success", StringComparison.OrdinalIgnoreCase) &&
                            statusData.Data != null)
                        {
                            var loginData = statusData.Data;

                            // Only null is refused here; an empty token string would be stored as
                            // is.
                            if (loginData.AccessToken == null || loginData.User == null)
                            {
                                return new GoogleAuthCompletionResult(
                                    false,
                                    "Sign-in failed: Invalid response from server.",
                                    false);
                            }

                            _cachedToken = loginData.AccessToken;
                            _cachedRefreshToken = loginData.RefreshToken;
                            _cachedUser = loginData.User;
                            _cachedUser.StaySignedIn = staySignedIn;
                            EnsureUserIdFromToken();

                            // Defaults to one hour when the server omits expires_in, unlike the
                            // 30-day default of password login.
                            var expiresInSec = loginData.ExpiresIn > 0 ? loginData.ExpiresIn : 3600;
                            _cachedUser.ExpiresAt = DateTime.UtcNow.AddSeconds(expiresInSec);

                            // Storage follows staySignedIn just as in AuthenticateAsync, including
                            // deleting older files for session-only sign-ins.
                            if (staySignedIn)
                            {
                                StoreCredentials(loginData.AccessToken, _cachedUser, _cachedRefreshToken);
                            }
                            else
                            {
                                ClearCredentials();
                            }

                            EnsurePreferencesInitializedForCurrentUser();

                            return new GoogleAuthCompletionResult(
                                true,
                                "You're all set! You're signed in and can use all Lanretia features.",
                                loginData.NeedsProfileCompletion);
                        }

                        await Task.Delay(1500);
                    }

                    return new GoogleAuthCompletionResult(
                        false,
                        "Sign-in did not complete in time. Please try again.",
                        false);
                }
            }
            catch (HttpRequestException httpEx)
            {
                return new GoogleAuthCompletionResult(
                    false,
                    "Unable to reach Lanretia servers: " + httpEx.Message,
                    false);
            }
            catch (TaskCanceledException)
            {
                return new GoogleAuthCompletionResult(
                    false,
                    "Sign-in request timed out. Please try again.",
                    false);
            }
            catch (Exception ex)
            {
                return new GoogleAuthCompletionResult(
                    false,
                    "Sign-in failed: " + ex.Message,
                    false);
            }
        }

        /// <summary>
        /// Fetches the Google sign-in URL and records the server session id and the URL's state
        /// parameter for CompleteGoogleOAuthAsync; each call replaces what the previous one
        /// recorded. Failures throw InvalidOperationException.
        /// </summary>
        public static async Task<string> GetGoogleOAuthUrlAsync()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var response = await httpClient.GetAsync(AuthBase + "/auth/oauth/google");
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var error = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                            // Thrown inside the try, this is not a JsonException and so leaves the
                            // method with the server's message.
                            throw new InvalidOperationException(error?.Message ?? "Unable to start Google sign-in right now.");
                        }
                        catch (JsonException)
                        {
                            throw new InvalidOperationException("Unable to start Google sign-in right now.");
                        }
                    }

                    var data = JsonConvert.DeserializeObject<GoogleAuthInitResponse>(responseContent);
                    if (data?.AuthUrl == null)
                    {
                        throw new InvalidOperationException("Google sign-in is unavailable at the moment.");
                    }

                    // May be null if the server omits it, and CompleteGoogleOAuthAsync then
                    // refuses to start.
                    _pendingOAuthSessionId = data.SessionId;

                    try
                    {
                        var uri = new Uri(data.AuthUrl);
                        // A URL without a state parameter leaves the recorded state null, and
                        // completion then skips the state comparison.
                        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
                        _pendingOAuthState = queryParams?["state"];
                    }
                    catch
                    {
                        _pendingOAuthState = null;
                    }

                    return data.AuthUrl;
                }
            }
            catch (HttpRequestException httpEx)
            {
                throw new InvalidOperationException("Unable to reach Lanretia servers: " + httpEx.Message);
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("Google sign-in request timed out. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Completes the Google flow by checking the callback state against the recorded one, then
        /// polling the recorded session every 1.5 seconds for up to two minutes. Status handling
        /// and session installation match CompleteBrowserSignInAsync. The recorded values are
        /// cleared afterwards, so each URL can be completed once.
        /// </summary>
        public static async Task<GoogleAuthCompletionResult> CompleteGoogleOAuthAsync(string code, string state, bool staySignedIn)
        {
            // Outside the try, so this refusal leaves any recorded state in place.
            if (string.IsNullOrWhiteSpace(_pendingOAuthSessionId))
            {
                return new GoogleAuthCompletionResult(false, "Google sign-in session was not initialized. Please try again.", false);
            }

            try
            {
                // A callback whose state is not the one recorded with the URL is not ours.
                if (!string.IsNullOrEmpty(_pendingOAuthState) && !string.Equals(state, _pendingOAuthState, StringComparison.Ordinal))
                {
                    return new GoogleAuthCompletionResult(false, "Google sign-in could not be verified. Please try again.", false);
                }

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var maxWait = TimeSpan.FromMinutes(2);
                    var start = DateTime.UtcNow;

                    while (DateTime.UtcNow - start < maxWait)
                    {
                        var statusResponse = await httpClient.GetAsync($"{AuthBase}/auth/oauth/session/{_pendingOAuthSessionId}");
                        var responseContent = await statusResponse.Content.ReadAsStringAsync();

                        if (!statusResponse.IsSuccessStatusCode)
                        {
                            try
                            {
                                var error = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                                return new GoogleAuthCompletionResult(false, error?.Message ?? "Google sign-in failed. Please try again.", false);
                            }
                            catch (JsonException)
                            {
                                return new GoogleAuthCompletionResult(false, "Google sign-in failed. Please try again.", false);
                            }
                        }

                        var statusData = JsonConvert.DeserializeObject<OAuthSessionStatus>(responseContent);
                        if (statusData == null || string.IsNullOrWhiteSpace(statusData.Status))
                        {
                            await Task.Delay(1500);
                            continue;
                        }

                        if (string.Equals(statusData.Status, "pending", StringComparison.OrdinalIgnoreCase))
                        {
                            await Task.Delay(1500);
                            continue;
                        }

                        if (string.Equals(statusData.Status, "error", StringComparison.OrdinalIgnoreCase))
                        {
                            return new GoogleAuthCompletionResult(false, statusData.Message ?? "Google sign-in failed. Please try again.", false);
                        }

                        if (string.Equals(statusData.Status, "success", StringComparison.OrdinalIgnoreCase) && statusData.Data != null)
                        {
                            var loginData = statusData.Data;

                            if (loginData.AccessToken == null || loginData.User == null)
                            {
                                return new GoogleAuthCompletionResult(false, "Google sign-in failed: Invalid response from server.", false);
                            }

                            _cachedToken = loginData.AccessToken;
                            _cachedRefreshToken = loginData.RefreshToken;
                            _cachedUser = loginData.User;
                            _cachedUser.StaySignedIn = staySignedIn;
                            EnsureUserIdFromToken();

                            // One-hour default when the server omits expires_in.
                            var expiresInSec = (loginData.ExpiresIn > 0) ? loginData.ExpiresIn : 3600;
                            _cachedUser.ExpiresAt = DateTime.UtcNow.AddSeconds(expiresInSec);
                            
                            if (staySignedIn)
                            {
                                StoreCredentials(loginData.AccessToken, _cachedUser, _cachedRefreshToken);
                            }
                            else
                            {
                                ClearCredentials();
                            }

                            EnsurePreferencesInitializedForCurrentUser();

                            return new GoogleAuthCompletionResult(true, "Signed in with Google successfully!", loginData.NeedsProfileCompletion);
                        }

                        await Task.Delay(1500);
                    }

                    return new GoogleAuthCompletionResult(false, "Google sign-in did not complete in time. Please try again.", false);
                }
            }
            catch (HttpRequestException httpEx)
            {
                return new GoogleAuthCompletionResult(false, "Unable to reach Lanretia servers: " + httpEx.Message, false);
            }
            catch (TaskCanceledException)
            {
                return new GoogleAuthCompletionResult(false, "Google sign-in request timed out. Please try again.", false);
            }
            catch (Exception ex)
            {
                return new GoogleAuthCompletionResult(false, "Google sign-in failed: " + ex.Message, false);
            }
            finally
            {
                // Runs after every path inside the try, including a state mismatch, so a retry
                // needs a fresh GetGoogleOAuthUrlAsync call.
                _pendingOAuthState = null;
                _pendingOAuthSessionId = null;
            }
        }

        /// <summary>
        /// Deletes the stored files, then clears memory, resets credits and notifies usage
        /// tracking. With no user left, the final call sets a guest identity only if preferences
        /// were never initialized.
        /// </summary>
        public static void SignOut()
        {
            ClearCredentials();
            ClearInMemoryCredentials();
            CreditsService.Clear();
            UsageTracker.NotifyAccountContextChanged();
            EnsureSessionPreferencesInitialized();
        }

        /// <summary>
        /// Network-aware check that may refresh. After the dialog it returns false even if the user
        /// signed in there, so the caller has to retry its action.
        /// </summary>
        public static bool RequireAuthentication(string featureName = "this feature")
        {
            if (IsAuthenticated())
            {
                return true;
            }

            ShowAuthenticationRequired(featureName);
            return false;
        }

        /// <summary>
        /// Where the dialog's UI assemblies cannot load, nothing is shown, and the caller's check
        /// refuses as if the dialog had been closed.
        /// </summary>
        private static void ShowAuthenticationRequired(string featureName)
        {
            try
            {
                ShowAuthenticationRequiredDialog(featureName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the modal sign-in dialog and afterwards rebinds the palette chat to whoever is now
        /// signed in. If the dialog cannot be created or shown, a message box with the error is
        /// shown instead. Like any WPF window, this needs the UI thread.
        /// </summary>
        private static void ShowAuthenticationRequiredDialog(string featureName)
        {
            try
            {
                var dialog = new AuthenticationDialog(featureName);
                dialog.ShowDialog();
                // A sign-in may have changed the user, so the palette shows that user's chats.
                PaletteHost.RebindChatForCurrentUser();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Authentication required for {featureName}.\n\n" +
                    $"Error: {ex.Message}",
                    "Sign In Required",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Writes the token, then either the refresh token or the deletion of a stale refresh-token
        /// file, then the user JSON, and then points preferences and usage tracking at the user. An
        /// exception stops at that step, leaves any files already written and is swallowed.
        /// </summary>
        private static void StoreCredentials(string token, UserData user, string refreshToken = null)
        {
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var lanretiaPath = Path.Combine(appDataPath, "Lanretia");
                Directory.CreateDirectory(lanretiaPath);

                var tokenFilePath = Path.Combine(lanretiaPath, TOKEN_FILE);
                var encryptedToken = EncryptString(token);
                File.WriteAllBytes(tokenFilePath, encryptedToken);

                var refreshTokenFilePath = Path.Combine(lanretiaPath, REFRESH_TOKEN_FILE);
                // A stale refresh-token file is removed so a later start never pairs the new
                // access token with an older refresh token.
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    var encryptedRefreshToken = EncryptString(refreshToken);
                    File.WriteAllBytes(refreshTokenFilePath, encryptedRefreshToken);
                }
                else if (File.Exists(refreshTokenFilePath))
                {
                    File.Delete(refreshTokenFilePath);
                }

                var userFilePath = Path.Combine(lanretiaPath, USER_FILE);
                var userJson = JsonConvert.SerializeObject(user, Formatting.Indented);
                File.WriteAllText(userFilePath, userJson);

                EnsurePreferencesInitializedForCurrentUser();
                UsageTracker.NotifyAccountContextChanged();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Reads the stored session into memory; both the token file and the user file must exist,
        /// while the refresh-token file is optional. Any exception wipes both the files and the
        /// in-memory state, so a damaged store signs the user out.
        /// </summary>
        private static void LoadStoredCredentials()
        {
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var lanretiaPath = Path.Combine(appDataPath, "Lanretia");
                var tokenFilePath = Path.Combine(lanretiaPath, TOKEN_FILE);
                var refreshTokenFilePath = Path.Combine(lanretiaPath, REFRESH_TOKEN_FILE);
                var userFilePath = Path.Combine(lanretiaPath, USER_FILE);

                // With either required file missing, nothing is loaded and the cached fields keep
                // their current values.
                if (!File.Exists(tokenFilePath) || !File.Exists(userFilePath))
                {
                    return;
                }

                var encryptedToken = File.ReadAllBytes(tokenFilePath);
                _cachedToken = DecryptString(encryptedToken);

                if (File.Exists(refreshTokenFilePath))
                {
                    var encryptedRefreshToken = File.ReadAllBytes(refreshTokenFilePath);
                    _cachedRefreshToken = DecryptString(encryptedRefreshToken);
                }
                else
                {
                    _cachedRefreshToken = null;
                }

                var userJson = File.ReadAllText(userFilePath);
                // A file containing only null leaves the user null, which later checks treat as
                // signed out.
                _cachedUser = JsonConvert.DeserializeObject<UserData>(userJson);
                EnsureUserIdFromToken();
            }
            catch (Exception ex)
            {
                ClearCredentials();
                ClearInMemoryCredentials();
                UsageTracker.NotifyAccountContextChanged();
            }
        }

        /// <summary>
        /// Public counterpart of EnsurePreferencesInitializedForCurrentUser. It also runs
        /// Initialize and, when a user identity is set, notifies usage tracking of the account
        /// change.
        /// </summary>
        public static void EnsureSessionPreferencesInitialized()
        {
            Initialize();

            try
            {
                if (_cachedUser != null)
                {
                    // The email is preferred as the preferences identity, the id is the fallback,
                    // and a guest_ device id is used when the user has neither.
                    string identity = !string.IsNullOrWhiteSpace(_cachedUser.Email)
                        ? _cachedUser.Email
                        : _cachedUser.Id;

                    if (!string.IsNullOrWhiteSpace(identity))
                    {
                        PreferencesService.Initialize(identity);
                        UsageTracker.NotifyAccountContextChanged();
                        return;
                    }
                }

                // The guest identity is applied only when preferences are not initialized yet, so
                // an existing identity is not replaced by a guest one.
                if (!PreferencesService.IsInitialized)
                {
                    string deviceId = GuestDeviceService.GetOrCreateDeviceId();
                    PreferencesService.Initialize($"guest_{deviceId}");
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Same identity choice as the public variant, but without Initialize, which already runs
        /// it, and without the usage notification.
        /// </summary>
        private static void EnsurePreferencesInitializedForCurrentUser()
        {
            try
            {
                if (_cachedUser != null)
                {
                    string identity = !string.IsNullOrWhiteSpace(_cachedUser.Email)
                        ? _cachedUser.Email
                        : _cachedUser.Id;

                    if (!string.IsNullOrWhiteSpace(identity))
                    {
                        PreferencesService.Initialize(identity);
                        return;
                    }
                }

                if (!PreferencesService.IsInitialized)
                {
                    string deviceId = GuestDeviceService.GetOrCreateDeviceId();
                    PreferencesService.Initialize($"guest_{deviceId}");
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Deletes the three credential files one at a time; an exception stops the rest and is
        /// swallowed.
        /// </summary>
        private static void ClearCredentials()
        {
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var lanretiaPath = Path.Combine(appDataPath, "Lanretia");
                var tokenFilePath = Path.Combine(lanretiaPath, TOKEN_FILE);
                var refreshTokenFilePath = Path.Combine(lanretiaPath, REFRESH_TOKEN_FILE);
                var userFilePath = Path.Combine(lanretiaPath, USER_FILE);

                if (File.Exists(tokenFilePath))
                    File.Delete(tokenFilePath);

                if (File.Exists(refreshTokenFilePath))
                    File.Delete(refreshTokenFilePath);

                if (File.Exists(userFilePath))
                    File.Delete(userFilePath);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Resets the backfill flag too, so the next user's blank id can be filled from that user's
        /// token; the pending Google values are left as they are.
        /// </summary>
        private static void ClearInMemoryCredentials()
        {
            _cachedToken = null;
            _cachedRefreshToken = null;
            _cachedUser = null;
            _userIdBackfilledFromToken = false;
        }

        /// <summary>
        /// Builds the same token-file path used by the load, store and clear methods.
        /// </summary>
        private static string GetTokenFilePath()
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var lanretiaPath = Path.Combine(appDataPath, "Lanretia");
            return Path.Combine(lanretiaPath, TOKEN_FILE);
        }

        /// <summary>
        /// Protects the UTF-8 bytes with Windows DPAPI for the current user, treating null as an
        /// empty string. If ProtectedData throws, each byte is XORed in place with the four bytes
        /// of the machine name's hash code, byte i using key byte i % 4.
        /// </summary>
        private static byte[] EncryptString(string plainText)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            
            try
            {
                return System.Security.Cryptography.ProtectedData.Protect(
                    plainBytes, 
                    null, 
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            catch
            {
                var key = BitConverter.GetBytes(Environment.MachineName.GetHashCode());
                for (int i = 0; i < plainBytes.Length; i++)
                {
                    plainBytes[i] = (byte)(plainBytes[i] ^ key[i % key.Length]);
                }
                return plainBytes;
            }
        }

        /// <summary>
        /// Empty or null input gives an empty string. DPAPI is tried first; if Unprotect throws,
        /// the bytes are XORed with the same machine-name key. XOR is its own inverse, so this
        /// returns the text only when the hash value matches the one used to write it.
        /// </summary>
        private static string DecryptString(byte[] encryptedBytes)
        {
            if (encryptedBytes == null || encryptedBytes.Length == 0)
                return string.Empty;

            try
            {
                var decryptedBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedBytes, 
                    null, 
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch
            {
                var key = BitConverter.GetBytes(Environment.MachineName.GetHashCode());
                var decryptedBytes = new byte[encryptedBytes.Length];
                Array.Copy(encryptedBytes, decryptedBytes, encryptedBytes.Length);
                
                for (int i = 0; i < decryptedBytes.Length; i++)
                {
                    decryptedBytes[i] = (byte)(decryptedBytes[i] ^ key[i % key.Length]);
                }
                
                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }
    }
}
