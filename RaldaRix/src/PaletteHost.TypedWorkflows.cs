using System.Threading.Tasks;
using RaldaRix.Services;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        // Typed workflow requests run the same flow as their option panels, with the values read
        // from the text; the values the text cannot give come from the feature's saved settings.
        // Each task completes once the flow has been checked (credits, drawing) and scheduled.

        private static Task ExecuteWorkflowCenterLineAsync(WorkflowCenterLineIntent intent)
        {
            FeatureRunPreferences.LoadCenterLineSettings(out var columnLayerSame, out _, out _, out _,
                out var gridLayer, out var dimLayer, out var bubbleLayer, out var unitsSuffix, out var incremental);
            return AutoCadMainThread.RunAsync(() => Chat_OnCenterLineOptionsChosenCore(columnLayerSame, intent.ColumnLayer,
                intent.TextHeight, intent.UseSelectedGeometry, gridLayer, dimLayer, bubbleLayer, unitsSuffix, incremental),
                "Create Center Line Plan");
        }

        private static Task ExecuteWorkflowDoubleLineAsync(WorkflowDoubleLineIntent intent)
        {
            FeatureRunPreferences.LoadDoubleLineSettings(out _, out var interiorThickness, out var alignmentMode, out _, out _);
            return AutoCadMainThread.RunAsync(() => Chat_OnDoubleLineOptionsChosenCore(intent.ExteriorThickness, interiorThickness,
                alignmentMode, intent.TargetLayer, intent.UseSelectedGeometry), "Create Double Line Plan");
        }

        private static Task ExecuteWorkflowRoomNamesAsync(WorkflowRoomNamesIntent intent)
            => AutoCadMainThread.RunAsync(() => Chat_OnRoomNamesOptionsChosenCore(intent.TextHeight), "Add Room Names");

        private static Task ExecuteWorkflowAreaAsync(WorkflowAreaIntent intent)
            => AutoCadMainThread.RunAsync(() => Chat_OnAreaOptionsChosenCore(intent.TextHeight, intent.Units), "Add Area");

        private static Task ExecuteWorkflowRoomDimensionsAsync(WorkflowRoomDimensionsIntent intent)
            => AutoCadMainThread.RunAsync(() => Chat_OnRoomDimensionsOptionsChosenCore(intent.TextHeight, intent.Offset,
                intent.UnitsSuffix, intent.UseSelectedGeometry), "Add Room Dimensions");

        /// <summary>
        /// The command a generic intent types at the command line; CommandExecutor knows each one.
        /// </summary>
        private static ServiceAction AdaptToServiceAction(IIntent intent) => CommandExecutor.ToServiceAction(intent);
    }
}
