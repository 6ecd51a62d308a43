/*
 * Chooses where to put newly generated wall geometry so that its bounding box touches nothing
 * already in model space, and collects the extents of model space or of wall-layer entities.
 * FindOptimalPlacement leaves the geometry where it is when it is clear; otherwise it moves it
 * upward past the source drawing and tests each candidate box with HasOverlapWithExisting.
 * HasOverlapWithExisting scans model space in its own read transaction and compares boxes with
 * BoundsOverlap. Only Y offsets are ever produced. The bounds helpers merge entity extents
 * starting from a zeroed Extents3d and use IsEmpty to tell that nothing has been merged yet.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    public static class Placement2D
    {
        // Check if extents are empty (all-zero default value)
        private static bool IsEmpty(Extents3d extents)
        {
            // All six coordinates are compared exactly, so this matches the value of new
            // Extents3d() that the bounds helpers start from before any entity has been merged.
            return extents.MinPoint.X == 0 &&
                   extents.MinPoint.Y == 0 &&
                   extents.MinPoint.Z == 0 &&
                   extents.MaxPoint.X == 0 &&
                   extents.MaxPoint.Y == 0 &&
                   extents.MaxPoint.Z == 0;
        }

        // Calculate optimal position for double-line plan to avoid clashing
        public static Vector3d FindOptimalPlacement(Database db, Extents3d sourceBounds, Extents3d newGeometryBounds, Editor ed)
        {
            // Returned on the clear-in-place path and on any exception, so a failure leaves the
            // geometry where it was generated.
            var zeroTrans = new Vector3d(0, 0, 0);
            
            try
            {
                // Check if there's enough space at original location
                if (!HasOverlapWithExisting(db, newGeometryBounds, ed))
                {
                    ed.WriteMessage("\n[Lanretia] No overlap detected, placing at original location");
                    return zeroTrans;
                }

                // Each size is floored at 1.0 so that degenerate boxes still give a positive
                // margin and step. Example: source (0,0)-(20,10) with the new geometry at the same
                // spot gives sourceHeight 10, sourceWidth 20 and newHeight 10.
                double sourceHeight = Math.Max(sourceBounds.MaxPoint.Y - sourceBounds.MinPoint.Y, 1.0);
                double sourceWidth = Math.Max(sourceBounds.MaxPoint.X - sourceBounds.MinPoint.X, 1.0);
                double newHeight = Math.Max(newGeometryBounds.MaxPoint.Y - newGeometryBounds.MinPoint.Y, 1.0);
                // 8% of the larger source dimension, never below 0.5: max(20 × 0.08, 0.5) = 1.6 in
                // the example.
                double safeMargin = Math.Max(Math.Max(sourceHeight, sourceWidth) * 0.08, 0.5);
                // Lifts the bottom of the new box just above the top of the source, plus the
                // margin: 10 − 0 + 1.6 = 11.6. The value is negative when the new geometry already
                // sits higher, which is why the first translation floors it at safeMargin.
                double baseShift = sourceBounds.MaxPoint.Y - newGeometryBounds.MinPoint.Y + safeMargin;
                // Later candidates rise by 35% of the new height or by the margin, whichever is
                // larger: 3.5 in the example, so the tries are at 11.6, 15.1, 18.6 and so on.
                double searchStep = Math.Max(newHeight * 0.35, safeMargin);
                const int maxAttempts = 40;

                var upwardTranslation = new Vector3d(0, Math.Max(baseShift, safeMargin), 0);
                // Each attempt tests the current offset and then raises it, so after 40 misses the
                // vector is 40 steps past the first candidate: 11.6 + 40 × 3.5 = 151.6.
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    // Extents3d is a struct, so TransformBy moves only this copy and leaves
                    // newGeometryBounds untouched for the next attempt.
                    var candidateBounds = newGeometryBounds;
                    candidateBounds.TransformBy(Matrix3d.Displacement(upwardTranslation));

                    if (!HasOverlapWithExisting(db, candidateBounds, ed))
                    {
                        ed.WriteMessage($"\n[Lanretia] Placing double-line plan upward from source (offset Y: {upwardTranslation.Y:F2})");
                        return upwardTranslation;
                    }

                    upwardTranslation = new Vector3d(0, upwardTranslation.Y + searchStep, 0);
                }

                // Adds the full source height, the new height and the margin to the advanced
                // offset: 151.6 + 10 + 10 + 1.6 = 173.2 in the example.
                var fallbackTranslation = new Vector3d(0, upwardTranslation.Y + sourceHeight + newHeight + safeMargin, 0);
                var fallbackBounds = newGeometryBounds;
                fallbackBounds.TransformBy(Matrix3d.Displacement(fallbackTranslation));
                if (!HasOverlapWithExisting(db, fallbackBounds, ed))
                {
                    ed.WriteMessage($"\n[Lanretia] Applied fallback upward placement (offset Y: {fallbackTranslation.Y:F2})");
                    return fallbackTranslation;
                }

                ed.WriteMessage("\n[Lanretia] Warning: Could not find a clash-free placement; using highest tested upward offset.");
                // If even the fallback overlaps, the caller gets the advanced search offset
                // instead of zero, so the geometry still ends up above the source.
                return upwardTranslation;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error in placement calculation: {ex.Message}");
                return zeroTrans;
            }
        }

        // Check if a bounding box overlaps with existing entities
        private static bool HasOverlapWithExisting(Database db, Extents3d testBounds, Editor ed)
        {
            try
            {
                // Each call opens its own transaction and rescans model space, and one
                // FindOptimalPlacement run can call this up to 42 times.
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    int overlapCount = 0;
                    int entityCount = 0;

                    foreach (ObjectId objId in modelSpace)
                    {
                        if (!(transaction.GetObject(objId, OpenMode.ForRead, false) is Entity entity))
                            continue;

                        entityCount++;

                        if (entity.Bounds.HasValue)
                        {
                            if (BoundsOverlap(testBounds, entity.Bounds.Value))
                            {
                                overlapCount++;
                            }
                        }
                    }

                    transaction.Commit();
                    if (overlapCount > 0)
                    {
                        ed.WriteMessage($"\n[Lanretia] Found {overlapCount} overlapping entities out of {entityCount} checked");
                    }

                    return overlapCount > 0;
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error checking for overlaps: {ex.Message}");
                return false; // Assume no overlap if check fails
            }
        }

        // Check if two bounding boxes overlap using simple AABB collision
        private static bool BoundsOverlap(Extents3d bounds1, Extents3d bounds2)
        {
            // This is an axis-aligned test on X and Y only, with Z ignored. The comparisons are
            // inclusive, so boxes that only share an edge count as overlapping: (0,0)-(5,5) and
            // (5,0)-(9,5) meet at X = 5.
            return bounds1.MinPoint.X <= bounds2.MaxPoint.X &&
                   bounds1.MaxPoint.X >= bounds2.MinPoint.X &&
                   bounds1.MinPoint.Y <= bounds2.MaxPoint.Y &&
                   bounds1.MaxPoint.Y >= bounds2.MinPoint.Y;
        }

        // Get bounding box of all entities in current model space
        public static Extents3d GetModelSpaceBounds(Database db, Editor ed)
        {
            // Stays at the zeroed default when model space has no bounded entities or the scan
            // fails.
            var bounds = new Extents3d();
            
            try
            {
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    foreach (ObjectId objId in modelSpace)
                    {
                        if (!(transaction.GetObject(objId, OpenMode.ForRead, false) is Entity entity))
                            continue;

                        if (entity.Bounds.HasValue)
                        {
                            // The first box replaces the default instead of being added to it.
                            // Merging into zeros would pull in the origin, so a lone entity at
                            // (5,5)-(10,10) would come out as (0,0)-(10,10).
                            if (IsEmpty(bounds))
                            {
                                bounds = entity.Bounds.Value;
                            }
                            else
                            {
                                bounds.AddExtents(entity.Bounds.Value);
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error getting model space bounds: {ex.Message}");
            }
            
            return bounds;
        }

        // Get the bounds of only wall-related entities (filtered by layer)
        public static Extents3d GetWallEntitiesBounds(Database db, Editor ed)
        {
            // Uses the same merge as GetModelSpaceBounds, limited to entities whose layer
            // Layers.IsWallLayer accepts.
            var bounds = new Extents3d();
            
            try
            {
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    foreach (ObjectId objId in modelSpace)
                    {
                        if (!(transaction.GetObject(objId, OpenMode.ForRead, false) is Entity entity))
                            continue;

                        // Check if this entity is on a wall layer
                        if (entity.Bounds.HasValue && Layers.IsWallLayer(Layers.GetEntityLayer(entity)))
                        {
                            if (IsEmpty(bounds))
                            {
                                bounds = entity.Bounds.Value;
                            }
                            else
                            {
                                bounds.AddExtents(entity.Bounds.Value);
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error getting wall entities bounds: {ex.Message}");
            }
            
            return bounds;
        }

        // Calculate a safe margin based on drawing size
        public static double CalculateSafeMargin(Extents3d sourceBounds, double thickness)
        {
            // Use a margin that's at least 10% of the drawing size or 10x wall thickness, whichever is larger
            double drawingHeight = sourceBounds.MaxPoint.Y - sourceBounds.MinPoint.Y;
            double drawingWidth = sourceBounds.MaxPoint.X - sourceBounds.MinPoint.X;
            double drawingMaxDimension = Math.Max(drawingHeight, drawingWidth);
            
            // Example: a 40 × 25 drawing with thickness 0.3 gives 4 and 3, so the method returns
            // 4. A 5 × 5 drawing with thickness 0.05 gives 0.5 and 0.5, so the 1.0 floor wins.
            double percentageMargin = drawingMaxDimension * 0.1;
            double thicknessMargin = thickness * 10.0;
            double minMargin = 1.0; // Minimum 1 unit margin
            
            return Math.Max(Math.Max(percentageMargin, thicknessMargin), minMargin);
        }
    }
}
