// Temporary declarations (issue 2, item 7): names that later issues write, with exactly the members
// their callers use and bodies that throw NotImplementedException naming the issue. Each block is
// deleted when its issue writes the real name; none may remain when that issue is resolved.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RaldaRix.Models;
using RaldaRix.Services;

// ---------------------------------------------------------------- issue 5
namespace RaldaRix.Services
{
    public static class Units
    {
        public enum AreaUnits { SquareMeters, SquareFeet, SquareYards, SquareCentimeters, SquareMillimeters, SquareInches, ModelUnitsSquared }
        public static double AreaFactor(Database db, AreaUnits units) => throw new NotImplementedException("issue 5");
        public static double LengthUnitToMeters(UnitsValue units) => throw new NotImplementedException("issue 5");
    }

    public static class TextPlacement
    {
        public static int ApplyServerRoomNames(Editor ed, Database db, List<ServerRoomNameInstruction> labels, double textHeight, string layer) => throw new NotImplementedException("issue 5");
    }

    public static class AreaLabeler
    {
        public static int ApplyServerAreaLabels(Editor ed, Database db, List<ServerAreaLabelInstruction> labels, double textHeight) => throw new NotImplementedException("issue 5");
    }

    public static class ViewRoomsAndAreas
    {
        public static void CreateRoomNamesAndAreas(Editor ed, Database db, Action<string> log, bool skipPrompts, bool bubbleAllRooms, double textHeight) => throw new NotImplementedException("issue 5");
    }
}

namespace RaldaRix
{
    public partial class PaletteHost
    {
        private static Task RunRoomNamesWorkflowAsync(Document doc, double textHeight) => throw new NotImplementedException("issue 5");
        private static Task RunAreaWorkflowAsync(Document doc, double textHeight, string units) => throw new NotImplementedException("issue 5");
    }
}

// ---------------------------------------------------------------- issue 6
namespace RaldaRix.Services
{
    public static class RoomDetector
    {
        public static List<RoomRegion> DetectRooms(Database db, GeometryIndex index) => throw new NotImplementedException("issue 6");
    }
}

namespace RaldaRix
{
    public partial class PaletteHost
    {
        private static Task RunRoomDimensionsWorkflowAsync(Document doc, double textHeight, double offset, string unitsSuffix, bool useSelectedGeometry) => throw new NotImplementedException("issue 6");
    }
}

// ---------------------------------------------------------------- issue 12
namespace RaldaRix.Services
{
    public static class VectorRenderer
    {
        public static void RenderToCurrentDb(VectorResult result, RenderOptions options) => throw new NotImplementedException("issue 12");
    }
}

// ---------------------------------------------------------------- issue 11
namespace RaldaRix
{
    public enum AgentTaskKind { Wall }

    public sealed class PendingAgentTaskDef { public string TaskId { get; set; } public AgentTaskKind Kind { get; set; } }

    public static class TaskManifest
    {
        public static List<PendingAgentTaskDef> Agent => throw new NotImplementedException("issue 11");
        public static string CanonicalTaskId(string taskId) => throw new NotImplementedException("issue 11");
    }

    public sealed class PendingAgentAsk { public string Question { get; set; } public string ArchitecturalReason { get; set; } }

    public sealed class PendingAgentSchema
    {
        public string Type { get; set; }
        public string TaskId { get; set; }
        public PendingAgentAsk AskUser { get; set; }
        public string VisibleMessage { get; set; }
        public bool DoorOver { get; set; }
        public bool WindowOver { get; set; }
    }

    public sealed class PendingValidation { public bool Ok { get; set; } }

    public static class TaskKindAgent
    {
        public static string InferTaskId(string text) => throw new NotImplementedException("issue 11");
        public static string DisplayName(string taskId) => throw new NotImplementedException("issue 11");
        public static bool IsSpatialTaskId(string taskId) => throw new NotImplementedException("issue 11");
        public static PendingValidation Validate(PendingAgentSchema schema) => throw new NotImplementedException("issue 11");
        public static string RepairContinuationTaskId(string text, string modelTaskId, string openTaskId) => throw new NotImplementedException("issue 11");
    }

    public static class DrawingAgent
    {
        public static Task<PendingAgentSchema> ExtractAsync(string text, string openTaskId, string imagePath, List<string> handles) => throw new NotImplementedException("issue 11");
    }

    public static class AgentSpatialTask
    {
        public static bool TryHandle(PendingAgentSchema schema, Editor ed) => throw new NotImplementedException("issue 11");
    }

    public static class DescribeBackCommand
    {
        public static string TryExtract(string text) => throw new NotImplementedException("issue 11");
        public static string BuildDescribeIntro() => throw new NotImplementedException("issue 11");
    }

    public static class HighlightStage
    {
        public static void Flash(Editor ed, string key, string reason) => throw new NotImplementedException("issue 11");
    }

    public static class OpenAIClient
    {
        public static Task<bool> IsLocalServerAvailable() => throw new NotImplementedException("issue 11");
        public static Task<string> MissingRequirementsMessageAsync(bool isImageRequest) => throw new NotImplementedException("issue 11");
    }

    public sealed class PendingWallResult { public bool Success { get; set; } }
    public sealed class PendingWallContext { public string TaskId { get; set; } public List<string> ExistingWallHandles { get; set; } }
}

// ---------------------------------------------------------------- issue 12
namespace RaldaRix
{
    public partial class PaletteHost
    {
        private static Task VectorizeAndRenderAsync(string path, double tolerance, string layer, double strayMarkThreshold, string modelTag) => throw new NotImplementedException("issue 12");
    }
}

// ---------------------------------------------------------------- issue 13
namespace RaldaRix.Services
{
    public static class SectionGenerator
    {
        internal static Task GenerateAsync(Editor ed, Database db, RaldaRix.Ui.ChatPanel panel) => throw new NotImplementedException("issue 13");
        internal static Task GenerateAsync(Editor ed, Database db, RaldaRix.Ui.ChatPanel panel, double floorToFloor, double slabThickness) => throw new NotImplementedException("issue 13");
    }

    public static class SelectionReader
    {
        public static DwgSnapshot ReadCurrentOrPrompt(Editor ed, double compactness, int gapPx, double hatchMaxAreaM2) => throw new NotImplementedException("issue 13");
    }

    public sealed class SelectionSummary
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int TotalEntities { get; set; }
        public List<string> Layers { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public static SelectionSummary FromSnapshot(DwgSnapshot snapshot) => throw new NotImplementedException("issue 13");
    }

    public static class ModelPayloadBuilder
    {
        public static Task<string> BuildReadSelectionPayloadAsync(DwgSnapshot snapshot) => throw new NotImplementedException("issue 13");
    }
}

// ---------------------------------------------------------------- issue 15
namespace RaldaRix
{
    public class VersionedModelClient { }
    public class FeedbackSession { }

    public partial class PaletteHost
    {
        private static void InitializeLearningSystem(string userId) => throw new NotImplementedException("issue 15");
    }
}

namespace RaldaRix.Services
{
    internal static class ActiveModelProfileLoader
    {
        public static string GetActiveModelFilePath() => throw new NotImplementedException("issue 15");
    }
}
