using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix.Services
{
    /// <summary>
    /// Writes label texts returned by the server into model space, centred on their positions.
    /// Failures are reported on the command line instead of thrown.
    /// </summary>
    public static class TextPlacement
    {
        /// <summary>
        /// One centred text per instruction, on the instruction's layer (or <paramref name="layer"/>
        /// when it names none). Returns the number of texts written.
        /// </summary>
        public static int ApplyServerRoomNames(Editor ed, Database db, List<ServerRoomNameInstruction> labels, double textHeight, string layer)
        {
            if (labels == null) return 0;
            return PlaceTexts(ed, db, labels.Where(l => l?.Position != null).Select(l => (
                string.IsNullOrWhiteSpace(l.Text) ? "Room" : l.Text,
                l.Position,
                string.IsNullOrWhiteSpace(l.Layer) ? layer : l.Layer)), textHeight);
        }

        /// <summary>
        /// Shared by the room-name and area labels. The document is locked only when the database
        /// is the active document's, as DimensionPlacer does; blank texts are skipped.
        /// </summary>
        internal static int PlaceTexts(Editor ed, Database db, IEnumerable<(string Text, ServerPoint2 Position, string Layer)> texts, double textHeight)
        {
            if (textHeight <= 0) textHeight = 2.5;
            int placed = 0;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                using (doc?.Database == db ? doc.LockDocument() : null)
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    foreach (var item in texts)
                    {
                        if (string.IsNullOrWhiteSpace(item.Text)) continue;
                        var layerId = Layers.EnsureLayer(tr, db, string.IsNullOrWhiteSpace(item.Layer) ? "AI_TEXT" : item.Layer.Trim());
                        var at = new Point3d(item.Position.X, item.Position.Y, 0.0);
                        var text = new DBText
                        {
                            TextString = item.Text,
                            Height = textHeight,
                            Position = at,
                            Justify = AttachmentPoint.MiddleCenter,
                            AlignmentPoint = at
                        };
                        text.SetDatabaseDefaults();
                        if (!layerId.IsNull) text.LayerId = layerId;
                        ms.AppendEntity(text);
                        tr.AddNewlyCreatedDBObject(text, true);
                        // Non-left-justified text needs its alignment updated once it is in the
                        // database.
                        text.AdjustAlignment(db);
                        placed++;
                    }

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\n[Lanretia] Failed to place labels: {ex.Message}");
                return 0;
            }

            return placed;
        }
    }
}
