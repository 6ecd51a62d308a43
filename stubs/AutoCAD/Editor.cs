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
    public enum DxfCode { Operator = -4, Start = 0, LayerName = 8 }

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
        public void Add(string global, string local) => _list.Add(new Keyword(global));
        public void Add(string global, string local, string display) => _list.Add(new Keyword(global));
        public int Count => _list.Count;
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
        public bool AppendKeywordsToMessage { get; set; } = true;
    }

    public partial class PromptKeywordOptions : PromptOptions { public PromptKeywordOptions(string message) : base(message) { } public bool AllowNone { get; set; } }
    public partial class PromptStringOptions : PromptOptions { public PromptStringOptions(string message) : base(message) { } public bool AllowSpaces { get; set; } public string DefaultValue { get; set; } public bool UseDefaultValue { get; set; } }
    public partial class PromptPointOptions : PromptOptions { public PromptPointOptions(string message) : base(message) { } public bool AllowNone { get; set; } public Point3d BasePoint { get; set; } public bool UseBasePoint { get; set; } }
    public partial class PromptDoubleOptions : PromptOptions { public PromptDoubleOptions(string message) : base(message) { } public bool AllowNone { get; set; } public bool AllowNegative { get; set; } = true; public bool AllowZero { get; set; } = true; public double DefaultValue { get; set; } public bool UseDefaultValue { get; set; } }
    public partial class PromptIntegerOptions : PromptOptions { public PromptIntegerOptions(string message) : base(message) { } public bool AllowNone { get; set; } public int DefaultValue { get; set; } public bool UseDefaultValue { get; set; } }
    public partial class PromptEntityOptions : PromptOptions { public PromptEntityOptions(string message) : base(message) { } public bool AllowNone { get; set; } public void SetRejectMessage(string m) { } public void AddAllowedClass(Type t, bool exact) { } }
    public partial class PromptSelectionOptions { public bool RejectObjectsFromNonCurrentSpace { get; set; } public string MessageForAdding { get; set; } public string MessageForRemoval { get; set; } public bool SingleOnly { get; set; } public bool AllowDuplicates { get; set; } public bool RejectObjectsOnLockedLayers { get; set; } public KeywordCollection Keywords { get; } = new KeywordCollection(); }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public partial class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d p, string k = null) : base(s, k) { Value = p; } public Point3d Value { get; } }
    public partial class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, double v, string k = null) : base(s, k) { Value = v; } public double Value { get; } }
    public partial class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, int v, string k = null) : base(s, k) { Value = v; } public int Value { get; } }
    public partial class PromptEntityResult : PromptResult { internal PromptEntityResult(PromptStatus s, ObjectId id, Point3d p) : base(s, null) { ObjectId = id; PickedPoint = p; } public ObjectId ObjectId { get; } public Point3d PickedPoint { get; } }
    public partial class PromptSelectionResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; } public PromptStatus Status { get; } public SelectionSet Value { get; } }

    public partial class SelectedObject { internal SelectedObject(ObjectId id) { ObjectId = id; } public ObjectId ObjectId { get; } }

    public partial class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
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
        private ViewTableRecord _view;

        public void WriteMessage(string message) { lock (Output) Output.Write(message); }
        public void WriteMessage(string format, params object[] args) => WriteMessage(args == null || args.Length == 0 ? format : string.Format(format, args));
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }

        private string Ask(string prompt)
        {
            WriteMessage(prompt ?? "");
            var line = Input(prompt ?? "");
            if (line != null) WriteMessage(" " + line + "\n");
            return line;
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var s = Ask(o.Message);
            if (s == null) return new PromptResult(PromptStatus.Cancel, null);
            if (s.Length == 0 && o.UseDefaultValue) s = o.DefaultValue;
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptResult GetKeywords(string message, params string[] keywords)
        {
            var o = new PromptKeywordOptions(message); foreach (var k in keywords) o.Keywords.Add(k);
            return GetKeywords(o);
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

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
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
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptPointOptions(message));

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            while (true)
            {
                var s = Ask(o.Message);
                if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                s = s.Trim();
                if (s.Length == 0 && o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, o.DefaultValue);
                if (s.Length == 0 && o.AllowNone) return new PromptDoubleResult(PromptStatus.None, 0);
                var k = o.Keywords.Match(s);
                if (k != null && s.Length > 0) return new PromptDoubleResult(PromptStatus.Keyword, 0, k);
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && (o.AllowNegative || d >= 0) && (o.AllowZero || d != 0))
                    return new PromptDoubleResult(PromptStatus.OK, d);
                WriteMessage("\nRequires a number.");
            }
        }
        public PromptDoubleResult GetDistance(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                var s = Ask(o.Message);
                if (s == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                s = s.Trim();
                if (s.Length == 0 && o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, o.DefaultValue);
                if (s.Length == 0 && o.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return new PromptIntegerResult(PromptStatus.OK, i);
                WriteMessage("\nRequires an integer value.");
            }
        }

        /// <summary>The user picks one entity by typing its handle (hex), optionally followed by a point "x,y".</summary>
        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            var s = Ask(o.Message);
            if (s == null) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, default);
            var parts = s.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null, default);
            var id = ResolveHandle(parts[0]);
            if (id.IsNull) return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, default);
            var p = default(Point3d);
            if (parts.Length > 1)
            {
                var xy = parts[1].Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                p = new Point3d(xy[0], xy[1], xy.Length > 2 ? xy[2] : 0);
            }
            else if (id.Target is Entity e) { try { var x = e.GeometricExtents; p = new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, 0); } catch { } }
            return new PromptEntityResult(PromptStatus.OK, id, p);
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
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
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

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = ModelSpace().Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The pick-first set; the host clears it before a command that does not ask for it.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(i => i.IsValid && !i.IsErased).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public void SetImpliedSelection(ObjectId[] ids) => _implied = (ids ?? new ObjectId[0]).ToList();
        public void SetImpliedSelection(SelectionSet set) => SetImpliedSelection(set?.GetObjectIds());

        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b) => SelectCrossingWindow(a, b, null);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b, SelectionFilter filter) =>
            SelectByBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), true, filter);
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b) => SelectWindow(a, b, null);
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b, SelectionFilter filter) =>
            SelectByBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), false, filter);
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
            if (_view != null) return new ViewTableRecord { CenterPoint = _view.CenterPoint, Width = _view.Width, Height = _view.Height };
            var pts = new List<Point3d>();
            foreach (var e in ModelSpace()) { try { var x = e.GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); } catch { } }
            if (pts.Count == 0) return new ViewTableRecord();
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            return new ViewTableRecord { CenterPoint = new Point2d((x0 + x1) / 2, (y0 + y1) / 2), Width = Math.Max(1, (x1 - x0) * 1.1), Height = Math.Max(1, (y1 - y0) * 1.1) };
        }
        public void SetCurrentView(ViewTableRecord view) => _view = view;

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
