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

// ---------------------------------------------------------------- issue 4
namespace RaldaRix.Ui
{
    public class AuthenticationDialog
    {
        public AuthenticationDialog(string featureName) => throw new NotImplementedException("issue 4");
        public bool? ShowDialog() => throw new NotImplementedException("issue 4");
    }
}

// ---------------------------------------------------------------- issue 9
namespace RaldaRix.Ui
{
    internal class ChatPanel : System.Windows.Controls.UserControl
    {
        public ChatPanel() => throw new NotImplementedException("issue 9");
        public event Action<string> OnSend;
        public event Action<string, string> OnModelChanged;
        public event Action<string[]> OnFilesDropped;
        public event Action<double, string, double> OnVectorizeOptionsChosen;
        public event Action<double, double, string, string, bool> OnDoubleLineOptionsChosen;
        public event Action<string, string, double, bool, string, string, string, string, bool> OnCenterLineOptionsChosen;
        public event Action<double, double, string, bool> OnRoomDimensionsOptionsChosen;
        public event Action<double, string> OnAreaOptionsChosen;
        public event Action<double> OnRoomNamesOptionsChosen;
        public event Action<double, double> OnSectionOptionsChosen;
        public event Func<List<string>> RequestLayers;
        public event Func<bool> RequestDoubleLineSelectionState;
        public event Func<bool> RequestCenterLineSelectionState;
        public event Func<bool> RequestRoomDimensionsSelectionState;
        public event Func<bool> RequestAreaSelectionState;
        public event Func<bool> RequestRoomNamesSelectionState;
        public void AttachSessions(ChatSessionManager sessions) => throw new NotImplementedException("issue 9");
        public void ShowThread(ChatThread thread, string label, bool scrollToEnd) => throw new NotImplementedException("issue 9");
        public void BeginDeferredNetworkRefresh() => throw new NotImplementedException("issue 9");
        public void SetTimeSaved(TimeSpan saved) => throw new NotImplementedException("issue 9");
        public void AddBot(string text) => throw new NotImplementedException("issue 9");
        public void SetStatus(string text) => throw new NotImplementedException("issue 9");
        public void ShowSubscribeTab() => throw new NotImplementedException("issue 9");
        public void ShowMainFlowButtons(bool show) => throw new NotImplementedException("issue 9");
        public void SetAssistantBusy(bool busy) => throw new NotImplementedException("issue 9");
        public string GetSelectedModel() => throw new NotImplementedException("issue 9");
        public void ClearAttachment() => throw new NotImplementedException("issue 9");
        public void MarkLastUserMessageDelivered() => throw new NotImplementedException("issue 9");
        public void PrepareVectorizeFile(string path) => throw new NotImplementedException("issue 9");
        public void ShowSelectionSummary(SelectionSummary summary) => throw new NotImplementedException("issue 9");
        public int BeginBotResponse(string status) => throw new NotImplementedException("issue 9");
        public Task CompleteBotResponseAsync(int id, string text) => throw new NotImplementedException("issue 9");
        public void CompleteBotResponse(int id, string text) => throw new NotImplementedException("issue 9");
        public void UpdateBotStreamingMessage(int id, string textSoFar, bool final) => throw new NotImplementedException("issue 9");
        public Task StreamBotMessageAsync(int id, string text) => throw new NotImplementedException("issue 9");
        public void ShowRoomNamesOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowAreaOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowRoomDimensionsOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowDoubleLineOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowCenterLineOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowSectionOptionsPanel() => throw new NotImplementedException("issue 9");
        public void ShowVectorizeOptionsPanel() => throw new NotImplementedException("issue 9");
    }
}

namespace RaldaRix
{
    public partial class PaletteHost
    {
        private static string _shownContextLabel;
        private static double _pendingTol;
        private static string _pendingLayer;
        private static double _pendingStrayMarkThreshold;
        private sealed class ActiveDocSnap { public Document Document; public string Name; }
        private sealed class bj { public int streamingReplyId = -1; public void ws(string text) => throw new NotImplementedException("issue 9"); }
        private static List<string> GetCurrentLayers() => throw new NotImplementedException("issue 9");
        private static string GetCurrentLayerName() => throw new NotImplementedException("issue 9");
        private static bool HasSelectedDoubleLineGeometry() => throw new NotImplementedException("issue 9");
        private static bool HasSelectedRoomDimensionsGeometry() => throw new NotImplementedException("issue 9");
        private static bool IsOnline() => throw new NotImplementedException("issue 9");
        private static string ResolveSelectedModelTag(string model) => throw new NotImplementedException("issue 9");
        private static Task GroundedSpatialChatAsync(string text, string imagePath) => throw new NotImplementedException("issue 9");
    }
}

// ---------------------------------------------------------------- issue 10
namespace RaldaRix
{
    public interface IIntent { }
    public sealed class FallbackIntent : IIntent { public string Original { get; set; } }
    public sealed class HelpIntent : IIntent { public string Topic { get; set; } }
    public sealed class ZoomExtentsIntent : IIntent { }
    public sealed class VectorizeIntent : IIntent { public string Path { get; set; } public string Layer { get; set; } }
    public sealed class CleanupIntent : IIntent { public double JoinTolerance { get; set; } public double AngleTolerance { get; set; } public bool PreferPolylines { get; set; } }
    public sealed class DrawLineIntent : IIntent { public double X1 { get; set; } public double Y1 { get; set; } public double X2 { get; set; } public double Y2 { get; set; } public string Layer { get; set; } }
    public sealed class WorkflowCenterLineIntent : IIntent { public bool UseSelectedGeometry { get; set; } public string ColumnLayer { get; set; } public double TextHeight { get; set; } }
    public sealed class WorkflowDoubleLineIntent : IIntent { public bool UseSelectedGeometry { get; set; } public double ExteriorThickness { get; set; } public string TargetLayer { get; set; } }
    public sealed class WorkflowRoomNamesIntent : IIntent { public double TextHeight { get; set; } public bool UseSelectedGeometry { get; set; } }
    public sealed class WorkflowAreaIntent : IIntent { public double TextHeight { get; set; } public string Units { get; set; } public bool UseSelectedGeometry { get; set; } }
    public sealed class WorkflowRoomDimensionsIntent : IIntent { public double TextHeight { get; set; } public double Offset { get; set; } public string UnitsSuffix { get; set; } public bool UseSelectedGeometry { get; set; } }

    public partial class PaletteHost
    {
        private static Task ExecuteWorkflowCenterLineAsync(WorkflowCenterLineIntent intent) => throw new NotImplementedException("issue 10");
        private static Task ExecuteWorkflowDoubleLineAsync(WorkflowDoubleLineIntent intent) => throw new NotImplementedException("issue 10");
        private static Task ExecuteWorkflowRoomNamesAsync(WorkflowRoomNamesIntent intent) => throw new NotImplementedException("issue 10");
        private static Task ExecuteWorkflowAreaAsync(WorkflowAreaIntent intent) => throw new NotImplementedException("issue 10");
        private static Task ExecuteWorkflowRoomDimensionsAsync(WorkflowRoomDimensionsIntent intent) => throw new NotImplementedException("issue 10");
        private sealed class PendingServiceAction { public string Name; public string Args; }
        private static PendingServiceAction AdaptToServiceAction(IIntent intent) => throw new NotImplementedException("issue 10");
    }
}

namespace RaldaRix.Services
{
    internal static class OpenAIHelper
    {
        public static Task<string> AnswerAsync(string system, string user) => throw new NotImplementedException("issue 10");
    }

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
