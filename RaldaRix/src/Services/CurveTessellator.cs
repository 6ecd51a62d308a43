/*
 * Turns one AutoCAD curve into a list of new straight Line entities that stay close to the curve
 * within a chord-error tolerance. TessellateToLines picks a path by curve type: a line is copied,
 * arcs and Polyline entities are split by angle, and any other curve becomes one start-to-end
 * chord. Arc entities and bulged polyline segments both choose an angular step from the radius and
 * the tolerance, using the sagitta relation. Failures are caught, so callers get a list that may
 * be partial or hold only a chord, and no exception reaches them.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    internal static class CurveTessellator
    {
        /// <summary>
        /// Every returned line is constructed here rather than taken from the input, so the caller
        /// owns the lines. A null curve gives an empty list.
        /// </summary>
        public static List<Line> TessellateToLines(Curve curve, double maxChordError)
        {
            var result = new List<Line>();
            if (curve == null) return result;
            // A zero or negative tolerance is raised to 1e-6, so the step formulas below always
            // work with a positive tolerance.
            double err = Math.Max(maxChordError, 1e-6);
            try
            {
                switch (curve)
                {
                    // Copying the endpoints into a fresh Line keeps the source entity out of the
                    // result.
                    case Line ln:
                        result.Add(new Line(ln.StartPoint, ln.EndPoint));
                        return result;
                    case Arc arc:
                        TessellateArc(arc, err, result);
                        return result;
                    case Polyline pl:
                        TessellatePolyline(pl, err, result);
                        return result;
                    // A curve type without its own case is reduced to its straight chord. When its
                    // ends coincide within a tenth of the tolerance, as for a curve that closes on
                    // itself, nothing is added.
                    default:
                        try
                        {
                            var sp = curve.StartPoint;
                            var ep = curve.EndPoint;
                            if (sp.DistanceTo(ep) > err * 0.1)
                                result.Add(new Line(sp, ep));
                        }
                        catch { }
                        return result;
                }
            }
            catch
            {
                // Reached when splitting throws. Lines added before the failure stay in the list
                // and a start-to-end chord is appended after them. If even that fails, the list is
                // returned as it is.
                try { result.Add(new Line(curve.StartPoint, curve.EndPoint)); } catch { }
            }
            return result;
        }

        /// <summary>
        /// Appends lines along the arc from its start point, joining each new point to the previous
        /// one so the pieces meet end to end. A radius below 1e-12 adds nothing.
        /// </summary>
        private static void TessellateArc(Arc arc, double maxChordError, List<Line> result)
        {
            double r = arc.Radius;
            if (r < 1e-12) return;
            double sweep = arc.EndAngle - arc.StartAngle;
            // An EndAngle below StartAngle means the arc passes through angle zero, and adding 2π
            // gives the true counter-clockwise sweep. Equal angles give a zero sweep, and then no
            // lines are added.
            if (sweep < 0) sweep += 2.0 * Math.PI;
            if (sweep < 1e-12) return;
            // A chord spanning angle θ on radius r lies r(1 − cos(θ/2)) inside the arc, so solving
            // for tolerance e gives θ = 2·acos((r − e)/r). Example: r = 10 and e = 0.1 give
            // acos(0.99) ≈ 0.1415, so the step is about 0.283 rad and a 90° sweep (1.571 rad)
            // needs ceil(5.55) = 6 segments. The clamp keeps the acos argument in range when e
            // exceeds 2r.
            double stepAngle = 2.0 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, (r - maxChordError) / r)));
            // When the step comes out NaN or below 1e-6, the whole sweep is used as one step, so
            // the two-segment minimum below sets the count.
            if (double.IsNaN(stepAngle) || stepAngle < 1e-6)
                stepAngle = sweep;
            int segs = Math.Max(2, (int)Math.Ceiling(sweep / stepAngle));
            var prev = arc.StartPoint;
            // Arc angles are measured in the arc's own plane, so points are mapped out of it.
            Matrix3d toWorld = Matrix3d.PlaneToWorld(arc.Normal);
            // The loop starts at i = 1 because the start point is already held in prev, and i =
            // segs lands exactly on the end of the sweep.
            for (int i = 1; i <= segs; i++)
            {
                double t = (double)i / segs;
                double ang = arc.StartAngle + sweep * t;
                var p = arc.Center + new Vector3d(
                    r * Math.Cos(ang),
                    r * Math.Sin(ang),
                    0.0).TransformBy(toWorld);
                result.Add(new Line(prev, p));
                prev = p;
            }
        }

        /// <summary>
        /// Walks the vertices in order. Segment i runs from vertex i to vertex i + 1 and takes its
        /// shape from the bulge stored at vertex i.
        /// </summary>
        private static void TessellatePolyline(Polyline pl, double maxChordError, List<Line> result)
        {
            for (int i = 0; i < pl.NumberOfVertices - 1; i++)
            {
                var p0 = pl.GetPoint3dAt(i);
                var p1 = pl.GetPoint3dAt(i + 1);
                double bulge = pl.GetBulgeAt(i);
                // A bulge below 1e-8 counts as straight. Straight segments shorter than 1e-9 are
                // dropped, which removes repeated vertices.
                if (Math.Abs(bulge) < 1e-8)
                {
                    if (p0.DistanceTo(p1) > 1e-9)
                        result.Add(new Line(p0, p1));
                    continue;
                }

                foreach (var ln in ApproximateBulgedSegment(p0, p1, bulge, maxChordError))
                    result.Add(ln);
            }

            // A closed polyline has one more segment, from the last vertex back to the first, and
            // it uses the last vertex's bulge. It is handled the same way as the inner segments.
            if (pl.Closed && pl.NumberOfVertices > 1)
            {
                var last = pl.NumberOfVertices - 1;
                var p0 = pl.GetPoint3dAt(last);
                var p1 = pl.GetPoint3dAt(0);
                double bulge = pl.GetBulgeAt(last);
                if (Math.Abs(bulge) < 1e-8)
                {
                    if (p0.DistanceTo(p1) > 1e-9)
                        result.Add(new Line(p0, p1));
                }
                else
                {
                    foreach (var ln in ApproximateBulgedSegment(p0, p1, bulge, maxChordError))
                        result.Add(ln);
                }
            }
        }

        /// <summary>
        /// The bulge is the tangent of a quarter of the included angle, so θ = 4·atan(bulge) and
        /// its sign gives the turning direction. The center lies on the chord's left perpendicular,
        /// at chord·(1 − b²)/(4b) from the midpoint.
        /// </summary>
        private static IEnumerable<Line> ApproximateBulgedSegment(Point3d startPoint, Point3d endPoint, double bulge, double maxChordError)
        {
            var list = new List<Line>();
            Vector3d diff = endPoint - startPoint;
            double chordLength = diff.Length;
            // A zero-length chord or a zero bulge returns the chord itself as one line, even when
            // that line has zero length.
            if (chordLength < 1e-9 || Math.Abs(bulge) < 1e-9)
            {
                list.Add(new Line(startPoint, endPoint));
                return list;
            }

            try
            {
                double theta = 4.0 * Math.Atan(bulge);
                Point3d mid = new Point3d(
                    (startPoint.X + endPoint.X) * 0.5,
                    (startPoint.Y + endPoint.Y) * 0.5,
                    (startPoint.Z + endPoint.Z) * 0.5);
                Vector3d dir = diff / chordLength;
                Vector3d perp = new Vector3d(-dir.Y, dir.X, 0.0);
                // Example: bulge 1 is a semicircle. The offset is zero, so the center is the chord
                // midpoint, and a chord of 10 gives radius 5 and θ = π.
                double centerOffset = chordLength * (1.0 - bulge * bulge) / (4.0 * bulge);
                Point3d center = mid + perp * centerOffset;
                double radius = center.DistanceTo(startPoint);
                if (radius < 1e-9 || double.IsNaN(radius) || double.IsInfinity(radius))
                {
                    list.Add(new Line(startPoint, endPoint));
                    return list;
                }

                double stepAngle = 2.0 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, (radius - maxChordError) / radius)));
                if (double.IsNaN(stepAngle) || stepAngle < 1e-6)
                    stepAngle = Math.Abs(theta);

                // At least three segments are used, and never fewer than one per 10° of arc.
                // Continuing the example with tolerance 0.1: acos(0.98) ≈ 0.200 gives a step of
                // about 0.40 rad and 8 segments, but π / (π/18) = 18, so 18 segments are made.
                int segCount = Math.Max(3, (int)Math.Ceiling(Math.Abs(theta) / stepAngle));
                segCount = Math.Max(segCount, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 18.0))); // at least ~10°

                // Points are placed in the XY plane around the center and keep the start point's
                // Z. The angle grows by θ·i/segCount, which is negative for a negative bulge, so
                // the walk then turns clockwise.
                double startAngle = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
                Point3d prev = startPoint;
                for (int i = 1; i <= segCount; i++)
                {
                    double t = (theta * i) / segCount;
                    double ang = startAngle + t;
                    Point3d p = new Point3d(
                        center.X + radius * Math.Cos(ang),
                        center.Y + radius * Math.Sin(ang),
                        startPoint.Z);
                    list.Add(new Line(prev, p));
                    prev = p;
                }
            }
            catch
            {
                // On any failure the partial lines are discarded and the plain chord is returned
                // instead.
                list.Clear();
                list.Add(new Line(startPoint, endPoint));
            }

            return list;
        }
    }
}
