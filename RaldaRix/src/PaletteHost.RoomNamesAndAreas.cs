using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using RaldaRix.Services;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// The Room Names panel's flow: selected geometry (or the pick prompt) to the service, one
        /// text per room it returns, written on the AutoCAD main thread. The caller has already
        /// checked credits, as for AddRoomDimensions.
        /// </summary>
        private static async Task RunRoomNamesWorkflowAsync(Document doc, double textHeight)
        {
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            // A height of zero or below falls back to 2.5, and that value is what gets saved and
            // sent.
            if (textHeight <= 0)
            {
                textHeight = 2.5;
            }
            // Settings are saved before geometry is collected, so they are kept even when
            // collection finds nothing to send.
            FeatureRunPreferences.SaveRoomNamesSettings(textHeight);
            List<ServerEntity> entities = CollectRoomGeometry(ed, db);
            if (entities == null)
            {
                return;
            }
            // The clock starts after collection and stops in ReportPlaced after the texts are
            // drawn, so the time-saved figure covers the service call and drawing but not the
            // selection prompt.
            Stopwatch sw = Stopwatch.StartNew();
            // A null response means the failure has already been told in the chat.
            ServerRoomNamesResponse response = await CallWithSessionRetryAsync(
                () => CommandHandler.CallRoomNamesApiAsync(entities, textHeight, "Room", true), "Add Room Names").ConfigureAwait(false);
            // A missing Labels or Rooms list counts as zero, and zero labels ends the flow with a
            // message even when rooms were detected.
            if (response == null || !CheckRoomResponse(response.Success, response.Message, response.Labels?.Count ?? 0, response.Rooms?.Count ?? 0, "room names"))
            {
                return;
            }
            // The awaits above use ConfigureAwait(false), so writing to the drawing has to be
            // marshalled back to the AutoCAD main thread.
            await AutoCadMainThread.RunAsync(() =>
            {
                int placed = TextPlacement.ApplyServerRoomNames(ed, db, response.Labels, textHeight, "AI_TEXT");
                // 300 is the manual-estimate value handed on for the time-saved record of this
                // task.
                ReportPlaced(ed, placed, sw, "add_room_names", 300, "room name label(s)");
            }, "Add Room Names").ConfigureAwait(false);
        }

        /// <summary>
        /// The Area panel's flow: as room names, with the area factor for the chosen units sent
        /// along so the service returns areas in those units.
        /// </summary>
        private static async Task RunAreaWorkflowAsync(Document doc, double textHeight, string units)
        {
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            // Blank or whitespace units fall back to "sq.m", which is then saved, parsed for the
            // factor and sent.
            if (string.IsNullOrWhiteSpace(units))
            {
                units = "sq.m";
            }
            FeatureRunPreferences.SaveAreaSettings(textHeight, units);
            // The factor comes from the drawing and the chosen units, and it is computed before
            // any geometry is collected.
            double factor = Units.AreaFactor(db, Units.ParseAreaUnits(units));
            List<ServerEntity> entities = CollectRoomGeometry(ed, db);
            if (entities == null)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            ServerAreaLabelsResponse response = await CallWithSessionRetryAsync(
                () => CommandHandler.CallAreaLabelsApiAsync(entities, textHeight, units, factor, true), "Add Area").ConfigureAwait(false);
            if (response == null || !CheckRoomResponse(response.Success, response.Message, response.Labels?.Count ?? 0, response.Rooms?.Count ?? 0, "area labels"))
            {
                return;
            }
            await AutoCadMainThread.RunAsync(() =>
            {
                int placed = AreaLabeler.ApplyServerAreaLabels(ed, db, response.Labels, textHeight);
                // 600 is the manual-estimate value handed on for the area task.
                ReportPlaced(ed, placed, sw, "add_area", 600, "area label(s)");
            }, "Add Area").ConfigureAwait(false);
        }

        /// <summary>Null (after telling the chat why) when nothing can be sent.</summary>
        private static List<ServerEntity> CollectRoomGeometry(Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            _chat?.AddBot("Collecting geometry...");
            List<ServerEntity> entities;
            try
            {
                // A collection exception is reported and turned into null, so callers only need
                // the null check.
                entities = CommandHandler.CollectSelectedAreaGeometryForApi(ed, db);
            }
            catch (Exception exception)
            {
                _chat?.AddBot("Failed to collect geometry: " + exception.Message);
                return null;
            }
            // An empty list also gives null, so a call is never made with nothing to send.
            if (entities.Count == 0)
            {
                _chat?.AddBot("No supported geometry found. Please select the room boundary geometry and try again.");
                return null;
            }
            _chat?.AddBot(string.Format("Sending {0} entities to cloud for room detection...", entities.Count));
            return entities;
        }

        /// <summary>
        /// The service call with the error handling of the room-dimensions flow: credits, one
        /// session refresh and retry, offline. Null once the chat has been told of a failure.
        /// </summary>
        private static async Task<T> CallWithSessionRetryAsync<T>(Func<Task<T>> call, string feature) where T : class
        {
            Exception apiError;
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                apiError = exception;
            }
            // Credits are checked first, so a credits error is never retried or reported as
            // offline.
            if (FeatureAccessService.IsInsufficientCreditsError(apiError))
            {
                FeatureAccessService.HandleInsufficientCredits(apiError);
                _chat?.AddBot("Trial credits exhausted. Open the Upgrade tab to get more credits and continue.");
                return null;
            }
            string errorMessage = apiError.Message ?? string.Empty;
            // Only a message containing "invalid token" or "(401)", in any case, counts as an
            // expired session. Every other error is reported once, with an offline wording when
            // the exception looks like one.
            if (errorMessage.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) < 0 && errorMessage.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) < 0)
            {
                _chat?.AddBot(CommandHandler.IsOfflineLikeException(apiError) ? "You are offline. " + feature + " requires an internet connection." : "API call failed: " + apiError.Message);
                return null;
            }
            _chat?.AddBot("Session token expired. Refreshing session...");
            // If the refresh fails, the user is asked to sign in for this feature and the call is
            // not retried.
            if (!await AuthenticationService.TryRefreshSessionAsync(true).ConfigureAwait(false))
            {
                _chat?.AddBot("Unable to refresh session automatically. Please sign in again to continue.");
                AuthenticationService.RequireAuthenticationCached(feature);
                return null;
            }
            // Exactly one retry. A second failure of any kind, credits included, is reported as is
            // and gives null.
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _chat?.AddBot("API call failed after refresh: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns false only after telling the chat why. Success with zero labels is treated as a
        /// failure.
        /// </summary>
        private static bool CheckRoomResponse(bool success, string message, int labelCount, int roomCount, string what)
        {
            if (!success)
            {
                _chat?.AddBot("Server error: " + (string.IsNullOrWhiteSpace(message) ? "unsuccessful response" : message));
                return false;
            }
            if (labelCount == 0)
            {
                _chat?.AddBot(string.Format("API detected {0} rooms but returned 0 {1}. Ensure the geometry contains closed room boundaries.", roomCount, what));
                return false;
            }
            _chat?.AddBot(string.Format("Received {0} {1} for {2} rooms. Drawing...", labelCount, what, roomCount));
            return true;
        }

        /// <summary>Runs on the AutoCAD main thread after the texts are written.</summary>
        private static void ReportPlaced(Editor ed, int placed, Stopwatch sw, string taskKey, int manualSeconds, string what)
        {
            // With nothing drawn, the stopwatch is not stopped and no time saved or task is
            // recorded.
            if (placed <= 0)
            {
                _chat?.AddBot("Labels were returned but could not be drawn. Check AutoCAD command line for details.");
                return;
            }
            // Stopped here so the elapsed time includes drawing the texts.
            sw.Stop();
            CommandHandler.RecordTimeSavedFromManualEstimate(taskKey, manualSeconds, sw.Elapsed.TotalSeconds);
            // One task per run, whatever the number of labels placed.
            UsageTracker.Instance.AddTask(1);
            _chat?.AddBot(string.Format("Added {0} {1}.", placed, what));
            ed.WriteMessage(string.Format("\n[Lanretia] Added {0} {1} via cloud processing.", placed, what));
        }
    }
}
