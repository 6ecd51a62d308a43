/*
 * Plain data for recognised plan elements and text labels. The edit code matches elements by Id,
 * accepts only Confidence "high", and links doors and windows to a wall through HostId.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    public sealed class AgentPlanElement
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// New elements start at "low" confidence.
        /// </summary>
        public string Confidence { get; set; } = "low";
        public List<string> Handles { get; set; } = new List<string>();
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Size { get; set; }
        public string HostId { get; set; }
        public Point3d CenterStart { get; set; }
        public Point3d CenterEnd { get; set; }
        public double ThicknessDrawing { get; set; }
        public bool InBlock { get; set; }
    }

    public sealed class AgentLabel
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Text { get; set; } = "";
    }
}
