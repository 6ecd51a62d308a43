/*
 * Plain data types for a snapshot of a CAD drawing. The snapshot holds units and matrices in
 * DwgMeta, a list of entities, layer and linetype tables, and block definition names. DwgEntity
 * carries the common fields, and one subclass per geometry kind adds its own coordinates. The file
 * also holds usage and credit figures, the result of a section cut, and per-user learning and
 * model-version records; the learning and model records have explicit JSON property names. None of
 * these types has behaviour beyond default values.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace RaldaRix.Models
{
    /// <summary>
    /// Snapshot of a DWG drawing.
    /// </summary>
    public class DwgSnapshot
    {
        /// <summary>
        /// Every list starts empty rather than null, so a snapshot with no content can be iterated
        /// safely.
        /// </summary>
        public DwgMeta Meta { get; set; } = new DwgMeta();
        public List<DwgEntity> Entities { get; set; } = new List<DwgEntity>();
        public List<DwgLayer> Layers { get; set; } = new List<DwgLayer>();
        public List<DwgLinetype> Linetypes { get; set; } = new List<DwgLinetype>();
        public List<string> BlockDefs { get; set; } = new List<string>();
    }

    public class DwgMeta
    {
        public string Units       { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1.0, meaning lengths are treated as metres until another scale is set.
        /// </summary>
        public double UnitScaleToMeters { get; set; } = 1.0;
        public string InsUnits    { get; set; } = string.Empty;
        public int    EntityCount { get; set; }
        /// <summary>
        /// Kept apart from EntityCount, so skipped and failed entities can be reported separately
        /// from those read.
        /// </summary>
        public int    SkippedCount { get; set; }
        public int    ErrorCount   { get; set; }
        /// <summary>
        /// Both matrices start as sixteen zeros until filled.
        /// </summary>
        public double[] UcsMatrix  { get; set; } = new double[16];
        public double[] WcsMatrix  { get; set; } = new double[16];
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Fields every serialized entity carries; Id is the entity's handle.
    /// </summary>
    public class DwgEntity
    {
        /// <summary>
        /// Holds the entity handle as text.
        /// </summary>
        public string Id        { get; set; } = string.Empty;
        public string Type      { get; set; } = string.Empty;
        public string Layer     { get; set; } = string.Empty;
        public DwgColor Color   { get; set; } = new DwgColor();
        public string Linetype  { get; set; } = string.Empty;
        public double Lineweight { get; set; }
        /// <summary>
        /// 2D box in the order xMin, yMin, xMax, yMax.
        /// </summary>
        public double[] Bbox    { get; set; } = new double[4];
    }

    public class DwgLine : DwgEntity
    {
        /// <summary>
        /// The two endpoints are stored as separate 3D coordinates rather than as arrays.
        /// </summary>
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
    }

    public class DwgArc : DwgEntity
    {
        /// <summary>
        /// Holds the centre, the radius, and the start and end angles, named in degrees.
        /// </summary>
        public double Cx       { get; set; }
        public double Cy       { get; set; }
        public double Cz       { get; set; }
        public double Radius   { get; set; }
        public double StartDeg { get; set; }
        public double EndDeg   { get; set; }
    }

    public class DwgCircle : DwgEntity
    {
        public double Cx        { get; set; }
        public double Cy        { get; set; }
        public double Cz        { get; set; }
        public double Radius    { get; set; }
        /// <summary>
        /// Holds the circle's thickness; DwgArc has no such field.
        /// </summary>
        public double Thickness { get; set; }
    }

    public class DwgHatch : DwgEntity
    {
        public string Pattern { get; set; } = string.Empty;
        /// <summary>
        /// Each loop is a list of points, each point a double array; outer and inner loops are kept
        /// in separate lists.
        /// </summary>
        public List<List<double[]>> OuterLoops { get; set; } = new List<List<double[]>>();
        public List<List<double[]>> InnerLoops { get; set; } = new List<List<double[]>>();
    }

    public class DwgBlockRef : DwgEntity
    {
        /// <summary>
        /// The block transform, sixteen values.
        /// </summary>
        public double[] Transform { get; set; } = new double[16];
        public string Name   { get; set; } = string.Empty;
        /// <summary>
        /// Scales default to 1.0 and rotation to 0, meaning an insert with no scaling or turning.
        /// </summary>
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public double ScaleZ { get; set; } = 1.0;
        public double RotDeg { get; set; }
        /// <summary>
        /// Keyed by attribute name, so each name can appear only once.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }

    public class DwgLinetype
    {
        public string Name { get; set; } = string.Empty;
    }

    public class DwgPolyline : DwgEntity
    {
        public bool Closed     { get; set; }
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        /// <summary>
        /// Vertices and bulge values are kept in two separate lists.
        /// </summary>
        public List<double[]> Vertices { get; set; } = new List<double[]>();
        public List<double> Bulges   { get; set; } = new List<double>();
    }

    public class DwgText : DwgEntity
    {
        public string Content { get; set; } = string.Empty;
        /// <summary>
        /// Starts as three zeros, the origin.
        /// </summary>
        public double[] Position { get; set; } = new double[3];
        public double  Height  { get; set; }
        public double  RotDeg  { get; set; }
        public double  Width   { get; set; }
        /// <summary>
        /// Tells plain text apart from multiline text, which share this one type.
        /// </summary>
        public bool    IsMText { get; set; }
        public string  TextStyle { get; set; } = string.Empty;
    }

    public class DwgSpline : DwgEntity
    {
        public bool Closed   { get; set; }
        public double Tolerance { get; set; }
        public List<double[]> Vertices { get; set; } = new List<double[]>();
    }

    public class DwgDimension : DwgEntity
    {
        public string DimType      { get; set; } = string.Empty;
        public string Text         { get; set; } = string.Empty;
        public List<double[]> Points { get; set; } = new List<double[]>();
        /// <summary>
        /// Holds the measured number apart from the displayed Text, which may differ from it.
        /// </summary>
        public double MeasuredValue { get; set; }
        public double RotDeg     { get; set; }
    }

    public class DwgColor
    {
        /// <summary>
        /// All nullable, so an unset colour index or RGB part stays null instead of reading as 0.
        /// </summary>
        public int? Aci    { get; set; }
        public int? R      { get; set; }
        public int? G      { get; set; }
        public int? B      { get; set; }
        /// <summary>
        /// These flags stand for inherited colour; a colour may set them instead of explicit
        /// values.
        /// </summary>
        public bool IsByLayer { get; set; }
        public bool IsByBlock { get; set; }
    }

    public class DwgLayer
    {
        public string Name       { get; set; } = string.Empty;
        public bool   Frozen     { get; set; }
        /// <summary>
        /// Layers are on by default, and unfrozen and unlocked.
        /// </summary>
        public bool   On         { get; set; } = true;
        public bool   Locked    { get; set; }
        public DwgColor Color    { get; set; } = new DwgColor();
        public string Linetype  { get; set; } = string.Empty;
        public double Lineweight { get; set; }
    }

    /// <summary>
    /// Usage and credit information.
    /// </summary>
    public class UsageInfo
    {
        /// <summary>
        /// Spending figures are doubles and credit counts are integers; both alert strings default
        /// to empty.
        /// </summary>
        public double Spent      { get; set; }
        public double Limit      { get; set; }
        public double Remaining  { get; set; }
        public string Alert      { get; set; } = string.Empty;
        public int    CreditsRemaining { get; set; }
        public int    CreditsCharged   { get; set; }
        public int    CreditsGranted   { get; set; }
        public string CreditAlert      { get; set; } = string.Empty;
    }

    /// <summary>Result of a section cut.</summary>
    public class SectionResult
    {
        public VectorEntity[] Geometry { get; set; } = Array.Empty<VectorEntity>();
        public double[][] Bbox { get; set; } = Array.Empty<double[]>();
        public string[] Warnings { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Starts as success with no error message; the arrays default to empty, never null.
        /// </summary>
        public bool Success { get; set; } = true;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    // ── Learning & Model Management ──

    /// <summary>Per-user learning snapshot.</summary>
    public class UserLearningSnapshot
    {
        [JsonProperty("userId")] public string UserId { get; set; } = string.Empty;
        [JsonProperty("preferences")] public UserPreferences Preferences { get; set; } = new UserPreferences();
        [JsonProperty("corrections")] public List<UserCorrection> Corrections { get; set; } = new List<UserCorrection>();
        [JsonProperty("updatedUtc")] public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// The numeric Version and the string ModelVersion are stored as separate fields.
        /// </summary>
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("modelVersion")] public string ModelVersion { get; set; } = "1.0.0";
    }

    /// <summary>User preferences for AI behavior.</summary>
    public class UserPreferences
    {
        /// <summary>
        /// The defaults apply to any preference missing from stored JSON, since Newtonsoft only
        /// overwrites properties that appear in the input.
        /// </summary>
        [JsonProperty("straightenTolerance")] public double StraightenTolerance { get; set; } = 0.6;
        [JsonProperty("defaultUnits")] public string DefaultUnits { get; set; } = "mm";
        [JsonProperty("preferredLayer")] public string PreferredLayer { get; set; } = "AI_GEOM";
        [JsonProperty("dimStyle")] public string DimStyle { get; set; } = "Standard";
        [JsonProperty("preferPolylines")] public bool PreferPolylines { get; set; } = true;
        [JsonProperty("joinTolerance")] public double JoinTolerance { get; set; } = 1.0;
        [JsonProperty("angleTolerance")] public double AngleTolerance { get; set; } = 2.0;
        /// <summary>
        /// With Newtonsoft, values read into object come back as JSON tokens or primitives, so
        /// integers become Int64.
        /// </summary>
        [JsonProperty("workflowPreferences")] public Dictionary<string, object> WorkflowPreferences { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>A single user correction to an AI-generated action.</summary>
    public class UserCorrection
    {
        [JsonProperty("timestamp")] public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        [JsonProperty("operationType")] public string OperationType { get; set; } = string.Empty;
        [JsonProperty("correctionType")] public string CorrectionType { get; set; } = string.Empty;
        [JsonProperty("originalValue")] public string OriginalValue { get; set; } = string.Empty;
        [JsonProperty("correctedValue")] public string CorrectedValue { get; set; } = string.Empty;
        /// <summary>
        /// Free-form key/value context saved with each correction.
        /// </summary>
        [JsonProperty("context")] public Dictionary<string, object> Context { get; set; } = new Dictionary<string, object>();
        [JsonProperty("sessionId")] public string SessionId { get; set; } = string.Empty;
    }

    /// <summary>A learning telemetry event.</summary>
    public class LearningEvent
    {
        [JsonProperty("userId")] public string UserId { get; set; } = string.Empty;
        [JsonProperty("sessionId")] public string SessionId { get; set; } = string.Empty;
        [JsonProperty("eventType")] public string EventType { get; set; } = string.Empty;
        [JsonProperty("timestamp")] public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Free-form extra data for each event; values read back into object are typed as
        /// Newtonsoft decides.
        /// </summary>
        [JsonProperty("metadata")] public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>Model version metadata.</summary>
    public class ModelVersionInfo
    {
        [JsonProperty("version")] public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Stored as a long, so sizes above the Int32 limit fit.
        /// </summary>
        [JsonProperty("sizeBytes")] public long SizeBytes { get; set; }
        [JsonProperty("downloadUrl")] public string DownloadUrl { get; set; } = string.Empty;
        [JsonProperty("checksum")] public string Checksum { get; set; } = string.Empty;
        [JsonProperty("releaseNotes")] public string ReleaseNotes { get; set; } = string.Empty;
        /// <summary>
        /// Releases count as stable unless the data says otherwise.
        /// </summary>
        [JsonProperty("isStable")] public bool IsStable { get; set; } = true;
    }
}
