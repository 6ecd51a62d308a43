/*
 * Merges LINE entities whose endpoints touch within a tolerance into chains, simplifies each
 * chain, and returns them as polylines or lines after the untouched non-line entities.
 * ChainLinesToPolylines first clusters every line endpoint into shared points, then grows a chain
 * from each unused line forward and backward through those clusters, consuming each line once.
 * Each finished chain then passes through DedupVertices, RemoveTinyEdges and MergeColinear in that
 * order, all driven by one CleanupOptions instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix
{
    public static class VectorCleanup
    {
        public class CleanupOptions
        {
            /// <summary>
            /// Zero, the default, skips RemoveTinyEdges entirely; a positive value drops vertices
            /// closer than this to the previous kept vertex.
            /// </summary>
            public double MinSegLen { get; set; }
            /// <summary>
            /// Used as the endpoint clustering radius, as the point tolerance when attaching lines
            /// and detecting closure, and, halved, as the duplicate-vertex distance.
            /// </summary>
            public double JoinTol { get; set; } = 1.0;     // endpoints within 1 drawing unit are “the same”
            /// <summary>
            /// MergeColinear converts this to radians; at 2 degrees a vertex survives only if its
            /// turn lies between about 0.035 and π−0.035 radians.
            /// </summary>
            public double AngleTolDeg { get; set; } = 2.0;     // collinear if turn < this many degrees
            public bool PreferPolylines { get; set; } = true;  // emit LWPOLYLINE instead of many LINEs
        }

        /// <summary>
        /// Connect LINE pieces that share endpoints, remove degenerate/colinear vertices,
        /// and (optionally) emit true polylines.
        /// Keeps non-line items (polylines/arcs/circles/text) untouched.
        /// </summary>
        public static List<VectorEntity> ChainLinesToPolylines(IEnumerable<VectorEntity> entities, CleanupOptions opt)
        {
            var lines = entities.Where(e => e.Kind == EntityKind.Line).ToList();
            var others = entities.Where(e => e.Kind != EntityKind.Line).ToList();

            // Point helper
            Point2d P(double x, double y) => new Point2d(x, y);

            // Build endpoint clusters:
            // gather all points, cluster them by JoinTol, then walk the graph.
            var allPts = new List<Point2d>();
            // Keys are indexes into allPts; each value lists the lines with an endpoint in that
            // cluster, paired with whether it is the line's start.
            var ptToLine = new Dictionary<int, List<Tuple<int, bool>>>(); // pointIndex -> list of (lineIdx, isStart)

            // Returns the cluster index for p, opening a new cluster at p when none lies within
            // tol; a cluster keeps the position of its first point, and later points are not
            // averaged in.
            int AddOrGet(List<Point2d> pts, Point2d p, double tol)
            {
                int idx = FindNear(pts, p, tol);
                if (idx >= 0) return idx;
                pts.Add(p);
                return pts.Count - 1;
            }
            // Linear scan that returns the first stored point within tol in insertion order, not
            // necessarily the nearest, or -1 when none matches.
            int FindNear(List<Point2d> pts, Point2d p, double tol)
            {
                for (int i = 0; i < pts.Count; i++)
                    if (pts[i].GetDistanceTo(p) <= tol) return i;
                return -1;
            }

            // First pass: index endpoints (cluster by tolerance)
            for (int i = 0; i < lines.Count; i++)
            {
                var L = lines[i];
                var A = P(L.X1, L.Y1);
                var B = P(L.X2, L.Y2);
                int ia = AddOrGet(allPts, A, opt.JoinTol);
                int ib = AddOrGet(allPts, B, opt.JoinTol);
                if (!ptToLine.TryGetValue(ia, out var listA)) ptToLine[ia] = listA = new List<Tuple<int, bool>>();
                if (!ptToLine.TryGetValue(ib, out var listB)) ptToLine[ib] = listB = new List<Tuple<int, bool>>();
                listA.Add(Tuple.Create(i, true));   // this line uses A as StartPoint
                listB.Add(Tuple.Create(i, false));    // this line uses B as EndPoint
            }

            // Walk chains
            var used = new bool[lines.Count];
            var outLines = new List<VectorEntity>();

            // Each line lands in exactly one chain, as seed or as an attached piece, because used
            // is set on both paths and never cleared.
            for (int i = 0; i < lines.Count; i++)
            {
                if (used[i]) continue;
                var chain = new List<Point2d>();
                var start = lines[i];

                // start new chain
                used[i] = true;
                var S = P(start.X1, start.Y1);
                var E = P(start.X2, start.Y2);
                chain.Add(S); chain.Add(E);

                // extend forward
                var tip = E;
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    int ptIdx = FindNear(allPts, tip, opt.JoinTol);
                    if (ptIdx >= 0 && ptToLine.TryGetValue(ptIdx, out var touches))
                    {
                        foreach (var pair in touches)
                        {
                            int li = pair.Item1;
                            if (used[li]) continue;
                            var L = lines[li];
                            var A = P(L.X1, L.Y1);
                            var B = P(L.X2, L.Y2);
                            // attach from whichever end matches tip
                            if (A.IsEqualTo(tip, new Tolerance(opt.JoinTol, opt.JoinTol))) { chain.Add(B); tip = B; used[li] = true; grew = true; break; }
                            if (B.IsEqualTo(tip, new Tolerance(opt.JoinTol, opt.JoinTol))) { chain.Add(A); tip = A; used[li] = true; grew = true; break; }
                        }
                    }
                }

                // extend backward
                var head = S;
                grew = true;
                while (grew)
                {
                    grew = false;
                    int ptIdx = FindNear(allPts, head, opt.JoinTol);
                    if (ptIdx >= 0 && ptToLine.TryGetValue(ptIdx, out var touches))
                    {
                        foreach (var pair in touches)
                        {
                            int li = pair.Item1;
                            if (used[li]) continue;
                            var L = lines[li];
                            var A = P(L.X1, L.Y1);
                            var B = P(L.X2, L.Y2);
                            if (A.IsEqualTo(head, new Tolerance(opt.JoinTol, opt.JoinTol))) { chain.Insert(0, B); head = B; used[li] = true; grew = true; break; }
                            if (B.IsEqualTo(head, new Tolerance(opt.JoinTol, opt.JoinTol))) { chain.Insert(0, A); head = A; used[li] = true; grew = true; break; }
                        }
                    }
                }

                // Clean the chain:
                // - drop consecutive duplicates within half of JoinTol
                // - drop segments shorter than MinSegLen
                // - collapse colinear leftovers (turn angle ~ 0 or ~180)
                var verts = VectorCleanup.DedupVertices(chain, opt.JoinTol * 0.5).ToList();
                if (opt.MinSegLen > 0)
                    verts = VectorCleanup.RemoveTinyEdges(verts, opt.MinSegLen);
                verts = VectorCleanup.MergeColinear(verts, opt.AngleTolDeg);

                // Emit polyline or individual lines
                if (opt.PreferPolylines && verts.Count >= 2)
                {
                    // A chain of three or more vertices whose ends meet within JoinTol is flagged
                    // closed, and the repeated end vertex stays in Vertices; four lines around a
                    // square give five vertices and Closed true.
                    bool closed = verts.Count > 2 && verts[0].IsEqualTo(verts[verts.Count - 1], new Tolerance(opt.JoinTol, opt.JoinTol));
                    // The output takes the seed line's layer; attached lines are not checked for
                    // layer.
                    outLines.Add(new VectorEntity
                    {
                        Kind = EntityKind.Polyline,
                        Layer = start.Layer,
                        Vertices = verts.Select(p => new[] { p.X, p.Y }).ToArray(),
                        Closed = closed
                    });
                }
                else
                {
                    // Also reached when cleanup left fewer than two vertices; the loop then runs
                    // zero times and that chain produces no entity.
                    for (int k = 0; k < verts.Count - 1; k++)
                    {
                        outLines.Add(new VectorEntity
                        {
                            Kind = EntityKind.Line,
                            Layer = start.Layer,
                            X1 = verts[k].X,
                            Y1 = verts[k].Y,
                            X2 = verts[k + 1].X,
                            Y2 = verts[k + 1].Y
                        });
                    }
                }
            }

            // Non-lines first, then the chained results
            others.AddRange(outLines);
            // Non-line entities come first in input order, followed by the chained results.
            return others;
        }

        /// <summary>
        /// Lazily skips any point within tol of the last yielded point, not the previous input
        /// point. Example with tol 0.5: (0,0), (0.3,0), (0.6,0) yields (0,0) and (0.6,0), because
        /// 0.3 ≤ 0.5 but 0.6 &gt; 0.5.
        /// </summary>
        public static IEnumerable<Point2d> DedupVertices(IEnumerable<Point2d> pts, double tol)
        {
            Point2d? last = null;
            foreach (var p in pts)
            {
                if (last.HasValue && p.GetDistanceTo(last.Value) <= tol)
                    continue;
                yield return p;
                last = p;
            }
        }

        /// <summary>
        /// Always keeps the first point, then keeps a point only if it is at least minLen from the
        /// last kept one; the last input point can therefore be dropped, and lists shorter than two
        /// are returned as the same instance.
        /// </summary>
        public static List<Point2d> RemoveTinyEdges(List<Point2d> pts, double minLen)
        {
            if (pts.Count < 2) return pts;
            var res = new List<Point2d> { pts[0] };
            for (int i = 1; i < pts.Count; i++)
                if (pts[i].GetDistanceTo(res[res.Count - 1]) >= minLen)
                    res.Add(pts[i]);
            return res;
        }

        public static List<Point2d> MergeColinear(List<Point2d> pts, double angleTolDeg)
        {
            if (pts.Count < 3) return pts;
            double tol = angleTolDeg * Math.PI / 180.0;
            var res = new List<Point2d> { pts[0] };

            // a is the last kept vertex, not pts[i-1], so turns are measured from the previous
            // kept corner. Example at 2°: (0,0), (10,0), (20,0.1) turn by about 0.01 rad, so
            // (10,0) is dropped.
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var a = res[res.Count - 1];
                var b = pts[i];
                var c = pts[i + 1];
                var v1 = new Vector2d(b.X - a.X, b.Y - a.Y);
                var v2 = new Vector2d(c.X - b.X, c.Y - b.Y);
                double ang = Math.Abs(v1.GetAngleTo(v2)); // 0..π
                // A turn near π means the path doubles back; such vertices are dropped as well.
                if (Math.Abs(ang) >= tol && Math.Abs(Math.PI - ang) >= tol) // keeps real corners
                    res.Add(b);
            }
            // First and last points are always kept.
            res.Add(pts[pts.Count - 1]);
            return res;
        }
    }
}
