// Stand-in for the product's web service: JWT-shaped tokens (base64url header.payload.signature,
// HMAC-SHA256 over a fixed stand-in key) carrying sub, email, typ and exp. Nothing is stored, so
// tokens stay valid across a restart of the stand-in until they expire.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public static class Tokens
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("lanretia-stand-in-signing-key");
        private static int _accessTtlSeconds = DefaultAccessTtlSeconds;

        public const int DefaultAccessTtlSeconds = 3600;
        public const int RefreshTtlSeconds = 30 * 24 * 3600;

        /// <summary>Lifetime of new access tokens; a test may shorten it (POST /__test/token-ttl).</summary>
        public static int AccessTtlSeconds
        {
            get => _accessTtlSeconds;
            set => _accessTtlSeconds = value > 0 ? value : DefaultAccessTtlSeconds;
        }

        /// <summary>The same e-mail always gives the same user id, a GUID.</summary>
        public static string UserIdFor(string email)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant()))).ToString();
            }
        }

        public static string Issue(string email, string typ, int ttlSeconds)
        {
            var payload = new JObject
            {
                ["sub"] = UserIdFor(email),
                ["email"] = email,
                ["typ"] = typ,
                ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttlSeconds,
                // Two tokens issued in the same second still differ.
                ["jti"] = Guid.NewGuid().ToString("N"),
            };
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var body = B64(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            return head + "." + body + "." + Sign(head + "." + body);
        }

        /// <summary>The payload of a well-signed, unexpired token of the given kind, else null.</summary>
        public static JObject Validate(string token, string typ)
        {
            try
            {
                var parts = (token ?? "").Split('.');
                if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2]) return null;
                var payload = JObject.Parse(Encoding.UTF8.GetString(UnB64(parts[1])));
                if ((string)payload["typ"] != typ) return null;
                if ((long?)payload["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
                return payload;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The user id of the request's access token. Without a valid one this answers 401 and
        /// returns null, so a handler just returns.
        /// </summary>
        public static string RequireUser(Request req, Response res)
        {
            var bearer = req.Bearer;
            if (string.IsNullOrWhiteSpace(bearer))
            {
                res.Error(401, "AUTH_REQUIRED", "Authentication required");
                return null;
            }

            var payload = Validate(bearer, "access");
            if (payload == null)
            {
                res.Error(401, "AUTH_INVALID_TOKEN", "Invalid token (expired or not issued here)");
                return null;
            }
            return (string)payload["sub"];
        }

        /// <summary>The user object AuthenticationService.UserData reads.</summary>
        public static JObject User(string email)
        {
            var local = (email ?? "").Split('@')[0].Split('.', '_', '+')[0];
            return new JObject
            {
                ["id"] = UserIdFor(email),
                ["email"] = email,
                ["first_name"] = local.Length > 0 ? char.ToUpperInvariant(local[0]) + local.Substring(1) : "",
                ["last_name"] = "",
                ["plan"] = "free",
                ["is_active"] = true,
            };
        }

        private static string Sign(string data)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return B64(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        private static string B64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] UnB64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
