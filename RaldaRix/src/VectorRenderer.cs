using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix
{
    /// <summary>
    /// Draws vectorizer geometry. Lines are chained in the result's own coordinates, then every
    /// entity is placed by the calibration: image point A (when given) to the origin, scaled, and
    /// rotated about the origin.
    /// </summary>
    public static class VectorRenderer
    {
        /// <summary>
        /// Draws in the active drawing and returns the number of entities added. Tolerances the
        /// result gives (or its inference metadata) win over the options'; an entity without a
        /// layer goes to the options' DefaultLayer.
        /// </summary>
        public static int RenderToCurrentDb(VectorResult result, RenderOptions options)
        {
            options = options ?? new RenderOptions();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || result?.Entities == null) return 0;
            // This must run before the tolerances and the calibration are read below, because it
            // fills them into the result. Values the result already holds are kept.
            ReadInferenceMeta(result);

            var tol = result.JoinTolerance ?? options.JoinTolerance;
            var chained = VectorCleanup.ChainLinesToPolylines(result.Entities, new VectorCleanup.CleanupOptions
            {
                JoinTol = tol,
                AngleTolDeg = result.AngleToleranceDeg ?? options.AngleTolDeg,
                MinSegLen = result.MinSegmentLength ?? options.MinSegLen,
                PreferPolylines = options.PreferPolylines
            });
            // The chains follow the entities of other kinds. A closed chain ends on its first
            // vertex (within the tolerance), which the closing flag replaces; a chain of one
            // segment stays a line.
            int others = result.Entities.Count(e => e.Kind != EntityKind.Line);
            chained = chained.Take(others).Concat(chained.Skip(others).Select(v =>
            {
                var n = v.Vertices?.Length ?? 0;
                if (v.Kind != EntityKind.Polyline || n < 2) return v;
                // A closed two-vertex chain stays a polyline.
                if (!v.Closed && n == 2)
                    return new VectorEntity { Kind = EntityKind.Line, Layer = v.Layer, X1 = v.Vertices[0][0], Y1 = v.Vertices[0][1], X2 = v.Vertices[1][0], Y2 = v.Vertices[1][1] };
                // The last vertex is dropped only when more than three remain, so the closed shape
                // keeps at least three vertices.
                if (v.Closed && n > 3 && Math.Abs(v.Vertices[0][0] - v.Vertices[n - 1][0]) <= tol && Math.Abs(v.Vertices[0][1] - v.Vertices[n - 1][1]) <= tol)
                    v.Vertices = v.Vertices.Take(n - 1).ToArray();
                return v;
            })).ToList();

            using (doc.LockDocument())
            {
                return Draw(doc.Database, chained, options, CalibrationTransform(result.Calibration));
            }
        }

        /// <summary>
        /// Adds the entities to model space in one transaction, each transformed by placement;
        /// with CursorDelayMs set, the screen is updated after each entity and the pause taken.
        /// </summary>
        public static int Draw(Database db, IEnumerable<VectorEntity> entities, RenderOptions options, Matrix3d placement)
        {
            var list = entities.ToList();
            string LayerOf(VectorEntity v) => string.IsNullOrWhiteSpace(v.Layer) ? options.DefaultLayer : v.Layer;
            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Layer names are compared case-insensitively, as in the drawing's layer table.
                var layers = new HashSet<string>(list.Select(LayerOf), StringComparer.OrdinalIgnoreCase);
                if (options.ClearTargetLayersBeforeRender)
                {
                    // Clearing erases every model-space entity on any target layer, not only ones
                    // from earlier renders. It happens in the same transaction, so nothing is
                    // erased unless the commit is reached.
                    foreach (ObjectId id in ms)
                    {
                        var old = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (old != null && layers.Contains(old.Layer))
                        {
                            old.UpgradeOpen();
                            old.Erase();
                        }
                    }
                }
                // The layers must exist before entities are assigned to them below.
                foreach (var name in layers) Layers.EnsureLayer(tr, db, name);

                foreach (var v in list)
                {
                    var ent = ToEntity(v, options.UseMText);
                    if (ent == null) continue;
                    // This must come before the layer assignment, since the database defaults
                    // include the current layer.
                    ent.SetDatabaseDefaults();
                    ent.Layer = LayerOf(v);
                    // The placement also scales radii and text heights, since entities are built
                    // in the result's coordinates.
                    ent.TransformBy(placement);
                    ms.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                    count++;
                    if (options.CursorDelayMs > 0)
                    {
                        // The flush and redraw show uncommitted entities as they are added. The
                        // sleep blocks this thread once per entity.
                        tr.TransactionManager.QueueForGraphicsFlush();
                        Application.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen();
                        Thread.Sleep(options.CursorDelayMs);
                    }
                }
                tr.Commit();
            }
            return count;
        }

        private static Entity ToEntity(VectorEntity v, bool useMText)
        {
            Point3d P(double x, double y) => new Point3d(x, y, 0);
            switch (v.Kind)
            {
                case EntityKind.Line:
                    return new Line(P(v.X1, v.Y1), P(v.X2, v.Y2));
                case EntityKind.Polyline:
                    if (v.Vertices == null || v.Vertices.Length < 2) return null;
                    var pl = new Polyline();
                    for (int i = 0; i < v.Vertices.Length; i++) pl.AddVertexAt(i, new Point2d(v.Vertices[i][0], v.Vertices[i][1]), 0, 0, 0);
                    pl.Closed = v.Closed;
                    return pl;
                case EntityKind.Spline:
                    // When there are fewer than two fit points, the vertices are used instead.
                    var fit = v.FitPoints != null && v.FitPoints.Length >= 2 ? v.FitPoints : v.Vertices;
                    if (fit == null || fit.Length < 2) return null;
                    var col = new Point3dCollection();
                    foreach (var p in fit) col.Add(P(p[0], p[1]));
                    // Order 4 (cubic) with fit tolerance 0 makes the curve pass through every fit
                    // point.
                    return new Spline(col, 4, 0.0) { Closed = v.Closed };
                case EntityKind.Arc:
                    double a0 = v.StartDeg * Math.PI / 180, a1 = v.EndDeg * Math.PI / 180;
                    // Arcs run counterclockwise from the start angle, so a clockwise arc swaps its
                    // ends.
                    return v.Clockwise ? new Arc(P(v.Cx, v.Cy), v.Radius, a1, a0) : new Arc(P(v.Cx, v.Cy), v.Radius, a0, a1);
                case EntityKind.Circle:
                    return new Circle(P(v.CCx, v.CCy), Vector3d.ZAxis, v.CRadius);
                case EntityKind.Text:
                    if (string.IsNullOrEmpty(v.Text)) return null;
                    if (useMText)
                        return new MText { Contents = v.Text, Location = P(v.Tx, v.Ty), TextHeight = v.TextHeight, Rotation = v.RotationDeg * Math.PI / 180, Attachment = AttachmentPoint.BottomLeft };
                    return new DBText { TextString = v.Text, Position = P(v.Tx, v.Ty), Height = v.TextHeight, Rotation = v.RotationDeg * Math.PI / 180 };
            }
            // Unknown kinds give null, so Draw skips them and they are not counted.
            return null;
        }

        /// <summary>
        /// Scale is the given one, else TargetDistance over the distance from image point A to B,
        /// else 1.
        /// </summary>
        private static Matrix3d CalibrationTransform(CalibrationInfo c)
        {
            c = c ?? new CalibrationInfo();
            double scale = c.Scale ?? 1.0;
            if (!c.Scale.HasValue && c.TargetDistance.HasValue && c.ImgAx.HasValue && c.ImgAy.HasValue && c.ImgBx.HasValue && c.ImgBy.HasValue)
            {
                // With A=(0,0), B=(3,4) and a target of 10, d is 5 and the scale is 2. If A equals
                // B, d is 0 and the scale stays 1.
                double d = Math.Sqrt(Math.Pow(c.ImgBx.Value - c.ImgAx.Value, 2) + Math.Pow(c.ImgBy.Value - c.ImgAy.Value, 2));
                if (d > 0) scale = c.TargetDistance.Value / d;
            }
            // The shift uses A even when an explicit scale is given. A missing coordinate counts
            // as 0.
            var shift = Matrix3d.Displacement(new Vector3d(-(c.ImgAx ?? 0), -(c.ImgAy ?? 0), 0));
            // Matrices apply right to left: the shift moves image point A to the origin, then the
            // scale, then the rotation about the origin. With A=(10,20), scale 2 and 90°, the
            // point (11,20) goes to (1,0), then (2,0), then (0,2).
            return Matrix3d.Rotation((c.RotationDeg ?? 0) * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.Scaling(scale, Point3d.Origin) * shift;
        }

        /// <summary>
        /// Fills what the result leaves unset from the service's inference metadata: calibration,
        /// tolerances and the effective thresholds.
        /// </summary>
        private static void ReadInferenceMeta(VectorResult r)
        {
            JObject meta;
            // Malformed JSON is ignored and leaves the result unchanged.
            try { meta = string.IsNullOrWhiteSpace(r.InferenceMetaJson) ? null : JObject.Parse(r.InferenceMetaJson); }
            catch { meta = null; }
            if (meta == null) return;
            // Only JSON numbers are read. Strings, or a missing "calibration" object, give null.
            double? D(JToken o, string key) => o?[key] != null && (o[key].Type == JTokenType.Float || o[key].Type == JTokenType.Integer) ? (double?)o[key] : null;

            // A calibration object is created whenever the metadata parses, even without a
            // "calibration" key.
            r.Calibration = r.Calibration ?? new CalibrationInfo();
            var cal = meta["calibration"];
            var c = r.Calibration;
            c.Scale = c.Scale ?? D(cal, "scale");
            c.ImgAx = c.ImgAx ?? D(cal, "img_ax");
            c.ImgAy = c.ImgAy ?? D(cal, "img_ay");
            c.ImgBx = c.ImgBx ?? D(cal, "img_bx");
            c.ImgBy = c.ImgBy ?? D(cal, "img_by");
            c.TargetDistance = c.TargetDistance ?? D(cal, "target_distance");
            c.RotationDeg = c.RotationDeg ?? D(cal, "rotation_deg");
            r.JoinTolerance = r.JoinTolerance ?? D(meta, "join_tolerance");
            r.AngleToleranceDeg = r.AngleToleranceDeg ?? D(meta, "angle_tolerance_deg");
            r.MinSegmentLength = r.MinSegmentLength ?? D(meta, "min_segment_length");
            r.EffectiveStraightenTolerance = r.EffectiveStraightenTolerance ?? D(meta, "effective_straighten_tolerance");
            r.EffectiveStrayMarkThreshold = r.EffectiveStrayMarkThreshold ?? D(meta, "effective_stray_mark_threshold");
        }
    }
}
