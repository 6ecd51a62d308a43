/*
 * Classifies layer names as wall, column or opening layers by upper-casing them and searching for
 * keywords as substrings, and creates drawing-table records on demand: layers, a dimension style
 * and a grid linetype. The layer scans, EnsureDimLayer and EnsureDimStyle open and commit their
 * own transaction, while EnsureLayer, EnsureGridCenterDashDotLinetype and EnsureDomainLayerPack
 * run inside the caller's transaction and leave committing to the caller. Most errors are caught
 * and turned into fallback results: a partial or empty list, ObjectId.Null, layer "0" or the
 * Continuous linetype. The entity helpers pass an entity's layer name through the same
 * classifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace RaldaRix.Services
{
    public static class Layers
    {
        // Patterns for auto-detecting wall, column, and opening layers
        private static readonly string[] WallLayerPatterns = new[] {
            "WALL", "WALLS", "WALL_", "WALLS_", "A-WALL", "A-WALLS",
            "A-WALL-", "A-WALLS-", "WALL-EXTERIOR", "WALL-INTERIOR", "WALL-STRUCT",
            "STRUCTURE", "STRUCT", "FRAME", "FRAMING"
        };
        /// <summary>
        /// STRUCTURE, STRUCT, FRAME and FRAMING appear in both the wall and the column list, so a
        /// layer such as "S-FRAME" is classified as wall and column at once.
        /// </summary>
        private static readonly string[] ColumnLayerPatterns = new[] {
            "COLUMN", "COLUMNS", "COLUMN_", "COLUMNS_", "A-COLUMN", "A-COLUMNS",
            "A-COLUMN-", "A-COLUMNS-", "STRUCTURE", "STRUCT", "FRAME", "FRAMING",
            "BEAM", "BEAMS", "GIRDER", "GIRDERS"
        };
        /// <summary>
        /// Because matching is by substring, short entries cover longer ones: "DOOR" already
        /// matches every name "A-DOOR" or "DOORS_" would, and "GLAZ" matches "GLAZING".
        /// </summary>
        private static readonly string[] OpeningLayerPatterns = new[] {
            "DOOR", "DOORS", "DOOR_", "DOORS_", "WINDOW", "WINDOWS", "WINDOW_", "WINDOWS_",
            "OPENING", "OPENINGS", "OPENING_", "OPENINGS_", "A-DOOR", "A-WINDOW", "A-OPENING",
            "GLAZING", "GLAZ", "GLASS"
        };

        /// <summary>
        /// Upper-cases with the invariant culture and checks whether any pattern occurs anywhere in
        /// the name, so "a-wall-ext" and "DRYWALL" both match; null, empty or blank names return
        /// false.
        /// </summary>
        public static bool IsWallLayer(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) return false;
            var upper = layerName.ToUpperInvariant();
            return WallLayerPatterns.Any(pattern => upper.Contains(pattern));
        }

        /// <summary>
        /// Same substring test against the column list; "Door frame" becomes "DOOR FRAME" and is
        /// true here through FRAME, and also true for the wall and opening checks.
        /// </summary>
        public static bool IsColumnLayer(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) return false;
            var upper = layerName.ToUpperInvariant();
            return ColumnLayerPatterns.Any(pattern => upper.Contains(pattern));
        }

        /// <summary>
        /// Case is ignored only by upper-casing the name, so every pattern entry must itself stay
        /// upper-case or it can never match.
        /// </summary>
        public static bool IsOpeningLayer(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName)) return false;
            var upper = layerName.ToUpperInvariant();
            return OpeningLayerPatterns.Any(pattern => upper.Contains(pattern));
        }

        /// <summary>
        /// Gets all layer names that match wall layer patterns.
        /// </summary>
        public static List<string> GetWallLayers(Database db)
        {
            // Declared outside the try so an exception partway through returns the names collected
            // so far; a null db yields an empty list.
            var result = new List<string>();
            try
            {
                // Records are only read, and names are added in the layer table's enumeration
                // order; disposing without Commit would abort the transaction.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (IsWallLayer(layer.Name))
                        {
                            result.Add(layer.Name);
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Gets all layer names that match column layer patterns.
        /// </summary>
        public static List<string> GetColumnLayers(Database db)
        {
            // Same scan as GetWallLayers with the column test, including returning a partial list
            // on failure.
            var result = new List<string>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (IsColumnLayer(layer.Name))
                        {
                            result.Add(layer.Name);
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Gets all layer names that match opening layer patterns.
        /// </summary>
        public static List<string> GetOpeningLayers(Database db)
        {
            // Same scan as GetWallLayers with the opening test, including returning a partial list
            // on failure.
            var result = new List<string>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (IsOpeningLayer(layer.Name))
                        {
                            result.Add(layer.Name);
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception) { }
            return result;
        }

        public const string DimLayer = "AI_DIM";
        public const string GridLayer = "Grid";
        public const string DimensionsLayer = "Dimensions";
        public const string WallLayerPrefix = "WALL";
        public const string ColumnLayerPrefix = "COLUMN";
        public const string OpeningLayerPrefix = "OPENING";
        public const string DoorLayerPrefix = "DOOR";
        public const string WindowLayerPrefix = "WINDOW";

        /// <summary>
        /// An existing AI_DIM layer is returned untouched, keeping whatever colour it has;
        /// otherwise it is created with ACI 3 and a 0.25 mm lineweight. An exception before Commit
        /// leaves the transaction to abort on dispose and returns ObjectId.Null, which callers must
        /// check.
        /// </summary>
        public static ObjectId EnsureDimLayer(Database db)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (lt.Has(DimLayer))
                    {
                        var existingId = lt[DimLayer];
                        tr.Commit();
                        return existingId;
                    }

                    // The table was opened for read; Add needs write access.
                    lt.UpgradeOpen();
                    var rec = new LayerTableRecord
                    {
                        Name = DimLayer,
                        Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 3),
                        LineWeight = LineWeight.LineWeight025
                    };
                    var id = lt.Add(rec);
                    // Registers the new record with the transaction so it is committed and closed
                    // along with the table.
                    tr.AddNewlyCreatedDBObject(rec, true);
                    tr.Commit();
                    return id;
                }
            }
            catch (Exception)
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// A call with only db binds here rather than to the overload with optional parameters;
        /// textHeight stays null, so an existing AI_DIMSTYLE is returned unchanged.
        /// </summary>
        public static ObjectId EnsureDimStyle(Database db)
        {
            return EnsureDimStyle(db, styleName: "AI_DIMSTYLE");
        }

        /// <summary>
        /// Creates or updates a dimension style with specified name.
        /// </summary>
        public static ObjectId EnsureDimStyle(Database db, string styleName = "AI_DIMSTYLE", double? textHeight = null)
        {
            try
            {
                // Only the name AI_ROOM_DIMSTYLE, compared case-insensitively, selects tight
                // extension lines with offset and extension both 0; any other name gets offset
                // 0.625 and extension 1.25. A null styleName throws here and ends as
                // ObjectId.Null.
                bool tight = styleName.Equals("AI_ROOM_DIMSTYLE", StringComparison.OrdinalIgnoreCase);
                double extExo = tight ? 0.0 : 0.625;
                double extExe = tight ? 0.0 : (0.625 * 2);

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    if (table.Has(styleName))
                    {
                        var existingId = table[styleName];
                        // An existing style is changed only when a text height is given; then text
                        // height and both extension values are overwritten and every other setting
                        // is kept.
                        if (textHeight.HasValue)
                        {
                            var rec = (DimStyleTableRecord)tr.GetObject(existingId, OpenMode.ForWrite);
                            rec.Dimtxt = textHeight.Value;
                            rec.Dimexo = extExo;
                            rec.Dimexe = extExe;
                        }
                        tr.Commit();
                        return existingId;
                    }

                    table.UpgradeOpen();
                    // New style: 2.5 arrows and default text height, gap 0.625, Dimtad 1 placing
                    // text above the dimension line, and dimension-line, extension-line and text
                    // colours ByBlock.
                    var newRec = new DimStyleTableRecord
                    {
                        Name = styleName,
                        Dimexe = extExe,
                        Dimexo = extExo,
                        Dimasz = 2.5,
                        Dimtxt = textHeight ?? 2.5,
                        Dimgap = 0.625,
                        Dimtad = 1,
                        Dimtix = false,
                        Dimtoh = false,
                        Dimtih = false,
                        Dimtofl = true,
                        Dimsoxd = false,
                        Dimclrd = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0),
                        Dimclre = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0),
                        Dimclrt = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0)
                    };
                    var id = table.Add(newRec);
                    tr.AddNewlyCreatedDBObject(newRec, true);
                    tr.Commit();
                    return id;
                }
            }
            catch (Exception)
            {
                return ObjectId.Null;
            }
        }

        public static string GetEntityLayer(Entity entity)
        {
            try
            {
                // A null Layer and any exception, including one from a null entity, fall back to
                // "0", which contains none of the keywords, so the checks below return false.
                return (entity.Layer ?? "0");
            }
            catch
            {
                return "0";
            }
        }

        public static bool IsEntityOnWallLayer(Entity entity) => IsWallLayer(GetEntityLayer(entity));
        public static bool IsEntityOnColumnLayer(Entity entity) => IsColumnLayer(GetEntityLayer(entity));
        public static bool IsEntityOnOpeningLayer(Entity entity) => IsOpeningLayer(GetEntityLayer(entity));

        /// <summary>
        /// Does not commit, so a new layer persists only once the caller commits the transaction.
        /// An existing layer is returned as is, without applying colorIndex; a null colorIndex
        /// gives ACI 7. Any exception returns ObjectId.Null.
        /// </summary>
        public static ObjectId EnsureLayer(Transaction tr, Database db, string layerName, short? colorIndex = 2)
        {
            // colorIndex: ACI (1=Red, 2=Yellow, 3=Green, 4=Cyan, 5=Blue, 6=Magenta, 7=White)
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(layerName)) return lt[layerName];

                lt.UpgradeOpen();
                var rec = new LayerTableRecord
                {
                    Name = layerName,
                    Color = colorIndex.HasValue ? Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex.Value) : Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 7),
                    LineWeight = LineWeight.LineWeight025
                };
                var id = lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                return id;
            }
            catch (Exception)
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Ensures a suitable center-dashed linetype (DashDot, Center, ISO 12W100) exists and returns its ObjectId.
        /// </summary>
        public static ObjectId EnsureGridCenterDashDotLinetype(Transaction tr, Database db)
        {
            try
            {
                var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                string[] candidates = new[] { "DASHDOT", "CENTER", "ACAD_ISO12W100" };
                // Candidates are checked in this order and the first one already present wins, so
                // DASHDOT is preferred over CENTER when both exist.
                foreach (var name in candidates)
                {
                    if (lt.Has(name))
                    {
                        return lt[name];
                    }
                }

                var toLoad = new[]
                {
                    (Name: "DASHDOT", Path: "acad.lin"),
                    (Name: "CENTER", Path: "acad.lin"),
                    (Name: "ACAD_ISO12W100", Path: "acadiso.lin")
                };
                // Each load is tried in turn with its failure ignored; the loop stops at the first
                // linetype found in the table, so later files are not loaded.
                foreach (var (Name, Path) in toLoad)
                {
                    try { db.LoadLineTypeFile(Name, Path); } catch { }
                    // Fetched again after the load so the lookup sees any record just added.
                    lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (lt.Has(Name)) return lt[Name];
                }
            }
            catch (Exception) { }

            // Fallback when no candidate exists or loads, or when anything above throws.
            return db.ContinuousLinetype;
        }

        /// <summary>
        /// Ensures a small set of vertical-style layers for a given domain.
        /// Domain values: structural, electrical, plumbing, mechanical, surveying.
        /// </summary>
        public static void EnsureDomainLayerPack(Transaction tr, Database db, string domain)
        {
            // Null becomes empty and the name is trimmed and lower-cased, so " Structural "
            // selects the structural pack; null and unknown names get the AI_ default pack.
            string d = (domain ?? "").Trim().ToLowerInvariant();
            string[] layers;
            short[] colors;
            switch (d)
            {
                case "structural":
                    layers = new[] { "S_GRID", "S_COLUMN", "S_BEAM", "S_FOOTING", "S_TEXT", "S_SCHED" };
                    colors = new short[] { 8, 1, 3, 4, 7, 7 };
                    break;
                case "electrical":
                    layers = new[] { "E_OUTLET", "E_SWITCH", "E_LIGHT", "E_PANEL", "E_TEXT", "E_SCHED" };
                    colors = new short[] { 2, 3, 6, 1, 7, 7 };
                    break;
                case "plumbing":
                    layers = new[] { "P_FIXTURE", "P_SOIL", "P_VENT", "P_WATER", "P_TEXT", "P_SCHED" };
                    colors = new short[] { 4, 1, 3, 5, 7, 7 };
                    break;
                case "mechanical":
                    layers = new[] { "M_DUCT", "M_EQUIP", "M_DIFFUSER", "M_TEXT", "M_SCHED" };
                    colors = new short[] { 5, 1, 3, 7, 7 };
                    break;
                case "surveying":
                    layers = new[] { "V_BOUNDARY", "V_NORTH", "V_STAKE", "V_DIM", "V_TEXT", "V_SCHED" };
                    colors = new short[] { 2, 1, 3, 7, 7, 7 };
                    break;
                default:
                    layers = new[] { "AI_GEOM", "AI_TEXT", "AI_DIMS" };
                    colors = new short[] { 2, 7, 7 };
                    break;
            }

            // layers and colors are paired by index, so each case must give both arrays the same
            // length or a shorter colors array throws IndexOutOfRangeException. Existing layers
            // keep their colours, ObjectId.Null results from EnsureLayer are ignored, and nothing
            // is committed here.
            for (int i = 0; i < layers.Length; i++)
            {
                EnsureLayer(tr, db, layers[i], colors[i]);
            }
        }
    }
}
