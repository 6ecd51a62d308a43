using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Finds rooms in the indexed wall geometry: closed polylines, and closed loops of lines (and
    /// open polylines) whose ends meet within <see cref="DimensionPlacer.GAP_TOL"/>.
    /// </summary>
    public static class RoomDetector
    {
        public static List<RoomRegion> DetectRooms(Database db, GeometryIndex index)
        {
            var tol = DimensionPlacer.GAP_TOL;
            var loops = new List<List<(Point2d P, double Bulge)>>();
            var segments = new List<(Point2d A, Point2d B)>();

            foreach (var wall in index.GetWallEntities())
            {
                if (wall.Entity is Polyline pl && pl.NumberOfVertices >= 2)
                {
                    var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(i => (pl.GetPoint2dAt(i), pl.GetBulgeAt(i))).ToList();
                    // A polyline whose last vertex returns to its first counts as closed too.
                    bool endsMeet = pts.Count > 3 && pts[0].Item1.GetDistanceTo(pts[pts.Count - 1].Item1) <= tol;
                    if (endsMeet) pts.RemoveAt(pts.Count - 1);
                    if ((pl.Closed || endsMeet) && pts.Count >= 3)
                    {
                        loops.Add(pts);
                        continue;
                    }

                    for (int i = 0; i + 1 < pts.Count; i++) segments.Add((pts[i].Item1, pts[i + 1].Item1));
                }
                else if (wall.Entity is Line ln)
                {
                    segments.Add((new Point2d(ln.StartPoint.X, ln.StartPoint.Y), new Point2d(ln.EndPoint.X, ln.EndPoint.Y)));
                }
            }

            loops.AddRange(FindLoops(segments, tol).Select(l => l.Select(p => (p, 0.0)).ToList()));

            var rooms = new List<RoomRegion>();
            foreach (var loop in loops)
            {
                var boundary = new Polyline();
                for (int i = 0; i < loop.Count; i++) boundary.AddVertexAt(i, loop[i].P, loop[i].Bulge, 0.0, 0.0);
                boundary.Closed = true;

                var area = PolygonUtils.Area2D(boundary);
                if (area <= tol * tol) continue;

                var major = WallAxis(loop);
                var minor = new Vector2d(-major.Y, major.X);
                rooms.Add(new RoomRegion
                {
                    Boundary = boundary,
                    Centroid = InsidePoint(boundary),
                    Area = area,
                    MajorAxis = major,
                    MinorAxis = minor,
                    AxisAngle = Math.Atan2(major.Y, major.X)
                });
            }

            return rooms;
        }

        /// <summary>
        /// The direction of the room's longest straight wall. Straight edges running on along one
        /// line count as one wall, so extra vertices along a wall do not change the axis.
        /// </summary>
        private static Vector2d WallAxis(List<(Point2d P, double Bulge)> loop)
        {
            int n = loop.Count;
            Vector2d Edge(int i) => loop[(i + 1) % n].P - loop[i].P;
            bool Straight(int i) => Math.Abs(loop[i].Bulge) < 1e-9 && Edge(i).Length > 0;
            bool Continues(int i)
            {
                int h = (i - 1 + n) % n;
                Vector2d a = Edge(h), b = Edge(i);
                return Straight(h) && Straight(i) && a.DotProduct(b) > 0
                       && Math.Abs(a.X * b.Y - a.Y * b.X) <= 1e-9 * a.Length * b.Length;
            }

            // Walked from the start of a wall, so no wall is split where the loop begins.
            int first = Enumerable.Range(0, n).FirstOrDefault(i => !Continues(i));
            var best = Vector2d.XAxis;
            double bestLength = 0;
            var wall = new Vector2d(0, 0);
            for (int k = 0; k < n; k++)
            {
                int i = (first + k) % n;
                if (!Straight(i)) continue;
                wall = Continues(i) ? wall + Edge(i) : Edge(i);
                if (wall.Length > bestLength)
                {
                    bestLength = wall.Length;
                    best = wall.GetNormal();
                }
            }

            return best;
        }

        /// <summary>
        /// The area centroid when it lies inside; otherwise (an L- or U-shaped room) the middle of
        /// the widest stretch inside the room on the horizontal line through the centroid.
        /// </summary>
        private static Point3d InsidePoint(Polyline boundary)
        {
            var c = PolygonUtils.Centroid(boundary);
            if (PolygonUtils.ContainsPoint(boundary, c)) return c;

            var xs = new List<double>();
            int n = boundary.NumberOfVertices;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = boundary.GetPoint2dAt(i);
                var b = boundary.GetPoint2dAt(j);
                if ((a.Y > c.Y) != (b.Y > c.Y)) xs.Add(a.X + (c.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }

            xs.Sort();
            double bestWidth = -1, bestX = c.X;
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                if (xs[i + 1] - xs[i] > bestWidth)
                {
                    bestWidth = xs[i + 1] - xs[i];
                    bestX = (xs[i] + xs[i + 1]) * 0.5;
                }
            }

            return new Point3d(bestX, c.Y, 0.0);
        }

        /// <summary>
        /// Ends within tol are merged into one node and an end lying on another segment splits it
        /// (a T junction). Dangling chains are pruned, so an open chain gives no loop. Each bounded
        /// face of what remains is one loop, counter-clockwise, without collinear vertices.
        /// </summary>
        private static List<List<Point2d>> FindLoops(List<(Point2d A, Point2d B)> segments, double tol)
        {
            var nodes = new List<Point2d>();
            int NodeOf(Point2d p)
            {
                for (int i = 0; i < nodes.Count; i++) if (nodes[i].GetDistanceTo(p) <= tol) return i;
                nodes.Add(p);
                return nodes.Count - 1;
            }

            var raw = segments.Select(s => (NodeOf(s.A), NodeOf(s.B))).ToList();
            var adj = Enumerable.Range(0, nodes.Count).Select(_ => new HashSet<int>()).ToList();
            foreach (var (a, b) in raw)
            {
                // Nodes lying on the segment, in order from a to b.
                var d = nodes[b] - nodes[a];
                var chain = Enumerable.Range(0, nodes.Count)
                    .Where(k => k != a && k != b && d.Length > tol
                        && PolygonUtils.DistancePointToSegment2D(nodes[k], nodes[a], nodes[b]) <= tol)
                    .OrderBy(k => (nodes[k] - nodes[a]).DotProduct(d))
                    .Prepend(a).Append(b).ToList();
                for (int i = 0; i + 1 < chain.Count; i++)
                {
                    if (chain[i] == chain[i + 1]) continue;
                    adj[chain[i]].Add(chain[i + 1]);
                    adj[chain[i + 1]].Add(chain[i]);
                }
            }

            for (bool pruned = true; pruned;)
            {
                pruned = false;
                for (int i = 0; i < adj.Count; i++)
                {
                    if (adj[i].Count != 1) continue;
                    foreach (var j in adj[i]) adj[j].Remove(i);
                    adj[i].Clear();
                    pruned = true;
                }
            }

            double Angle(int from, int to) => Math.Atan2(nodes[to].Y - nodes[from].Y, nodes[to].X - nodes[from].X);
            var around = adj.Select((s, i) => s.OrderBy(j => Angle(i, j)).ToList()).ToList();
            var used = new HashSet<(int, int)>();
            var loops = new List<List<Point2d>>();
            for (int u0 = 0; u0 < around.Count; u0++)
            {
                foreach (var v0 in around[u0])
                {
                    if (used.Contains((u0, v0))) continue;
                    var face = new List<Point2d>();
                    int u = u0, v = v0;
                    // Walking each edge to the next one clockwise around its end traces the faces
                    // counter-clockwise; the outer boundary comes out clockwise.
                    while (used.Add((u, v)))
                    {
                        face.Add(nodes[u]);
                        var list = around[v];
                        int w = list[(list.IndexOf(u) - 1 + list.Count) % list.Count];
                        u = v;
                        v = w;
                    }

                    face = face.Where((p, i) =>
                    {
                        var prev = face[(i - 1 + face.Count) % face.Count];
                        var next = face[(i + 1) % face.Count];
                        var e1 = p - prev;
                        var e2 = next - p;
                        return Math.Abs(e1.X * e2.Y - e1.Y * e2.X) > 1e-9 * e1.Length * e2.Length;
                    }).ToList();
                    double twiceArea = 0;
                    for (int i = 0; i < face.Count; i++)
                    {
                        var a = face[i];
                        var b = face[(i + 1) % face.Count];
                        twiceArea += a.X * b.Y - b.X * a.Y;
                    }

                    if (face.Count >= 3 && twiceArea > 0) loops.Add(face);
                }
            }

            return loops;
        }
    }
}
