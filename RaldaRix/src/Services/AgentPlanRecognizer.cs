/*
 * Turns drawing entities into plan elements: walls, doors, windows, columns, rooms, grid lines and
 * dimensions. It reads the given entities in one read-only transaction and flattens nested blocks
 * into a single list of world-space segments. A chain of heuristics then runs over that list.
 * Walls are built first, and the later steps rely on them and on their handle set, so the call
 * order in Recognize matters. Window detection also removes the walls it consumes from the shared
 * wall list before rooms are walked. Millimetre thresholds pass through Mm and DrawingFromMm, so
 * they follow the database's units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Pure-geometry recognition of architectural CAD plans: walls, openings,
    /// columns, grids, dimensions. Blocks are flattened with their transforms so
    /// a block collection wall reports the same coordinates as a wall line.
    /// </summary>
    public static class AgentPlanRecognizer
    {
        /// <summary>
        /// Convenience overload that runs the full recognition and throws away the text labels.
        /// </summary>
        public static List<AgentPlanElement> Recognize(Database db, IEnumerable<ObjectId> viewportIds, Extents2d? view = null)
            => Recognize(db, viewportIds, view, out _);

        public static List<AgentPlanElement> Recognize(
            Database db,
            IEnumerable<ObjectId> viewportIds,
            Extents2d? view,
            out List<AgentLabel> labels)
        {
            var results = new List<AgentPlanElement>();
            labels = new List<AgentLabel>();
            // A null database or id list gives an empty element list and an empty label list,
            // never null.
            if (db == null || viewportIds == null) return results;

            var segs = new List<Seg>();
            // The transaction is only read from; Commit just ends it.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in viewportIds)
                {
                    if (!id.IsValid) continue;
                    var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;
                    // Depth 0 and the entity's own handle start the walk, so every segment
                    // harvested from a block carries the handle of the top-level reference.
                    Harvest(entity, tr, Matrix3d.Identity, entity.Handle.ToString(), 0, segs);
                    // The cap is checked only between top-level entities, so one large block can
                    // push the list well past 4000 before the loop stops.
                    if (segs.Count > 4000) break;
                }
                tr.Commit();
            }

            // Filtering happens after harvesting, so geometry outside the view still counts toward
            // the 4000 cap.
            if (view.HasValue)
                segs = segs.Where(seg => InView(seg, view.Value)).ToList();

            foreach (var seg in segs.Where(item => item.Kind == SegKind.Text))
            {
                // Runs of whitespace collapse to one space, e.g. "Living\n  Room" becomes "Living
                // Room".
                var text = Regex.Replace(seg.Text ?? "", @"\s+", " ").Trim();
                if (text.Length == 0 || text.Length > 60) continue;
                // The text needs at least two letters in a row, so "3600" and "A1" are not labels
                // but "WC" is.
                if (!Regex.IsMatch(text, "[A-Za-z]{2,}")) continue;
                labels.Add(new AgentLabel { Text = text, X = seg.AX, Y = seg.AY });
                // At most 150 labels are kept, in harvest order.
                if (labels.Count >= 150) break;
            }

            // Nested walls are removed before openings are built, so openings only pick surviving
            // walls as hosts.
            var walls = BuildWalls(db, segs);
            RemoveNestedWalls(walls);
            // This step can remove walls from the list (windows consume walls built from their own
            // frame lines), so walls are added to the results only after it.
            var openings = BuildDoorsAndWindows(db, segs, walls);

            results.AddRange(walls);
            // The handle set is taken after window detection, so lines of consumed walls are free
            // again for columns, grids and dimensions.
            var wallHandles = new HashSet<string>(walls.SelectMany(item => item.Handles), StringComparer.OrdinalIgnoreCase);
            results.AddRange(openings);
            results.AddRange(BuildColumns(db, segs, wallHandles));
            results.AddRange(BuildRooms(db, walls));
            results.AddRange(BuildGrids(db, segs, wallHandles));
            results.AddRange(BuildDimensions(db, segs, wallHandles));
            // Walls already carry ids from BuildWalls; every other element gets a per-kind id
            // here.
            AssignIds(results);
            return results;
        }

        // ---------- 1) Flatten: collect geometry with transforms ---------------

        private sealed class Seg
        {
            /// <summary>
            /// Selects which coordinate fields carry meaning, as described below.
            /// </summary>
            public SegKind Kind;
            public string Handle = "";
            /// <summary>
            /// For lines these are the two ends and for arcs the start and end points; circles and
            /// text use only AX, AY as centre or insertion point.
            /// </summary>
            public double AX, AY, BX, BY;
            public double CX, CY, Radius; // circle / arc center
            public double Sweep;          // arc sweep degrees
            /// <summary>
            /// Also holds the measured value for dimension segments.
            /// </summary>
            public double Size;           // line length
            /// <summary>
            /// Set from a polyline's segment width or from a hatch's short side; wall pairing
            /// ignores any line with a width above zero.
            /// </summary>
            public double Width;          // stroke width (0 = hairline)
            public bool InBlock;
            public string Text = "";
            /// <summary>
            /// Stays null until Harvest fills it; the innermost entity's resolved layer wins.
            /// </summary>
            public string Layer;
            /// <summary>
            /// When blocks are nested, the smallest enclosing block extent is kept, together with
            /// its curve count.
            /// </summary>
            public double BlockLong;      // longest dimension of the block it sits inside
            public int BlockCurves;       // arcs/circles inside that block (symbol-ness)
            public double ShapeShort;     // bounding-box dimensions of an inline
            public double ShapeLong;      // polyline/ellipse, drawing units
            public bool ShapeRounded;     // ellipse or arc-bulged polyline
        }

        /// <summary>
        /// Dimension segments carry no coordinates, only a handle and a measurement.
        /// </summary>
        private enum SegKind { Line, Arc, Circle, Text, Dimension }

        // Entities on layer 0 inside a block take the layer of the block reference.
        private static void Harvest(Entity entity, Transaction tr, Matrix3d xform,
                                    string memberHandle, int depth, List<Seg> segs,
                                    string parentLayer = null)
        {
            // Recursion stops below depth 3, and exploded pieces count as a level too.
            if (entity == null || depth > 3) return;
            var entityLayer = entity.Layer ?? "";
            // Only entities reached inside a block or explosion get a parent layer. A top-level
            // entity on layer 0 keeps "0".
            if (parentLayer != null && string.Equals(entityLayer, "0", StringComparison.Ordinal))
                entityLayer = parentLayer;
            var before = segs.Count;
            HarvestEntity(entity, tr, xform, memberHandle, depth, segs, entityLayer);
            // Segments from nested calls already received their own layer there, so only segments
            // added directly by this entity are stamped here.
            for (int index = before; index < segs.Count; index++)
            {
                if (segs[index].Layer == null)
                    segs[index].Layer = entityLayer;
            }
        }

        private static void HarvestEntity(Entity entity, Transaction tr, Matrix3d xform,
                                          string memberHandle, int depth, List<Seg> segs, string layer)
        {
            // A block reference is walked child by child instead of producing segments of its own.
            if (entity is BlockReference br)
            {
                // Xrefs and layouts are blocks but not plan content: never harvested.
                BlockTableRecord blockDefinition;
                // If the definition cannot be opened, the reference is skipped silently.
                try { blockDefinition = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord; }
                catch { return; }
                if (blockDefinition == null || blockDefinition.IsFromExternalReference || blockDefinition.IsLayout)
                    return;
                // The outer transform is applied after the block's own transform, so the result
                // places child geometry in world coordinates however deep it sits.
                Matrix3d childXform = xform * br.BlockTransform;
                // At depth 0 the reference's own handle is used. Deeper levels keep the inherited
                // one, so a whole block selects as one entity.
                string handle = depth == 0 ? br.Handle.ToString() : memberHandle;
                int before = segs.Count;
                foreach (ObjectId childId in blockDefinition)
                    Harvest(tr.GetObject(childId, OpenMode.ForRead, false) as Entity, tr, childXform, handle, depth + 1, segs, layer);
                // Record the block's extent and curve count on its members so
                // symbols and fixtures can be told apart from structure.
                double lo = double.MaxValue, loY = double.MaxValue;
                // The extents start inverted so that a block with only text or dimensions leaves
                // hi < lo.
                double hi = double.MinValue, hiY = double.MinValue;
                int curves = 0;
                // Circles widen the box by their radius. Lines and arcs add only their end points,
                // so an arc's bulge beyond its chord is not counted.
                for (int index = before; index < segs.Count; index++)
                {
                    var part = segs[index];
                    // Every member is marked as in a block, text included, even though text does
                    // not widen the extent.
                    part.InBlock = true;
                    if (part.Kind == SegKind.Text || part.Kind == SegKind.Dimension)
                        continue;
                    if (part.Kind == SegKind.Arc || part.Kind == SegKind.Circle) curves++;
                    double partR = part.Kind == SegKind.Circle ? part.Radius : 0;
                    lo = Math.Min(lo, Math.Min(part.AX, part.Kind == SegKind.Circle ? part.AX : part.BX) - partR);
                    loY = Math.Min(loY, Math.Min(part.AY, part.Kind == SegKind.Circle ? part.AY : part.BY) - partR);
                    hi = Math.Max(hi, Math.Max(part.AX, part.Kind == SegKind.Circle ? part.AX : part.BX) + partR);
                    hiY = Math.Max(hiY, Math.Max(part.AY, part.Kind == SegKind.Circle ? part.AY : part.BY) + partR);
                }
                // Skipped when no geometric part was found, so text-only blocks keep BlockLong at
                // 0.
                if (hi >= lo)
                {
                    // The longer side of the box is used: parts spanning 900 by 2100 give 2100.
                    double longSide = Math.Max(hi - lo, hiY - loY);
                    // A nested block already stamped a smaller extent on its parts, so the outer
                    // block overwrites only unset or larger values.
                    for (int index = before; index < segs.Count; index++)
                        if (segs[index].BlockLong <= 0 || longSide < segs[index].BlockLong)
                        {
                            segs[index].BlockLong = longSide;
                            segs[index].BlockCurves = curves;
                        }
                }
                return;
            }

            if (entity is Dimension dimension)
            {
                // If reading the measurement throws, the value stays 0 and the dimension is still
                // recorded.
                double measured = 0;
                try { measured = dimension.Measurement; } catch { }
                segs.Add(new Seg { Kind = SegKind.Dimension, Handle = memberHandle, Size = measured });
                return;
            }

            if (entity is DBText dbText)
            {
                Point3d pos = dbText.Position.TransformBy(xform);
                segs.Add(new Seg { Kind = SegKind.Text, Handle = memberHandle, AX = pos.X, AY = pos.Y, Text = dbText.TextString ?? "" });
                return;
            }
            if (entity is MText mtext)
            {
                Point3d pos = mtext.Location.TransformBy(xform);
                string plain = MTextPlain(mtext);
                segs.Add(new Seg { Kind = SegKind.Text, Handle = memberHandle, AX = pos.X, AY = pos.Y, Text = plain });
                return;
            }

            if (entity is Line line)
            {
                Point3d a = line.StartPoint.TransformBy(xform);
                Point3d b = line.EndPoint.TransformBy(xform);
                AddLine(segs, memberHandle, a, b);
                return;
            }

            if (entity is Arc arc)
            {
                Point3d c = arc.Center.TransformBy(xform);
                Point3d a = arc.StartPoint.TransformBy(xform);
                Point3d b = arc.EndPoint.TransformBy(xform);
                double sweep = SweepDegrees(arc.StartAngle, arc.EndAngle);
                // The radius is scaled by ScaleOf, the length of the transformed X unit vector.
                AddArc(segs, memberHandle, c, arc.Radius * ScaleOf(xform), sweep, a, b);
                return;
            }

            if (entity is Circle circle)
            {
                Point3d c = circle.Center.TransformBy(xform);
                segs.Add(new Seg
                {
                    Kind = SegKind.Circle,
                    Handle = memberHandle,
                    AX = c.X, AY = c.Y,
                    Radius = circle.Radius * ScaleOf(xform),
                });
                return;
            }

            if (entity is Polyline polyline)
            {
                HarvestPolyline(segs, memberHandle, polyline, xform);
                return;
            }
            if (entity is Ellipse ellipse) { HarvestEllipse(segs, memberHandle, ellipse, xform); return; }
            if (entity is Hatch hatch) { HarvestHatch(segs, memberHandle, hatch, xform); return; }
            // These types are exploded into simpler entities and harvested again. Entity types not
            // matched above produce no segments.
            if (entity is Polyline2d || entity is Spline)
            {
                ExplodeHarvest(entity, tr, xform, memberHandle, depth, segs, layer);
            }
        }

        private static void HarvestHatch(List<Seg> segs, string handle, Hatch hatch, Matrix3d xform)
        {
            Extents3d extents;
            try
            {
                extents = hatch.GeometricExtents;
            }
            catch
            {
                return;
            }

            // Transformed corners can swap under rotation or mirroring, so the code uses Min, Max
            // and Abs below instead of trusting corner order.
            Point3d min = extents.MinPoint.TransformBy(xform);
            Point3d max = extents.MaxPoint.TransformBy(xform);
            double width = Math.Abs(max.X - min.X);
            double height = Math.Abs(max.Y - min.Y);
            double thick = Math.Min(width, height);
            double run = Math.Max(width, height);
            // Only elongated hatches are kept. A 3000 by 200 box passes (ratio 15), a 600 by 400
            // box does not.
            if (thick < 1e-9 || run / thick < 2.5)
                return;

            double centerX = (min.X + max.X) * 0.5;
            double centerY = (min.Y + max.Y) * 0.5;
            int index = segs.Count;
            // The hatch becomes one line along its long axis through the box centre. That line
            // then carries the short side as its stroke width.
            if (width >= height)
                AddLine(segs, handle,
                    new Point3d(Math.Min(min.X, max.X), centerY, 0),
                    new Point3d(Math.Max(min.X, max.X), centerY, 0));
            else
                AddLine(segs, handle,
                    new Point3d(centerX, Math.Min(min.Y, max.Y), 0),
                    new Point3d(centerX, Math.Max(min.Y, max.Y), 0));
            // AddLine may drop a zero-length line, so the width is set only if a segment was
            // actually added.
            if (segs.Count > index)
                segs[segs.Count - 1].Width = thick;
        }

        /// <summary>
        /// Multi-line-text plain value. AutoCAD already understands its own
        /// content codes (%%d, \P, \H1.6x...), so prefer the native plain
        /// text; the regex strip is only a fallback.
        /// </summary>
        private static string MTextPlain(MText mtext)
        {
            try
            {
                // If reading Text throws or gives blank text, the code falls back to stripping
                // codes from Contents.
                var native = mtext.Text;
                if (!string.IsNullOrWhiteSpace(native))
                    return native.Replace("\r", " ").Replace("\n", " | ");
            }
            catch
            {
            }
            // Paragraph codes become " | ". Formatting codes with arguments up to the next ';'
            // become spaces, e.g. "{\H1.5x;Bed}" leaves "Bed" wrapped in spaces and braces.
            var raw = (mtext.Contents ?? "").Replace(@"\P", " | ");
            raw = Regex.Replace(raw, @"\\[ACcFfHQTWp][^;]*;", " ");
            // Braces and the underline, overline and strike toggles are blanked. Runs of spaces
            // are collapsed later by Recognize.
            return Regex.Replace(raw, @"[{}]|\\[LlOoKk]", " ");
        }

        private static bool InView(Seg seg, Extents2d view)
        {
            bool Inside(double x, double y) =>
                x >= view.MinPoint.X && x <= view.MaxPoint.X &&
                y >= view.MinPoint.Y && y <= view.MaxPoint.Y;
            switch (seg.Kind)
            {
                case SegKind.Line:
                    // Lines use a bounding-box overlap test, so a diagonal line whose box touches
                    // the view is kept even if its path misses it.
                    return Math.Max(seg.AX, seg.BX) >= view.MinPoint.X && Math.Min(seg.AX, seg.BX) <= view.MaxPoint.X
                        && Math.Max(seg.AY, seg.BY) >= view.MinPoint.Y && Math.Min(seg.AY, seg.BY) <= view.MaxPoint.Y;
                case SegKind.Arc:
                {
                    // The sum of the two radius vectors points from the centre toward the arc's
                    // middle: for a quarter arc centred at (0,0) from (1,0) to (0,1) it is (1,1).
                    double mx = seg.AX - seg.CX + (seg.BX - seg.CX);
                    double my = seg.AY - seg.CY + (seg.BY - seg.CY);
                    double ml = Math.Sqrt(mx * mx + my * my);
                    // The sum vanishes when the end points are diametrically opposite, and then
                    // only the end points are tested.
                    if (ml < 1e-9) return Inside(seg.AX, seg.AY) || Inside(seg.BX, seg.BY);
                    // For sweeps over 180 degrees the arc's middle lies on the far side from its
                    // chord, so the direction is reversed.
                    double side = seg.Sweep > 180 ? -1 : 1;
                    double mxp = seg.CX + side * mx / ml * seg.Radius;
                    double myp = seg.CY + side * my / ml * seg.Radius;
                    return Inside(mxp, myp) || Inside(seg.AX, seg.AY) || Inside(seg.BX, seg.BY);
                }
                case SegKind.Circle:
                case SegKind.Text:
                    return Inside(seg.AX, seg.AY);
            }
            // Dimensions have no coordinates and are always kept.
            return true;
        }

        /// <summary>
        /// Ellipse arcs close to circular (minor/major ratio at least 0.8) are
        /// taken as arcs. Near-full ovals (sweep above 320 degrees) are ignored.
        /// </summary>
        private static void HarvestEllipse(List<Seg> segs, string handle, Ellipse ellipse, Matrix3d xform)
        {
            if (ellipse.MajorRadius < 1e-6) return;
            // Ellipses flatter than 0.8 minor to major are ignored. Kept ones become arcs on the
            // major radius.
            if (ellipse.MinorRadius / ellipse.MajorRadius < 0.8) return;
            double sweep = SweepDegrees(ellipse.StartAngle, ellipse.EndAngle);
            // Sweeps under 1 degree or over 320 degrees produce nothing.
            if (sweep < 1 || sweep > 320) return;
            Point3d start, end;
            try
            {
                start = ellipse.StartPoint.TransformBy(xform);
                end = ellipse.EndPoint.TransformBy(xform);
            }
            catch
            {
                return;
            }
            // The centre and end points are transformed here, and the radius is scaled by ScaleOf.
            AddArc(segs, handle, ellipse.Center.TransformBy(xform),
                ellipse.MajorRadius * ScaleOf(xform), sweep, start, end);
        }

        private static void ExplodeHarvest(Entity entity, Transaction tr, Matrix3d xform,
                                           string memberHandle, int depth, List<Seg> segs, string layer)
        {
            // Exploded pieces are new in-memory objects, not database-resident, which is why each
            // one is disposed after it is harvested.
            var pieces = new DBObjectCollection();
            try { entity.Explode(pieces); }
            catch { return; }
            // Each piece keeps the exploded entity's handle and resolved layer. The depth grows by
            // one, so it counts toward the nesting limit.
            foreach (DBObject piece in pieces)
            {
                try
                {
                    if (piece is Entity child)
                        Harvest(child, tr, xform, memberHandle, depth + 1, segs, layer);
                }
                finally
                {
                    piece.Dispose();
                }
            }
        }

        /// <summary>
        /// LWPolyline -> line segments carrying their stroke width, and real
        /// bulge arcs.
        /// </summary>
        private static void HarvestPolyline(List<Seg> segs, string handle, Polyline polyline, Matrix3d xform)
        {
            // Fewer than two vertices give no edge at all.
            int n = polyline.NumberOfVertices;
            if (n < 2) return;
            int before = segs.Count;
            for (int i = 0; i < n; i++)
            {
                // The edge from the last vertex back to the first is added only for closed
                // polylines.
                int j = i + 1;
                if (j >= n)
                {
                    if (!polyline.Closed) break;
                    j = 0;
                }
                Point3d p1 = polyline.GetPoint3dAt(i).TransformBy(xform);
                Point3d p2 = polyline.GetPoint3dAt(j).TransformBy(xform);
                // The bulge at vertex i describes the segment from vertex i to the next vertex.
                double bulge = polyline.GetBulgeAt(i);
                if (Math.Abs(bulge) < 1e-6)
                {
                    int added = segs.Count;
                    AddLine(segs, handle, p1, p2);
                    double width = 0;
                    // The widest of the constant, start and end widths is taken; a failed read
                    // counts as hairline.
                    try { width = Math.Max(polyline.ConstantWidth, Math.Max(polyline.GetStartWidthAt(i), polyline.GetEndWidthAt(i))); }
                    catch { width = 0; }
                    // This checks that AddLine actually added the segment, since zero-length edges
                    // are skipped (every edge carries the polyline's handle, so the count tells).
                    if (width > 0 && segs.Count > added)
                        segs[segs.Count - 1].Width = width * ScaleOf(xform);
                }
                else
                    AddBulgeArc(segs, handle, p1, p2, bulge);
            }

            // Closed profiles carry their shape only in this polyline. Keep the
            // overall extents so furniture shapes can be told apart from walls.
            if (polyline.Closed && n >= 4)
            {
                // The box uses vertices only, so bulged edges that bow outward are not included.
                double lo = double.MaxValue, loY = double.MaxValue, hi = double.MinValue, hiY = double.MinValue;
                bool rounded = false;
                for (int i = 0; i < n; i++)
                {
                    Point3d point = polyline.GetPoint3dAt(i).TransformBy(xform);
                    lo = Math.Min(lo, point.X);
                    loY = Math.Min(loY, point.Y);
                    hi = Math.Max(hi, point.X);
                    hiY = Math.Max(hiY, point.Y);
                    if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-6) rounded = true;
                }
                // Every segment from this polyline gets the shape size. A closed 1800 by 900
                // rectangle gives ShapeShort 900 and ShapeLong 1800, which IsFurnitureShape then
                // flags.
                for (int i = before; i < segs.Count; i++)
                {
                    segs[i].ShapeShort = Math.Min(hi - lo, hiY - loY);
                    segs[i].ShapeLong = Math.Max(hi - lo, hiY - loY);
                    segs[i].ShapeRounded = rounded;
                }
            }
        }

        /// <summary>
        /// Geometry inside a block less than 3 m across.
        /// </summary>
        private static bool InSmallBlock(Database db, Seg seg)
            => seg.BlockLong > 0 && Mm(db, seg.BlockLong) < 3000;

        /// <summary>
        /// This is a case-insensitive substring test: "A-WALL" and "Walls_Ext" both match.
        /// </summary>
        private static bool IsWallLayer(string layer)
            => !string.IsNullOrEmpty(layer) && Regex.IsMatch(layer, "wall", RegexOptions.IgnoreCase);

        /// <summary>
        /// Both lines must be on wall layers; this relaxes the minimum thickness in TryWallPair and
        /// the confidence rule in BuildWalls.
        /// </summary>
        private static bool IsThinWallPair(Seg a, Seg b)
            => IsWallLayer(a.Layer) && IsWallLayer(b.Layer);

        /// <summary>
        /// Layers that are never structural walls: unattributed (layer 0),
        /// decor, fixtures, grids, text.
        /// </summary>
        private static bool IsNonWallLayer(string layer)
        {
            // The pattern matches substrings anywhere in the name, case-insensitively, so e.g.
            // "A-FURN-01" is a non-wall layer.
            if (string.IsNullOrEmpty(layer) || layer == "0") return true;
            return Regex.IsMatch(layer,
                @"defpoints|furn|sofa|bed|chair|table|fixt|sanit|plumb|toilet|wc|kitchen|cabinet|wardrobe|interior|decor|hatch|text|anno|dim|grid|axis|cent|tree|land|plant|car|vehicle|people|logo|title|border",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Geometry inside a block that carries two or more curves: a fixture
        /// or symbol block.
        /// </summary>
        private static bool IsFixtureBlock(Seg seg)
            => seg.BlockLong > 0 && seg.BlockCurves >= 2;

        /// <summary>
        /// Closed polyline footprints that read as furniture: rounded shapes
        /// under 6 m, or shapes broader than 450 mm and shorter than 3 m.
        /// </summary>
        private static bool IsFurnitureShape(Database db, Seg seg)
        {
            // A ShapeLong of 0 means the segment did not come from a closed polyline of four or
            // more vertices.
            if (seg.ShapeLong <= 0) return false; // line-only geometry
            double breadth = Mm(db, seg.ShapeShort);
            double length = Mm(db, seg.ShapeLong);
            // A rounded 2000 mm shape counts as furniture, while a rounded 7000 mm shape does not.
            if (seg.ShapeRounded && length < 6000) return true;
            // A 900 by 1800 rectangle counts as furniture. A 200 by 5000 rectangle does not,
            // because it is too narrow and too long.
            return breadth > 450 && length < 3000;
        }
        private static void AddLine(List<Seg> segs, string handle, Point3d a, Point3d b)
        {
            // Degenerate lines shorter than 1e-6 drawing units are dropped; callers check the list
            // count to know whether anything was added.
            double len = a.DistanceTo(b);
            if (len < 1e-6) return;
            segs.Add(new Seg { Kind = SegKind.Line, Handle = handle, AX = a.X, AY = a.Y, BX = b.X, BY = b.Y, Size = len });
        }

        /// <summary>
        /// Converts a bulged polyline segment into its arc: chord, included
        /// angle from bulge, center perpendicular to the chord.
        /// </summary>
        private static void AddBulgeArc(List<Seg> segs, string handle, Point3d a, Point3d b, double bulge)
        {
            // The included angle is four times atan of the bulge: bulge 1 gives 180 degrees, and
            // bulge 0.414 gives about 90.
            double sweep = Math.Abs(4 * Math.Atan(bulge)) * 180 / Math.PI;
            Vector3d d = b - a;
            double chord = d.Length;
            if (chord < 1e-9) return;
            // The Z values are flattened to 0 for the centre computation.
            Point3d mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
            Vector3d dir = d / chord;
            Vector3d perp = new Vector3d(-dir.Y, dir.X, 0);
            // The centre sits on the chord's left perpendicular at chord(1-b^2)/(4b) from the
            // midpoint. For b = 1 the offset is 0, a semicircle centred on the chord.
            Point3d center = mid + perp * (chord * (1 - bulge * bulge) / (4 * bulge));
            AddArc(segs, handle, center, center.DistanceTo(a), sweep, a, b);
        }

        private static void AddArc(List<Seg> segs, string handle, Point3d center, double radius, double sweepDeg, Point3d a, Point3d b)
        {
            // Arcs with radius under 1e-6 are dropped.
            if (radius < 1e-6) return;
            segs.Add(new Seg
            {
                Kind = SegKind.Arc, Handle = handle,
                AX = a.X, AY = a.Y, BX = b.X, BY = b.Y,
                CX = center.X, CY = center.Y, Radius = radius, Sweep = sweepDeg,
            });
        }

        // ---------- 2) Walls: pair parallel lines at masonry distance ----------

        private static List<AgentPlanElement> BuildWalls(Database db, List<Seg> segs)
        {
            // Lines only, long, none of the furniture/fixture signals, and
            // not a decor/fixture layer once the drawing has real wall layers.
            var longLines = segs.Where(s => s.Kind == SegKind.Line && s.Width <= 0
                && Mm(db, s.Size) >= 200 && !IsFurnitureShape(db, s) && !InSmallBlock(db, s)).ToList();
            // If the drawing has at least 20 candidate lines on wall layers, lines on non-wall
            // layers (layer 0 included) are dropped.
            int wallLayerLineCount = longLines.Count(item => IsWallLayer(item.Layer));
            if (wallLayerLineCount >= 20)
                longLines = longLines.Where(item => IsWallLayer(item.Layer) || !IsNonWallLayer(item.Layer)).ToList();

            // Collect every parallel pair inside the masonry distance first,
            // then assign lines to pairs by longest overlap.
            var candidates = new List<(int a, int b, double overlap, double mm, double ratio)>();
            // Every pair is tested, so the cost grows with the square of the line count.
            for (int i = 0; i < longLines.Count; i++)
                for (int j = i + 1; j < longLines.Count; j++)
                {
                    if (!TryWallPair(db, longLines[i], longLines[j], out var overlap, out var mm, out var ratio))
                        continue;
                    candidates.Add((i, j, overlap, mm, ratio));
                }

            // Longest overlapping pairs win; an unused line may then pair with
            // one already placed when both sit on the same layer.
            candidates.Sort((x, y) => y.overlap.CompareTo(x.overlap));
            // Holds indexes of lines that already belong to an accepted pair.
            var placed = new HashSet<int>();
            var walls = new List<AgentPlanElement>();
            var accepted = new List<(int a, int b, double overlap, double mm, double ratio)>();
            // First pass is a greedy matching in descending overlap order: each line joins at most
            // one pair. If L1-L2 overlaps 5000 and L2-L3 overlaps 3000, only L1-L2 is taken here.
            foreach (var c in candidates)
            {
                if (placed.Contains(c.a) || placed.Contains(c.b)) continue;
                placed.Add(c.a);
                placed.Add(c.b);
                accepted.Add(c);
            }
            // After the first pass every candidate has at least one placed line. The second pass
            // attaches the unplaced one, so in the example L3 joins L2 when both share a layer.
            foreach (var c in candidates)
            {
                // attach is the index of the still-unplaced line, or -1 when both are already
                // placed.
                int attach = placed.Contains(c.a) ? (placed.Contains(c.b) ? -1 : c.b) : c.a;
                if (attach < 0) continue;
                // The layer comparison ignores case, and two null layers also count as equal.
                if (!string.Equals(longLines[c.a].Layer, longLines[c.b].Layer, StringComparison.OrdinalIgnoreCase))
                    continue;
                placed.Add(attach);
                accepted.Add(c);
            }

            // A line attached in the second pass appears in two walls, so handles can repeat
            // across walls.
            foreach (var c in accepted)
            {
                var a = longLines[c.a]; var b = longLines[c.b];
                // The centreline covers only the overlapping span, halfway between the two faces.
                OverlapCenterline(a, b, out double ax, out double ay, out double bx, out double by);
                var handles = new List<string>();
                AddHandle(handles, a.Handle);
                AddHandle(handles, b.Handle);
                // Confidence is high for 90–320 mm thickness with at least 55% overlap. Wall-layer
                // pairs may be thinner, so a 60 mm pair on wall layers at 0.7 is high, but 400 mm
                // is low. The id set here is kept by AssignIds.
                walls.Add(new AgentPlanElement
                {
                    Kind = "wall",
                    Confidence = ((c.mm >= 90 || IsThinWallPair(a, b)) && c.mm <= 320 && c.ratio >= 0.55 ? "high" : "low"),
                    CenterX = (ax + bx) / 2, CenterY = (ay + by) / 2,
                    Size = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)),
                    CenterStart = new Point3d(ax, ay, 0), CenterEnd = new Point3d(bx, by, 0),
                    ThicknessDrawing = DrawingFromMm(db, c.mm),
                    Handles = handles,
                    InBlock = a.InBlock && b.InBlock,
                    Id = "wall-" + (walls.Count + 1).ToString(CultureInfo.InvariantCulture),
                });
            }
            return walls;
        }

        /// <summary>
        /// Outputs are zero whenever the pair is rejected.
        /// </summary>
        private static bool TryWallPair(Database db, Seg a, Seg b, out double overlap, out double thickMm, out double ratio)
        {
            overlap = thickMm = ratio = 0;
            if (!Parallel(a, b)) return false;
            // Thickness is the distance from b's start point to a's infinite line, which is near
            // the true gap because the lines are within 8 degrees.
            double perp = PerpDistance(a, b.AX, b.AY);
            thickMm = Mm(db, perp);
            // Gaps outside 40–450 mm are never walls.
            if (thickMm < 40 || thickMm > 450) return false;
            // 40–75 mm gaps pass only when both lines are on wall layers.
            if (!IsThinWallPair(a, b) && thickMm < 75) return false;
            // Overlap is measured along a's direction, clipped to a's span.
            overlap = OverlapLength(a, b);
            double smaller = Math.Min(a.Size, b.Size);
            if (smaller < 1e-6) return false;
            ratio = overlap / smaller;
            // The overlap must reach 150 mm and 40% of the shorter line: 3000 and 1000 lines
            // sharing 500 give ratio 0.5 and pass.
            return Mm(db, overlap) >= 150 && ratio >= 0.4;
        }

        // ---------- 3) Openings: door swing arcs + wall gaps -------------------

        private static List<AgentPlanElement> BuildDoorsAndWindows(
            Database db, List<Seg> segs, List<AgentPlanElement> walls)
        {
            // Order matters: swing doors, then windows, then sliding doors, then faceted doors.
            // Later steps read what earlier ones found, and dedup keeps the first of a duplicate.
            var found = new List<AgentPlanElement>();

            // Swing doors: a door-sized arc, with leaf lines hinged at its center.
            foreach (var arc in segs.Where(item => item.Kind == SegKind.Arc))
            {
                // The arc radius is taken as the door width.
                double mm = Mm(db, arc.Radius);
                // Only arcs of 55–130 degrees with radius 450–1600 mm are considered.
                if (arc.Sweep < 55 || arc.Sweep > 130 || mm < 450 || mm > 1600) continue;
                var host = NearestWall(walls, arc);
                // The strong band is narrower: 70–115 degrees and 550–1400 mm.
                bool strongSwing = arc.Sweep >= 70 && arc.Sweep <= 115 && mm >= 550 && mm <= 1400;
                SwingCenter(arc, out double swingX, out double swingY);
                var leaves = LeafHandles(segs, walls, arc).ToList();
                // A 90 degree, 900 mm arc with a leaf line or a nearby wall is high. A 60 degree
                // arc is always low.
                bool sealedSwing = strongSwing && (leaves.Count > 0 || host != null);
                // The door is placed at the swing point, inside the swept area, rather than at the
                // hinge.
                found.Add(OpeningElement(db, "door", host, swingX, swingY, arc.Radius,
                    sealedSwing ? "high" : "low", new[] { arc.Handle }, leaves));
            }

            // Windows: grouped parallel frame lines capped by walls, then wide bars.
            found.AddRange(BuildWindows(db, segs, walls, found));

            // Sliding doors: two parallel leaves between the faces.
            found.AddRange(SlidingDoors(db, segs, walls, found).ToList());

            // Faceted doors: runs of short lines that turn gently and fit an arc.
            AddFacetedDoors(db, segs, walls, found);

            // Openings found twice from the same geometry are merged.
            return DedupOpenings(found);
        }

        /// <summary>
        /// Windows: two to five parallel lines of near-equal length lying within
        /// wall thickness of each other (frame and glazing), with an in-line
        /// wall ending at each end of the group. Short cross lines near the ends
        /// join the window; walls paired from the group's own lines are dropped.
        /// </summary>
        private static List<AgentPlanElement> BuildWindows(
            Database db, List<Seg> segs, List<AgentPlanElement> walls, List<AgentPlanElement> doors)
        {
            // Results here are built before wide-bar windows are added at the end.
            var results = new List<AgentPlanElement>();
            // Handles already used by doors are excluded. Since block parts share the reference
            // handle, a door block removes all of its lines from window search.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in doors)
                foreach (var h in d.Handles ?? new List<string>()) taken.Add(h);
            var consumed = new HashSet<AgentPlanElement>();
            // A glass bay is several plain segments, 150 mm up to 3 m.
            var glass = segs.Where(item => item.Kind == SegKind.Line && !taken.Contains(item.Handle))
                .Where(item => Mm(db, item.Size) >= 150 && Mm(db, item.Size) <= 3000).ToList();
            // More than 1500 candidates stops the search, because the grouping below compares
            // every pair.
            if (glass.Count == 0 || glass.Count > 1500) return results;

            // Union-find groups: parallel lines of similar length, within wall
            // thickness of each other and overlapping by 90%.
            var group = new int[glass.Count];
            // Union-find: each line starts as its own group.
            for (int i = 0; i < group.Length; i++) group[i] = i;
            // Find uses path halving, pointing each visited node at its grandparent.
            int Find(int i) { while (group[i] != i) { group[i] = group[group[i]]; i = group[i]; } return i; }
            for (int i = 0; i < glass.Count; i++)
                for (int j = i + 1; j < glass.Count; j++)
                {
                    var a = glass[i]; var b = glass[j];
                    if (!Parallel(a, b)) continue;
                    // Lengths must lie within 10% of the longer line: 1200 and 1150 pass, since
                    // the difference 50 is at most 120.
                    if (Math.Abs(a.Size - b.Size) > Math.Max(a.Size, b.Size) * 0.10) continue;
                    // The two lines must be at most 450 mm apart.
                    if (Mm(db, PerpDistance(a, b.AX, b.AY)) > 450) continue;
                    // The overlap must cover 90% of the longer line, so 1200 and 1150 lines must
                    // share at least 1080.
                    if (OverlapLength(a, b) < Math.Max(a.Size, b.Size) * 0.9) continue;
                    // Merges the two groups by pointing one root at the other.
                    group[Find(i)] = Find(j);
                }

            // Each union-find root yields one candidate group.
            foreach (var grouping in Enumerable.Range(0, glass.Count).GroupBy(Find))
            {
                var set = grouping.Select(index => glass[index]).ToList();
                // Groups of two to five lines are kept; larger groups are dropped.
                if (set.Count < 2 || set.Count > 5) continue;
                var spine = set.OrderByDescending(item => item.Size).First();
                // The spread is measured from the longest line. It must fall within 50–450 mm,
                // like a wall's thickness.
                double maxPerp = set.Max(item => PerpDistance(spine, item.AX, item.AY));
                double perpMm = Mm(db, maxPerp);
                // A group whose spread is under 50 mm or over 450 mm is skipped.
                if (perpMm < 50 || perpMm > 450) continue;
                // Groups near a door swing arc are left to the door detection.
                if (set.Any(item => HasDoorArcNear(segs, item))) continue;
                // The window axis runs through the group's average midpoint, along the spine,
                // spanning the spine's length.
                double midX = set.Average(item => (item.AX + item.BX) * 0.5);
                double midY = set.Average(item => (item.AY + item.BY) * 0.5);
                double ux = (spine.BX - spine.AX) / spine.Size;
                double uy = (spine.BY - spine.AY) / spine.Size;
                double half = spine.Size * 0.5;
                double endAX = midX - ux * half, endAY = midY - uy * half;
                double endBX = midX + ux * half, endBY = midY + uy * half;

                // The reach is 1.5 times the spread but at least 150 mm: a 200 mm spread gives 300
                // mm.
                double reach = Math.Max(maxPerp * 1.5, DrawingFromMm(db, 150));
                var lineHandles = new HashSet<string>(set.Select(item => item.Handle), StringComparer.OrdinalIgnoreCase);
                // Walls built only from the group's own lines are the window itself.
                var self = walls.Where(wall => (wall.Handles ?? new List<string>()).Count > 0
                                               && wall.Handles.All(lineHandles.Contains)).ToList();
                // Face walls are those sharing none of the group's lines; only these can cap the
                // window.
                var faces = walls.Where(wall => !self.Contains(wall)
                                                && !(wall.Handles ?? new List<string>()).Any(lineHandles.Contains)).ToList();
                // Each end needs a parallel wall whose centreline ends within reach; otherwise the
                // group is not a window.
                var capA = WallEndingAt(faces, spine, endAX, endAY, reach);
                var capB = WallEndingAt(faces, spine, endBX, endBY, reach);
                if (capA == null || capB == null) continue;

                // Consumed walls are removed from the shared wall list after the loop, so they
                // disappear from the results and from every later step.
                foreach (var wall in self) consumed.Add(wall);
                var faceHandles = new HashSet<string>(faces.SelectMany(item => item.Handles ?? new List<string>()),
                    StringComparer.OrdinalIgnoreCase);
                var handles = set.Select(item => item.Handle).ToList();
                // Short cross lines that are not face-wall lines, 500 mm or less and not parallel,
                // join when their midpoint is within reach of either end.
                foreach (var seg in segs.Where(item => item.Kind == SegKind.Line
                    && !taken.Contains(item.Handle) && !faceHandles.Contains(item.Handle)))
                {
                    if (Mm(db, seg.Size) > 500 || Parallel(spine, seg)) continue;
                    double segX = (seg.AX + seg.BX) * 0.5, segY = (seg.AY + seg.BY) * 0.5;
                    bool nearA = Dist(segX, segY, endAX, endAY) <= reach;
                    bool nearB = Dist(segX, segY, endBX, endBY) <= reach;
                    if (nearA || nearB) handles.Add(seg.Handle);
                }
                // The window is high when at least one capping wall is high.
                bool confident = string.Equals(capA.Confidence, "high", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(capB.Confidence, "high", StringComparison.OrdinalIgnoreCase);
                // The host is the wall at the first end, and the size is the spine length.
                results.Add(OpeningElement(db, "window", capA, midX, midY, spine.Size,
                    confident ? "high" : "low", handles.Distinct(StringComparer.OrdinalIgnoreCase), null));
            }
            // Removal modifies the wall list owned by Recognize.
            walls.RemoveAll(consumed.Contains);
            // Windows with fewer than two distinct handles are dropped. This happens, for example,
            // when all frame lines come from one block reference and no cross line with another
            // handle was added.
            results.RemoveAll(item => (item.Handles ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2);
            // Single wide bars framed by the walls around the bay.
            results.AddRange(WideBarWindows(db, segs, walls, taken, results));
            return results;
        }

        /// <summary>
        /// Single wide bars lying inside a wall, or boxed in by plain lines on
        /// both long sides: a window drawn as one thick stroke. Short cross
        /// lines at its ends join it.
        /// </summary>
        private static List<AgentPlanElement> WideBarWindows(
            Database db, List<Seg> segs, List<AgentPlanElement> walls,
            HashSet<string> taken, List<AgentPlanElement> existing)
        {
            var results = new List<AgentPlanElement>();
            // Lines of the current walls are never taken as cross lines of a bar.
            var wallHandles = new HashSet<string>(walls.SelectMany(item => item.Handles ?? new List<string>()),
                StringComparer.OrdinalIgnoreCase);
            // Hairline lines are the pool for face lines and cross lines.
            var plain = segs.Where(item => item.Kind == SegKind.Line && item.Width <= 0).ToList();
            // Bars are lines with a stroke width, from polyline widths or hatches.
            foreach (var bar in segs.Where(item => item.Kind == SegKind.Line && item.Width > 0
                && !taken.Contains(item.Handle)))
            {
                // Bars must be 100–3000 mm long.
                if (Mm(db, bar.Size) < 100 || Mm(db, bar.Size) > 3000) continue;
                // Bars must be at most 200 mm wide and under half their length: a 1500 by 100
                // hatch qualifies.
                if (Mm(db, bar.Width) > 200 || bar.Width >= bar.Size * 0.5) continue;
                double midX = (bar.AX + bar.BX) * 0.5, midY = (bar.AY + bar.BY) * 0.5;
                // A bar whose midpoint lies within 0.6 radius of a door-sized arc's centre is
                // skipped.
                if (segs.Any(item => item.Kind == SegKind.Arc && item.Sweep >= 55 && item.Sweep <= 130
                                     && Dist(item.CX, item.CY, midX, midY) < item.Radius * 0.6))
                    continue;
                AgentPlanElement host = null;
                double hostOffset = double.MaxValue;
                // The host is the parallel wall whose centreline passes closest to both bar ends.
                foreach (var wall in walls)
                {
                    double halfThick = wall.ThicknessDrawing * 0.5;
                    // Walls with no thickness are skipped.
                    if (halfThick <= 0 || !Parallel(wall.CenterStart, wall.CenterEnd, bar)) continue;
                    double pa = DistanceToSegment(wall.CenterStart, wall.CenterEnd, bar.AX, bar.AY);
                    double pb = DistanceToSegment(wall.CenterStart, wall.CenterEnd, bar.BX, bar.BY);
                    // Both ends must lie within 1.15 half-thicknesses of the centreline: for a 300
                    // mm wall, within 172.5 mm.
                    if (pa > halfThick * 1.15 || pb > halfThick * 1.15) continue;
                    // Among qualifying walls, the smallest summed offset wins.
                    if (pa + pb < hostOffset) { host = wall; hostOffset = pa + pb; }
                }
                // A bar with no host must have faces on both sides to count.
                if (host == null && !EnclosedByFaces(db, bar, plain)) continue;
                // Both earlier windows and bars already found in this loop are checked, using 0.4
                // of the bar length as the distance.
                if (results.Concat(existing).Any(item => item.Kind == "window" && Dist(item.CenterX, item.CenterY, midX, midY) < bar.Size * 0.4))
                    continue;
                // An unhosted bar assumes a 300 mm wall thickness for the cross-line tests below.
                double hostThickness = host != null ? host.ThicknessDrawing : DrawingFromMm(db, 300);
                // Cross lines must lie within three quarters of the thickness of a bar end, or 6%
                // of the bar length if that is larger.
                double reach = Math.Max(hostThickness * 0.75, bar.Size * 0.06);
                var handles = new List<string> { bar.Handle };
                foreach (var seg in plain)
                {
                    if (wallHandles.Contains(seg.Handle)) continue;
                    if (taken.Contains(seg.Handle) || Parallel(bar, seg)) continue;
                    // Cross lines longer than 1.5 wall thicknesses are ignored.
                    if (seg.Size > hostThickness * 1.5) continue;
                    double mx = (seg.AX + seg.BX) * 0.5, my = (seg.AY + seg.BY) * 0.5;
                    if (Dist(mx, my, bar.AX, bar.AY) <= reach || Dist(mx, my, bar.BX, bar.BY) <= reach)
                        handles.Add(seg.Handle);
                }
                // An unhosted bar is high because its enclosing faces were found. A hosted bar
                // follows its wall's confidence.
                string wideConfidence = host == null || host.Confidence == "high" ? "high" : "low";
                results.Add(OpeningElement(db, "window", host, midX, midY, bar.Size, wideConfidence,
                    handles.Distinct(StringComparer.OrdinalIgnoreCase), null));
            }
            return results;
        }


        /// <summary>
        /// A wide bar is enclosed when a long parallel plain line runs along
        /// each side of it within 300 mm.
        /// </summary>
        private static bool EnclosedByFaces(Database db, Seg bar, List<Seg> plain)
        {
            // The bar length is floored to avoid dividing by zero for a degenerate bar.
            double size = Math.Max(bar.Size, 1e-9);
            double wx = (bar.BX - bar.AX) / size, wy = (bar.BY - bar.AY) / size;
            double maxGap = DrawingFromMm(db, 300);
            bool left = false, right = false;
            foreach (var seg in plain)
            {
                if (!Parallel(bar, seg) || seg.Size < bar.Size * 0.8) continue;
                if (OverlapLength(bar, seg) < bar.Size * 0.8) continue;
                double dx = (seg.AX + seg.BX) * 0.5 - bar.AX, dy = (seg.AY + seg.BY) * 0.5 - bar.AY;
                // The sign of the cross product of the bar direction and the offset of the face's
                // midpoint tells which side of the bar the face lies on.
                double signed = dx * wy - dy * wx;
                double gap = Math.Abs(signed);
                // Faces inside the stroke (gap at most half its width) or beyond 300 mm are
                // ignored: a 100 mm wide bar accepts faces 50–300 mm away.
                if (gap <= bar.Width * 0.5 || gap > maxGap) continue;
                if (signed > 0) left = true; else right = true;
                if (left && right) return true;
            }
            return false;
        }

        /// <summary>
        /// Drops walls whose centreline lies inside a longer wall: both ends
        /// within its thickness, and either clearly thinner than it or not
        /// running parallel to it.
        /// </summary>
        private static void RemoveNestedWalls(List<AgentPlanElement> walls)
        {
            // A wall is nested when a longer wall's centreline passes within 0.55 of the longer
            // wall's thickness of both of its ends. It must also be thinner than 85% of that wall
            // or not parallel to it. A 120 mm wall inside a 300 mm wall is dropped; a parallel 280
            // mm wall stays.
            var nested = walls.Where(inner =>
                walls.Any(outer => outer != inner && outer.ThicknessDrawing > 0 && outer.Size > inner.Size
                    && DistanceToSegment(outer.CenterStart, outer.CenterEnd, inner.CenterStart.X, inner.CenterStart.Y) <= outer.ThicknessDrawing * 0.55
                    && DistanceToSegment(outer.CenterStart, outer.CenterEnd, inner.CenterEnd.X, inner.CenterEnd.Y) <= outer.ThicknessDrawing * 0.55
                    && (inner.ThicknessDrawing < outer.ThicknessDrawing * 0.85
                        || !Parallel(outer.CenterStart, outer.CenterEnd,
                            new Seg { AX = inner.CenterStart.X, AY = inner.CenterStart.Y, BX = inner.CenterEnd.X, BY = inner.CenterEnd.Y, Size = inner.Size })))).ToList();
            // All nested walls are found before any are removed, so a dropped wall can still serve
            // as the outer wall for another.
            walls.RemoveAll(nested.Contains);

        }

        /// <summary>
        /// Returns the parallel wall with the closest centreline end within reach of the point, or
        /// null.
        /// </summary>
        private static AgentPlanElement WallEndingAt(List<AgentPlanElement> walls, Seg spine, double x, double y, double reach)
        {
            AgentPlanElement best = null;
            double bestDistance = double.MaxValue;
            foreach (var wall in walls)
            {
                // Only walls parallel to the window spine can cap it.
                if (!Parallel(wall.CenterStart, wall.CenterEnd, spine)) continue;
                foreach (var end in new[] { wall.CenterStart, wall.CenterEnd })
                {
                    double distance = Dist(end.X, end.Y, x, y);
                    if (distance <= reach && distance < bestDistance)
                    {
                        best = wall;
                        bestDistance = distance;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The wall nearest to a door arc, when within 1.5 radii of it.
        /// </summary>
        private static AgentPlanElement NearestWall(List<AgentPlanElement> walls, Seg arc)
        {
            // Distance is the least of the arc centre's and both end points' distances to the wall
            // centreline.
            AgentPlanElement best = null;
            double bestDist = double.MaxValue;
            foreach (var wall in walls)
            {
                double d = DistanceToSegment(wall.CenterStart, wall.CenterEnd, arc.CX, arc.CY);
                d = Math.Min(d, DistanceToSegment(wall.CenterStart, wall.CenterEnd, arc.AX, arc.AY));
                d = Math.Min(d, DistanceToSegment(wall.CenterStart, wall.CenterEnd, arc.BX, arc.BY));
                if (d < bestDist) { bestDist = d; best = wall; }
            }
            // The nearest wall only counts within 1.5 radii, so a 900 mm door looks at most 1350
            // away.
            return best != null && bestDist <= arc.Radius * 1.5 ? best : null;
        }

        /// <summary>
        /// Same midpoint construction as the arc test in InView, but at 0.6 radius. A centre (0,0),
        /// r 900 quarter arc from (900,0) to (0,900) gives about (382,382).
        /// </summary>
        private static void SwingCenter(Seg arc, out double x, out double y)
        {
            double mx = arc.AX - arc.CX + (arc.BX - arc.CX);
            double my = arc.AY - arc.CY + (arc.BY - arc.CY);
            double ml = Math.Sqrt(mx * mx + my * my);
            // When the end points are diametrically opposite, the swing point falls back to the
            // centre.
            if (ml < 1e-9) { x = arc.CX; y = arc.CY; return; }
            double side = arc.Sweep > 180 ? -1 : 1;
            // A point 0.6 radius from the center toward the arc's middle.
            x = arc.CX + side * mx / ml * arc.Radius * 0.6;
            y = arc.CY + side * my / ml * arc.Radius * 0.6;
        }

        /// <summary>Leaf segment handles: lines hinged at the swing that end near the arc's corners.</summary>
        private static IEnumerable<string> LeafHandles(List<Seg> segs, List<AgentPlanElement> walls, Seg arc)
        {
            // Lines of walls and lines sharing the arc's handle are never leaves. A door drawn
            // wholly inside one block therefore gets no leaves.
            var wallHandles = new HashSet<string>(walls.SelectMany(item => item.Handles ?? new List<string>()), StringComparer.OrdinalIgnoreCase);
            foreach (var line in segs.Where(item => item.Kind == SegKind.Line))
            {
                if (wallHandles.Contains(line.Handle) || string.Equals(line.Handle, arc.Handle, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Either end of a line may be the hinge.
                if (IsLeaf(line.AX, line.AY, line.BX, line.BY, arc)
                    || IsLeaf(line.BX, line.BY, line.AX, line.AY, arc))
                    yield return line.Handle;
            }
        }

        /// <summary>The sash stroke: shares its hinge corner with the arc and reaches radius.</summary>
        private static bool IsLeaf(double hingeX, double hingeY, double tipX, double tipY, Seg arc)
        {
            double r = arc.Radius;
            // The hinge must sit within 0.2 radius of the arc centre: for r 900, within 180.
            if (Dist(hingeX, hingeY, arc.CX, arc.CY) > r * 0.2) return false;
            double toTip = Dist(tipX, tipY, arc.CX, arc.CY);
            // The tip must lie 0.75 to 1.15 radii from the centre: for r 900, 675 to 1035.
            if (toTip < r * 0.75 || toTip > r * 1.15) return false;

            double vx = tipX - hingeX, vy = tipY - hingeY;
            double vl = Math.Sqrt(vx * vx + vy * vy);
            if (vl < 1e-9) return false;
            foreach (var corner in new[] { (arc.AX, arc.AY), (arc.BX, arc.BY) })
            {
                double wx = corner.Item1 - arc.CX, wy = corner.Item2 - arc.CY;
                double wl = Math.Sqrt(wx * wx + wy * wy);
                if (wl < 1e-9) continue;
                double cos = (vx * wx + vy * wy) / (vl * wl);
                // The leaf must point within 15 degrees of the radius to either arc end, the open
                // or closed leaf position.
                if (cos >= Math.Cos(15 * Math.PI / 180)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only door-sized sweeps count. The radius itself is not limited here, only used to scale
        /// the search distance.
        /// </summary>
        private static bool HasDoorArcNear(List<Seg> segs, Seg line)
        {
            double midX = (line.AX + line.BX) / 2, midY = (line.AY + line.BY) / 2;
            // The arc centre must lie within 1.4 radii of the line's midpoint.
            return segs.Any(item => item.Kind == SegKind.Arc && item.Sweep >= 55 && item.Sweep <= 130
                                    && Dist(item.CX, item.CY, midX, midY) < item.Radius * 1.4);
        }

        /// <summary>
        /// Sliding doors: exactly two parallel leaves of 500-1400 mm lying
        /// between a wall's faces, partly overlapping, with no swing arc or
        /// door already near them.
        /// </summary>
        private static IEnumerable<AgentPlanElement> SlidingDoors(
            Database db, List<Seg> segs, List<AgentPlanElement> walls, List<AgentPlanElement> existing)
        {
            // Each wall is tested on its own and yields at most one sliding door.
            foreach (var wall in walls)
            {
                // Candidates are lines not in the wall, parallel to it, 500–1400 mm long, with a
                // midpoint within one full thickness of the centreline.
                var plain = segs.Where(item => item.Kind == SegKind.Line
                    && !wall.Handles.Contains(item.Handle, StringComparer.OrdinalIgnoreCase)
                    && Parallel(wall.CenterStart, wall.CenterEnd, item)
                    && BetweenFaces(wall, item)
                    && Mm(db, item.Size) >= 500 && Mm(db, item.Size) <= 1400).ToList();
                // A window's own frame lines are not sliding-door leaves.
                var windowHandles = new HashSet<string>(existing.Where(item => item.Kind == "window")
                    .SelectMany(item => item.Handles ?? new List<string>()), StringComparer.OrdinalIgnoreCase);
                plain = plain.Where(item => !windowHandles.Contains(item.Handle)).ToList();
                // Exactly two leaves are required; three or more lines between the faces give
                // nothing.
                if (plain.Count != 2) continue;
                var a = plain[0]; var b = plain[1];
                // The overlap is a fraction of the shorter leaf and must lie strictly between 0.02
                // and 0.6. Two 900 leaves sharing 100 give 0.11 and pass; fully overlapping leaves
                // give 1.0 and fail.
                double overlap = OverlapLength(a, b) / Math.Max(Math.Min(a.Size, b.Size), 1e-9);
                if (overlap <= 0.02 || overlap >= 0.6) continue;
                double midX = (a.AX + a.BX) / 2, midY = (a.AY + a.BY) / 2;
                if (HasDoorArcNear(segs, a) || HasDoorArcNear(segs, b)) continue;
                // The caller materialises this method with ToList before adding its results, so
                // existing holds only doors and windows found earlier, not sliding doors yielded
                // in this pass.
                if (existing.Any(item => item.Kind == "door" && Dist(item.CenterX, item.CenterY, midX, midY) < Math.Max(item.Size, Math.Max(a.Size, b.Size)) * 1.2))
                    continue;
                // The centre is the mean of both leaves' end points, whichever way they were drawn.
                yield return OpeningElement(db, "door", wall, (a.AX + a.BX + b.AX + b.BX) / 4, (a.AY + a.BY + b.AY + b.BY) / 4,
                    Math.Max(a.Size, b.Size), "high", new[] { a.Handle, b.Handle }, null);
            }
        }

        /// <summary>
        /// Faceted doors: a door swing drawn as a chain of short lines instead
        /// of an arc. Take connected runs of 30-500 mm lines whose joints turn
        /// gently in one direction, fit a circle through them, and accept
        /// door-sized radii and sweeps.
        /// </summary>
        private static void AddFacetedDoors(Database db, List<Seg> segs, List<AgentPlanElement> walls, List<AgentPlanElement> found)
        {
            // Candidates are lines of 30–500 mm that could be facets.
            var lines = segs.Where(item => item.Kind == SegKind.Line && Mm(db, item.Size) >= 30 && Mm(db, item.Size) <= 500).ToList();
            int n = lines.Count;
            // Fewer than three or more than 600 candidates gives no faceted doors; the pairing
            // below is quadratic.
            if (n < 3 || n > 600) return;
            // The joint tolerance is 25 mm, with a small floor.
            double tol = Math.Max(DrawingFromMm(db, 25), 1e-4);
            var neighbors = new List<int>[n];
            for (int i = 0; i < n; i++) neighbors[i] = new List<int>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Two lines are linked when an end of one lies within tolerance of an end of
                    // the other and they bend gently there.
                    if (!Touch(lines[i], lines[j], tol)) continue;
                    if (!GentleTurn(lines[i], lines[j], tol)) continue;
                    neighbors[i].Add(j);
                    neighbors[j].Add(i);
                }
            // Connected components are collected by an iterative depth-first walk.
            var seen = new bool[n];
            for (int start = 0; start < n; start++)
            {
                if (seen[start]) continue;
                var component = new List<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                seen[start] = true;
                while (stack.Count > 0)
                {
                    int cur = stack.Pop();
                    component.Add(cur);
                    foreach (int nb in neighbors[cur])
                        if (!seen[nb]) { seen[nb] = true; stack.Push(nb); }
                }
                // Chains must have 3–24 facets.
                if (component.Count < 3 || component.Count > 24) continue;
                // Any line with more than two links makes the component a hub rather than a chain.
                if (component.Any(index => neighbors[index].Count > 2)) continue; // branching hubs aren't casings
                // The component must order into one open chain; a closed ring fails here.
                if (!TryOrderChain(neighbors, component, out var ordered)) continue;
                // Every joint must turn by 3–50 degrees in the same direction, so S-shaped runs
                // fail.
                if (!TurnsLikeArc(lines, ordered, tol)) continue;
                // The fitted circle must have a door-sized radius and sweep.
                if (!TryFitQuarter(db, lines, ordered, tol, out double cx, out double cy, out double radius,
                        out double ax, out double ay, out double bx, out double by, out double sweep)) continue;
                var arc = new Seg { Kind = SegKind.Arc, CX = cx, CY = cy, Radius = radius, AX = ax, AY = ay, BX = bx, BY = by, Sweep = sweep };
                SwingCenter(arc, out double swingX, out double swingY);
                // The swing point is compared with doors already found, within 0.3 radius, so an
                // arc-drawn door is not found twice.
                if (found.Any(item => item.Kind == "door" && Dist(item.CenterX, item.CenterY, swingX, swingY) < radius * 0.3))
                    continue;
                var host = NearestWall(walls, arc);
                var leaves = LeafHandles(segs, walls, arc).ToList();
                // Faceted doors need leaves and a host wall to be high, unlike arc doors.
                bool strong = sweep >= 70 && sweep <= 115 && leaves.Count > 0 && host != null;
                found.Add(OpeningElement(db, "door", host, swingX, swingY, radius,
                    strong ? "high" : "low", ordered.Select(index => lines[index].Handle), leaves));
            }
        }

        private static bool GentleTurn(Seg a, Seg b, double tol)
        {
            // Lines without a shared joint never link.
            if (!Joint(a, b, tol, out double cx, out double cy)) return false;
            Outgoing(a, cx, cy, out double ux, out double uy);
            Outgoing(b, cx, cy, out double vx, out double vy);
            // Both vectors point away from the joint, so a straight continuation has them
            // opposite.
            double cross = uy * vx - ux * vy;
            // Negating the dot product makes a straight continuation read 0 degrees and a
            // right-angle corner read 90.
            double dot = -(ux * vx + uy * vy);
            double deg = Math.Abs(Math.Atan2(cross, dot) * 180 / Math.PI);
            // Bends under 3 degrees are nearly straight and bends over 50 are corners: a 20 degree
            // bend passes.
            return deg >= 3 && deg <= 50;
        }

        /// <summary>
        /// True when any end of a lies within tolerance of any end of b.
        /// </summary>
        private static bool Touch(Seg a, Seg b, double tol) =>
            Dist(a.AX, a.AY, b.AX, b.AY) <= tol || Dist(a.AX, a.AY, b.BX, b.BY) <= tol
            || Dist(a.BX, a.BY, b.AX, b.AY) <= tol || Dist(a.BX, a.BY, b.BX, b.BY) <= tol;

        /// <summary>
        /// Walks the chain from one end, following the neighbour it did not arrive from.
        /// </summary>
        private static bool TryOrderChain(List<int>[] neighbors, List<int> component, out List<int> ordered)
        {
            ordered = new List<int>();
            var inComponent = new HashSet<int>(component);
            // The chain ends are the members with exactly one neighbour inside the component.
            var endpoints = component.Where(index => neighbors[index].Count(next => inComponent.Contains(next)) == 1).ToList();
            // Not exactly two ends means a ring or a broken shape.
            if (endpoints.Count != 2) return false;
            int prev = -1, cur = endpoints[0];
            // The count guard stops the walk even if links were to loop.
            while (cur >= 0 && ordered.Count <= component.Count)
            {
                ordered.Add(cur);
                int next = -1;
                foreach (int nb in neighbors[cur])
                    if (nb != prev && inComponent.Contains(nb)) { next = nb; break; }
                prev = cur; cur = next;
            }
            // Succeeds only if the walk visited every member.
            return ordered.Count == component.Count;
        }

        private static bool TurnsLikeArc(List<Seg> lines, List<int> ordered, double tol)
        {
            // Stays 0 until the first joint fixes the turn direction.
            double sign = 0;
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                if (!Joint(lines[ordered[i]], lines[ordered[i + 1]], tol, out double jx, out double jy)) return false;
                Outgoing(lines[ordered[i]], jx, jy, out double ux, out double uy);
                Outgoing(lines[ordered[i + 1]], jx, jy, out double vx, out double vy);
                double cross = uy * vx - ux * vy;
                double dot = -(ux * vx + uy * vy);
                double deg = Math.Abs(Math.Atan2(cross, dot) * 180 / Math.PI);
                if (deg < 3 || deg > 50) return false;
                // The sign of the cross product gives the turn direction; every later joint must
                // match the first.
                int s = cross >= 0 ? 1 : -1;
                if (Math.Abs(sign) < 0.5) sign = s;
                else if (s != sign) return false;
            }
            return true;
        }

        /// <summary>
        /// The first matching end pair in the order AA, AB, BA, BB wins, and the joint is the
        /// midpoint of those two ends.
        /// </summary>
        private static bool Joint(Seg a, Seg b, double tol, out double x, out double y)
        {
            if (Dist(a.AX, a.AY, b.AX, b.AY) <= tol) { x = (a.AX + b.AX) / 2; y = (a.AY + b.AY) / 2; return true; }
            if (Dist(a.AX, a.AY, b.BX, b.BY) <= tol) { x = (a.AX + b.BX) / 2; y = (a.AY + b.BY) / 2; return true; }
            if (Dist(a.BX, a.BY, b.AX, b.AY) <= tol) { x = (a.BX + b.AX) / 2; y = (a.BY + b.AY) / 2; return true; }
            if (Dist(a.BX, a.BY, b.BX, b.BY) <= tol) { x = (a.BX + b.BX) / 2; y = (a.BY + b.BY) / 2; return true; }
            x = 0; y = 0; return false;
        }

        /// <summary>
        /// The result is the vector from the joint to the line's far end.
        /// </summary>
        private static void Outgoing(Seg seg, double jx, double jy, out double x, out double y)
        {
            if (Dist(seg.AX, seg.AY, jx, jy) <= Dist(seg.BX, seg.BY, jx, jy))
            { x = seg.BX - jx; y = seg.BY - jy; }
            else
            { x = seg.AX - jx; y = seg.AY - jy; }
        }

        /// <summary>
        /// Circle through the chain's first, middle and last points, radius
        /// test at all chain points, door-sized radius, 55-130 degree sweep.
        /// </summary>
        private static bool TryFitQuarter(Database db, List<Seg> lines, List<int> ordered, double tol,
            out double cx, out double cy, out double radius, out double ax, out double ay, out double bx, out double by, out double sweep)
        {
            // All outputs are zero when the fit fails.
            cx = cy = radius = ax = ay = bx = by = sweep = 0;
            var pts = ChainPoints(lines, ordered, tol);
            // A chain of n lines yields n+1 points, so at least three lines are needed.
            if (pts.Count < 4) return false;
            // Uses the start, middle and end chain points; for 5 points the middle is index 2.
            var mid = pts[pts.Count / 2];
            var start = pts[0];
            var end = pts[pts.Count - 1];
            if (!CircleThrough(start.Item1, start.Item2, mid.Item1, mid.Item2, end.Item1, end.Item2, out cx, out cy, out radius))
                return false;
            double radiusMm = Mm(db, radius);
            if (radiusMm < 450 || radiusMm > 1600) return false;
            // Every chain point must lie within 25% of the radius from the fitted circle.
            foreach (var p in pts)
                if (Math.Abs(Dist(p.Item1, p.Item2, cx, cy) - radius) > radius * 0.25) return false;
            ax = start.Item1; ay = start.Item2; bx = end.Item1; by = end.Item2;
            double aAng = Math.Atan2(ay - cy, ax - cx);
            double bAng = Math.Atan2(by - cy, bx - cx);
            // The angle between the two end radii is folded to at most 180 degrees. Ends at 0 and
            // -90 degrees give 90.
            sweep = Math.Abs(bAng - aAng) * 180 / Math.PI;
            if (sweep > 180) sweep = 360 - sweep;
            return sweep >= 55 && sweep <= 130;
        }

        private static List<(double, double)> ChainPoints(List<Seg> lines, List<int> ordered, double tol)
        {
            var pts = new List<(double, double)>();
            var first = lines[ordered[0]];
            var second = lines[ordered[1]];
            // The chain starts at the first line's end that lies farther from the second line.
            double d1 = Math.Min(Dist(first.AX, first.AY, second.AX, second.AY), Dist(first.AX, first.AY, second.BX, second.BY));
            double d2 = Math.Min(Dist(first.BX, first.BY, second.AX, second.AY), Dist(first.BX, first.BY, second.BX, second.BY));
            pts.Add(d1 > d2 ? (first.AX, first.AY) : (first.BX, first.BY));
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                if (Joint(lines[ordered[i]], lines[ordered[i + 1]], tol, out double jx, out double jy))
                    pts.Add((jx, jy));
            }
            var last = lines[ordered[ordered.Count - 1]];
            var lastJoint = pts[pts.Count - 1];
            // The chain ends at the last line's end that lies farther from the last joint.
            pts.Add(Dist(last.AX, last.AY, lastJoint.Item1, lastJoint.Item2) > Dist(last.BX, last.BY, lastJoint.Item1, lastJoint.Item2)
                ? (last.AX, last.AY) : (last.BX, last.BY));
            return pts;
        }

        private static bool CircleThrough(double x1, double y1, double x2, double y2, double x3, double y3, out double cx, out double cy, out double radius)
        {
            cx = cy = radius = 0;
            // d is zero when the three points are collinear, and then no circle exists.
            double d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            if (Math.Abs(d) < 1e-9) return false;
            // This is the circumcentre formula. Points (1,0), (0,1), (-1,0) give d = 4, centre
            // (0,0) and radius 1.
            cx = ((x1 * x1 + y1 * y1) * (y2 - y3) + (x2 * x2 + y2 * y2) * (y3 - y1) + (x3 * x3 + y3 * y3) * (y1 - y2)) / d;
            cy = ((x1 * x1 + y1 * y1) * (x3 - x2) + (x2 * x2 + y2 * y2) * (x1 - x3) + (x3 * x3 + y3 * y3) * (x2 - x1)) / d;
            radius = Dist(cx, cy, x1, y1);
            return radius > 1e-6;
        }

        private static AgentPlanElement OpeningElement(
            Database db, string kind, AgentPlanElement wall, double x, double y, double size,
            string confidence, IEnumerable<string> handles, IEnumerable<string> extra)
        {
            // Handles are merged case-insensitively, and blank handles are skipped.
            var all = new List<string>();
            foreach (var handle in handles) AddHandle(all, handle);
            if (extra != null) foreach (var handle in extra) AddHandle(all, handle);
            // Handles that belong to the host wall are dropped, unless nothing
            // else would remain.
            if (wall != null)
            {
                // Handles belonging to the host wall are removed, but kept if removing them would
                // leave none.
                var carrying = all.Where(handle => wall.Handles.All(face =>
                    !string.Equals(face, handle, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (carrying.Count > 0) all = carrying;
            }
            // With no handles at all, the confidence is forced to low. The wall's centreline
            // becomes the opening's line, or a single point when there is no host.
            return new AgentPlanElement
            {
                Kind = kind,
                Confidence = all.Count == 0 ? "low" : confidence,
                CenterX = x,
                CenterY = y,
                Size = size,
                HostId = wall?.Id,
                Handles = all,
                CenterStart = wall != null ? wall.CenterStart : new Point3d(x, y, 0),
                CenterEnd = wall != null ? wall.CenterEnd : new Point3d(x, y, 0),
            };
        }

        /// <summary>
        /// Openings of one kind that share a handle, or lie closer than 0.3
        /// (doors) or 0.4 (windows) of their size, are kept once.
        /// </summary>
        private static List<AgentPlanElement> DedupOpenings(List<AgentPlanElement> items)
        {
            // Earlier items win, so swing doors beat windows, sliding doors and faceted doors of
            // the same kind.
            var kept = new List<AgentPlanElement>();
            foreach (var item in items)
            {
                // Openings without handles are dropped outright.
                if (item.Handles.Count == 0) continue;
                var reach = item.Kind == "door" ? 0.3 : 0.4;
                // Two 900 doors whose centres are 200 apart are duplicates, because 200 is under
                // 0.3 × 900 = 270.
                if (kept.Any(other => other.Kind == item.Kind
                    && (other.Handles.Intersect(item.Handles, StringComparer.OrdinalIgnoreCase).Any()
                        || Dist(other.CenterX, other.CenterY, item.CenterX, item.CenterY) < Math.Max(other.Size, item.Size) * reach)))
                    continue;
                kept.Add(item);
            }
            return kept;
        }

        // ---------- 4) Columns: circles and four-sided chains ------------------

        private static List<AgentPlanElement> BuildColumns(Database db, List<Seg> segs, HashSet<string> wallHandles)
        {
            var columns = new List<AgentPlanElement>();

            // Candidates are circles 200–600 mm in diameter.
            foreach (var circle in segs.Where(item => item.Kind == SegKind.Circle))
            {
                // The diameter is converted to millimetres before the range test.
                double diameterMm = Mm(db, circle.Radius * 2);
                if (diameterMm < 200 || diameterMm > 600) continue;
                // A circle at the end of a long non-wall line is a grid bubble, not a column.
                if (IsBubble(db, segs, circle, wallHandles)) continue;
                // A circle inside a small fixture or symbol block is not a column.
                if (IsFixtureBlock(circle) && InSmallBlock(db, circle))
                    continue;
                // Circle columns are always high.
                columns.Add(new AgentPlanElement
                {
                    Kind = "column", Confidence = "high",
                    CenterX = circle.AX, CenterY = circle.AY, Size = circle.Radius * 2,
                    Handles = new List<string> { circle.Handle },
                });
            }

            // Square columns drawn as four stubs: greedy chain of unused
            // short lines with right angles between consecutive segments.
            var shorts = segs.Where(item => item.Kind == SegKind.Line
                && !wallHandles.Contains(item.Handle) && Mm(db, item.Size) >= 200 && Mm(db, item.Size) <= 600
                && (!IsFixtureBlock(item) || !InSmallBlock(db, item))).ToList();
            // Holds indexes of short lines already used by a chain, including lines left in chains
            // that failed.
            var used = new HashSet<int>();
            for (int start = 0; start < shorts.Count; start++)
            {
                // Adding the start marks it used, so a line never starts two chains.
                if (!used.Add(start)) continue;
                var chain = new List<int> { start };
                var last = shorts[start];
                // The chain grows from the start line's B end.
                double tipX = last.BX, tipY = last.BY;
                // Up to three more lines are added greedily, taking the first unused line that
                // touches the free end within 40 mm and turns a right angle.
                for (int step = 0; step < 3; step++)
                {
                    int next = -1;
                    for (int c = 0; c < shorts.Count; c++)
                    {
                        // && binds tighter than ||. A candidate is skipped if it is used, or if
                        // both of its ends are farther than 40 mm from the chain's free end.
                        if (used.Contains(c) || Dist(tipX, tipY, shorts[c].AX, shorts[c].AY) > DrawingFromMm(db, 40) && Dist(tipX, tipY, shorts[c].BX, shorts[c].BY) > DrawingFromMm(db, 40))
                            continue;
                        // The test accepts angles within about 14.5 degrees of square.
                        if (!RightAngle(last, shorts[c])) continue;
                        next = c; break;
                    }
                    if (next < 0) break;
                    used.Add(next);
                    chain.Add(next);
                    last = shorts[next];
                    // The free end moves to the end of the new line away from the old tip.
                    bool fromA = Dist(tipX, tipY, last.AX, last.AY) <= Dist(tipX, tipY, last.BX, last.BY);
                    tipX = fromA ? last.BX : last.AX;
                    tipY = fromA ? last.BY : last.AY;
                }
                // Only chains of exactly four lines become columns. Lines picked for shorter
                // chains stay used.
                if (chain.Count != 4) continue;
                var handles = chain.Select(index => shorts[index].Handle).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The centre is the mean of the four midpoints; the size is the first line's
                // length.
                double cx = chain.Average(index => (shorts[index].AX + shorts[index].BX) / 2);
                double cy = chain.Average(index => (shorts[index].AY + shorts[index].BY) / 2);
                columns.Add(new AgentPlanElement
                {
                    Kind = "column", Confidence = "high",
                    CenterX = cx, CenterY = cy, Size = shorts[chain[0]].Size, Handles = handles,
                });
            }
            return columns;
        }

        private static bool IsBubble(Database db, List<Seg> segs, Seg circle, HashSet<string> wallHandles)
            => segs.Any(item => item.Kind == SegKind.Line && !wallHandles.Contains(item.Handle)
                && Mm(db, item.Size) >= 4000
                && (Dist(item.AX, item.AY, circle.AX, circle.AY) <= circle.Radius * 1.8
                    || Dist(item.BX, item.BY, circle.AX, circle.AY) <= circle.Radius * 1.8));

        private static List<AgentPlanElement> BuildRooms(
            Database db,
            List<AgentPlanElement> walls)
        {
            var rooms = new List<AgentPlanElement>();
            // Wall centrelines are the edges of the planar graph whose faces
            // are the rooms.
            var edges = walls
                .Where(item => item.Confidence == "high" || item.Size > 0)
                .Select(item => (item.CenterStart, item.CenterEnd))
                .ToList();
            // At least three wall centrelines are needed to enclose anything.
            if (edges.Count < 3) return rooms;

            // Wall ends within 200 mm snap to one node.
            var faces = WalkFaces(edges, DrawingFromMm(db, 200));
            foreach (var path in faces)
            {
                // Area is converted to square metres with the squared unit scale: at a scale of
                // 0.001, a 4000 by 3000 face gives 12.
                double area = Math.Abs(SignedArea(path)) * UnitUtils.GetUnitScaleToMeters(db) * UnitUtils.GetUnitScaleToMeters(db);
                if (area < 1.0) continue;
                // The path repeats its first point at the end, so that point is weighted twice in
                // this vertex average.
                double centerX = path.Average(point => point.X), centerY = path.Average(point => point.Y);
                // The longest edge gives the room's orientation line.
                var longest = LongestEdge(path);
                rooms.Add(new AgentPlanElement
                {
                    Kind = "room", Confidence = "high",
                    CenterX = centerX,
                    CenterY = centerY,
                    Size = area, CenterStart = longest.Item1, CenterEnd = longest.Item2,
                    Handles = new List<string>(),
                });
            }

            // The outer boundary is walked clockwise, so WalkFaces has already left it out: every
            // face here is a room.
            return rooms;
        }

        /// <summary>
        /// Grid lines: long lines that are not wall faces. A bubble circle at
        /// one end joins the grid; a bubble with text in it makes it confident.
        /// </summary>
        private static List<AgentPlanElement> BuildGrids(Database db, List<Seg> segs, HashSet<string> wallHandles)
        {
            var grids = new List<AgentPlanElement>();
            // Every non-wall line of 4 m or more becomes a grid line, whether or not it has a
            // bubble.
            foreach (var line in segs.Where(item => item.Kind == SegKind.Line && !wallHandles.Contains(item.Handle) && Mm(db, item.Size) >= 4000).ToList())
            {
                // The bubble is the first circle whose centre lies within 1.8 radii of either end.
                var bubble = segs.FirstOrDefault(item => item.Kind == SegKind.Circle
                                                         && (Dist(item.AX, item.AY, line.AX, line.AY) <= item.Radius * 1.8
                                                             || Dist(item.AX, item.AY, line.BX, line.BY) <= item.Radius * 1.8));
                // The grid is high only when text sits within 1.6 radii of the bubble's centre.
                bool confident = bubble != null && segs.Any(item => item.Kind == SegKind.Text
                                                                    && Dist(item.AX, item.AY, bubble.AX, bubble.AY) <= bubble.Radius * 1.6);
                var handles = new List<string> { line.Handle };
                if (bubble != null) AddHandle(handles, bubble.Handle);
                grids.Add(new AgentPlanElement
                {
                    Kind = "grid",
                    Confidence = confident ? "high" : "low",
                    CenterX = (line.AX + line.BX) / 2, CenterY = (line.AY + line.BY) / 2, Size = line.Size,
                    CenterStart = new Point3d(line.AX, line.AY, 0), CenterEnd = new Point3d(line.BX, line.BY, 0),
                    Handles = handles,
                });
            }
            return grids;
        }

        private static List<AgentPlanElement> BuildDimensions(Database db, List<Seg> segs, HashSet<string> wallHandles)
        {
            var dims = new List<AgentPlanElement>();
            // Dimension entities carry only their measurement, so their centre stays at the
            // default.
            foreach (var item in segs.Where(item => item.Kind == SegKind.Dimension))
                dims.Add(new AgentPlanElement { Kind = "dimension", Confidence = "high", Size = item.Size, Handles = new List<string> { item.Handle } });

            foreach (var text in segs.Where(item => item.Kind == SegKind.Text))
            {
                // Only plain numbers like "3600" or "2.45" count; "3,600" and "3600mm" do not.
                if (!Regex.IsMatch((text.Text ?? "").Trim(), @"^\d+(\.\d+)?$")) continue;
                // This takes the first non-wall line in harvest order whose start point lies
                // within 1500 mm of the text, not the closest one.
                var nearest = segs.FirstOrDefault(item => item.Kind == SegKind.Line && !wallHandles.Contains(item.Handle)
                                                          && Dist(item.AX, item.AY, text.AX, text.AY) < DrawingFromMm(db, 1500));
                if (nearest != null)
                    dims.Add(new AgentPlanElement { Kind = "dimension", Confidence = "low", CenterX = text.AX, CenterY = text.AY, Size = nearest.Size, Handles = new List<string> { text.Handle, nearest.Handle } });
            }
            return dims;
        }

        private static void AssignIds(List<AgentPlanElement> elements)
        {
            // Counters are per kind, case-insensitive: three doors become door-1, door-2 and
            // door-3.
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in elements)
            {
                // Wall ids keep the numbering from BuildWalls, so gaps left by removed walls
                // remain.
                if (!string.IsNullOrWhiteSpace(element.Id)) continue; // paired walls already carry theirs
                counters.TryGetValue(element.Kind, out int count);
                counters[element.Kind] = count + 1;
                element.Id = element.Kind + "-" + (count + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        // ---------- shared geometry --------------------------------------------

        private static bool NearWall(AgentPlanElement wall, double ax, double ay, double bx, double by, double cx, double cy)
        {
            double tol = Math.Max(wall.ThicknessDrawing, 1e-4);
            return DistanceToSegment(wall.CenterStart, wall.CenterEnd, ax, ay) <= tol * 3
                || DistanceToSegment(wall.CenterStart, wall.CenterEnd, bx, by) <= tol * 3
                || DistanceToSegment(wall.CenterStart, wall.CenterEnd, cx, cy) <= tol * 4;
        }

        private static bool BetweenFaces(AgentPlanElement wall, Seg line)
        {
            // The midpoint may lie up to one full thickness from the centreline: for a 200 mm
            // wall, 200.
            double mx = (line.AX + line.BX) / 2, my = (line.AY + line.BY) / 2;
            return DistanceToSegment(wall.CenterStart, wall.CenterEnd, mx, my) <= Math.Max(wall.ThicknessDrawing, 1e-4);
        }

        private static bool Parallel(Seg a, Seg b) =>
            WithinParallelTolerance(a.BX - a.AX, a.BY - a.AY, b.BX - b.AX, b.BY - b.AY);

        private static bool Parallel(Point3d start, Point3d end, Seg line) =>
            WithinParallelTolerance(end.X - start.X, end.Y - start.Y, line.BX - line.AX, line.BY - line.AY);

        private static bool WithinParallelTolerance(double ax, double ay, double bx, double by)
        {
            // Zero-length directions are never parallel.
            double a = Math.Sqrt(ax * ax + ay * ay), b = Math.Sqrt(bx * bx + by * by);
            if (a < 1e-9 || b < 1e-9) return false;
            double cos = (ax * bx + ay * by) / (a * b);
            // Clamping guards Acos against rounding just beyond ±1.
            cos = Math.Max(-1, Math.Min(1, cos));
            // The absolute cosine makes opposite directions count. Lines up to 8 degrees apart are
            // parallel: 5 degrees passes, 10 does not.
            return Math.Acos(Math.Abs(cos)) * 180 / Math.PI <= 8;
        }

        private static bool RightAngle(Seg a, Seg b)
        {
            double dot = (a.BX - a.AX) * (b.BX - b.AX) + (a.BY - a.AY) * (b.BY - b.AY);
            double la = Math.Max(a.Size, 1e-6), lb = Math.Max(b.Size, 1e-6);
            // A cosine under 0.25 means the directions are within about 14.5 degrees of square.
            return Math.Abs(dot / (la * lb)) < 0.25;
        }

        private static double PerpDistance(Seg line, double x, double y)
        {
            // This is the distance to a's infinite line, not to the segment itself.
            double length = Math.Max(line.Size, 1e-9);
            double nx = (line.BX - line.AX) / length, ny = (line.BY - line.AY) / length;
            double vx = x - line.AX, vy = y - line.AY;
            // The cross product of the offset with the unit direction gives the perpendicular
            // distance.
            return Math.Abs(vx * -ny + vy * nx);
        }

        /// <summary>Overlap length of two parallel segments (same direction assumed).</summary>
        private static double OverlapLength(Seg a, Seg b)
        {
            // The length is floored so a degenerate line does not divide by zero.
            double size = Math.Max(a.Size, 1e-9);
            double ux = (a.BX - a.AX) / size, uy = (a.BY - a.AY) / size;
            double ProjA(double x, double y) => (x - a.AX) * ux + (y - a.AY) * uy;
            double a0 = 0, a1 = a.Size;
            // b's ends are projected onto a's axis and sorted, so b's direction does not matter.
            // With a from 0 to 3000 on x and b from 2500 to 4000, the overlap is 500.
            double b0 = ProjA(b.AX, b.AY), b1 = ProjA(b.BX, b.BY);
            if (b0 > b1) { double t = b0; b0 = b1; b1 = t; }
            double lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
            return Math.Max(0, hi - lo);
        }

        /// <summary>
        /// Centerline of a parallel pair: clip the shorter line's endpoints to
        /// the longer line's span, then the midpoints of those.
        /// </summary>
        private static void OverlapCenterline(Seg a, Seg b, out double x0, out double y0, out double x1, out double y1)
        {
            // On equal lengths, a is taken as the long line.
            var longSeg = a.Size >= b.Size ? a : b;
            var shortSeg = ReferenceEquals(longSeg, a) ? b : a;
            double size = longSeg.Size;
            if (size < 1e-9) { Centerline(a, b, out x0, out y0, out x1, out y1); return; }
            double ux = (longSeg.BX - longSeg.AX) / size, uy = (longSeg.BY - longSeg.AY) / size;
            double ProjectOnLong(double x, double y) => (x - longSeg.AX) * ux + (y - longSeg.AY) * uy;
            double p0 = ProjectOnLong(shortSeg.AX, shortSeg.AY), p1 = ProjectOnLong(shortSeg.BX, shortSeg.BY);
            // The short line's projection is clipped to the long line's span.
            double lo = Math.Max(0, Math.Min(p0, p1)), hi = Math.Min(size, Math.Max(p0, p1));
            // With no overlap, the code falls back to pairing end points.
            if (hi - lo < 1e-9) { Centerline(a, b, out x0, out y0, out x1, out y1); return; }
            double nx = -uy, ny = ux;
            double mx = (shortSeg.AX + shortSeg.BX) / 2 - longSeg.AX;
            double my = (shortSeg.AY + shortSeg.BY) / 2 - longSeg.AY;
            // Half the short line's offset places the centreline midway. Long (0,0)-(4000,0) with
            // short (500,240)-(3500,240) gives (500,120)-(3500,120).
            double half = (mx * nx + my * ny) / 2;
            x0 = longSeg.AX + ux * lo + nx * half;
            y0 = longSeg.AY + uy * lo + ny * half;
            x1 = longSeg.AX + ux * hi + nx * half;
            y1 = longSeg.AY + uy * hi + ny * half;
        }

        /// <summary>
        /// Centerline of a parallel pair: endpoint midpoints with the pair's
        /// direction orientation preserved (a->a start, b->b end unless flipped).
        /// </summary>
        private static void Centerline(Seg a, Seg b, out double x0, out double y0, out double x1, out double y1)
        {
            // The default pairs start with start and end with end.
            x0 = (a.AX + b.AX) / 2; y0 = (a.AY + b.AY) / 2;
            x1 = (a.BX + b.BX) / 2; y1 = (a.BY + b.BY) / 2;
            // A negative dot product means the lines were drawn in opposite directions, so the
            // ends are cross-paired.
            double da = a.BX - a.AX, db = b.BX - b.AX;
            if (da * db + (a.BY - a.AY) * (b.BY - b.AY) < 0)
            {
                x0 = (a.AX + b.BX) / 2; y0 = (a.AY + b.BY) / 2;
                x1 = (a.BX + b.AX) / 2; y1 = (a.BY + b.AY) / 2;
            }
        }

        private static double DistanceToSegment(Point3d start, Point3d end, double x, double y)
        {
            // A degenerate segment measures to its start point.
            double vx = end.X - start.X, vy = end.Y - start.Y;
            double l2 = vx * vx + vy * vy;
            if (l2 < 1e-12) return Dist(start.X, start.Y, x, y);
            double t = ((x - start.X) * vx + (y - start.Y) * vy) / l2;
            // The projection is clamped to the segment's ends.
            t = Math.Max(0, Math.Min(1, t));
            return Dist(start.X + vx * t, start.Y + vy * t, x, y);
        }


        // ---------- rooms: planar face walk ------------------------------------

        private static List<List<Point2d>> WalkFaces(List<(Point3d a, Point3d b)> edges, double snapTol)
        {
            // Holds the snapped graph nodes; their indexes are used as node ids.
            var nodes = new List<Point2d>();
            // Snap does a linear search and returns the first node within tolerance, so ends are
            // merged in the order they are seen.
            int Snap(double x, double y)
            {
                for (int i = 0; i < nodes.Count; i++)
                    if (Dist(nodes[i].X, nodes[i].Y, x, y) <= snapTol) return i;
                nodes.Add(new Point2d(x, y));
                return nodes.Count - 1;
            }
            var undirected = new List<(int u, int v)>();
            foreach (var (a, b) in edges)
            {
                int u = Snap(a.X, a.Y), v = Snap(b.X, b.Y);
                // Edges whose two ends snap to the same node are dropped.
                if (u != v) undirected.Add((u, v));
            }
            var adjacency = new List<(int edge, int to, double ang)>[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) adjacency[i] = new List<(int edge, int to, double ang)>();
            for (int k = 0; k < undirected.Count; k++)
            {
                var (u, v) = undirected[k];
                // Each undirected edge is stored at both nodes with its outgoing angle.
                adjacency[u].Add((k, v, Math.Atan2(nodes[v].Y - nodes[u].Y, nodes[v].X - nodes[u].X)));
                adjacency[v].Add((k, u, Math.Atan2(nodes[u].Y - nodes[v].Y, nodes[u].X - nodes[v].X)));
            }
            // Sorting by angle gives each node's edges in counterclockwise order.
            for (int i = 0; i < nodes.Count; i++) adjacency[i].Sort((p, q) => p.ang.CompareTo(q.ang));

            var faces = new List<List<Point2d>>();
            // Each directed edge is walked once, keyed by edge and start node.
            var used = new HashSet<string>();
            // Both directions of every edge are tried as a face start.
            for (int e = 0; e < undirected.Count; e++)
                foreach (int startNode in new[] { undirected[e].u, undirected[e].v })
                {
                    // The key is "edge:start node", marking one directed traversal as done.
                    string startKey = e + ":" + startNode;
                    if (!used.Add(startKey)) continue;
                    // The walk first travels from startNode to the edge's other end.
                    int from = startNode == undirected[e].u ? undirected[e].v : undirected[e].u;
                    var path = new List<Point2d> { nodes[startNode] };
                    int curEdge = e, curNode = startNode, nextNode = from;
                    bool closed = false;
                    // The guard bounds the walk by the edge count.
                    for (int guard = 0; guard < undirected.Count + 2; guard++)
                    {
                        path.Add(nodes[nextNode]);
                        if (nextNode == startNode && guard > 0) { closed = true; break; }
                        var ring = adjacency[nextNode];
                        int idx = -1;
                        for (int r = 0; r < ring.Count; r++)
                            if (ring[r].edge == curEdge && ring[r].to == curNode) { idx = r; break; }
                        if (idx < 0) break;
                        // The entry just before the way back in counterclockwise order is the next
                        // clockwise turn. This keeps the face on the left, so bounded faces come
                        // out counterclockwise with positive area.
                        var next = ring[(idx - 1 + ring.Count) % ring.Count];
                        // At a dead end the only edge is the one just used. A dead end, or
                        // reaching an already walked direction, ends the walk without a face.
                        if (next.edge == curEdge || !used.Add($"{next.edge}:{nextNode}")) break;
                        curNode = nextNode; curEdge = next.edge; nextNode = next.to;
                    }
                    // A face needs three distinct vertices plus the repeated start. Clockwise
                    // results, negative in area, are discarded.
                    if (!closed || path.Count < 4 || SignedArea(path) <= 0) continue;
                    faces.Add(path);
                }
            return faces;
        }

        private static (Point3d, Point3d) LongestEdge(List<Point2d> face)
        {
            // Edges are consecutive path points, and the closing edge is included because the path
            // repeats its start.
            double best = 0; Point3d p = new Point3d(face[0].X, face[0].Y, 0), q = p;
            for (int i = 0; i < face.Count - 1; i++)
            {
                double len = Dist(face[i].X, face[i].Y, face[i + 1].X, face[i + 1].Y);
                if (len > best) { best = len; p = new Point3d(face[i].X, face[i].Y, 0); q = new Point3d(face[i + 1].X, face[i + 1].Y, 0); }
            }
            return (p, q);
        }

        private static double SignedArea(List<Point2d> poly)
        {
            // The shoelace sum runs over consecutive points only. The closing edge comes from the
            // repeated start: (0,0),(1,0),(1,1),(0,1),(0,0) gives 1.
            double area = 0;
            for (int i = 0; i < poly.Count - 1; i++)
                area += poly[i].X * poly[i + 1].Y - poly[i + 1].X * poly[i].Y;
            return area * 0.5;
        }

        private static void AddHandle(List<string> handles, string handle)
        {
            // Blank handles and case-insensitive duplicates are skipped, keeping first-seen order.
            if (string.IsNullOrWhiteSpace(handle)) return;
            if (handles.Any(item => string.Equals(item, handle, StringComparison.OrdinalIgnoreCase))) return;
            handles.Add(handle);
        }

        private static double SweepDegrees(double start, double end)
        {
            // The difference is normalised into 0 to 2π: a start of 350 degrees and an end of 10
            // gives 20; equal angles give 0.
            double d = end - start;
            while (d < 0) d += 2 * Math.PI;
            while (d > 2 * Math.PI) d -= 2 * Math.PI;
            return d * 180 / Math.PI;
        }

        private static double ScaleOf(Matrix3d xform)
        {
            // The scale is read from the length of the transformed X unit vector.
            Vector3d vector = new Vector3d(1, 0, 0).TransformBy(xform);
            double scale = vector.Length;
            // A near-zero scale falls back to 1.
            return scale < 1e-9 ? 1 : scale;
        }

        /// <summary>
        /// Drawing units are converted through metres, so thresholds written in millimetres hold
        /// whatever the database units are.
        /// </summary>
        private static double Mm(Database db, double drawing) => UnitUtils.ToMeters(drawing, db) * 1000;
        private static double DrawingFromMm(Database db, double mm) => UnitUtils.FromMeters(mm / 1000, db);
        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
