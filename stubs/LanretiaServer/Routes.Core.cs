// Stand-in for the product's web service: health, version, the chat stream (a plain stand-in for
// the model: the reply is computed from the message), time-saved estimates, billing (unpaid unless
// a test sets it), usage, installation events, support mail, learning and telemetry stores.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class CoreRoutes : IRouteArea
    {
        private const string ApiVersion = "1.0.0";
        private const string LearningModelVersion = "1.1.0";
        /// <summary>Credits a task feature needs left, as the plug-in's FeatureAccessService.TaskCreditCost.</summary>
        private const int TaskCreditCost = 600;
        private static readonly string StartedUtc = DateTime.UtcNow.ToString("o");

        private readonly object _gate = new object();
        private static readonly Dictionary<string, JObject> _credits = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _usage = new Dictionary<string, JObject>();
        private readonly JArray _installations = new JArray();
        private readonly JArray _learningBatches = new JArray();
        private readonly JArray _telemetry = new JArray();
        private int _mailCount;

        public void Register(Server server)
        {
            Action<Request, Response> health = (req, res) => res.Json(200, new JObject { ["status"] = "ok" });
            server.Map("GET", "/health", health);
            server.Map("GET", "/healthz", health);
            server.Map("GET", "/api/v1/version", (req, res) => res.Json(200, new JObject
            {
                ["version"] = ApiVersion,
                ["build_time"] = StartedUtc,
                ["git_commit"] = "stand-in",
                ["image_tag"] = "lanretia-server-stand-in",
            }));
            server.Map("POST", "/api/v1/chat/stream", ChatStream);
            server.Map("POST", "/api/v1/time-saved/estimate", EstimateTimeSaved);

            server.Map("GET", "/credits/summary", (req, res) =>
            {
                var user = Tokens.RequireUser(req, res);
                if (user != null) res.Json(200, CreditsFor(user));
            });
            server.Map("POST", "/__test/credits", SetCredits);

            server.Map("GET", "/api/v1/plugin-usage", (req, res) =>
            {
                var user = Tokens.RequireUser(req, res);
                if (user == null) return;
                lock (_gate)
                {
                    res.Json(200, _usage.TryGetValue(user, out var u) ? u : Usage(0, 0, 0));
                }
            });
            server.Map("PUT", "/api/v1/plugin-usage", PutUsage);

            server.Map("POST", "/events/installation", (req, res) =>
            {
                var entry = new JObject
                {
                    ["received_utc"] = DateTime.UtcNow.ToString("o"),
                    ["machine_anchor"] = req.Headers["X-Machine-Anchor"],
                    ["device_id"] = req.Headers["X-Device-Id"],
                    ["user_id"] = req.Headers["X-User-Id"],
                    ["body"] = req.Json(),
                };
                lock (_gate) _installations.Add(entry);
                res.Json(200, new JObject { ["ok"] = true });
            });

            server.Map("POST", "/support/email", SupportEmail);
            server.Map("POST", "/send-support-email", SupportEmail);

            server.Map("POST", "/learning/events", (req, res) =>
            {
                var body = req.Json();
                lock (_gate) _learningBatches.Add(body);
                res.Json(200, new JObject { ["accepted"] = (body["events"] as JArray)?.Count ?? 0 });
            });
            server.Map("GET", "/learning/events", (req, res) => Dump(res, "batches", _learningBatches));
            server.Map("GET", "/learning/model-version", (req, res) => res.Json(200, new JObject
            {
                ["version"] = LearningModelVersion,
                ["sizeBytes"] = 0,
                ["downloadUrl"] = "",
                ["checksum"] = "",
                ["releaseNotes"] = "Stand-in model version.",
                ["isStable"] = true,
            }));

            server.Map("POST", "/telemetry/ingest", (req, res) =>
            {
                var events = req.Json()["events"] as JArray;
                if (events == null)
                {
                    res.Error(400, "BAD_REQUEST", "Body must be {\"events\": [...]}");
                    return;
                }
                lock (_gate)
                {
                    foreach (var e in events) _telemetry.Add(e);
                }
                res.Json(200, new JObject { ["accepted"] = events.Count });
            });
            server.Map("GET", "/telemetry/ingest", (req, res) => Dump(res, "events", _telemetry));
        }

        private void Dump(Response res, string name, JArray store)
        {
            lock (_gate)
            {
                res.Json(200, new JObject { [name] = store.DeepClone() });
            }
        }

        // ── Chat ────────────────────────────────────────────────────────────
        // Body {message, model, transcript_key}. Answer: one JSON object per line,
        // {"type":"delta","text":...} for each piece, then {"type":"done","usage":{...}}.

        private void ChatStream(Request req, Response res)
        {
            var user = Tokens.RequireUser(req, res);
            if (user == null) return;

            var body = req.Json();
            var message = (string)body["message"] ?? "";
            if (string.IsNullOrWhiteSpace(message))
            {
                res.Error(400, "EMPTY_MESSAGE", "Message is required.");
                return;
            }

            var credits = CreditsFor(user);
            res.Header("X-Credits-Remaining", ((int)credits["remaining_credits"]).ToString(CultureInfo.InvariantCulture));
            res.Header("X-Credits-Charged", "0");
            res.Header("X-Credits-Granted", ((int)credits["granted_credits"]).ToString(CultureInfo.InvariantCulture));
            res.Header("X-Credits-Alert", (string)credits["alert"] ?? "");
            res.BeginStream(200, "application/x-ndjson");

            var words = Compose(message, (string)body["model"] ?? "auto").Split(' ');
            for (int i = 0; i < words.Length; i += 4)
            {
                var piece = string.Join(" ", words.Skip(i).Take(4)) + (i + 4 < words.Length ? " " : "");
                res.WriteLine(new JObject { ["type"] = "delta", ["text"] = piece }.ToString(Formatting.None));
                Thread.Sleep(15);
            }

            res.WriteLine(new JObject
            {
                ["type"] = "done",
                ["usage"] = new JObject
                {
                    ["spent"] = 0,
                    ["limit"] = 0,
                    ["remaining"] = 0,
                    ["alert"] = "",
                    ["credits_remaining"] = credits["remaining_credits"],
                    ["credits_charged"] = 0,
                    ["credits_granted"] = credits["granted_credits"],
                    ["credit_alert"] = credits["alert"],
                },
            }.ToString(Formatting.None));
        }

        /// <summary>The stand-in's answer: it quotes the message and describes it.</summary>
        private static string Compose(string message, string model)
        {
            var text = Regex.Replace(message.Trim(), @"\s+", " ");
            var words = Regex.Matches(text, @"[\p{L}\p{N}']+").Cast<Match>().Select(m => m.Value).ToList();
            var sb = new StringBuilder();
            sb.Append($"You asked: \"{text}\". That is {words.Count} word{(words.Count == 1 ? "" : "s")} and {text.Length} characters");
            sb.Append(text.EndsWith("?") ? ", phrased as a question. " : ". ");
            var key = words.Where(w => w.Length > 3)
                .GroupBy(w => w.ToLowerInvariant())
                .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key.Length).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(3).Select(g => g.Key).ToList();
            if (key.Count > 0)
            {
                sb.Append($"Its key words are {string.Join(", ", key)}. ");
            }
            sb.Append($"(Answered by the service stand-in for model \"{model}\".)");
            return sb.ToString();
        }

        // ── Time saved ──────────────────────────────────────────────────────
        // Body {task_key, elapsed_seconds, meta}. Manual time: a base per task plus, for an answer,
        // the time to write it by hand (5 characters a second); the saving never goes below zero.

        private static void EstimateTimeSaved(Request req, Response res)
        {
            var body = req.Json();
            var taskKey = (string)body["task_key"] ?? "";
            var elapsed = Math.Max(0, (double?)body["elapsed_seconds"] ?? 0);
            var answerLength = (double?)body["meta"]?["answer_length"] ?? 0;
            var manual = (taskKey.StartsWith("qa", StringComparison.OrdinalIgnoreCase) ? 120 : 300) + answerLength / 5.0;
            res.Json(200, new JObject
            {
                ["task_key"] = taskKey,
                ["manual_seconds"] = Math.Round(manual, 1),
                ["seconds_saved"] = Math.Round(Math.Max(0, manual - elapsed), 1),
            });
        }

        // ── Billing ─────────────────────────────────────────────────────────

        /// <summary>Unpaid: free plan, no credits, unless a test set this user's answer.</summary>
        private static JObject CreditsFor(string userId)
        {
            var summary = new JObject
            {
                ["remaining_credits"] = 0,
                ["charged_credits"] = 0,
                ["granted_credits"] = 0,
                ["alert"] = "",
                ["plan_tier"] = "free",
                ["premium_models_enabled"] = false,
                ["agent_chat_cogs_spent_usd"] = 0.0,
                ["agent_chat_cogs_limit_usd"] = 0.0,
                ["agent_chat_cogs_remaining_usd"] = 0.0,
                ["agent_chat_cogs_blocked"] = true,
                ["agent_chat_credits_standard"] = 1000,
                ["agent_chat_credits_thinking"] = 4000,
            };
            lock (_credits)
            {
                if (_credits.TryGetValue(userId, out var set))
                {
                    summary.Merge(set);
                }
            }
            return summary;
        }

        /// <summary>
        /// The caller of a task feature: signed in, with TaskCreditCost credits left. Otherwise this
        /// answers 401 or 402 INSUFFICIENT_CREDITS and returns null, so a handler just returns.
        /// </summary>
        public static string RequireCredits(Request req, Response res)
        {
            var user = Tokens.RequireUser(req, res);
            if (user == null) return null;
            var remaining = (int)CreditsFor(user)["remaining_credits"];
            if (remaining >= TaskCreditCost) return user;
            res.Error(402, "INSUFFICIENT_CREDITS", $"Not enough credits: this task needs {TaskCreditCost}, {remaining} left");
            return null;
        }

        /// <summary>
        /// Test-only: {user_id or email, ...summary fields} replaces that user's answer; fields
        /// left out keep the unpaid values. No other call changes billing.
        /// </summary>
        private void SetCredits(Request req, Response res)
        {
            var body = req.Json();
            var email = (string)body["email"];
            var userId = (string)body["user_id"] ?? (string.IsNullOrWhiteSpace(email) ? null : Tokens.UserIdFor(email));
            if (string.IsNullOrWhiteSpace(userId))
            {
                res.Error(400, "BAD_REQUEST", "user_id or email is required");
                return;
            }
            body.Remove("user_id");
            body.Remove("email");
            lock (_credits)
            {
                _credits[userId] = body;
            }
            res.Json(200, CreditsFor(userId));
        }

        // ── Usage ───────────────────────────────────────────────────────────

        private static JObject Usage(double seconds, long queries, long tasks)
        {
            return new JObject
            {
                ["total_seconds_saved"] = seconds,
                ["queries_answered"] = queries,
                ["tasks_executed"] = tasks,
            };
        }

        private void PutUsage(Request req, Response res)
        {
            var user = Tokens.RequireUser(req, res);
            if (user == null) return;
            var body = req.Json();
            var totals = Usage(
                Math.Max(0, (double?)body["total_seconds_saved"] ?? 0),
                Math.Max(0, (long?)body["queries_answered"] ?? 0),
                Math.Max(0, (long?)body["tasks_executed"] ?? 0));
            lock (_gate)
            {
                _usage[user] = totals;
            }
            res.Json(200, totals);
        }

        // ── Support mail ────────────────────────────────────────────────────
        // Each message becomes a folder in the outbox: mail.json with the form fields and the
        // attachment names, and the attachments themselves.

        private void SupportEmail(Request req, Response res)
        {
            var fields = req.Form(out var files);
            if (string.IsNullOrWhiteSpace(fields["message"]) || string.IsNullOrWhiteSpace(fields["user_email"]))
            {
                res.Error(400, "BAD_REQUEST", "message and user_email are required");
                return;
            }

            var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _mailCount)}";
            var dir = Path.Combine(req.Server.OutboxDir, id);
            Directory.CreateDirectory(dir);

            var mail = new JObject();
            foreach (var key in fields.AllKeys)
            {
                mail[key] = fields[key];
            }
            var attachments = new JArray();
            foreach (var file in files)
            {
                var name = Path.GetFileName(file.FileName ?? "");
                foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                if (string.IsNullOrWhiteSpace(name)) name = file.Name ?? "attachment";
                File.WriteAllBytes(Path.Combine(dir, name), file.Content);
                attachments.Add(new JObject
                {
                    ["field"] = file.Name,
                    ["file_name"] = name,
                    ["content_type"] = file.ContentType,
                    ["size"] = file.Content.Length,
                });
            }
            mail["attachments"] = attachments;
            File.WriteAllText(Path.Combine(dir, "mail.json"), mail.ToString(Formatting.Indented));

            res.Json(200, new JObject { ["status"] = "sent", ["id"] = id });
        }
    }
}
