/*
 * Defines the JSON shapes exchanged with a geometry server: the entity list returned by
 * vectorization, and request/response pairs for double-line walls, room dimensions, area labels,
 * room names and column center lines. Most requests carry drawing geometry as a ServerEntity list,
 * plus an options object and metadata; the center-line request sends column candidates instead.
 * Responses return entities, placement instructions or grid lines, often with room boundaries and
 * free-form diagnostics. ServerEntity and ServerPoint2 are shared by several endpoints, so
 * changing their fields changes every payload that uses them. Classes with JsonProperty attributes
 * use the key named there; the first three classes use their property names directly as keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RaldaRix.Services
{
    /// <summary>Result payload for vectorization.</summary>
    public class ServerVectorResult
    {
        /// <summary>
        /// Has no initializer, so it stays null when the response has no "canvas" key; entities, by
        /// contrast, starts as an empty list and can be iterated without a null check.
        /// </summary>
        public ServerCanvas canvas { get; set; }
        public List<ServerEntity> entities { get; set; } = new List<ServerEntity>();
        
        // Additional inference metadata returned by the server
        public JObject inference_meta { get; set; }
    }

    /// <summary>
    /// Width and height are plain doubles, so a missing key deserializes to 0 rather than null.
    /// </summary>
    public class ServerCanvas
    {
        public double width  { get; set; }
        public double height { get; set; }
    }

    /// <summary>
    /// Every field the server can return for a single entity.
    /// All fields that are absent in the server response are null.
    /// </summary>
    public class ServerEntity
    {
        // ── Common ──────────────────────────────────────────────
        public string type  { get; set; }
        /// <summary>
        /// This class has no JsonProperty attributes, so the lower-case property names are the wire
        /// keys themselves; renaming any property here changes the JSON that is read and written.
        /// </summary>
        public string layer { get; set; }

        // ── line ─────────────────────────────────────────────────
        public double? x1 { get; set; }
        /// <summary>
        /// Coordinates are nullable, so an absent key stays null instead of 0; a point at the
        /// origin gives 0, which callers can tell apart from a missing value.
        /// </summary>
        public double? y1 { get; set; }
        public double? x2 { get; set; }
        public double? y2 { get; set; }

        // ── polylines / hatch / spline ────────────────────────────
        public List<List<double>> vertices   { get; set; }   // [[x,y], ...] in server coords
        /// <summary>
        /// Inner lists are read by position, and nothing here requires exactly two entries; a point
        /// sent as [x] or [x, y, z] deserializes unchanged.
        /// </summary>
        public List<List<double>> fit_points { get; set; }   // [[x,y], ...] for spline fit control points

        // ── polyline only ─────────────────────────────────────────
        public bool? closed { get; set; }

        // ── circle / arc ─────────────────────────────────────────
        public double? cx      { get; set; }
        public double? cy      { get; set; }
        /// <summary>
        /// Like every geometric field in this class, radius stays null unless a value is present in
        /// the JSON.
        /// </summary>
        public double? radius  { get; set; }
        public double? startDeg { get; set; }   // arc start angle (degrees)
        public double? endDeg   { get; set; }   // arc end   angle (degrees)

        // ── text ──────────────────────────────────────────────────
        public string  text        { get; set; }
        public double? tx          { get; set; }
        public double? ty          { get; set; }
        public double? textHeight  { get; set; }
        public double? rotationDeg { get; set; }
    }

    // ─────────────────────────────────────────────────────────────
    // Double-Line Wall DTOs
    // ─────────────────────────────────────────────────────────────

    /// <summary>Full request body for the double-line solver.</summary>
    public class DoubleLinePlanRequestDto
    {
        /// <summary>
        /// The same entity list is sent under "geometry" here but under "entities" in the room
        /// requests, so each endpoint has its own key.
        /// </summary>
        [JsonProperty("geometry")]
        public List<ServerEntity> Geometry { get; set; } = new List<ServerEntity>();

        /// <summary>
        /// Options and Metadata are created with their defaults, so a request that only fills
        /// Geometry still serializes a complete body.
        /// </summary>
        [JsonProperty("options")]
        public DoubleLineOptionsDto Options { get; set; } = new DoubleLineOptionsDto();

        [JsonProperty("metadata")]
        public DoubleLineMetadataDto Metadata { get; set; } = new DoubleLineMetadataDto();
    }

    /// <summary>Conversion parameters consumed by the double-line solver.</summary>
    public class DoubleLineOptionsDto
    {
        /// <summary>
        /// Neither thickness has an initializer, so both are sent as 0 unless the caller sets them.
        /// </summary>
        [JsonProperty("exteriorThickness")]
        public double ExteriorThickness { get; set; }

        [JsonProperty("interiorThickness")]
        public double InteriorThickness { get; set; }

        /// <summary>
        /// Defaults to 0, like the thicknesses, because there is no initializer.
        /// </summary>
        [JsonProperty("orthogonalizeDegrees")]
        public double OrthogonalizeDegrees { get; set; }

        [JsonProperty("includeInteriorRoomLoops")]
        public bool IncludeInteriorRoomLoops { get; set; }

        /// <summary>
        /// Sent as a free string with the default "CenterLine"; nothing in this class checks the
        /// value.
        /// </summary>
        [JsonProperty("alignmentMode")]
        public string AlignmentMode { get; set; } = "CenterLine";

        [JsonProperty("targetLayer")]
        public string TargetLayer { get; set; } = "AI_WALLS_DOUBLE";

        [JsonProperty("useSelectedGeometry")]
        public bool UseSelectedGeometry { get; set; } = true;

        [JsonProperty("useJunctionCenteredGeometry")]
        public bool UseJunctionCenteredGeometry { get; set; } = true;

        /// <summary>
        /// Defaults to 0.001 when the caller leaves it unset.
        /// </summary>
        [JsonProperty("tessellationChordTolerance")]
        public double TessellationChordTolerance { get; set; } = 0.001;
    }

    /// <summary>Request metadata forwarded to the solver for traceability.</summary>
    public class DoubleLineMetadataDto
    {
        [JsonProperty("units")]
        public string Units { get; set; } = "drawing";

        [JsonProperty("pluginVersion")]
        public string PluginVersion { get; set; } = "1.0.0";

        /// <summary>
        /// Each new instance gets its own GUID in "N" format: 32 hex digits with no hyphens.
        /// Reusing one metadata object therefore sends the same id again, while building a new one
        /// gives a new id.
        /// </summary>
        [JsonProperty("requestId")]
        public string RequestId { get; set; } = System.Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Response of a double-line solver request, carrying either a job id
    /// with its status or the completed result.
    /// </summary>
    public class ServerDoubleLinePlanResponse
    {
        /// <summary>
        /// After deserialization, keys missing from the response keep these defaults, so a body
        /// without "mode" or "status" reads as mode "sync" and status "queued".
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "sync";

        /// <summary>
        /// Stays null when the response carries no job id.
        /// </summary>
        [JsonProperty("job_id")]
        public string JobId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; } = "queued";

        /// <summary>
        /// Stays null until the response includes a "result" object.
        /// </summary>
        [JsonProperty("result")]
        public ServerDoubleLineResult Result { get; set; }
    }

    /// <summary>
    /// Status of a queued double-line solver job.
    /// </summary>
    public class ServerDoubleLineJobStatus
    {
        [JsonProperty("job_id")]
        public string JobId { get; set; }

        /// <summary>
        /// A status body that omits "status" still reads as "queued" because of this initializer.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; } = "queued";

        [JsonProperty("result")]
        public ServerDoubleLineResult Result { get; set; }

        /// <summary>
        /// Error and Result have no initializers and stay null unless present in the JSON.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>Payload inside a completed double-line solver response.</summary>
    public class ServerDoubleLineResult
    {
        /// <summary>
        /// Keeps the "doubleline-v1" default if the response omits the key.
        /// </summary>
        [JsonProperty("solverVersion")]
        public string SolverVersion { get; set; } = "doubleline-v1";

        /// <summary>
        /// Returned walls reuse ServerEntity, so output geometry has the same shape as the geometry
        /// sent in the request.
        /// </summary>
        [JsonProperty("entities")]
        public List<ServerEntity> Entities { get; set; } = new List<ServerEntity>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Kept as an unparsed JSON object; it is null when the key is absent.
        /// </summary>
        [JsonProperty("diagnostics")]
        public JObject Diagnostics { get; set; }
    }

    /// <summary>Represents the version and build metadata of the API.</summary>
    public class ApiVersionInfo
    {
        /// <summary>
        /// All four fields default to "unknown", so a partial version response still yields
        /// non-null strings.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "unknown";

        [JsonProperty("build_time")]
        public string BuildTime { get; set; } = "unknown";

        [JsonProperty("git_commit")]
        public string GitCommit { get; set; } = "unknown";

        [JsonProperty("image_tag")]
        public string ImageTag { get; set; } = "unknown";
    }

    // ── Room dimensioning ────────────────────────────────────

    public class RoomDimensionsRequestDto
    {
        [JsonProperty("entities")]
        public List<ServerEntity> Entities { get; set; } = new List<ServerEntity>();

        [JsonProperty("options")]
        public RoomDimensionsOptionsDto Options { get; set; } = new RoomDimensionsOptionsDto();

        /// <summary>
        /// The metadata is an untyped dictionary, unlike the typed DoubleLineMetadataDto; each
        /// value is serialized according to its runtime type.
        /// </summary>
        [JsonProperty("metadata")]
        public System.Collections.Generic.Dictionary<string, object> Metadata { get; set; } = new System.Collections.Generic.Dictionary<string, object>();
    }

    public class RoomDimensionsOptionsDto
    {
        /// <summary>
        /// An empty UnitsSuffix is sent as "" rather than omitted.
        /// </summary>
        [JsonProperty("textHeight")]         public double TextHeight    { get; set; } = 2.5;
        [JsonProperty("offset")]             public double Offset        { get; set; } = 15.0;
        [JsonProperty("unitsSuffix")]        public string UnitsSuffix   { get; set; } = "";
        [JsonProperty("gapTolerance")]       public double GapTolerance  { get; set; } = 0.05;
        /// <summary>
        /// MinRoomArea 2.0 and MaxAspectRatio 8.0 are also the defaults in AreaLabelsOptionsDto and
        /// RoomNamesOptionsDto.
        /// </summary>
        [JsonProperty("minRoomArea")]        public double MinRoomArea   { get; set; } = 2.0;
        [JsonProperty("maxAspectRatio")]     public double MaxAspectRatio { get; set; } = 8.0;
    }

    public class ServerRoomDimensionsResponse
    {
        /// <summary>
        /// Success has no initializer, so a response without "success" reads as false.
        /// </summary>
        [JsonProperty("success")]     public bool Success  { get; set; }
        [JsonProperty("diagnostics")] public Newtonsoft.Json.Linq.JObject Diagnostics { get; set; }
        [JsonProperty("dimensions")]
        public List<ServerRoomDimensionInstruction> Dimensions { get; set; } = new List<ServerRoomDimensionInstruction>();
        [JsonProperty("rooms")]
        public List<ServerRoomBoundary> Rooms { get; set; } = new List<ServerRoomBoundary>();
        /// <summary>
        /// Message defaults to "", and the lists default to empty, so only Diagnostics can be null
        /// after deserializing a sparse body.
        /// </summary>
        [JsonProperty("message")]     public string Message   { get; set; } = "";
    }

    // ── Room area text ───────────────────────────────────────

    public class AreaLabelsRequestDto
    {
        [JsonProperty("entities")]
        public List<ServerEntity> Entities { get; set; } = new List<ServerEntity>();

        [JsonProperty("options")]
        public AreaLabelsOptionsDto Options { get; set; } = new AreaLabelsOptionsDto();

        [JsonProperty("metadata")]
        public System.Collections.Generic.Dictionary<string, object> Metadata { get; set; } = new System.Collections.Generic.Dictionary<string, object>();
    }

    public class AreaLabelsOptionsDto
    {
        [JsonProperty("textHeight")]     public double TextHeight   { get; set; } = 2.5;
        [JsonProperty("units")]          public string Units        { get; set; } = "sq.m";
        /// <summary>
        /// The default of 1.0 leaves the factor neutral if the caller does not set it.
        /// </summary>
        [JsonProperty("areaFactor")]     public double AreaFactor   { get; set; } = 1.0;
        [JsonProperty("layer")]          public string Layer        { get; set; } = "AI_AREA";
        [JsonProperty("minRoomArea")]    public double MinRoomArea  { get; set; } = 2.0;
        [JsonProperty("maxAspectRatio")] public double MaxAspectRatio { get; set; } = 8.0;
    }

    public class ServerAreaLabelsResponse
    {
        /// <summary>
        /// Follows the same pattern as the dimensions response: Success is false when absent, the
        /// lists are empty and Message is "".
        /// </summary>
        [JsonProperty("success")]     public bool Success  { get; set; }
        [JsonProperty("diagnostics")] public Newtonsoft.Json.Linq.JObject Diagnostics { get; set; }
        [JsonProperty("labels")]
        public List<ServerAreaLabelInstruction> Labels { get; set; } = new List<ServerAreaLabelInstruction>();
        [JsonProperty("rooms")]
        public List<ServerRoomBoundary> Rooms { get; set; } = new List<ServerRoomBoundary>();
        [JsonProperty("message")]     public string Message   { get; set; } = "";
    }

    // ── Room name text labels ────────────────────────────────

    public class RoomNamesRequestDto
    {
        [JsonProperty("entities")]
        public List<ServerEntity> Entities { get; set; } = new List<ServerEntity>();

        [JsonProperty("options")]
        public RoomNamesOptionsDto Options { get; set; } = new RoomNamesOptionsDto();

        [JsonProperty("metadata")]
        public System.Collections.Generic.Dictionary<string, object> Metadata { get; set; } = new System.Collections.Generic.Dictionary<string, object>();
    }

    public class RoomNamesOptionsDto
    {
        [JsonProperty("textHeight")]     public double TextHeight      { get; set; } = 2.5;
        /// <summary>
        /// "Room" is also the default Text of ServerRoomNameInstruction, so a label without text
        /// reads the same as the placeholder default.
        /// </summary>
        [JsonProperty("placeholderText")] public string PlaceholderText { get; set; } = "Room";
        [JsonProperty("layer")]          public string Layer           { get; set; } = "AI_TEXT";
        [JsonProperty("minRoomArea")]    public double MinRoomArea     { get; set; } = 2.0;
        [JsonProperty("maxAspectRatio")] public double MaxAspectRatio  { get; set; } = 8.0;
    }

    public class ServerRoomNamesResponse
    {
        [JsonProperty("success")]     public bool Success  { get; set; }
        [JsonProperty("diagnostics")] public Newtonsoft.Json.Linq.JObject Diagnostics { get; set; }
        [JsonProperty("labels")]
        public List<ServerRoomNameInstruction> Labels { get; set; } = new List<ServerRoomNameInstruction>();
        [JsonProperty("rooms")]
        public List<ServerRoomBoundary> Rooms { get; set; } = new List<ServerRoomBoundary>();
        [JsonProperty("message")]     public string Message   { get; set; } = "";
    }

    // ── Column center-line solver ────────────────────────────

    public class CenterLinePlanRequestDto
    {
        /// <summary>
        /// The center-line request sends column candidates instead of ServerEntity geometry, under
        /// the "columns" key.
        /// </summary>
        [JsonProperty("columns")]
        public List<CenterLineColumnCandidateDto> Columns { get; set; } = new List<CenterLineColumnCandidateDto>();

        [JsonProperty("options")]
        public CenterLineOptionsDto Options { get; set; } = new CenterLineOptionsDto();

        [JsonProperty("metadata")]
        public System.Collections.Generic.Dictionary<string, object> Metadata { get; set; } = new System.Collections.Generic.Dictionary<string, object>();
    }

    public class CenterLineColumnCandidateDto
    {
        /// <summary>
        /// Each candidate carries a centroid plus an axis-aligned bounding box given by MinX, MinY,
        /// MaxX and MaxY. All of these default to 0 when unset.
        /// </summary>
        [JsonProperty("centroidX")]  public double CentroidX  { get; set; }
        [JsonProperty("centroidY")]  public double CentroidY  { get; set; }
        [JsonProperty("minX")]       public double MinX       { get; set; }
        [JsonProperty("minY")]       public double MinY       { get; set; }
        [JsonProperty("maxX")]       public double MaxX       { get; set; }
        [JsonProperty("maxY")]       public double MaxY       { get; set; }
        [JsonProperty("entityType")] public string EntityType { get; set; } = "unknown";
        /// <summary>
        /// Defaults to "COLUMNS", the same default as CenterLineOptionsDto.ColumnLayer.
        /// </summary>
        [JsonProperty("layer")]      public string Layer      { get; set; } = "COLUMNS";
    }

    public class CenterLineOptionsDto
    {
        [JsonProperty("textHeight")]  public double TextHeight  { get; set; } = 2.5;
        [JsonProperty("columnLayer")] public string ColumnLayer { get; set; } = "COLUMNS";
    }

    public class ServerCenterLineGridLineDto
    {
        /// <summary>
        /// The line runs from (X1, Y1) to (X2, Y2), and IsHorizontal records its orientation as a
        /// flag; a missing key reads as 0 or false.
        /// </summary>
        [JsonProperty("x1")]          public double                    X1          { get; set; }
        [JsonProperty("y1")]          public double                    Y1          { get; set; }
        [JsonProperty("x2")]          public double                    X2          { get; set; }
        [JsonProperty("y2")]          public double                    Y2          { get; set; }
        [JsonProperty("axisValue")]   public double                    AxisValue   { get; set; }
        [JsonProperty("isHorizontal")] public bool                     IsHorizontal { get; set; }
        /// <summary>
        /// Starts empty, so a grid line without "hits" still has an iterable list.
        /// </summary>
        [JsonProperty("hits")]        public List<ServerPoint2>        Hits        { get; set; } = new List<ServerPoint2>();
    }

    public class ServerCenterLinePlanResponse
    {
        [JsonProperty("success")]      public bool                            Success      { get; set; }
        [JsonProperty("diagnostics")]  public Newtonsoft.Json.Linq.JObject   Diagnostics  { get; set; }
        /// <summary>
        /// Horizontal and vertical grid lines arrive in separate lists, and each list defaults to
        /// empty.
        /// </summary>
        [JsonProperty("horizontals")]  public List<ServerCenterLineGridLineDto> Horizontals { get; set; } = new List<ServerCenterLineGridLineDto>();
        [JsonProperty("verticals")]    public List<ServerCenterLineGridLineDto> Verticals   { get; set; } = new List<ServerCenterLineGridLineDto>();
        [JsonProperty("message")]      public string                           Message      { get; set; } = "";
    }

    // ── Shared response sub-models ────────────────────────────

    public class ServerRoomNameInstruction
    {
        [JsonProperty("roomId")]   public string       RoomId   { get; set; } = "";
        [JsonProperty("text")]     public string       Text     { get; set; } = "Room";
        /// <summary>
        /// Position starts as a new ServerPoint2, so a label with no "position" key reads as (0, 0)
        /// rather than null.
        /// </summary>
        [JsonProperty("position")] public ServerPoint2 Position { get; set; } = new ServerPoint2();
        [JsonProperty("layer")]    public string       Layer    { get; set; } = "AI_TEXT";
    }

    public class ServerAreaLabelInstruction
    {
        [JsonProperty("roomId")]        public string       RoomId        { get; set; } = "";
        [JsonProperty("text")]          public string       Text          { get; set; } = "";
        [JsonProperty("position")]      public ServerPoint2 Position      { get; set; } = new ServerPoint2();
        /// <summary>
        /// Area and ConvertedArea are separate doubles taken as sent; nothing here derives one from
        /// the other.
        /// </summary>
        [JsonProperty("area")]          public double       Area          { get; set; }
        [JsonProperty("convertedArea")] public double       ConvertedArea { get; set; }
        [JsonProperty("units")]         public string       Units         { get; set; } = "";
        [JsonProperty("layer")]         public string       Layer         { get; set; } = "AI_AREA";
    }

    public class ServerRoomDimensionInstruction
    {
        [JsonProperty("roomId")]         public string       RoomId          { get; set; } = "";
        [JsonProperty("orientation")]    public string       Orientation     { get; set; } = "";
        [JsonProperty("xLine1")]         public ServerPoint2 XLine1          { get; set; } = new ServerPoint2();
        [JsonProperty("xLine2")]         public ServerPoint2 XLine2          { get; set; } = new ServerPoint2();
        [JsonProperty("dimLinePoint")]   public ServerPoint2 DimLinePoint    { get; set; } = new ServerPoint2();
        [JsonProperty("measuredLength")] public double       MeasuredLength  { get; set; }
        /// <summary>
        /// Unlike the other strings in this class, DimensionText has no initializer, so it stays
        /// null when the key is absent.
        /// </summary>
        [JsonProperty("dimensionText")]  public string       DimensionText   { get; set; }
        [JsonProperty("unitsSuffix")]    public string       UnitsSuffix     { get; set; } = "";
    }

    /// <summary>
    /// Output – the vertices, centroid, area and axis angle of one room boundary.
    /// </summary>
    public class ServerRoomBoundary
    {
        [JsonProperty("roomId")]   public string           RoomId    { get; set; } = "";
        /// <summary>
        /// Vertices are objects with named x and y keys here, whereas ServerEntity.vertices uses
        /// positional [x, y] arrays.
        /// </summary>
        [JsonProperty("vertices")] public List<ServerPoint2> Vertices { get; set; } = new List<ServerPoint2>();
        [JsonProperty("centroid")] public ServerPoint2      Centroid  { get; set; } = new ServerPoint2();
        [JsonProperty("area")]     public double            Area      { get; set; }
        /// <summary>
        /// AxisAngle is a plain double that is 0 when the key is absent.
        /// </summary>
        [JsonProperty("axisAngle")] public double           AxisAngle { get; set; }
    }

    public class ServerPoint2
    {
        /// <summary>
        /// Both coordinates default to 0, which is the value that every default-constructed point
        /// in the instruction and boundary classes carries.
        /// </summary>
        [JsonProperty("x")] public double X { get; set; }
        [JsonProperty("y")] public double Y { get; set; }
    }
}
