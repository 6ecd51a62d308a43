// Stand-in for the AutoCAD .NET API: the shared 2D segment math (lines and circular arcs at an
// elevation) behind the curve entities' parameters, lengths and offsets.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A line (Bulge == 0) or a circular arc from A to B; arcs sweep counter-clockwise for a positive bulge.</summary>
    internal struct Seg
    {
        public Point2d A, B;
        public double Bulge;
        public Seg(Point2d a, Point2d b, double bulge) { A = a; B = b; Bulge = bulge; }

        public bool IsArc => Math.Abs(Bulge) > 1e-12;
        public double Sweep => 4 * Math.Atan(Bulge);
        public double Chord => A.GetDistanceTo(B);
        public double Radius => Chord / (2 * Math.Abs(Math.Sin(Sweep / 2)));
        public Point2d Center
        {
            get
            {
                var mid = new Point2d((A.X + B.X) / 2, (A.Y + B.Y) / 2);
                var d = A.GetVectorTo(B);
                var h = (1 - Bulge * Bulge) / (4 * Bulge); // signed distance from chord midpoint, in chord units
                return new Point2d(mid.X - d.Y * h, mid.Y + d.X * h);
            }
        }
        public double StartAngle => Math.Atan2(A.Y - Center.Y, A.X - Center.X);
        public double Length => IsArc ? Radius * Math.Abs(Sweep) : Chord;

        /// <summary>Point at a fraction 0..1 along the segment.</summary>
        public Point2d At(double f)
        {
            if (!IsArc) return new Point2d(A.X + (B.X - A.X) * f, A.Y + (B.Y - A.Y) * f);
            var c = Center; var r = Radius; var a = StartAngle + Sweep * f;
            return new Point2d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        /// <summary>The segment offset to the left of its direction by d (negative: right).</summary>
        public Seg Offset(double d)
        {
            if (!IsArc)
            {
                var n = A.GetVectorTo(B).GetNormal().GetPerpendicularVector() * d;
                return new Seg(A + n, B + n, 0);
            }
            var c = Center; var r = Radius;
            // left of a counter-clockwise arc is towards the centre
            var nr = Sweep > 0 ? r - d : r + d;
            if (nr <= 1e-12) return new Seg(c, c, 0);
            Point2d Scale(Point2d p) => new Point2d(c.X + (p.X - c.X) * nr / r, c.Y + (p.Y - c.Y) * nr / r);
            return new Seg(Scale(A), Scale(B), Bulge);
        }

        public IEnumerable<Point2d> Sample(int n)
        {
            for (int i = 0; i <= n; i++) yield return At((double)i / n);
        }
    }

    internal static class SegMath
    {
        /// <summary>Shoelace area with the arc segments' circular parts (signed: counter-clockwise positive).</summary>
        public static double SignedArea(IList<Seg> segs)
        {
            double a = 0;
            foreach (var s in segs)
            {
                a += (s.A.X * s.B.Y - s.B.X * s.A.Y) / 2;
                if (s.IsArc)
                {
                    var r = s.Radius; var th = Math.Abs(s.Sweep);
                    a += Math.Sign(s.Sweep) * r * r * (th - Math.Sin(th)) / 2;
                }
            }
            return a;
        }

        public static IEnumerable<Point2d> Outline(IList<Seg> segs)
        {
            foreach (var s in segs)
                foreach (var p in s.Sample(s.IsArc ? 32 : 1)) yield return p;
        }
    }
}
