/*
 * Plain data holders with no logic. GridLine pairs a Line with an orientation flag, an axis value,
 * start and end face flags and a Hits list that starts empty, so points can be added without a
 * null check. ColumnPlacement holds a centroid and an axis-aligned min/max box.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    public class GridLine
    {
        public Line Line { get; set; }
        public bool IsHorizontal { get; set; }
        public double AxisValue { get; set; }
        public List<Point3d> Hits { get; set; } = new List<Point3d>();
        public bool IsStartFace { get; set; }
        public bool IsEndFace { get; set; }
    }

    public sealed class ColumnPlacement
    {
        public double CentroidX { get; set; }
        public double CentroidY { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }
}
