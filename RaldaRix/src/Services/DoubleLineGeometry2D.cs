/*
 * Small XY-plane helpers for offsetting wall centerlines: a 2D cross product, the intersection of
 * two infinite lines, and perpendicular offsets to the left. The Z parts of directions are
 * ignored, and resulting points keep the Z of their base point.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    internal static class DoubleLineGeometry2D
    {
        public static double Cross2D(Vector3d a, Vector3d b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// Solves p1 + t·d1 = p2 + s·d2 for t with cross products. Example: p1 = (0,0), d1 = (1,0),
        /// p2 = (2,1) and d2 = (0,1) give denom = 1 and t = cross((2,1),(0,1)) = 2, so the hit is
        /// (2,0). When the directions are parallel within parallelEps, it returns false and leaves
        /// the origin as the result.
        /// </summary>
        public static bool TryIntersectFullLines(
            Point3d p1,
            Vector3d d1,
            Point3d p2,
            Vector3d d2,
            out Point3d intersection,
            double parallelEps = 1e-10)
        {
            intersection = Point3d.Origin;
            double denom = Cross2D(d1, d2);
            if (Math.Abs(denom) < parallelEps)
                return false;

            double t = Cross2D(p2 - p1, d2) / denom;
            intersection = new Point3d(
                p1.X + d1.X * t,
                p1.Y + d1.Y * t,
                p1.Z);
            return true;
        }

        /// <summary>
        /// leftChain picks the left side (+1) or the right side (−1) of the tangent, at distance
        /// halfThickness.
        /// </summary>
        public static Point3d FallbackOffsetPointAtNode(Point3d node, Vector3d unitTangent, double halfThickness, bool leftChain)
        {
            Vector3d left = UnitPerpendicularLeft(unitTangent);
            double sign = leftChain ? 1.0 : -1.0;
            Vector3d offset = left * (halfThickness * sign);
            return new Point3d(node.X + offset.X, node.Y + offset.Y, node.Z);
        }

        /// <summary>
        /// Rotates the tangent 90° counter-clockwise in XY. A tangent of near-zero length returns
        /// the X axis instead.
        /// </summary>
        public static Vector3d UnitPerpendicularLeft(Vector3d unitTangent)
        {
            if (unitTangent.LengthSqrd < 1e-20)
                return Vector3d.XAxis;
            Vector3d u = unitTangent.GetNormal();
            return new Vector3d(-u.Y, u.X, 0.0).GetNormal();
        }
    }
}
