using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    /// <summary>
    /// The sign-in flows of AuthenticationService against the in-process service stand-in.
    /// Under Mono the stored files go to $XDG_CONFIG_HOME/Lanretia, here a temp folder.
    /// </summary>
    public class AuthenticationTests : IDisposable
    {
        private static readonly Lazy<string> ServerBase = new Lazy<string>(StartServer);
        private static readonly string[] EnvNames = { "LANRETIA_AUTH_BASE", "LANRETIA_API_BASE", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
        private readonly string[] _savedEnv = new string[EnvNames.Length];
        private readonly string _home = Path.Combine(Path.GetTempPath(), "lanretia-auth-" + Guid.NewGuid().ToString("N"));

        public AuthenticationTests()
        {
            for (int i = 0; i < EnvNames.Length; i++) _savedEnv[i] = Environment.GetEnvironmentVariable(EnvNames[i]);
            Environment.SetEnvironmentVariable("LANRETIA_AUTH_BASE", ServerBase.Value);
            Environment.SetEnvironmentVariable("LANRETIA_API_BASE", ServerBase.Value);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, "data"));
            AuthenticationService.SignOut();
            Restart();
        }

        public void Dispose()
        {
            AuthenticationService.SignOut();
            for (int i = 0; i < EnvNames.Length; i++) Environment.SetEnvironmentVariable(EnvNames[i], _savedEnv[i]);
            try { Directory.Delete(_home, true); } catch { }
        }

        private string StoreDir => Path.Combine(_home, "config", "Lanretia");

        [Fact]
        public async Task SignInStoresSessionThatSurvivesRestart()
        {
            var (ok, _) = await AuthenticationService.AuthenticateAsync("ann@example.com", "secret");
            Assert.True(ok);
            var token = AuthenticationService.GetAuthTokenForApi();
            Assert.True(AuthenticationService.IsAuthenticated());
            Assert.True(await ProfileAccepts(token));
            Assert.Equal(LanretiaServer.Tokens.UserIdFor("ann@example.com"), AuthenticationService.GetApiUserId());
            Assert.True(File.Exists(Path.Combine(StoreDir, "lanretia_refresh_token.dat")));

            Restart();
            Assert.True(AuthenticationService.IsAuthenticated());
            Assert.Equal(token, AuthenticationService.GetAuthTokenForApi());
            Assert.Equal("ann@example.com", AuthenticationService.GetCurrentUserCached().Email);
        }

        [Fact]
        public async Task SessionOnlySignInIsGoneAfterRestart()
        {
            Assert.True((await AuthenticationService.AuthenticateAsync("ann@example.com", "secret", staySignedIn: false)).Success);
            Assert.True(AuthenticationService.IsAuthenticatedCached());
            Restart();
            Assert.False(AuthenticationService.IsAuthenticatedCached());
        }

        [Fact]
        public async Task ExpiringTokenIsRefreshedThroughRefreshEndpoint()
        {
            // Tokens living 60 s count as expired at once (five-minute skew).
            await Post("/__test/token-ttl", "{\"seconds\":60}");
            try
            {
                Assert.True((await AuthenticationService.AuthenticateAsync("ann@example.com", "secret")).Success);
                var first = AuthenticationService.GetAuthTokenCached();
                var fresh = AuthenticationService.GetAuthTokenForApi();
                Assert.NotEqual(first, fresh);
                Assert.True(await ProfileAccepts(fresh));

                // The refreshed session is the stored one (background work may refresh it again).
                Restart();
                Assert.NotEqual(first, AuthenticationService.GetAuthTokenCached());
            }
            finally
            {
                await Post("/__test/token-ttl", "{\"seconds\":0}");
            }

            Assert.True(await AuthenticationService.TryRefreshSessionAsync(forceRefresh: true));
        }

        [Fact]
        public async Task EmptyPasswordGetsServiceMessage()
        {
            var (ok, message) = await AuthenticationService.AuthenticateAsync("ann@example.com", "");
            Assert.False(ok);
            Assert.Equal("Please enter your password.", message);
            Assert.False(AuthenticationService.IsAuthenticatedCached());
        }

        [Fact]
        public async Task BrowserSignInAndSignupCompleteByPolling()
        {
            var (sessionId, redirectUrl) = await AuthenticationService.StartBrowserSignInAsync();
            Assert.StartsWith(ServerBase.Value, redirectUrl);
            var result = await AuthenticationService.CompleteBrowserSignInAsync(sessionId);
            Assert.True(result.Success, result.Message);
            Assert.False(result.NeedsProfileCompletion);
            Assert.True(AuthenticationService.IsAuthenticated());

            var signup = await AuthenticationService.StartBrowserSignupAsync();
            result = await AuthenticationService.CompleteBrowserSignInAsync(signup.SessionId);
            Assert.True(result.Success && result.NeedsProfileCompletion);
        }

        [Fact]
        public async Task GoogleSignInAcceptsOnlyItsOwnState()
        {
            var (code, _) = await FollowGoogleSignIn("");
            var refused = await AuthenticationService.CompleteGoogleOAuthAsync(code, "forged", true);
            Assert.False(refused.Success);
            Assert.False(AuthenticationService.IsAuthenticatedCached());

            // A new account made on the Google page still has to give its profile.
            var (code2, state) = await FollowGoogleSignIn("&intent=signup");
            var result = await AuthenticationService.CompleteGoogleOAuthAsync(code2, state, true);
            Assert.True(result.Success && result.NeedsProfileCompletion, result.Message);
            Assert.Equal("google.user@lanretia.test", AuthenticationService.GetCurrentUserCached().Email);
        }

        [Fact]
        public async Task PasswordResetNeedsRequestedCode()
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                AuthenticationService.ResetPasswordWithOtpAsync("bob@example.com", "123456", "new-pass", "new-pass"));
            Assert.Equal("Invalid or expired reset code.", error.Message);

            await AuthenticationService.RequestPasswordResetAsync("bob@example.com");
            await AuthenticationService.ResetPasswordWithOtpAsync("bob@example.com", "123456", "new-pass", "new-pass");
        }

        [Fact]
        public async Task SignOutClearsFilesCreditsAndUsageContext()
        {
            Assert.True((await AuthenticationService.AuthenticateAsync("ann@example.com", "secret")).Success);
            Assert.NotNull(await CreditsService.RefreshAsync());
            Assert.True(WaitFor(() => UsageTracker.Instance.Current.UserId == "ann@example.com"));

            AuthenticationService.SignOut();
            Assert.Empty(Directory.GetFiles(StoreDir, "lanretia_*"));
            Assert.Null(CreditsService.GetCachedSummary());
            Assert.True(WaitFor(() => UsageTracker.Instance.Current.UserId != "ann@example.com"));
            Restart();
            Assert.False(AuthenticationService.IsAuthenticated());
        }

        [Fact]
        public void SignedOutCheckRefusesTask()
        {
            // No dialog can show here; the check must refuse rather than throw.
            Assert.False(AuthenticationService.RequireAuthenticationCached("Add Room Names"));
            Assert.False(AuthenticationService.RequireAuthentication("Sketch Vectorization"));
            Assert.False(FeatureAccessService.TryBeginTaskFeature("Add Area"));
        }

        /// <summary>Opens the Google page as the OAuthWindow would and returns the callback's code and state.</summary>
        private static async Task<(string Code, string State)> FollowGoogleSignIn(string pageQuery)
        {
            var url = await AuthenticationService.GetGoogleOAuthUrlAsync();
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (var resp = await http.GetAsync(url + pageQuery))
            {
                var callback = resp.Headers.Location;
                Assert.Equal(AuthenticationService.GoogleOAuthCallbackUri.AbsolutePath, callback.AbsolutePath);
                var query = System.Web.HttpUtility.ParseQueryString(callback.Query);
                return (query["code"], query["state"]);
            }
        }

        /// <summary>A new process: nothing in memory, credentials read again from the files at start-up.</summary>
        private static void Restart()
        {
            var type = typeof(AuthenticationService);
            type.GetField("_isInitialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            type.GetMethod("ClearInMemoryCredentials", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            AuthenticationService.Initialize();
        }

        private static async Task<bool> ProfileAccepts(string token)
        {
            using (var http = new HttpClient())
            using (var req = new HttpRequestMessage(HttpMethod.Get, ServerBase.Value + "/auth/profile"))
            {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                return (await http.SendAsync(req)).IsSuccessStatusCode;
            }
        }

        private static async Task Post(string path, string json)
        {
            using (var http = new HttpClient())
            {
                (await http.PostAsync(ServerBase.Value + path, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        private static string StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new LanretiaServer.Server(port, "1.0.0", Path.Combine(Path.GetTempPath(), "lanretia-auth-outbox"));
            server.RegisterAreas();
            new Thread(server.Run) { IsBackground = true }.Start();
            var baseUrl = "http://127.0.0.1:" + port;
            using (var http = new HttpClient())
            {
                for (int i = 0; i < 100; i++)
                {
                    try { if (http.GetAsync(baseUrl + "/health").Result.IsSuccessStatusCode) break; } catch { }
                    Thread.Sleep(50);
                }
            }
            return baseUrl;
        }
    }
}
