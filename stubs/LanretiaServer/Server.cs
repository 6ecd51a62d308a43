// Stand-in for the product's web service. It is not the service: it answers the plug-in's calls
// on 127.0.0.1 so the plug-in can run and be tested here.
//
// One path per call, the same in the plug-in (AiClient and the other service clients) and here:
//   GET  /health, /healthz                      reachability checks
//   GET  /api/v1/version                        ApiVersionInfo (double-line plan needs 0.8.0+)
//   POST /api/v1/chat/stream                    model reply, newline-delimited JSON pieces
//   POST /api/v1/time-saved/estimate            seconds saved for a task
//   POST /api/v1/room-names                     RoomNamesRequestDto -> ServerRoomNamesResponse
//   POST /api/v1/area-labels                    AreaLabelsRequestDto -> ServerAreaLabelsResponse
//   POST /api/v1/room-dimensions                RoomDimensionsRequestDto -> ServerRoomDimensionsResponse
//   POST /api/v1/center-line-plan               CenterLinePlanRequestDto -> ServerCenterLinePlanResponse
//   POST /api/v1/double-line-plan               DoubleLinePlanRequestDto -> ServerDoubleLinePlanResponse
//   GET  /api/v1/double-line-plan/jobs/{id}     ServerDoubleLineJobStatus
//   POST /api/v1/vectorize                      multipart: "file" plus form fields -> ServerVectorResult
//   GET/PUT /api/v1/plugin-usage                usage totals per user
//   GET  /credits/summary                       CreditsService
//   POST /events/installation                   ProductAnalyticsClient
//   POST /support/email, /send-support-email    SupportEmailClient (multipart, written to the outbox)
//   POST /learning/events, GET /learning/model-version   LearningManager
//   POST /telemetry/ingest                      TelemetryUploader
//   /auth/...                                   AuthenticationService (Routes.Auth.cs)
// Feature endpoints (room names ... vectorize, agent turn) live in their own Routes.*.cs files and
// answer 402 INSUFFICIENT_CREDITS while the caller has fewer credits left than a task costs.
//
// Adding an area: write a class implementing IRouteArea in a new Routes.*.cs file; RegisterAreas
// finds it by reflection and calls Register once. Nothing else needs to change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    /// <summary>One area of routes. Each implementation is created once and keeps its own state.</summary>
    public interface IRouteArea
    {
        void Register(Server server);
    }

    public sealed class Server
    {
        private sealed class Route
        {
            public string Method;
            public string[] Segments;
            public Action<Request, Response> Handler;
        }

        private sealed class Failure
        {
            public int Status;
            public string Code;
            public string Message;
            public int Remaining;
        }

        private readonly List<Route> _routes = new List<Route>();
        private readonly Dictionary<string, Failure> _failures = new Dictionary<string, Failure>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
        private HttpListener _listener;

        public int Port { get; }
        /// <summary>Latest plug-in version for the update check (--version).</summary>
        public string LatestPluginVersion { get; }
        /// <summary>Folder the support mail is written to (--outbox).</summary>
        public string OutboxDir { get; }

        public Server(int port, string latestPluginVersion, string outboxDir)
        {
            Port = port;
            LatestPluginVersion = latestPluginVersion;
            OutboxDir = outboxDir;

            // A test makes the next call(s) to a path fail: {path, status, code, message, times}.
            Map("POST", "/__test/fail", (req, res) =>
            {
                var body = req.Json();
                var path = (string)body["path"];
                if (string.IsNullOrWhiteSpace(path))
                {
                    res.Error(400, "BAD_REQUEST", "path is required");
                    return;
                }

                lock (_gate)
                {
                    _failures[path.TrimEnd('/')] = new Failure
                    {
                        Status = (int?)body["status"] ?? 500,
                        Code = (string)body["code"] ?? "TEST_FAILURE",
                        Message = (string)body["message"] ?? "Failure requested by test",
                        Remaining = Math.Max(1, (int?)body["times"] ?? 1),
                    };
                }
                res.Json(200, new JObject { ["ok"] = true });
            });
        }

        /// <summary>
        /// Pattern segments in braces match any one segment and are handed to the handler in
        /// Request.RouteValues, e.g. "/auth/oauth/session/{id}".
        /// </summary>
        public void Map(string method, string pattern, Action<Request, Response> handler)
        {
            lock (_gate)
            {
                _routes.Add(new Route
                {
                    Method = method.ToUpperInvariant(),
                    Segments = Split(pattern),
                    Handler = handler,
                });
            }
        }

        public void RegisterAreas()
        {
            var areas = typeof(Server).Assembly.GetTypes()
                .Where(t => typeof(IRouteArea).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .OrderBy(t => t.Name, StringComparer.Ordinal);
            foreach (var type in areas)
            {
                ((IRouteArea)Activator.CreateInstance(type)).Register(this);
            }
        }

        public void Run()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Console.WriteLine($"Lanretia stand-in listening on http://127.0.0.1:{Port}/ (outbox: {OutboxDir})");

            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                ThreadPool.QueueUserWorkItem(_ => Dispatch(ctx));
            }
        }

        public void Stop()
        {
            try { _listener?.Stop(); } catch { }
        }

        private void Dispatch(HttpListenerContext ctx)
        {
            var res = new Response(ctx.Response);
            var method = ctx.Request.HttpMethod.ToUpperInvariant();
            var path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (TryTakeFailure(path, out var failure))
                {
                    res.Error(failure.Status, failure.Code, failure.Message);
                    return;
                }

                var segments = Split(path);
                Route match = null;
                Dictionary<string, string> values = null;
                var pathKnown = false;
                lock (_gate)
                {
                    foreach (var route in _routes)
                    {
                        var v = Match(route.Segments, segments);
                        if (v == null) continue;
                        pathKnown = true;
                        if (route.Method != method) continue;
                        match = route;
                        values = v;
                        break;
                    }
                }

                if (match == null)
                {
                    res.Error(pathKnown ? 405 : 404, pathKnown ? "METHOD_NOT_ALLOWED" : "NOT_FOUND", $"{method} {path} is not served");
                    return;
                }

                match.Handler(new Request(ctx.Request, values, this), res);
            }
            catch (Exception ex)
            {
                // A handler that fails after starting its answer can only be cut off.
                try { res.Error(500, "SERVER_ERROR", ex.Message); } catch { }
            }
            finally
            {
                Console.WriteLine($"{method} {path} -> {res.Status}");
                res.Close();
            }
        }

        private bool TryTakeFailure(string path, out Failure failure)
        {
            lock (_gate)
            {
                var key = path.TrimEnd('/');
                if (_failures.TryGetValue(key, out failure))
                {
                    if (--failure.Remaining <= 0)
                    {
                        _failures.Remove(key);
                    }
                    return true;
                }
            }
            return false;
        }

        private static string[] Split(string path)
        {
            return (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static Dictionary<string, string> Match(string[] pattern, string[] path)
        {
            if (pattern.Length != path.Length) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pattern.Length; i++)
            {
                var p = pattern[i];
                if (p.StartsWith("{") && p.EndsWith("}"))
                {
                    values[p.Substring(1, p.Length - 2)] = Uri.UnescapeDataString(path[i]);
                }
                else if (!string.Equals(p, path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return values;
        }
    }
}
