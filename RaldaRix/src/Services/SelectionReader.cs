using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RaldaRix.Models;

namespace RaldaRix.Services
{
    /// <summary>
    /// Reads the selected entities into a DwgSnapshot through EntitySerializers, with the layers,
    /// line types and block names they use.
    /// </summary>
    public static class SelectionReader
    {
        /// <summary>
        /// Takes the pick-first selection, else asks for one; nothing selected gives a snapshot
        /// with no entities. splineTolerance is the spline sampling tolerance (drawing units); gapPx
        /// concerns raster previews, which this snapshot does not make. A hatch larger than
        /// hatchMaxAreaM2 square metres is skipped (0: no limit), as is an entity of a kind the
        /// serializers do not know; one that cannot be read counts as an error.
        /// </summary>
        public static DwgSnapshot ReadCurrentOrPrompt(Editor ed, double splineTolerance, int gapPx, double hatchMaxAreaM2)
        {
            var db = ed.Document.Database;
            var snapshot = new DwgSnapshot();
            var (units, toMeters) = UnitUtils.GetDrawingUnitScale(db);
            snapshot.Meta.Units = units;
            snapshot.Meta.UnitScaleToMeters = toMeters;
            snapshot.Meta.InsUnits = db.Insunits.ToString();
            snapshot.Meta.UcsMatrix = ed.CurrentUserCoordinateSystem.ToArray();
            snapshot.Meta.WcsMatrix = Matrix3d.Identity.ToArray();

            var sel = ed.SelectImplied();
            if (sel.Status != PromptStatus.OK)
                sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect entities to read: " });
            if (sel.Status != PromptStatus.OK || sel.Value == null) return snapshot;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds())
                {
                    try
                    {
                        var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        var dwg = ent is Hatch hatch && hatchMaxAreaM2 > 0 && hatch.Area * toMeters * toMeters > hatchMaxAreaM2
                            ? null
                            : EntitySerializers.SerializeEntity(ent, splineTolerance);
                        if (dwg == null) snapshot.Meta.SkippedCount++;
                        else snapshot.Entities.Add(dwg);
                    }
                    catch
                    {
                        snapshot.Meta.ErrorCount++;
                    }
                }

                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (var name in snapshot.Entities.Select(e => e.Layer).Distinct().OrderBy(n => n))
                {
                    if (!layerTable.Has(name)) continue;
                    var rec = (LayerTableRecord)tr.GetObject(layerTable[name], OpenMode.ForRead);
                    snapshot.Layers.Add(new DwgLayer
                    {
                        Name = rec.Name,
                        Frozen = rec.IsFrozen,
                        On = !rec.IsOff,
                        Locked = rec.IsLocked,
                        Color = new DwgColor { Aci = rec.Color.ColorIndex },
                        Linetype = (rec.LinetypeObjectId.IsNull ? null : (tr.GetObject(rec.LinetypeObjectId, OpenMode.ForRead) as LinetypeTableRecord)?.Name) ?? "Continuous",
                        Lineweight = (int)rec.LineWeight
                    });
                }
                tr.Commit();
            }

            snapshot.Linetypes = snapshot.Entities.Select(e => e.Linetype).Concat(snapshot.Layers.Select(l => l.Linetype))
                .Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).Select(n => new DwgLinetype { Name = n }).ToList();
            snapshot.BlockDefs = snapshot.Entities.OfType<DwgBlockRef>().Select(b => b.Name).Distinct().OrderBy(n => n).ToList();
            snapshot.Meta.EntityCount = snapshot.Entities.Count;
            return snapshot;
        }
    }
}
