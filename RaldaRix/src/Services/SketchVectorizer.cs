using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// The palette's vectorize request (PaletteHost.VectorizeAndRenderAsync), kept apart from the
    /// palette's UI types.
    /// </summary>
    public static class SketchVectorizer
    {
        /// <summary>
        /// The straighten tolerance travels as the line threshold, the stray-mark threshold as the
        /// snap tolerance (in pixels; marks no larger are dropped) and the model tag as the template
        /// version. Both requested values are kept on the result.
        /// </summary>
        public static async Task<VectorResult> RequestAsync(AiClient ai, string path, double tolerance, string layer, double strayMarkThreshold, string modelTag)
        {
            var result = await ai.VectorizeAsync(
                filePath: path,
                targetLayer: layer,
                lineThreshold: tolerance,
                snapTolerance: strayMarkThreshold,
                orthogonalBias: null,
                anonId: AuthenticationService.GetApiUserId() ?? "anon",
                sessionId: Telemetry.SessionId,
                templateVersion: modelTag).ConfigureAwait(false);
            result.RequestedStraightenTolerance = tolerance;
            result.RequestedStrayMarkThreshold = strayMarkThreshold;
            return result;
        }
    }
}
