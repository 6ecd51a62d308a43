/*
 * Geometry helpers for AutoCAD closed lightweight polylines: finding them in a model space block,
 * measuring area, centroid and principal axes, testing points and rectangles for containment,
 * moving vertices toward the centroid, and padding extents. Apart from the native Area property
 * that the area methods try first, the polygon math reads only vertex positions via GetPoint2dAt,
 * so arc bulges act as straight edges and Z is dropped. Centroid2D feeds Centroid,
 * GetPrincipalAxes, PrincipalAxisAngle and OffsetInside, while ContainsPoint backs
 * RectInsidePolygon and GetEntityExtentsInsidePolygon. The two enumerators are lazy and open
 * objects through the caller's transaction, so enumeration has to happen while that transaction is
 * still active.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Utility helpers for working with closed polylines in AutoCAD.
    /// </summary>
    public static class PolygonUtils
    {
        /// <summary>
        /// Enumerates all closed LWPolylines in the provided model space.
        /// </summary>
        public static IEnumerable<Polyline> GetClosedPolylines(Transaction tr, BlockTableRecord modelSpace)
        {
            // Because the method is an iterator, these argument checks run only when enumeration
            // starts, not when GetClosedPolylines is called.
            if (tr == null) { throw new ArgumentNullException(nameof(tr)); }
            if (modelSpace == null) { throw new ArgumentNullException(nameof(modelSpace)); }

            foreach (ObjectId objectId in modelSpace)
            {
                // Each model space object is opened read-only through tr; only lightweight
                // Polyline instances with Closed set pass, so Polyline2d and Polyline3d entities
                // are skipped.
                if (tr.GetObject(objectId, OpenMode.ForRead) is Entity ent &&
                    ent is Polyline poly &&
                    poly.Closed)
                {
                    yield return poly;
                }
            }
        }

        /// <summary>
        /// Calculates the area suitably for both convex and concave polygons.
        /// </summary>
        public static double AreaSafe(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }

            // A positive native Area is returned directly; a zero result or any exception falls
            // through to the vertex-based shoelace sum below.
            try
            {
                double area = poly.Area;
                if (area > 0.0)
                {
                    return Math.Abs(area);
                }
            }
            catch
            {
                // Some complex polylines may throw; fall back to manual calculation.
            }

            double acc = 0.0;
            int count = poly.NumberOfVertices;
            // Fewer than three vertices cannot enclose area, so 0 is returned without looping.
            if (count < 3)
            {
                return 0.0;
            }

            // Shoelace sum with the modulo wrapping the last vertex back to the first. For the
            // square (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4, 0, so acc is 8 and the area 4;
            // clockwise order gives -8, which Math.Abs absorbs.
            for (int i = 0; i < count; i++)
            {
                Point2d a = poly.GetPoint2dAt(i);
                Point2d b = poly.GetPoint2dAt((i + 1) % count);
                acc += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(acc) * 0.5;
        }

        /// <summary>
        /// Computes the centroid of a polygon using the shoelace formula.
        /// </summary>
        public static Point3d ComputeCentroid(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }

            var points = new Point2dCollection();
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                Point2d p = poly.GetPoint2dAt(i);
                points.Add(p);
            }

            // With no vertices the lower-left corner of the bounds is returned, or the origin when
            // bounds are unavailable.
            if (points.Count == 0)
            {
                return poly.Bounds.HasValue ? poly.Bounds.Value.MinPoint : Point3d.Origin;
            }

            double area2 = 0.0; // twice the signed area
            double cx = 0.0;
            double cy = 0.0;
            // Area-weighted polygon centroid: cx and cy accumulate the summed endpoint coordinates
            // of each edge weighted by its cross product, later divided by six times the signed
            // area.
            for (int i = 0; i < points.Count; i++)
            {
                Point2d a = points[i];
                Point2d b = points[(i + 1) % points.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                area2 += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }

            // After halving, area2 holds the signed area itself, which the 6A divisor below
            // expects.
            area2 *= 0.5;
            // One or two vertices, or collinear ones, make the cross terms cancel, so this
            // threshold also keeps the division below from blowing up.
            if (Math.Abs(area2) < 1e-9)
            {
                // Degenerate polygon, fall back to bounding box center.
                if (!poly.Bounds.HasValue)
                {
                    return Point3d.Origin;
                }
                var bounds = poly.Bounds.Value;
                return new Point3d((bounds.MinPoint.X + bounds.MaxPoint.X) * 0.5,
                                   (bounds.MinPoint.Y + bounds.MaxPoint.Y) * 0.5,
                                   0.0);
            }

            // Orientation does not matter, since reversing the vertices flips the sign of both the
            // sums and area2. For the square above, cx sums to 24 and area2 is 4, so cx = 24 / 24
            // = 1, likewise cy, giving (1, 1) with Z = 0.
            cx /= (6.0 * area2);
            cy /= (6.0 * area2);
            return new Point3d(cx, cy, 0.0);
        }

        /// <summary>
        /// Determines whether a point lies within a (possibly concave) polygon.
        /// </summary>
        public static bool ContainsPoint(Polyline poly, Point3d point)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }

            // Even-odd ray casting: a ray from the point toward +X is checked against every edge,
            // and each crossing toggles inside.
            bool inside = false;
            double px = point.X;
            double py = point.Y;
            int count = poly.NumberOfVertices;
            if (count < 3)
            {
                return false;
            }

            // j trails i by one and starts at the last vertex, so the first pass tests the closing
            // edge from the last vertex to the first.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                Point2d pi = poly.GetPoint2dAt(i);
                Point2d pj = poly.GetPoint2dAt(j);

                // The strict > tests count an edge only when it straddles the ray's height,
                // treating a vertex exactly at that height as below it so a pass through a vertex
                // toggles once. For the square and point (1,1), the left edge crosses at X 0
                // (fails) and the right at X 2 (passes), giving true. A point on the left edge
                // reports inside, one on the right edge outside.
                bool intersects = ((pi.Y > py) != (pj.Y > py)) &&
                                  (px < (pj.X - pi.X) * (py - pi.Y) / ((pj.Y - pi.Y) == 0.0 ? 1e-12 : (pj.Y - pi.Y)) + pi.X);
                if (intersects)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Determines whether all four corners of the rectangle lie within the polygon.
        /// </summary>
        public static bool RectInsidePolygon(Polyline poly, Extents3d rect)
        {
            // Only the four corners are tested, in XY, each through ContainsPoint, which also
            // throws on a null poly; the && chain stops at the first corner outside.
            Point3d min = rect.MinPoint;
            Point3d max = rect.MaxPoint;
            Point3d p1 = new Point3d(min.X, min.Y, 0.0);
            Point3d p2 = new Point3d(max.X, min.Y, 0.0);
            Point3d p3 = new Point3d(max.X, max.Y, 0.0);
            Point3d p4 = new Point3d(min.X, max.Y, 0.0);

            return ContainsPoint(poly, p1) &&
                   ContainsPoint(poly, p2) &&
                   ContainsPoint(poly, p3) &&
                   ContainsPoint(poly, p4);
        }

        /// <summary>
        /// Enumerates entity extents for entities whose bounding box center falls within the polygon.
        /// </summary>
        public static IEnumerable<Extents3d> GetEntityExtentsInsidePolygon(Transaction tr, BlockTableRecord modelSpace, Polyline poly)
        {
            // Each entity with a bounding box is judged by the XY midpoint of that box, so an
            // entity partly outside still qualifies when its box center is inside; entities
            // without Bounds are skipped and the full 3D box is yielded.
            foreach (ObjectId id in modelSpace)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                {
                    continue;
                }

                if (!ent.Bounds.HasValue)
                {
                    continue;
                }

                Extents3d extents = ent.Bounds.Value;
                Point3d center = new Point3d((extents.MinPoint.X + extents.MaxPoint.X) * 0.5,
                                             (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5,
                                             0.0);
                if (ContainsPoint(poly, center))
                {
                    yield return extents;
                }
            }
        }

        /// <summary>
        /// Converts an Extents3d into Extents2d, discarding the Z component.
        /// </summary>
        public static Extents2d To2d(Extents3d extents3d) => new Extents2d(
            new Point2d(extents3d.MinPoint.X, extents3d.MinPoint.Y),
            new Point2d(extents3d.MaxPoint.X, extents3d.MaxPoint.Y));

        /// <summary>
        /// Computes the distance from a point to a line segment in 2D.
        /// </summary>
        public static double DistancePointToSegment2D(Point2d p, Point2d a, Point2d b)
        {
            // t is the fraction along ab of the perpendicular foot of p, clamped to [0, 1] so
            // points past either end measure to the nearer endpoint.
            Vector2d ab = b - a;
            Vector2d ap = p - a;
            double abLen2 = ab.LengthSqrd;
            // A segment with squared length below 1e-12 is treated as the single point a.
            if (abLen2 < 1e-12)
            {
                return ap.Length;
            }

            // For a (0,0), b (4,0), p (6,3): ap·ab = 24, abLen2 = 16, t = 1.5 clamps to 1, closest
            // is (4,0) and the distance is √13 ≈ 3.606.
            double t = Math.Max(0.0, Math.Min(1.0, ap.DotProduct(ab) / abLen2));
            Point2d closest = a + t * ab;
            return Math.Sqrt(Math.Pow(closest.X - p.X, 2) + Math.Pow(closest.Y - p.Y, 2));
        }

        /// <summary>
        /// Computes the 2D centroid of a (possibly concave) closed polyline.
        /// </summary>
        public static Point2d Centroid2D(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }

            var points = new List<Point2d>();
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                Point2d p = poly.GetPoint2dAt(i);
                points.Add(p);
            }

            // Unlike ComputeCentroid, an empty polyline here yields the bounds center rather than
            // its lower-left corner.
            if (points.Count == 0)
            {
                if (!poly.Bounds.HasValue)
                {
                    return Point2d.Origin;
                }
                Extents3d bnds = poly.Bounds.Value;
                return new Point2d((bnds.MinPoint.X + bnds.MaxPoint.X) * 0.5, (bnds.MinPoint.Y + bnds.MaxPoint.Y) * 0.5);
            }

            double area2 = 0.0;
            double cx = 0.0;
            double cy = 0.0;
            // Same area-weighted sum as ComputeCentroid, so the square example there also gives
            // (1, 1) here.
            for (int i = 0; i < points.Count; i++)
            {
                Point2d a = points[i];
                Point2d b = points[(i + 1) % points.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                area2 += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }

            area2 *= 0.5;
            if (Math.Abs(area2) < 1e-9)
            {
                // Degenerate; approximate with bounds center
                if (!poly.Bounds.HasValue)
                {
                    return Point2d.Origin;
                }
                var bounds = poly.Bounds.Value;
                return new Point2d((bounds.MinPoint.X + bounds.MaxPoint.X) * 0.5,
                                   (bounds.MinPoint.Y + bounds.MaxPoint.Y) * 0.5);
            }

            cx /= (6.0 * area2);
            cy /= (6.0 * area2);
            return new Point2d(cx, cy);
        }

        /// <summary>
        /// 3D variant of <see cref="Centroid2D(Polyline)"/>; Z = 0.
        /// </summary>
        public static Point3d Centroid(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }
            // Empty and degenerate polylines get Centroid2D's bounds-center fallbacks, with Z set
            // to 0.
            Point2d c2 = Centroid2D(poly);
            return new Point3d(c2.X, c2.Y, 0.0);
        }

        /// <summary>
        /// Ray‑casting point‑in‑polygon test in 2D; supports concave polygons.
        /// </summary>
        public static bool ContainsPoint2D(Polyline poly, Point2d point)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }
            bool inside = false;
            double px = point.X;
            double py = point.Y;
            int count = poly.NumberOfVertices;
            if (count < 3)
                return false;
            // Same even-odd test as ContainsPoint, including its edge behavior, but taking a
            // Point2d.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                Point2d pi = poly.GetPoint2dAt(i);
                Point2d pj = poly.GetPoint2dAt(j);
                bool intersects = ((pi.Y > py) != (pj.Y > py)) &&
                                  (px < (pj.X - pi.X) * (py - pi.Y) / ((pj.Y - pi.Y) == 0.0 ? 1e-12 : (pj.Y - pi.Y)) + pi.X);
                if (intersects)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Computes the absolute polygon area using the shoelace formula, compatible with concave polygons.
        /// </summary>
        public static double Area2D(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }
            // Prefer native AutoCAD area if available; fallback to shoelace.
            try
            {
                // Same approach as AreaSafe: positive native Area first, otherwise the shoelace
                // over vertices, with 0 for fewer than three vertices.
                double area = poly.Area;
                if (area > 0.0)
                    return area;
            }
            catch { }
            double acc = 0.0;
            int count = poly.NumberOfVertices;
            if (count < 3)
                return 0.0;
            for (int i = 0; i < count; i++)
            {
                Point2d pi = poly.GetPoint2dAt(i);
                Point2d pj = poly.GetPoint2dAt((i + 1) % count);
                acc += pi.X * pj.Y - pj.X * pi.Y;
            }
            return Math.Abs(acc) * 0.5;
        }

        /// <summary>
        /// Calculates the 2D principal axes (unit vectors) of the vertex distribution using its covariance.
        /// Returns the major axis first, followed by the minor axis.
        /// </summary>
        public static (Vector2d major, Vector2d minor) GetPrincipalAxes(Polyline poly)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }
            // Spread is measured around the area centroid, not the vertex mean, and every vertex
            // weighs the same regardless of edge length.
            Point2d centroid = Centroid2D(poly);

            var points = new List<Point2d>();
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                points.Add(poly.GetPoint2dAt(i));
            }
            if (points.Count < 3)
            {
                // Default cardinal directions.
                return (Vector2d.XAxis, Vector2d.YAxis);
            }

            double covarXX = 0.0;
            double covarXY = 0.0;
            double covarYY = 0.0;
            foreach (Point2d p in points)
            {
                double dx = p.X - centroid.X;
                double dy = p.Y - centroid.Y;
                covarXX += dx * dx;
                covarXY += dx * dy;
                covarYY += dy * dy;
            }

            // Dividing by the count gives population covariance; the eigenvector directions would
            // not change without it.
            int pointCount = points.Count;
            covarXX /= pointCount;
            covarXY /= pointCount;
            covarYY /= pointCount;

            // Eigenvalues of [[a, b], [b, c]] using trace/det.
            double trace = covarXX + covarYY;
            double det = covarXX * covarYY - covarXY * covarXY;
            // For a symmetric 2x2 matrix this equals (a - c)² + 4b², so only rounding can make it
            // negative; the clamp keeps Math.Sqrt from returning NaN.
            double discriminant = trace * trace - 4.0 * det;
            if (discriminant < 0.0)
            {
                discriminant = 0.0;
            }
            double sqrtDisc = Math.Sqrt(discriminant);
            // lambdaMajor is at least lambdaMinor since sqrtDisc is non-negative; they are equal
            // only for isotropic spread, which sends the code to the else branch.
            double lambdaMajor = 0.5 * (trace + sqrtDisc);
            double lambdaMinor = 0.5 * (trace - sqrtDisc);

            Vector2d major;
            Vector2d minor;
            if (lambdaMajor > lambdaMinor)
            {
                // With no cross term the matrix is diagonal and the larger variance wins: the
                // rectangle (0,0),(4,0),(4,2),(0,2) about (2,1) has covarXX 4 and covarYY 1, so
                // major is X.
                if (Math.Abs(covarXY) < 1e-12)
                {
                    major = covarXX > covarYY ? Vector2d.XAxis : Vector2d.YAxis;
                }
                else
                {
                    // (λ - c, b) is an eigenvector of [[a, b], [b, c]] because (λ - a)(λ - c) =
                    // b²; since lambdaMajor is mathematically at least covarYY, its X part is
                    // non-negative.
                    Vector2d candidate = new Vector2d(lambdaMajor - covarYY, covarXY);
                    double length = Math.Sqrt(candidate.X * candidate.X + candidate.Y * candidate.Y);
                    if (length > 1e-12)
                    {
                        major = new Vector2d(candidate.X / length, candidate.Y / length);
                    }
                    else
                    {
                        major = Vector2d.XAxis;
                    }
                }
                // The minor axis is the major one rotated 90° counterclockwise, keeping the pair
                // perpendicular.
                minor = new Vector2d(-major.Y, major.X);
            }
            else
            {
                // Reached for equal eigenvalues: the square (0,0),(2,0),(2,2),(0,2) gives covarXX
                // = covarYY = 1 and covarXY = 0, so minor is YAxis and major becomes (-1, 0).
                if (Math.Abs(covarXY) < 1e-12)
                {
                    minor = covarXX > covarYY ? Vector2d.XAxis : Vector2d.YAxis;
                }
                else
                {
                    Vector2d candidate = new Vector2d(lambdaMinor - covarYY, covarXY);
                    double length = Math.Sqrt(candidate.X * candidate.X + candidate.Y * candidate.Y);
                    if (length > 1e-12)
                    {
                        minor = new Vector2d(candidate.X / length, candidate.Y / length);
                    }
                    else
                    {
                        minor = Vector2d.YAxis;
                    }
                }
                major = new Vector2d(-minor.Y, minor.X);
            }

            return (major, minor);
        }

        /// <summary>
        /// Convenience accessor for the major axis angle in radians.
        /// </summary>
        public static double PrincipalAxisAngle(Polyline poly)
        {
            (Vector2d major, _) = GetPrincipalAxes(poly);
            // Atan2 returns a value in (-π, π]; an axis and its opposite describe the same line,
            // so the sign of major picks which angle is reported, for example π for the square
            // case above.
            return Math.Atan2(major.Y, major.X);
        }

        /// <summary>
        /// Produces a polygon shrunk inward toward its 2D centroid by <paramref name="offset"/> (model units).
        /// If <paramref name="offset"/> is 0, returns the original polygon. This is a simple scale-toward-centroid heuristic.
        /// </summary>
        public static Polyline OffsetInside(Polyline poly, double offset)
        {
            if (poly == null) { throw new ArgumentNullException(nameof(poly)); }
            // The same instance comes back for a zero offset and on failure, so callers cannot
            // assume they received a new Polyline.
            if (Math.Abs(offset) < 1e-12)
                return poly;
            try
            {
                // Each vertex slides along its ray from the centroid: positive offset pulls
                // inward, negative pushes outward, and a vertex nearer than offset crosses through
                // the centroid. Edges move less than offset: for the square with centroid (1,1)
                // and offset 0.5, vertex (0,0) moves to about (0.354, 0.354).
                Point2d centroid = Centroid2D(poly);
                // The result belongs to no database; only vertex positions and Closed are carried
                // over, with bulges and widths set to 0.
                var result = new Polyline();
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    Point2d p = poly.GetPoint2dAt(i);
                    Vector2d dir = p - centroid;
                    double len = dir.Length;
                    if (len > 1e-12)
                    {
                        Point2d moved = centroid + dir * (len - offset) / len;
                        result.AddVertexAt(i, moved, 0.0, 0.0, 0.0);
                    }
                    else
                    {
                        // A vertex sitting on the centroid has no direction to move along, so it
                        // is kept as is.
                        result.AddVertexAt(i, p, 0.0, 0.0, 0.0);
                    }
                }
                result.Closed = poly.Closed;
                return result;
            }
            catch
            {
                // Any exception while building the copy falls back to the untouched input.
                return poly;
            }
        }

        /// <summary>
        /// Creates a slightly inflated extents3D for spatial queries.
        /// </summary>
        public static Extents3d Inflate(Extents3d extents, double padding)
        {
            // Padding applies to all three axes; a negative value shrinks the box instead.
            return new Extents3d(
                new Point3d(extents.MinPoint.X - padding, extents.MinPoint.Y - padding, extents.MinPoint.Z - padding),
                new Point3d(extents.MaxPoint.X + padding, extents.MaxPoint.Y + padding, extents.MaxPoint.Z + padding));
        }
    }
}
