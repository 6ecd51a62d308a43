// Stand-in for the product's web service: rooms found in the plain 2D geometry the plug-in sends
// (its ServerEntity records). Closed polylines are rooms; lines and open polylines whose ends meet
// within the gap tolerance form rooms where they close a loop. The server cannot reference the
// plug-in, so this is its own copy of the room finding the plug-in's RoomDetector does.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
        public double DistanceTo(Pt p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public JObject ToJson() => new JObject { ["x"] = X, ["y"] = Y };
    }

    public sealed class Room
    {
        /// <summary>Counter-clockwise, without a repeated closing vertex.</summary>
        public List<Pt> Vertices;
        public double Area;
        public Pt Centroid;
        /// <summary>A point inside the room: the centroid, or on a concave room the middle of the widest inside stretch through it.</summary>
        public Pt LabelPoint;
        /// <summary>Direction of the longest edge, in radians; u runs along it and v across.</summary>
        public double AxisAngle;
        public double UMin, UMax, VMin, VMax;

        public Pt At(double u, double v)
        {
            double c = Math.Cos(AxisAngle), s = Math.Sin(AxisAngle);
            return new Pt(u * c - v * s, u * s + v * c);
        }

        public bool Contains(Pt p)
        {
            bool inside = false;
            for (int i = 0, j = Vertices.Count - 1; i < Vertices.Count; j = i++)
            {
                Pt a = Vertices[i], b = Vertices[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside;
        }
    }

    public static class RoomGeometry
    {
        public static List<Room> FindRooms(JArray entities, double tol)
        {
            var loops = new List<List<Pt>>();
            var segments = new List<(Pt A, Pt B)>();
            foreach (var e in (entities ?? new JArray()).OfType<JObject>())
            {
                var type = ((string)e["type"] ?? "").ToLowerInvariant();
                if (type == "line" && e["x1"] != null && e["y1"] != null && e["x2"] != null && e["y2"] != null)
                {
                    segments.Add((new Pt((double)e["x1"], (double)e["y1"]), new Pt((double)e["x2"], (double)e["y2"])));
                }
                else if (type == "polyline" && e["vertices"] is JArray verts)
                {
                    var pts = verts.OfType<JArray>().Where(v => v.Count >= 2).Select(v => new Pt((double)v[0], (double)v[1])).ToList();
                    bool endsMeet = pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol;
                    if (endsMeet) pts.RemoveAt(pts.Count - 1);
                    if (((bool?)e["closed"] == true || endsMeet) && pts.Count >= 3) loops.Add(pts);
                    else for (int i = 0; i + 1 < pts.Count; i++) segments.Add((pts[i], pts[i + 1]));
                }
            }

            loops.AddRange(FindLoops(segments, tol));
            var rooms = new List<Room>();
            foreach (var loop in loops)
            {
                var pts = SignedArea(loop) < 0 ? Enumerable.Reverse(loop).ToList() : loop;
                var area = SignedArea(pts);
                if (area <= tol * tol) continue;
                rooms.Add(Measure(pts, area));
            }
            return rooms;
        }

        private static double SignedArea(List<Pt> pts)
        {
            double acc = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt a = pts[i], b = pts[(i + 1) % pts.Count];
                acc += a.X * b.Y - b.X * a.Y;
            }
            return acc * 0.5;
        }

        private static Room Measure(List<Pt> pts, double area)
        {
            double cx = 0, cy = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt a = pts[i], b = pts[(i + 1) % pts.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }

            var room = new Room { Vertices = pts, Area = area, Centroid = new Pt(cx / (6 * area), cy / (6 * area)) };
            int longest = Enumerable.Range(0, pts.Count).OrderByDescending(i => pts[i].DistanceTo(pts[(i + 1) % pts.Count])).First();
            Pt p0 = pts[longest], p1 = pts[(longest + 1) % pts.Count];
            room.AxisAngle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
            // Same axis either way along the edge: kept within (-90°, 90°].
            if (room.AxisAngle > Math.PI / 2 + 1e-12) room.AxisAngle -= Math.PI;
            if (room.AxisAngle <= -Math.PI / 2 + 1e-12) room.AxisAngle += Math.PI;

            double c = Math.Cos(room.AxisAngle), s = Math.Sin(room.AxisAngle);
            var us = pts.Select(p => p.X * c + p.Y * s).ToList();
            var vs = pts.Select(p => -p.X * s + p.Y * c).ToList();
            room.UMin = us.Min(); room.UMax = us.Max(); room.VMin = vs.Min(); room.VMax = vs.Max();

            room.LabelPoint = room.Centroid;
            if (!room.Contains(room.Centroid))
            {
                var xs = new List<double>();
                double y = room.Centroid.Y;
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    Pt a = pts[i], b = pts[j];
                    if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
                xs.Sort();
                double best = -1;
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    if (xs[i + 1] - xs[i] <= best) continue;
                    best = xs[i + 1] - xs[i];
                    room.LabelPoint = new Pt((xs[i] + xs[i + 1]) * 0.5, y);
                }
            }
            return room;
        }

        /// <summary>
        /// Ends within tol become one node and an end lying on another segment splits it (a T
        /// junction). Dangling chains are pruned, so an open chain gives no loop. Each bounded face
        /// of what remains is one loop, counter-clockwise, without collinear vertices.
        /// </summary>
        private static List<List<Pt>> FindLoops(List<(Pt A, Pt B)> segments, double tol)
        {
            var nodes = new List<Pt>();
            int NodeOf(Pt p)
            {
                for (int i = 0; i < nodes.Count; i++) if (nodes[i].DistanceTo(p) <= tol) return i;
                nodes.Add(p);
                return nodes.Count - 1;
            }

            var raw = segments.Select(s => (NodeOf(s.A), NodeOf(s.B))).ToList();
            var adj = nodes.Select(_ => new HashSet<int>()).ToList();
            foreach (var (a, b) in raw)
            {
                double dx = nodes[b].X - nodes[a].X, dy = nodes[b].Y - nodes[a].Y, len2 = dx * dx + dy * dy;
                if (len2 <= tol * tol) continue;
                double Along(int k) => ((nodes[k].X - nodes[a].X) * dx + (nodes[k].Y - nodes[a].Y) * dy) / len2;
                double Off(int k) => Math.Abs((nodes[k].X - nodes[a].X) * dy - (nodes[k].Y - nodes[a].Y) * dx) / Math.Sqrt(len2);
                var chain = Enumerable.Range(0, nodes.Count)
                    .Where(k => k != a && k != b && Along(k) > 0 && Along(k) < 1 && Off(k) <= tol)
                    .OrderBy(Along).Prepend(a).Append(b).ToList();
                for (int i = 0; i + 1 < chain.Count; i++)
                {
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

            var around = adj.Select((set, i) => set.OrderBy(j => Math.Atan2(nodes[j].Y - nodes[i].Y, nodes[j].X - nodes[i].X)).ToList()).ToList();
            var used = new HashSet<(int, int)>();
            var loops = new List<List<Pt>>();
            for (int u0 = 0; u0 < around.Count; u0++)
            {
                foreach (var v0 in around[u0])
                {
                    var face = new List<Pt>();
                    // Turning to the next edge clockwise at each end traces bounded faces
                    // counter-clockwise and the outer boundary clockwise.
                    for (int u = u0, v = v0; used.Add((u, v));)
                    {
                        face.Add(nodes[u]);
                        var list = around[v];
                        int w = list[(list.IndexOf(u) - 1 + list.Count) % list.Count];
                        u = v;
                        v = w;
                    }

                    face = face.Where((p, i) =>
                    {
                        Pt prev = face[(i - 1 + face.Count) % face.Count], next = face[(i + 1) % face.Count];
                        double ax = p.X - prev.X, ay = p.Y - prev.Y, bx = next.X - p.X, by = next.Y - p.Y;
                        return Math.Abs(ax * by - ay * bx) > 1e-9 * Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
                    }).ToList();
                    if (face.Count >= 3 && SignedArea(face) > 0) loops.Add(face);
                }
            }
            return loops;
        }
    }
}
