// Stand-in for the product's web service: the wall solvers, done for real.
//   POST /api/v1/double-line-plan          centre lines -> both faces of every wall, each ± half its
//                                          thickness from the centre line, meeting the neighbouring
//                                          faces at corners and junctions. A large drawing (more
//                                          source entities than the job threshold) is solved as a job.
//   GET  /api/v1/double-line-plan/jobs/{id} that job's status, with the result once it succeeded.
//   POST /api/v1/center-line-plan          column centres within a tolerance share an axis; one
//                                          vertical and one horizontal grid line per axis.
// A test sets the job threshold with POST /__test/double-line-jobs {entities}; 0 sends every
// drawing to a job, a negative value restores the default.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class WallRoutes : IRouteArea
    {
        private const int DefaultJobThreshold = 500;

        private readonly object _gate = new object();
        private readonly Dictionary<string, JObject> _jobs = new Dictionary<string, JObject>();
        private int _jobThreshold = DefaultJobThreshold;

        private struct P
        {
            public double X, Y;
            public P(double x, double y) { X = x; Y = y; }
            public static P operator +(P a, P b) => new P(a.X + b.X, a.Y + b.Y);
            public static P operator -(P a, P b) => new P(a.X - b.X, a.Y - b.Y);
            public static P operator *(P a, double k) => new P(a.X * k, a.Y * k);
            public double Len => Math.Sqrt(X * X + Y * Y);
            public P Unit => this * (1 / Len);
            /// <summary>The unit normal on the left of this direction.</summary>
            public P Left => new P(-Y, X).Unit;
            public static double Cross(P a, P b) => a.X * b.Y - a.Y * b.X;
        }

        public void Register(Server server)
        {
            server.Map("POST", "/api/v1/double-line-plan", DoubleLinePlan);
            server.Map("GET", "/api/v1/double-line-plan/jobs/{id}", JobStatus);
            server.Map("POST", "/api/v1/center-line-plan", CenterLinePlan);
            server.Map("POST", "/__test/double-line-jobs", (req, res) =>
            {
                var n = (int?)req.Json()["entities"] ?? -1;
                lock (_gate) _jobThreshold = n < 0 ? DefaultJobThreshold : n;
                res.Json(200, new JObject { ["job_threshold"] = _jobThreshold });
            });
        }

        // ── Double-line plan ────────────────────────────────────────────────
        // Body: DoubleLinePlanRequestDto (geometry, options, metadata). Thicknesses are in drawing
        // units. The result echoes metadata.requestId as diagnostics.solver_run_id.

        private void DoubleLinePlan(Request req, Response res)
        {
            if (CoreRoutes.RequireCredits(req, res) == null) return;
            var body = req.Json();
            var geometry = body["geometry"] as JArray ?? new JArray();
            var options = body["options"] as JObject ?? new JObject();
            var exterior = (double?)options["exteriorThickness"] ?? 0;
            var interior = (double?)options["interiorThickness"] ?? exterior;
            if (geometry.Count == 0)
            {
                res.Error(400, "EMPTY_GEOMETRY", "No centre-line geometry was sent.");
                return;
            }
            if (!(exterior > 0) || !(interior > 0))
            {
                res.Error(400, "INVALID_THICKNESS", "Wall thicknesses must be positive.");
                return;
            }

            var chordTol = (double?)options["tessellationChordTolerance"] ?? 0.001;
            var roomLoops = (bool?)options["includeInteriorRoomLoops"] ?? false;
            var runId = (string)body["metadata"]?["requestId"] ?? "";
            Func<JObject> solve = () => SolveDoubleLines(geometry, exterior, interior, chordTol > 0 ? chordTol : 0.001, roomLoops, runId);

            int threshold;
            lock (_gate) threshold = _jobThreshold;
            if (geometry.Count <= threshold)
            {
                res.Json(200, new JObject { ["mode"] = "sync", ["status"] = "succeeded", ["result"] = solve() });
                return;
            }

            var id = Guid.NewGuid().ToString("N");
            SetJob(id, "queued", null, null);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                SetJob(id, "running", null, null);
                try { SetJob(id, "succeeded", solve(), null); }
                catch (Exception ex) { SetJob(id, "failed", null, ex.Message); }
            });
            res.Json(202, new JObject { ["mode"] = "async", ["job_id"] = id, ["status"] = "queued" });
        }

        private void SetJob(string id, string status, JObject result, string error)
        {
            var job = new JObject { ["job_id"] = id, ["status"] = status };
            if (result != null) job["result"] = result;
            if (error != null) job["error"] = error;
            lock (_gate) _jobs[id] = job;
        }

        private void JobStatus(Request req, Response res)
        {
            if (CoreRoutes.RequireCredits(req, res) == null) return;
            JObject job;
            lock (_gate) _jobs.TryGetValue(req.RouteValues["id"], out job);
            if (job == null) res.Error(404, "JOB_NOT_FOUND", "No double-line job with this id.");
            else res.Json(200, job);
        }

        /// <summary>
        /// Centre lines become a planar graph (segments split where they cross or where one ends on
        /// another, end points merged). Walking its faces tells exterior walls (on a face of no
        /// positive area: the outside of the plan) from interior ones, and gives each corner: the
        /// face's wedge between two consecutive walls at a node is bounded by the left face of the
        /// one and the right face of the other, both seen from the node.
        /// </summary>
        private static JObject SolveDoubleLines(JArray geometry, double exterior, double interior, double chordTol, bool roomLoops, string runId)
        {
            var segs = geometry.OfType<JObject>().SelectMany(e => Segments(e, chordTol)).Where(s => (s.b - s.a).Len > 0).ToList();
            var pts = segs.SelectMany(s => new[] { s.a, s.b }).ToList();
            if (pts.Count == 0) throw new InvalidOperationException("No usable centre lines (lines, polylines or arcs) were sent.");
            var tol = 1e-7 * Math.Max(1, Math.Max(pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y)));

            // Split parameters: crossings, and end points of other segments lying on a segment.
            var cuts = segs.Select(_ => new List<double> { 0, 1 }).ToList();
            for (int i = 0; i < segs.Count; i++)
            {
                var (a, b) = segs[i];
                var r = b - a;
                for (int j = 0; j < segs.Count; j++)
                {
                    if (i == j) continue;
                    var (c, d) = segs[j];
                    var s = d - c;
                    var cross = P.Cross(r, s);
                    if (Math.Abs(cross) > 1e-12 * r.Len * s.Len)
                    {
                        double t = P.Cross(c - a, s) / cross, u = P.Cross(c - a, r) / cross;
                        if (t > 0 && t < 1 && u >= -tol / s.Len && u <= 1 + tol / s.Len) cuts[i].Add(t);
                    }
                    foreach (var q in new[] { c, d })
                    {
                        var t = ((q.X - a.X) * r.X + (q.Y - a.Y) * r.Y) / (r.Len * r.Len);
                        if (t > 0 && t < 1 && (a + r * t - q).Len <= tol) cuts[i].Add(t);
                    }
                }
            }

            var nodes = new List<P>();
            int NodeAt(P p)
            {
                var k = nodes.FindIndex(n => (n - p).Len <= tol);
                if (k >= 0) return k;
                nodes.Add(p);
                return nodes.Count - 1;
            }
            var edges = new List<(int a, int b)>();
            var seen = new HashSet<(int, int)>();
            for (int i = 0; i < segs.Count; i++)
            {
                var ts = cuts[i].OrderBy(t => t).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    int na = NodeAt(segs[i].a + (segs[i].b - segs[i].a) * ts[k]);
                    int nb = NodeAt(segs[i].a + (segs[i].b - segs[i].a) * ts[k + 1]);
                    if (na != nb && seen.Add((Math.Min(na, nb), Math.Max(na, nb)))) edges.Add((na, nb));
                }
            }

            int Other(int e, int n) => edges[e].a == n ? edges[e].b : edges[e].a;
            P Dir(int e, int n) => (nodes[Other(e, n)] - nodes[n]).Unit;
            var incident = nodes.Select(_ => new List<int>()).ToList();
            for (int e = 0; e < edges.Count; e++)
            {
                incident[edges[e].a].Add(e);
                incident[edges[e].b].Add(e);
            }
            for (int n = 0; n < nodes.Count; n++)
            {
                var at = n;
                incident[n].Sort((x, y) => Math.Atan2(Dir(x, at).Y, Dir(x, at).X).CompareTo(Math.Atan2(Dir(y, at).Y, Dir(y, at).X)));
            }

            // Faces: arriving at a node by one wall, leave by its clockwise neighbour there.
            var faces = new List<(List<(int arrive, int node, int leave)> steps, double area)>();
            var walked = new HashSet<(int, int)>();
            for (int e0 = 0; e0 < edges.Count; e0++)
            {
                foreach (var from0 in new[] { edges[e0].a, edges[e0].b })
                {
                    if (walked.Contains((e0, from0))) continue;
                    var steps = new List<(int, int, int)>();
                    double area = 0;
                    int e = e0, from = from0;
                    while (walked.Add((e, from)))
                    {
                        int to = Other(e, from);
                        area += P.Cross(nodes[from], nodes[to]) / 2;
                        var list = incident[to];
                        int leave = list[(list.IndexOf(e) - 1 + list.Count) % list.Count];
                        steps.Add((e, to, leave));
                        e = leave;
                        from = to;
                    }
                    faces.Add((steps, area));
                }
            }

            var isExterior = new bool[edges.Count];
            foreach (var f in faces.Where(f => f.area <= tol))
                foreach (var (arrive, _, _) in f.steps) isExterior[arrive] = true;
            double Half(int e) => (isExterior[e] ? exterior : interior) / 2;

            // Face points of each wall at each of its ends, left and right seen from that end.
            var left = new Dictionary<(int, int), P>();
            var right = new Dictionary<(int, int), P>();
            var corners = new Dictionary<(int, int), P>();
            foreach (var (arrive, node, leave) in faces.SelectMany(f => f.steps))
            {
                var v = nodes[node];
                if (arrive == leave)
                {
                    // A free end: a square cap.
                    left[(arrive, node)] = v + Dir(arrive, node).Left * Half(arrive);
                    right[(arrive, node)] = v - Dir(arrive, node).Left * Half(arrive);
                    continue;
                }
                // leave comes just before arrive counter-clockwise: its left face and arrive's
                // right face bound this wedge. Parallel faces (a straight run) meet at the node's offset.
                P p1 = v + Dir(leave, node).Left * Half(leave), d1 = Dir(leave, node);
                P p2 = v - Dir(arrive, node).Left * Half(arrive), d2 = Dir(arrive, node);
                var den = P.Cross(d1, d2);
                var corner = Math.Abs(den) < 1e-9 ? p2 : p1 + d1 * (P.Cross(p2 - p1, d2) / den);
                left[(leave, node)] = corner;
                right[(arrive, node)] = corner;
                corners[(arrive, node)] = corner;
            }

            var entities = new JArray();
            JObject Line(P a, P b) => new JObject { ["type"] = "line", ["x1"] = a.X, ["y1"] = a.Y, ["x2"] = b.X, ["y2"] = b.Y };
            for (int e = 0; e < edges.Count; e++)
            {
                var (a, b) = edges[e];
                entities.Add(Line(left[(e, a)], right[(e, b)]));
                entities.Add(Line(right[(e, a)], left[(e, b)]));
            }
            int loopCount = 0;
            if (roomLoops)
            {
                // Each room (a face of positive area) inside its walls, as a closed outline.
                foreach (var f in faces.Where(f => f.area > tol))
                {
                    var vertices = new JArray(f.steps.Where(s => corners.ContainsKey((s.arrive, s.node)))
                        .Select(s => corners[(s.arrive, s.node)]).Select(p => new JArray(p.X, p.Y)));
                    entities.Add(new JObject { ["type"] = "polyline", ["closed"] = true, ["vertices"] = vertices });
                    loopCount++;
                }
            }

            var exteriorCount = isExterior.Count(x => x);
            return new JObject
            {
                ["solverVersion"] = "doubleline-v1",
                ["entities"] = entities,
                ["warnings"] = new JArray(),
                ["diagnostics"] = new JObject
                {
                    ["solver_run_id"] = runId,
                    ["node_count"] = nodes.Count,
                    ["exterior_edge_count"] = exteriorCount,
                    ["interior_edge_count"] = edges.Count - exteriorCount,
                    ["interior_room_loops"] = loopCount,
                    ["applied_exterior_thickness"] = exterior,
                    ["applied_interior_thickness"] = interior,
                    ["classification_source"] = "outer_face_walk",
                },
            };
        }

        /// <summary>Straight pieces of one entity; arcs become chords within the tolerance.</summary>
        private static IEnumerable<(P a, P b)> Segments(JObject e, double chordTol)
        {
            double? D(string k) => (double?)e[k];
            switch (((string)e["type"] ?? "").ToLowerInvariant())
            {
                case "line":
                    if (D("x1").HasValue && D("y1").HasValue && D("x2").HasValue && D("y2").HasValue)
                        yield return (new P(D("x1").Value, D("y1").Value), new P(D("x2").Value, D("y2").Value));
                    break;
                case "polyline":
                    var v = (e["vertices"] as JArray ?? new JArray()).OfType<JArray>().Where(p => p.Count >= 2)
                        .Select(p => new P((double)p[0], (double)p[1])).ToList();
                    for (int i = 0; i + 1 < v.Count; i++) yield return (v[i], v[i + 1]);
                    if ((bool?)e["closed"] == true && v.Count > 2) yield return (v[v.Count - 1], v[0]);
                    break;
                case "arc":
                    if (!(D("cx").HasValue && D("cy").HasValue && D("radius") > 0 && D("startDeg").HasValue && D("endDeg").HasValue)) break;
                    double r = D("radius").Value, a0 = D("startDeg").Value * Math.PI / 180, a1 = D("endDeg").Value * Math.PI / 180;
                    if (a1 <= a0) a1 += 2 * Math.PI;
                    var step = 2 * Math.Acos(Math.Max(-1, 1 - Math.Min(chordTol, r) / r));
                    int count = Math.Max(1, (int)Math.Ceiling((a1 - a0) / step));
                    P At(double ang) => new P(D("cx").Value + r * Math.Cos(ang), D("cy").Value + r * Math.Sin(ang));
                    for (int i = 0; i < count; i++) yield return (At(a0 + (a1 - a0) * i / count), At(a0 + (a1 - a0) * (i + 1) / count));
                    break;
            }
        }

        // ── Center-line plan ────────────────────────────────────────────────
        // Body: CenterLinePlanRequestDto. Centres closer than a third of the mean column size
        // share an axis; each axis line runs along its columns' extents, with their centres as hits.

        private static void CenterLinePlan(Request req, Response res)
        {
            if (CoreRoutes.RequireCredits(req, res) == null) return;
            var received = (req.Json()["columns"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var columns = received
                .Select(c => new { X = (double?)c["centroidX"] ?? 0, Y = (double?)c["centroidY"] ?? 0, MinX = (double?)c["minX"] ?? 0, MinY = (double?)c["minY"] ?? 0, MaxX = (double?)c["maxX"] ?? 0, MaxY = (double?)c["maxY"] ?? 0 })
                // A column has a footprint; lines and points on the column layer are not columns.
                .Where(c => c.MaxX - c.MinX > 0 && c.MaxY - c.MinY > 0)
                .ToList();
            var result = new JObject { ["horizontals"] = new JArray(), ["verticals"] = new JArray() };
            if (columns.Count == 0)
            {
                result["success"] = false;
                result["message"] = $"None of the {received.Count} candidates has a column footprint.";
                res.Json(200, result);
                return;
            }

            var tolerance = columns.Average(c => (c.MaxX - c.MinX + c.MaxY - c.MinY) / 2) / 3;
            foreach (var vertical in new[] { true, false })
            {
                var sorted = columns.OrderBy(c => vertical ? c.X : c.Y).ToList();
                var axes = (JArray)result[vertical ? "verticals" : "horizontals"];
                for (int start = 0, end; start < sorted.Count; start = end)
                {
                    for (end = start + 1; end < sorted.Count; end++)
                    {
                        if ((vertical ? sorted[end].X - sorted[end - 1].X : sorted[end].Y - sorted[end - 1].Y) > tolerance) break;
                    }
                    var group = sorted.GetRange(start, end - start);
                    var axis = group.Average(c => vertical ? c.X : c.Y);
                    double from = group.Min(c => vertical ? c.MinY : c.MinX), to = group.Max(c => vertical ? c.MaxY : c.MaxX);
                    axes.Add(new JObject
                    {
                        ["x1"] = vertical ? axis : from,
                        ["y1"] = vertical ? from : axis,
                        ["x2"] = vertical ? axis : to,
                        ["y2"] = vertical ? to : axis,
                        ["axisValue"] = axis,
                        ["isHorizontal"] = !vertical,
                        ["hits"] = new JArray(group.OrderBy(c => vertical ? c.Y : c.X).Select(c => new JObject { ["x"] = c.X, ["y"] = c.Y })),
                    });
                }
            }

            var verticals = ((JArray)result["verticals"]).Count;
            var horizontals = ((JArray)result["horizontals"]).Count;
            result["success"] = true;
            result["message"] = $"{verticals} vertical and {horizontals} horizontal axes from {columns.Count} columns.";
            result["diagnostics"] = new JObject
            {
                ["columns_received"] = received.Count,
                ["columns_used"] = columns.Count,
                ["axis_tolerance"] = tolerance,
            };
            res.Json(200, result);
        }
    }
}
