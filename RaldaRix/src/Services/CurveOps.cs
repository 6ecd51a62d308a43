/*
 * Produces offset copies of AutoCAD curves and then repairs the resulting network of straight
 * lines. OffsetBothSides and OffsetOneSide call GetOffsetCurves, and fall back to a hand-built
 * parallel line for a Line when that call throws. MiterCornersAndTrim runs a fixed sequence of
 * passes over the Line objects: it snaps corners, splits at crossings, projects endpoints onto
 * neighbours, extends ends, removes interior crossings and drops short bridging caps.
 * JoinColinearSegments and PruneDanglingStubs then merge touching collinear pieces and remove
 * short dead-end lines. Every intersection and distance-to-line test uses Cross2D, which ignores
 * Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    public static class CurveOps
    {
        /// <summary>
        /// Returns the offsets at +halfThickness first and then those at -halfThickness. A null
        /// curve gives an empty array. If either GetOffsetCurves call throws, any offsets already
        /// collected are dropped. A Line is then rebuilt with CreateParallelLines on both sides,
        /// and any other curve type gives an empty array.
        /// </summary>
        public static Curve[] OffsetBothSides(Curve curve, double halfThickness)
        {
            if (curve == null)
            {
                return new Curve[0];
            }

            try
            {
                List<Curve> result = new List<Curve>();
                foreach (Curve offset in curve.GetOffsetCurves(halfThickness))
                {
                    result.Add(offset);
                }

                foreach (Curve offset in curve.GetOffsetCurves(-halfThickness))
                {
                    result.Add(offset);
                }

                return result.ToArray();
            }
            catch
            {
                // Only straight lines have a manual fallback, because a parallel copy of a line is
                // just the line shifted along its normal.
                Line line = curve as Line;
                if (line != null)
                {
                    return CreateParallelLines(line, halfThickness).Concat(CreateParallelLines(line, -halfThickness)).ToArray();
                }

                return new Curve[0];
            }
        }

        /// <summary>
        /// Side.Left maps to a positive offset distance and any other Side value maps to a negative
        /// one. The same sign rule is used in the Line fallback, where a positive distance shifts
        /// the line to the left of its start-to-end direction.
        /// </summary>
        public static Curve[] OffsetOneSide(Curve curve, double thickness, Side side)
        {
            if (curve == null)
            {
                return new Curve[0];
            }

            try
            {
                double offset = side == Side.Left ? thickness : -thickness;
                DBObjectCollection result = curve.GetOffsetCurves(offset);
                List<Curve> output = new List<Curve>();
                foreach (Curve item in result)
                {
                    output.Add(item);
                }

                return output.ToArray();
            }
            catch
            {
                Line line = curve as Line;
                if (line != null)
                {
                    double offset = side == Side.Left ? thickness : -thickness;
                    return CreateParallelLines(line, offset);
                }

                return new Curve[0];
            }
        }

        /// <summary>
        /// Shifts the line along its XY normal. Example: (0,0)→(10,0) with offset 2 gives unit
        /// (1,0) and normal (0,2), so the result is (0,2)→(10,2). A negative offset gives the
        /// mirror image.
        /// </summary>
        private static Curve[] CreateParallelLines(Line line, double offset)
        {
            Vector3d direction = line.EndPoint - line.StartPoint;
            double length = direction.Length;
            // A zero-length line has no direction to build a normal from, so no copy is made.
            if (length < 1e-12)
            {
                return new Curve[0];
            }

            Vector3d unit = direction / length;
            // The normal is the direction turned 90° counterclockwise in the XY plane. Its Z is 0,
            // so the copy keeps the original Z values.
            Vector3d normal = new Vector3d(-unit.Y, unit.X, 0.0) * offset;
            Line offsetted = new Line(line.StartPoint + normal, line.EndPoint + normal);
            return new Curve[] { offsetted };
        }

        /// <summary>
        /// Null or empty input gives an empty list. Non-line curves pass through untouched. The
        /// Line objects belong to the caller and are edited in place, and lines that get split or
        /// removed are disposed. The order of the passes matters. Each later pass relies on the
        /// endpoints that the earlier passes have already moved.
        /// </summary>
        public static List<Curve> MiterCornersAndTrim(IList<Curve> curves, DoubleLineOptions options)
        {
            if (curves == null || curves.Count == 0)
            {
                return new List<Curve>();
            }

            List<Curve> inputCurves = curves.ToList();
            // Only lines take part in the clean-up. Splitting replaces entries in this list, so
            // its final content, not the input, is what gets returned.
            List<Line> lines = inputCurves.OfType<Line>().ToList();
            try
            {
                // Example: with JoinTol 0.002 and a multiplier of 10, snapTol = max(0.02, 0.01) =
                // 0.02. The 0.01 floor keeps snapping active when JoinTol is tiny.
                double snapTol = Math.Max(options.JoinTol * options.SnapToleranceMultiplier, 0.01);

                // Each unordered pair is snapped once, in list order. A line moved by an earlier
                // pair is seen in its moved form by later pairs.
                for (int i = 0; i < lines.Count; i++)
                {
                    for (int j = i + 1; j < lines.Count; j++)
                    {
                        SnapLinePairToIntersection(lines[i], lines[j], snapTol, options.JoinTol);
                    }
                }

                // Cuts lines where another segment crosses their interior, so that later passes
                // see junctions as endpoints.
                SplitLinesAtSegmentIntersections(lines, options.JoinTol);
                // Pulls stray endpoints onto the interior of nearby lines. That creates new
                // T-junctions, which the second split pass then cuts.
                ProjectEndpointsToInteriorJunctions(lines, snapTol, options.JoinTol);
                // Extends endpoints that stop just short of an intersection. This runs after
                // projection so it acts on the updated endpoints.
                RetrimEndpointsBeyondIntersections(lines, snapTol, options.JoinTol);
                SplitLinesAtSegmentIntersections(lines, options.JoinTol);
                // Any crossing still left in both interiors is trimmed away. This runs after the
                // splits so that only crossings the splits could not resolve remain.
                EnforceNoInteriorIntersections(lines, options.JoinTol);
                // Runs last, so that caps are judged against the final anchor lines.
                PruneCornerBridgeCaps(lines, options.JoinTol);
            }
            catch (Exception)
            {
            }

            // If any pass throws, the remaining passes are skipped and the lines as they stand at
            // that point are still returned.
            return RebuildCurveListPreservingNonLines(inputCurves, lines);
        }

        /// <summary>
        /// Non-line curves come first, in their original order, followed by the current lines. The
        /// output order can therefore differ from the input order.
        /// </summary>
        private static List<Curve> RebuildCurveListPreservingNonLines(
            IList<Curve> original,
            IReadOnlyList<Line> currentLines)
        {
            List<Curve> nonLines = original.Where(c => !(c is Line)).ToList();
            List<Curve> result = new List<Curve>(nonLines.Count + currentLines.Count);
            result.AddRange(nonLines);
            foreach (Line line in currentLines)
            {
                result.Add(line);
            }

            return result;
        }

        /// <summary>
        /// Greedily grows each line by merging neighbours that touch end to end on the same axis.
        /// Non-line curves are passed through in their place in the sequence. A null list gives an
        /// empty list, and a list of one curve gives a copy of it.
        /// </summary>
        public static List<Curve> JoinColinearSegments(List<Curve> curves, DoubleLineOptions options)
        {
            if (curves == null || curves.Count <= 1)
            {
                return curves?.ToList() ?? new List<Curve>();
            }

            List<Curve> remaining = curves.ToList();
            List<Curve> output = new List<Curve>();
            try
            {
                // Example: with JoinTol 0.001 and a multiplier of 2, the product 0.002 is raised
                // to the 0.005 floor.
                double mergeTol = Math.Max(options.JoinTol * options.ColinearMergeMultiplier, 0.005);
                while (remaining.Count > 0)
                {
                    Line anchor = remaining[0] as Line;
                    if (anchor == null)
                    {
                        // Non-line curves cannot be merged, so they are emitted as they are and
                        // removed from the work list.
                        output.Add(remaining[0]);
                        remaining.RemoveAt(0);
                        continue;
                    }

                    Line merged = anchor;
                    remaining.RemoveAt(0);
                    // After each successful merge the scan restarts from index 0, because the
                    // longer line may now reach pieces that were skipped earlier.
                    bool grew = true;
                    while (grew)
                    {
                        grew = false;
                        for (int i = 0; i < remaining.Count; i++)
                        {
                            Line candidate = remaining[i] as Line;
                            if (candidate == null)
                            {
                                continue;
                            }

                            // The T-junction check must see every line still in play, including
                            // the growing merged line. TryMergeLines uses this list to refuse
                            // merges where a crossing line ends at the joint.
                            List<Line> others = remaining.Concat(new[] { merged }).OfType<Line>().ToList();
                            if (TryMergeLines(merged, candidate, mergeTol, others, out Line combined))
                            {
                                // The line being replaced is disposed, and on the first merge that
                                // is the caller's anchor object. After a merge, only the new
                                // combined Line is valid.
                                merged.Dispose();
                                merged = combined;
                                remaining.RemoveAt(i);
                                grew = true;
                                break;
                            }
                        }
                    }

                    output.Add(merged);
                }
            }
            catch (Exception)
            {
                // On any exception the result is a copy of the input list, not a partial merge.
                output = curves.ToList();
            }

            return output;
        }

        /// <summary>
        /// Removes short lines that have exactly one endpoint touching other geometry. Lines with
        /// both ends touching, or neither end touching, are kept. Non-line curves and lines longer
        /// than maxStub are always kept.
        /// </summary>
        public static List<Curve> PruneDanglingStubs(List<Curve> curves, DoubleLineOptions options)
        {
            if (curves == null || curves.Count == 0)
            {
                return new List<Curve>();
            }

            try
            {
                // Example: with PruneStubLength 0.05, MinEdgeLength 0.04 and JoinTol 0.001, the
                // values are max(0.05, 0.08, 0.02), so maxStub is 0.08.
                double maxStub = Math.Max(options.PruneStubLength, Math.Max(options.MinEdgeLength * 2.0, options.JoinTol * 20.0));
                double touchTol = Math.Max(options.JoinTol * options.SnapToleranceMultiplier, 0.01);
                List<Curve> keep = new List<Curve>(curves.Count);

                foreach (Curve curve in curves)
                {
                    if (!(curve is Line line) || line.Length > maxStub)
                    {
                        keep.Add(curve);
                        continue;
                    }

                    bool startTouches = EndpointTouchesOtherGeometry(line.StartPoint, line, curves, touchTol);
                    bool endTouches = EndpointTouchesOtherGeometry(line.EndPoint, line, curves, touchTol);
                    // The exclusive-or is true only for a dead end. A line attached at both ends
                    // bridges geometry, and a line attached at neither end is a separate piece, so
                    // both of those stay.
                    if (startTouches ^ endTouches)
                    {
                        continue;
                    }

                    keep.Add(curve);
                }

                return keep;
            }
            catch (Exception)
            {
                return curves.ToList();
            }
        }

        /// <summary>
        /// Returns the angle in degrees, from 0 to 180, between the two start-to-end directions. It
        /// does not use intersectionPoint. The result depends on how each line is oriented: (1,0)
        /// against (0,1) gives 90, and (1,0) against (-1,0) gives 180. Non-lines, zero-length lines
        /// and exceptions give 0.
        /// </summary>
        public static double CalculateIntersectionAngle(Curve curve1, Curve curve2, Point3d intersectionPoint)
        {
            try
            {
                Line line1 = curve1 as Line;
                Line line2 = curve2 as Line;
                if (line1 == null || line2 == null)
                {
                    return 0.0;
                }

                Vector3d vector1 = line1.EndPoint - line1.StartPoint;
                Vector3d vector2 = line2.EndPoint - line2.StartPoint;
                if (vector1.Length < 1e-12 || vector2.Length < 1e-12)
                {
                    return 0.0;
                }

                // Rounding can push the cosine slightly outside [-1,1], where Math.Acos returns
                // NaN, so the value is clamped first.
                double dot = vector1.DotProduct(vector2) / (vector1.Length * vector2.Length);
                return Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot))) * 180.0 / Math.PI;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Joins the ends of two lines at the point where their infinite extensions meet. It tries
        /// moves of increasing reach, each under stricter conditions. tFirst and tSecond are
        /// computed once, before any move, so all the later tests judge the layout as it was on
        /// entry.
        /// </summary>
        private static void SnapLinePairToIntersection(Line first, Line second, double snapTolerance, double joinTol)
        {
            Vector3d f = (first.EndPoint - first.StartPoint).GetNormal();
            Vector3d s = (second.EndPoint - second.StartPoint).GetNormal();
            // Taking the absolute value of the dot product folds the angle into 0–90°, so pairs
            // within 2.5° of parallel, in either orientation, are left alone.
            double parallelDeg = Math.Acos(Math.Abs(Math.Max(-1.0, Math.Min(1.0, f.DotProduct(s))))) * 180.0 / Math.PI;
            if (parallelDeg < 2.5 || parallelDeg > 177.5)
            {
                return;
            }

            if (!TryGetLineIntersectionParameters(first, second, out Point3d intersection, out double tFirst, out double tSecond))
            {
                return;
            }

            double minLen = Math.Min(first.Length, second.Length);
            double reach = Math.Max(
                Math.Max(snapTolerance * 3.0, 0.02),
                Math.Min(minLen * 0.35, 0.12));

            // The first attempt moves whichever endpoint of each line lies within reach of the
            // intersection.
            bool movedFirst = MoveClosestEndpointTowards(first, intersection, reach);
            bool movedSecond = MoveClosestEndpointTowards(second, intersection, reach);

            // If the first line did not move but the intersection lies on or near the second line,
            // this allows a 25% longer reach.
            if (!movedFirst && IsPointNearSegment(second, intersection, snapTolerance))
            {
                MoveClosestEndpointTowards(first, intersection, reach * 1.25);
            }

            if (!movedSecond && IsPointNearSegment(first, intersection, snapTolerance))
            {
                MoveClosestEndpointTowards(second, intersection, reach * 1.25);
            }

            // This allows a longer reach when the intersection lies within reach along this line's
            // extension and close to the other segment.
            if (IsIntersectionReachable(first, tFirst, reach) && IsPointNearSegment(second, intersection, reach))
            {
                MoveClosestEndpointTowards(first, intersection, reach * 1.5);
            }

            if (IsIntersectionReachable(second, tSecond, reach) && IsPointNearSegment(first, intersection, reach))
            {
                MoveClosestEndpointTowards(second, intersection, reach * 1.5);
            }

            // T-junction case: the intersection is inside the second segment but clearly off the
            // first one, so the first line's end may travel up to twice the reach to meet it.
            const double within = 1e-4;
            if (tSecond > within && tSecond < 1.0 - within && (tFirst < -within || tFirst > 1.0 + within))
            {
                MoveClosestEndpointTowards(first, intersection, reach * 2.0);
            }

            if (tFirst > within && tFirst < 1.0 - within && (tSecond < -within || tSecond > 1.0 + within))
            {
                MoveClosestEndpointTowards(second, intersection, reach * 2.0);
            }

            // Any end that still stops short of the intersection is extended, up to trimCap.
            // Example: with reach 0.12 and JoinTol 0.001, trimCap = max(0.3, 0.025) = 0.3.
            double trimCap = Math.Max(reach * 2.5, joinTol * 25.0);
            TrimEndpointIfIntersectionBeyondSegment(first, tFirst, intersection, trimCap);
            TrimEndpointIfIntersectionBeyondSegment(second, tSecond, intersection, trimCap);
        }

        /// <summary>
        /// Despite the name, this moves an endpoint outward. A parameter above 1 means the
        /// intersection lies past EndPoint, and one below 0 means it lies before StartPoint. That
        /// end is moved onto the intersection only if it is within maxDistance. A parameter in
        /// [0,1] leaves the line unchanged.
        /// </summary>
        private static void TrimEndpointIfIntersectionBeyondSegment(
            Line line,
            double intersectionParam,
            Point3d intersection,
            double maxDistance)
        {
            if (line.Length < 1e-12)
            {
                return;
            }

            if (intersectionParam > 1.0)
            {
                if (line.EndPoint.DistanceTo(intersection) <= maxDistance)
                {
                    line.EndPoint = intersection;
                }

                return;
            }

            if (intersectionParam < 0.0)
            {
                if (line.StartPoint.DistanceTo(intersection) <= maxDistance)
                {
                    line.StartPoint = intersection;
                }
            }
        }

        /// <summary>
        /// Every ordered pair is tested, so each line's two endpoints are checked against every
        /// other line. Moves take effect immediately and are seen by the rest of the loop.
        /// </summary>
        private static void ProjectEndpointsToInteriorJunctions(
            List<Line> lines,
            double snapTolerance,
            double joinTol)
        {
            // capTol is compared against a 0–1 parameter, not a distance. With 0.02, the foot must
            // fall in the middle 96% of the other line, which keeps existing corners from being
            // treated as interior junctions.
            double capTol = Math.Max(0.02, joinTol * 8.0);
            double projectTol = Math.Max(snapTolerance * 6.0, joinTol * 40.0);
            double perpTol = Math.Max(joinTol * 15.0, snapTolerance * 0.35);

            foreach (Line line in lines)
            {
                foreach (Line other in lines)
                {
                    if (ReferenceEquals(line, other))
                    {
                        continue;
                    }

                    TryProjectEndpointOntoInterior(line, other, true, capTol, projectTol, perpTol);
                    TryProjectEndpointOntoInterior(line, other, false, capTol, projectTol, perpTol);
                }
            }
        }

        /// <summary>
        /// Moves one endpoint of line onto the perpendicular foot on other's interior. The foot
        /// must be within projectTol, and the point must also pass the perpendicular test below.
        /// </summary>
        private static void TryProjectEndpointOntoInterior(
            Line line,
            Line other,
            bool useStart,
            double capTol,
            double projectTol,
            double perpTol)
        {
            Point3d point = useStart ? line.StartPoint : line.EndPoint;
            if (!TryClosestPointOnSegmentInterior(other, point, capTol, out Point3d foot))
            {
                return;
            }

            double projDist = point.DistanceTo(foot);
            if (projDist > projectTol)
            {
                return;
            }

            double lineDist = DistancePointToInfiniteLine(other, point);
            // The move is refused only when the point is both farther than perpTol from other's
            // infinite line and farther than half perpTol from the foot.
            if (lineDist > perpTol && projDist > perpTol * 0.5)
            {
                return;
            }

            if (useStart)
            {
                line.StartPoint = foot;
            }
            else
            {
                line.EndPoint = foot;
            }
        }

        /// <summary>
        /// Projects the point onto the line's infinite extension and accepts the foot only when its
        /// parameter lies strictly inside (capTol, 1 − capTol). Zero-length lines and feet near
        /// either end fail.
        /// </summary>
        private static bool TryClosestPointOnSegmentInterior(
            Line line,
            Point3d point,
            double capTol,
            out Point3d foot)
        {
            foot = default(Point3d);
            Vector3d d = line.EndPoint - line.StartPoint;
            double len2 = d.DotProduct(d);
            if (len2 < 1e-12)
            {
                return false;
            }

            Vector3d w = point - line.StartPoint;
            double t = w.DotProduct(d) / len2;
            if (t <= capTol || t >= 1.0 - capTol)
            {
                return false;
            }

            foot = line.StartPoint + d * t;
            return true;
        }

        /// <summary>
        /// Gives the perpendicular XY distance from the point to the line's infinite extension. For
        /// a zero-length line it falls back to the plain distance to StartPoint.
        /// </summary>
        private static double DistancePointToInfiniteLine(Line line, Point3d point)
        {
            Vector3d d = line.EndPoint - line.StartPoint;
            if (d.Length < 1e-12)
            {
                return point.DistanceTo(line.StartPoint);
            }

            Vector3d w = point - line.StartPoint;
            return Math.Abs(Cross2D(d, w)) / d.Length;
        }

        /// <summary>
        /// Every ordered pair is visited, so each pair is processed twice. The second visit
        /// recomputes the intersection from any endpoints the first visit moved.
        /// </summary>
        private static void RetrimEndpointsBeyondIntersections(
            List<Line> lines,
            double snapTolerance,
            double joinTol)
        {
            // Example: with snapTol 0.02 and JoinTol 0.001, trimCap = max(0.1, 0.025) = 0.1.
            double trimCap = Math.Max(snapTolerance * 5.0, joinTol * 25.0);
            foreach (Line a in lines)
            {
                foreach (Line b in lines)
                {
                    if (ReferenceEquals(a, b))
                    {
                        continue;
                    }

                    if (!TryGetLineIntersectionParameters(a, b, out Point3d p, out double ta, out double tb))
                    {
                        continue;
                    }

                    TrimEndpointIfIntersectionBeyondSegment(a, ta, p, trimCap);
                    TrimEndpointIfIntersectionBeyondSegment(b, tb, p, trimCap);
                }
            }
        }

        /// <summary>
        /// Snaps the nearer endpoint onto point when it is within snapTolerance. On a tie
        /// StartPoint wins. Returns whether a move happened.
        /// </summary>
        private static bool MoveLineEndpointIfNear(Line line, Point3d point, double snapTolerance)
        {
            double startDist = line.StartPoint.DistanceTo(point);
            double endDist = line.EndPoint.DistanceTo(point);
            if (startDist <= snapTolerance && startDist <= endDist)
            {
                line.StartPoint = point;
                return true;
            }

            if (endDist <= snapTolerance)
            {
                line.EndPoint = point;
                return true;
            }

            return false;
        }

        /// <summary>
        /// If either endpoint is within maxDistance, the nearer one is moved, with StartPoint
        /// winning a tie. When only one endpoint is in range, that one is necessarily the nearer.
        /// </summary>
        private static bool MoveClosestEndpointTowards(Line line, Point3d point, double maxDistance)
        {
            double startDist = line.StartPoint.DistanceTo(point);
            double endDist = line.EndPoint.DistanceTo(point);
            if (startDist > maxDistance && endDist > maxDistance)
            {
                return false;
            }

            if (startDist <= endDist)
            {
                line.StartPoint = point;
                return true;
            }

            line.EndPoint = point;
            return true;
        }

        /// <summary>
        /// Solves p + r·t = q + s·u in XY for t, and returns false when the absolute cross product
        /// is below 1e-9.
        /// </summary>
        private static bool TryGetLineIntersection(Line first, Line second, out Point3d intersection)
        {
            intersection = Point3d.Origin;
            Point3d p = first.StartPoint;
            Vector3d r = first.EndPoint - first.StartPoint;
            Point3d q = second.StartPoint;
            Vector3d s = second.EndPoint - second.StartPoint;
            double cross = Cross2D(r, s);
            if (Math.Abs(cross) < 1e-9)
            {
                return false;
            }

            var t = Cross2D(q - p, s) / cross;
            intersection = p + r * t;
            return true;
        }

        /// <summary>
        /// Solves p + r·t = q + s·u, with both parameters measured along full segments (0 at start,
        /// 1 at end). Example: (0,0)→(10,0) and (5,-1)→(5,1) give cross = 20 and Cross2D(diff, s) =
        /// Cross2D(diff, r) = 10. Both parameters are 0.5, and the intersection is (5,0).
        /// </summary>
        private static bool TryGetLineIntersectionParameters(
            Line first,
            Line second,
            out Point3d intersection,
            out double firstParam,
            out double secondParam)
        {
            intersection = Point3d.Origin;
            firstParam = 0.0;
            secondParam = 0.0;

            Point3d p = first.StartPoint;
            Vector3d r = first.EndPoint - first.StartPoint;
            Point3d q = second.StartPoint;
            Vector3d s = second.EndPoint - second.StartPoint;

            double cross = Cross2D(r, s);
            // The cross product equals |r|·|s|·sin θ, so scaling the threshold by the lengths
            // turns it into a test on the angle alone (sin θ < 1e-9), whatever the segment sizes.
            double denominatorScale = Math.Max(1e-12, r.Length * s.Length);
            double parallelEpsilon = 1e-9 * denominatorScale;
            if (Math.Abs(cross) < parallelEpsilon)
            {
                return TryNearParallelSegmentIntersection(p, r, q, s, out intersection, out firstParam, out secondParam);
            }

            Vector3d diff = q - p;
            firstParam = Cross2D(diff, s) / cross;
            secondParam = Cross2D(diff, r) / cross;
            intersection = p + r * firstParam;
            return true;
        }

        /// <summary>
        /// For nearly parallel segments, returns the midpoint of their overlap when the segments
        /// lie close together. Separated or non-overlapping pairs give false.
        /// </summary>
        private static bool TryNearParallelSegmentIntersection(
            Point3d p,
            Vector3d r,
            Point3d q,
            Vector3d s,
            out Point3d intersection,
            out double firstParam,
            out double secondParam)
        {
            intersection = Point3d.Origin;
            firstParam = 0.0;
            secondParam = 0.0;

            double rLen = r.Length;
            double sLen = s.Length;
            if (rLen < 1e-12 || sLen < 1e-12)
            {
                return false;
            }

            // Only handle collinear / very close parallel pairs.
            double distFromPToQLine = Math.Abs(Cross2D(q - p, r)) / rLen;
            // The second start must lie within max(0.02, 1/10000 of the first's length) of the
            // first's infinite line.
            if (distFromPToQLine > Math.Max(0.02, rLen * 1e-4))
            {
                return false;
            }

            Vector3d unit = r / rLen;
            // Projects the second segment's ends onto the first's axis and clamps them to [0,
            // rLen]. Example: first (0,0)→(10,0) and second (6,0.01)→(14,0.01) give an overlap of
            // [6,10] and a center of 8. That yields an intersection at (8,0), firstParam 0.8 and
            // secondParam (2·8)/64 = 0.25.
            double d0 = (q - p).DotProduct(unit);
            double d1 = (q + s - p).DotProduct(unit);
            double lo = Math.Min(d0, d1);
            double hi = Math.Max(d0, d1);
            double overlapLo = Math.Max(0.0, lo);
            double overlapHi = Math.Min(rLen, hi);
            if (overlapLo > overlapHi)
            {
                return false;
            }

            double overlapCenter = (overlapLo + overlapHi) * 0.5;
            intersection = p + unit * overlapCenter;
            firstParam = overlapCenter / rLen;

            double sLen2 = s.DotProduct(s);
            if (sLen2 < 1e-20)
            {
                return false;
            }

            secondParam = (intersection - q).DotProduct(s) / sLen2;
            // secondParam is clamped to [0,1], so a near-parallel hit always counts as lying on
            // the second segment.
            secondParam = Math.Max(0.0, Math.Min(1.0, secondParam));
            return true;
        }

        /// <summary>
        /// Accepts points whose projection parameter lies in [-0.15, 1.15], and measures distance
        /// to the segment clamped to its ends. Example: on a 10-unit line, a point 1 unit past the
        /// end gives t = 1.1 and is measured from EndPoint. A point 2 units past gives t = 1.2 and
        /// is rejected even within tolerance.
        /// </summary>
        private static bool IsPointNearSegment(Line line, Point3d point, double tolerance)
        {
            Vector3d d = line.EndPoint - line.StartPoint;
            double len2 = d.DotProduct(d);
            if (len2 < 1e-12)
            {
                return false;
            }

            Vector3d w = point - line.StartPoint;
            double t = w.DotProduct(d) / len2;
            if (t < -0.15 || t > 1.15)
            {
                return false;
            }

            Point3d proj = line.StartPoint + d * Math.Max(0.0, Math.Min(1.0, t));
            return proj.DistanceTo(point) <= tolerance;
        }

        /// <summary>
        /// Merges only lines within about 2.56° of parallel (|cos| ≥ 0.999), with both of the
        /// second line's endpoints within tolerance of the first's infinite line. The result is a
        /// new Line spanning the two outermost points, and neither input is changed.
        /// </summary>
        private static bool TryMergeLines(
            Line first,
            Line second,
            double tolerance,
            IReadOnlyList<Line> allLines,
            out Line mergedLine)
        {
            mergedLine = null;
            Vector3d v1 = first.EndPoint - first.StartPoint;
            Vector3d v2 = second.EndPoint - second.StartPoint;
            if (v1.Length < 1e-12 || v2.Length < 1e-12)
            {
                return false;
            }

            Vector3d dir1 = v1.GetNormal();
            Vector3d dir2 = v2.GetNormal();
            if (Math.Abs(dir1.DotProduct(dir2)) < 0.999)
            {
                return false;
            }

            if (!IsPointNearInfiniteLine(first, second.StartPoint, tolerance)
                || !IsPointNearInfiniteLine(first, second.EndPoint, tolerance))
            {
                return false;
            }

            Point3d[] allPoints = { first.StartPoint, first.EndPoint, second.StartPoint, second.EndPoint };
            Vector3d axis = dir1;
            List<Point3d> ordered = allPoints.OrderBy(point => (point - Point3d.Origin).DotProduct(axis)).ToList();
            // The two middle points of the sorted four must nearly coincide, so only end-to-end
            // pairs merge. Example: 0–5 and 5–10 give a gap of 0 and merge into 0–10. 0–6 and 4–10
            // give a gap of 2, and 0–10 with 2–8 gives a gap of 6, so both are refused.
            if (ordered[1].DistanceTo(ordered[2]) > tolerance)
            {
                return false;
            }

            Point3d mergeMid = new Point3d(
                (ordered[1].X + ordered[2].X) * 0.5,
                (ordered[1].Y + ordered[2].Y) * 0.5,
                (ordered[1].Z + ordered[2].Z) * 0.5);
            // A line at an angle that ends at the joint marks a real junction, so those two pieces
            // are kept separate.
            if (HasPerpendicularLineEndingNear(allLines, first, second, mergeMid, tolerance * 4.0))
            {
                return false;
            }

            mergedLine = new Line(ordered[0], ordered[3]);
            return true;
        }

        /// <summary>
        /// Looks for any line other than a and b that is more than about 20° away from a's
        /// direction (|cos| ≤ 0.94) and has an endpoint within tol of the junction. Zero-length
        /// lines are ignored.
        /// </summary>
        private static bool HasPerpendicularLineEndingNear(
            IReadOnlyList<Line> allLines,
            Line a,
            Line b,
            Point3d junction,
            double tol)
        {
            Vector3d da = (a.EndPoint - a.StartPoint).GetNormal();
            foreach (Line other in allLines)
            {
                if (ReferenceEquals(other, a) || ReferenceEquals(other, b))
                {
                    continue;
                }

                Vector3d dt = (other.EndPoint - other.StartPoint);
                if (dt.Length < 1e-12)
                {
                    continue;
                }

                Vector3d ddir = dt.GetNormal();
                if (Math.Abs(ddir.DotProduct(da)) > 0.94)
                {
                    continue;
                }

                if (other.StartPoint.DistanceTo(junction) <= tol || other.EndPoint.DistanceTo(junction) <= tol)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits lines where segments meet inside them. Each split changes the list, so a pass
        /// stops at the first change and starts over, for at most 48 passes. Pieces shorter than
        /// minSegLen are then removed.
        /// </summary>
        private static void SplitLinesAtSegmentIntersections(List<Line> lines, double joinTol)
        {
            double paramMargin = 1e-5;
            double endpointParam = Math.Max(1e-4, joinTol * 0.25);
            double minSegLen = Math.Max(joinTol * 0.15, 1e-5);
            for (int pass = 0; pass < 48; pass++)
            {
                bool changed = false;
                for (int i = 0; i < lines.Count && !changed; i++)
                {
                    for (int j = i + 1; j < lines.Count && !changed; j++)
                    {
                        Line first = lines[i];
                        Line second = lines[j];
                        if (!TryGetLineIntersectionParameters(first, second, out Point3d p, out double ti, out double tj))
                        {
                            continue;
                        }

                        // Both parameters must lie on their segments, allowing a 1e-5 margin, so
                        // crossings of the infinite extensions are ignored here.
                        if (ti < -paramMargin || ti > 1.0 + paramMargin || tj < -paramMargin || tj > 1.0 + paramMargin)
                        {
                            continue;
                        }

                        bool firstCrossedMid = ti > endpointParam && ti < 1.0 - endpointParam;
                        bool secondCrossedMid = tj > endpointParam && tj < 1.0 - endpointParam;
                        // Both points are clamped to their segments and averaged. For a true
                        // crossing they coincide, and for near-parallel overlaps this keeps the
                        // split point on both lines.
                        Point3d q = PointOnSegmentAtParameter(first, ti);
                        Point3d r = PointOnSegmentAtParameter(second, tj);
                        Point3d mid = new Point3d(
                            (q.X + r.X) * 0.5,
                            (q.Y + r.Y) * 0.5,
                            (q.Z + r.Z) * 0.5);

                        if (firstCrossedMid && secondCrossedMid)
                        {
                            bool a = TrySplitLineAtPoint(lines, i, mid, minSegLen);
                            bool b = TrySplitLineAtPoint(lines, j, mid, minSegLen);
                            changed = a || b;
                        }
                        else if (firstCrossedMid)
                        {
                            changed = TrySplitLineAtPoint(lines, i, mid, minSegLen);
                        }
                        else if (secondCrossedMid)
                        {
                            changed = TrySplitLineAtPoint(lines, j, mid, minSegLen);
                        }
                    }
                }

                if (!changed)
                {
                    break;
                }
            }

            RemoveDegenerateLines(lines, minSegLen);
        }

        private static Point3d PointOnSegmentAtParameter(Line line, double t)
        {
            Vector3d d = line.EndPoint - line.StartPoint;
            return line.StartPoint + d * Math.Max(0.0, Math.Min(1.0, t));
        }

        /// <summary>
        /// Replaces lines[index] with the piece from StartPoint to the split point, and appends the
        /// remaining piece to the end so later iterations also visit it. The split point is first
        /// projected onto the line.
        /// </summary>
        private static bool TrySplitLineAtPoint(List<Line> lines, int index, Point3d splitPoint, double minSegLen)
        {
            Line source = lines[index];
            Vector3d d = source.EndPoint - source.StartPoint;
            double len2 = d.DotProduct(d);
            if (len2 < 1e-20)
            {
                return false;
            }

            Vector3d w = splitPoint - source.StartPoint;
            double u = w.DotProduct(d) / len2;
            // minSegLen is converted to a parameter fraction. Example: with length 10 and
            // minSegLen 0.001, u must lie in (0.0001, 0.9999).
            if (u <= minSegLen / Math.Sqrt(len2) || u >= 1.0 - minSegLen / Math.Sqrt(len2))
            {
                return false;
            }

            Point3d proj = source.StartPoint + d * u;
            Line left = new Line(source.StartPoint, proj);
            Line right = new Line(proj, source.EndPoint);
            if (left.Length < minSegLen || right.Length < minSegLen)
            {
                return false;
            }

            // The source line is disposed only after both pieces are known to be long enough. A
            // refused split leaves the list unchanged.
            source.Dispose();
            lines[index] = left;
            lines.Add(right);
            return true;
        }

        private static void RemoveDegenerateLines(List<Line> lines, double minLen)
        {
            // Iterating from the end keeps the remaining indices valid while items are removed.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (lines[i].Length < minLen)
                {
                    lines[i].Dispose();
                    lines.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Repeatedly finds a pair that crosses inside both segments and trims the shorter line
        /// back to the crossing. Degenerate leftovers are removed after each fix, for at most 96
        /// passes.
        /// </summary>
        private static void EnforceNoInteriorIntersections(List<Line> lines, double joinTol)
        {
            if (lines.Count <= 1)
            {
                return;
            }

            double paramMargin = Math.Max(1e-4, joinTol * 0.3);
            double minLen = Math.Max(joinTol * 0.2, 1e-5);
            for (int pass = 0; pass < 96; pass++)
            {
                bool fixedOne = false;
                for (int i = 0; i < lines.Count && !fixedOne; i++)
                {
                    for (int j = i + 1; j < lines.Count && !fixedOne; j++)
                    {
                        Line first = lines[i];
                        Line second = lines[j];
                        if (!TryGetLineIntersectionParameters(first, second, out Point3d intersection, out double tFirst, out double tSecond))
                        {
                            continue;
                        }

                        bool firstInterior = tFirst > paramMargin && tFirst < 1.0 - paramMargin;
                        bool secondInterior = tSecond > paramMargin && tSecond < 1.0 - paramMargin;
                        if (!firstInterior || !secondInterior)
                        {
                            continue;
                        }

                        // Trimming the shorter line removes less geometry. On equal lengths the
                        // first line is trimmed.
                        Line shorter = first.Length <= second.Length ? first : second;
                        if (TrimLineToIntersection(lines, shorter, intersection, joinTol))
                        {
                            fixedOne = true;
                        }
                    }
                }

                if (!fixedOne)
                {
                    break;
                }

                RemoveDegenerateLines(lines, minLen);
            }
        }

        /// <summary>
        /// Moves one endpoint onto the intersection and reports whether the line changed. The end
        /// that touches other geometry is kept, so the loose part is the one cut off.
        /// </summary>
        private static bool TrimLineToIntersection(List<Line> allLines, Line line, Point3d intersection, double joinTol)
        {
            if (line.Length < 1e-12)
            {
                return false;
            }

            double distStart = line.StartPoint.DistanceTo(intersection);
            double distEnd = line.EndPoint.DistanceTo(intersection);
            // An intersection that already sits at an endpoint is not an interior crossing to fix,
            // so the line is left as it is.
            if (distStart < joinTol * 0.05 || distEnd < joinTol * 0.05)
            {
                return false;
            }

            double touchTol = Math.Max(joinTol * 15.0, 1e-2);
            bool startTouches = EndpointTouchesOtherGeometry(line.StartPoint, line, allLines, touchTol);
            bool endTouches = EndpointTouchesOtherGeometry(line.EndPoint, line, allLines, touchTol);

            if (startTouches && !endTouches)
            {
                line.EndPoint = intersection;
                return true;
            }

            if (endTouches && !startTouches)
            {
                line.StartPoint = intersection;
                return true;
            }

            // When both ends touch other geometry or neither does, the shorter piece is cut.
            // Example: a 10-unit line crossed at 3 units from its start loses the 0–3 part.
            if (distStart <= distEnd)
            {
                line.StartPoint = intersection;
            }
            else
            {
                line.EndPoint = intersection;
            }

            return true;
        }

        /// <summary>
        /// Removes short lines (up to maxCapLength) that join two long, nearly parallel lines at
        /// right angles, like a cap across a corner. Iterating backward lets lines be removed
        /// during the loop.
        /// </summary>
        private static void PruneCornerBridgeCaps(List<Line> lines, double joinTol)
        {
            if (lines.Count == 0)
            {
                return;
            }

            double anchorTol = Math.Max(joinTol * 12.0, 1e-2);
            double maxCapLength = Math.Max(joinTol * 120.0, 0.35);
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                Line cap = lines[i];
                if (cap.Length < 1e-12 || cap.Length > maxCapLength)
                {
                    continue;
                }

                Vector3d capDir = (cap.EndPoint - cap.StartPoint).GetNormal();
                Line anchorA = FindBestAnchorAtPoint(lines, cap, cap.StartPoint, anchorTol);
                Line anchorB = FindBestAnchorAtPoint(lines, cap, cap.EndPoint, anchorTol);
                if (anchorA == null || anchorB == null)
                {
                    continue;
                }

                Vector3d anchorADir = (anchorA.EndPoint - anchorA.StartPoint).GetNormal();
                Vector3d anchorBDir = (anchorB.EndPoint - anchorB.StartPoint).GetNormal();
                // The two anchors must be within about 12.8° of parallel (|cos| > 0.975).
                if (Math.Abs(anchorADir.DotProduct(anchorBDir)) <= 0.975)
                {
                    continue;
                }

                // |cos| < 0.22 means the cap is more than about 77° away from each anchor's
                // direction.
                bool capMatchesA = Math.Abs(capDir.DotProduct(anchorADir)) < 0.22;
                bool capMatchesB = Math.Abs(capDir.DotProduct(anchorBDir)) < 0.22;
                if (!capMatchesA || !capMatchesB)
                {
                    continue;
                }

                // Both anchors must be at least 1.75 times the cap's length, and at least 0.08, so
                // caps between short pieces survive.
                double minAnchorLen = Math.Max(cap.Length * 1.75, 0.08);
                if (anchorA.Length < minAnchorLen || anchorB.Length < minAnchorLen)
                {
                    continue;
                }

                cap.Dispose();
                lines.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the line whose nearest endpoint lies within tol of point and has the lowest
        /// ratio of distance to length, favouring close, long lines. Example: distance 0.01 on a
        /// 2-unit line scores 0.005 and beats distance 0.005 on a 0.5-unit line, which scores 0.01.
        /// </summary>
        private static Line FindBestAnchorAtPoint(
            IReadOnlyList<Line> lines,
            Line source,
            Point3d point,
            double tol)
        {
            Line best = null;
            double bestScore = double.MaxValue;
            foreach (Line other in lines)
            {
                if (ReferenceEquals(other, source))
                {
                    continue;
                }

                double d0 = point.DistanceTo(other.StartPoint);
                double d1 = point.DistanceTo(other.EndPoint);
                double dMin = Math.Min(d0, d1);
                if (dMin > tol)
                {
                    continue;
                }

                double score = dMin / Math.Max(other.Length, 1e-6);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }

            return best;
        }

        /// <summary>
        /// Tests the perpendicular XY distance to the line's infinite extension. A zero-length line
        /// returns false.
        /// </summary>
        private static bool IsPointNearInfiniteLine(Line line, Point3d point, double tolerance)
        {
            Vector3d direction = line.EndPoint - line.StartPoint;
            if (direction.Length < 1e-12)
            {
                return false;
            }

            Vector3d toPoint = point - line.StartPoint;
            double distance = Math.Abs(Cross2D(direction, toPoint)) / direction.Length;
            return distance <= tolerance;
        }

        /// <summary>
        /// A parameter on the segment is always reachable. Otherwise the overshoot times the length
        /// gives the distance past the end. Example: length 4 and t = -0.02 give 0.08, which is
        /// within a reach of 0.12.
        /// </summary>
        private static bool IsIntersectionReachable(Line line, double intersectionParam, double maxAdjustment)
        {
            double length = line.Length;
            if (length < 1e-12)
            {
                return false;
            }

            if (intersectionParam >= 0.0 && intersectionParam <= 1.0)
            {
                return true;
            }

            if (intersectionParam < 0.0)
            {
                return (-intersectionParam) * length <= maxAdjustment;
            }

            return (intersectionParam - 1.0) * length <= maxAdjustment;
        }

        /// <summary>
        /// For another line, a touch is proximity to either of its endpoints or to the segment,
        /// including its 15% extension window. For other curves, only their endpoints count.
        /// </summary>
        private static bool EndpointTouchesOtherGeometry(Point3d point, Curve source, IEnumerable<Curve> curves, double tolerance)
        {
            foreach (Curve curve in curves)
            {
                if (ReferenceEquals(curve, source))
                {
                    continue;
                }

                if (curve is Line line)
                {
                    if (point.DistanceTo(line.StartPoint) <= tolerance || point.DistanceTo(line.EndPoint) <= tolerance)
                    {
                        return true;
                    }

                    if (IsPointNearSegment(line, point, tolerance))
                    {
                        return true;
                    }

                    continue;
                }

                // If reading StartPoint or EndPoint throws, that curve is treated as not touching.
                try
                {
                    if (point.DistanceTo(curve.StartPoint) <= tolerance || point.DistanceTo(curve.EndPoint) <= tolerance)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Z component of the cross product. Z coordinates are ignored, so every test
        /// built on it works on the XY projection.
        /// </summary>
        private static double Cross2D(Vector3d first, Vector3d second)
        {
            return first.X * second.Y - first.Y * second.X;
        }
    }
}
