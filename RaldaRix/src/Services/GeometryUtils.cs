/*
 * Reads AutoCAD entities into plain numbers and strings: a 2D bounding box as [xMin, yMin, xMax,
 * yMax], a 16-element row-major transform, color, lineweight, linetype and layer, plus angle
 * helpers and spline sampling. GetBoundingBox tries the entity's GeometricExtents first, and only
 * when that throws or comes back all zero does it hand off to GetBoundingBoxFromVertices, which
 * gathers points per entity type. The bounding-box, transform, color, lineweight, linetype and
 * layer readers catch exceptions and return a fixed default (zero box, identity matrix, ByLayer,
 * "0") instead of throwing. The class holds no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// Geometry utility functions for extracting entity data.
    /// </summary>
    public static class GeometryUtils
    {
        /// <summary>
        /// Checks whether an Extents3d is empty (all zeros).
        /// </summary>
        private static bool IsEmpty(Extents3d extents)
        {
            // Exact comparison with zero means an extents whose min and max both sit at the origin
            // counts as missing, so a zero-size entity at the origin is also routed to the vertex
            // fallback.
            return extents.MinPoint.X == 0
                && extents.MinPoint.Y == 0
                && extents.MinPoint.Z == 0
                && extents.MaxPoint.X == 0
                && extents.MaxPoint.Y == 0
                && extents.MaxPoint.Z == 0;
        }

        /// <summary>
        /// Returns bounding box as [xMin, yMin, xMax, yMax].
        /// Uses AutoCAD's native GeometricExtents when available,
        /// falling back to manual vertex extraction only if needed.
        /// </summary>
        public static double[] GetBoundingBox(Entity entity)
        {
            // First try the native GeometricExtents — fastest and most accurate
            try
            {
                // If reading GeometricExtents throws, the empty catch below sends the entity to
                // the vertex path just as an all-zero result does.
                var extents = entity.GeometricExtents;
                if (!IsEmpty(extents))
                {
                    // Only X and Y are kept and Z of both corners is dropped, so the result is a
                    // plan-view footprint.
                    return new[]
                    {
                        extents.MinPoint.X,
                        extents.MinPoint.Y,
                        extents.MaxPoint.X,
                        extents.MaxPoint.Y
                    };
                }
            }
            catch
            {
                // Fall through to manual calculation
            }

            // Fallback: manual vertex extraction
            return GetBoundingBoxFromVertices(entity);
        }

        /// <summary>
        /// Manual vertex extraction fallback for entities where GeometricExtents is empty/zero.
        /// </summary>
        private static double[] GetBoundingBoxFromVertices(Entity entity)
        {
            // Points are collected per entity type and the box is their min/max, so the result
            // covers only the points added below.
            var vertices = new List<Point3d>();

            // Any exception while gathering points returns the all-zero box.
            try
            {
                switch (entity)
                {
                    case Line line:
                        vertices.Add(line.StartPoint);
                        vertices.Add(line.EndPoint);
                        break;

                    case Polyline pl:
                        // Lightweight polyline vertices are read by index; only vertex positions
                        // are added, with no points between vertices.
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                            vertices.Add(pl.GetPoint3dAt(i));
                        break;

                    case Polyline2d pl2d:
                        // Polyline2d enumerates vertex ObjectIds, which have to be opened through
                        // a transaction to read each Vertex2d position.
                        using (var tr = pl2d.Database.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId vertId in pl2d)
                                vertices.Add(((Vertex2d)tr.GetObject(vertId, OpenMode.ForRead)).Position);
                        }
                        break;

                    case Polyline3d pl3d:
                        foreach (ObjectId vertId in pl3d)
                        {
                            // Invalid or erased vertex ids are skipped before opening, and each
                            // remaining vertex is read in its own transaction that is committed
                            // after the read.
                            if (!vertId.IsValid || vertId.IsErased) continue;
                            using (var tr = pl3d.Database.TransactionManager.StartTransaction())
                            {
                                var vert = tr.GetObject(vertId, OpenMode.ForRead) as PolylineVertex3d;
                                if (vert != null)
                                    vertices.Add(vert.Position);
                                tr.Commit();
                            }
                        }
                        break;

                    case Arc arc:
                        vertices.Add(arc.StartPoint);
                        vertices.Add(arc.EndPoint);
                        vertices.Add(arc.Center);
                        vertices.Add(arc.Center);
                        break;

                    case Circle circle:
                        vertices.Add(circle.Center);
                        vertices.Add(new Point3d(circle.Center.X + circle.Radius, circle.Center.Y, circle.Center.Z));
                        break;

                    case Spline spline:
                        // The interval count is the integer part of the parameter span plus one,
                        // capped at 20: a span of 0 to 3.5 gives 4 intervals and 5 points, and a
                        // span of 0 to 50 gives 20 intervals and 21 points.
                        int sampleCount = Math.Min(20, (int)(spline.EndParam - spline.StartParam) + 1);
                        for (int i = 0; i <= sampleCount; i++)
                        {
                            // Parameters are evenly spaced from StartParam to EndParam, with both
                            // ends included.
                            double param = spline.StartParam + (spline.EndParam - spline.StartParam) * i / sampleCount;
                            vertices.Add(spline.GetPointAtParameter(param));
                        }
                        break;

                    case Hatch hatch:
                        for (int i = 0; i < hatch.NumberOfLoops; i++)
                        {
                            hatch.GetLoopAt(i);
                        }
                        break;

                    case BlockReference br:
                        // For blocks, use the world geometry bounds directly (includes scaling)
                        vertices.Add(br.Position);
                        // Bounds is nullable, so its corners are added only when it has a value
                        // that is not all zero; otherwise the insertion point alone is used.
                        var blockBounds = br.Bounds;
                        if (blockBounds.HasValue && !IsEmpty(blockBounds.Value))
                        {
                            vertices.Add(blockBounds.Value.MinPoint);
                            vertices.Add(blockBounds.Value.MaxPoint);
                        }
                        break;

                    case DBText text:
                        vertices.Add(text.Position);
                        break;

                    case MText mtext:
                        vertices.Add(mtext.Location);
                        break;
                }
            }
            catch
            {
                return new double[] { 0, 0, 0, 0 };
            }

            // Entity types not handled above, or ones that yield no points, give the same all-zero
            // box that the catch returns.
            if (vertices.Count == 0)
                return new double[] { 0, 0, 0, 0 };

            return new[]
            {
                vertices.Min(p => p.X),
                vertices.Min(p => p.Y),
                vertices.Max(p => p.X),
                vertices.Max(p => p.Y)
            };
        }

        /// <summary>
        /// Convert radians to degrees.
        /// </summary>
        public static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;

        /// <summary>
        /// Convert degrees to radians.
        /// </summary>
        public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>
        /// Normalize angle to [0, 360) degrees.
        /// </summary>
        public static double NormalizeAngleDegrees(double angleDegrees)
        {
            while (angleDegrees < 0) angleDegrees += 360;
            while (angleDegrees >= 360) angleDegrees -= 360;
            // The loops shift by whole turns, so -30 becomes 330, 725 becomes 5 and exactly 360
            // becomes 0.
            return angleDegrees;
        }

        /// <summary>
        /// Sample spline to polyline vertices.
        /// </summary>
        public static List<double[]> SampleSplineToPolyline(Spline spline, double tolerance)
        {
            // Points are returned as [x, y, z] arrays, with both endpoints of the parameter range
            // included.
            var pts = new List<double[]>();
            try
            {
                double startParam = spline.StartParam;
                double paramRange = spline.EndParam - startParam;
                // The interval count is ten times the parameter span divided by tolerance, clamped
                // to 10..100, so a smaller tolerance gives more points: a span of 1 with tolerance
                // 0.5 gives 20 intervals and 21 points, and a very short span still gets 10.
                int sampleCount = Math.Max(10, Math.Min(100, (int)(paramRange / tolerance * 10)));

                for (int i = 0; i <= sampleCount; i++)
                {
                    double param = startParam + paramRange * i / sampleCount;
                    var pt3d = spline.GetPointAtParameter(param);
                    pts.Add(new[] { pt3d.X, pt3d.Y, pt3d.Z });
                }
            }
            catch
            {
                // The fallback uses a fixed 20 intervals (21 points), and an exception thrown
                // inside this catch is not handled and reaches the caller.
                double start = spline.StartParam;
                double end = spline.EndParam;
                for (int i = 0; i <= 20; i++)
                {
                    double param = start + (end - start) * i / 20.0;
                    var pt3d = spline.GetPointAtParameter(param);
                    pts.Add(new[] { pt3d.X, pt3d.Y, pt3d.Z });
                }
            }
            return pts;
        }

        /// <summary>
        /// Get transformation matrix for a block reference.
        /// </summary>
        public static double[] GetTransformMatrix(Entity entity)
        {
            // The matrix starts as the 4x4 identity in row-major order and is returned unchanged
            // for anything that is not a BlockReference, or if reading the transform throws.
            var matrix = new double[16];
            matrix[0] = matrix[5] = matrix[10] = matrix[15] = 1;

            try
            {
                if (entity is BlockReference br)
                {
                    var blockTransform = br.BlockTransform;
                    // BlockTransform is copied row by row, so indices 3, 7 and 11 hold the
                    // translation and 12 to 15 hold the bottom row.
                    matrix[0] = blockTransform[0, 0];
                    matrix[1] = blockTransform[0, 1];
                    matrix[2] = blockTransform[0, 2];
                    matrix[3] = blockTransform[0, 3];
                    matrix[4] = blockTransform[1, 0];
                    matrix[5] = blockTransform[1, 1];
                    matrix[6] = blockTransform[1, 2];
                    matrix[7] = blockTransform[1, 3];
                    matrix[8] = blockTransform[2, 0];
                    matrix[9] = blockTransform[2, 1];
                    matrix[10] = blockTransform[2, 2];
                    matrix[11] = blockTransform[2, 3];
                    matrix[12] = blockTransform[3, 0];
                    matrix[13] = blockTransform[3, 1];
                    matrix[14] = blockTransform[3, 2];
                    matrix[15] = blockTransform[3, 3];
                }
            }
            catch
            {
                // Default identity matrix
            }

            return matrix;
        }

        /// <summary>
        /// Get entity color (RGB or ACI + ByLayer/ByBlock flag).
        /// </summary>
        public static DwgColor GetEntityColor(Entity entity)
        {
            // ByLayer is checked before ByBlock, and only other colors take the ACI or RGB path;
            // failures fall back to IsByLayer.
            var colorInfo = new DwgColor();

            try
            {
                var entityColor = entity.Color;
                if (entityColor != null)
                {
                    if (entityColor.IsByLayer)
                    {
                        colorInfo.IsByLayer = true;
                    }
                    else if (entityColor.IsByBlock)
                    {
                        colorInfo.IsByBlock = true;
                    }
                    else
                    {
                        // Use ColorIndex property (more reliable than RGB for ACI colors)
                        try
                        {
                            // ACI colours set the index; true colours set R, G and B.
                            if (entityColor.IsByAci)
                            {
                                // For an ACI color only the index is stored, and R, G and B are
                                // not assigned.
                                colorInfo.Aci = entityColor.ColorIndex;
                            }
                            else
                            {
                                colorInfo.R = entityColor.Red;
                                colorInfo.G = entityColor.Green;
                                colorInfo.B = entityColor.Blue;
                            }
                        }
                        catch
                        {
                            // Fallback to RGB
                            try
                            {
                                // This path is reached only if IsByAci or ColorIndex threw, and it
                                // tries the RGB components instead.
                                colorInfo.R = entityColor.Red;
                                colorInfo.G = entityColor.Green;
                                colorInfo.B = entityColor.Blue;
                            }
                            catch
                            {
                                // Assume ByLayer on error
                                colorInfo.IsByLayer = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure while reading entity.Color reports the color as ByLayer.
                colorInfo.IsByLayer = true;
            }

            return colorInfo;
        }

        /// <summary>
        /// Get entity lineweight.
        /// </summary>
        public static double GetEntityLineweight(Entity entity)
        {
            try
            {
                var lw = entity.LineWeight;
                // The LineWeight enum's integer value is returned, so LineWeight025 gives 25 and
                // negative special values such as ByLayer pass through unchanged; an exception
                // gives 0.
                return (int)lw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get entity linetype.
        /// </summary>
        public static string GetEntityLinetype(Entity entity)
        {
            try
            {
                // A null linetype name is reported as "ByLayer", and the same string is returned
                // if the property throws.
                return entity.Linetype ?? "ByLayer";
            }
            catch
            {
                return "ByLayer";
            }
        }

        /// <summary>
        /// Get entity layer name.
        /// </summary>
        public static string GetEntityLayer(Entity entity)
        {
            try
            {
                // Layer "0" is returned when the name is null or can't be read.
                return entity.Layer ?? "0";
            }
            catch
            {
                return "0";
            }
        }
    }
}
