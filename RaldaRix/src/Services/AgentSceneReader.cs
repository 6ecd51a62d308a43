/*
 * Builds an AgentScene snapshot of the active drawing around what the user is currently viewing,
 * and offers three command-line reports over it. Read gathers model-space entities in the current
 * view, the pickfirst selection, and the elements AgentPlanRecognizer finds within the view
 * bounds. It then tallies high-confidence kinds, counts the unselected view entities by DXF name,
 * and summarizes up to MaxSelection selected entities. PrintToCommandLine, ShowKind and
 * ProbeSelection each call Read on the active document and then print, highlight or
 * cross-reference its elements. Every step that needs the view rectangle derives it through
 * ViewCornersWcs, and most failures while reading the view or the selection are swallowed rather
 * than reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    public static class AgentSceneReader
    {
        /// <summary>
        /// Caps how many selected entities get a full summary; any selection beyond this is still
        /// counted but not summarized.
        /// </summary>
        public const int MaxSelection = 80;
        /// <summary>
        /// Threshold for the ElementsTruncated flag only; Read compares against it but does not
        /// trim the recognized element list.
        /// </summary>
        public const int MaxElements = 400;

        public static AgentScene Read(Editor ed, Database db)
        {
            // The unit name is set before the null check, so even a scene built without an editor
            // or database reports the drawing unit.
            var scene = new AgentScene { DrawingUnit = UnitUtils.GetUnitName(db) };
            if (ed == null || db == null) return scene;
            // Both id sets are collected before recognition so the selected entities can later be
            // excluded from the per-DXF view counts.
            var viewIds = CollectViewportIds(ed, db);
            var selectedIds = CollectImpliedSelection(ed, db);
            scene.Elements = AgentPlanRecognizer.Recognize(db, viewIds, ViewBounds(ed), out var labels);
            scene.Labels = labels;
            scene.ElementsTruncated = scene.Elements.Count > MaxElements;
            foreach (var item in scene.Elements)
            {
                var kind = item.Kind ?? "";
                // Only high-confidence elements (compared case-insensitively) with a non-blank
                // kind are tallied; for example, two high walls and one low wall give
                // CountsByKind["wall"] = 2.
                if (!string.IsNullOrWhiteSpace(kind) && string.Equals(item.Confidence, "high", StringComparison.OrdinalIgnoreCase))
                    scene.CountsByKind[kind] = scene.CountsByKind.TryGetValue(kind, out var count) ? count + 1 : 1;
            }
            // SelectionCount keeps the full selection size, while the Selection list holds at most
            // MaxSelection entries, so 95 picked entities give a count of 95, a truncated flag,
            // and 80 summaries.
            scene.SelectionCount = selectedIds.Count;
            scene.SelectionTruncated = selectedIds.Count > MaxSelection;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var other = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Entities in view but not selected are reduced to counts keyed by DXF name,
                // compared case-insensitively, instead of full summaries.
                foreach (var id in viewIds.Where(id => id.IsValid && !selectedIds.Contains(id)))
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead, false) is Entity entity)) continue;
                    var name = DxfName(entity);
                    other[name] = other.TryGetValue(name, out var count) ? count + 1 : 1;
                }
                foreach (var id in selectedIds.Take(MaxSelection))
                    if (tr.GetObject(id, OpenMode.ForRead, false) is Entity entity) scene.Selection.Add(Summarize(entity));
                scene.ViewportOtherCounts = other;
                tr.Commit();
            }
            return scene;
        }

        /// <summary>
        /// Returns the model-space entities touching the current view. It first runs a
        /// crossing-polygon selection over the view corners, then always widens the result with an
        /// extents test, even when the selection throws or returns nothing.
        /// </summary>
        private static HashSet<ObjectId> CollectViewportIds(Editor ed, Database db)
        {
            var result = new HashSet<ObjectId>();
            try
            {
                using (var view = ed.GetCurrentView())
                {
                    var corners = ViewCornersWcs(view);
                    var ucsPts = new Point3dCollection();
                    // SelectCrossingPolygon takes points in the current UCS, so the WCS corners
                    // are mapped through the inverse of the UCS matrix first.
                    var toUcs = ed.CurrentUserCoordinateSystem.Inverse();
                    foreach (var point in corners) ucsPts.Add(point.TransformBy(toUcs));
                    var psr = ed.SelectCrossingPolygon(ucsPts);
                    if (psr.Status == PromptStatus.OK && psr.Value != null)
                    {
                        var modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (var item in psr.Value)
                            {
                                if (item == null) continue;
                                // Entities owned by paper space or by block definitions are
                                // dropped, so only direct model-space children are kept.
                                if (item.ObjectId.IsValid
                                    && tr.GetObject(item.ObjectId, OpenMode.ForRead, false) is Entity entity
                                    && entity.OwnerId == modelSpace)
                                    result.Add(item.ObjectId);
                            }
                            tr.Commit();
                        }
                    }
                }
            }
            catch { }
            // This pass catches visible model-space entities that the crossing selection missed;
            // ids already present are skipped inside it.
            AddModelSpaceInView(db, ed, result);
            return result;
        }

        public static void PrintToCommandLine()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var scene = Read(ed, doc.Database);
            // Writes one summary line and then one line per recognized element, formatting numbers
            // with the invariant culture so decimals always print with a dot.
            ed.WriteMessage($"\nLanretia scene: unit {scene.DrawingUnit}, {scene.Elements.Count} elements.");
            foreach (var item in scene.Elements)
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n  {0} {1} {2} center {3:0.##},{4:0.##} size {5:0.##} host {6} handles {7}",
                    item.Id, item.Kind, item.Confidence, item.CenterX, item.CenterY, item.Size,
                    string.IsNullOrEmpty(item.HostId) ? "-" : item.HostId,
                    string.Join(",", item.Handles ?? new List<string>())));
            ed.WriteMessage("\n");
        }

        public static void ShowKind()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // The capital letters in each keyword mark its abbreviation, so "WIndow" can be
            // entered as WI without clashing with W for Wall.
            var options = new PromptKeywordOptions("\nShow which kind [Wall/Door/WIndow/Column/Room/Grid/Dimension]: ");
            foreach (var keyword in new[] { "Wall", "Door", "WIndow", "Column", "Room", "Grid", "Dimension" })
                options.Keywords.Add(keyword);
            options.Keywords.Default = "WIndow";
            var keywordResult = ed.GetKeywords(options);
            if (keywordResult.Status != PromptStatus.OK) return;
            // The keyword is lower-cased to match element kinds; for example, "WIndow" becomes
            // "window".
            var kind = keywordResult.StringResult.ToLowerInvariant();
            var scene = Read(ed, db);
            var items = scene.Elements.Where(item => item.Kind == kind).ToList();
            var ids = new List<ObjectId>();
            foreach (var item in items)
            {
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n  {0} {1} center {2:0.##},{3:0.##} size {4:0.##} handles {5}",
                    item.Id, item.Confidence, item.CenterX, item.CenterY, item.Size,
                    string.Join(",", item.Handles ?? new List<string>())));
                // Every element of the kind is listed, but only high-confidence ones contribute
                // handles to the highlighted selection.
                if (!string.Equals(item.Confidence, "high", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var handle in item.Handles ?? new List<string>())
                {
                    try
                    {
                        // Element handles are hexadecimal strings; a handle that does not parse or
                        // resolve is skipped silently.
                        var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                        if (id.IsValid && !id.IsErased) ids.Add(id);
                    }
                    catch { }
                }
            }
            ed.WriteMessage($"\nLanretia: {items.Count(item => item.Confidence == "high")} high-confidence {kind}(s) highlighted, {items.Count(item => item.Confidence != "high")} low listed only.\n");
            // Setting the pickfirst set highlights the collected entities; duplicates are removed
            // because several elements may share a handle.
            try { ed.SetImpliedSelection(ids.Distinct().ToArray()); } catch { }
        }

        public static void ProbeSelection()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            var result = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect entities to probe, then press Enter: " });
            if (result.Status != PromptStatus.OK || result.Value == null) return;
            var scene = Read(ed, db);
            // Maps each handle to the first element listing it, written as id plus confidence, for
            // example "E3(high)"; later elements claiming the same handle are ignored.
            var ownerByHandle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in scene.Elements)
                foreach (var handle in item.Handles ?? new List<string>())
                    if (!ownerByHandle.ContainsKey(handle)) ownerByHandle[handle] = item.Id + "(" + item.Confidence + ")";
            ed.WriteMessage("\nLanretia probe: unit " + scene.DrawingUnit + ", " + result.Value.Count + " picked.");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var selected in result.Value)
                {
                    if (!(tr.GetObject(selected.ObjectId, OpenMode.ForRead, false) is Entity entity)) continue;
                    var handle = entity.Handle.ToString();
                    // Each picked entity is described with its handle and the recognized element
                    // that owns it, or "-" when no element lists that handle.
                    ed.WriteMessage("\n  " + Describe(entity, tr, 0) + " handle " + handle + " owner " + (ownerByHandle.TryGetValue(handle, out var owner) ? owner : "-"));
                }
                tr.Commit();
            }
            ed.WriteMessage("\n");
        }

        /// <summary>
        /// Builds a one-line text description: DXF name, layer, extents size when available, and
        /// extra detail for polylines, hatches and block references.
        /// </summary>
        private static string Describe(Entity entity, Transaction tr, int depth)
        {
            var text = entity.GetRXClass().DxfName + " layer " + entity.Layer;
            try
            {
                // GeometricExtents can throw for entities without usable geometry; in that case
                // the size part is simply omitted.
                var extents = entity.GeometricExtents;
                text += string.Format(CultureInfo.InvariantCulture, " size {0:0.##}x{1:0.##}",
                    extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y);
            }
            catch { }
            if (entity is Polyline polyline)
                text += " vertices " + polyline.NumberOfVertices + (polyline.Closed ? " closed" : " open") + " width " + polyline.ConstantWidth.ToString("0.##", CultureInfo.InvariantCulture);
            if (entity is Hatch hatch) text += " pattern " + hatch.PatternName;
            // For a block reference at depth below 2, the text adds the block name and a count of
            // the entities in its definition by DXF name, such as "[LINE x4, ARC x1]".
            if (entity is BlockReference reference && depth < 2)
            {
                var definition = tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                text += " block " + (definition?.Name ?? "?");
                if (definition != null)
                {
                    var counts = new Dictionary<string, int>();
                    foreach (ObjectId id in definition)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead, false) is Entity child)) continue;
                        var name = child.GetRXClass().DxfName;
                        counts[name] = counts.TryGetValue(name, out var value) ? value + 1 : 1;
                    }
                    text += " [" + string.Join(", ", counts.Select(pair => pair.Key + " x" + pair.Value)) + "]";
                }
            }
            return text;
        }

        /// <summary>
        /// Returns the axis-aligned WCS box around the four view corners, or null if the view
        /// cannot be read.
        /// </summary>
        internal static Extents2d? ViewBounds(Editor ed)
        {
            try
            {
                using (var view = ed.GetCurrentView())
                {
                    var corners = ViewCornersWcs(view);
                    if (corners == null || corners.Length == 0) return null;
                    return new Extents2d(corners.Min(point => point.X), corners.Min(point => point.Y),
                        corners.Max(point => point.X), corners.Max(point => point.Y));
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds every visible model-space entity whose extents overlap the view box. The box is
        /// enlarged by 2% of its larger side; for example, a 100 by 50 view gets a margin of 2 on
        /// each side.
        /// </summary>
        private static void AddModelSpaceInView(Database db, Editor ed, HashSet<ObjectId> ids)
        {
            Point3d[] corners;
            try { using (var view = ed.GetCurrentView()) corners = ViewCornersWcs(view); }
            catch { return; }
            if (corners == null || corners.Length == 0) return;
            var minX = corners.Min(point => point.X);
            var maxX = corners.Max(point => point.X);
            var minY = corners.Min(point => point.Y);
            var maxY = corners.Max(point => point.Y);
            var margin = Math.Max(maxX - minX, maxY - minY) * 0.02;
            minX -= margin; maxX += margin; minY -= margin; maxY += margin;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                if (!(tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead) is BlockTableRecord modelSpaceRecord)) return;
                foreach (var id in modelSpaceRecord)
                {
                    if (ids.Contains(id) || !id.IsValid) continue;
                    Entity entity;
                    try { entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { continue; }
                    // Entities that are invisible or on layers that are off or frozen are
                    // excluded, since they are not drawn in the view.
                    if (entity == null || !entity.Visible) continue;
                    try
                    {
                        if (!entity.LayerId.IsNull && tr.GetObject(entity.LayerId, OpenMode.ForRead, false) is LayerTableRecord layer
                            && (layer.IsOff || layer.IsFrozen)) continue;
                        var extents = entity.GeometricExtents;
                        // This is an overlap test rather than a containment test: an entity is
                        // rejected only when its extents lie entirely to one side of the box.
                        if (extents.MaxPoint.X < minX || extents.MinPoint.X > maxX || extents.MaxPoint.Y < minY || extents.MinPoint.Y > maxY) continue;
                    }
                    catch { continue; }
                    ids.Add(id);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Reads the pickfirst set present when the scene is read, keeping only model-space
        /// entities in their selection order; any failure yields an empty list.
        /// </summary>
        private static List<ObjectId> CollectImpliedSelection(Editor ed, Database db)
        {
            var ids = new List<ObjectId>();
            try
            {
                var result = ed.SelectImplied();
                if (result.Status != PromptStatus.OK || result.Value == null) return ids;
                var modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(db);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var item in result.Value)
                    {
                        if (item == null) continue;
                        if (item.ObjectId.IsValid
                            && tr.GetObject(item.ObjectId, OpenMode.ForRead, false) is Entity entity
                            && entity.OwnerId == modelSpace)
                            ids.Add(item.ObjectId);
                    }
                    tr.Commit();
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Computes the four corners of the current view in WCS, in counter-clockwise order
        /// starting at the lower-left corner.
        /// </summary>
        private static Point3d[] ViewCornersWcs(ViewTableRecord view)
        {
            var center = view.CenterPoint;
            var halfWidth = view.Width * 0.5;
            var halfHeight = view.Height * 0.5;
            var toWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
            // The local function captures toWorld as a variable, and it is only called after the
            // two reassignments below. Each corner is therefore mapped by the full matrix: view
            // plane to world, then displacement by the target, then rotation by the negative twist
            // about the view direction.
            Point3d Corner(double x, double y) => new Point3d(center.X + x, center.Y + y, 0).TransformBy(toWorld);
            toWorld = Matrix3d.Displacement(view.Target - Point3d.Origin) * toWorld;
            toWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * toWorld;
            return new[] { Corner(-halfWidth, -halfHeight), Corner(halfWidth, -halfHeight), Corner(halfWidth, halfHeight), Corner(-halfWidth, halfHeight) };
        }

        private static AgentSceneEntity Summarize(Entity entity)
        {
            double length = 0;
            if (entity is Curve curve)
            {
                // Curve length is the distance from the start parameter to the end parameter;
                // curves that cannot report it get a length of 0.
                try { length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam); }
                catch { length = 0; }
            }
            string bbox = "";
            try
            {
                var extents = entity.GeometricExtents;
                // The bbox is formatted as minX,minY,maxX,maxY with up to three decimals, or left
                // empty when the extents are unavailable.
                bbox = string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###},{3:0.###}",
                    extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
            }
            catch { bbox = ""; }
            return new AgentSceneEntity
            {
                Handle = entity.Handle.ToString(),
                Dxf = DxfName(entity),
                Layer = entity.Layer ?? "",
                Length = Math.Round(length, 3),
                Bbox = bbox
            };
        }

        /// <summary>
        /// Falls back to the managed class name when the runtime class has no usable DXF name.
        /// </summary>
        private static string DxfName(Entity entity)
        {
            try
            {
                var rx = entity.GetRXClass();
                var name = rx?.DxfName;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            return entity.GetType().Name;
        }
    }
}
