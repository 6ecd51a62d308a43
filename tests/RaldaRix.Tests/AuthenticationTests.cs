using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    /// <summary>
    /// The sign-in flows of AuthenticationService against the in-process service stand-in. Under
    /// Mono the stored files go to $XDG_CONFIG_HOME/Lanretia, which TestService moves to a temp folder.
    /// Each test starts signed out and leaves signed out.
    /// </summary>
    public class AuthenticationTests : IDisposable
    {
        public AuthenticationTests()
        {
            TestService.Start();
            Environment.SetEnvironmentVariable("LANRETIA_API_BASE", TestService.BaseUrl);
            AuthenticationService.SignOut();
            Restart();
        }

        public void Dispose() => AuthenticationService.SignOut();

        private static string StoreDir => Path.Combine(TestService.Root, "config", "Lanretia");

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
            // A refresh (as a command makes after a 401) keeps the session in memory only.
            Assert.True(await AuthenticationService.TryRefreshSessionAsync(forceRefresh: true));
            Restart();
            Assert.False(AuthenticationService.IsAuthenticatedCached());
        }

        [Fact]
        public async Task ExpiringTokenIsRefreshedThroughRefreshEndpoint()
        {
            // Tokens living 60 s count as expired at once (five-minute skew).
            TestService.Post("/__test/token-ttl", "{\"seconds\":60}");
            try
            {
                Assert.True((await AuthenticationService.AuthenticateAsync("ann@example.com", "secret")).Success);
                var first = AuthenticationService.GetAuthTokenCached();
                // The refreshed token lives an hour, so no background work refreshes it again.
                TestService.Post("/__test/token-ttl", "{\"seconds\":0}");
                var fresh = AuthenticationService.GetAuthTokenForApi();
                Assert.NotEqual(first, fresh);
                Assert.True(await ProfileAccepts(fresh));

                // The refreshed session is the stored one.
                Restart();
                Assert.NotEqual(first, AuthenticationService.GetAuthTokenCached());
            }
            finally
            {
                TestService.Post("/__test/token-ttl", "{\"seconds\":0}");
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
            Assert.StartsWith(TestService.BaseUrl, redirectUrl);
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
            var (signupCode, state) = await FollowGoogleSignIn("&intent=signup");
            var result = await AuthenticationService.CompleteGoogleOAuthAsync(signupCode, state, true);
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
            Assert.Null(await Record.ExceptionAsync(() => AuthenticationService.ResetPasswordWithOtpAsync("bob@example.com", "123456", "new-pass", "new-pass")));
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
            // A background caller (usage tracking) may have claimed the start first and still be
            // loading: read the stored session on this thread too.
            type.GetMethod("LoadStoredCredentials", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static async Task<bool> ProfileAccepts(string token)
        {
            using (var http = new HttpClient())
            using (var req = new HttpRequestMessage(HttpMethod.Get, TestService.BaseUrl + "/auth/profile"))
            {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                return (await http.SendAsync(req)).IsSuccessStatusCode;
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }
    }
}
