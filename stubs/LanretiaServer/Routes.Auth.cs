// Stand-in for the product's web service: the /auth endpoints AuthenticationService calls. A plain
// sign-in: any e-mail with a non-empty password signs in; browser and Google sessions complete by
// themselves on the second poll (or at once when their page is opened).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class AuthRoutes : IRouteArea
    {
        private sealed class Session
        {
            public string Id;
            public string State;
            public bool Signup;
            public string Email;
            public int Polls;
            public JObject Data;
        }

        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly HashSet<string> _resetRequested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();

        public void Register(Server server)
        {
            server.Map("POST", "/auth/login", Login);
            foreach (var path in new[] { "/auth/refresh", "/auth/refresh-token", "/auth/token/refresh", "/auth/refresh-session" })
            {
                server.Map("POST", path, Refresh);
            }
            server.Map("GET", "/auth/profile", Profile);
            server.Map("GET", "/auth/desktop-signin/start", (req, res) => StartSession(req, res, google: false));
            server.Map("GET", "/auth/desktop-signin/page", (req, res) => OpenSessionPage(req, res, google: false));
            server.Map("GET", "/auth/oauth/google", (req, res) => StartSession(req, res, google: true));
            server.Map("GET", "/auth/oauth/google/authorize", (req, res) => OpenSessionPage(req, res, google: true));
            server.Map("GET", "/auth/oauth/google/callback", (req, res) => res.Html(200, Page("Signed in with Google. You can return to AutoCAD.")));
            server.Map("GET", "/auth/oauth/session/{id}", PollSession);
            server.Map("POST", "/auth/forgot-password", ForgotPassword);
            server.Map("POST", "/auth/reset-password", ResetPassword);
            // A test shortens the life of new access tokens: {seconds}; 0 restores one hour.
            server.Map("POST", "/__test/token-ttl", (req, res) =>
            {
                Tokens.AccessTtlSeconds = (int?)req.Json()["seconds"] ?? 0;
                res.Json(200, new JObject { ["access_ttl_seconds"] = Tokens.AccessTtlSeconds });
            });
        }

        private static JObject Grant(string email)
        {
            return new JObject
            {
                ["access_token"] = Tokens.Issue(email, "access", Tokens.AccessTtlSeconds),
                ["refresh_token"] = Tokens.Issue(email, "refresh", Tokens.RefreshTtlSeconds),
                ["token_type"] = "bearer",
                ["expires_in"] = Tokens.AccessTtlSeconds,
                ["user"] = Tokens.User(email),
            };
        }

        private static void Login(Request req, Response res)
        {
            var body = req.Json();
            var email = ((string)body["email"] ?? "").Trim();
            var password = (string)body["password"] ?? "";
            if (email.Length == 0 || !email.Contains("@"))
            {
                res.Error(400, "INVALID_EMAIL", "Please enter a valid email address.");
                return;
            }
            if (password.Length == 0)
            {
                res.Error(400, "PASSWORD_REQUIRED", "Please enter your password.");
                return;
            }
            res.Json(200, Grant(email));
        }

        /// <summary>The refresh token may come in the query, a form or JSON body, or a header.</summary>
        private static void Refresh(Request req, Response res)
        {
            var token = req.Query["refresh_token"];
            if (string.IsNullOrEmpty(token))
            {
                var form = req.Form(out _);
                token = form["refresh_token"];
            }
            if (string.IsNullOrEmpty(token))
            {
                var json = req.Json();
                token = (string)json["refresh_token"] ?? (string)json["refreshToken"] ?? (string)json["token"];
            }
            if (string.IsNullOrEmpty(token))
            {
                token = req.Headers["X-Refresh-Token"] ?? req.Bearer;
            }

            var payload = Tokens.Validate(token, "refresh");
            if (payload == null)
            {
                res.Error(401, "AUTH_INVALID_REFRESH_TOKEN", "Invalid or expired refresh token.");
                return;
            }
            res.Json(200, Grant((string)payload["email"]));
        }

        private static void Profile(Request req, Response res)
        {
            if (Tokens.RequireUser(req, res) == null) return;
            res.Json(200, Tokens.User((string)Tokens.Validate(req.Bearer, "access")["email"]));
        }

        private void StartSession(Request req, Response res, bool google)
        {
            var session = new Session
            {
                Id = Guid.NewGuid().ToString("N"),
                State = Guid.NewGuid().ToString("N"),
                Signup = string.Equals(req.Query["intent"], "signup", StringComparison.OrdinalIgnoreCase),
                Email = google ? "google.user@lanretia.test" : "browser.user@lanretia.test",
            };
            lock (_gate)
            {
                _sessions[session.Id] = session;
            }

            if (google)
            {
                res.Json(200, new JObject
                {
                    ["auth_url"] = $"{req.BaseUrl}/auth/oauth/google/authorize?state={session.State}&session_id={session.Id}",
                    ["session_id"] = session.Id,
                });
            }
            else
            {
                res.Json(200, new JObject
                {
                    ["session_id"] = session.Id,
                    ["redirect_url"] = $"{req.BaseUrl}/auth/desktop-signin/page?session_id={session.Id}",
                });
            }
        }

        /// <summary>The page the browser opens: completes the session, with ?email= if given.</summary>
        private void OpenSessionPage(Request req, Response res, bool google)
        {
            Session session;
            lock (_gate)
            {
                _sessions.TryGetValue(req.Query["session_id"] ?? "", out session);
                if (session != null)
                {
                    if (!string.IsNullOrWhiteSpace(req.Query["email"])) session.Email = req.Query["email"].Trim();
                    // The page's own "create account" choice (?intent=signup), as on the provider's page.
                    if (string.Equals(req.Query["intent"], "signup", StringComparison.OrdinalIgnoreCase)) session.Signup = true;
                    Complete(session);
                }
            }

            if (session == null)
            {
                res.Html(404, Page("This sign-in link has expired. Start again from AutoCAD."));
            }
            else if (google)
            {
                res.Redirect($"{req.BaseUrl}/auth/oauth/google/callback?code={Guid.NewGuid():N}&state={session.State}");
            }
            else
            {
                res.Html(200, Page("You're signed in. You can return to AutoCAD."));
            }
        }

        private void PollSession(Request req, Response res)
        {
            JObject answer;
            lock (_gate)
            {
                if (!_sessions.TryGetValue(req.RouteValues["id"], out var session))
                {
                    res.Error(404, "SESSION_NOT_FOUND", "Sign-in session not found. Please try again.");
                    return;
                }

                // The first poll of an unopened session is still pending, as while the user is in
                // the browser.
                if (session.Data == null && session.Polls++ > 0)
                {
                    Complete(session);
                }
                answer = session.Data == null
                    ? new JObject { ["status"] = "pending" }
                    : new JObject { ["status"] = "success", ["data"] = session.Data };
            }
            res.Json(200, answer);
        }

        private static void Complete(Session session)
        {
            if (session.Data != null) return;
            session.Data = Grant(session.Email);
            // A new account made through the sign-up page still has to give its name.
            session.Data["needs_profile_completion"] = session.Signup;
        }

        private void ForgotPassword(Request req, Response res)
        {
            var email = ((string)req.Json()["email"] ?? "").Trim();
            if (!email.Contains("@"))
            {
                res.Error(400, "INVALID_EMAIL", "Please enter a valid email address.");
                return;
            }
            lock (_gate)
            {
                _resetRequested.Add(email);
            }
            res.Json(200, new JObject { ["message"] = "If an account exists for this email, a reset code has been sent." });
        }

        private void ResetPassword(Request req, Response res)
        {
            var body = req.Json();
            var email = ((string)body["email"] ?? "").Trim();
            var code = ((string)body["otp_code"] ?? "").Trim();
            var password = (string)body["new_password"] ?? "";
            bool requested;
            lock (_gate)
            {
                requested = _resetRequested.Contains(email);
            }

            if (!requested || code.Length == 0)
            {
                res.Error(400, "INVALID_CODE", "Invalid or expired reset code.");
            }
            else if (password.Length == 0)
            {
                res.Error(400, "INVALID_PASSWORD", "Please enter a new password.");
            }
            else if (password != (string)body["confirm_password"])
            {
                res.Error(400, "PASSWORD_MISMATCH", "Passwords do not match.");
            }
            else
            {
                lock (_gate)
                {
                    _resetRequested.Remove(email);
                }
                res.Json(200, new JObject { ["message"] = "Your password has been reset. You can sign in now." });
            }
        }

        private static string Page(string text)
        {
            return "<!doctype html><html><head><title>Lanretia</title></head><body><p>" +
                   System.Net.WebUtility.HtmlEncode(text) + "</p></body></html>";
        }
    }
}
