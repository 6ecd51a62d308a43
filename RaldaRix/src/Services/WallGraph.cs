/*
 * Turns drawing curves into a planar wall graph and marks which walls lie on the outside. A build
 * starts from model-space entities on wall layers or from the user's selection, and drops short or
 * non-line-like entities. It then runs a fixed sequence: break curves into straight pieces and cut
 * them where they cross (Edges), merge nearby endpoints into shared nodes (Nodes), orient each
 * edge from its lower to its higher node id, and classify exterior edges. Edge and node ids are
 * list indices that link the two lists, so the lists must keep their order once built. Closed
 * faces are found by walking half-edges around each node in angle order, and the sign of each
 * traced loop's area separates bounded faces from the outer boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Wall graph analysis service that extracts, cleans, and builds topology
    /// from selected wall geometry for double line plan generation.
    /// </summary>
    public class WallGraph
    {
        /// <summary>
        /// Half-edge: one direction of travel along an undirected edge. Each edge with two distinct
        /// nodes yields two of these, one per direction. Angle is the heading from FromNodeId to
        /// ToNodeId in radians from Math.Atan2, in the range −π to π, and orders the half-edges
        /// around their start node.
        /// </summary>
        private sealed class DirectedEdgeRef
        {
            public int EdgeId { get; set; }
            public int FromNodeId { get; set; }
            public int ToNodeId { get; set; }
            public double Angle { get; set; }
        }

        /// <summary>
        /// The index in this list is the edge id stored in WallNode.ConnectedEdgeIds and in face
        /// records; BuildEdgesFromCurves rebuilds it from scratch.
        /// </summary>
        public List<WallEdge> Edges { get; set; } = new List<WallEdge>();
        /// <summary>
        /// The index in this list is the node id held in WallEdge.ConnectedNodeIds; BuildNodes
        /// fills it once Edges exist.
        /// </summary>
        public List<WallNode> Nodes { get; set; } = new List<WallNode>();
        /// <summary>
        /// Layer names of accepted entities in first-seen order, each listed once.
        /// </summary>
        public List<string> WallLayers { get; set; } = new List<string>();
        /// <summary>
        /// Union of all edge bounds after splitting; it keeps the all-zero default when no edges
        /// are produced.
        /// </summary>
        public Extents3d Bounds { get; set; }

        /// <summary>
        /// Build wall graph from model space entities on specified layers
        /// </summary>
        public static WallGraph BuildFromModelSpace(Database db, Editor ed, DoubleLineOptions options)
        {
            // The graph is created before the try block, so the caller always gets an object back,
            // possibly empty or only partly built if an exception is caught below.
            var graph = new WallGraph();

            try
            {
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)trans.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), 
                        OpenMode.ForRead);

                    // Collect all eligible entities first
                    var entities = new List<(Entity entity, ObjectId objectId, string layer)>();
                    
                    foreach (ObjectId entityId in btr)
                    {
                        var entity = trans.GetObject(entityId, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // Model-space entities are kept only when Layers.IsWallLayer accepts their
                        // layer; the selection path below makes no such layer check.
                        string layer = Layers.GetEntityLayer(entity);
                        if (!Layers.IsWallLayer(layer)) continue;

                        // Only include line-like entities (Line, Arc, Polyline)
                        if (!(entity is Line || entity is Arc || entity is Polyline))
                            continue;

                        // Apply basic length filtering
                        if (entity is Line line && GetLineLength(line) < options.MinEdgeLength)
                            continue;
                        
                        // Arc length uses the counterclockwise sweep, and polyline length sums
                        // straight vertex-to-vertex distances (see GetCurveLength), so entities
                        // shorter than MinEdgeLength are dropped before any splitting.
                        if (entity is Arc arc && GetCurveLength(arc) < options.MinEdgeLength)
                            continue;
                        
                        if (entity is Polyline poly && GetCurveLength(poly) < options.MinEdgeLength)
                            continue;

                        entities.Add((entity, entityId, layer));

                        if (!graph.WallLayers.Contains(layer))
                            graph.WallLayers.Add(layer);
                    }

                    // Build edges from all collected entities as a batch.
                    var curvesWithMetadata = new List<(Curve curve, ObjectId objectId, string layer)>();
                    // Every kept entity is a Line, Arc or Polyline, and each derives from Curve,
                    // so this pass only changes the static type in the tuple.
                    foreach (var (entity, objectId, layer) in entities)
                    {
                        if (entity is Curve curve)
                        {
                            curvesWithMetadata.Add((curve, objectId, layer));
                        }
                    }

                    // The four build steps must run in this order: nodes are made from edge
                    // endpoints, orientation needs node ids, and classification walks faces over
                    // node positions and degrees.
                    graph.BuildEdgesFromCurves(curvesWithMetadata, options.VertexTol);
                    
                    // Build nodes from edge endpoints
                    graph.BuildNodes(options.VertexTol);
                    
                    // Normalize edge orientation (low node -> high node)
                    graph.NormalizeEdgeOrientation();
                    
                    // Detect exterior edges
                    graph.ClassifyExteriorEdges();

                    // Edge geometry is made of clones or new Line objects that are never added to
                    // the database, so it stays usable after this transaction is disposed.
                    trans.Commit();
                }

                ed.WriteMessage($"\n[Lanretia] Built wall graph: {graph.Edges.Count} edges, {graph.Nodes.Count} nodes, {graph.WallLayers.Count} wall layers");
            }
            catch (System.Exception ex)
            {
                // Errors are written to the command line and swallowed; the graph returned below
                // may then be empty or hold only the steps completed before the failure.
                ed.WriteMessage($"\n[Lanretia] Error building wall graph: {ex.Message}");
            }

            return graph;
        }

        /// <summary>
        /// Build wall graph from selected entities
        /// </summary>
        public static WallGraph BuildFromSelection(Database db, Editor ed, DoubleLineOptions options)
        {
            var graph = new WallGraph();

            try
            {
                // Get selection
                PromptSelectionResult selResult = ed.SelectImplied();
                // SelectImplied returns the pickfirst set, the objects already selected when the
                // command starts; when it gives nothing, the user is prompted.
                SelectionSet ss = selResult.Status == PromptStatus.OK ? selResult.Value : null;

                if (ss == null)
                {
                    // Prompt user to select geometry
                    var selOpts = new PromptSelectionOptions();
                    selOpts.MessageForAdding = "\nSelect single-line plan geometry for double line plan: ";
                    
                    // DXF filter: group code 0 matches entity type names and the two −4 entries
                    // bracket them in an OR, so the prompt accepts only lines, arcs and the two
                    // polyline kinds.
                    var filterList = new[] {
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(-4, "<OR"),
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "LINE"),
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "ARC"),
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "LWPOLYLINE"),
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "POLYLINE"),
                        new Autodesk.AutoCAD.DatabaseServices.TypedValue(-4, "OR>")
                    };
                    var filter = new SelectionFilter(filterList);
                    
                    PromptSelectionResult res = ed.GetSelection(selOpts, filter);
                    if (res.Status == PromptStatus.OK)
                        ss = res.Value;
                }

                // Either the prompt was cancelled or nothing matched; an empty graph is returned
                // without opening a transaction.
                if (ss == null || ss.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] No geometry selected for the single-line plan.");
                    return graph;
                }

                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var curvesWithMetadata = new List<(Curve curve, ObjectId objectId, string layer)>();

                    foreach (SelectedObject selObj in ss)
                    {
                        if (selObj == null) continue;
                        if (selObj.ObjectId.IsNull) continue;

                        var entity = trans.GetObject(selObj.ObjectId, OpenMode.ForRead) as Entity;
                        if (entity == null) continue;

                        // Only include line-like entities (Line, Arc, Polyline)
                        if (!(entity is Line || entity is Arc || entity is Polyline))
                            continue;
                        
                        // The pickfirst set bypasses the prompt's filter, so the type checks here
                        // also cover preselected objects.
                        var curve = entity as Curve;
                        if (curve == null) continue;

                        // No wall-layer test is applied on this path, so WallLayers ends up
                        // listing every layer found among the selected curves.
                        string layer = Layers.GetEntityLayer(entity);
                        
                        // Apply basic length filtering
                        if (entity is Line line && GetLineLength(line) < options.MinEdgeLength)
                            continue;
                        
                        if (entity is Arc arc && GetCurveLength(arc) < options.MinEdgeLength)
                            continue;
                        
                        if (entity is Polyline poly && GetCurveLength(poly) < options.MinEdgeLength)
                            continue;

                        curvesWithMetadata.Add((curve, selObj.ObjectId, layer));
                        
                        if (!graph.WallLayers.Contains(layer))
                            graph.WallLayers.Add(layer);
                    }

                    // Same ordered pipeline as BuildFromModelSpace: edges, then nodes, then
                    // orientation, then exterior classification.
                    graph.BuildEdgesFromCurves(curvesWithMetadata, options.VertexTol);
                    graph.BuildNodes(options.VertexTol);
                    graph.NormalizeEdgeOrientation();
                    graph.ClassifyExteriorEdges();

                    trans.Commit();
                }

                ed.WriteMessage($"\n[Lanretia] Built wall graph from selection: {graph.Edges.Count} edges, {graph.Nodes.Count} nodes");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error building wall graph from selection: {ex.Message}");
            }

            return graph;
        }

        /// <summary>
        /// Build edge segments from curves. Each curve is decomposed into
        /// straight segments at bulge points, then all segments are split at
        /// every intersection point so that crossing walls share a vertex in the graph.
        /// </summary>
        private void BuildEdgesFromCurves(List<(Curve curve, ObjectId objectId, string layer)> curves, double vertexTol)
        {
            // Clearing Edges and Bounds rebuilds the edge list entirely; Nodes is left alone and
            // no longer matches the edges until BuildNodes runs.
            Edges.Clear();
            Bounds = new Extents3d();

            // Step 1: Collect all individual segments from all curves.
            var allSegments = new List<(Curve curve, ObjectId objectId, string layer)>();

            foreach (var (curve, objectId, layer) in curves)
            {
                // A polyline comes back as several Lines; a line or an arc comes back as one
                // clone.
                var decomposed = DecomposeCurve(curve);
                foreach (var seg in decomposed)
                {
                    // Each piece keeps the ObjectId and layer of its source entity, so one entity
                    // can own many edges.
                    allSegments.Add((seg, objectId, layer));
                }
            }

            // Step 2: Split segments at intersection points and create edges.
            foreach (var (curve, objectId, layer) in SplitSegmentsAtIntersections(allSegments, vertexTol))
            {
                // StartPoint and EndPoint are copied from the geometry here;
                // NormalizeEdgeOrientation later overwrites them with node positions.
                var edge = new WallEdge
                {
                    Geometry = curve,
                    StartPoint = curve.StartPoint,
                    EndPoint = curve.EndPoint,
                    Length = GetCurveLength(curve),
                    Bounds = curve.Bounds ?? new Extents3d(),
                    Layer = layer,
                    SourceEntityId = objectId
                };
                Edges.Add(edge);

                // An all-zero Extents3d is the starting value set above, so the first edge
                // replaces it instead of being merged with the origin.
                if (IsEmpty(Bounds))
                {
                    Bounds = edge.Bounds;
                }
                else
                {
                    // Extents3d is a struct, so AddExtents works on a local copy that is then
                    // written back to the property.
                    var bounds = Bounds;
                    bounds.AddExtents(edge.Bounds);
                    Bounds = bounds;
                }
            }
        }

        /// <summary>
        /// Split segments at intersection points between different segments.
        /// This ensures that intersecting walls share the same vertex in the graph,
        /// which is critical for proper exterior face detection and connectivity.
        /// </summary>
        private List<(Curve curve, ObjectId objectId, string layer)> SplitSegmentsAtIntersections(
            List<(Curve curve, ObjectId objectId, string layer)> segments,
            double vertexTol)
        {
            // With zero or one segment there is nothing to intersect, and the input list itself is
            // returned.
            if (segments.Count <= 1)
                return segments;

            var result = new List<(Curve curve, ObjectId objectId, string layer)>();

            // Only Line pieces take part in splitting, and arcs pass through unchanged. Index is
            // the position in segments, so each split list can be matched back to its segment
            // later.
            var lineSegments = segments
                .Select((segment, index) => new { Index = index, Line = segment.curve as Line, Segment = segment })
                .Where(item => item.Line != null)
                .ToList();

            var splitPoints = new Dictionary<int, List<double>>();
            foreach (var lineSegment in lineSegments)
            {
                // Each line starts with its own ends, 0 and 1, as split parameters, so a line that
                // crosses nothing is still rebuilt as one new Line from 0 to 1.
                splitPoints[lineSegment.Index] = new List<double> { 0.0, 1.0 };
            }

            // Every pair of lines is tested once, so the work grows with the square of the number
            // of line pieces.
            for (int i = 0; i < lineSegments.Count; i++)
            {
                for (int j = i + 1; j < lineSegments.Count; j++)
                {
                    var first = lineSegments[i].Line;
                    var second = lineSegments[j].Line;
                    if (!TryGetSegmentIntersectionParameters(first, second, vertexTol, out var firstT, out var secondT))
                        continue;

                    // The distance tolerance becomes a parameter tolerance for each line. Example:
                    // length 100 and VertexTol 0.5 give 0.005, so a new split within 0.01 of an
                    // existing one, about 1 drawing unit, is ignored.
                    AddSplitParameter(splitPoints[lineSegments[i].Index], firstT, vertexTol / first.Length);
                    AddSplitParameter(splitPoints[lineSegments[j].Index], secondT, vertexTol / second.Length);
                }
            }

            for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                if (!(segment.curve is Line line))
                {
                    result.Add(segment);
                    continue;
                }

                if (!splitPoints.TryGetValue(segmentIndex, out var parameters))
                {
                    result.Add(segment);
                    continue;
                }

                // Sorting turns the parameters into consecutive intervals, and each adjacent pair
                // becomes one sub-line.
                parameters.Sort();

                for (int i = 0; i < parameters.Count - 1; i++)
                {
                    double startT = parameters[i];
                    double endT = parameters[i + 1];
                    // An interval is dropped when it is nearly empty in parameter terms, or when
                    // its ends are no more than VertexTol (at least 0.0001) apart in space. This
                    // keeps a sub-line from collapsing into a single node.
                    if (endT - startT <= 1e-6)
                        continue;

                    var startPoint = Interpolate(line.StartPoint, line.EndPoint, startT);
                    var endPoint = Interpolate(line.StartPoint, line.EndPoint, endT);
                    if (startPoint.DistanceTo(endPoint) <= Math.Max(vertexTol, 0.0001))
                        continue;

                    // Every piece is a new Line object, independent of the decomposed segment it
                    // was cut from.
                    result.Add((new Line(startPoint, endPoint), segment.objectId, segment.layer));
                }
            }

            return result;
        }

        private static void AddSplitParameter(List<double> parameters, double value, double tolerance)
        {
            foreach (var existing in parameters)
            {
                // A new split is ignored when it falls within twice the tolerance of an existing
                // one. The caller gives the tolerance as a fraction of the line's length, so it
                // compares with the 0..1 parameter range.
                if (Math.Abs(existing - value) <= Math.Max(tolerance * 2, 1e-6))
                    return;
            }

            // Values that the extended intersection test reports just beyond the line are clamped
            // onto its ends; a clamped 0 or 1 is normally already rejected above as a duplicate.
            parameters.Add(Math.Max(0.0, Math.Min(1.0, value)));
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives start, t = 1 gives end, and t = 0.25 gives the point a
        /// quarter of the way along.
        /// </summary>
        private static Point3d Interpolate(Point3d start, Point3d end, double t)
        {
            return new Point3d(
                start.X + (end.X - start.X) * t,
                start.Y + (end.Y - start.Y) * t,
                start.Z + (end.Z - start.Z) * t);
        }

        private static bool TryGetSegmentIntersectionParameters(Line first, Line second, double tolerance, out double firstT, out double secondT)
        {
            firstT = 0.0;
            secondT = 0.0;

            var p1 = first.StartPoint;
            var r = first.EndPoint - first.StartPoint;
            var p2 = second.StartPoint;
            var s = second.EndPoint - second.StartPoint;
            // Only X and Y take part; Z is ignored, so lines at different heights can still be
            // found to cross in plan.
            var cross = Cross2D(r, s);

            // Parallel or collinear lines have no single crossing point. Instead, an endpoint of
            // either line lying on the other counts, which joins lines that meet end-to-middle or
            // overlap. Only the first such endpoint found is reported.
            if (Math.Abs(cross) <= 1e-9)
            {
                if (TryGetEndpointOnSegment(first, second, tolerance, out firstT, out secondT))
                    return true;

                // This call swaps the roles of the lines, so its out arguments are swapped too and
                // firstT still refers to the first line.
                if (TryGetEndpointOnSegment(second, first, tolerance, out secondT, out firstT))
                    return true;

                return false;
            }

            var qp = p2 - p1;
            // Solves p1 + t·r = p2 + u·s with 2D cross products. Example: first (0,0)-(10,0),
            // second (5,−2)-(5,2): r = (10,0), s = (0,4), cross = 40, qp = (5,−2), so t = 20/40 =
            // 0.5 and u = 20/40 = 0.5.
            double t = Cross2D(qp, s) / cross;
            double u = Cross2D(qp, r) / cross;
            // This margin is in parameter units, not distance. With tolerance 0.01 it is 0.1, so a
            // crossing up to a tenth of a line's length past its end is still accepted and clamped
            // onto that end.
            double extendedTolerance = Math.Max(tolerance * 10.0, 0.0001);
            if (t < -extendedTolerance || t > 1.0 + extendedTolerance || u < -extendedTolerance || u > 1.0 + extendedTolerance)
                return false;

            firstT = Math.Max(0.0, Math.Min(1.0, t));
            secondT = Math.Max(0.0, Math.Min(1.0, u));
            return true;
        }

        /// <summary>
        /// Tests the start point, then the end point, of endpointOwner against host. It reports 0
        /// or 1 for the owner, plus the matching parameter on host.
        /// </summary>
        private static bool TryGetEndpointOnSegment(Line endpointOwner, Line host, double tolerance, out double endpointOwnerT, out double hostT)
        {
            endpointOwnerT = 0.0;
            hostT = 0.0;

            if (TryProjectPointToSegment(host, endpointOwner.StartPoint, tolerance, out var startT))
            {
                endpointOwnerT = 0.0;
                hostT = startT;
                return true;
            }

            if (TryProjectPointToSegment(host, endpointOwner.EndPoint, tolerance, out var endT))
            {
                endpointOwnerT = 1.0;
                hostT = endT;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Projects point onto the line. It succeeds when the projection lies within 1% beyond
        /// either end and the clamped closest point is within ten times tolerance (at least
        /// 0.0001); a zero-length line always fails.
        /// </summary>
        private static bool TryProjectPointToSegment(Line line, Point3d point, double tolerance, out double t)
        {
            t = 0.0;
            var direction = line.EndPoint - line.StartPoint;
            double denom = direction.DotProduct(direction);
            if (denom < 1e-12)
                return false;

            var fromStart = point - line.StartPoint;
            double projected = fromStart.DotProduct(direction) / denom;
            if (projected < -0.01 || projected > 1.01)
                return false;

            double clamped = Math.Max(0.0, Math.Min(1.0, projected));
            var closest = line.StartPoint + direction * clamped;
            if (closest.DistanceTo(point) > Math.Max(tolerance * 10.0, 0.0001))
                return false;

            t = clamped;
            return true;
        }

        /// <summary>
        /// Z component of the 3D cross product, the 2D cross of the XY parts; it is positive when
        /// second turns counterclockwise from first.
        /// </summary>
        private static double Cross2D(Vector3d first, Vector3d second)
        {
            return (first.X * second.Y) - (first.Y * second.X);
        }

        /// <summary>
        /// Decompose a curve into straight segments at bulge points.
        /// If the curve is already a straight segment, returns a copy of it.
        /// </summary>
        private List<Curve> DecomposeCurve(Curve curve)
        {
            var result = new List<Curve>();

            // For straight lines — return as single segment. Segments are copies: the source
            // curves are the drawing's own objects, and later steps move or dispose segments.
            if (curve is Line line)
            {
                result.Add((Curve)curve.Clone());
                return result;
            }

            // For polylines — decompose each segment at bulge points.
            if (curve is Polyline poly)
            {
                // Vertex i runs to vertex i + 1. A closed polyline also runs from its last vertex
                // back to vertex 0, while an open one stops before that wrap. Example: 4 vertices
                // give 3 pieces when open and 4 when closed.
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    int nextIdx = (i + 1) % poly.NumberOfVertices;
                    if (!poly.Closed && nextIdx == 0) break;

                    Point3d startPt = poly.GetPoint3dAt(i);
                    Point3d endPt = poly.GetPoint3dAt(nextIdx);

                    // The bulge stored at vertex i describes the piece from i to the next vertex;
                    // a positive bulge sweeps counterclockwise.
                    double bulge = poly.GetBulgeAt(i);
                    
                    if (Math.Abs(bulge) < 0.000001)
                    {
                        // Linear segment — no decomposition needed.
                        result.Add(new Line(startPt, endPt));
                    }
                    else
                    {
                        // Curved segment — approximate with straight segments.
                        var segments = ApproximateBulgedSegment(startPt, endPt, bulge);
                        result.AddRange(segments);
                    }
                }
                return result;
            }

            // For other curve types (splines, arcs) — fall back to single segment.
            result.Add((Curve)curve.Clone());
            return result;
        }

        /// <summary>
        /// Approximate a bulged polyline segment with straight line segments
        /// that approximate the circular arc defined by start, end, and bulge.
        /// </summary>
        private IEnumerable<Curve> ApproximateBulgedSegment(Point3d startPoint, 
                                                           Point3d endPoint, 
                                                           double bulge)
        {
            var result = new List<Curve>();
            
            // Calculate chord vector and length.
            Vector3d chord = endPoint - startPoint;
            double chordLen = chord.Length;
            
            if (chordLen < 0.000001 || Math.Abs(bulge) < 0.000001)
            {
                // Degenerate case — just return the straight line.
                result.Add(new Line(startPoint, endPoint));
                return result;
            }

            try
            {
                // Calculate bulge angle (4 * atan(bulge)).
                double bulgeAngle = 4 * Math.Atan(bulge);
                
                // Calculate center point and radius from bulge geometry.
                Point3d pMid = new Point3d((startPoint.X + endPoint.X) / 2,
                                           (startPoint.Y + endPoint.Y) / 2,
                                           (startPoint.Z + endPoint.Z) / 2);
                
                // Unit normal to chord (perpendicular).
                Vector3d chordDir = chord / chordLen; // Normalize.
                // The normal is the chord direction turned 90° counterclockwise in XY, so a
                // positive distFromMid puts the center to the left of the chord.
                Vector3d normal = new Vector3d(-chordDir.Y, chordDir.X, 0);
                
                // Distance from midpoint to center along normal.
                double distFromMid = chordLen * (1 - bulge * bulge) / (4 * bulge);
                
                // Center point.
                Point3d center = pMid + normal * distFromMid;
                
                // Radius — distance from center to start point.
                double radius = center.DistanceTo(startPoint);
                
                // The center offset equals radius chord(1 + b²)/(4b) minus sagitta b·chord/2,
                // which gives chord(1 − b²)/(4b). Example: bulge 1 gives offset 0 and radius
                // chord/2; bulge 0.5 on chord 4 gives offset 1.5 and radius 2.5.
                if (radius < 0.000001 || double.IsNaN(radius) || double.IsInfinity(radius))
                {
                    // Degenerate radius — fall back to chord.
                    result.Add(new Line(startPoint, endPoint));
                    return result;
                }

                // Start angle.
                double startAngle = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
                
                // Number of subdivisions for curve approximation.
                int numSegments = Math.Max(3, (int)Math.Ceiling(Math.Abs(bulgeAngle) * 180 / (Math.PI * 10))); // ~10-degree segments
                
                // One piece per started 10 degrees of sweep, with at least 3. Example: bulge 1
                // (180°) gives 18 pieces, and bulge 0.1 (about 22.8°) gives 3.
                Point3d prevPoint = startPoint;
                
                for (int i = 1; i <= numSegments; i++)
                {
                    // Points step in equal angles from the start angle. The last point is
                    // recomputed from the center rather than copied from endPoint, so it can
                    // differ from endPoint by rounding.
                    double totalAngle = startAngle + (bulgeAngle * i / numSegments);
                    
                    Point3d nextPoint = new Point3d(
                        center.X + radius * Math.Cos(totalAngle),
                        center.Y + radius * Math.Sin(totalAngle),
                        startPoint.Z); // Maintain start Z for consistency (2.5D plan)
                    
                    // Each piece starts where the previous one ended, so the chain is continuous.
                    result.Add(new Line(prevPoint, nextPoint));
                    prevPoint = nextPoint;
                }
            }
            catch
            {
                // If circular approximation fails, fall back to straight line.
                result.Clear();
                result.Add(new Line(startPoint, endPoint));
            }
            
            return result;
        }

        /// <summary>
        /// Treats the default Extents3d, with every coordinate zero, as empty.
        /// </summary>
        private static bool IsEmpty(Extents3d extents) => 
            extents.MinPoint.X == 0 && extents.MinPoint.Y == 0 && extents.MinPoint.Z == 0 &&
            extents.MaxPoint.X == 0 && extents.MaxPoint.Y == 0 && extents.MaxPoint.Z == 0;

        /// <summary>
        /// Normalize edge orientation so that the lower-numbered node is the start.
        /// This helps with consistent bounding box calculations and angle computations.
        /// </summary>
        public void NormalizeEdgeOrientation()
        {
            // First pass: an edge whose first node id is not lower than its second is flipped,
            // with geometry, stored points and node ids kept in agreement. Non-Line geometry is
            // replaced by a straight Line between the two nodes after the old object is disposed.
            foreach (var edge in Edges)
            {
                if (edge.ConnectedNodeIds.Count == 2)
                {
                    int node1 = edge.ConnectedNodeIds[0];
                    int node2 = edge.ConnectedNodeIds[1];
                    
                    // Equal ids occur when both ends merged into one node; such an edge becomes a
                    // zero-length segment at that node.
                    if (node1 >= node2)  // Reverse order to ensure ascending node IDs.
                    {
                        var startPosition = Nodes[node2].Position;
                        var endPosition = Nodes[node1].Position;
                        
                        if (edge.Geometry is Line line)
                        {
                            line.StartPoint = startPosition;
                            line.EndPoint = endPosition;
                        }
                        else
                        {
                            edge.Geometry?.Dispose();
                            edge.Geometry = new Line(startPosition, endPosition);
                        }
                        
                        edge.StartPoint = startPosition;
                        edge.EndPoint = endPosition;
                        
                        // Swap the node references as well.
                        edge.ConnectedNodeIds[0] = node2;
                        edge.ConnectedNodeIds[1] = node1;
                    }
                }
            }
            
            // Update stored start/end points after potential geometry reversal.
            foreach (var edge in Edges)
            {
                // Second pass: every two-node edge is snapped to the exact node positions, so ends
                // merged within VertexTol share identical coordinates. Non-Line geometry that was
                // not flipped keeps its own shape.
                if (edge.ConnectedNodeIds.Count == 2)
                {
                    int node1 = edge.ConnectedNodeIds[0];
                    int node2 = edge.ConnectedNodeIds[1];
                    var startPosition = Nodes[node1].Position;
                    var endPosition = Nodes[node2].Position;
                    
                    edge.StartPoint = startPosition;
                    edge.EndPoint = endPosition;
                    
                    if (edge.Geometry is Line line)
                    {
                        line.StartPoint = startPosition;
                        line.EndPoint = endPosition;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the closed interior wall faces using a minimal-cycle planar graph walk.
        /// </summary>
        public List<InteriorFaceRecord> GetInteriorFaces()
        {
            var faces = new List<InteriorFaceRecord>();
            if (Edges.Count == 0 || Nodes.Count == 0)
                return faces;

            var outgoingByNode = new Dictionary<int, List<DirectedEdgeRef>>();
            var allDirectedEdges = new List<DirectedEdgeRef>();
            // Two half-edges are made per edge; a self-loop is skipped because both its ends are
            // the same node.
            for (int i = 0; i < Edges.Count; i++)
            {
                var edge = Edges[i];
                if (edge.ConnectedNodeIds.Count != 2)
                    continue;

                int fromNodeId = edge.ConnectedNodeIds[0];
                int toNodeId = edge.ConnectedNodeIds[1];
                if (fromNodeId == toNodeId)
                    continue;

                AddDirectedEdge(i, fromNodeId, toNodeId, outgoingByNode, allDirectedEdges);
                AddDirectedEdge(i, toNodeId, fromNodeId, outgoingByNode, allDirectedEdges);
            }

            // Sorting each node's outgoing half-edges by angle puts them in counterclockwise order
            // around the node, which TraceFace uses to pick the next turn.
            foreach (var adjacency in outgoingByNode.Values)
            {
                adjacency.Sort((a, b) => a.Angle.CompareTo(b.Angle));
            }

            // visited holds every half-edge already used by a walk, so each face is traced from
            // only one of its half-edges. emittedFaceKeys drops a face whose set of edge ids was
            // already emitted.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var emittedFaceKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var startEdge in allDirectedEdges)
            {
                var startKey = GetDirectedEdgeKey(startEdge.EdgeId, startEdge.FromNodeId, startEdge.ToNodeId);
                if (visited.Contains(startKey))
                    continue;

                // A fresh set for each walk means TraceFace fails only when this walk repeats one
                // of its own half-edges. The walk's half-edges are still marked visited even when
                // it yields no face.
                var traced = new HashSet<string>(StringComparer.Ordinal);
                var tracedFace = TraceFace(startEdge, outgoingByNode, traced);
                foreach (var tracedKey in traced)
                {
                    visited.Add(tracedKey);
                }

                if (tracedFace == null || tracedFace.Item1.Count < 3)
                    continue;

                // Walks give counterclockwise loops (positive area) for bounded faces and a
                // clockwise loop (negative area) around the outside of each connected piece. Only
                // loops with positive area are kept.
                double signedArea = ComputeSignedArea(tracedFace.Item1);
                if (signedArea <= 1e-9)
                    continue;

                var edgeIds = tracedFace.Item2;
                // The signature is the sorted edge ids, repeats included, joined with commas;
                // edges 4,1,2,7 give "1,2,4,7".
                var faceSignature = string.Join(",", edgeIds.OrderBy(id => id));
                if (!emittedFaceKeys.Add(faceSignature))
                    continue;

                faces.Add(new InteriorFaceRecord(edgeIds, signedArea, tracedFace.Item1));
            }

            return faces;
        }

        /// <summary>
        /// Build unique graph nodes from edge endpoints, clustering nearby points
        /// </summary>
        private void BuildNodes(double vertexTol)
        {
            // Precondition: every edge's ConnectedNodeIds is empty, as it is for edges just
            // created by BuildEdgesFromCurves, so the two Add calls below leave exactly start then
            // end.
            Nodes.Clear();
            var nodePointMap = new Dictionary<Point3d, int>();
            var tempNodes = new List<Point3d>();

            // First pass: find all unique points within tolerance
            foreach (var edge in Edges)
            {
                // Each edge gets its start node then its end node, so ConnectedNodeIds[0] is the
                // start and [1] the end until NormalizeEdgeOrientation reorders them.
                int startNodeId = GetOrCreateNode(edge.StartPoint, nodePointMap, tempNodes, vertexTol);
                int endNodeId = GetOrCreateNode(edge.EndPoint, nodePointMap, tempNodes, vertexTol);
                
                edge.ConnectedNodeIds.Add(startNodeId);
                edge.ConnectedNodeIds.Add(endNodeId);
            }

            // Second pass: create final node objects with connection info
            for (int i = 0; i < tempNodes.Count; i++)
            {
                // A node's position is the endpoint that created its cluster, not an average.
                // Example: with tolerance 0.01, endpoints (0,0) then (0.005,0) both map to node 0
                // at (0,0).
                var node = new WallNode
                {
                    Position = tempNodes[i]
                };
                Nodes.Add(node);
            }

            // Third pass: assign edges to nodes
            for (int e = 0; e < Edges.Count; e++)
            {
                // An edge whose two ends fell into the same node adds its id to that node twice.
                foreach (int nodeId in Edges[e].ConnectedNodeIds)
                {
                    Nodes[nodeId].ConnectedEdgeIds.Add(e);
                }
            }
        }

        /// <summary>
        /// Linear scan: a point joins the first existing node, in dictionary enumeration order,
        /// whose stored position lies within tolerance; otherwise it gets the next id, equal to the
        /// list count. Only the first point of each cluster is compared against, so a chain of
        /// points each near the next can still form several nodes.
        /// </summary>
        private int GetOrCreateNode(Point3d point, Dictionary<Point3d, int> pointMap, 
                                   List<Point3d> pointList, double tolerance)
        {
            // Check existing points within tolerance
            foreach (var kvp in pointMap)
            {
                if (kvp.Key.DistanceTo(point) <= tolerance)
                    return kvp.Value;
            }

            // Create new node
            int newNodeId = pointList.Count;
            pointMap[point] = newNodeId;
            pointList.Add(point);
            return newNodeId;
        }

        /// <summary>
        /// Detect exterior edges, preferring the interior faces of the cleaned graph and
        /// falling back to outer-face and boundary detection when no faces are found.
        /// </summary>
        private void ClassifyExteriorEdges()
        {
            // With no edges the method returns at once and leaves node flags as they were;
            // otherwise all flags are recomputed from scratch below.
            if (Edges.Count == 0)
                return;

            // Force initialize all edges as interior initially
            foreach (var edge in Edges)
            {
                edge.IsExterior = false;
            }

            foreach (var node in Nodes)
            {
                node.IsExterior = false;
            }

            // Try to detect interior faces first.
            // Edges bounding exactly one interior face lie on the outer boundary;
            // edges shared by two faces are internal walls.
            var interiorFaces = GetInteriorFaces();
            
            // Counts how often each edge id appears across all interior faces.
            var faceEdgeCounts = new Dictionary<int, int>();

            foreach (var face in interiorFaces)
            {
                if (face.EdgeIds == null || face.EdgeIds.Count == 0)
                    continue;

                // A wall that juts into a room is walked on both its sides by that room's face,
                // so it counts twice, as a wall between rooms does.
                foreach (var edgeId in face.EdgeIds)
                {
                    if (edgeId < 0 || edgeId >= Edges.Count)
                        continue;

                    faceEdgeCounts[edgeId] = faceEdgeCounts.TryGetValue(edgeId, out var count) ? count + 1 : 1;
                }
            }

            // Example: one rectangular room gives each side a count of 1, so every side is
            // exterior. Two rooms sharing a wall give that wall a count of 2, and it stays
            // interior. A count of 2 or more never sets the flag.
            if (faceEdgeCounts.Count > 0)
            {
                for (int i = 0; i < Edges.Count; i++)
                {
                    int faceCount = faceEdgeCounts.TryGetValue(i, out var value) ? value : 0;
                    
                    if (faceCount == 1)
                    {
                        // Edge in exactly one interior face = exterior boundary.
                        Edges[i].IsExterior = true;
                    }
                    else if (faceCount == 0)
                    {
                        // Edge not in any interior face is exterior when it has a dangling end.
                        var edge = Edges[i];
                        // An edge outside every face, such as a stub off the building, is exterior
                        // only when one end has degree 1 or less; an edge bridging two separate
                        // loops with no free end stays interior.
                        if (edge.ConnectedNodeIds.Count == 2)
                        {
                            int node1 = edge.ConnectedNodeIds[0];
                            int node2 = edge.ConnectedNodeIds[1];
                            
                            if (Nodes[node1].Degree <= 1 || Nodes[node2].Degree <= 1)
                            {
                                Edges[i].IsExterior = true;
                            }
                        }
                    }
                }
            }
            else
            {
                // Fallback: use the outer boundary face of the graph, then add
                // the boundary edges found by hull analysis.
                var exteriorFaceEdges = GetExteriorFaceEdges();
                // Fallback when no face had positive area, for example when the walls close no
                // loop: the outer-face walk and the degree and hull tests are combined without
                // duplicates.
                var boundaryEdges = GetBoundaryEdges();
                
                foreach (var edgeId in boundaryEdges)
                {
                    if (!exteriorFaceEdges.Contains(edgeId))
                        exteriorFaceEdges.Add(edgeId);
                }

                foreach (var edgeId in exteriorFaceEdges)
                {
                    Edges[edgeId].IsExterior = true;
                }
            }

            // Mark exterior nodes based on edge classification.
            foreach (var edge in Edges)
            {
                // A node is exterior when any edge touching it is exterior.
                if (edge.IsExterior)
                {
                    foreach (int nodeId in edge.ConnectedNodeIds)
                        Nodes[nodeId].IsExterior = true;
                }
            }
        }

        /// <summary>
        /// Attempt to detect the exterior face using full planar graph face walk.
        /// This finds the traced face with the most negative signed area.
        /// </summary>
        private List<int> GetExteriorFaceEdges()
        {
            // Builds the same angle-sorted half-edge lists as GetInteriorFaces.
            var outgoingByNode = new Dictionary<int, List<DirectedEdgeRef>>();
            var allDirectedEdges = new List<DirectedEdgeRef>();
            for (int i = 0; i < Edges.Count; i++)
            {
                var edge = Edges[i];
                if (edge.ConnectedNodeIds.Count != 2)
                    continue;

                int fromNodeId = edge.ConnectedNodeIds[0];
                int toNodeId = edge.ConnectedNodeIds[1];
                if (fromNodeId == toNodeId)
                    continue;

                AddDirectedEdge(i, fromNodeId, toNodeId, outgoingByNode, allDirectedEdges);
                AddDirectedEdge(i, toNodeId, fromNodeId, outgoingByNode, allDirectedEdges);
            }

            foreach (var adjacency in outgoingByNode.Values)
            {
                adjacency.Sort((a, b) => a.Angle.CompareTo(b.Angle));
            }

            // Unlike GetInteriorFaces, this passes the shared visited set straight to TraceFace,
            // so a walk also ends with null when it reaches a half-edge used by an earlier walk.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            List<int> bestFaceEdges = null;
            // Starting at 0 means only a negative, clockwise loop can win, and with none the
            // result is an empty list. When the graph has several separate pieces, only the outer
            // loop with the most negative area is returned.
            double bestSignedArea = 0;

            foreach (var startEdge in allDirectedEdges)
            {
                var startKey = GetDirectedEdgeKey(startEdge.EdgeId, startEdge.FromNodeId, startEdge.ToNodeId);
                if (visited.Contains(startKey))
                    continue;

                var tracedFace = TraceFace(startEdge, outgoingByNode, visited);
                if (tracedFace == null || tracedFace.Item1.Count < 3)
                    continue;

                double signedArea = ComputeSignedArea(tracedFace.Item1);
                // The exterior face is the one with the most negative signed area.
                if (signedArea < bestSignedArea)
                {
                    bestSignedArea = signedArea;
                    bestFaceEdges = tracedFace.Item2;
                }
            }

            return bestFaceEdges ?? new List<int>();
        }

        /// <summary>
        /// Add a directed edge reference to the face-walking structures.
        /// </summary>
        private void AddDirectedEdge(int edgeId, int fromNodeId, int toNodeId,
                                    Dictionary<int, List<DirectedEdgeRef>> outgoingByNode,
                                    List<DirectedEdgeRef> allDirectedEdges)
        {
            // Positions come from Nodes, so BuildNodes must already have run; no half-edge is
            // added between coincident positions.
            var from = Nodes[fromNodeId].Position;
            var to = Nodes[toNodeId].Position;
            var delta = to - from;
            if (delta.Length < 1e-12)
                return;

            var directedEdge = new DirectedEdgeRef
            {
                EdgeId = edgeId,
                FromNodeId = fromNodeId,
                ToNodeId = toNodeId,
                Angle = Math.Atan2(delta.Y, delta.X)
            };

            // Outgoing lists are created on first use, so a node with no half-edges has no key in
            // outgoingByNode.
            if (!outgoingByNode.TryGetValue(fromNodeId, out var adjacency))
            {
                adjacency = new List<DirectedEdgeRef>();
                outgoingByNode[fromNodeId] = adjacency;
            }

            adjacency.Add(directedEdge);
            allDirectedEdges.Add(directedEdge);
        }

        /// <summary>
        /// Trace a face starting from a directed edge.
        /// Returns the polygon vertices and edge IDs that form the face.
        /// </summary>
        private Tuple<List<Point3d>, List<int>> TraceFace(DirectedEdgeRef startEdge,
                                                          Dictionary<int, List<DirectedEdgeRef>> outgoingByNode,
                                                          HashSet<string> visited)
        {
            // Each step records the current half-edge's start position and edge id, then turns at
            // its end node.
            var vertices = new List<Point3d>();
            var edgeIds = new List<int>();
            var current = startEdge;
            int guard = 0;
            // Each edge has two half-edges, so a face loop needs at most 2 × Edges.Count steps.
            // The guard of 4 × Edges.Count, at least 8, only stops walks that fail to close.
            int maxSteps = Math.Max(Edges.Count * 4, 8);

            while (guard++ < maxSteps)
            {
                var currentKey = GetDirectedEdgeKey(current.EdgeId, current.FromNodeId, current.ToNodeId);
                // Reaching the start half-edge again closes the face; reaching any other half-edge
                // already in visited ends the walk with null.
                if (!visited.Add(currentKey))
                {
                    if (current.EdgeId == startEdge.EdgeId &&
                        current.FromNodeId == startEdge.FromNodeId &&
                        current.ToNodeId == startEdge.ToNodeId)
                    {
                        break;
                    }

                    return null;
                }

                vertices.Add(Nodes[current.FromNodeId].Position);
                edgeIds.Add(current.EdgeId);

                if (!outgoingByNode.TryGetValue(current.ToNodeId, out var nextCandidates) || nextCandidates.Count == 0)
                    return null;

                // The reverse half-edge, back along the edge just walked, marks where the walk
                // arrived in this node's angle-sorted list.
                int reverseIndex = nextCandidates.FindIndex(candidate => 
                    candidate.EdgeId == current.EdgeId && 
                    candidate.FromNodeId == current.ToNodeId && 
                    candidate.ToNodeId == current.FromNodeId);
                if (reverseIndex < 0)
                    return null;

                // Choose the next edge that makes the face consistently on one side.
                int nextIndex = (reverseIndex - 1 + nextCandidates.Count) % nextCandidates.Count;
                // Stepping one place back from the reverse takes the next edge clockwise from it,
                // which keeps the face on the walk's left. Example: square A(0,0), B(1,0), C(1,1),
                // D(0,1), walking A→B. At B the sorted list is B→C (π/2), B→A (π); the reverse is
                // index 1, so B→C at index 0 comes next and the walk runs counterclockwise. At a
                // dead end the list holds only the reverse, so the walk turns back along the same
                // edge.
                current = nextCandidates[nextIndex];
                
                if (current.EdgeId == startEdge.EdgeId &&
                    current.FromNodeId == startEdge.FromNodeId &&
                    current.ToNodeId == startEdge.ToNodeId)
                {
                    break;
                }
            }

            // Fewer than three vertices cannot enclose area, for example a lone edge traced out
            // and back.
            if (vertices.Count < 3)
                return null;

            return Tuple.Create(vertices, edgeIds);
        }

        /// <summary>
        /// Create a unique key for a directed edge (edge ID + from/to nodes).
        /// </summary>
        private static string GetDirectedEdgeKey(int edgeId, int fromNodeId, int toNodeId)
        {
            // Example: edge 3 from node 1 to node 4 gives "3:1->4"; the opposite direction gives a
            // different key.
            return $"{edgeId}:{fromNodeId}->{toNodeId}";
        }

        /// <summary>
        /// Compute signed area of a polygon using shoelace formula.
        /// </summary>
        private static double ComputeSignedArea(IReadOnlyList<Point3d> polygon)
        {
            // Shoelace formula over X and Y only, with a closing term from the last vertex back to
            // the first. Example: (0,0), (1,0), (1,1), (0,1) give terms 0, 1, 1, 0, sum 2, area
            // +1; the same square listed clockwise gives −1.
            if (polygon.Count < 3)
                return 0;

            double area = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                area += (a.X * b.Y) - (b.X * a.Y);
            }

            return area * 0.5;
        }

        /// <summary>
        /// Detect boundary edges using convex hull analysis.
        /// Edges that form the convex hull perimeter are classified as exterior.
        /// </summary>
        private List<int> GetBoundaryEdges()
        {
            // A set, so an edge found by several tests is listed once.
            var exteriorEdges = new HashSet<int>();
            
            if (Edges.Count == 0)
                return exteriorEdges.ToList();

            // Start with degree-1 nodes (natural boundary points)
            foreach (var node in Nodes)
            {
                // Edges at free ends (degree 1 or less) count as boundary whatever their position.
                if (node.Degree <= 1)
                {
                    foreach (int edgeId in node.ConnectedEdgeIds)
                        exteriorEdges.Add(edgeId);
                }
            }

            // Compute convex hull for each connected component
            var components = GetConnectedEdgeComponents();
            
            foreach (var component in components)
            {
                // Positions of all nodes touched by the component's edges, each node id once.
                var componentNodes = component.SelectMany(edgeId => Edges[edgeId].ConnectedNodeIds).Distinct().Select(nodeId => Nodes[nodeId].Position).ToList();
                
                if (componentNodes.Count == 0)
                    continue;

                // Use convex hull approach
                var hull = ComputeConvexHull(componentNodes);
                
                // Find component bounds.
                double minX = componentNodes.Min(p => p.X);
                double maxX = componentNodes.Max(p => p.X);
                double minY = componentNodes.Min(p => p.Y);
                double maxY = componentNodes.Max(p => p.Y);
                // The tolerance is 1.5% of the component's larger extent, at least 0.02. Example:
                // a 10 × 6 component gives 0.15.
                double cornerTolerance = Math.Max(Math.Max(maxX - minX, maxY - minY) * 0.015, 0.02);
                
                // Find edges that are near the hull boundary with stricter filtering.
                foreach (var edgeId in component)
                {
                    var edge = Edges[edgeId];
                    
                    // For each edge, check if it's midpoint is very close to hull boundary.
                    var midPoint = new Point3d((edge.StartPoint.X + edge.EndPoint.X) / 2,
                                              (edge.StartPoint.Y + edge.EndPoint.Y) / 2,
                                              (edge.StartPoint.Z + edge.EndPoint.Z) / 2);
                    
                    // Calculate distance to bounding box edges as alternative method
                    bool nearOuterEdge = Math.Abs(midPoint.X - minX) <= cornerTolerance || 
                                        Math.Abs(midPoint.X - maxX) <= cornerTolerance || 
                                        Math.Abs(midPoint.Y - minY) <= cornerTolerance || 
                                        Math.Abs(midPoint.Y - maxY) <= cornerTolerance;
                    
                    // Also check distance to convex hull
                    bool nearHull = IsEdgeNearHull(edge, hull, cornerTolerance);
                    
                    // Each bounding-box test compares one coordinate only, so a midpoint whose X
                    // is within tolerance of minX matches whatever its Y. nearHull instead
                    // measures the true distance to each hull side.
                    if (nearOuterEdge || nearHull)
                        exteriorEdges.Add(edgeId);
                }
            }

            return exteriorEdges.ToList();
        }

        /// <summary>
        /// Find connected components of edges based on shared nodes.
        /// </summary>
        private List<List<int>> GetConnectedEdgeComponents()
        {
            // Breadth-first search over edges, where two edges are neighbours when they share a
            // node. Every edge lands in exactly one component, even an edge with no neighbours.
            var components = new List<List<int>>();
            var visited = new HashSet<int>();

            for (int i = 0; i < Edges.Count; i++)
            {
                if (visited.Contains(i)) continue;

                var component = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(i);

                while (queue.Count > 0)
                {
                    int edgeId = queue.Dequeue();
                    // An edge can be queued more than once before it is processed; this check
                    // skips the later copies.
                    if (!visited.Add(edgeId)) continue;

                    component.Add(edgeId);

                    // Find adjacent edges at both endpoints
                    foreach (int nodeId in Edges[edgeId].ConnectedNodeIds)
                    {
                        foreach (int adjacentEdge in Nodes[nodeId].ConnectedEdgeIds)
                        {
                            if (!visited.Contains(adjacentEdge))
                                queue.Enqueue(adjacentEdge);
                        }
                    }
                }

                components.Add(component);
            }

            return components;
        }

        /// <summary>
        /// Compute convex hull of points using the monotone chain algorithm.
        /// Simplified for 2D plan data.
        /// </summary>
        private List<Point3d> ComputeConvexHull(List<Point3d> points)
        {
            // Points that match after rounding X and Y to six decimals are merged, keeping the
            // first, and Z plays no part in the key. Sorting by X then Y is the order the monotone
            // chain needs.
            var uniquePoints = points
                .Select(point => new
                {
                    Point = point,
                    Key = $"{Math.Round(point.X, 6)}:{Math.Round(point.Y, 6)}"
                })
                .GroupBy(value => value.Key)
                .Select(group => group.First().Point)
                .OrderBy(point => point.X)
                .ThenBy(point => point.Y)
                .ToList();

            // With one or two distinct points, the hull is those points themselves.
            if (uniquePoints.Count <= 2)
                return uniquePoints;

            var lower = new List<Point3d>();
            foreach (var point in uniquePoints)
            {
                // A point is popped while the last turn is clockwise or straight (cross ≤ 0), so
                // collinear points are dropped and the hull runs counterclockwise.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(point);
            }

            var upper = new List<Point3d>();
            for (int index = uniquePoints.Count - 1; index >= 0; index--)
            {
                var point = uniquePoints[index];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(point);
            }

            // The last point of each chain is the first point of the other, so both are removed
            // before joining; the result does not repeat its first point.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Check if an edge is close to the convex hull perimeter.
        /// </summary>
        private bool IsEdgeNearHull(WallEdge edge, List<Point3d> hull, double tolerance)
        {
            // Hull sides include the wrap from the last point back to the first, so with two
            // points the one segment is tested in both directions.
            if (hull.Count < 2)
                return false;

            var midPoint = new Point3d((edge.StartPoint.X + edge.EndPoint.X) / 2,
                                      (edge.StartPoint.Y + edge.EndPoint.Y) / 2,
                                      (edge.StartPoint.Z + edge.EndPoint.Z) / 2);

            for (int i = 0; i < hull.Count; i++)
            {
                var start = hull[i];
                var end = hull[(i + 1) % hull.Count];

                if (DistancePointToSegment(midPoint, start, end) <= tolerance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Distance to the closest point of segment ab: the projection parameter is clamped to
        /// 0..1, and a zero-length segment falls back to the distance to a. Example: point (5,3), a
        /// (0,0), b (10,0) give t = 0.5 and distance 3.
        /// </summary>
        private static double DistancePointToSegment(Point3d point, Point3d a, Point3d b)
        {
            var ab = b - a;
            double denom = ab.DotProduct(ab);
            if (denom < 1e-12)
                return point.DistanceTo(a);

            var ap = point - a;
            double t = ap.DotProduct(ab) / denom;
            t = Math.Max(0.0, Math.Min(1.0, t));

            var projection = a + ab * t;
            return point.DistanceTo(projection);
        }

        /// <summary>
        /// Cross product of vectors (a->b) and (a->c).
        /// </summary>
        private static double Cross(Point3d a, Point3d b, Point3d c)
        {
            // Positive for a counterclockwise turn a→b→c, negative for a clockwise one, and zero
            // for collinear points.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// 3D length, so a line whose ends differ in Z is longer than its plan projection.
        /// </summary>
        private static double GetLineLength(Line line)
        {
            return Math.Sqrt(Math.Pow(line.EndPoint.X - line.StartPoint.X, 2) + 
                           Math.Pow(line.EndPoint.Y - line.StartPoint.Y, 2) + 
                           Math.Pow(line.EndPoint.Z - line.StartPoint.Z, 2));
        }

        private static double GetCurveLength(Curve curve)
        {
            if (curve is Line line)
                return GetLineLength(line);
            if (curve is Arc arc)
            {
                // AutoCAD arcs run counterclockwise from StartAngle to EndAngle in radians, and a
                // negative difference means the arc crosses angle zero. Example: start 350°, end
                // 10° give −340° + 360° = 20°.
                double sweep = arc.EndAngle - arc.StartAngle;
                if (sweep < 0)
                    sweep += 2 * Math.PI;
                return arc.Radius * sweep;
            }
            if (curve is Polyline poly)
            {
                double len = 0;
                // Sums straight distances between consecutive vertices, from vertex 0 to the last
                // one.
                for (int i = 0; i < poly.NumberOfVertices - 1; i++)
                {
                    var start = poly.GetPoint3dAt(i);
                    var end = poly.GetPoint3dAt(i + 1);
                    len += Math.Sqrt(Math.Pow(end.X - start.X, 2) + 
                                   Math.Pow(end.Y - start.Y, 2) + 
                                   Math.Pow(end.Z - start.Z, 2));
                }
                return len;
            }
            // Any other curve type reports zero length.
            return 0;
        }

        /// <summary>
        /// Get comprehensive statistics about the built wall graph.
        /// </summary>
        public (int edgeCount, int exteriorEdgeCount, int interiorEdgeCount, 
               int nodeCount, int exteriorNodeCount) GetStats()
        {
            // The interior count is every edge not flagged exterior, so it reflects the most
            // recent ClassifyExteriorEdges run.
            int extEdges = Edges.Count(e => e.IsExterior);
            int intEdges = Edges.Count - extEdges;
            int extNodes = Nodes.Count(n => n.IsExterior);

            return (Edges.Count, extEdges, intEdges, Nodes.Count, extNodes);
        }
    }
}
