using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RaldaRix.Services;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// Vectorizes the image with the chosen settings and draws the result on the AutoCAD main
        /// thread, on the given layer unless the service names another; every outcome is told in
        /// the chat. Like the other task features it needs sign-in and credits.
        /// </summary>
        private static async Task VectorizeAndRenderAsync(string path, double tolerance, string layer, double strayMarkThreshold, string modelTag)
        {
            // The sign-in and credits gate runs before anything else. When it refuses, the run
            // ends with a low-credits message.
            if (!FeatureAccessService.TryBeginTaskFeature("Sketch to Drawing"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            // Checked before the busy indicator is set, so these early exits never leave the chat
            // marked busy.
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            // The finally below clears this on every path, including the return for empty
            // geometry.
            _chat?.SetAssistantBusy(true);
            try
            {
                var result = await SketchVectorizer.RequestAsync(Ai, path, tolerance, layer, strayMarkThreshold, modelTag).ConfigureAwait(false);
                if (result?.Entities == null || !result.Entities.Any())
                {
                    _chat?.AddBot("Vectorizer returned no geometry.");
                    return;
                }
                // Assigned inside the main-thread lambda and read only after that await completes.
                int drawn = 0;
                await AutoCadMainThread.RunAsync(() => drawn = VectorRenderer.RenderToCurrentDb(result, new RenderOptions { DefaultLayer = layer }), "Sketch to Drawing").ConfigureAwait(false);
                _chat?.AddBot($"Vectorized {Path.GetFileName(path)}: {drawn} entities drawn on layer {layer}.");
            }
            catch (Exception ex)
            {
                // A credits failure from the request gets the upgrade handling instead of the
                // generic failure text.
                if (FeatureAccessService.IsInsufficientCreditsError(ex))
                {
                    FeatureAccessService.HandleInsufficientCredits(ex);
                    _chat?.AddBot("Trial credits exhausted. Open the Upgrade tab to get more credits and continue.");
                    return;
                }
                _chat?.AddBot($"Vectorize failed: {ex.Message}");
            }
            finally
            {
                _chat?.SetAssistantBusy(false);
            }
        }
    }
}
