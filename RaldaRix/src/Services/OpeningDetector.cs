/*
 * Finds places along a room's boundary polyline that look like doors or windows and reports each
 * as an OpeningSpan tied to one boundary edge. DetectOpenings runs two searches against a built
 * GeometryIndex and appends their results in this order: first, edges of door-like length with no
 * line lying across their midpoint; second, opening-layer lines that cross an edge. It then keeps
 * only the first span among overlapping ones. Both searches mark whole edges, from parameter 0 to
 * 1. IsPointInOpening later tests a point against those spans by projecting it onto each span's
 * edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Detects door and window openings in architectural drawings.
    /// </summary>
    public static class OpeningDetector
    {
        /// <summary>Detect all openings (doors, windows) in a room</summary>
        public static List<OpeningSpan> DetectOpenings(
            RoomRegion room,
            GeometryIndex index)
        {
            var openings = new List<OpeningSpan>();

            try
            {
                // A null room or boundary returns the empty list without running either search.
                if (room?.Boundary == null)
                    return openings;

                // Strategy 1: Detect gaps in wall segments (openings in wall contour)
                openings.AddRange(DetectWallGaps(room, index));

                // Strategy 2: Look for opening entities on OpeningLayers
                openings.AddRange(DetectOpeningEntities(room, index));

                // Remove duplicate openings
                openings = RemoveOverlappingOpenings(openings);
            }
            catch (Exception)
            {
                // Silent fail
            }

            return openings;
        }

        /// <summary>Detect opening gaps in wall contours</summary>
        private static List<OpeningSpan> DetectWallGaps(
            RoomRegion room,
            GeometryIndex index)
        {
            var gaps = new List<OpeningSpan>();

            try
            {
                Polyline boundary = room.Boundary!;
                // Find small segments in wall contour that could indicate openings
                const double segmentTolerance = 0.05; // 5cm max gap
                const double minOpeningWidth = 0.7;    // minimum 70cm opening
                const double maxOpeningWidth = 1.5;    // maximum 1.5m opening

                // Edge i runs from vertex i to vertex i+1 and wraps to vertex 0 for the last one,
                // so the closing edge is checked too. Only vertex positions are read, so an arc
                // segment is measured as its straight chord.
                for (int i = 0; i < boundary?.NumberOfVertices; i++)
                {
                    var startPoint = boundary?.GetPoint2dAt(i);
                    var endPoint = boundary?.GetPoint2dAt((i + 1) % (boundary?.NumberOfVertices ?? 0));

                    if (startPoint == null || endPoint == null)
                        continue;

                    // Check if segment length suggests potential opening
                    double segmentLength = Math.Sqrt(
                        Math.Pow(endPoint.Value.X - startPoint.Value.X, 2) +
                        Math.Pow(endPoint.Value.Y - startPoint.Value.Y, 2)
                    );

                    // Only edges between 0.7 and 1.5 units long, both ends inclusive, are
                    // candidates; shorter or longer edges are never reported by this search.
                    if (segmentLength >= minOpeningWidth && segmentLength <= maxOpeningWidth)
                    {
                        // Check if there's an actual wall segment nearby
                        Point2d segmentCenter = new Point2d(
                            ((startPoint?.X ?? 0) + (endPoint?.X ?? 0)) * 0.5,
                            ((startPoint?.Y ?? 0) + (endPoint?.Y ?? 0)) * 0.5
                        );

                        // The search box is a 0.1 square centred on the edge midpoint at Z 0.
                        // QueryAABB compares only X and Y, so lines at other elevations are still
                        // found.
                        var searchBounds = new Extents3d(
                            new Point3d(segmentCenter.X - segmentTolerance, segmentCenter.Y - segmentTolerance, 0),
                            new Point3d(segmentCenter.X + segmentTolerance, segmentCenter.Y + segmentTolerance, 0)
                        );

                        var nearEntities = index.QueryAABB(searchBounds);
                        bool hasNearbyWall = false;

                        foreach (var entity in nearEntities)
                        {
                            // Only Line entities are measured, and they may be on any layer, not
                            // just wall layers. For example, edge (0,0) to (1,0) has length 1 and
                            // midpoint (0.5,0). A Line from (0,0.02) to (2,0.02) lies 0.02 away,
                            // under 0.05, so the edge counts as wall and is not reported.
                            if (entity.Entity is Line line)
                            {
                                if (DistancePointToLine2D(segmentCenter, 
                                    new Point2d(line.StartPoint.X, line.StartPoint.Y),
                                    new Point2d(line.EndPoint.X, line.EndPoint.Y)) < segmentTolerance)
                                {
                                    hasNearbyWall = true;
                                    break;
                                }
                            }
                        }

                        // If there's no adjacent wall, this might be an opening
                        if (!hasNearbyWall && segmentLength >= minOpeningWidth)
                        {
                            var opening = new OpeningSpan
                            {
                                EdgeIndex = i,
                                StartParam = 0.0,
                                EndParam = 1.0
                            };
                            gaps.Add(opening);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail
            }

            return gaps;
        }

        /// <summary>Detect opening entities on configured architect opening layers (see <see cref="Layers.OpeningLayers"/>)</summary>
        private static List<OpeningSpan> DetectOpeningEntities(
            RoomRegion room,
            GeometryIndex index)
        {
            var openings = new List<OpeningSpan>();

            try
            {
                Polyline boundary = room.Boundary!;
                // Every opening-layer entity in the index is tried, not only those near this room,
                // and only the Line entities among them are tested.
                List<GeometryIndex.IndexedEntity> openingEntities = index.GetOpeningEntities();

                foreach (var entity in openingEntities)
                {
                    if (entity.Entity is Line line)
                    {
                        // Check if this opening line intersects the room boundary
                        Point2d lineStart = new Point2d(line.StartPoint.X, line.StartPoint.Y);
                        Point2d lineEnd = new Point2d(line.EndPoint.X, line.EndPoint.Y);

                        // Simple check: if opening line crosses a room boundary edge
                        for (int i = 0; i  < boundary.NumberOfVertices; i++)
                        {
                            // Edges are tested in order and the loop stops at the first one the
                            // opening line crosses, so each line yields at most one span even if
                            // it crosses several edges.
                            Point2d boundaryStart = boundary.GetPoint2dAt(i);
                            Point2d boundaryEnd = boundary.GetPoint2dAt((i + 1) % boundary.NumberOfVertices);

                            if (DoLinesIntersect(lineStart, lineEnd, boundaryStart, boundaryEnd))
                            {
                                var opening = new OpeningSpan
                                {
                                    EdgeIndex = i,
                                    StartParam = 0.0,
                                    EndParam = 1.0
                                };
                                openings.Add(opening);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail
            }

            return openings;
        }

        /// <summary>Check if two 2D line segments intersect</summary>
        private static bool DoLinesIntersect(Point2d line1Start, Point2d line1End, Point2d line2Start, Point2d line2End)
        {
            try
            {
                // Solves line1Start + t*d1 = line2Start + u*d2 with 2D cross products, and both t
                // and u must lie in 0..1, ends included. For example, (0,0)-(2,0) against
                // (1,-1)-(1,1) gives cross 4, t 0.5 and u 0.5, so the result is true.
                Vector2d d1 = line1End - line1Start;
                Vector2d d2 = line2End - line2Start;
                Vector2d d3 = line2Start - line1Start;

                double cross = d1.X * d2.Y - d1.Y * d2.X;

                // Parallel and collinear segments give a near-zero cross product and are reported
                // as not intersecting, even when collinear pieces overlap.
                if (Math.Abs(cross) < 1e-12)
                    return false; // Parallel lines

                double t = (d3.X * d2.Y - d3.Y * d2.X) / cross;
                double u = (d3.X * d1.Y - d3.Y * d1.X) / cross;

                return t >= 0 && t <= 1 && u >= 0 && u <= 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Remove overlapping openings</summary>
        private static List<OpeningSpan> RemoveOverlappingOpenings(List<OpeningSpan> openings)
        {
            // Keeps the first span on each edge and drops later ones whose parameter range
            // overlaps it, with touching ranges counting as overlap. Every span built in this
            // class runs 0 to 1, so at most one span per edge survives, and a wall gap, being
            // appended first, wins over an opening line on the same edge.
            var unique = new List<OpeningSpan>();

            foreach (var opening in openings)
            {
                bool isOverlapping = false;

                foreach (var existing in unique)
                {
                    if (opening.EdgeIndex == existing.EdgeIndex &&
                        opening.EndParam >= existing.StartParam &&
                        opening.StartParam <= existing.EndParam)
                    {
                        isOverlapping = true;
                        break;
                    }
                }

                if (!isOverlapping)
                    unique.Add(opening);
            }

            return unique;
        }

        /// <summary>Check if point is in opening region</summary>
        public static bool IsPointInOpening(Point2d point, RoomRegion room, List<OpeningSpan> openings)
        {
            // A null room, boundary or list gives false, and an empty list also gives false
            // because no span is checked.
            if (room?.Boundary == null || openings == null)
                return false;

            try
            {
                foreach (var opening in openings)
                {
                    if (IsPointInOpeningSpan(point, room.Boundary, opening))
                        return true;
                }
            }
            catch (Exception)
            {
                // Silent fail
            }

            return false;
        }

        /// <summary>Distance from point to 2D line segment</summary>
        private static double DistancePointToLine2D(Point2d point, Point2d lineStart, Point2d lineEnd)
        {
            Vector2d dir = lineEnd - lineStart;
            Vector2d toPoint = point - lineStart;

            // The projection parameter is clamped to 0..1 so the nearest end is used when the foot
            // falls beyond the segment. A segment shorter than about 1e-6 is treated as the single
            // point lineStart.
            double lengthSq = dir.LengthSqrd;
            if (lengthSq < 1e-12)
                return toPoint.Length;

            double t = Math.Max(0.0, Math.Min(1.0, toPoint.DotProduct(dir) / lengthSq));
            var closestPoint = lineStart + (t * dir);
            return Math.Sqrt(Math.Pow(closestPoint.X - point.X, 2) + Math.Pow(closestPoint.Y - point.Y, 2));
        }

        /// <summary>Check if point is in an opening span</summary>
        private static bool IsPointInOpeningSpan(Point2d point, Polyline boundary, OpeningSpan opening)
        {
            try
            {
                // The edge is rebuilt from the boundary vertices with the same wrap-around the
                // detectors use, so spans must be tested against the boundary they were found on.
                int edgeIndex = opening.EdgeIndex;
                var edgeStart = boundary.GetPoint2dAt(edgeIndex);
                var edgeEnd = boundary.GetPoint2dAt((edgeIndex + 1) % boundary.NumberOfVertices);

                var dx = edgeEnd - edgeStart;
                var toPoint = point - edgeStart;

                double length = dx.Length;
                // A zero-length edge returns false instead of dividing by zero.
                if (length < 1e-12)
                    return false;

                // The point is projected onto the edge without clamping, so a point beyond the
                // edge ends falls outside 0..1 and outside any span on that edge.
                double t = toPoint.DotProduct(dx) / (length * length);

                // For example, edge (0,0) to (2,0) and point (1.5,0.3) give t 0.75, inside a 0 to
                // 1 span. The sideways offset is ignored, so a point well off the edge but
                // alongside it still counts.
                return t >= opening.StartParam && t <= opening.EndParam;
            }
            catch
            {
                return false;
            }
        }
    }
}
