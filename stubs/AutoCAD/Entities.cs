// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): entities with their
// plain geometry (extents, parameters, points on curves, offsets, lengths and areas, transforms).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25,
        LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight070 = 70, LineWeight100 = 100
    }

    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    public abstract partial class Entity : DBObject
    {
        private string _layer = "0";
        public string Layer
        {
            get => _layer;
            set
            {
                if (Database != null && !((LayerTable)Database.LayerTableId.Target).Has(value))
                    throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidLayer, "eKeyNotFound");
                _layer = value;
            }
        }
        public ObjectId LayerId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; var lt = (LayerTable)db?.LayerTableId.Target; return lt != null && lt.Has(_layer) ? lt[_layer] : ObjectId.Null; }
            set { if (value.Target is LayerTableRecord r) _layer = r.Name; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId
        {
            get { var db = Database ?? HostApplicationServices.WorkingDatabase; var t = (LinetypeTable)db?.LinetypeTableId.Target; return t != null && t.Has(Linetype) ? t[Linetype] : ObjectId.Null; }
            set { if (value.Target is LinetypeTableRecord r) Linetype = r.Name; }
        }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;

        /// <summary>Resets layer, colour and line type to the drawing's current ones (and style for texts and dimensions).</summary>
        public virtual void SetDatabaseDefaults()
        {
            var db = Database ?? HostApplicationServices.WorkingDatabase;
            if (db == null) return;
            _layer = (db.Clayer.Target as LayerTableRecord)?.Name ?? "0";
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = (db.Celtype.Target as LinetypeTableRecord)?.Name ?? "ByLayer";
            LineWeight = LineWeight.ByLayer;
        }
        /// <summary>
        /// The database argument is ignored in this stub: defaults come from the entity's own
        /// drawing or else the working database, while AutoCAD takes them from the drawing passed
        /// in.
        /// </summary>
        public void SetDatabaseDefaults(Database db) => SetDatabaseDefaults();

        internal abstract IEnumerable<Point3d> ExtentPoints();
        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch { return null; } } }

        public abstract void TransformBy(Matrix3d m);
        public Entity GetTransformedCopy(Matrix3d m) { var c = (Entity)Clone(); c.TransformBy(m); return c; }
        public override object Clone() { var c = (Entity)Detached(); c.CloneParts(); return c; }
        internal virtual void CloneParts() { }

        public virtual void Explode(DBObjectCollection result) => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable");
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
        internal void CopyProps(Entity to) { to._layer = _layer; to.Color = Color; to.Linetype = Linetype; to.LineWeight = LineWeight; }
    }

    /// <summary>Curves share one model: a chain of line and arc segments at an elevation; the parameter runs one unit per segment unless a subclass says otherwise.</summary>
    public abstract partial class Curve : Entity
    {
        internal abstract List<Seg> Segs { get; }
        internal virtual double Z => 0;
        public virtual bool Closed { get => false; set { } }
        public virtual Point3d StartPoint { get { var s = Segs; return To3(s.Count == 0 ? default : s[0].A); } set { } }
        public virtual Point3d EndPoint { get { var s = Segs; return To3(s.Count == 0 ? default : s[s.Count - 1].B); } set { } }
        public virtual double StartParam => 0;
        public virtual double EndParam => Segs.Count;
        public virtual double Area => Math.Abs(SegMath.SignedArea(Segs));
        internal Point3d To3(Point2d p) => new Point3d(p.X, p.Y, Z);
        internal static Point2d To2(Point3d p) => new Point2d(p.X, p.Y);

        // parameter -> (segment, fraction); subclasses with other parameterisations override it
        internal virtual (int seg, double f) Locate(double param)
        {
            var segs = Segs; if (segs.Count == 0) return (0, 0);
            int i = (int)Math.Floor(param); if (i >= segs.Count) i = segs.Count - 1; if (i < 0) i = 0;
            return (i, Math.Max(0, Math.Min(1, param - i)));
        }

        public Point3d GetPointAtParameter(double param) { var (i, f) = Locate(param); return To3(Segs[i].At(f)); }
        public double GetDistanceAtParameter(double param)
        {
            var (i, f) = Locate(param); var segs = Segs;
            return segs.Take(i).Sum(s => s.Length) + segs[i].Length * f;
        }

        /// <summary>Offset to the left of the drawing direction for a positive distance, corners joined (lines and polylines); arcs and circles grow.</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var segs = Segs.Select(s => s.Offset(offsetDist)).ToList();
            // join neighbouring offset segments at their mutual intersection (lines) so corners meet
            for (int i = 0; i < segs.Count; i++)
            {
                int j = i + 1;
                if (j == segs.Count) { if (!Closed) break; j = 0; }
                var a = segs[i]; var b = segs[j];
                if (!a.IsArc && !b.IsArc && LineLine(a.A, a.B, b.A, b.B, out var x)) { a.B = x; b.A = x; segs[i] = a; segs[j] = b; }
            }
            var pl = new Polyline();
            for (int i = 0; i < segs.Count; i++) pl.AddVertexAt(i, segs[i].A, segs[i].Bulge, 0, 0);
            if (!Closed && segs.Count > 0) pl.AddVertexAt(segs.Count, segs[segs.Count - 1].B, 0, 0, 0);
            pl.Closed = Closed; pl.Elevation = Z;
            return Single(pl);
        }

        internal DBObjectCollection Single(Curve c)
        {
            CopyProps(c);
            return new DBObjectCollection { c };
        }

        internal static bool LineLine(Point2d a, Point2d b, Point2d c, Point2d d, out Point2d x)
        {
            var r = a.GetVectorTo(b); var s = c.GetVectorTo(d); var den = r.X * s.Y - r.Y * s.X;
            x = default;
            if (Math.Abs(den) < 1e-12) return false;
            var t = ((c.X - a.X) * s.Y - (c.Y - a.Y) * s.X) / den;
            x = new Point2d(a.X + r.X * t, a.Y + r.Y * t);
            return true;
        }

        /// <summary>Intersections of the two curves' segments (lines extend as the mode asks; arcs are sampled).</summary>
        public void IntersectWith(Entity other, Intersect mode, Point3dCollection points, IntPtr thisGsMarker, IntPtr otherGsMarker)
        {
            if (!(other is Curve oc)) return;
            bool extThis = mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth;
            bool extOther = mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth;
            foreach (var a in Pieces(Segs))
                foreach (var b in oc.Pieces(oc.Segs))
                {
                    if (!LineLine(a.A, a.B, b.A, b.B, out var x)) continue;
                    if ((!extThis || !(this is Line)) && !OnPiece(a, x)) continue;
                    if ((!extOther || !(other is Line)) && !OnPiece(b, x)) continue;
                    var p = To3(x);
                    if (!points.Any(q => q.GetDistanceTo(p) < 1e-9)) points.Add(p);
                }
        }
        private IEnumerable<(Point2d A, Point2d B)> Pieces(List<Seg> segs)
        {
            foreach (var s in segs)
            {
                if (!s.IsArc) { yield return (s.A, s.B); continue; }
                var pts = s.Sample(64).ToList();
                for (int i = 0; i + 1 < pts.Count; i++) yield return (pts[i], pts[i + 1]);
            }
        }
        private static bool OnPiece((Point2d A, Point2d B) p, Point2d x)
        {
            var l = p.A.GetDistanceTo(p.B);
            return Math.Abs(p.A.GetDistanceTo(x) + x.GetDistanceTo(p.B) - l) <= 1e-9 * Math.Max(1, l);
        }

        internal override IEnumerable<Point3d> ExtentPoints() => SegMath.Outline(Segs).Select(To3);
    }

    public partial class Line : Curve
    {
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }
        private Point3d _start, _end;
        public override Point3d StartPoint { get => _start; set => _start = value; }
        public override Point3d EndPoint { get => _end; set => _end = value; }
        public double Length => _start.GetDistanceTo(_end);
        internal override double Z => _start.Z;
        internal override List<Seg> Segs => new List<Seg> { new Seg(To2(_start), To2(_end), 0) };
        public override double EndParam => Length;
        internal override (int seg, double f) Locate(double param) => (0, Length == 0 ? 0 : Math.Max(0, Math.Min(1, param / Length)));
        public override double Area => 0;
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { _start, _end };
        public override DBObjectCollection GetOffsetCurves(double offsetDist) { var o = Segs[0].Offset(offsetDist); return Single(new Line(To3(o.A), To3(o.B))); }
        public override void TransformBy(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); }
    }

    public partial class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Thickness { get; set; }
        public override bool Closed => true;
        internal override double Z => Center.Z;
        internal override List<Seg> Segs
        {
            get
            {
                var c = To2(Center); var a = new Point2d(c.X + Radius, c.Y); var b = new Point2d(c.X - Radius, c.Y);
                return new List<Seg> { new Seg(a, b, 1), new Seg(b, a, 1) };
            }
        }
        public override double EndParam => 2 * Math.PI;
        internal override (int seg, double f) Locate(double param) { var t = param / Math.PI; return t >= 1 ? (1, Math.Min(1, t - 1)) : (0, Math.Max(0, t)); }
        public override double Area => Math.PI * Radius * Radius;
        public override DBObjectCollection GetOffsetCurves(double offsetDist) => Single(new Circle(Center, Normal, Math.Max(0, Radius + offsetDist)));
        public override void TransformBy(Matrix3d m) { var p = Center.TransformBy(m); Radius *= m.GetScale(); Center = p; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
    }

    public partial class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { Normal = normal; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        private double _sa, _ea;
        public double StartAngle { get => _sa; set => _sa = Norm(value); }
        public double EndAngle { get => _ea; set => _ea = Norm(value); }
        public double TotalAngle { get { var t = _ea - _sa; return t <= 0 ? t + 2 * Math.PI : t; } }
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        internal override double Z => Center.Z;
        private Point2d P(double a) => new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        internal override List<Seg> Segs => new List<Seg> { new Seg(P(_sa), P(_sa + TotalAngle), Math.Tan(TotalAngle / 4)) };
        public override double StartParam => _sa;
        public override double EndParam => _sa + TotalAngle;
        public override DBObjectCollection GetOffsetCurves(double offsetDist) => Single(new Arc(Center, Math.Max(0, Radius + offsetDist), StartAngle, EndAngle));
        internal override (int seg, double f) Locate(double param) => (0, Math.Max(0, Math.Min(1, (param - _sa) / TotalAngle)));
        public override void TransformBy(Matrix3d m)
        {
            var s = GetPointAtParameter(StartParam).TransformBy(m); var e = GetPointAtParameter(EndParam).TransformBy(m);
            var c = Center.TransformBy(m); Radius *= m.GetScale();
            // a mirroring transform reverses the sweep
            var xa = m.Apply(Vector3d.XAxis); var ya = m.Apply(Vector3d.YAxis); bool mirrored = xa.X * ya.Y - xa.Y * ya.X < 0;
            Center = c;
            var sa = Math.Atan2(s.Y - c.Y, s.X - c.X); var ea = Math.Atan2(e.Y - c.Y, e.X - c.X);
            if (mirrored) { StartAngle = ea; EndAngle = sa; } else { StartAngle = sa; EndAngle = ea; }
        }
    }

    public partial class Polyline : Curve
    {
        internal class Vertex { public Point2d P; public double Bulge, Sw, Ew; }
        internal List<Vertex> Verts = new List<Vertex>();
        private bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => Verts.Count;
        public override bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double ConstantWidth
        {
            get => Verts.Count > 0 && Verts.All(v => v.Sw == Verts[0].Sw && v.Ew == Verts[0].Sw) ? Verts[0].Sw : 0;
            set { foreach (var v in Verts) { v.Sw = value; v.Ew = value; } }
        }
        public bool HasBulges => Verts.Any(v => v.Bulge != 0);
        internal override double Z => Elevation;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            Verts.Insert(index, new Vertex { P = pt, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        public Point2d GetPoint2dAt(int index) => Verts[index].P;
        public Point3d GetPoint3dAt(int index) => To3(Verts[index].P);
        public double GetBulgeAt(int index) => Verts[index].Bulge;
        public double GetStartWidthAt(int index) => Verts[index].Sw;
        public double GetEndWidthAt(int index) => Verts[index].Ew;

        internal override List<Seg> Segs
        {
            get
            {
                var r = new List<Seg>(); int n = Verts.Count;
                for (int i = 0; i + 1 < n; i++) r.Add(new Seg(Verts[i].P, Verts[i + 1].P, Verts[i].Bulge));
                if (_closed && n > 1) r.Add(new Seg(Verts[n - 1].P, Verts[0].P, Verts[n - 1].Bulge));
                return r;
            }
        }
        public override Point3d StartPoint { get => Verts.Count == 0 ? Point3d.Origin : To3(Verts[0].P); set { } }
        public override Point3d EndPoint { get => Verts.Count == 0 ? Point3d.Origin : (_closed ? To3(Verts[0].P) : To3(Verts[Verts.Count - 1].P)); set { } }
        public override double EndParam => _closed ? Verts.Count : Math.Max(0, Verts.Count - 1);
        public override double Area => _closed ? base.Area : 0;
        internal override IEnumerable<Point3d> ExtentPoints() => Verts.Count == 1 ? new[] { To3(Verts[0].P) } : base.ExtentPoints();
        internal override void CloneParts() { Verts = Verts.Select(v => new Vertex { P = v.P, Bulge = v.Bulge, Sw = v.Sw, Ew = v.Ew }).ToList(); }

        public override void TransformBy(Matrix3d m)
        {
            var xa = m.Apply(Vector3d.XAxis); var ya = m.Apply(Vector3d.YAxis); bool mirrored = xa.X * ya.Y - xa.Y * ya.X < 0;
            foreach (var v in Verts)
            {
                var p = new Point3d(v.P.X, v.P.Y, Elevation).TransformBy(m);
                v.P = new Point2d(p.X, p.Y);
                if (mirrored) v.Bulge = -v.Bulge;
            }
            Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        }

        public override void Explode(DBObjectCollection result)
        {
            foreach (var s in Segs)
            {
                Curve c;
                if (!s.IsArc) c = new Line(To3(s.A), To3(s.B));
                else
                {
                    var ctr = s.Center; double a0 = s.StartAngle, a1 = a0 + s.Sweep;
                    c = s.Sweep > 0 ? new Arc(To3(ctr), s.Radius, a0, a1) : new Arc(To3(ctr), s.Radius, a1, a0);
                }
                CopyProps(c);
                result.Add(c);
            }
        }
    }

    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

    /// <summary>A vertex of an old-style polyline: a position.</summary>
    public abstract partial class Vertex : Entity
    {
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);

        /// <summary>The ObjectIds of a polyline's vertices in order, registered in its drawing when first asked for.</summary>
        internal static IEnumerator IdsOf(DBObject owner, IEnumerable<Vertex> vertices)
        {
            foreach (var v in vertices)
            {
                if (owner.Database != null && v.Database == null) { owner.Database.Register(v); v.OwnerId = owner.ObjectId; }
                yield return v.ObjectId;
            }
        }
    }

    public partial class Vertex2d : Vertex
    {
        /// <summary>
        /// Only the position and bulge are kept in this stub; the start and end widths and the
        /// tangent are dropped, while an AutoCAD 2D vertex keeps them.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }
        public double Bulge { get; set; }
    }

    /// <summary>Old-style 2D polyline; enumerating it yields the ObjectIds of its vertices (registered in the drawing).</summary>
    public partial class Polyline2d : Curve, IEnumerable
    {
        internal List<Vertex2d> Vertices = new List<Vertex2d>();
        private bool _closed;
        /// <summary>
        /// The polyline type and the start and end widths are ignored in this stub, so every such
        /// polyline is drawn as a simple one; AutoCAD keeps them and fits or widens the curve
        /// accordingly.
        /// </summary>
        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed, double startWidth, double endWidth, DoubleCollection bulges)
        {
            for (int i = 0; i < vertices.Count; i++) Vertices.Add(new Vertex2d(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0, 0, 0, 0));
            Elevation = elevation; _closed = closed;
        }
        public override bool Closed { get => _closed; set => _closed = value; }
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        internal override double Z => Elevation;
        internal override List<Seg> Segs
        {
            get
            {
                var r = new List<Seg>(); int n = Vertices.Count;
                for (int i = 0; i + 1 < n; i++) r.Add(new Seg(To2(Vertices[i].Position), To2(Vertices[i + 1].Position), Vertices[i].Bulge));
                if (_closed && n > 1) r.Add(new Seg(To2(Vertices[n - 1].Position), To2(Vertices[0].Position), Vertices[n - 1].Bulge));
                return r;
            }
        }
        public IEnumerator GetEnumerator() => Vertex.IdsOf(this, Vertices);
        internal override void CloneParts() { Vertices = Vertices.Select(v => new Vertex2d(v.Position, v.Bulge, 0, 0, 0)).ToList(); }
        public override void TransformBy(Matrix3d m) { foreach (var v in Vertices) v.TransformBy(m); }
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public partial class PolylineVertex3d : Vertex
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
    }

    /// <summary>3D polyline; enumerating it yields the ObjectIds of its vertices (registered in the drawing).</summary>
    public partial class Polyline3d : Curve, IEnumerable
    {
        internal List<PolylineVertex3d> Vertices = new List<PolylineVertex3d>();
        private bool _closed;
        /// <summary>
        /// The polyline type is ignored in this stub, so the vertices are always joined by straight
        /// segments, while AutoCAD can fit a spline through them.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (var p in vertices) Vertices.Add(new PolylineVertex3d(p));
            _closed = closed;
        }
        public override bool Closed { get => _closed; set => _closed = value; }
        internal override List<Seg> Segs
        {
            get
            {
                var r = new List<Seg>(); int n = Vertices.Count;
                for (int i = 0; i + 1 < n; i++) r.Add(new Seg(To2(Vertices[i].Position), To2(Vertices[i + 1].Position), 0));
                if (_closed && n > 1) r.Add(new Seg(To2(Vertices[n - 1].Position), To2(Vertices[0].Position), 0));
                return r;
            }
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Vertices.Select(v => v.Position);
        public IEnumerator GetEnumerator() => Vertex.IdsOf(this, Vertices);
        internal override void CloneParts() { Vertices = Vertices.Select(v => new PolylineVertex3d(v.Position)).ToList(); }
        public override void TransformBy(Matrix3d m) { foreach (var v in Vertices) v.TransformBy(m); }
    }

    /// <summary>Spline through its fit points (Catmull-Rom between them); the parameter runs one unit per span.</summary>
    public partial class Spline : Curve
    {
        internal List<Point3d> Fit = new List<Point3d>();
        private bool _closed;
        /// <summary>
        /// The fit tolerance is ignored in this stub and the curve always passes through every fit
        /// point, while AutoCAD lets it pass within that tolerance of them.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { Fit.AddRange(fitPoints); Degree = Math.Max(1, order - 1); }
        public int Degree { get; set; } = 3;
        public override bool Closed { get => _closed; set => _closed = value; }
        public int NumFitPoints => Fit.Count;
        public Point3d GetFitPointAt(int i) => Fit[i];
        internal override double Z => Fit.Count > 0 ? Fit[0].Z : 0;
        private const int PerSpan = 16;
        internal override List<Seg> Segs
        {
            get
            {
                var pts = Fit.Select(To2).ToList(); if (_closed && pts.Count > 1) pts.Add(pts[0]);
                var r = new List<Seg>();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    Point2d p0 = pts[Math.Max(0, i - 1)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Math.Min(pts.Count - 1, i + 2)];
                    Point2d prev = p1;
                    for (int k = 1; k <= PerSpan; k++)
                    {
                        double t = (double)k / PerSpan, t2 = t * t, t3 = t2 * t;
                        double x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                        double y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                        var q = new Point2d(x, y); r.Add(new Seg(prev, q, 0)); prev = q;
                    }
                }
                return r;
            }
        }
        public override double EndParam => Segs.Count / (double)PerSpan;
        internal override (int seg, double f) Locate(double param) => base.Locate(param * PerSpan);
        internal override void CloneParts() { Fit = new List<Point3d>(Fit); }
        public override void TransformBy(Matrix3d m) { Fit = Fit.Select(p => p.TransformBy(m)).ToList(); }
    }

    /// <summary>Ellipse; the parameter is the eccentric angle, 0 on the major axis.</summary>
    public partial class Ellipse : Curve
    {
        /// <summary>
        /// The normal is ignored in this stub, and the minor axis is always taken about the Z axis,
        /// so the ellipse lies parallel to the XY plane; AutoCAD builds the ellipse in the plane of
        /// the given normal.
        /// </summary>
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { Center = center; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle == startAngle ? startAngle + 2 * Math.PI : endAngle; }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public Vector3d MinorAxis => Vector3d.ZAxis.CrossProduct(MajorAxis) * RadiusRatio;
        public double RadiusRatio { get; set; } = 1;
        public double MajorRadius => MajorAxis.Length;
        public double MinorRadius => MajorAxis.Length * RadiusRatio;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;
        public override bool Closed => Math.Abs(EndAngle - StartAngle - 2 * Math.PI) < 1e-9;
        internal override double Z => Center.Z;
        private const int N = 128;
        private Point2d At(double t) { var p = Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t); return new Point2d(p.X, p.Y); }
        internal override List<Seg> Segs
        {
            get
            {
                var r = new List<Seg>(); double span = EndAngle - StartAngle;
                for (int i = 0; i < N; i++) r.Add(new Seg(At(StartAngle + span * i / N), At(StartAngle + span * (i + 1) / N), 0));
                return r;
            }
        }
        /// <summary>
        /// In this stub the start and end parameters equal StartAngle and EndAngle. In AutoCAD the
        /// angles are measured to the actual end points, so they differ from the parameters
        /// whenever the radius ratio is not 1.
        /// </summary>
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle;
        internal override (int seg, double f) Locate(double param) => base.Locate((param - StartAngle) / (EndAngle - StartAngle) * N);
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); MajorAxis = MajorAxis.TransformBy(m); }
    }
}
