using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RaldaRix.Models;
using RaldaRix.Ui;

namespace RaldaRix.Services
{
    /// <summary>
    /// A one-storey building section cut from the plan along a line the user gives, drawn beside
    /// the plan on the AI_SECTION layer: each wall crossed is a band as wide as the wall and
    /// floorToFloor high, with a floor slab below and a roof slab above, slabThickness thick. Both
    /// are in metres, as the Section panel asks for them.
    /// </summary>
    public static class SectionGenerator
    {
        public const string SectionLayer = "AI_SECTION";

        /// <summary>Runs Generate with its progress and outcome posted to the chat panel.</summary>
        internal static Task GenerateAsync(Editor ed, Database db, ChatPanel chat, double floorToFloor = 0, double slabThickness = 0)
        {
            var result = Generate(ed, db, msg => chat?.AddBot(msg), floorToFloor, slabThickness);
            if (!result.Success) chat?.AddBot("Section not generated: " + result.ErrorMessage);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The work apart from the panel; runs on the AutoCAD main thread. Heights of zero or less
        /// take 3 m and 0.2 m. The plan is every curve on a wall layer, or every
        /// curve when no wall layer is used. Wall faces met along the line pair up when they lie
        /// no more than 0.6 m apart; a face left alone is a wall drawn as a line.
        /// </summary>
        public static SectionResult Generate(Editor ed, Database db, Action<string> progress, double floorToFloor = 0, double slabThickness = 0)
        {
            SectionResult Fail(string message) => new SectionResult { Success = false, ErrorMessage = message };
            floorToFloor = UnitUtils.FromMeters(floorToFloor > 0 ? floorToFloor : 3.0, db);
            slabThickness = UnitUtils.FromMeters(slabThickness > 0 ? slabThickness : 0.2, db);

            var a = ed.GetPoint(new PromptPointOptions("\nSection line start point: "));
            if (a.Status != PromptStatus.OK) return Fail("No section line was given.");
            var b = ed.GetPoint(new PromptPointOptions("\nSection line end point: ") { BasePoint = a.Value, UseBasePoint = true });
            if (b.Status != PromptStatus.OK) return Fail("No section line was given.");
            var start = new Point3d(a.Value.X, a.Value.Y, 0);
            var end = new Point3d(b.Value.X, b.Value.Y, 0);
            if (start.GetDistanceTo(end) <= 0) return Fail("The section line has no length.");
            var dir = (end - start).GetNormal();
            progress?.Invoke("Cutting the plan along the section line.");

            var hits = new List<double>();
            Extents3d? plan = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var curves = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Curve)
                    .Where(c => c != null && !string.Equals(c.Layer, SectionLayer, StringComparison.OrdinalIgnoreCase)).ToList();
                if (curves.Any(c => Layers.IsWallLayer(c.Layer))) curves = curves.Where(c => Layers.IsWallLayer(c.Layer)).ToList();
                using (var cut = new Line(start, end))
                {
                    foreach (var c in curves)
                    {
                        var pts = new Point3dCollection();
                        c.IntersectWith(cut, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
                        hits.AddRange(pts.Cast<Point3d>().Select(p => (new Point3d(p.X, p.Y, 0) - start).DotProduct(dir)));
                        var x = c.Bounds;
                        if (x == null) continue;
                        if (plan == null) plan = x; else { var e = plan.Value; e.AddExtents(x.Value); plan = e; }
                    }
                }
                tr.Commit();
            }

            var same = UnitUtils.FromMeters(0.001, db);
            var faces = new List<double>();
            foreach (var t in hits.OrderBy(t => t))
                if (faces.Count == 0 || t - faces[faces.Count - 1] > same) faces.Add(t);
            if (faces.Count == 0) return Fail("The section line crosses no walls.");

            var maxWall = UnitUtils.FromMeters(0.6, db);
            var walls = new List<(double From, double To)>();
            for (int i = 0; i < faces.Count; i++)
            {
                if (i + 1 < faces.Count && faces[i + 1] - faces[i] <= maxWall) { walls.Add((faces[i], faces[i + 1])); i++; }
                else walls.Add((faces[i], faces[i]));
            }

            // Beside the plan: to its right, a gap of a storey height or a fifth of its width.
            var ext = plan.Value;
            double x0 = ext.MaxPoint.X + Math.Max(floorToFloor, (ext.MaxPoint.X - ext.MinPoint.X) / 5), y0 = ext.MinPoint.Y;
            VectorEntity Band(double from, double to, double bottom, double top) => new VectorEntity
            {
                Kind = EntityKind.Polyline, Closed = true, Layer = SectionLayer,
                Vertices = new[] { new[] { x0 + from, y0 + bottom }, new[] { x0 + to, y0 + bottom }, new[] { x0 + to, y0 + top }, new[] { x0 + from, y0 + top } }
            };
            var geometry = walls.Select(w => w.To > w.From ? Band(w.From, w.To, 0, floorToFloor)
                : new VectorEntity { Kind = EntityKind.Line, Layer = SectionLayer, X1 = x0 + w.From, Y1 = y0, X2 = x0 + w.From, Y2 = y0 + floorToFloor }).ToList();
            double first = walls[0].From, last = walls[walls.Count - 1].To;
            if (last > first)
            {
                geometry.Add(Band(first, last, -slabThickness, 0));
                geometry.Add(Band(first, last, floorToFloor, floorToFloor + slabThickness));
            }

            using (ed.Document.LockDocument())
            {
                VectorRenderer.Draw(db, geometry, new RenderOptions { DefaultLayer = SectionLayer }, Matrix3d.Identity);
            }
            var thin = walls.Count(w => w.To <= w.From);
            var result = new SectionResult
            {
                Geometry = geometry.ToArray(),
                Bbox = new[] { new[] { x0 + first, y0 - slabThickness }, new[] { x0 + last, y0 + floorToFloor + slabThickness } },
                Warnings = thin > 0 ? new[] { $"{thin} wall(s) have a single face in the plan and are drawn as lines." } : Array.Empty<string>()
            };
            progress?.Invoke($"Section drawn beside the plan on layer {SectionLayer}: {walls.Count} wall cut(s), {floorToFloor:0.##} floor to floor, {slabThickness:0.##} slabs.");
            return result;
        }
    }
}
