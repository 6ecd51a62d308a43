/*
 * Defines the plain records that carry vector geometry and converts AutoCAD entities into them.
 * VectorEntity is one flat record whose meaningful fields depend on Kind; VectorModels.FromEntity
 * fills it from a Line, lightweight Polyline, Arc, Circle, DBText or MText, keeping only X and Y
 * coordinates. VectorResult bundles entities with calibration and tolerance values, and
 * RenderOptions holds drawing settings whose cleanup defaults match VectorCleanup.CleanupOptions.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Web;
using System.Web.UI.WebControls;
using System.Windows;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Color = Autodesk.AutoCAD.Colors.Color;


namespace RaldaRix
{
    /// <summary>
    /// Only the fields for the current Kind carry data; circles use their own CCx, CCy and CRadius
    /// rather than the arc fields.
    /// </summary>
    public class VectorEntity
    {
        public string Layer { get; set; } = "AI_GEOM";
        public EntityKind Kind { get; set; }

        // Line
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        // Polyline
        public double[][] Vertices { get; set; }
        public bool Closed { get; set; }
        public double[][] FitPoints { get; set; }

        // Arc
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double Radius { get; set; }
        /// <summary>
        /// Angles are in degrees; FromEntity converts from AutoCAD radians, so π/2 becomes 90.
        /// </summary>
        public double StartDeg { get; set; }
        public double EndDeg { get; set; }
        /// <summary>
        /// FromEntity always sets false, as AutoCAD arcs run counterclockwise from start angle to
        /// end angle.
        /// </summary>
        public bool Clockwise { get; set; }

        // Circle
        public double CCx { get; set; }
        public double CCy { get; set; }
        public double CRadius { get; set; }

        // Text
        public string Text { get; set; }
        public double Tx { get; set; }
        public double Ty { get; set; }
        /// <summary>
        /// Applies only when a record doesn't set a height; FromEntity always overwrites it with
        /// the entity's own height.
        /// </summary>
        public double TextHeight { get; set; } = 250;   // default
        public double RotationDeg { get; set; }
        public string TextStyleName { get; set; } = "Standard";
    }



    /// <summary>
    /// Every value is nullable, so an unset value stays distinguishable from zero.
    /// </summary>
    public class CalibrationInfo
    {
        public double? Scale { get; set; }
        public double? ImgAx { get; set; }
        public double? ImgAy { get; set; }
        public double? ImgBx { get; set; }
        public double? ImgBy { get; set; }
        public double? TargetDistance { get; set; }
        public double? RotationDeg { get; set; }
    }

    public class VectorResult
    {
        /// <summary>
        /// Entities and Calibration start non-null, so an empty result still carries an empty array
        /// and a blank calibration.
        /// </summary>
        public VectorEntity[] Entities { get; set; } = Array.Empty<VectorEntity>();
        public CalibrationInfo Calibration { get; set; } = new CalibrationInfo();
        public double? JoinTolerance { get; set; }
        public double? AngleToleranceDeg { get; set; }
        public double? MinSegmentLength { get; set; }
        public double? RequestedStraightenTolerance { get; set; }
        public double? RequestedStrayMarkThreshold { get; set; }
        public double? EffectiveStraightenTolerance { get; set; }
        public double? EffectiveStrayMarkThreshold { get; set; }
        public string InferenceMetaJson { get; set; }
    }

    // ---------- Geometry extraction (AutoCAD) ----------
    public static class VectorModels
    {
        /// <summary>
        /// Type tests run in a fixed order and the first match wins; any other entity type yields
        /// null, so callers have to skip nulls.
        /// </summary>
        public static VectorEntity FromEntity(Entity ent)
        {
            var line = ent as Line;
            if (line != null)
            {
                return new VectorEntity
                {
                    Kind = EntityKind.Line,
                    Layer = line.Layer,
                    X1 = line.StartPoint.X,
                    Y1 = line.StartPoint.Y,
                    X2 = line.EndPoint.X,
                    Y2 = line.EndPoint.Y
                };
            }

            var poly = ent as Polyline;
            if (poly != null)
            {
                var pts = new List<double[]>();
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    // Only vertex positions are read; bulge and width values are not copied.
                    var p = poly.GetPoint2dAt(i);
                    pts.Add(new[] { p.X, p.Y });
                }
                return new VectorEntity
                {
                    Kind = EntityKind.Polyline,
                    Layer = poly.Layer,
                    Vertices = pts.ToArray(),
                    Closed = poly.Closed
                };
            }

            var arc = ent as Arc;
            if (arc != null)
            {
                return new VectorEntity
                {
                    Kind = EntityKind.Arc,
                    Layer = arc.Layer,
                    Cx = arc.Center.X,
                    Cy = arc.Center.Y,
                    Radius = arc.Radius,
                    StartDeg = arc.StartAngle * 180.0 / Math.PI,
                    EndDeg = arc.EndAngle * 180.0 / Math.PI,
                    Clockwise = false
                };
            }

            var circle = ent as Circle;
            if (circle != null)
            {
                return new VectorEntity
                {
                    Kind = EntityKind.Circle,
                    Layer = circle.Layer,
                    CCx = circle.Center.X,
                    CCy = circle.Center.Y,
                    CRadius = circle.Radius
                };
            }

            var txt = ent as DBText;
            if (txt != null)
            {
                return new VectorEntity
                {
                    Kind = EntityKind.Text,
                    Layer = txt.Layer,
                    Text = txt.TextString,
                    Tx = txt.Position.X,
                    Ty = txt.Position.Y,
                    TextHeight = txt.Height,
                    RotationDeg = txt.Rotation * 180.0 / Math.PI,
                    TextStyleName = txt.TextStyleName
                };
            }

            // MText.Text returns the string without its formatting codes, and Location serves as
            // the text position.
            var mtx = ent as MText;
            if (mtx != null)
            {
                return new VectorEntity
                {
                    Kind = EntityKind.Text,
                    Layer = mtx.Layer,
                    Text = mtx.Text,
                    Tx = mtx.Location.X,
                    Ty = mtx.Location.Y,
                    TextHeight = mtx.TextHeight,
                    RotationDeg = mtx.Rotation * 180.0 / Math.PI,
                    TextStyleName = mtx.TextStyleName
                };
            }

            return null; // unsupported
        }
	}

	/// <summary>
	/// Defaults for JoinTolerance, AngleTolDeg, PreferPolylines and MinSegLen equal those of
	/// VectorCleanup.CleanupOptions.
	/// </summary>
	public class RenderOptions
	{
    public double JoinTolerance { get; set; } = 1.0;
    public double AngleTolDeg { get; set; } = 2.0;
    public bool PreferPolylines { get; set; } = true;

    /// <summary>
    /// Zero, used as CleanupOptions.MinSegLen, makes ChainLinesToPolylines skip RemoveTinyEdges.
    /// </summary>
    public double MinSegLen { get; set; } = 0.0;
    /// <summary>
    /// Same value as VectorEntity's default Layer.
    /// </summary>
    public string DefaultLayer { get; set; } = "AI_GEOM";
    public bool UseMText { get; set; } = false;
    public bool ClearTargetLayersBeforeRender { get; set; } = false;
    public int CursorDelayMs { get; set; } = 0;
}

}
