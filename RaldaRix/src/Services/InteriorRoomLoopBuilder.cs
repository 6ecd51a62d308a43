/*
 * Produces closed room outlines set in from the wall centerlines. Each interior face of the graph
 * is moved in by half the interior wall thickness, giving polylines that follow the inner faces of
 * the surrounding walls. Nothing is produced when the option is off or the thickness is near zero
 * or negative. Faces with fewer than three vertices are skipped.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    internal static class InteriorRoomLoopBuilder
    {
        public static List<Polyline> BuildInteriorRoomLoops(WallGraph graph, DoubleLineOptions options)
        {
            var polylines = new List<Polyline>();
            if (!options.IncludeInteriorRoomLoops)
                return polylines;

            var faces = graph.GetInteriorFaces();
            double offset = options.InteriorThickness * 0.5;
            if (offset < 1e-9)
                return polylines;

            foreach (var f in faces)
            {
                var poly = f.BoundaryVertices;
                if (poly.Count < 3)
                    continue;
                var inner = OffsetPolygonInward(poly, offset);
                if (inner == null || inner.Count < 3)
                    continue;
                var pl = new Polyline();
                // Each vertex becomes a straight polyline vertex, with zero bulge and zero widths,
                // built from its X and Y; Z is dropped.
                for (int i = 0; i < inner.Count; i++)
                    pl.AddVertexAt(i, new Point2d(inner[i].X, inner[i].Y), 0, 0, 0);
                pl.Closed = true;
                polylines.Add(pl);
            }

            return polylines;
        }

        /// <summary>
        /// Moves each side d to its left, which points inward for a counter-clockwise boundary, and
        /// places each new vertex where the shifted incoming and outgoing sides cross. Example: the
        /// square (0,0),(10,0),(10,10),(0,10) with d = 0.1 gives (9.9, 0.1) at the corner (10,0).
        /// Collinear sides do not cross, so that vertex is simply offset along the outgoing side's
        /// normal.
        /// </summary>
        private static List<Point3d> OffsetPolygonInward(IReadOnlyList<Point3d> poly, double d)
        {
            int n = poly.Count;
            if (n < 3)
                return null;

            var list = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                var prev = poly[(i - 1 + n) % n];
                var cur = poly[i];
                var next = poly[(i + 1) % n];
                var t0 = (cur - prev).GetNormal();
                var t1 = (next - cur).GetNormal();
                var l0 = DoubleLineGeometry2D.UnitPerpendicularLeft(t0);
                var l1 = DoubleLineGeometry2D.UnitPerpendicularLeft(t1);
                var pA = new Point3d(prev.X + l0.X * d, prev.Y + l0.Y * d, prev.Z);
                var pB = new Point3d(cur.X + l1.X * d, cur.Y + l1.Y * d, cur.Z);
                if (!DoubleLineGeometry2D.TryIntersectFullLines(pA, t0, pB, t1, out var hit, 1e-9))
                    hit = new Point3d(cur.X + l1.X * d, cur.Y + l1.Y * d, cur.Z);
                list.Add(hit);
            }

            return list;
        }
    }
}
