/*
 * Adds aligned dimensions to an AutoCAD drawing's model space, either by measuring detected rooms
 * or by drawing spans supplied as ready-made instructions. For measured rooms,
 * AddDimsForRoomsAsync builds one GeometryIndex from the wall, column and opening layers and
 * detects rooms from it. It then casts rays both ways from each room centroid along the room axis
 * and its perpendicular to get two wall-to-wall spans. Rays test the indexed entities near the
 * centroid first and fall back to the room boundary polyline. When widths probed near the two ends
 * of an axis differ enough, two tapered dimensions replace the single one. Each public entry point
 * adds everything in one transaction, under a document lock when the database is the active
 * document's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix.Services
{
    /// <summary>
    /// Stateless helpers; every call passes its transaction, model space record and index
    /// explicitly, so nothing is shared between calls.
    /// </summary>
    public static class DimensionPlacer
    {
        public const double GAP_TOL = 0.05;
        public const double OPENING_MIN = 0.7;
        /// <summary>
        /// Besides its name, PlaceDimensionWithCollisionAvoidance uses this as the multiplier for
        /// its wider fallback offset, so a base offset of 0.4 also tries 0.6.
        /// </summary>
        public const double OPENING_MAX = 1.5;
        public const int SPIRAL_ATTEMPTS = 64;
        /// <summary>
        /// Only the index query uses the padded box; the overlap test in HasCollision compares
        /// against the unpadded dimension extents.
        /// </summary>
        public const double COLLISION_PAD = 0.3;  // Padding around bounds for collision check

        public const double INNER_FACE_OFFSET = 0.0;

        /// <summary>
        /// Runs synchronously and returns an already completed task; every failure is written to
        /// the editor instead of being thrown.
        /// </summary>
        public static Task AddDimsForRoomsAsync(Editor ed, Database db, double textHeight, double offset, string unitsSuffix, IEnumerable<ObjectId> sourceObjectIds = null)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // A using on a null expression is legal and disposes nothing, so the lock is taken
                // only when db belongs to the active document.
                using (doc?.Database == db ? doc.LockDocument() : null)
                {
                    ed.WriteMessage("\n[Lanretia] Detecting rooms and adding dimensions...");

                    // Get layer names from settings
                    var wallLayerNames = Layers.GetWallLayers(db);
                    var columnLayerNames = Layers.GetColumnLayers(db);
                    var openingLayerNames = Layers.GetOpeningLayers(db);

                    // Build geometry index
                    var index = new GeometryIndex();
                    // This single index serves room detection, opening detection and the ray casts
                    // that measure spans.
                    index.BuildIndex(db, wallLayerNames, columnLayerNames, openingLayerNames, sourceObjectIds);

                    // Detect rooms
                    var rooms = RoomDetector.DetectRooms(db, index);
                    // Returning here happens before the dimension layer and style are ensured, so
                    // an empty result leaves the drawing untouched.
                    if (rooms.Count == 0)
                    {
                        ed.WriteMessage("\n[Lanretia] No rooms detected (check wall layers and gaps tolerance).");
                        return Task.CompletedTask;
                    }

                    // Ensure dimension layer and style
                    var dimLayerId = Layers.EnsureDimLayer(db);
                    var dimStyleId = Layers.EnsureDimStyle(db, "AI_ROOM_DIMSTYLE", textHeight);

                    // Process each room
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Model space is opened for write once, and every room's dimensions are
                        // appended through this same record and transaction.
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                        foreach (var room in rooms)
                        {
                            // The per-room try lets one failing room log and continue; dimensions
                            // already appended for other rooms are still committed below.
                            try
                            {
                                // Detect openings for this room
                                room.Openings = OpeningDetector.DetectOpenings(room, index);

                                // Add dimensions with collision avoidance
                                var success = AddRoomDimensionsWithCollisionAvoidance(tr, ms, room, textHeight, offset, unitsSuffix, dimLayerId, dimStyleId, index);

                                // Optional debug logging
                                var debugMsg = $"Room {rooms.IndexOf(room) + 1}: area={room.Area:F1}, axis={room.AxisAngle * 180 / Math.PI:F1}°, openings={room.Openings.Count}, success={success}";
                                ed.WriteMessage($"\n[Lanretia] {debugMsg}");
                            }
                            catch (Exception ex)
                            {
                                ed.WriteMessage($"\n[Lanretia] Error adding dimensions for room: {ex.Message}");
                            }
                        }

                        tr.Commit();
                    }

                    // Reports the count of detected rooms, whatever each room's success flag was.
                    ed.WriteMessage($"\n[Lanretia] Added dimensions for {rooms.Count} rooms.");
                }
            }
            catch (Exception ex)
            {
                // If an exception escapes before Commit, disposing the transaction aborts it and
                // every dimension added in this call is discarded.
                ed.WriteMessage($"\n[Lanretia] Error adding room dimensions: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Draws externally supplied dimension lines as given and returns how many were appended;
        /// all Z values are flattened to 0.
        /// </summary>
        public static int ApplyServerRoomDimensions(
            Editor ed,
            Database db,
            IEnumerable<ServerRoomDimensionInstruction> instructions,
            double textHeight,
            string unitsSuffix)
        {
            if (instructions == null) return 0;

            var list = instructions.ToList();
            // An empty list returns before any lock, layer or style work.
            if (list.Count == 0) return 0;

            int created = 0;

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                using (doc?.Database == db ? doc.LockDocument() : null)
                {
                    var dimLayerId = Layers.EnsureDimLayer(db);
                    var dimStyleId = Layers.EnsureDimStyle(db, "AI_ROOM_DIMSTYLE", textHeight);

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(db),
                            OpenMode.ForWrite);

                        foreach (var item in list)
                        {
                            try
                            {
                                var xLine1 = new Point3d(item.XLine1.X, item.XLine1.Y, 0.0);
                                var xLine2 = new Point3d(item.XLine2.X, item.XLine2.Y, 0.0);
                                var dimLinePoint = new Point3d(item.DimLinePoint.X, item.DimLinePoint.Y, 0.0);

                                // Coincident extension points give no measurable length, so such
                                // items are skipped silently and not counted.
                                if (xLine1.DistanceTo(xLine2) < 1e-6)
                                {
                                    continue;
                                }

                                var dim = new AlignedDimension
                                {
                                    XLine1Point = xLine1,
                                    XLine2Point = xLine2,
                                    DimLinePoint = dimLinePoint,
                                    LayerId = dimLayerId
                                };

                                // With a null style id the dimension keeps the database's current
                                // style.
                                if (dimStyleId != ObjectId.Null)
                                {
                                    dim.DimensionStyle = dimStyleId;
                                }

                                // Text precedence is the item's own text, then the item's suffix,
                                // then the caller's suffix; with no item text or suffix and a
                                // caller suffix of "mm", the text becomes "<>mm", the measured
                                // value followed by mm.
                                var suffix = string.IsNullOrWhiteSpace(item.UnitsSuffix) ? unitsSuffix : item.UnitsSuffix;
                                if (!string.IsNullOrWhiteSpace(item.DimensionText))
                                {
                                    dim.DimensionText = item.DimensionText;
                                }
                                else if (!string.IsNullOrWhiteSpace(suffix))
                                {
                                    dim.DimensionText = "<>" + suffix;
                                }

                                ms.AppendEntity(dim);
                                tr.AddNewlyCreatedDBObject(dim, true);
                                created++;
                            }
                            catch (Exception ex)
                            {
                                // A failing item is reported and skipped, so the remaining items
                                // are still drawn.
                                ed.WriteMessage($"\n[Lanretia] Skipped one API dimension: {ex.Message}");
                            }
                        }

                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Failed to apply API dimensions: {ex.Message}");
            }

            return created;
        }

        /// <summary>
        /// Returns true when at least one dimension was appended; normally one per axis, and up to
        /// four when both axes taper. Any exception yields false.
        /// </summary>
        private static bool AddRoomDimensionsWithCollisionAvoidance(
            Transaction tr,
            BlockTableRecord ms,
            RoomRegion room,
            double textHeight,
            double offset,
            string unitsSuffix,
            ObjectId dimLayerId,
            ObjectId dimStyleId,
            GeometryIndex index)
        {
            try
            {
                // Get room boundary endpoints for dimension measurement
                var boundary = room.Boundary;
                if (boundary == null) return false;

                // Calculate perpendicular axes and find wall endpoints
                var center = room.Centroid;
                var angle = room.AxisAngle;
                var (xAxis, yAxis) = CalculateDimensionSpans(boundary, center, angle, index);

                // A span shorter than 0.1 includes the default empty span returned when no ray hit
                // was found.
                if (xAxis.Length < 0.1 || yAxis.Length < 0.1) return false;

                // Default offset based on text height, limited by the room size
                double scaledOffset = Math.Max(textHeight * 2.5, 0.35);
                var maxSpan = Math.Min(xAxis.Length, yAxis.Length);
                var maxReasonableOffset = maxSpan * 0.22;
                // Worked example: textHeight 0.25 gives 0.625; spans of 4 and 2 cap it at 2×0.22 =
                // 0.44. For a 0.3 span the cap is max(0.10, 0.066) = 0.10, so the offset becomes
                // 0.10.
                scaledOffset = Math.Min(scaledOffset, Math.Max(0.10, maxReasonableOffset));

                double taperOffset = scaledOffset * 1.20;  // outward offset = scaledOffset + 20%

                // Perpendiculars of the X and Y axis spans
                var xOutwardNormal = new Vector3d(-xAxis.Direction.Y, xAxis.Direction.X, 0.0).GetNormal();  // Perpendicular to X axis
                var yOutwardNormal = new Vector3d(-yAxis.Direction.Y, yAxis.Direction.X, 0.0).GetNormal();   // Perpendicular to Y axis

                // Spans along each axis (aligned to their respective axes)
                var xAxisDirection = xAxis.Direction.GetNormal();  // Direction along X-axis span
                var yAxisDirection = yAxis.Direction.GetNormal();  // Direction along Y-axis span

                // Midpoints along each axis span for dimension placement
                var xAxisMid = new Point3d((xAxis.Start.X + xAxis.End.X) * 0.5, (xAxis.Start.Y + xAxis.End.Y) * 0.5, 0.0);
                var yAxisMid = new Point3d((yAxis.Start.X + yAxis.End.X) * 0.5, (yAxis.Start.Y + yAxis.End.Y) * 0.5, 0.0);

                bool placed = false;
                // Probe inset is 10% of the shorter span, clamped to [0.15, 0.6]; spans of 4 and 2
                // give 0.2, spans of 10 and 8 give 0.6.
                var taperProbeOffset = Math.Max(Math.Min(Math.Min(xAxis.Length, yAxis.Length) * 0.10, 0.6), 0.15);
                var bounds = boundary.Bounds;
                // Half-width of the square index query around each probe point: 1.2 times the
                // larger side of the boundary's extents, or 100 without extents.
                var maxSearchRadius = bounds.HasValue
                    ? Math.Max(bounds.Value.MaxPoint.X - bounds.Value.MinPoint.X,
                               bounds.Value.MaxPoint.Y - bounds.Value.MinPoint.Y) * 1.2
                    : 100.0;

                // Points stepped inward from both ends of the X span; at each, the room width is
                // measured along the Y direction, so xStartSpan and xEndSpan are Y-direction
                // widths.
                var xStart = xAxis.Start + xAxisDirection * taperProbeOffset;
                var xEnd = xAxis.End - xAxisDirection * taperProbeOffset;
                var hasXStart = TryBuildCenterSpanFromWalls(index, xStart, yAxisDirection, maxSearchRadius, out var xStartSpan)
                                || TryBuildCenterSpan(boundary, xStart, yAxisDirection, out xStartSpan);
                var hasXEnd = TryBuildCenterSpanFromWalls(index, xEnd, yAxisDirection, maxSearchRadius, out var xEndSpan)
                              || TryBuildCenterSpan(boundary, xEnd, yAxisDirection, out xEndSpan);
                // Both end widths must exist, each must exceed 40% of the central Y span (with
                // yAxis 3.0, more than 1.2), and they must differ by more than
                // IsSignificantTaper's tolerance.
                var xTaper = hasXStart && hasXEnd
                             && xStartSpan.Length > yAxis.Length * 0.40
                             && xEndSpan.Length > yAxis.Length * 0.40
                             && IsSignificantTaper(xStartSpan.Length, xEndSpan.Length, textHeight);

                var yStart = yAxis.Start + yAxisDirection * taperProbeOffset;
                var yEnd = yAxis.End - yAxisDirection * taperProbeOffset;
                var hasYStart = TryBuildCenterSpanFromWalls(index, yStart, xAxisDirection, maxSearchRadius, out var yStartSpan)
                                || TryBuildCenterSpan(boundary, yStart, xAxisDirection, out yStartSpan);
                var hasYEnd = TryBuildCenterSpanFromWalls(index, yEnd, xAxisDirection, maxSearchRadius, out var yEndSpan)
                              || TryBuildCenterSpan(boundary, yEnd, xAxisDirection, out yEndSpan);

                // The same test with X-direction widths near both ends of the Y span; when it
                // passes, these two widths replace the single X-axis dimension.
                if (hasYStart && hasYEnd
                    && yStartSpan.Length > xAxis.Length * 0.40
                    && yEndSpan.Length > xAxis.Length * 0.40
                    && IsSignificantTaper(yStartSpan.Length, yEndSpan.Length, textHeight))
                {
                    // The offset runs along the Y direction, across these X-direction spans, and
                    // its sign moves each one further toward the end of the Y span it was probed
                    // near.
                    placed |= AppendDimensionAtPoint(tr, ms, yStartSpan, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        GetOutwardOffsetPoint(yStartSpan, center, yAxisDirection, taperOffset));
                    placed |= AppendDimensionAtPoint(tr, ms, yEndSpan, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        GetOutwardOffsetPoint(yEndSpan, center, yAxisDirection, taperOffset));
                }
                else
                {
                    // Untapered case: one dimension for the full X span, its line shifted from the
                    // span midpoint against xOutwardNormal by scaledOffset.
                    placed |= AppendDimensionAtPoint(tr, ms, xAxis, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        xAxisMid - xOutwardNormal * scaledOffset);
                }

                // A taper across X replaces the single Y-axis dimension with the two Y-direction
                // widths measured near the X span ends.
                if (xTaper)
                {
                    placed |= AppendDimensionAtPoint(tr, ms, xStartSpan, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        GetOutwardOffsetPoint(xStartSpan, center, xAxisDirection, taperOffset));
                    placed |= AppendDimensionAtPoint(tr, ms, xEndSpan, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        GetOutwardOffsetPoint(xEndSpan, center, xAxisDirection, taperOffset));
                }
                else
                {
                    // Untapered case: one dimension for the full Y span, shifted along
                    // yOutwardNormal by scaledOffset.
                    placed |= AppendDimensionAtPoint(tr, ms, yAxis, textHeight, unitsSuffix, dimLayerId, dimStyleId,
                        yAxisMid + yOutwardNormal * scaledOffset);
                }

                return placed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a perpendicular unit pair from the axis angle, for example π/6 gives X (0.866,
        /// 0.5) and Y (−0.5, 0.866), and measures the room through the centroid along each.
        /// </summary>
        private static (DimensionSpan xAxis, DimensionSpan yAxis) CalculateDimensionSpans(
            Polyline boundary, Point3d center, double axisAngle, GeometryIndex index)
        {
            // Fewer than three vertices cannot enclose a room; the default spans have Length 0 and
            // are rejected by the caller's 0.1 check.
            if (boundary == null || boundary.NumberOfVertices < 3)
            {
                return (new DimensionSpan(), new DimensionSpan());
            }

            // Create perpendicular axes aligned with room orientation
            double cos = Math.Cos(axisAngle);
            double sin = Math.Sin(axisAngle);
            var xAxis = new Vector3d(cos, sin, 0.0).GetNormal();
            var yAxis = new Vector3d(-sin, cos, 0.0).GetNormal();

            var bounds = boundary.Bounds;
            var maxSearchRadius = bounds.HasValue
                ? Math.Max(bounds.Value.MaxPoint.X - bounds.Value.MinPoint.X,
                           bounds.Value.MaxPoint.Y - bounds.Value.MinPoint.Y) * 1.2
                : 100.0;

            DimensionSpan xSpan;
            // The index is tried first; the boundary polyline is only the fallback, and its out
            // value overwrites the failed one.
            if (!TryBuildCenterSpanFromWalls(index, center, xAxis, maxSearchRadius, out xSpan)
                && !TryBuildCenterSpan(boundary, center, xAxis, out xSpan))
            {
                xSpan = new DimensionSpan();
            }

            DimensionSpan ySpan;
            if (!TryBuildCenterSpanFromWalls(index, center, yAxis, maxSearchRadius, out ySpan)
                && !TryBuildCenterSpan(boundary, center, yAxis, out ySpan))
            {
                ySpan = new DimensionSpan();
            }

            return (xSpan, ySpan);
        }

        /// <summary>
        /// Casts a ray each way from the center against the boundary's vertex-to-vertex segments
        /// and joins the two nearest hits. Example: center (2,1) in a 0..5 by 0..3 rectangle with
        /// axis (1,0) hits at 3 and 2, giving (0,1)–(5,1), length 5.
        /// </summary>
        private static bool TryBuildCenterSpan(Polyline boundary, Point3d center, Vector3d axisDirection, out DimensionSpan span)
        {
            span = new DimensionSpan();

            // A zero vector cannot be normalized into a ray direction.
            if (axisDirection.Length < 1e-9)
            {
                return false;
            }

            var origin = new Point2d(center.X, center.Y);
            var axis2d = new Vector2d(axisDirection.X, axisDirection.Y).GetNormal();

            // Both directions must hit; a miss on either side gives no span.
            if (!TryGetNearestRayHit(boundary, origin, axis2d, out var posDistance))
            {
                return false;
            }

            if (!TryGetNearestRayHit(boundary, origin, -axis2d, out var negDistance))
            {
                return false;
            }

            var totalSpan = posDistance + negDistance;
            if (totalSpan < 0.1)
            {
                return false;
            }

            var dimDir = new Vector3d(axis2d.X, axis2d.Y, 0.0);

            // Start lies on the negative-ray side and End on the positive side, so Direction
            // always points from Start to End.
            span.Start = center - dimDir * negDistance;
            span.End = center + dimDir * posDistance;
            span.Direction = dimDir;
            span.Length = totalSpan;

            return true;
        }

        /// <summary>
        /// Same two-sided ray cast, but against segments of whatever entities the index returns for
        /// a square of half-width maxSearchRadius around the center.
        /// </summary>
        private static bool TryBuildCenterSpanFromWalls(GeometryIndex index, Point3d center, Vector3d axisDirection, double maxSearchRadius, out DimensionSpan span)
        {
            span = new DimensionSpan();

            if (axisDirection.Length < 1e-9)
            {
                return false;
            }

            var origin = new Point2d(center.X, center.Y);
            var axis2d = new Vector2d(axisDirection.X, axisDirection.Y).GetNormal();
            var searchExtents = new Extents3d(
                new Point3d(center.X - maxSearchRadius, center.Y - maxSearchRadius, 0.0),
                new Point3d(center.X + maxSearchRadius, center.Y + maxSearchRadius, 0.0));
            var nearbyEntities = index.QueryAABB(searchExtents);

            if (!TryGetNearestRayHitOnEntities(nearbyEntities, origin, axis2d, out var posDistance))
            {
                return false;
            }

            if (!TryGetNearestRayHitOnEntities(nearbyEntities, origin, -axis2d, out var negDistance))
            {
                return false;
            }

            var totalSpan = posDistance + negDistance;
            if (totalSpan < 0.1)
            {
                return false;
            }

            var dimDir = new Vector3d(axis2d.X, axis2d.Y, 0.0);

            span.Start = center - dimDir * negDistance;
            span.End = center + dimDir * posDistance;
            span.Direction = dimDir;
            span.Length = totalSpan;

            return true;
        }

        /// <summary>
        /// Keeps the smallest positive ray distance over every segment of every entity; entities
        /// yielding no segments are passed over.
        /// </summary>
        private static bool TryGetNearestRayHitOnEntities(IEnumerable<GeometryIndex.IndexedEntity> entities, Point2d origin, Vector2d rayDir, out double nearestDistance)
        {
            nearestDistance = double.MaxValue;
            bool hasHit = false;

            foreach (var indexed in entities)
            {
                foreach (var segment in GetEntitySegments(indexed.Entity))
                {
                    var start = segment.start;
                    var end = segment.end;
                    if (TryRaySegmentIntersectionDistance(origin, rayDir, start, end, out double rayDistance))
                    {
                        if (rayDistance < nearestDistance)
                        {
                            nearestDistance = rayDistance;
                            hasHit = true;
                        }
                    }
                }
            }

            return hasHit;
        }

        /// <summary>
        /// Flattens an entity into straight 2D segments: a line as itself, a polyline as chords
        /// between vertices, an arc as a polygonal approximation; other types give an empty list.
        /// </summary>
        private static List<(Point2d start, Point2d end)> GetEntitySegments(Entity entity)
        {
            var segments = new List<(Point2d start, Point2d end)>();

            if (entity is Line line)
            {
                segments.Add((new Point2d(line.StartPoint.X, line.StartPoint.Y), new Point2d(line.EndPoint.X, line.EndPoint.Y)));
            }
            else if (entity is Polyline poly)
            {
                // An open polyline with n vertices has n−1 segments and a closed one n; Max keeps
                // an empty polyline at zero.
                int segmentCount = poly.Closed ? poly.NumberOfVertices : Math.Max(0, poly.NumberOfVertices - 1);
                for (int i = 0; i < segmentCount; i++)
                {
                    var p1 = poly.GetPoint2dAt(i);
                    // The modulo wraps the last closed segment back to vertex 0.
                    var p2 = poly.GetPoint2dAt((i + 1) % poly.NumberOfVertices);
                    segments.Add((p1, p2));
                }
            }
            else if (entity is Arc arc)
            {
                var center = arc.Center;
                var radius = arc.Radius;
                // One step per 10° (π/18) of sweep with at least 8, so a 90° arc gives 9 chords
                // and a 30° arc gives 8.
                int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(arc.EndAngle - arc.StartAngle) / (Math.PI / 18.0)));
                double startAngle = arc.StartAngle;
                double endAngle = arc.EndAngle;
                // Arc angles run counterclockwise, so an end below the start means the sweep
                // crosses 0; start 3π/2 and end π/2 become a π sweep to 5π/2.
                if (endAngle < startAngle)
                {
                    endAngle += Math.PI * 2.0;
                }
                double delta = (endAngle - startAngle) / steps;
                for (int i = 0; i < steps; i++)
                {
                    double a = startAngle + i * delta;
                    double b = startAngle + (i + 1) * delta;
                    segments.Add((
                        new Point2d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)),
                        new Point2d(center.X + radius * Math.Cos(b), center.Y + radius * Math.Sin(b))));
                }
            }

            return segments;
        }

        /// <summary>
        /// Builds the dimension with zero offset, then overrides the line position with the given
        /// point; returns false only when construction failed.
        /// </summary>
        private static bool AppendDimensionAtPoint(Transaction tr, BlockTableRecord ms, DimensionSpan span, double textHeight, string unitsSuffix,
            ObjectId dimLayerId, ObjectId dimStyleId, Point3d dimLinePoint)
        {
            var dimension = CreateDimensionForSpan(span, textHeight, 0.0, unitsSuffix, dimLayerId, dimStyleId, true);
            if (dimension == null)
            {
                return false;
            }

            dimension.DimLinePoint = dimLinePoint;
            ms.AppendEntity(dimension);
            tr.AddNewlyCreatedDBObject(dimension, true);
            return true;
        }

        /// <summary>
        /// Offsets the span midpoint by offset along the axis, on the same side of the room center
        /// as the midpoint. With center (0,0), axis (0,1), midpoint (0,−2) and offset 0.6 the
        /// result is (0,−2.6); a zero dot product counts as positive.
        /// </summary>
        private static Point3d GetOutwardOffsetPoint(DimensionSpan span, Point3d roomCenter, Vector3d outwardAxis, double offset)
        {
            var spanMid = new Point3d(
                (span.Start.X + span.End.X) * 0.5,
                (span.Start.Y + span.End.Y) * 0.5,
                0.0);

            var toSpan = spanMid - roomCenter;
            var sign = toSpan.DotProduct(outwardAxis) >= 0.0 ? 1.0 : -1.0;

            return spanMid + outwardAxis * (offset * sign);
        }

        /// <summary>
        /// Example: ends 3.0 and 3.3 with textHeight 0.25 give an absolute tolerance of 0.2 and a
        /// relative one of 0.126, and 0.3 &gt; 0.2 is a taper. Ends 10 and 10.3 give a tolerance of
        /// 0.406 and are not a taper.
        /// </summary>
        private static bool IsSignificantTaper(double endA, double endB, double textHeight)
        {
            var averageLength = (Math.Abs(endA) + Math.Abs(endB)) * 0.5;
            if (averageLength < 1e-6)
            {
                return false;
            }

            var delta = Math.Abs(endA - endB);
            var taperTol = Math.Max(textHeight * 0.8, 0.2);
            var relativeTol = averageLength * 0.04;
            var tol = Math.Max(taperTol, relativeTol);
            return delta > tol;
        }

        /// <summary>
        /// Same nearest-hit search as on entities, over the boundary's vertex-to-vertex segments;
        /// fewer than two vertices form no segment.
        /// </summary>
        private static bool TryGetNearestRayHit(Polyline boundary, Point2d origin, Vector2d rayDir, out double nearestDistance)
        {
            nearestDistance = double.MaxValue;
            bool hasHit = false;
            var n = boundary.NumberOfVertices;
            if (n < 2) return false;
            var segCount = boundary.Closed ? n : n - 1;

            for (int i = 0; i < segCount; i++)
            {
                var p1 = boundary.GetPoint2dAt(i);
                var p2 = boundary.GetPoint2dAt((i + 1) % n);

                if (TryRaySegmentIntersectionDistance(origin, rayDir, p1, p2, out double rayDistance))
                {
                    if (rayDistance < nearestDistance)
                    {
                        nearestDistance = rayDistance;
                        hasHit = true;
                    }
                }
            }

            return hasHit && nearestDistance < double.MaxValue;
        }

        /// <summary>
        /// Solves origin + t·ray = segStart + u·seg with 2D cross products; t is a true distance
        /// only because callers pass unit directions. Example: origin (0,0), ray (1,0), segment
        /// (3,−1)–(3,1) gives t = 3 and u = 0.5.
        /// </summary>
        private static bool TryRaySegmentIntersectionDistance(
            Point2d rayOrigin,
            Vector2d rayDirection,
            Point2d segStart,
            Point2d segEnd,
            out double rayDistance)
        {
            rayDistance = double.MaxValue;

            var segDir = segEnd - segStart;
            var diff = segStart - rayOrigin;

            var denom = Cross2D(rayDirection, segDir);
            // Parallel and collinear segments give a near-zero determinant and count as no hit.
            if (Math.Abs(denom) < 1e-9) return false;

            var t = Cross2D(diff, segDir) / denom; // parameter on ray
            var u = Cross2D(diff, rayDirection) / denom; // parameter on segment

            // t must be strictly positive, so a hit at the origin itself is ignored; u is allowed
            // a small tolerance so segment endpoints count.
            if (t > 1e-9 && u >= -1e-9 && u <= 1.0 + 1e-9)
            {
                rayDistance = t;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Z component of the 3D cross product; positive when b lies counterclockwise of a.
        /// </summary>
        private static double Cross2D(Vector2d a, Vector2d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// Tries four placements in order (inside at offset, inside at 1.5×offset, outside at
        /// offset, outside at 1.5×offset) and appends the first one HasCollision accepts; false if
        /// all four collide or the span is under 0.1.
        /// </summary>
        private static bool PlaceDimensionWithCollisionAvoidance(
            Transaction tr, BlockTableRecord ms, DimensionSpan span, double textHeight, double offset, string unitsSuffix,
            ObjectId dimLayerId, ObjectId dimStyleId, RoomRegion room, GeometryIndex index)
        {
            if (span.Length < 0.1) return false;

            // Placement strategies: inside/outside with offset adjustments
            var strategies = new[]
            {
                new PlacementStrategy { Inside = true, Offset = offset },
                new PlacementStrategy { Inside = true, Offset = offset * OPENING_MAX },
                new PlacementStrategy { Inside = false, Offset = offset },
                new PlacementStrategy { Inside = false, Offset = offset * OPENING_MAX }
            };

            foreach (var strategy in strategies)
            {
                var dim = CreateDimensionForSpan(span, textHeight, strategy.Offset, unitsSuffix, dimLayerId, dimStyleId, strategy.Inside);
                if (dim != null && !HasCollision(dim, room, index))
                {
                    ms.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                    return true;
                }
            }

            return false;
        }

        private static AlignedDimension CreateDimensionForSpan(DimensionSpan span, double textHeight, double offset, string unitsSuffix,
            ObjectId dimLayerId, ObjectId dimStyleId, bool inside)
        {
            try
            {
                var dim = new AlignedDimension();

                var spanMid = new Point3d((span.Start.X + span.End.X) * 0.5, (span.Start.Y + span.End.Y) * 0.5, 0.0);
                var offsetVector = new Vector3d(-span.Direction.Y, span.Direction.X, 0.0) * (inside ? -offset : offset);
                var dimLinePoint = spanMid + offsetVector;

                dim.XLine1Point = span.Start;
                dim.XLine2Point = span.End;
                dim.DimLinePoint = dimLinePoint;
                dim.LayerId = dimLayerId;

                if (dimStyleId != ObjectId.Null)
                {
                    dim.DimensionStyle = dimStyleId;
                }

                // Unlike the instruction path, a whitespace-only suffix is still applied here,
                // since only null or empty is skipped.
                if (!string.IsNullOrEmpty(unitsSuffix))
                {
                    dim.DimensionText = "<>" + unitsSuffix;
                }

                return dim;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A dimension collides when its extents' center lies outside the room, or when any
        /// non-dimension entity from the padded query overlaps its extents. No extents means no
        /// collision, and an exception counts as a collision.
        /// </summary>
        private static bool HasCollision(AlignedDimension dimension, RoomRegion room, GeometryIndex index)
        {
            try
            {
                var dimBounds = dimension.Bounds;
                if (!dimBounds.HasValue) return false;

                var paddedBounds = PolygonUtils.Inflate(dimBounds.Value, COLLISION_PAD);

                if (!IsDimensionWithinRoom(dimension, room))
                {
                    return true;
                }

                // Query nearby entities for collisions
                var nearby = index.QueryAABB(paddedBounds);

                foreach (var indexedEntity in nearby)
                {
                    // Existing dimensions in the index never block placement.
                    if (indexedEntity.Entity is AlignedDimension || indexedEntity.Entity is RotatedDimension)
                        continue;

                    if (BoundsIntersect(dimBounds.Value, indexedEntity.Bounds))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return true; // Assume collision on error
            }
        }

        /// <summary>
        /// Checks only the center of the dimension's extents against the boundary, so a dimension
        /// whose extents stick past the wall can still pass.
        /// </summary>
        private static bool IsDimensionWithinRoom(AlignedDimension dimension, RoomRegion room)
        {
            try
            {
                var dimBounds = dimension.Bounds;
                if (!dimBounds.HasValue) return false;

                var center = new Point3d(
                    (dimBounds.Value.MinPoint.X + dimBounds.Value.MaxPoint.X) * 0.5,
                    (dimBounds.Value.MinPoint.Y + dimBounds.Value.MaxPoint.Y) * 0.5,
                    0.0);

                return room.Boundary != null && PolygonUtils.ContainsPoint(room.Boundary, center);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive overlap test on X and Y only; boxes that merely touch at an edge count as
        /// intersecting, and Z is ignored.
        /// </summary>
        private static bool BoundsIntersect(Extents3d bounds1, Extents3d bounds2)
        {
            return bounds1.MinPoint.X <= bounds2.MaxPoint.X &&
                   bounds1.MaxPoint.X >= bounds2.MinPoint.X &&
                   bounds1.MinPoint.Y <= bounds2.MaxPoint.Y &&
                   bounds1.MaxPoint.Y >= bounds2.MinPoint.Y;
        }

        /// <summary>
        /// A measured span; a default instance has zero points, direction and length, which every
        /// caller rejects through its length check.
        /// </summary>
        private class DimensionSpan
        {
            public Point3d Start { get; set; }
            public Point3d End { get; set; }
            public Vector3d Direction { get; set; }
            public double Length { get; set; }
        }

        /// <summary>
        /// One candidate placement: Inside selects the right-hand side of the span direction, and
        /// Offset is the distance from the span midpoint.
        /// </summary>
        private class PlacementStrategy
        {
            public bool Inside { get; set; }
            public double Offset { get; set; }
        }
    }
}
