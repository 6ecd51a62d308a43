// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the editor's messages, prompts
// and selections. Prompt answers come from the host's input (Editor.Input); messages go to
// Editor.Output (standard output by default).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace];
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Keyword { public Keyword(string name) { GlobalName = LocalName = name; } public string GlobalName { get; } public string LocalName { get; } }

    public partial class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _list = new List<Keyword>();
        public string Default { get; set; }
        public void Add(string name) => _list.Add(new Keyword(name));
        internal string Match(string input) =>
            _list.Select(k => k.GlobalName).FirstOrDefault(k => string.Equals(k, input, StringComparison.OrdinalIgnoreCase))
            ?? _list.Select(k => k.GlobalName).FirstOrDefault(k => input.Length > 0 && k.StartsWith(input, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Keyword> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public partial class PromptKeywordOptions : PromptOptions { public PromptKeywordOptions(string message) : base(message) { } public bool AllowNone { get; set; } }
    public partial class PromptPointOptions : PromptOptions { public PromptPointOptions(string message) : base(message) { } public bool AllowNone { get; set; } public Point3d BasePoint { get; set; } public bool UseBasePoint { get; set; } }
    public partial class PromptSelectionOptions { public bool RejectObjectsFromNonCurrentSpace { get; set; } public string MessageForAdding { get; set; } public bool SingleOnly { get; set; } }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public partial class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d p, string k = null) : base(s, k) { Value = p; } public Point3d Value { get; } }
    public partial class PromptSelectionResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; } public PromptStatus Status { get; } public SelectionSet Value { get; } }

    public partial class SelectedObject { internal SelectedObject(ObjectId id) { ObjectId = id; } public ObjectId ObjectId { get; } }

    public partial class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToList(); }
        public int Count => _ids.Count;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values ?? new TypedValue[0]; }
        internal TypedValue[] Values { get; }

        /// <summary>Plain DXF filter: type names (0) and layer names (8), with -4 "&lt;OR" / "OR&gt;" groups; comma lists and * wildcards.</summary>
        internal bool Accepts(Entity e)
        {
            var types = new List<string>(); var layers = new List<string>();
            foreach (var v in Values)
            {
                if (v.TypeCode == 0) types.AddRange(v.Value.ToString().Split(','));
                else if (v.TypeCode == 8) layers.AddRange(v.Value.ToString().Split(','));
            }
            bool Like(string s, string pattern) => System.Text.RegularExpressions.Regex.IsMatch(s ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim()).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (types.Count > 0 && !types.Any(t => Like(Editor.DxfNameOf(e), t))) return false;
            if (layers.Count > 0 && !layers.Any(l => Like(e.Layer, l))) return false;
            return true;
        }
    }

    public partial class Editor
    {
        internal Editor(Document doc) { Document = doc; }

        /// <summary>Where WriteMessage text goes; the host points it at its output.</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        /// <summary>Answers to prompts: given the prompt text, the next input line (null when input has ended).</summary>
        public static Func<string, string> Input { get; set; } = prompt => null;

        public Document Document { get; }
        private Database Db => Document.Database;
        private List<ObjectId> _implied = new List<ObjectId>();
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) { lock (Output) Output.Write(message); }
        /// <summary>
        /// Regen and UpdateScreen do nothing in this stub, while AutoCAD regenerates the drawing
        /// and refreshes the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }

        private string Ask(string prompt)
        {
            WriteMessage(prompt ?? "");
            var line = Input(prompt ?? "");
            if (line != null) WriteMessage(" " + line + "\n");
            return line;
        }

        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var s = Ask(o.Message);
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                s = s.Trim();
                if (s.Length == 0)
                {
                    if (o.Keywords.Default != null) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var k = o.Keywords.Match(s);
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                var s = Ask(o.Message);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, default);
                s = s.Trim();
                if (s.Length == 0 && o.AllowNone) return new PromptPointResult(PromptStatus.None, default);
                var k = o.Keywords.Match(s);
                if (k != null && s.Length > 0) return new PromptPointResult(PromptStatus.Keyword, default, k);
                var parts = s.Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null).ToList();
                if ((parts.Count == 2 || parts.Count == 3) && parts.All(p => p.HasValue))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(parts[0].Value, parts[1].Value, parts.Count == 3 ? parts[2].Value : 0));
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        private ObjectId ResolveHandle(string text)
        {
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) return ObjectId.Null;
            var id = Db.GetObjectId(false, new Handle(h), 0);
            return id.IsValid && !id.IsErased && id.Target is Entity ? id : ObjectId.Null;
        }

        private IEnumerable<Entity> ModelSpace()
        {
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(Db).Target;
            return ms.Select(i => i.Target as Entity).Where(e => e != null && !e.IsErased);
        }

        /// <summary>Selection answered by a line: entity handles (hex) separated by spaces or commas, ALL for everything, L=name for a layer; an empty line ends with nothing selected.</summary>
        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            var s = Ask(o.MessageForAdding ?? "\nSelect objects: ");
            if (s == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            foreach (var tok in s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (tok.Equals("ALL", StringComparison.OrdinalIgnoreCase)) ids.AddRange(ModelSpace().Select(e => e.ObjectId));
                else if (tok.StartsWith("L=", StringComparison.OrdinalIgnoreCase)) ids.AddRange(ModelSpace().Where(e => e.Layer.Equals(tok.Substring(2), StringComparison.OrdinalIgnoreCase)).Select(e => e.ObjectId));
                else { var id = ResolveHandle(tok); if (!id.IsNull) ids.Add(id); }
            }
            if (filter != null) ids = ids.Where(i => filter.Accepts((Entity)i.Target)).ToList();
            if (o.SingleOnly && ids.Count > 1) ids = ids.Take(1).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The pick-first set; the host clears it before a command that does not ask for it.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(i => i.IsValid && !i.IsErased).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public void SetImpliedSelection(ObjectId[] ids) => _implied = (ids ?? new ObjectId[0]).ToList();

        /// <summary>Crossing polygon, taken as its bounding box (the plug-ins pass view rectangles).</summary>
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection pts) => SelectCrossingPolygon(pts, null);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection pts, SelectionFilter filter) =>
            SelectByBox(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y), true, filter);

        private PromptSelectionResult SelectByBox(double x0, double y0, double x1, double y1, bool crossing, SelectionFilter filter)
        {
            var ids = new List<ObjectId>();
            foreach (var e in ModelSpace())
            {
                if (filter != null && !filter.Accepts(e)) continue;
                Extents3d x; try { x = e.GeometricExtents; } catch { continue; }
                bool inside = x.MinPoint.X >= x0 && x.MaxPoint.X <= x1 && x.MinPoint.Y >= y0 && x.MaxPoint.Y <= y1;
                bool touches = x.MaxPoint.X >= x0 && x.MinPoint.X <= x1 && x.MaxPoint.Y >= y0 && x.MinPoint.Y <= y1;
                if (crossing ? touches : inside) ids.Add(e.ObjectId);
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The current view: the drawing's extents with a margin (there is no screen).</summary>
        public ViewTableRecord GetCurrentView()
        {
            var pts = new List<Point3d>();
            foreach (var e in ModelSpace()) { try { var x = e.GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); } catch { } }
            if (pts.Count == 0) return new ViewTableRecord();
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            return new ViewTableRecord { CenterPoint = new Point2d((x0 + x1) / 2, (y0 + y1) / 2), Width = Math.Max(1, (x1 - x0) * 1.1), Height = Math.Max(1, (y1 - y0) * 1.1) };
        }

        internal static string DxfNameOf(Entity e) => DxfNameOf(e.GetType());
        internal static string DxfNameOf(Type t)
        {
            if (t == typeof(Polyline)) return "LWPOLYLINE";
            if (t == typeof(Polyline2d) || t == typeof(Polyline3d)) return "POLYLINE";
            if (t == typeof(DBText)) return "TEXT";
            if (t == typeof(AttributeReference)) return "ATTRIB";
            if (t == typeof(DBPoint)) return "POINT";
            if (t == typeof(BlockReference)) return "INSERT";
            if (typeof(Dimension).IsAssignableFrom(t)) return "DIMENSION";
            return t.Name.ToUpperInvariant();
        }
    }
}
