using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanretiaServer;
using RaldaRix.Services;

namespace RaldaRix.Tests
{
    /// <summary>
    /// Starts the service stand-in in this process once, on a free port of 127.0.0.1, and points every
    /// setting of the plug-in at it. The user folders are moved to a temp folder first, so tests keep
    /// their profiles, sessions and logs out of the real ones.
    /// </summary>
    public static class TestService
    {
        private static readonly object Gate = new object();
        private static Server _server;

        public static string BaseUrl { get; private set; }
        public static string Root { get; private set; }
        public static string Outbox => Path.Combine(Root, "outbox");

        public static Server Start()
        {
            lock (Gate)
            {
                if (_server != null) return _server;
                Root = Path.Combine(Path.GetTempPath(), "lanretia-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("APPDATA", "config"), ("LOCALAPPDATA", "data") })
                {
                    Directory.CreateDirectory(Path.Combine(Root, dir));
                    Environment.SetEnvironmentVariable(name, Path.Combine(Root, dir));
                }
                var port = FreePort();
                Directory.CreateDirectory(Outbox);
                _server = new Server(port, "1.2.0", Outbox);
                _server.RegisterAreas();
                new Thread(_server.Run) { IsBackground = true }.Start();
                BaseUrl = "http://127.0.0.1:" + port;
                foreach (var name in new[] { "LANRETIA_API_BASE", "LANRETIA_AUTH_BASE", "LANRETIA_UPDATE_BASE", "LANRETIA_TELEMETRY_URL" })
                    Environment.SetEnvironmentVariable(name, BaseUrl);
                Environment.SetEnvironmentVariable("LANRETIA_SUPPORT_EMAIL_URL", BaseUrl + "/support/email");
                for (int i = 0; i < 100; i++)
                {
                    try { using (var c = new HttpClient()) { c.GetStringAsync(BaseUrl + "/health").Wait(); break; } }
                    catch { Thread.Sleep(50); }
                }
                return _server;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Lifts the stand-in's credits limit for <paramref name="email"/> with its own test call, signs
        /// in as that user and loads the user's credits summary, as the palette does at start.
        /// </summary>
        public static bool SignInWithCredits(string email)
        {
            Start();
            Post("/__test/credits", "{\"email\":\"" + email + "\",\"remaining_credits\":100000}");
            // On the pool: a host's main-thread context runs continuations only while it pumps.
            return Task.Run(async () =>
            {
                var signedIn = (await AuthenticationService.AuthenticateAsync(email, "secret").ConfigureAwait(false)).Success;
                await CreditsService.RefreshAsync().ConfigureAwait(false);
                return signedIn;
            }).Result;
        }

        /// <summary>Calls one of the stand-in's own test endpoints (/__test/...).</summary>
        public static void Post(string path, string json)
        {
            using (var c = new HttpClient())
                c.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }
    }
}
