using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Identifies column entities from geometry layers based on shape, size, and position.
    /// Columns are typically square/rectangular blocks or polylines in COLUMN layers.
    /// </summary>
    public static class ColumnDetector
    {
        private const double MinColumnSize = 0.1;  // Minimum column dimension
        private const double MaxColumnArea = 100;  // Maximum column footprint area

        /// <summary>
        /// True when all coordinates of the extents are zero.
        /// </summary>
        private static bool IsEmpty(Extents3d extents)
        {
            // Extents whose corners are both at the origin count as "not yet set"; GetColumnStats
            // relies on this to seed its running bounds from the first column.
            return extents.MinPoint.X == 0 && extents.MinPoint.Y == 0 && extents.MinPoint.Z == 0
                && extents.MaxPoint.X == 0 && extents.MaxPoint.Y == 0 && extents.MaxPoint.Z == 0;
        }

        /// <summary>
        /// Find all column entities in a layer and compute their centroids.
        /// Returns (entity_id, centroid, extents) tuples.
        /// </summary>
        public static IReadOnlyList<(ObjectId id, Point3d centroid, Extents3d extents)> GetColumnCentroids(
            Transaction tr, BlockTableRecord btr, string layerName)
        {
            var results = new List<(ObjectId, Point3d, Extents3d)>();
            
            try
            {
                // Any exception thrown inside the scan, including the first entity that fails,
                // ends the loop, and the caller still gets the columns found up to that point.
                foreach (ObjectId entId in btr)
                {
                    var entity = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    // Layer names match without regard to case, so a request for "column" also
                    // finds entities on "COLUMN".
                    if (entity == null || !string.Equals(entity.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                    continue;

                    // Try to get geometry and compute centroid
                    var centroid = ComputeCentroid(entity);
                    // Extents are read separately from the centroid, so a block whose extents fail
                    // can still yield a centroid from its position and is then dropped here
                    // anyway.
                    var extents = GetExtents(entity);
                    
                    // An entity is kept only when it has both a centroid and extents and passes
                    // the size and shape tests; entity types without a centroid case are skipped.
                    if (centroid != null && extents != null && IsValidColumn(extents.Value))
                    {
                        results.Add((entId, centroid.Value, extents.Value));
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return results;
        }

        /// <summary>
        /// Compute the centroid of an entity.
        /// Handles Blocks, Polylines, and other geometry.
        /// </summary>
        private static Point3d? ComputeCentroid(Entity entity)
        {
            try
            {
                // The cases are checked in order, and only these five entity types give a
                // centroid; anything else returns null and is left out of the results.
                switch (entity)
                {
                    case BlockReference br:
                        return ComputeBlockCentroid(br);
                    
                    case Polyline pl:
                        return ComputePolylineCentroid(pl);
                    
                    case Circle c:
                        return ComputeCircleCentroid(c);
                    
                    case Line l:
                        return ComputeLineCentroid(l);
                    
                    case Arc a:
                        return ComputeArcCentroid(a);
                    
                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Compute block centroid by calculating the center of its geometric extents.
        /// </summary>
        private static Point3d ComputeBlockCentroid(BlockReference blockRef)
        {
            try
            {
                // Reading GeometricExtents can throw, for example for an empty block, and that
                // sends control to the insertion-point fallback below.
                Extents3d extents = blockRef.GeometricExtents;
                var min = extents.MinPoint;
                var max = extents.MaxPoint;
                // Centroid is the center of the bounding box
                return new Point3d(
                    (min.X + max.X) / 2.0,
                    (min.Y + max.Y) / 2.0,
                    (min.Z + max.Z) / 2.0
                );
            }
            catch
            {
                // Fallback: use block position if extents unavailable
                return blockRef.Position;
            }
        }

        /// <summary>
        /// Compute polyline centroid.
        /// </summary>
        private static Point3d ComputePolylineCentroid(Polyline polyline)
        {
            try
            {
                // For closed polylines, use polygon area-weighted centroid
                if (polyline.Closed && polyline.NumberOfVertices >= 3)
                {
                    return PolygonUtils.Centroid(polyline);
                }
                else
                {
                    // For open polylines, fallback to bounding box center
                    Extents3d extents = polyline.GeometricExtents;
                    return new Point3d(
                        (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                        (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                        (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0
                    );
                }
            }
            catch
            {
                // Fallback: use bounding box center
                Extents3d extents = polyline.GeometricExtents;
                // This fallback reads GeometricExtents again, so if that read is what failed, it
                // throws a second time; ComputeCentroid then catches it and returns null.
                return new Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                    (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0
                );
            }
        }

        /// <summary>
        /// Compute circle centroid.
        /// </summary>
        private static Point3d ComputeCircleCentroid(Circle circle)
        {
            return circle.Center;
        }

        /// <summary>
        /// Compute line centroid (mid-point).
        /// </summary>
        private static Point3d ComputeLineCentroid(Line line)
        {
            return new Point3d(
                (line.StartPoint.X + line.EndPoint.X) / 2.0,
                (line.StartPoint.Y + line.EndPoint.Y) / 2.0,
                (line.StartPoint.Z + line.EndPoint.Z) / 2.0
            );
        }

        /// <summary>
        /// Compute arc centroid.
        /// </summary>
        private static Point3d ComputeArcCentroid(Arc arc)
        {
            // An arc returns its circle's centre, which is not the midpoint of the arc itself.
            return arc.Center;
        }

        /// <summary>
        /// Get geometric extents of an entity.
        /// </summary>
        private static Extents3d? GetExtents(Entity entity)
        {
            try
            {
                return entity.GeometricExtents;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validate if entity geometry looks like a column (small square/rectangular block).
        /// </summary>
        private static bool IsValidColumn(Extents3d extents)
        {
            try
            {
                // Only X and Y are measured, so the check looks at the plan footprint and ignores
                // height.
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                double depth = extents.MaxPoint.Y - extents.MinPoint.Y;

                // Column should have reasonable dimensions
                if (width < MinColumnSize || depth < MinColumnSize)
                    return false;

                // Column should have limited footprint (not too huge)
                if (width * depth > MaxColumnArea)
                    return false;

                // Aspect ratio should be reasonable (max 10:1)
                double maxDim = Math.Max(width, depth);
                double minDim = Math.Min(width, depth);
                // minDim is at least MinColumnSize here, so the division cannot be by zero. For
                // example, 0.5 by 6 gives a ratio of 12, which is rejected; 0.5 by 4 gives 8,
                // which is kept.
                if (maxDim / minDim > 10.0)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compute column statistics.
        /// </summary>
        public static (int count, double avgWidth, double avgDepth, Extents3d bounds) GetColumnStats(
            IReadOnlyList<(ObjectId id, Point3d centroid, Extents3d extents)> columns)
        {
            if (columns.Count == 0)
            {
                // An empty list returns zeros instead of dividing by a count of zero.
                return (0, 0, 0, new Extents3d());
            }

            var bounds = new Extents3d();
            double totalWidth = 0, totalDepth = 0;

            foreach (var (_, _, ext) in columns)
            {
                double w = ext.MaxPoint.X - ext.MinPoint.X;
                double d = ext.MaxPoint.Y - ext.MinPoint.Y;
                totalWidth += w;
                totalDepth += d;

                // While bounds is still all zeros, the first column's extents replace it. Merging
                // instead would pull the origin into the result.
                if (IsEmpty(bounds))
                {
                    bounds = ext;
                }
                else
                {
                    bounds.AddExtents(ext);
                }
            }

            // The averages are plain means over all columns. For example, widths 0.4 and 0.6 give
            // an average width of 0.5.
            return (columns.Count, totalWidth / columns.Count, totalDepth / columns.Count, bounds);
        }
    }
}
