using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// Client for the product's web service: the model chat, time-saved estimates, the version and
    /// the drawing features. Every request carries the same headers as CreditsService (Bearer
    /// token, X-User-Id, X-Machine-Anchor) and every response goes through
    /// CreditsService.ApplyResponseHeaders.
    /// An error status is thrown as InvalidOperationException with the message
    /// "{call} failed [CODE]: message (STATUS)", e.g. "Center-line API failed [AUTH_EXPIRED]:
    /// Token expired (401)", so callers can match "(401)", "(402)" and the code. Only a failed
    /// connection surfaces as HttpRequestException, which callers treat as offline.
    /// Every await uses ConfigureAwait(false): commands block on these tasks on the main thread.
    /// </summary>
    public class AiClient
    {
        // The service's paths, one per call.
        private const string VersionPath = "/api/v1/version";
        private const string ChatStreamPath = "/api/v1/chat/stream";
        private const string TimeSavedPath = "/api/v1/time-saved/estimate";
        private const string RoomNamesPath = "/api/v1/room-names";
        private const string AreaLabelsPath = "/api/v1/area-labels";
        private const string RoomDimensionsPath = "/api/v1/room-dimensions";
        private const string CenterLinePlanPath = "/api/v1/center-line-plan";
        private const string DoubleLinePlanPath = "/api/v1/double-line-plan";
        private const string VectorizePath = "/api/v1/vectorize";

        /// <summary>
        /// Shared by every instance, since callers create a client per call. The timeout covers the
        /// slow solvers; a streamed reply is bounded only up to its headers.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private static readonly JsonSerializerSettings RequestJson = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        public AiClient(string baseUrl)
        {
            // A trailing '/' is trimmed so that appending a path never gives a double slash.
            BaseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        }

        public string BaseUrl { get; }

        /// <summary>
        /// The signed-in session's token, read on every use so a refreshed token is picked up.
        /// Null when signed out.
        /// </summary>
        public string BearerToken
        {
            get
            {
                try
                {
                    return AuthenticationService.GetAuthTokenForApi();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The sentence shown in the chat for a failed model call, chosen from the error text:
        /// credits, sign-in, offline, or a generic sentence with the detail.
        /// </summary>
        public static string FormatUserChatError(string message)
        {
            var text = (message ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return "Sorry, I couldn't get a reply. Please try again.";
            }

            bool Has(string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

            if (Has("(402)") || Has("INSUFFICIENT_CREDITS") || Has("Not enough credits"))
            {
                return "You're out of credits. Open the Upgrade tab to get more credits and continue.";
            }

            if (Has("(401)") || Has("invalid token") || Has("authentication required"))
            {
                return "Your session has expired. Please sign in again to continue.";
            }

            if (Has("No such host") || Has("name or service not known") || Has("connection") ||
                Has("network") || Has("timed out") || Has("timeout") || Has("task was canceled") || Has("offline"))
            {
                return "You appear to be offline. Check your internet connection and try again.";
            }

            return "Sorry, I couldn't get a reply: " + text;
        }

        /// <summary>
        /// Sends the message to the model and streams the reply: onPartial gets the text received
        /// so far after each piece (not just the new piece), and the returned reply holds the
        /// whole text. The service answers one JSON object per line, {"type":"delta","text":...}
        /// for each piece and {"type":"done","usage":{...}} at the end. A reply with no text is a
        /// failure; an exception thrown by onPartial is ignored.
        /// </summary>
        public async Task<ModelReply> SendToFoundationalModelStreamAsync(string message, string modelTag, Action<string> onPartial, CancellationToken ct = default, string transcriptKey = null)
        {
            var payload = new JObject
            {
                ["message"] = message ?? string.Empty,
                ["model"] = string.IsNullOrWhiteSpace(modelTag) ? "auto" : modelTag,
                ["transcript_key"] = transcriptKey,
            };

            using (var req = NewRequest(HttpMethod.Post, ChatStreamPath, JsonContent(payload)))
            using (var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                ApplyCreditHeaders(res);
                if (!res.IsSuccessStatusCode)
                {
                    var errorBody = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw StatusError("Chat API", res, errorBody);
                }

                var text = new StringBuilder();
                UsageInfo usage = null;
                try
                {
                    // Disposing the response ends a read that is waiting for the next piece.
                    using (ct.Register(() => res.Dispose()))
                    using (var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            ct.ThrowIfCancellationRequested();
                            JObject chunk;
                            try
                            {
                                chunk = string.IsNullOrWhiteSpace(line) ? null : JObject.Parse(line);
                            }
                            catch (JsonException)
                            {
                                continue;
                            }

                            var type = (string)chunk?["type"];
                            if (type == "delta")
                            {
                                var piece = (string)chunk["text"];
                                if (string.IsNullOrEmpty(piece)) continue;
                                text.Append(piece);
                                try
                                {
                                    onPartial?.Invoke(text.ToString());
                                }
                                catch
                                {
                                    // a failing UI update must not end the stream
                                }
                            }
                            else if (type == "done")
                            {
                                usage = ReadUsage(chunk["usage"] as JObject);
                            }
                        }
                    }
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }

                if (text.Length == 0)
                {
                    return new ModelReply { Success = false, Message = "The model returned an empty reply.", Usage = usage };
                }

                return new ModelReply { Success = true, Message = text.ToString(), Usage = usage };
            }
        }

        /// <summary>
        /// Seconds saved by a task that took elapsedSeconds, as the service estimates it. Any
        /// failure gives 0, so a missing estimate never turns a finished task into an error.
        /// </summary>
        public async Task<double> EstimateTimeSavedAsync(string taskKey, double elapsedSeconds, Dictionary<string, object> meta)
        {
            try
            {
                var payload = new
                {
                    task_key = taskKey,
                    elapsed_seconds = elapsedSeconds,
                    meta = meta ?? new Dictionary<string, object>(),
                };
                var result = await PostJsonAsync<JObject>(TimeSavedPath, payload, "Time-saved API").ConfigureAwait(false);
                var seconds = result["seconds_saved"]?.Value<double?>() ?? 0;
                return double.IsNaN(seconds) || seconds < 0 ? 0 : seconds;
            }
            catch
            {
                return 0;
            }
        }

        public async Task<ApiVersionInfo> GetVersionAsync()
        {
            using (var req = NewRequest(HttpMethod.Get, VersionPath))
            {
                var body = await SendAsync(req, "Version API").ConfigureAwait(false);
                return Parse<ApiVersionInfo>(body, "Version API");
            }
        }

        public Task<ServerRoomNamesResponse> CreateRoomNamesAsync(RoomNamesRequestDto payload)
        {
            return PostJsonAsync<ServerRoomNamesResponse>(RoomNamesPath, payload, "Room names API");
        }

        public Task<ServerAreaLabelsResponse> CreateAreaLabelsAsync(AreaLabelsRequestDto payload)
        {
            return PostJsonAsync<ServerAreaLabelsResponse>(AreaLabelsPath, payload, "Area labels API");
        }

        public Task<ServerRoomDimensionsResponse> CreateRoomDimensionsPlanAsync(RoomDimensionsRequestDto payload)
        {
            return PostJsonAsync<ServerRoomDimensionsResponse>(RoomDimensionsPath, payload, "Room dimensions API");
        }

        /// <summary>
        /// Errors read "Center-line API failed [CODE]: ...", the form CommandHandler parses for
        /// its AUTH_* and SIGNATURE_* retries.
        /// </summary>
        public Task<ServerCenterLinePlanResponse> CreateCenterLinePlanAsync(CenterLinePlanRequestDto payload)
        {
            return PostJsonAsync<ServerCenterLinePlanResponse>(CenterLinePlanPath, payload, "Center-line API");
        }

        public Task<ServerDoubleLinePlanResponse> CreateDoubleLinePlanAsync(DoubleLinePlanRequestDto payload)
        {
            return PostJsonAsync<ServerDoubleLinePlanResponse>(DoubleLinePlanPath, payload, "Double-line API");
        }

        public async Task<ServerDoubleLineJobStatus> GetDoubleLineJobStatusAsync(string jobId)
        {
            var path = DoubleLinePlanPath + "/jobs/" + Uri.EscapeDataString(jobId ?? string.Empty);
            using (var req = NewRequest(HttpMethod.Get, path))
            {
                var body = await SendAsync(req, "Double-line job API").ConfigureAwait(false);
                return Parse<ServerDoubleLineJobStatus>(body, "Double-line job API");
            }
        }

        /// <summary>
        /// Uploads the image or PDF as multipart form data ("file" plus the settings as fields)
        /// and converts the service's entities. Entities of an unknown type or missing their
        /// geometry are dropped; an entity without a layer goes to targetLayer.
        /// </summary>
        public async Task<VectorResult> VectorizeAsync(string filePath, string targetLayer, double lineThreshold, double snapTolerance, double? orthogonalBias, string anonId, string sessionId, string templateVersion)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("File to vectorize not found.", filePath);
            }

            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(File.ReadAllBytes(filePath));
            file.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(filePath));
            form.Add(file, "file", Path.GetFileName(filePath));
            form.Add(new StringContent(targetLayer ?? string.Empty), "target_layer");
            form.Add(new StringContent(lineThreshold.ToString("R", CultureInfo.InvariantCulture)), "line_threshold");
            form.Add(new StringContent(snapTolerance.ToString("R", CultureInfo.InvariantCulture)), "snap_tolerance");
            // Left out when null, so the service picks the bias itself.
            if (orthogonalBias.HasValue)
            {
                form.Add(new StringContent(orthogonalBias.Value.ToString("R", CultureInfo.InvariantCulture)), "orthogonal_bias");
            }
            form.Add(new StringContent(anonId ?? string.Empty), "anon_id");
            form.Add(new StringContent(sessionId ?? string.Empty), "session_id");
            form.Add(new StringContent(templateVersion ?? string.Empty), "template_version");

            using (var req = NewRequest(HttpMethod.Post, VectorizePath, form))
            {
                var body = await SendAsync(req, "Vectorize API").ConfigureAwait(false);
                var result = Parse<ServerVectorResult>(body, "Vectorize API");
                return ToVectorResult(result, targetLayer);
            }
        }

        // ── helpers ──────────────────────────────────────────────────────────

        internal HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent content = null)
        {
            var req = new HttpRequestMessage(method, BaseUrl + path) { Content = content };

            // Signed out, the request still goes, and the service's 401 tells the caller to sign in.
            var token = BearerToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            }

            var userId = AuthenticationService.GetApiUserId();
            if (!string.IsNullOrWhiteSpace(userId))
            {
                req.Headers.TryAddWithoutValidation("X-User-Id", userId);
            }

            var machineAnchor = GuestDeviceService.GetMachineAnchor();
            if (!string.IsNullOrWhiteSpace(machineAnchor))
            {
                req.Headers.TryAddWithoutValidation("X-Machine-Anchor", machineAnchor);
            }

            return req;
        }

        private static StringContent JsonContent(object payload)
        {
            var json = payload is JToken token
                ? token.ToString(Formatting.None)
                : JsonConvert.SerializeObject(payload, RequestJson);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        private async Task<T> PostJsonAsync<T>(string path, object payload, string call) where T : class
        {
            using (var req = NewRequest(HttpMethod.Post, path, JsonContent(payload)))
            {
                var body = await SendAsync(req, call).ConfigureAwait(false);
                return Parse<T>(body, call);
            }
        }

        /// <summary>Sends, passes the credit headers on, and returns the body of a 2xx answer.</summary>
        private static async Task<string> SendAsync(HttpRequestMessage req, string call)
        {
            using (var res = await Http.SendAsync(req).ConfigureAwait(false))
            {
                ApplyCreditHeaders(res);
                var body = res.Content == null ? string.Empty : await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    throw StatusError(call, res, body);
                }
                return body;
            }
        }

        private static void ApplyCreditHeaders(HttpResponseMessage res)
        {
            try
            {
                CreditsService.ApplyResponseHeaders(res.Headers);
            }
            catch
            {
                // credit display only; never fails the call
            }
        }

        private static T Parse<T>(string body, string call) where T : class
        {
            T value;
            try
            {
                value = JsonConvert.DeserializeObject<T>(body ?? string.Empty);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"{call} returned an unreadable response: {ex.Message}", ex);
            }

            return value ?? throw new InvalidOperationException($"{call} returned an empty response.");
        }

        /// <summary>
        /// Reads the code and message from the error body: "code"/"error_code", "message", "detail",
        /// or the same inside an "error" or "detail" object; a plain "error" string is the code.
        /// </summary>
        private static Exception StatusError(string call, HttpResponseMessage res, string body)
        {
            string code = null;
            string message = null;
            try
            {
                if (JToken.Parse(body ?? string.Empty) is JObject o)
                {
                    string Str(JToken t) => t != null && t.Type == JTokenType.String ? (string)t : null;
                    var inner = o["error"] as JObject ?? o["detail"] as JObject;
                    code = Str(o["code"]) ?? Str(o["error_code"]) ?? Str(inner?["code"]) ?? Str(o["error"]);
                    message = Str(o["message"]) ?? Str(inner?["message"]) ?? Str(o["detail"]);
                }
            }
            catch (JsonException)
            {
                var raw = (body ?? string.Empty).Trim();
                message = raw.Length > 200 ? raw.Substring(0, 200) : raw;
            }

            var status = (int)res.StatusCode;
            if (string.IsNullOrWhiteSpace(code)) code = "HTTP_" + status;
            if (string.IsNullOrWhiteSpace(message)) message = res.ReasonPhrase ?? res.StatusCode.ToString();
            return new InvalidOperationException($"{call} failed [{code}]: {message} ({status})");
        }

        private static UsageInfo ReadUsage(JObject u)
        {
            if (u == null) return null;
            return new UsageInfo
            {
                Spent = u["spent"]?.Value<double?>() ?? 0,
                Limit = u["limit"]?.Value<double?>() ?? 0,
                Remaining = u["remaining"]?.Value<double?>() ?? 0,
                Alert = (string)u["alert"] ?? string.Empty,
                CreditsRemaining = u["credits_remaining"]?.Value<int?>() ?? 0,
                CreditsCharged = u["credits_charged"]?.Value<int?>() ?? 0,
                CreditsGranted = u["credits_granted"]?.Value<int?>() ?? 0,
                CreditAlert = (string)u["credit_alert"] ?? string.Empty,
            };
        }

        private static string ContentTypeFor(string filePath)
        {
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".tif":
                case ".tiff": return "image/tiff";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        private static VectorResult ToVectorResult(ServerVectorResult result, string targetLayer)
        {
            var entities = new List<VectorEntity>();
            foreach (var e in result.entities ?? new List<ServerEntity>())
            {
                var v = ToVectorEntity(e);
                if (v == null) continue;
                v.Layer = string.IsNullOrWhiteSpace(e.layer) ? (string.IsNullOrWhiteSpace(targetLayer) ? v.Layer : targetLayer) : e.layer;
                entities.Add(v);
            }

            return new VectorResult
            {
                Entities = entities.ToArray(),
                InferenceMetaJson = result.inference_meta?.ToString(Formatting.None),
            };
        }

        private static VectorEntity ToVectorEntity(ServerEntity e)
        {
            double[][] Points(List<List<double>> pts) =>
                pts?.Where(p => p != null && p.Count >= 2).Select(p => new[] { p[0], p[1] }).ToArray();

            switch ((e?.type ?? string.Empty).ToLowerInvariant())
            {
                case "line" when e.x1.HasValue && e.y1.HasValue && e.x2.HasValue && e.y2.HasValue:
                    return new VectorEntity { Kind = EntityKind.Line, X1 = e.x1.Value, Y1 = e.y1.Value, X2 = e.x2.Value, Y2 = e.y2.Value };
                case "polyline":
                case "lwpolyline":
                    var vertices = Points(e.vertices);
                    return vertices == null || vertices.Length < 2 ? null
                        : new VectorEntity { Kind = EntityKind.Polyline, Vertices = vertices, Closed = e.closed ?? false };
                case "spline":
                    var fit = Points(e.fit_points);
                    var control = Points(e.vertices);
                    return (fit?.Length ?? 0) < 2 && (control?.Length ?? 0) < 2 ? null
                        : new VectorEntity { Kind = EntityKind.Spline, FitPoints = fit, Vertices = control, Closed = e.closed ?? false };
                case "arc" when e.cx.HasValue && e.cy.HasValue && e.radius.HasValue && e.startDeg.HasValue && e.endDeg.HasValue:
                    return new VectorEntity { Kind = EntityKind.Arc, Cx = e.cx.Value, Cy = e.cy.Value, Radius = e.radius.Value, StartDeg = e.startDeg.Value, EndDeg = e.endDeg.Value };
                case "circle" when e.cx.HasValue && e.cy.HasValue && e.radius.HasValue:
                    return new VectorEntity { Kind = EntityKind.Circle, CCx = e.cx.Value, CCy = e.cy.Value, CRadius = e.radius.Value };
                case "text":
                case "mtext":
                    if (string.IsNullOrEmpty(e.text) || !e.tx.HasValue || !e.ty.HasValue) return null;
                    var text = new VectorEntity { Kind = EntityKind.Text, Text = e.text, Tx = e.tx.Value, Ty = e.ty.Value, RotationDeg = e.rotationDeg ?? 0 };
                    if (e.textHeight.HasValue && e.textHeight.Value > 0) text.TextHeight = e.textHeight.Value;
                    return text;
                default:
                    return null;
            }
        }
    }
}
