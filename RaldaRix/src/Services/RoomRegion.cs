/*
 * Data holders for a detected room: boundary polyline, centroid, area, principal axes and the wall
 * openings along its edges, with no logic of their own.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    public class RoomRegion
    {
        public Polyline Boundary { get; set; }
        public Point3d Centroid { get; set; }
        public double Area { get; set; }

        // Major and minor axis vectors
        public Vector2d MajorAxis { get; set; }
        public Vector2d MinorAxis { get; set; }
        public double AxisAngle { get; set; }

        // Wall opening gaps
        public List<OpeningSpan> Openings { get; set; } = new List<OpeningSpan>();
    }

    public class OpeningSpan
    {
        public int EdgeIndex { get; set; }
        public double StartParam { get; set; }
        public double EndParam { get; set; }
        public string Type { get; set; } = "opening";
    }
}
