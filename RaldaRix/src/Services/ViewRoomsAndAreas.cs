using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    /// <summary>
    /// Names and area labels for the drawing's rooms in one run, from the same pieces as the Add
    /// Room Names and Add Area commands. Runs on the AutoCAD main thread and blocks on the service
    /// calls, as Add Area does.
    /// </summary>
    public static class ViewRoomsAndAreas
    {
        /// <summary>
        /// Labels every room of the drawing without prompting (the palette passes skipPrompts and
        /// bubbleAllRooms). A textHeight of 0 or less uses the saved room-names height; area units
        /// come from the area settings. Progress and failures go to log (the command line without one).
        /// </summary>
        public static void CreateRoomNamesAndAreas(Editor ed, Database db, Action<string> log = null, bool skipPrompts = false, bool bubbleAllRooms = false, double textHeight = 0)
        {
            log ??= msg => ed.WriteMessage("\n[Lanretia] " + msg);
            try
            {
                if (!FeatureAccessService.TryBeginTaskFeature("Add Room Names"))
                {
                    log("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                    return;
                }

                if (textHeight <= 0)
                {
                    FeatureRunPreferences.LoadRoomNamesSettings(out textHeight);
                    if (textHeight <= 0) textHeight = 2.5;
                }

                FeatureRunPreferences.LoadAreaSettings(out _, out var units);

                var geometry = CommandHandler.CollectRoomDimensionsGeometryForApi(ed, db, useSelectedGeometry: false);
                if (geometry.Count == 0)
                {
                    log("No room boundary geometry found. Draw or select closed room outlines and try again.");
                    return;
                }

                log($"Sending {geometry.Count} entities to cloud for room detection...");
                var names = CommandHandler.CallRoomNamesApiAsync(geometry, textHeight, "Room", false).GetAwaiter().GetResult();
                if (!names.Success)
                {
                    log("Room naming failed: " + names.Message);
                    return;
                }

                if (names.Labels == null || names.Labels.Count == 0)
                {
                    log("No closed rooms were found in the drawing.");
                    return;
                }

                var placedNames = TextPlacement.ApplyServerRoomNames(ed, db, names.Labels, textHeight, "AI_TEXT");
                var factor = Units.AreaFactor(db, Units.ParseAreaUnits(units));
                var areas = CommandHandler.CallAreaLabelsApiAsync(geometry, textHeight, units, factor, false).GetAwaiter().GetResult();
                var placedAreas = areas.Success ? AreaLabeler.ApplyServerAreaLabels(ed, db, areas.Labels, textHeight) : 0;
                if (!areas.Success)
                {
                    log("Area labeling failed: " + areas.Message);
                }

                if (placedNames + placedAreas > 0)
                {
                    UsageTracker.Instance.AddTask(1);
                }

                log($"Added {placedNames} room name(s) and {placedAreas} area label(s) in {units}.");
            }
            catch (Exception ex)
            {
                if (FeatureAccessService.IsInsufficientCreditsError(ex))
                {
                    FeatureAccessService.HandleInsufficientCredits(ex);
                }

                log(AiClient.FormatUserChatError(ex.Message));
            }
        }
    }
}
