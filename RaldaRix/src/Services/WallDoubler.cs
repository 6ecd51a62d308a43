/*
 * Turns a wall graph into separate entities that draw each wall as two lines, adds them to model
 * space, and provides translation and bounds helpers for positioning them. BuildDoubleLines first
 * adjusts the graph in place. It then either hands the graph to the junction-centred builder or
 * offsets each edge, tessellates the offsets into lines and runs trim, join and prune passes over
 * them. Errors are caught and written to the editor, so callers get whatever was built or added
 * before the error instead of an exception. The list it returns is what ApplyTranslation moves and
 * AddToDatabase appends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    public static class WallDoubler
    {
        // Build double-line entities from a wall graph
        public static List<Entity> BuildDoubleLines(WallGraph graph, DoubleLineOptions options, Editor ed)
        {
            var result = new List<Entity>();
            
            try
            {
                ed.WriteMessage($"\n[Lanretia] Building double lines from {graph.Edges.Count} edges...");

                // Changes the caller's graph before either path reads it, so both builders see the
                // adjusted edges.
                WallGraphOrthogonalizer.Apply(graph, options);

                // This path is taken only for centre-line alignment with junction-centred geometry
                // turned on. It returns early and skips the offset, tessellation and cleanup steps
                // below.
                if (options.Alignment == AlignmentMode.CenterLine && options.UseJunctionCenteredGeometry)
                {
                    var junctionLines = DoubleLineJunctionBuilder.BuildCenterlineDoubleLines(graph, options);
                    foreach (var line in junctionLines)
                        result.Add(line);

                    int roomLoopCount = 0;
                    if (options.IncludeInteriorRoomLoops)
                    {
                        var roomLoops = InteriorRoomLoopBuilder.BuildInteriorRoomLoops(graph, options);
                        roomLoopCount = roomLoops.Count;
                        result.AddRange(roomLoops);
                    }

                    ed.WriteMessage($"\n[Lanretia] Junction-centered geometry: {junctionLines.Count} wall line(s), {roomLoopCount} interior room loop(s)");
                    return result;
                }

                var allCurves = new List<Curve>();

                // Create offset curves for each edge
                foreach (var edge in graph.Edges)
                {
                    // An edge with no geometry, or one whose offset throws, returns an empty list
                    // and adds nothing.
                    var curves = CreateOffsetCurvesForEdge(edge, options);
                    allCurves.AddRange(curves);
                }

                // Tessellate curves to lines
                var lineCurves = new List<Curve>();
                foreach (var curve in allCurves)
                {
                    var lines = CurveTessellator.TessellateToLines(curve, options.TessellationChordTolerance);
                    lineCurves.AddRange(lines.Cast<Curve>());
                    // Each offset curve is disposed once its lines have been taken; only the
                    // tessellated pieces move on.
                    curve.Dispose();
                }

                // Trim and join at junctions
                var processedCurves = lineCurves;
                // A zero or negative setting still gives one pass. Each pass feeds the previous
                // pass's output back through mitering, joining and, when enabled, pruning.
                var cleanupPasses = Math.Max(1, options.JunctionCleanupPasses);
                for (int pass = 0; pass < cleanupPasses; pass++)
                {
                    processedCurves = CurveOps.MiterCornersAndTrim(processedCurves, options);
                    processedCurves = CurveOps.JoinColinearSegments(processedCurves, options);

                    // Stub pruning runs when flush junctions are preferred or a positive stub
                    // length is set; with neither, dangling ends are kept.
                    if (options.PreferFlushJunctions || options.PruneStubLength > 0)
                    {
                        processedCurves = CurveOps.PruneDanglingStubs(processedCurves, options);
                    }
                }

                // Final conversion and validation
                foreach (var curve in processedCurves)
                {
                    if (curve is Line line)
                    {
                        result.Add(line);
                    }
                    else if (curve is Arc arc)
                    {
                        result.Add(arc);
                    }
                    else if (curve is Polyline polyline)
                    {
                        result.Add(polyline);
                    }
                    else if (curve != null)
                    {
                        // Fallback conversion
                        if (curve is Curve c)
                        {
                            // Any other curve type becomes a two-vertex polyline between its
                            // endpoints, so its intermediate shape is lost. If building that
                            // polyline fails, a plain Line is used instead. Null entries are
                            // dropped.
                            try
                            {
                                var fallbackPolyline = new Polyline();
                                fallbackPolyline.AddVertexAt(0, new Point2d(c.StartPoint.X, c.StartPoint.Y), 0, 0, 0);
                                fallbackPolyline.AddVertexAt(1, new Point2d(c.EndPoint.X, c.EndPoint.Y), 0, 0, 0);
                                result.Add(fallbackPolyline);
                            }
                            catch
                            {
                                result.Add(new Line(c.StartPoint, c.EndPoint));
                            }
                        }
                    }
                }

                ed.WriteMessage($"\n[Lanretia] Generated {result.Count} double-line entities");
            }
            catch (Exception ex)
            {
                // Entities already added to result before the exception are still returned.
                ed.WriteMessage($"\n[Lanretia] Error building double lines: {ex.Message}");
            }

            return result;
        }

        // Create offset curves for a single edge based on alignment mode
        private static List<Curve> CreateOffsetCurvesForEdge(WallEdge edge, DoubleLineOptions options)
        {
            var curves = new List<Curve>();
            
            try
            {
                // Exterior and interior edges take separate thicknesses from the options.
                double thickness = edge.IsExterior ? options.ExteriorThickness : options.InteriorThickness;
                
                switch (options.Alignment)
                {
                    case AlignmentMode.CenterLine:
                        // Create offset curves on both sides of centerline
                        double halfThickness = thickness / 2.0;
                        // Half the thickness on each side keeps the two faces one full thickness
                        // apart and centred on the edge: a thickness of 0.3 gives offsets of 0.15
                        // to each side.
                        if (edge.Geometry != null)
                        {
                            var offsetCurves = CurveOps.OffsetBothSides(edge.Geometry, halfThickness);
                            curves.AddRange(offsetCurves);
                        }
                        break;
                        
                    case AlignmentMode.InteriorFace:
                        // Create curve on interior face only
                        if (edge.Geometry != null)
                        {
                            if (edge.IsExterior)
                            {
                                // The full thickness goes to one side only. Exterior edges use the
                                // side opposite to interior edges, and ExteriorFace mirrors this
                                // choice.
                                curves.AddRange(CurveOps.OffsetOneSide(edge.Geometry, thickness, Side.Right));
                            }
                            else
                            {
                                curves.AddRange(CurveOps.OffsetOneSide(edge.Geometry, thickness, Side.Left));
                            }
                        }
                        break;
                        
                    case AlignmentMode.ExteriorFace:
                        // Create curve on exterior face only
                        if (edge.Geometry != null)
                        {
                            if (edge.IsExterior)
                            {
                                curves.AddRange(CurveOps.OffsetOneSide(edge.Geometry, thickness, Side.Left));
                            }
                            else
                            {
                                curves.AddRange(CurveOps.OffsetOneSide(edge.Geometry, thickness, Side.Right));
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // Skip edges that fail to process
            }
            
            return curves;
        }

        // Add entities to database in a specified layer
        public static int AddToDatabase(List<Entity> entities, Database db, string targetLayer, Editor ed)
        {
            int addedCount = 0;
            int invalidCount = 0;
            
            try
            {
                // The document is locked only when db belongs to the active document. For any
                // other database the using holds null and nothing is locked.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                
                using (var lockDoc = doc?.Database == db ? doc.LockDocument() : null)
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    var modelSpace = (BlockTableRecord)transaction.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // Ensure target layer exists
                    Layers.EnsureLayer(transaction, db, targetLayer);

                    foreach (var entity in entities)
                    {
                        try
                        {
                            if (entity == null)
                            {
                                invalidCount++;
                                continue;
                            }

                            // The layer is assigned before the entity is appended, and it must
                            // already exist, which the earlier EnsureLayer call arranges.
                            entity.Layer = targetLayer;
                            modelSpace.AppendEntity(entity);
                            transaction.AddNewlyCreatedDBObject(entity, true);
                            addedCount++;
                        }
                        catch (System.Exception entityEx)
                        {
                            // A failing entity is counted and logged without stopping the loop, so
                            // the remaining entities are still committed.
                            invalidCount++;
                            ed.WriteMessage($"\n[Lanretia] Skipped one generated entity: {entityEx.Message}");
                        }
                    }
                    
                    // Commits even when some entities were skipped. If an exception escapes before
                    // this point, disposing the uncommitted transaction discards every append, and
                    // the method returns 0.
                    transaction.Commit();
                    ed.WriteMessage($"\n[Lanretia] Added {addedCount} entities to layer '{targetLayer}'");
                    if (invalidCount > 0)
                    {
                        ed.WriteMessage($"\n[Lanretia] Skipped {invalidCount} invalid generated entities.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error adding entities to database: {ex.Message}");
                return 0;
            }
            
            return addedCount;
        }

        // Apply translation to all entities
        public static void ApplyTranslation(List<Entity> entities, Vector3d translation)
        {
            try
            {
                // A single try surrounds the whole loop, so the first entity that fails, or a null
                // entry, stops the rest while earlier entities stay moved.
                var transform = Matrix3d.Displacement(translation);
                foreach (var entity in entities)
                {
                    entity.TransformBy(transform);
                }
            }
            catch (Exception)
            {
                // Skip entities that fail to transform
            }
        }

        // Check whether extents are still at their default (all-zero) value
        private static bool IsEmpty(Extents3d extents)
        {
            // Treat a zero-sized/default extent as "empty".
            return extents.MinPoint.X == 0 &&
                   extents.MinPoint.Y == 0 &&
                   extents.MinPoint.Z == 0 &&
                   extents.MaxPoint.X == 0 &&
                   extents.MaxPoint.Y == 0 &&
                   extents.MaxPoint.Z == 0;
        }

        // Get bounding box of all entities
        public static Extents3d GetEntitiesBounds(List<Entity> entities)
        {
            // Uses the same pattern as the Placement2D helpers: the first box replaces the default
            // and later ones are merged in. An empty list, or one with no bounded entities,
            // returns the zeroed default. On an exception, whatever has been merged so far is
            // returned.
            var bounds = new Extents3d();
            
            try
            {
                foreach (var entity in entities)
                {
                    if (entity.Bounds.HasValue)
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
            }
            catch (Exception)
            {
                // Return empty bounds if calculation fails
            }
            
            return bounds;
        }
    }
}
