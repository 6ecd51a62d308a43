// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices, Colors): texts, mtext,
// dimensions, hatches and block references with their geometry; colours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }

    public partial class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Target as TextStyleTableRecord)?.Name ?? "";
        /// <summary>Sets the horizontal and vertical modes from an attachment point.</summary>
        public AttachmentPoint Justify
        {
            get => (AttachmentPoint)(1 + (3 - (int)VerticalMode) * 3 + (int)HorizontalMode);
            set
            {
                int i = (int)value - 1;
                HorizontalMode = (TextHorizontalMode)(i % 3);
                VerticalMode = (TextVerticalMode)(3 - i / 3);
            }
        }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        public void AdjustAlignment(Database db) { }
        public override void SetDatabaseDefaults() { base.SetDatabaseDefaults(); var db = Database ?? HostApplicationServices.WorkingDatabase; if (db != null) TextStyleId = db.Textstyle; }
        /// <summary>The text's anchor: the alignment point for a non-default alignment, else the insertion point.</summary>
        private Point3d Anchor => IsDefaultAlignment ? Position : AlignmentPoint;
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var w = Height * WidthFactor * 0.8 * (TextString ?? "").Length;
            double x0 = HorizontalMode == TextHorizontalMode.TextLeft ? 0 : HorizontalMode == TextHorizontalMode.TextRight ? -w : -w / 2;
            double y0 = VerticalMode == TextVerticalMode.TextVerticalMid ? -Height / 2 : VerticalMode == TextVerticalMode.TextTop ? -Height : 0;
            var a = Anchor; double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + Height), (x0 + w, y0 + Height) })
                yield return new Point3d(a.X + x * c - y * s, a.Y + x * s + y * c, a.Z);
        }
        public override void TransformBy(Matrix3d m)
        {
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            var d = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Rotation = Math.Atan2(d.Y, d.X); Height *= m.GetScale();
        }
    }

    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    public partial class MText : Entity
    {
        public string Contents { get; set; } = "";
        /// <summary>The contents without format codes.</summary>
        public string Text => System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\{}]*;|\\P|[{}]", m => m.Value == "\\P" ? "\n" : "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Target as TextStyleTableRecord)?.Name ?? "";
        public LineSpacingStyle LineSpacingStyle { get; set; } = LineSpacingStyle.AtLeast;
        public double LineSpacingFactor { get; set; } = 1;
        public double ActualWidth => Math.Max(Width, TextHeight * 0.8 * Text.Split('\n').Max(l => l.Length));
        public double ActualHeight => TextHeight * 1.5 * Text.Split('\n').Length;
        public override void SetDatabaseDefaults() { base.SetDatabaseDefaults(); var db = Database ?? HostApplicationServices.WorkingDatabase; if (db != null) TextStyleId = db.Textstyle; }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = ActualWidth, h = ActualHeight; int a = (int)Attachment - 1;
            double x0 = -(a % 3) * w / 2, y0 = -h + (a / 3) * h / 2;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) })
                yield return new Point3d(Location.X + x * c - y * s, Location.Y + x * s + y * c, Location.Z);
        }
        public override void TransformBy(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            var d = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Rotation = Math.Atan2(d.Y, d.X); TextHeight *= m.GetScale();
        }
    }

    public abstract partial class Dimension : Entity
    {
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimexo { get; set; } = 0.625;
        public double Dimexe { get; set; } = 1.25;
        public double Dimscale { get; set; } = 1;
        public int Dimdec { get; set; } = 2;
        public abstract double Measurement { get; }
        public override void SetDatabaseDefaults()
        {
            base.SetDatabaseDefaults();
            var db = Database ?? HostApplicationServices.WorkingDatabase;
            if (db == null) return;
            DimensionStyle = db.Dimstyle;
            if (db.Dimstyle.Target is DimStyleTableRecord s) { Dimtxt = s.Dimtxt; Dimasz = s.Dimasz; Dimexo = s.Dimexo; Dimexe = s.Dimexe; Dimscale = s.Dimscale; Dimdec = s.Dimdec; }
        }
    }

    public partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1, Point3d xLine2, Point3d dimLine, string text, ObjectId style)
        { XLine1Point = xLine1; XLine2Point = xLine2; DimLinePoint = dimLine; DimensionText = text ?? ""; DimensionStyle = style; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.GetDistanceTo(XLine2Point);
        /// <summary>The two extension-line ends on the dimension line.</summary>
        internal (Point3d, Point3d) DimLineEnds()
        {
            var d = XLine2Point - XLine1Point; if (d.Length == 0) return (XLine1Point, XLine2Point);
            var u = d.GetNormal(); var off = DimLinePoint - XLine1Point; var n = off - u * off.DotProduct(u);
            return (XLine1Point + n, XLine2Point + n);
        }
        internal override IEnumerable<Point3d> ExtentPoints() { var (a, b) = DimLineEnds(); return new[] { XLine1Point, XLine2Point, a, b }; }
        public override void TransformBy(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public partial class RotatedDimension : Dimension
    {
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement { get { var d = XLine2Point - XLine1Point; return Math.Abs(d.X * Math.Cos(Rotation) + d.Y * Math.Sin(Rotation)); } }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { XLine1Point, XLine2Point, DimLinePoint };
        public override void TransformBy(Matrix3d m) { XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m); }
    }

    public partial class RadialDimension : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public override double Measurement => Center.GetDistanceTo(ChordPoint);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Center, ChordPoint };
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); ChordPoint = ChordPoint.TransformBy(m); }
    }

    public partial class DiametricDimension : Dimension
    {
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public override double Measurement => ChordPoint.GetDistanceTo(FarChordPoint);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { ChordPoint, FarChordPoint };
        public override void TransformBy(Matrix3d m) { ChordPoint = ChordPoint.TransformBy(m); FarChordPoint = FarChordPoint.TransformBy(m); }
    }

    public partial class OrdinateDimension : Dimension
    {
        public bool UsingXAxis { get; set; }
        public Point3d Origin { get; set; }
        public Point3d DefiningPoint { get; set; }
        public Point3d LeaderEndPoint { get; set; }
        public override double Measurement => UsingXAxis ? Math.Abs(DefiningPoint.X - Origin.X) : Math.Abs(DefiningPoint.Y - Origin.Y);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { DefiningPoint, LeaderEndPoint };
        public override void TransformBy(Matrix3d m) { Origin = Origin.TransformBy(m); DefiningPoint = DefiningPoint.TransformBy(m); LeaderEndPoint = LeaderEndPoint.TransformBy(m); }
    }

    public partial class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    public partial class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    public partial class BulgeVertexCollection : List<BulgeVertex> { }

    public partial class HatchLoop
    {
        public HatchLoop(HatchLoopTypes type) { LoopType = type; }
        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
    }

    public partial class Hatch : Entity
    {
        internal List<HatchLoop> Loops = new List<HatchLoop>();
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public int NumberOfLoops => Loops.Count;
        public double Elevation { get; set; }
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
        public HatchLoop GetLoopAt(int index) => Loops[index];
        public void AppendLoop(HatchLoop loop) => Loops.Add(loop);
        public double Area => Loops.Select((l, i) => Math.Abs(SegMath.SignedArea(SegsOf(l))) * (i == 0 ? 1 : -1)).Sum();
        internal static List<Seg> SegsOf(HatchLoop l)
        {
            var v = l.Polyline; var r = new List<Seg>();
            for (int i = 0; i < v.Count; i++) { var n = v[(i + 1) % v.Count]; if (i + 1 == v.Count && n.Vertex == v[i].Vertex) break; r.Add(new Seg(v[i].Vertex, n.Vertex, v[i].Bulge)); }
            return r;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Loops.SelectMany(l => SegMath.Outline(SegsOf(l))).Select(p => new Point3d(p.X, p.Y, Elevation));
        public override void TransformBy(Matrix3d m)
        {
            foreach (var l in Loops) foreach (var b in l.Polyline) { var p = new Point3d(b.Vertex.X, b.Vertex.Y, Elevation).TransformBy(m); b.Vertex = new Point2d(p.X, p.Y); }
        }
        internal override void CloneParts()
        {
            var copy = Loops.Select(l => { var n = new HatchLoop(l.LoopType); n.Polyline.AddRange(l.Polyline.Select(b => new BulgeVertex(b.Vertex, b.Bulge))); return n; }).ToList();
            Loops = copy;
        }
    }

    public partial struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position - Point3d.Origin)
            * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * ScaleMatrix(ScaleFactors);
        private static Matrix3d ScaleMatrix(Scale3d s) => Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            Point3d.Origin, Vector3d.XAxis * s.X, Vector3d.YAxis * s.Y, Vector3d.ZAxis * s.Z);
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (!(BlockTableRecord.Target is BlockTableRecord def)) return new[] { Position };
            var pts = new List<Point3d>();
            foreach (var id in def)
                if (id.Target is Entity e) { try { var x = e.GeometricExtents; x.TransformBy(BlockTransform); pts.Add(x.MinPoint); pts.Add(x.MaxPoint); } catch { } }
            return pts;
        }
        public override void TransformBy(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            var d = m.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Rotation = Math.Atan2(d.Y, d.X);
            var k = m.GetScale(); ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
        }
        public override void Explode(DBObjectCollection result)
        {
            if (!(BlockTableRecord.Target is BlockTableRecord def)) return;
            foreach (var id in def) if (id.Target is Entity e) result.Add(e.GetTransformedCopy(BlockTransform));
        }
    }

    public partial class AttributeCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    /// <summary>Services the host hands the plug-in: the working database.</summary>
    public static partial class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, None = 200 }

    public sealed partial class Color
    {
        private Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public static Color FromColorIndex(ColorMethod m, short index) =>
            new Color(m, m == ColorMethod.ByLayer ? (short)256 : m == ColorMethod.ByBlock ? (short)0 : index, 0, 0, 0);
        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : IsByAci ? ColorIndex.ToString() : $"{Red},{Green},{Blue}";
    }
}
