/*
 * Adds AutoCAD commands that read plan geometry, send it to a remote service and draw what comes
 * back: room names, area labels, room dimensions, column center-line grids with dimensions, and
 * double-line walls, plus chat-phrase and agent entry points. Each registered command loads saved
 * settings and starts an async worker whose task it discards. Most workers check credits, save the
 * settings they used, turn curves from the implied selection, a pick prompt or model space into
 * ServerEntity records, probe the service health endpoint, call AiClient, and then write entities
 * in a transaction or through AutoCadMainThread. State shared between runs lives in
 * PreferencesService keys, which both store last-used choices and steer behavior such as
 * tessellation tolerance, solver choice and the locked placement shift. Failures are sorted,
 * mostly by message text, into credit, sign-in, offline and general messages on the command line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using RaldaRix;

namespace RaldaRix.Services
{
    /// <summary>
    /// Holds only static methods and one read-only field, so no state is kept here between runs;
    /// anything that must survive a run goes through preferences, UsageTracker or the drawing
    /// itself.
    /// </summary>
    public static class CommandHandler
    {
        /// <summary>
        /// Lowest server version the double-line path accepts. Version ordering compares each part
        /// as a number, so 0.7.9 fails while 0.8.0 and 0.10.0 both pass in
        /// EnsureDoubleLineApiVersionAsync.
        /// </summary>
        private static readonly Version MinDoubleLineApiVersion = new Version(0, 8, 0);

        /// <summary>
        /// UsePickSet lets the command see objects the user selected before starting it; the
        /// collectors read that set through SelectImplied, and without the flag the pre-selection
        /// would not reach them.
        /// </summary>
        [CommandMethod("LANRETIA_ADDROOMNAMES", CommandFlags.UsePickSet)]
        public static void AddRoomNamesCommand()
        {
            // Initialization runs before the active-document lookup, so it still happens when no
            // drawing is open and the command then returns.
            LanretiaBootstrap.EnsureInitialized();
            // With no active document the command stops here, before defaults are written,
            // settings are loaded or any credit is used.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // Defaults are written before the settings load so the load below reads a store that
            // already holds every default value.
            TaskFeatureRunner.EnsureAllDefaultsPersisted();
            // Only the text height is loaded; the worker call below passes true for the selection
            // flag, so this command always works from selected or picked geometry.
            FeatureRunPreferences.LoadRoomNamesSettings(out double useTextHeight);

            // Fire-and-forget. AddRoomNamesCommandAsync catches its own exceptions, so the
            // discarded task does not fault unobserved.
            _ = AddRoomNamesCommandAsync(ed, db, useTextHeight, true);
        }

        /// <summary>
        /// Programmatic entry that skips initialization, default persisting and the settings load,
        /// always uses the selection path, and discards the task, so the caller returns before the
        /// cloud call finishes and cannot wait for it.
        /// </summary>
        public static void AddRoomNamesCommand(Editor ed, Database db, double textHeight = 2.5)
        {
            _ = AddRoomNamesCommandAsync(ed, db, textHeight, true);
        }

        /// <summary>
        /// Same startup order as the room-name command: initialize, find the active document,
        /// persist defaults, load settings, then start the worker.
        /// </summary>
        [CommandMethod("LANRETIA_ADDAREA", CommandFlags.UsePickSet)]
        public static void AddAreaCommand()
        {
            LanretiaBootstrap.EnsureInitialized();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            TaskFeatureRunner.EnsureAllDefaultsPersisted();
            // Loads text height and unit text; a blank unit is replaced with sq.m inside the
            // worker before it is saved or sent.
            FeatureRunPreferences.LoadAreaSettings(out double useTextHeight, out string useUnits);

            // The area worker runs to the end before returning a completed task, so by the time
            // this discard runs the labels are already placed or an error message written.
            _ = AddAreaCommandAsync(ed, db, useTextHeight, useUnits);
        }

        /// <summary>
        /// Room dimensions are drawn by DimensionPlacer after the worker picks the source curves;
        /// no geometry is sent from this method.
        /// </summary>
        [CommandMethod("LANRETIA_ADDROOMDIMENSIONS", CommandFlags.UsePickSet)]
        public static void AddRoomDimensionsCommand()
        {
            LanretiaBootstrap.EnsureInitialized();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            TaskFeatureRunner.EnsureAllDefaultsPersisted();
            // Unlike the room-name and area commands, this one honors the stored selection flag;
            // when it is false the dimensioner receives no id list.
            FeatureRunPreferences.LoadRoomDimensionsSettings(out double useTextHeight, out double useOffset, out string useUnitsSuffix, out bool useSelectedGeometry);

            _ = AddRoomDimensionsCommandAsync(ed, db, useTextHeight, useOffset, useUnitsSuffix, useSelectedGeometry);
        }

        /// <summary>
        /// Double-line entry; the worker may run the local solver or the API depending on
        /// preferences read inside it.
        /// </summary>
        [CommandMethod("LANRETIA_CREATEDOUBLELINEPLAN", CommandFlags.UsePickSet)]
        public static void CreateDoubleLinePlanCommand()
        {
            LanretiaBootstrap.EnsureInitialized();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            TaskFeatureRunner.EnsureAllDefaultsPersisted();
            // Alignment mode and interior thickness are loaded and passed on; what the worker does
            // with them is described where it builds the solver options.
            FeatureRunPreferences.LoadDoubleLineSettings(
                out double useExteriorThickness,
                out double useInteriorThickness,
                out string useAlignmentMode,
                out string useTargetLayer,
                out bool useSelectedGeometry);

            _ = CreateDoubleLinePlanAsync(ed, db, useExteriorThickness, useInteriorThickness, useAlignmentMode, useTargetLayer, useSelectedGeometry);
        }

        /// <summary>
        /// Center-line entry; the worker validates the column-layer answer before any network call.
        /// </summary>
        [CommandMethod("LANRETIA_CREATECENTERLINEPLAN", CommandFlags.UsePickSet)]
        public static void CreateCenterLinePlanCommand()
        {
            LanretiaBootstrap.EnsureInitialized();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            TaskFeatureRunner.EnsureAllDefaultsPersisted();
            // Nine values come back, covering the column-layer answer, layers for columns, grid,
            // dimensions and bubbles, text height, selection mode, unit suffix and incremental
            // dimensioning.
            FeatureRunPreferences.LoadCenterLineSettings(
                out string useColumnLayerSame,
                out string useColumnLayer,
                out double useTextHeight,
                out bool useSelectedGeometry,
                out string useGridLayer,
                out string useDimLayer,
                out string useBubbleLayer,
                out string useUnitsSuffix,
                out bool useIncrementalDimensioning);

            // No status callback is passed here, so progress goes only to the command line, and
            // both retry flags keep their true defaults.
            _ = CreateCenterLinePlanAsync(
                ed,
                db,
                useColumnLayerSame,
                useColumnLayer,
                useTextHeight,
                useSelectedGeometry,
                useGridLayer,
                useDimLayer,
                useBubbleLayer,
                useUnitsSuffix,
                useIncrementalDimensioning);
        }

        /// <summary>
        /// Room-name worker: credit gate, height fallback, settings save, geometry collection,
        /// health probe, cloud call, then label placement on the AutoCAD thread. Errors thrown in
        /// the main flow are caught and turned into command-line messages, so the task discarded by
        /// the command entry does not carry them.
        /// </summary>
        public static async Task AddRoomNamesCommandAsync(Editor ed, Database db, double textHeight = 2.5, bool useSelectedGeometry = true)
        {
            try
            {
                // The credit gate comes first, so a refused run saves no settings and reads no
                // geometry.
                if (!FeatureAccessService.TryBeginTaskFeature("Add Room Names"))
                {
                    ed.WriteMessage("\n[Lanretia] Trial credits are low. Open the Upgrade tab in Lanretia to continue.");
                    return;
                }

                // Zero or negative heights fall back to 2.5 before they are saved or sent.
                if (textHeight <= 0)
                {
                    textHeight = 2.5;
                }

                // The height is saved after the fallback, so a zero or negative entry is stored as
                // 2.5, not as typed.
                FeatureRunPreferences.SaveRoomNamesSettings(textHeight);
                // With useSelectedGeometry true the collector uses the pre-selection or shows a
                // pick prompt; a cancelled or empty pick yields an empty list and the run stops
                // below.
                var geometry = CollectRoomDimensionsGeometry(db, ed, useSelectedGeometry);
                if (geometry.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] No selected geometry found for Add Room Names. Select wall/room boundary geometry and try again.");
                    return;
                }

                // LANRETIA_API_BASE overrides the service root; a trailing slash is trimmed so
                // appended paths get a single separator.
                var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                              ?? "https://api.lanretia.example";
                // The probe waits at most 2.5 s; an unreachable service ends the run before any
                // request body is built or credit-consuming call is made.
                if (!await IsApiReachableAsync(apiBase, 2500))
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Add Room Names requires an internet connection.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect to the internet and try again.");
                    return;
                }

                // Timing starts right before the cloud call and stops after placement, so the
                // saved-time figure covers request and placement but not collection.
                var roomNamesSw = Stopwatch.StartNew();
                // The code after this, the catch included, resumes on the command's context, the
                // AutoCAD thread; the text placement and editor writes go through AutoCadMainThread.
                var response = await CallRoomNamesApiAsync(
                    geometry,
                    textHeight,
                    "Room",
                    useSelectedGeometry);
                // Inside the lambda, a failed response, an empty label list and zero placements
                // each end with their own message; only a run that places at least one label
                // records saved time and adds a usage task.
                await AutoCadMainThread.RunAsync(() =>
                {
                    if (!response.Success)
                    {
                        ed.WriteMessage("\n[Lanretia] Room naming failed: " + response.Message);
                        return;
                    }

                    if (response.Labels == null || response.Labels.Count == 0)
                    {
                        ed.WriteMessage("\n[Lanretia] Room naming returned 0 labels for the selected geometry.");
                        return;
                    }

                    // Placement counts reported by the server are not trusted; success is judged by
                    // how many labels were actually placed.
                    var placed = TextPlacement.ApplyServerRoomNames(ed, db, response.Labels, textHeight, "AI_TEXT");
                    // Labels go to AI_TEXT, the same layer named in the request options built by
                    // CallRoomNamesApiAsync; a count of zero means the server found rooms but none
                    // could be written.
                    if (placed <= 0)
                    {
                        ed.WriteMessage("\n[Lanretia] Rooms were detected, but no room names could be placed.");
                        return;
                    }

                    roomNamesSw.Stop();
                    // add_room_names is the TimeEstimates key and 300 seconds the fallback
                    // estimate passed with it; saved time is that estimate minus the elapsed time.
                    RecordTimeSavedFromManualEstimate("add_room_names", 300, roomNamesSw.Elapsed.TotalSeconds);
                    UsageTracker.Instance.AddTask(1);
                    ed.WriteMessage($"\n[Lanretia] Added {placed} room name label(s) via cloud room detection.");
                }, "Add Room Names");
            }
            catch (Exception ex)
            {
                // Credit errors are tested first, so a credit failure whose message also mentions
                // a connection or token is still reported as a credit problem.
                if (FeatureAccessService.IsInsufficientCreditsError(ex))
                {
                    FeatureAccessService.HandleInsufficientCredits(ex);
                    ed.WriteMessage("\n[Lanretia] Trial credits exhausted. Open the Upgrade tab in Lanretia to continue.");
                    return;
                }

                // A null message becomes empty so the three substring tests below cannot throw
                // inside the catch block.
                var ex_msg = ex.Message ?? string.Empty;
                if (ex_msg.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex_msg.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex_msg.IndexOf("authentication required", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ed.WriteMessage("\n[Lanretia] Session token expired. Attempting silent refresh...");
                    // The refresh is forced; success only tells the user to rerun the command, it
                    // does not retry automatically as the center-line worker does.
                    var refreshed = await AuthenticationService.TryRefreshSessionAsync(forceRefresh: true);
                    if (refreshed)
                    {
                        ed.WriteMessage("\n[Lanretia] Session refreshed. Please retry Add Room Names.");
                        return;
                    }

                    ed.WriteMessage("\n[Lanretia] Unable to refresh session automatically. Please sign in again to continue.");
                    // When the refresh fails, sign-in is requested under this feature's name.
                    AuthenticationService.RequireAuthenticationCached("Add Room Names");
                    return;
                }

                // Offline is tested after the auth phrases here, so a message containing both
                // "(401)" and "connection" is treated as an expired session.
                if (IsOfflineLikeException(ex))
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Add Room Names cannot run without internet.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect and try again.");
                    return;
                }

                // Any other failure shows the raw exception message with the plugin prefix.
                ed.WriteMessage("\n[Lanretia] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed Task. Every network call blocks on
        /// GetResult.
        /// </summary>
        public static Task AddAreaCommandAsync(Editor ed, Database db, double textHeight = 2.5, string units = "sq.m")
        {
            try
            {
                // Same credit gate as the room-name worker; a refused run returns an
                // already-completed task without saving settings.
                if (!FeatureAccessService.TryBeginTaskFeature("Add Area"))
                {
                    ed.WriteMessage("\n[Lanretia] Trial credits are low. Open the Upgrade tab in Lanretia to continue.");
                    return Task.CompletedTask;
                }

                // Blank units become sq.m before saving, so the stored unit preference is never
                // blank after this point.
                if (string.IsNullOrWhiteSpace(units))
                {
                    units = "sq.m";
                }

                // Stored with the invariant culture, so 2.5 is written as "2.5" rather than "2,5"
                // under comma-decimal locales, matching the invariant parsing used for numeric
                // preferences elsewhere in this class.
                PreferencesService.SetKv("area_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
                PreferencesService.SetKv("area_units", units);

                // Unknown unit strings fall back to square meters. The original string is still
                // saved and sent, so the label text can differ from the factor used.
                var unit = units switch
                {
                    "sq.m" => Units.AreaUnits.SquareMeters,
                    "sq.ft" => Units.AreaUnits.SquareFeet,
                    "sq.yd" => Units.AreaUnits.SquareYards,
                    "sq.cm" => Units.AreaUnits.SquareCentimeters,
                    "sq.mm" => Units.AreaUnits.SquareMillimeters,
                    "sq.in" => Units.AreaUnits.SquareInches,
                    "model-units²" => Units.AreaUnits.ModelUnitsSquared,
                    _ => Units.AreaUnits.SquareMeters
                };
                // The factor Units.AreaFactor gives for this database and unit is sent to the
                // server as AreaFactor next to the unit text, which the labels display.
                var factor = Units.AreaFactor(db, unit);
                // Always uses the selection, or the pick prompt, whatever useSelectedGeometry the
                // caller holds.
                var geometry = CollectRoomDimensionsGeometry(db, ed, useSelectedGeometry: true);
                if (geometry.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] No selected geometry found for Add Area. Select wall/room boundary geometry and try again.");
                    return Task.CompletedTask;
                }

                var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                              ?? "https://api.lanretia.example";
                // The probe result is awaited by blocking, so the AutoCAD thread waits up to the
                // 2.5 s timeout before either continuing or reporting offline.
                if (!IsApiReachableAsync(apiBase, 2500).GetAwaiter().GetResult())
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Add Area requires an internet connection.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect to the internet and try again.");
                    return Task.CompletedTask;
                }

                var areaSw = Stopwatch.StartNew();
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the catch below still sees HttpRequestException or TaskCanceledException types
                // directly.
                var response = CallAreaLabelsApiAsync(
                    geometry,
                    textHeight,
                    units,
                    factor,
                    useSelectedGeometry: true).GetAwaiter().GetResult();
                // A failed response reports the server message and places nothing.
                if (!response.Success)
                {
                    ed.WriteMessage("\n[Lanretia] Area labeling failed: " + response.Message);
                    return Task.CompletedTask;
                }

                // Success is judged by the count AreaLabeler reports as placed; zero placed is
                // reported as no labels returned.
                var count = AreaLabeler.ApplyServerAreaLabels(ed, db, response.Labels, textHeight);
                if (count <= 0)
                {
                    ed.WriteMessage("\n[Lanretia] No area labels were returned by cloud processing.");
                    return Task.CompletedTask;
                }

                areaSw.Stop();
                // add_area is the estimate key, with 600 seconds as the fallback passed alongside
                // it.
                RecordTimeSavedFromManualEstimate("add_area", 600, areaSw.Elapsed.TotalSeconds);
                UsageTracker.Instance.AddTask(1);
                ed.WriteMessage($"\n[Lanretia] Added {count} area label(s) via cloud processing.");
            }
            catch (Exception ex)
            {
                // Offline is tested before the auth phrases here, the reverse of the room-name
                // order, so an exception matching both kinds is reported as offline.
                if (IsOfflineLikeException(ex))
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Add Area cannot run without internet.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect and try again.");
                    return Task.CompletedTask;
                }

                string ex_msg = ex.Message ?? string.Empty;
                if (ex_msg.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex_msg.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex_msg.IndexOf("authentication required", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ed.WriteMessage("\n[Lanretia] Session token expired. Attempting silent refresh...");
                    // The forced refresh also blocks the calling thread until it completes.
                    var refreshed = AuthenticationService.TryRefreshSessionAsync(forceRefresh: true).GetAwaiter().GetResult();
                    if (refreshed)
                    {
                        ed.WriteMessage("\n[Lanretia] Session refreshed. Please retry Add Area.");
                        return Task.CompletedTask;
                    }

                    ed.WriteMessage("\n[Lanretia] Unable to refresh session automatically. Please sign in again to continue.");
                    AuthenticationService.RequireAuthenticationCached("Add Area");
                    return Task.CompletedTask;
                }

                ed.WriteMessage("\n[Lanretia] Error: " + ex.Message);
            }

            // Reached both after success and after a reported error; either way the caller gets an
            // already-completed task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Public wrapper over the room collector. A cancelled pick prompt still leads to the
        /// full-drawing scan here, because the fallback tests only for an empty result, not why it
        /// was empty.
        /// </summary>
        public static List<ServerEntity> CollectRoomDimensionsGeometryForApi(
            Editor ed,
            Database db,
            bool useSelectedGeometry)
        {
            var geometry = CollectRoomDimensionsGeometry(db, ed, useSelectedGeometry);
            // Only here does an empty selection fall back to the whole drawing; the room-names and
            // area commands stop on an empty result instead.
            if (geometry.Count == 0 && useSelectedGeometry)
            {
                ed.WriteMessage("\n[Lanretia] Selected geometry unavailable. Falling back to all drawing geometry.");
                geometry = CollectRoomDimensionsGeometry(db, ed, useSelectedGeometry: false);
            }

            return geometry;
        }

        /// <summary>
        /// Selection-only collection for area requests: it uses the pre-selection or a pick prompt
        /// and never falls back to the whole drawing.
        /// </summary>
        public static List<ServerEntity> CollectSelectedAreaGeometryForApi(Editor ed, Database db)
        {
            return CollectRoomDimensionsGeometry(db, ed, useSelectedGeometry: true);
        }

        /// <summary>
        /// Builds a new AiClient for each call and returns the server response unchanged;
        /// exceptions from the client propagate to the caller.
        /// </summary>
        public static async Task<ServerRoomDimensionsResponse> CallRoomDimensionsApiAsync(
            List<ServerEntity> geometry,
            double textHeight,
            double offset,
            string unitsSuffix,
            bool useSelectedGeometry)
        {
            // The environment variable is read on every call rather than cached, with the built-in
            // default used when it is unset.
            var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                          ?? "https://api.lanretia.example";
            var client = new AiClient(apiBase);

            // requestId is a fresh GUID in "N" format, 32 hex digits without hyphens;
            // pluginVersion is a fixed string, not the assembly version that LogPluginBinaryInfo
            // prints.
            var payload = new RoomDimensionsRequestDto
            {
                Entities = geometry,
                Options = new RoomDimensionsOptionsDto
                {
                    TextHeight = textHeight,
                    Offset = offset,
                    UnitsSuffix = unitsSuffix
                },
                Metadata = new Dictionary<string, object>
                {
                    ["source"] = "plugin",
                    ["pluginVersion"] = "1.0.0",
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                    ["selectedGeometryOnly"] = useSelectedGeometry
                }
            };

            // ConfigureAwait(false) only governs where this method resumes; the caller's own await
            // decides which thread its following code runs on.
            return await client.CreateRoomDimensionsPlanAsync(payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Area-label request builder; options carry the height, unit text, conversion factor and
        /// the AI_AREA layer.
        /// </summary>
        public static async Task<ServerAreaLabelsResponse> CallAreaLabelsApiAsync(
            List<ServerEntity> geometry,
            double textHeight,
            string units,
            double areaFactor,
            bool useSelectedGeometry)
        {
            var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                          ?? "https://api.lanretia.example";
            var client = new AiClient(apiBase);

            // Blank units fall back to sq.m here too, so a caller that skipped
            // AddAreaCommandAsync's check still sends a unit.
            var payload = new AreaLabelsRequestDto
            {
                Entities = geometry,
                Options = new AreaLabelsOptionsDto
                {
                    TextHeight = textHeight,
                    Units = string.IsNullOrWhiteSpace(units) ? "sq.m" : units,
                    AreaFactor = areaFactor,
                    Layer = "AI_AREA"
                },
                Metadata = new Dictionary<string, object>
                {
                    ["source"] = "plugin",
                    ["pluginVersion"] = "1.0.0",
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                    ["selectedGeometryOnly"] = useSelectedGeometry
                }
            };

            return await client.CreateAreaLabelsAsync(payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Room-name request builder; options carry the height, placeholder text and the AI_TEXT
        /// layer.
        /// </summary>
        public static async Task<ServerRoomNamesResponse> CallRoomNamesApiAsync(
            List<ServerEntity> geometry,
            double textHeight,
            string placeholderText,
            bool useSelectedGeometry)
        {
            var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                          ?? "https://api.lanretia.example";
            var client = new AiClient(apiBase);

            // The placeholder is trimmed, and blank becomes "Room"; example: "  Office " is sent
            // as "Office".
            var payload = new RoomNamesRequestDto
            {
                Entities = geometry,
                Options = new RoomNamesOptionsDto
                {
                    TextHeight = textHeight,
                    PlaceholderText = string.IsNullOrWhiteSpace(placeholderText) ? "Room" : placeholderText.Trim(),
                    Layer = "AI_TEXT"
                },
                Metadata = new Dictionary<string, object>
                {
                    ["source"] = "plugin",
                    ["pluginVersion"] = "1.0.0",
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                    ["selectedGeometryOnly"] = useSelectedGeometry
                }
            };

            // As with the other builders, failures propagate; the room-name worker catches them.
            return await client.CreateRoomNamesAsync(payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Dimensions the rooms found in the pre-selected curves when useSelectedGeometry, falling
        /// back to the whole drawing when nothing is pre-selected.
        /// </summary>
        public static async Task AddRoomDimensionsCommandAsync(
            Editor ed,
            Database db,
            double textHeight = 2.5,
            double offset = 15.0,
            string unitsSuffix = "",
            bool useSelectedGeometry = false)
        {
            // Null means no restriction, so DimensionPlacer receives either a non-empty id list or
            // null, never an empty list. This worker makes no credit check, settings save or
            // health probe before handing off.
            List<ObjectId> sourceIds = null;
            if (useSelectedGeometry)
            {
                // Reads only the implied selection; an empty result logs the fallback and clears
                // the list so the whole drawing is used.
                sourceIds = CollectRoomDimensionSourceGeometryIds(ed, db);
                if (sourceIds.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] Selected geometry unavailable. Falling back to all drawing geometry.");
                    sourceIds = null;
                }
            }

            // There is no try/catch in this method, so exceptions from DimensionPlacer reach the
            // returned task.
            await DimensionPlacer.AddDimsForRoomsAsync(ed, db, textHeight, offset, unitsSuffix, sourceIds);
        }

        /// <summary>
        /// Returns supported curve ids from the implied selection only, never prompting. Any
        /// failure yields whatever ids were gathered before it.
        /// </summary>
        private static List<ObjectId> CollectRoomDimensionSourceGeometryIds(Editor ed, Database db)
        {
            var ids = new List<ObjectId>();
            try
            {
                var implied = ed.SelectImplied();
                // A non-OK status, a null set or an empty set returns the empty list before any
                // transaction is opened.
                if (implied.Status != PromptStatus.OK || implied.Value == null || implied.Value.Count == 0)
                {
                    return ids;
                }

                // Read-only transaction; the Commit below only ends it, since nothing is opened
                // for write.
                using var tr = db.TransactionManager.StartTransaction();
                foreach (Autodesk.AutoCAD.EditorInput.SelectedObject so in implied.Value)
                {
                    if (so is null)
                    {
                        continue;
                    }

                    if (so.ObjectId.IsNull)
                    {
                        continue;
                    }

                    // openErased is false, so an erased id throws, and through the outer catch
                    // ends the scan with the ids gathered so far.
                    if (tr.GetObject(so.ObjectId, OpenMode.ForRead, false) is not Entity e)
                    {
                        continue;
                    }

                    // The same seven curve types the room geometry collector converts; anything
                    // else, such as text or block references, is dropped without being counted.
                    if (e is Line ||
                        e is Arc ||
                        e is Circle ||
                        e is Polyline ||
                        e is Polyline2d ||
                        e is Polyline3d ||
                        e is Spline)
                    {
                        ids.Add(so.ObjectId);
                    }
                }
                tr.Commit();
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Turns model-space or selected curves into ServerEntity records. Lines, arcs and circles
        /// pass through. Polylines without bulges are sent as vertex lists. Bulged polylines, 2D
        /// and 3D polylines and splines are broken into line segments within the chord tolerance.
        /// Other types are counted and reported, not sent.
        /// </summary>
        private static List<ServerEntity> CollectRoomDimensionsGeometry(Database db, Editor ed, bool useSelectedGeometry)
        {
            // Records are built in drawing order of the id source, and whatever was added before
            // an exception is still returned.
            var geometry = new List<ServerEntity>();
            // Skipped entities are counted per .NET type name; example: two DBText and one
            // BlockReference give "DBText:2, BlockReference:1" in the final message.
            var unsupportedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Uses the same chord-tolerance preference as the double-line collector. A
                // missing, non-numeric or non-positive value falls back to 0.001.
                var tolRaw = PreferencesService.GetKv("double_line_tessellation_chord_tol", "0.001");
                var tolChord = 0.001;
                if (double.TryParse(tolRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedTol) && parsedTol > 0)
                {
                    tolChord = parsedTol;
                }

                // One read-only transaction covers the whole scan; the commit at the end changes
                // nothing.
                using var tr = db.TransactionManager.StartTransaction();
                // Model space is opened in every mode because its ids are the default source when
                // no selection is used.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // Cast is lazy, so model space is enumerated inside the loop while the transaction
                // is still open.
                IEnumerable<ObjectId> ids = ms.Cast<ObjectId>();
                // The explicit pick prompt is shown only when there is no implied selection. A
                // cancelled or empty pick yields no ids, which callers treat as "nothing
                // selected".
                if (useSelectedGeometry)
                {
                    var sel = ed.SelectImplied();
                    // A non-empty implied selection wins over model space and suppresses the pick
                    // prompt.
                    if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                    {
                        ids = sel.Value.GetObjectIds();
                    }
                    else
                    {
                        // Force explicit user pick when implied selection is unavailable.
                        var pso = new PromptSelectionOptions
                        {
                            MessageForAdding = "\n[Lanretia] Select room boundary/wall geometry for room dimensions:",
                            RejectObjectsFromNonCurrentSpace = true
                        };
                        var picked = ed.GetSelection(pso);
                        // Cancel, an empty pick or any non-OK status falls through to an empty id
                        // list.
                        if (picked.Status == PromptStatus.OK && picked.Value != null && picked.Value.Count > 0)
                        {
                            ids = picked.Value.GetObjectIds();
                        }
                        else
                        {
                            ids = Array.Empty<ObjectId>();
                        }
                    }
                }

                // Each id is opened for read; entities that are not Entity objects are skipped.
                foreach (var id in ids)
                {
                    // openErased is false, so an erased id throws and the outer catch ends the
                    // scan, keeping earlier records.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e)
                    {
                        continue;
                    }

                    var layer = Layers.GetEntityLayer(e);

                    // Line ends are sent as X and Y only; any Z is dropped, so the server works on
                    // a flat plan.
                    if (e is Line line)
                    {
                        geometry.Add(new ServerEntity
                        {
                            type = "line",
                            layer = layer,
                            x1 = line.StartPoint.X,
                            y1 = line.StartPoint.Y,
                            x2 = line.EndPoint.X,
                            y2 = line.EndPoint.Y
                        });
                    }
                    else if (e is Polyline pl)
                    {
                        // Each vertex is checked until the first bulge is found.
                        bool hasBulge = false;
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            // A single bulge above 1e-8 at any vertex sends the whole polyline as
                            // tessellated lines, because the vertex-list form has no bulge data.
                            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-8)
                            {
                                hasBulge = true;
                                break;
                            }
                        }

                        if (!hasBulge)
                        {
                            // Each vertex becomes a two-element [x, y] list.
                            var verts = new List<List<double>>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var p = pl.GetPoint2dAt(i);
                                verts.Add(new List<double> { p.X, p.Y });
                            }

                            // closed carries Polyline.Closed; for a closed shape the first vertex
                            // is not repeated at the end of the list.
                            geometry.Add(new ServerEntity
                            {
                                type = "polyline",
                                layer = layer,
                                vertices = verts,
                                closed = pl.Closed
                            });
                        }
                        else
                        {
                            // The whole polyline, straight parts included, is sent as line
                            // records, each tagged with the polyline's layer.
                            foreach (var ln in CurveTessellator.TessellateToLines(pl, tolChord))
                            {
                                geometry.Add(new ServerEntity
                                {
                                    type = "line",
                                    layer = layer,
                                    x1 = ln.StartPoint.X,
                                    y1 = ln.StartPoint.Y,
                                    x2 = ln.EndPoint.X,
                                    y2 = ln.EndPoint.Y
                                });
                            }
                        }
                    }
                    else if (e is Arc arc)
                    {
                        // Angles go from radians to degrees; example: StartAngle π/2 gives
                        // startDeg 90. The center's Z and the arc's normal are not sent.
                        geometry.Add(new ServerEntity
                        {
                            type = "arc",
                            layer = layer,
                            cx = arc.Center.X,
                            cy = arc.Center.Y,
                            radius = arc.Radius,
                            startDeg = arc.StartAngle * 180.0 / Math.PI,
                            endDeg = arc.EndAngle * 180.0 / Math.PI
                        });
                    }
                    else if (e is Circle circle)
                    {
                        // Circles keep their exact form as center and radius instead of being
                        // tessellated.
                        geometry.Add(new ServerEntity
                        {
                            type = "circle",
                            layer = layer,
                            cx = circle.Center.X,
                            cy = circle.Center.Y,
                            radius = circle.Radius
                        });
                    }
                    else if (e is Polyline2d pl2d)
                    {
                        // 2D polylines are always tessellated, even with only straight segments,
                        // because only the lightweight Polyline gets the vertex-list form.
                        foreach (var ln in CurveTessellator.TessellateToLines(pl2d, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else if (e is Polyline3d pl3d)
                    {
                        // 3D polylines are tessellated the same way; the line records drop every Z
                        // value.
                        foreach (var ln in CurveTessellator.TessellateToLines(pl3d, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else if (e is Spline sp)
                    {
                        // Splines have no exact form in the record, so they are always sent as
                        // line pieces within the chord tolerance.
                        foreach (var ln in CurveTessellator.TessellateToLines(sp, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else
                    {
                        // The count is keyed by the runtime type name; the comparer ignores case.
                        var tn = e.GetType().Name;
                        unsupportedCounts[tn] = unsupportedCounts.TryGetValue(tn, out var c) ? c + 1 : 1;
                    }
                }

                // Reached only when the scan finished without an exception.
                tr.Commit();
            }
            catch
            {
                // swallow
            }

            // The skipped-type report runs even after an early exception, listing what was counted
            // up to that point.
            if (unsupportedCounts.Count > 0)
            {
                ed.WriteMessage("\n[Lanretia] Unsupported room-dim geometry skipped: " +
                    string.Join(", ", unsupportedCounts.Select(kv => $"{kv.Key}:{kv.Value}")));
            }

            // The list may be empty or partial; callers decide whether empty stops the run or
            // triggers a fallback.
            return geometry;
        }

        /// <summary>
        /// Plans a column grid: checks the column-layer answer and layer, saves every choice,
        /// probes the service, collects column boxes, sends them to the center-line planner and
        /// draws the returned grid lines, bubbles and dimensions in one transaction. status
        /// receives short progress lines; an auth or signature failure reruns the method with the
        /// matching retry flag cleared.
        /// </summary>
        public static async Task CreateCenterLinePlanAsync(
            Editor ed,
            Database db,
            string columnLayerSame = "Yes",
            string columnLayer = "COLUMNS",
            double textHeight = 2.5,
            bool useSelectedGeometry = false,
            string gridLayer = "AI_GRID",
            string dimLayer = Layers.DimLayer,
            string bubbleLayer = "AI_GRID_LABELS",
            string unitsSuffix = "",
            bool incrementalDimensioning = false,
            bool allowAuthRetry = true,
            bool allowSignatureRetry = true,
            Action<string>? status = null)
        {
            // Exceptions from the status callback are swallowed, so a failing progress handler
            // cannot abort planning.
            void Report(string message)
            {
                try { status?.Invoke(message); } catch { }
            }

            try
            {
                // Binary diagnostics are written before the credit gate, so they appear even when
                // the run stops for credits.
                LogPluginBinaryInfo(ed);
                // The credit gate runs before the confirmation and layer checks, so a refused run
                // does none of them.
                if (!FeatureAccessService.TryBeginTaskFeature("Center Line Plan"))
                {
                    ed.WriteMessage("\n[Lanretia] Trial credits are low. Open the Upgrade tab in Lanretia to continue.");
                    Report("Upgrade for more credits to continue Center Line Plan.");
                    return;
                }

                // Yes-like words (such as "Yes", "Y", "Ok", "True", "1"), ignoring case, confirm
                // the columns share one layer. Layer mode stops without a confirmation. Selection
                // mode skips this check.
                var layerWasAffirmative =
                    columnLayerSame.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Yeah", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Yup", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Sure", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Ok", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Okay", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Confirm", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("Correct", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("True", StringComparison.OrdinalIgnoreCase) ||
                    columnLayerSame.Equals("1", StringComparison.OrdinalIgnoreCase);

                if (!useSelectedGeometry && !layerWasAffirmative)
                {
                    ed.WriteMessage("\n[Lanretia] Please organize all columns on a single layer and try again.");
                    Report("Center line aborted: columns must be on the same layer.");
                    return;
                }
                
                // The blank-layer default is applied before the existence check and the save
                // below, so "COLUMNS" is what gets checked and stored.
                if (string.IsNullOrWhiteSpace(columnLayer))
                    columnLayer = "COLUMNS"; // default

                // The existence check applies only in layer mode; in selection mode the layer is
                // used only as a request option, so a missing layer does not stop the run.
                if (!useSelectedGeometry && !LayerExists(db, columnLayer))
                {
                    ed.WriteMessage($"\n[Lanretia] Layer '{columnLayer}' does not exist. Please check the layer name and try again.");
                    Report($"Center line aborted: layer '{columnLayer}' was not found.");
                    return;
                }

                // Persist last-used choices so reopening the tab can prefill them.
                PreferencesService.SetKv("center_line_column_layer", columnLayer);
                // Saved with the invariant culture so the stored number parses the same under any
                // locale.
                PreferencesService.SetKv("center_line_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
                PreferencesService.SetKv("center_line_use_selected_geometry", useSelectedGeometry ? "true" : "false");

                // Defaults if UI/command didn't provide them
                if (string.IsNullOrWhiteSpace(gridLayer)) gridLayer = "AI_GRID";
                if (string.IsNullOrWhiteSpace(dimLayer)) dimLayer = Layers.DimLayer;
                if (string.IsNullOrWhiteSpace(bubbleLayer)) bubbleLayer = "AI_GRID_LABELS";

                // The three layer names are saved after their blank defaults are applied, so the
                // stored values are never blank.
                PreferencesService.SetKv("center_line_grid_layer", gridLayer);
                PreferencesService.SetKv("center_line_dim_layer", dimLayer);
                PreferencesService.SetKv("center_line_bubble_layer", bubbleLayer);

                // Legacy target layer preference retained for backward compatibility.
                PreferencesService.SetKv("center_line_target_layer", gridLayer);

                // A suffix of "none" means no suffix. A null suffix throws here and is reported
                // through the general error path.
                if (unitsSuffix.Equals("none", StringComparison.OrdinalIgnoreCase))
                    unitsSuffix = "";

                PreferencesService.SetKv("center_line_units_suffix", unitsSuffix ?? "");
                PreferencesService.SetKv("center_line_incremental_dimensioning", incrementalDimensioning ? "true" : "false");

                var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                              ?? "https://api.lanretia.example";
                // Blocks the calling thread on the health probe, as do the planner call below and
                // the area command.
                if (!IsApiReachableAsync(apiBase, 2500).GetAwaiter().GetResult())
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Center line plan requires an internet connection.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect to the internet and try again.");
                    Report("Center line failed: API is unreachable/offline.");
                    return;
                }

                // Candidates are collected only after the probe succeeds, so an offline run never
                // reads the drawing.
                var columnCandidates = CollectCenterLineColumnCandidates(db, ed, columnLayer, useSelectedGeometry);
                // The two empty cases get different messages because selection mode has no layer
                // to name.
                if (columnCandidates.Count == 0)
                {
                    if (useSelectedGeometry)
                    {
                        ed.WriteMessage("\n[Lanretia] No selected column entities found for center line planning.");
                        Report("Center line aborted: no selected column entities found.");
                    }
                    else
                    {
                        ed.WriteMessage($"\n[Lanretia] No entities found on layer '{columnLayer}' for center line planning.");
                        Report($"Center line aborted: no entities found on layer '{columnLayer}'.");
                    }
                    return;
                }

                // The count sent matches the candidate list exactly; nothing is filtered after
                // collection.
                ed.WriteMessage($"\n[Lanretia] Sending {columnCandidates.Count} column candidates to cloud center-line planner...");
                Report($"Sending {columnCandidates.Count} column candidates to cloud center-line planner...");

                // Timing starts just before the request and stops after drawing, so the saved-time
                // figure excludes settings and collection.
                var apiSw = System.Diagnostics.Stopwatch.StartNew();
                var aiClient = new AiClient(apiBase);
                // Unlike the other requests, the metadata has no selectedGeometryOnly entry, and
                // the options carry only height and column layer; grid, dimension and bubble
                // layers stay local to the drawing step.
                var payload = new CenterLinePlanRequestDto
                {
                    Columns = columnCandidates,
                    Options = new CenterLineOptionsDto
                    {
                        TextHeight = textHeight,
                        ColumnLayer = columnLayer
                    },
                    Metadata = new Dictionary<string, object>
                    {
                        ["source"] = "plugin",
                        ["pluginVersion"] = "1.0.0",
                        ["requestId"] = Guid.NewGuid().ToString("N")
                    }
                };

                // Failures rethrow in their original type into the catch below, where the message
                // is checked for auth and signature codes.
                var response = aiClient.CreateCenterLinePlanAsync(payload).GetAwaiter().GetResult();

                // A response marked unsuccessful reports the server message to both the command
                // line and status, and draws nothing.
                if (!response.Success)
                {
                    ed.WriteMessage($"\n[Lanretia] Center line planning failed: {response.Message}");
                    Report($"Center line planning failed: {response.Message}");
                    return;
                }

                // Keep legacy grid-generation code unchanged by converting server lines into GridLine structs.
                var horizontals = ConvertServerGridLines(response.Horizontals, isHorizontal: true);
                var verticals = ConvertServerGridLines(response.Verticals, isHorizontal: false);

                // Only both lists empty counts as failure; a grid with lines in a single direction
                // still proceeds to drawing.
                if (horizontals.Count == 0 && verticals.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] Cloud planner returned no grid lines.");
                    Report("Center line planning failed: cloud planner returned no grid lines.");
                    return;
                }

                // Each placement copies a candidate's bounding box and box center into the type
                // DimensionGridPlacer takes.
                var placements = columnCandidates.Select(c => new ColumnPlacement
                {
                    CentroidX = c.CentroidX,
                    CentroidY = c.CentroidY,
                    MinX = c.MinX,
                    MinY = c.MinY,
                    MaxX = c.MaxX,
                    MaxY = c.MaxY
                }).ToList();

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The document is locked only when db belongs to the active document; for any
                // other database no lock is taken.
                using var cmdLock = ReferenceEquals(doc?.Database, db) ? doc!.LockDocument() : null;

                // One transaction covers grid lines, bubbles and dimensions; if anything inside
                // throws, it is disposed uncommitted and none of it stays in the drawing.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Model space is opened for write because the grid placer appends new entities
                    // there.
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    DimensionGridPlacer.AddGridAndDimensions(
                        tr,
                        db,
                        ms,
                        horizontals,
                        verticals,
                        gridLayer,
                        dimLayer,
                        bubbleLayer,
                        textHeight,
                        unitsSuffix,
                        incrementalDimensioning,
                        placements);
                    // Commit happens only after every grid line, bubble and dimension was added
                    // without an exception.
                    tr.Commit();
                }

                // The statistics come from the planner's line lists, not from counting database
                // entities.
                var (rows, cols, linesCreated) = GridBuilder.GetGridStats(horizontals, verticals);
                var (dimsH, dimsV, dimsO) = DimensionGridPlacer.GetDimensionStats(horizontals, verticals);
                // Example: 5 horizontal, 4 vertical and 2 overall dimensions give dimsPlaced 11.
                var dimsPlaced = dimsH + dimsV + dimsO;

                apiSw.Stop();
                // center_line_plan is the estimate key, with 3600 seconds as the fallback passed
                // alongside it.
                RecordTimeSavedFromManualEstimate("center_line_plan", 3600, apiSw.Elapsed.TotalSeconds);
                UsageTracker.Instance.AddTask(1);

                ed.WriteMessage(
                    $"\n[Lanretia] Center line plan: {columnCandidates.Count} column candidates -> {rows} rows x {cols} columns; " +
                    $"grid lines: {linesCreated}; dims placed: {dimsPlaced} ({dimsH} horizontal + {dimsV} vertical + {dimsO} overall).");
                Report($"Center line created: {linesCreated} grid lines, {dimsPlaced} dimensions.");
            }
            catch (Exception ex)
            {
                // A null message becomes empty so the code extraction and substring tests cannot
                // throw inside the catch.
                var msg = ex.Message ?? string.Empty;
                // The code is the bracketed word after "Center-line API failed", or null; example:
                // "[AUTH_EXPIRED]" gives AUTH_EXPIRED.
                var code = TryExtractApiErrorCode(msg);
                bool looksLikeAuthFailure =
                    IsAuthFailureCode(code) ||
                    msg.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("authentication required", StringComparison.OrdinalIgnoreCase) >= 0;

                // An auth-looking failure triggers one silent refresh and one recursive retry.
                // allowAuthRetry=false on that retry stops a loop. The refresh is still attempted
                // when a retry is no longer allowed.
                if (looksLikeAuthFailure)
                {
                    // Blocking wait inside an async method; the command thread is held until the
                    // refresh finishes.
                    var refreshed = AuthenticationService.TryRefreshSessionAsync(forceRefresh: true).GetAwaiter().GetResult();
                    // The refresh is attempted even when allowAuthRetry is false; only the rerun
                    // depends on the flag.
                    if (refreshed && allowAuthRetry)
                    {
                        ed.WriteMessage("\n[Lanretia] Session refreshed. Retrying Center Line Plan...");
                        // The rerun repeats the whole method, including diagnostics, the credit
                        // gate, the settings save, the probe and collection, with the same
                        // arguments and status callback.
                        await CreateCenterLinePlanAsync(
                            ed,
                            db,
                            columnLayerSame,
                            columnLayer,
                            textHeight,
                            useSelectedGeometry,
                            gridLayer,
                            dimLayer,
                            bubbleLayer,
                            unitsSuffix,
                            incrementalDimensioning,
                            allowAuthRetry: false,
                            allowSignatureRetry: allowSignatureRetry,
                            status: status);
                        return;
                    }

                    // Reached when the refresh failed or this call is itself the auth rerun.
                    ed.WriteMessage("\n[Lanretia] Session refresh failed or retried already. Please sign in again or retry.");
                    Report("Center line requires re-authentication. Please sign in again.");
                    AuthenticationService.RequireAuthenticationCached("Center Line Plan");
                    return;
                }

                // Checked only after the auth test, so a message matching both is handled as an
                // auth failure.
                var looksLikeSignatureFailure =
                    IsSignatureFailureCode(code) ||
                    msg.IndexOf("signature", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("body hash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("replay", StringComparison.OrdinalIgnoreCase) >= 0;

                if (looksLikeSignatureFailure)
                {
                    // Signature, body-hash or replay failures are retried once with
                    // allowSignatureRetry=false. Each retry flag is passed on separately, so one
                    // run can make at most one retry of each kind.
                    if (allowSignatureRetry)
                    {
                        ed.WriteMessage("\n[Lanretia] Request signature validation failed. Retrying automatically...");
                        Report("Center line request validation failed once. Retrying automatically...");
                        await CreateCenterLinePlanAsync(
                            ed,
                            db,
                            columnLayerSame,
                            columnLayer,
                            textHeight,
                            useSelectedGeometry,
                            gridLayer,
                            dimLayer,
                            bubbleLayer,
                            unitsSuffix,
                            incrementalDimensioning,
                            allowAuthRetry: allowAuthRetry,
                            allowSignatureRetry: false,
                            status: status);
                        return;
                    }

                    // Reached on a signature failure when this call is already the signature
                    // rerun; no sign-in is requested.
                    ed.WriteMessage("\n[Lanretia] Request signature validation failed twice. Please retry after API redeploy.");
                    Report("Center line request validation failed. Please retry in a moment.");
                    return;
                }

                // Any other failure goes to both the command line and status with the raw message.
                ed.WriteMessage($"\n[Lanretia] Error: {ex.Message}");
                Report($"Center line failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false when the layer table cannot be read, which in layer mode stops center-line
        /// planning with a "does not exist" message.
        /// </summary>
        private static bool LayerExists(Database db, string layerName)
        {
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The name is looked up as given; blank names were replaced by the caller before
                // this call.
                var ok = lt.Has(layerName);
                tr.Commit();
                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each candidate's centroid is the center of its bounding box, not a true centroid.
        /// Example: extents (0,0)-(4,2) give (2,1).
        /// </summary>
        private static List<CenterLineColumnCandidateDto> CollectCenterLineColumnCandidates(
            Database db,
            Editor ed,
            string layerName,
            bool useSelectedGeometry)
        {
            // The candidate list is built in id order and survives an exception in the scan.
            var candidates = new List<CenterLineColumnCandidateDto>();

            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // In layer mode every model-space entity is visited, and the layer test below does
                // the filtering.
                IEnumerable<ObjectId> ids = ms.Cast<ObjectId>();
                if (useSelectedGeometry)
                {
                    var sel = ed.SelectImplied();
                    // With no implied selection the id list becomes empty; there is no pick prompt
                    // and no model-space fallback.
                    ids = sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0
                        ? sel.Value.GetObjectIds()
                        : Array.Empty<ObjectId>();
                }

                foreach (var id in ids)
                {
                    // The open is outside the per-entity try, so an erased id throws to the outer
                    // catch and ends the scan with the candidates found so far.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e)
                    {
                        continue;
                    }

                    // In layer mode the layer name must match exactly, ignoring case. In selection
                    // mode the layer is ignored.
                    if (!useSelectedGeometry && !string.Equals(e.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Entities without extents throw from GeometricExtents; this inner catch skips
                    // only that entity and scanning continues.
                    try
                    {
                        var ext = e.GeometricExtents;
                        // Only X and Y of the extents are used; Z is ignored.
                        double minX = ext.MinPoint.X;
                        double minY = ext.MinPoint.Y;
                        double maxX = ext.MaxPoint.X;
                        double maxY = ext.MaxPoint.Y;

                        // A NaN in any corner skips the entity, since its box center could not be
                        // computed.
                        if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(maxX) || double.IsNaN(maxY))
                        {
                            continue;
                        }

                        double cx = (minX + maxX) * 0.5;
                        double cy = (minY + maxY) * 0.5;

                        // EntityType is the .NET class name, such as "Circle" or "BlockReference",
                        // so the server sees what kind of object each box came from.
                        candidates.Add(new CenterLineColumnCandidateDto
                        {
                            EntityType = e.GetType().Name,
                            Layer = e.Layer,
                            CentroidX = cx,
                            CentroidY = cy,
                            MinX = minX,
                            MinY = minY,
                            MaxX = maxX,
                            MaxY = maxY
                        });
                    }
                    catch
                    {
                    }
                }

                tr.Commit();
            }
            catch
            {
            }

            // Any failure outside a single entity returns the candidates found so far, possibly
            // none, which the caller reports as no entities found.
            return candidates;
        }

        /// <summary>
        /// Pulls a bracketed code from messages containing "Center-line API failed", looking only
        /// at the first brackets after that prefix. Example: "Center-line API failed
        /// [AUTH_EXPIRED]: ..." gives "AUTH_EXPIRED". Empty brackets or no prefix give null.
        /// </summary>
        private static string TryExtractApiErrorCode(string? message)
        {
            // Null, empty or whitespace-only messages give null without any search.
            if (string.IsNullOrWhiteSpace(message))
                return null;

            // The prefix is found ignoring case, so "center-line api failed" also matches.
            int prefixIdx = message.IndexOf("Center-line API failed", StringComparison.OrdinalIgnoreCase);
            if (prefixIdx < 0)
                return null;

            // The bracket search starts at the prefix, so brackets earlier in the message are
            // ignored.
            int open = message.IndexOf('[', prefixIdx);
            if (open < 0)
                return null;

            int close = message.IndexOf(']', open + 1);
            // This test covers both a missing ']' (index -1) and empty brackets "[]", where close
            // equals open + 1.
            if (close <= open + 1)
                return null;

            // Example: "[ AUTH_X ]" with open at 10 and close at 19 takes 8 characters from 11, "
            // AUTH_X ", trimmed to AUTH_X.
            var code = message.Substring(open + 1, close - open - 1).Trim();
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }

        /// <summary>
        /// Prefix match ignoring case: AUTH_EXPIRED and auth_invalid both count, while null or
        /// blank never does.
        /// </summary>
        private static bool IsAuthFailureCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            return code.StartsWith("AUTH_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule with the SIGNATURE_ prefix; example: SIGNATURE_MISMATCH counts, SIG_BAD does
        /// not.
        /// </summary>
        private static bool IsSignatureFailureCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            return code.StartsWith("SIGNATURE_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saved time is the manual estimate minus the real elapsed time, floored at zero. Example:
        /// 3600 s estimated, 42 s elapsed gives 3558 s. Negative elapsed time counts as 0, and any
        /// failure is ignored so it never breaks the command.
        /// </summary>
        internal static void RecordTimeSavedFromManualEstimate(string timeEstimatesKey, int fallbackSeconds, double elapsedSeconds)
        {
            // Clamping first means a negative elapsed time cannot raise the saved time above the
            // estimate.
            if (elapsedSeconds < 0)
            {
                elapsedSeconds = 0;
            }

            try
            {
                // Estimates are loaded before each lookup; a failure in loading or tracking is
                // ignored by the catch below.
                TimeEstimates.EnsureLoaded();
                var manualSeconds = TimeEstimates.GetSeconds(timeEstimatesKey, fallbackSeconds);
                var savedSeconds = Math.Max(0, manualSeconds - elapsedSeconds);
                // Only a positive saving is recorded, so a run slower than the estimate adds
                // nothing to the tracker.
                if (savedSeconds > 0)
                {
                    UsageTracker.Instance.AddTimeSaved(TimeSpan.FromSeconds(savedSeconds));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null list gives an empty result. Null hit lists become empty. Each grid line is a new
        /// Line that is not yet in the database.
        /// </summary>
        private static List<GridLine> ConvertServerGridLines(IEnumerable<ServerCenterLineGridLineDto> lines, bool isHorizontal)
        {
            // The result keeps the server's line order.
            var result = new List<GridLine>();
            foreach (var l in lines ?? Enumerable.Empty<ServerCenterLineGridLineDto>())
            {
                // Z is fixed at 0 for both ends, so every grid line lies in the XY plane.
                var ln = new Line(new Point3d(l.X1, l.Y1, 0), new Point3d(l.X2, l.Y2, 0));
                // Hit points keep the server's order and also get Z 0.
                var hits = (l.Hits ?? new List<ServerPoint2>()).Select(h => new Point3d(h.X, h.Y, 0)).ToList();
                // AxisValue is copied unchanged; the direction comes from the caller's flag, not
                // from the line's own geometry.
                result.Add(new GridLine
                {
                    Line = ln,
                    IsHorizontal = isHorizontal,
                    AxisValue = l.AxisValue,
                    Hits = hits
                });
            }

            return result;
        }

        /// <summary>
        /// Creates double-line walls: clamps and saves the settings, collects wall curves, converts
        /// thickness from meters to drawing units, then either runs the local solver or sends the
        /// geometry to the service, takes a sync result or polls a job, converts the result to
        /// entities, shifts them into place and writes them on the AutoCAD thread. Failures are
        /// reported but never retried.
        /// </summary>
        public static async Task CreateDoubleLinePlanAsync(
            Editor ed, 
            Database db, 
            double exteriorThickness = 0.23,
            double interiorThickness = 0.115,
            string alignmentModeStr = "CenterLine",
            string targetLayer = "AI_WALLS_DOUBLE",
            bool useSelectedGeometry = true,
            Action<string>? status = null)
        {
            // Exceptions from the status callback are swallowed, so a failing handler cannot
            // interrupt the run.
            void Report(string message)
            {
                try { status?.Invoke(message); } catch { }
            }

            try
            {
                // Binary diagnostics are written first, before any setting is saved.
                LogPluginBinaryInfo(ed);
                // Clamped to a small positive value so a zero or negative setting never reaches
                // the solver as a zero thickness.
                double exteriorThicknessMeters = Math.Max(0.000001, exteriorThickness);

                // A blank target layer becomes AI_WALLS_DOUBLE, and that value is both saved and
                // used for output.
                if (string.IsNullOrWhiteSpace(targetLayer))
                    targetLayer = "AI_WALLS_DOUBLE";

                // Persist last-used choices so reopening the tab can prefill them.
                PreferencesService.SetKv("double_line_exterior_thickness", exteriorThickness.ToString(CultureInfo.InvariantCulture));
                // The interior thickness is stored as received, without clamping.
                PreferencesService.SetKv("double_line_interior_thickness", interiorThickness.ToString(CultureInfo.InvariantCulture));
                // The effective value saved is the clamped meter thickness; example: an entry of 0
                // is stored as 0.000001.
                PreferencesService.SetKv("double_line_manual_effective_thickness", exteriorThicknessMeters.ToString(CultureInfo.InvariantCulture));
                // The alignment preference is stored as CenterLine whatever alignmentModeStr
                // holds.
                PreferencesService.SetKv("double_line_alignment", "CenterLine");
                PreferencesService.SetKv("double_line_target_layer", targetLayer);
                PreferencesService.SetKv("double_line_use_selected_geometry", useSelectedGeometry ? "true" : "false");

                // The layer filter is read only for model-space scans; selection mode passes an
                // empty filter.
                var sourceLayerFilter = string.Empty;
                if (!useSelectedGeometry)
                {
                    sourceLayerFilter = (PreferencesService.GetKv("double_line_source_layer", "") ?? string.Empty).Trim();
                }

                // Collection happens before the unit conversion and solver choice, so its
                // diagnostic lines come first in the output.
                var geometry = CollectDoubleLineSourceGeometry(db, ed, useSelectedGeometry, sourceLayerFilter);
                // A null database is treated as a meter drawing for the conversion.
                var drawingUnitInMeters = Units.LengthUnitToMeters(db?.Insunits ?? UnitsValue.Meters);
                if (drawingUnitInMeters <= 1e-12)
                {
                    drawingUnitInMeters = 1.0;
                }

                // Thickness is treated as meters and converted to drawing units. Example: 0.23 m
                // in a millimeter drawing (0.001 m per unit) gives 230 units. A scale of 1e-12 or
                // less is replaced by 1 so the division stays finite.
                double effectiveThickness = exteriorThicknessMeters / drawingUnitInMeters;
                // The log shows both thickness forms; example: 0.23 m in a millimeter drawing
                // prints pass_thickness_du=230.
                ed.WriteMessage($"\n[Lanretia] Units: drawing={db?.Insunits}, metersPerDrawingUnit={drawingUnitInMeters:0.######}, pass_thickness_m={exteriorThicknessMeters:0.###}, pass_thickness_du={effectiveThickness:0.###}");
                Report($"Collected {geometry.Count} source entities.");

                // An empty collection stops the run before any solver choice, credit gate or
                // network call.
                if (geometry.Count == 0)
                {
                    ed.WriteMessage("\n[Lanretia] No supported line/polyline geometry found.");
                    Report("No supported line/polyline geometry found.");
                    return;
                }

                // Each solver flag is on only for the exact text "true", ignoring case; any other
                // stored value counts as off.
                var preferLocalSolver = string.Equals(
                    PreferencesService.GetKv("double_line_use_local_solver", "false"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                var forceApiSolver = string.Equals(
                    PreferencesService.GetKv("force_api_solver", "false"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                var forceLocalSolver = string.Equals(
                    PreferencesService.GetKv("force_local_solver", "false"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                // Both force flags set is rejected outright rather than letting one flag win.
                if (forceApiSolver && forceLocalSolver)
                {
                    ed.WriteMessage("\n[Lanretia] Invalid flags: both force_api_solver and force_local_solver are true.");
                    return;
                }

                // Default to cloud solver, with optional local override.
                var shouldUseLocalSolver = (forceLocalSolver && !forceApiSolver) || (!forceApiSolver && preferLocalSolver);

                var apiBase = (Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/'))
                              ?? "https://api.lanretia.example";
                // Example outcomes: force_local alone picks local; force_api alone picks the API
                // even when the local preference is on; with neither forced, local is chosen only
                // when double_line_use_local_solver is true.
                ed.WriteMessage($"\n[Lanretia] Double-line runtime: solver_path={(shouldUseLocalSolver ? "local" : "api")}, pref_local={preferLocalSolver}, force_api={forceApiSolver}, force_local={forceLocalSolver}, api_base={apiBase}");
                Report(shouldUseLocalSolver ? "Using local solver." : "Using API solver.");

                if (shouldUseLocalSolver)
                {
                    // Exterior thickness is passed for both exterior and interior, and alignment
                    // is always CenterLine, whatever interiorThickness and alignmentModeStr say.
                    // The local path skips the reachability, credit and API version checks.
                    RunLocalDoubleLinePlan(ed, db, effectiveThickness, effectiveThickness, AlignmentMode.CenterLine, targetLayer, useSelectedGeometry, geometry);
                    return;
                }

                // The task gate runs only on the API path, and before the first await leaves the
                // main thread, so its sign-in dialog and subscribe tab open on the UI thread.
                if (!FeatureAccessService.TryBeginTaskFeature("Create Double Line Plan"))
                {
                    ed.WriteMessage("\n[Lanretia] Trial credits are low. Open the Upgrade tab in Lanretia to continue.");
                    Report("Upgrade for more credits to continue Double Line Plan.");
                    return;
                }

                    if (!await IsApiReachableAsync(apiBase, 2500).ConfigureAwait(false))
                    {
                        ed.WriteMessage("\n[Lanretia] You are offline. Create Double Line Plan requires an internet connection.");
                        ed.WriteMessage("\n[Lanretia] Please reconnect to the internet and try again.");
                        Report("API is unreachable. Check internet/API health.");
                        return;
                    }

                // A new client is created per run with the same base address the probe used.
                var client = new AiClient(apiBase);
                // Throws when the server reports a parseable version below
                // MinDoubleLineApiVersion. Any failure to read the version also throws, so the
                // request is never sent.
                await EnsureDoubleLineApiVersionAsync(client, ed).ConfigureAwait(false);
                // The run id is sent as RequestId and later compared with solver_run_id in the
                // result diagnostics.
                var runId = Guid.NewGuid().ToString("N");

                // Both thicknesses in the options are the exterior value already converted to
                // drawing units, and Units "drawing" marks coordinates and thicknesses as drawing
                // units.
                var payload = new DoubleLinePlanRequestDto
                {
                    Geometry = geometry,
                    Options = BuildDoubleLineApiOptions(effectiveThickness, effectiveThickness, AlignmentMode.CenterLine, targetLayer, useSelectedGeometry),
                    Metadata = new DoubleLineMetadataDto
                    {
                        Units = "drawing",
                        PluginVersion = "1.0.0",
                        RequestId = runId
                    }
                };

                // Example: 12 lines and 3 arcs give "line:12, arc:3", in the order each type first
                // appears; a null type is grouped as "unknown".
                var breakdown = geometry
                    .GroupBy(g => (g.type ?? "unknown").ToLowerInvariant())
                    .Select(g => $"{g.Key}:{g.Count()}")
                    .ToArray();

                ed.WriteMessage($"\n[Lanretia] Sending {geometry.Count} entities to API for double-line generation...");
                ed.WriteMessage($"\n[Lanretia] Geometry types: {string.Join(", ", breakdown)}");
                // The logged values come from the payload itself, so they show exactly what the
                // server receives.
                ed.WriteMessage($"\n[Lanretia] Options: mode={payload.Options.AlignmentMode}, ext={payload.Options.ExteriorThickness.ToString("0.###", CultureInfo.InvariantCulture)}, int={payload.Options.InteriorThickness.ToString("0.###", CultureInfo.InvariantCulture)}, ortho={payload.Options.OrthogonalizeDegrees.ToString("0.###", CultureInfo.InvariantCulture)}, junction={payload.Options.UseJunctionCenteredGeometry}, loops={payload.Options.IncludeInteriorRoomLoops}");
                ed.WriteMessage($"\n[Lanretia] Solver run id: {runId}");
                Report($"Sending {geometry.Count} entities to API...");
                // Timing starts at the request and stops after the database write, so polling time
                // counts against the saved time.
                var doubleLineSw = Stopwatch.StartNew();
                // The accepted reply states a mode: "sync" carries the result directly, and any
                // other mode is treated as a job to poll by JobId.
                var accepted = await client.CreateDoubleLinePlanAsync(payload).ConfigureAwait(false);
                Report($"API accepted request (mode: {accepted.Mode}).");

                ServerDoubleLineResult? result = null;
                // The mode text is compared ignoring case, so "SYNC" also takes the direct result.
                if (accepted.Mode.Equals("sync", StringComparison.OrdinalIgnoreCase))
                {
                    result = accepted.Result;
                }
                else
                {
                    ed.WriteMessage("\n[Lanretia] Processing large drawing on server...");
                    // Async server job: poll until 60 s after this point, first waiting 0.7 s and
                    // growing the wait by 1.5x per poll up to 3 s (0.7, 1.05, 1.575, 2.36, 3,
                    // 3...). If the deadline passes with no "succeeded" or "failed" status, result
                    // stays null and the empty-result check below throws.
                    var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
                    var delay = TimeSpan.FromMilliseconds(700);

                    while (DateTime.UtcNow < deadline)
                    {
                        await Task.Delay(delay).ConfigureAwait(false);
                        // A missing JobId is sent as an empty string rather than skipping the
                        // poll.
                        var jobStatus = await client.GetDoubleLineJobStatusAsync(accepted.JobId ?? string.Empty).ConfigureAwait(false);
                        // This comparison is exact and case-sensitive, so "Succeeded" would keep
                        // polling until the deadline.
                        if (jobStatus.Status == "succeeded")
                        {
                            result = jobStatus.Result;
                            break;
                        }

                        if (jobStatus.Status == "failed")
                        {
                            // A failed job throws with the server's error text, which the catch
                            // below then classifies.
                            throw new InvalidOperationException(jobStatus.Error ?? "Server job failed");
                        }

                        delay = TimeSpan.FromMilliseconds(Math.Min(3000, delay.TotalMilliseconds * 1.5));
                    }
                }

                // An empty server result is turned into an exception so the shared catch below
                // reports it the same way as other API failures.
                if (result == null || result.Entities.Count == 0)
                {
                    throw new InvalidOperationException("No geometry returned from API.");
                }

                // A non-empty run id from the server must equal the one sent, so geometry from a
                // different solver run is never drawn; an absent id is accepted.
                var returnedRunId = result.Diagnostics?["solver_run_id"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(returnedRunId) && !string.Equals(returnedRunId, runId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException($"Solver run mismatch. requested={runId}, returned={returnedRunId}");
                }

                // The count reported is the server's record count, before conversion drops
                // unreadable records.
                Report($"API returned {result.Entities.Count} entities.");

                // Conversion drops records it cannot read, so the entity count can be lower than
                // result.Entities.Count; only an empty conversion is an error.
                var entities = ConvertServerEntitiesToCadEntities(result.Entities);
                if (entities.Count == 0)
                {
                    throw new InvalidOperationException("Returned geometry could not be converted to CAD entities.");
                }
                Report($"Converted {entities.Count} entities for AutoCAD.");

                var localResult = result;
                var localGeometry = geometry;
                var localThicknessMeters = exteriorThicknessMeters;
                // Drawing and the preference writes run through AutoCadMainThread because the
                // awaits above use ConfigureAwait(false) and may resume off the AutoCAD thread.
                // Values used inside are copied to locals first.
                await AutoCadMainThread.RunAsync(() =>
                {
                    // Auto-placement runs unless double_line_auto_place_shift is exactly "false",
                    // ignoring case; blank or any other value keeps it on.
                    if (!string.Equals(PreferencesService.GetKv("double_line_auto_place_shift", "true"), "false", StringComparison.OrdinalIgnoreCase))
                    {
                        var sourceBounds = GetSourceGeometryBounds(localGeometry);
                        // Zero-size source bounds (no usable points, or a single point) fall back
                        // to the wall-entity bounds read from the drawing.
                        if (sourceBounds.MinPoint == sourceBounds.MaxPoint)
                        {
                            sourceBounds = Placement2D.GetWallEntitiesBounds(db, ed);
                        }

                        // Bounds of the converted entities are taken before any shift, so the
                        // translation is computed from their server-given position.
                        var newGeometryBounds = WallDoubler.GetEntitiesBounds(entities);
                        // The translation may be a locked vector from an earlier pass rather than
                        // a newly computed one.
                        var shift = ResolveDoubleLinePlacementTranslation(db, ed, sourceBounds, newGeometryBounds, targetLayer);
                        // A shift of length 1e-12 or less is treated as none, and no move or
                        // message happens.
                        if (shift.Length > 1e-12)
                        {
                            WallDoubler.ApplyTranslation(entities, shift);
                            ed.WriteMessage("\n[Lanretia] Applied locked smart placement for this drawing/pass sequence.");
                        }
                    }

                    // written is the count AddToDatabase reports; zero becomes an exception so the
                    // shared error path reports it.
                    var written = WallDoubler.AddToDatabase(entities, db, targetLayer, ed);
                    if (written <= 0)
                    {
                        throw new InvalidOperationException("Double-line plan could not be written to the drawing.");
                    }

                    // Success status is sent before the timer stops and usage is recorded.
                    Report($"Created {written} entities on layer '{targetLayer}'.");
                    doubleLineSw.Stop();
                    RecordTimeSavedFromManualEstimate("double_line_plan", 600, doubleLineSw.Elapsed.TotalSeconds);
                    UsageTracker.Instance.AddTask(1);
                    ed.WriteMessage("\n[Lanretia] Double-line plan created via API.");
                    ed.WriteMessage($"\n[Lanretia] Generated {written} entities on layer '{targetLayer}'");
                    // The message prints the clamped meter thickness, not the drawing-unit value
                    // sent to the server.
                    ed.WriteMessage($"\n[Lanretia] Manual pass thickness applied to all selected walls: {localThicknessMeters:0.###}m");
                    Report("Double line plan created successfully.");

                    // At most three warnings are shown, joined by " | ".
                    if (localResult.Warnings != null && localResult.Warnings.Count > 0)
                    {
                        ed.WriteMessage($"\n[Lanretia] API warnings: {string.Join(" | ", localResult.Warnings.Take(3))}");
                    }

                    if (localResult.Diagnostics != null)
                    {
                        try
                        {
                            // Missing edge counts print as -1; missing thicknesses fall back to
                            // the arguments this method received.
                            var exteriorEdgeCount = localResult.Diagnostics["exterior_edge_count"]?.ToObject<int>() ?? -1;
                            var interiorEdgeCount = localResult.Diagnostics["interior_edge_count"]?.ToObject<int>() ?? -1;
                            var extT = localResult.Diagnostics["applied_exterior_thickness"]?.ToObject<double>() ?? exteriorThickness;
                            var intT = localResult.Diagnostics["applied_interior_thickness"]?.ToObject<double>() ?? interiorThickness;

                            // Absent classification fields print fixed default labels instead of
                            // blanks.
                            var classificationSource = localResult.Diagnostics["classification_source"]?.ToString() ?? "lanretia_rules";
                            // The policy object may be absent; each read through it uses
                            // null-conditional access so a missing policy gives the defaults.
                            var policy = localResult.Diagnostics["classification_policy"];
                            var mode = policy?["mode"]?.ToString() ?? "lanretia_rules";
                            var decisionStatus = policy?["decision_status"]?.ToString() ?? "accepted_lanretia";
                            var lanretiaConfidence = policy?["lanretia_confidence"]?.ToObject<double>() ?? 0.0;

                            ed.WriteMessage($"\n[Lanretia] Diagnostics: exteriorEdges={exteriorEdgeCount}, interiorEdges={interiorEdgeCount}, extT={extT:0.###}, intT={intT:0.###}");
                            ed.WriteMessage($"\n[Lanretia] Classification: mode={mode}, source={classificationSource}, status={decisionStatus}, lanretiaConf={lanretiaConfidence:0.###}");
                        }
                        catch
                        {
                            // ignore diagnostics parsing failures
                        }
                    }
                }, "Create Double Line Plan").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Credit, auth and offline failures are told apart only by exception type or by
                // substrings in the message, so the wording of server errors matters here.
                AutoCadMainThread.ReportUnhandled(ex, "Create Double Line Plan");
                var msg = ex.Message ?? string.Empty;
                // Credit errors are tested first; ReportUnhandled has already been called for
                // every failure, whatever branch follows.
                if (FeatureAccessService.IsInsufficientCreditsError(ex))
                {
                    FeatureAccessService.HandleInsufficientCredits(ex);
                    Report("Not enough credits. Open the Upgrade tab to continue.");
                    ed.WriteMessage("\n[Lanretia] Trial credits exhausted. Open the Upgrade tab in Lanretia to continue.");
                }
                else
                if (msg.IndexOf("authentication required", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Auth failures only update status; nothing is written to the command line and
                    // no refresh is attempted in this worker.
                    Report("Authentication failed. Sign in to continue, or use trial mode with device credits.");
                }
                else if (IsOfflineLikeException(ex))
                {
                    ed.WriteMessage("\n[Lanretia] You are offline. Create Double Line Plan cannot run without internet.");
                    ed.WriteMessage("\n[Lanretia] Please reconnect and try again.");
                    Report("Double line plan failed: offline.");
                }
                else
                {
                    // Any other failure writes the raw message plus a reminder that the feature
                    // needs a live connection and sign-in.
                    ed.WriteMessage($"\n[Lanretia] Double-line API error: {ex.Message}");
                    ed.WriteMessage("\n[Lanretia] This feature requires a live API connection and valid sign-in.");
                    Report($"Double line plan failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reachable means a network interface is up and GET {apiBase}/health returns 2xx within
        /// the timeout. The timeout is at least 500 ms. Any exception counts as unreachable.
        /// </summary>
        private static async Task<bool> IsApiReachableAsync(string apiBase, int timeoutMs)
        {
            // With no network interface up, the HTTP call is skipped and the answer is immediate.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            try
            {
                // The token and HttpClient.Timeout share the same floor; example: timeoutMs 200
                // becomes 500 ms, while 2500 stays 2500.
                using var cts = new CancellationTokenSource(Math.Max(500, timeoutMs));
                // A new HttpClient per probe, disposed when the method ends.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromMilliseconds(Math.Max(500, timeoutMs))
                };

                // Trailing slashes are trimmed again here, so the path has a single separator even
                // when a caller passes an untrimmed base.
                var url = apiBase.TrimEnd('/') + "/health";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead completes once headers arrive, so the body is never read;
                // only the status code is used.
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gate before any double-line request: the method either returns normally or throws an
        /// InvalidOperationException wrapping the cause.
        /// </summary>
        private static async Task EnsureDoubleLineApiVersionAsync(AiClient client, Editor ed)
        {
            try
            {
                var info = await client.GetVersionAsync().ConfigureAwait(false);
                // The commit is cut to 8 characters, and a blank commit prints "unknown".
                ed.WriteMessage($"\n[Lanretia] API version: {info.Version} commit={Shorten(info.GitCommit, 8)} build={info.BuildTime} image={info.ImageTag}");

                // A version string that does not parse passes the gate; only a parseable, lower
                // version is rejected.
                if (Version.TryParse((info.Version ?? string.Empty).Trim(), out var parsed) &&
                    parsed < MinDoubleLineApiVersion)
                {
                    throw new InvalidOperationException($"API version {info.Version} is older than required {MinDoubleLineApiVersion}. Please redeploy API.");
                }
            }
            catch (Exception ex)
            {
                // Keep hard-fail behavior to ensure we never silently run against stale code.
                throw new InvalidOperationException("Failed API version gate check: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the loaded assembly's path, timestamp and SHA-256 to the editor. When strict
        /// checking is on and an expected hash is set, a mismatch throws. That exception is caught
        /// just below and only logged, so the command carries on.
        /// </summary>
        private static void LogPluginBinaryInfo(Editor ed)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // An empty Location makes File.Exists false below, so the timestamp and hash both
                // read "unknown".
                var path = asm.Location ?? "unknown";
                var version = asm.GetName().Version?.ToString() ?? "unknown";
                var ts = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path).ToString("u") : "unknown";
                // The hash reads the whole assembly file on every run of the double-line and
                // center-line workers.
                var sha = System.IO.File.Exists(path) ? ComputeFileSha256(path) : "unknown";
                ed.WriteMessage($"\n[Lanretia] Plugin binary: version={version}, path={path}, utc_ts={ts}, sha256={Shorten(sha, 12)}");

                // The expected hash is trimmed and lowercased so it matches the lowercase hex
                // ComputeFileSha256 produces.
                var expectedHash = PreferencesService.GetKv("lanretia_expected_plugin_sha256", "").Trim().ToLowerInvariant();
                var strictHashCheck = string.Equals(PreferencesService.GetKv("lanretia_strict_plugin_hash", "false"), "true", StringComparison.OrdinalIgnoreCase);

                // A computed value of "unknown" never equals a real expected hash, so a missing
                // file also trips the strict check.
                if (strictHashCheck && !string.IsNullOrWhiteSpace(expectedHash) &&
                    !string.Equals(expectedHash, sha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Loaded plugin hash does not match expected hash (lanretia_expected_plugin_sha256).");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Plugin binary diagnostics failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the file's SHA-256 as hex; example: the 32-byte digest becomes 64 characters.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            using var stream = System.IO.File.OpenRead(filePath);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(stream);
            // Lowercase hex, the same form the expected-hash preference is normalized to.
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Null or blank becomes "unknown"; longer values are cut to n characters.
        /// </summary>
        private static string Shorten(string value, int n)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            // Example: Shorten("abcdef0123", 8) gives "abcdef01", while a value of 8 characters or
            // fewer comes back unchanged.
            return value.Length <= n ? value : value.Substring(0, n);
        }

        public static bool IsOfflineLikeException(Exception ex)
        {
            // Any HttpRequestException or TaskCanceledException counts as offline, including
            // timeouts and cancellations. Otherwise this is a loose match on the message, so an
            // unrelated message containing "connection" also counts.
            if (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return true;
            }

            // Example: "Request timeout" matches, but "The operation timed out" does not contain
            // "timeout" and must match another phrase or the type test.
            var msg = ex.Message ?? string.Empty;
            return msg.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0
                   || msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                   || msg.IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0
                   || msg.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0
                   || msg.IndexOf("name or service not known", StringComparison.OrdinalIgnoreCase) >= 0
                   || msg.IndexOf("no such host", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Local counterpart of the API flow: builds options from the same preference keys
        /// BuildDoubleLineApiOptions reads, builds a wall graph, doubles it, applies the same
        /// placement shift and writes to the target layer. Problems end with a message and an early
        /// return; exceptions propagate to the caller's catch.
        /// </summary>
        private static void RunLocalDoubleLinePlan(
            Editor ed,
            Database db,
            double exteriorThickness,
            double interiorThickness,
            AlignmentMode alignmentMode,
            string targetLayer,
            bool useSelectedGeometry,
            List<ServerEntity> sourceGeometryForPlacement)
        {
            // Timing covers graph building, doubling and the write, and feeds the same
            // double_line_plan estimate as the API path.
            var locSw = Stopwatch.StartNew();
            var options = new DoubleLineOptions
            {
                ExteriorThickness = exteriorThickness,
                InteriorThickness = interiorThickness,
                Alignment = alignmentMode,
                TargetLayer = targetLayer,
                UseSelectedGeometry = useSelectedGeometry
            };

            // A non-numeric value leaves the options default untouched; a negative value is
            // clamped, so -5 becomes 0.
            if (double.TryParse(
                    PreferencesService.GetKv("double_line_orthogonalize_deg", "0"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var ortho))
            {
                options.OrthogonalizeDegrees = Math.Max(0.0, ortho);
            }

            // Interior room loops are on only for the exact text "true", ignoring case.
            options.IncludeInteriorRoomLoops = string.Equals(
                PreferencesService.GetKv("double_line_include_interior_loops", "false"),
                "true",
                StringComparison.OrdinalIgnoreCase);

            var junctionPref = PreferencesService.GetKv("double_line_use_junction_centered", "true");
            // Junction centering is on unless the value is exactly "false", so a blank value
            // counts as on.
            options.UseJunctionCenteredGeometry = !string.Equals(junctionPref, "false", StringComparison.OrdinalIgnoreCase);

            // A zero, negative or non-numeric tolerance leaves the options default in place.
            if (double.TryParse(
                    PreferencesService.GetKv("double_line_tessellation_chord_tol", "0.001"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var chordTol) && chordTol > 0)
            {
                options.TessellationChordTolerance = chordTol;
            }

            // The local solver rebuilds its input from the drawing, not from
            // sourceGeometryForPlacement, which is used only for the placement bounds.
            var graph = useSelectedGeometry
                ? WallGraph.BuildFromSelection(db, ed, options)
                : WallGraph.BuildFromModelSpace(db, ed, options);

            // No edges means nothing to double, so the run ends without writing or recording
            // usage.
            if (graph.Edges.Count == 0)
            {
                ed.WriteMessage("\n[Lanretia] No wall segments found for local double-line solver.");
                return;
            }

            // The second and third tuple values are printed as the exterior and interior edge
            // counts.
            var stats = graph.GetStats();
            ed.WriteMessage($"\n[Lanretia] Local diagnostics: exteriorEdges={stats.Item2}, interiorEdges={stats.Item3}, extT={options.ExteriorThickness:0.###}, intT={options.InteriorThickness:0.###}");

            // A null or empty result ends the run with a message rather than an exception.
            var entities = WallDoubler.BuildDoubleLines(graph, options, ed);
            if (entities == null || entities.Count == 0)
            {
                ed.WriteMessage("\n[Lanretia] Local double-line solver produced no geometry.");
                return;
            }

            // Placement uses the same switch, bounds fallback and locked-shift logic as the API
            // path.
            if (!string.Equals(
                    PreferencesService.GetKv("double_line_auto_place_shift", "true"),
                    "false",
                    StringComparison.OrdinalIgnoreCase))
            {
                var sourceBounds = GetSourceGeometryBounds(sourceGeometryForPlacement);
                if (sourceBounds.MinPoint == sourceBounds.MaxPoint)
                {
                    sourceBounds = Placement2D.GetWallEntitiesBounds(db, ed);
                }

                var newGeometryBounds = WallDoubler.GetEntitiesBounds(entities);
                var shift = ResolveDoubleLinePlacementTranslation(db, ed, sourceBounds, newGeometryBounds, targetLayer);
                if (shift.Length > 1e-12)
                {
                    WallDoubler.ApplyTranslation(entities, shift);
                    ed.WriteMessage("\n[Lanretia] Applied locked smart placement for this drawing/pass sequence.");
                }
            }

            // A zero write count ends with a message; saved time and usage are recorded only after
            // a non-zero write.
            var written = WallDoubler.AddToDatabase(entities, db, targetLayer, ed);
            if (written <= 0)
            {
                ed.WriteMessage("\n[Lanretia] Local double-line geometry could not be written to the drawing.");
                return;
            }

            locSw.Stop();
            RecordTimeSavedFromManualEstimate("double_line_plan", 600, locSw.Elapsed.TotalSeconds);
            UsageTracker.Instance.AddTask(1);
            ed.WriteMessage("\n[Lanretia] Double-line plan created with local (legacy) solver.");
            ed.WriteMessage($"\n[Lanretia] Generated {written} entities on layer '{targetLayer}'");
        }

        /// <summary>
        /// Builds the DTO from the same preference keys and rules RunLocalDoubleLinePlan applies to
        /// its local options, so both solvers see the same settings.
        /// </summary>
        private static DoubleLineOptionsDto BuildDoubleLineApiOptions(
            double exteriorThickness,
            double interiorThickness,
            AlignmentMode alignmentMode,
            string targetLayer,
            bool useSelectedGeometry)
        {
            // AlignmentMode in the DTO is the fixed text CenterLine.
            var options = new DoubleLineOptionsDto
            {
                ExteriorThickness = exteriorThickness,
                InteriorThickness = interiorThickness,
                AlignmentMode = "CenterLine",
                TargetLayer = targetLayer,
                UseSelectedGeometry = useSelectedGeometry
            };

            // A non-numeric angle keeps the DTO default; negatives are clamped to 0.
            if (double.TryParse(
                    PreferencesService.GetKv("double_line_orthogonalize_deg", "0"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var ortho))
            {
                options.OrthogonalizeDegrees = Math.Max(0.0, ortho);
            }

            options.IncludeInteriorRoomLoops = string.Equals(
                PreferencesService.GetKv("double_line_include_interior_loops", "false"),
                "true",
                StringComparison.OrdinalIgnoreCase);

            var junctionPref = PreferencesService.GetKv("double_line_use_junction_centered", "true");
            options.UseJunctionCenteredGeometry = !string.Equals(junctionPref, "false", StringComparison.OrdinalIgnoreCase);

            if (double.TryParse(
                    PreferencesService.GetKv("double_line_tessellation_chord_tol", "0.001"),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var chordTol) && chordTol > 0)
            {
                options.TessellationChordTolerance = chordTol;
            }

            return options;
        }

        /// <summary>
        /// The two bounds are used only when no locked shift is reused; the returned vector always
        /// has Z 0.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Vector3d ResolveDoubleLinePlacementTranslation(
            Database db,
            Editor ed,
            Extents3d sourceBounds,
            Extents3d newGeometryBounds,
            string targetLayer)
        {
            // Unless double_line_lock_shift_across_passes is "false", a stored dx/dy from an
            // earlier pass is reused as is, so successive passes land at the same offset. Both
            // values must parse; otherwise a new placement is computed and stored for later
            // passes.
            if (!string.Equals(
                    PreferencesService.GetKv("double_line_lock_shift_across_passes", "true"),
                    "false",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Both stored values are read as text and must parse with the invariant culture.
                var lockedDx = PreferencesService.GetKv("double_line_last_shift_dx", "");
                var lockedDy = PreferencesService.GetKv("double_line_last_shift_dy", "");

                if (!string.IsNullOrWhiteSpace(lockedDx) && !string.IsNullOrWhiteSpace(lockedDy) &&
                    double.TryParse(lockedDx, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx) &&
                    double.TryParse(lockedDy, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
                {
                    ed.WriteMessage("\n[Lanretia] Reusing last auto-shift vector from previous double-line operation.");
                    // The reused vector is returned as is, without checking it against the current
                    // bounds.
                    return new Autodesk.AutoCAD.Geometry.Vector3d(dx, dy, 0);
                }
            }

            // A newly found shift is stored even when locking is off, so turning the lock on later
            // reuses the last computed vector.
            var shift = Placement2D.FindOptimalPlacement(db, sourceBounds, newGeometryBounds, ed);
            PreferencesService.SetKv("double_line_last_shift_dx", shift.X.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("double_line_last_shift_dy", shift.Y.ToString(CultureInfo.InvariantCulture));
            return shift;
        }

        /// <summary>
        /// Double-line counterpart of the room collector: same record shapes, but circles are
        /// counted as unsupported, model-space scans are limited to wall layers or the configured
        /// source layer, and extra diagnostic lines are written.
        /// </summary>
        private static List<ServerEntity> CollectDoubleLineSourceGeometry(Database db, Editor ed, bool useSelectedGeometry, string sourceLayerFilter = "")
        {
            var geometry = new List<ServerEntity>();
            // Skipped types are counted by runtime type name, ignoring case, and reported after
            // the scan.
            var unsupportedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var tolRaw = PreferencesService.GetKv("double_line_tessellation_chord_tol", "0.001");
                var tolChord = 0.001;
                if (double.TryParse(tolRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedTol) && parsedTol > 0)
                {
                    tolChord = parsedTol;
                }

                using var tr = db.TransactionManager.StartTransaction();
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // Cast is lazy; model space is enumerated inside the loop while the transaction is
                // open.
                IEnumerable<ObjectId> ids = ms.Cast<ObjectId>();
                var selectedIds = Array.Empty<ObjectId>();
                if (useSelectedGeometry)
                {
                    var sel = ed.SelectImplied();
                    // Unlike the room-dimension collector, this never prompts for a pick. With no
                    // implied selection it returns an empty list.
                    if (sel.Status == PromptStatus.OK && sel.Value != null)
                    {
                        // The set's count is not checked, so an OK but empty selection continues
                        // and yields an empty list, which the caller reports as no supported
                        // geometry.
                        selectedIds = sel.Value.GetObjectIds();
                        ids = selectedIds;
                    }
                    else
                    {
                        // Returning here disposes the read-only transaction uncommitted, which
                        // changes nothing in the drawing.
                        ed.WriteMessage("\n[Lanretia] useSelectedGeometry=true but no selected entities found. Aborting instead of falling back to modelspace.");
                        return geometry;
                    }
                }

                // In model-space mode this counts every entity before filtering, so the logged
                // count can exceed what is sent.
                var sourceCount = useSelectedGeometry
                    ? selectedIds.Length
                    : ms.Cast<ObjectId>().Count();
                ed.WriteMessage($"\n[Lanretia] Source scope: {(useSelectedGeometry ? "selection" : "wall layers/modelspace")} count={sourceCount}");
                if (useSelectedGeometry && selectedIds.Length > 0)
                {
                    // At most eight handles are shown; example: ten selected give eight handles
                    // followed by ", ...".
                    var sample = selectedIds.Take(8).Select(x => x.Handle.ToString()).ToArray();
                    ed.WriteMessage($"\n[Lanretia] Selected IDs(sample): {string.Join(", ", sample)}{(selectedIds.Length > 8 ? ", ..." : "")}");
                }

                // Layer names are collected ignoring case, so "Walls" and "WALLS" count once.
                var sourceLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var id in ids)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e)
                    {
                        continue;
                    }

                    var layer = Layers.GetEntityLayer(e);
                    // Layer filtering applies only to model-space scans. A non-empty
                    // double_line_source_layer must match exactly, ignoring case. Otherwise any
                    // layer Layers.IsWallLayer accepts is used. Selected entities are taken from
                    // any layer.
                    if (!useSelectedGeometry)
                    {
                        if (!string.IsNullOrWhiteSpace(sourceLayerFilter))
                        {
                            if (!string.Equals(layer, sourceLayerFilter, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }
                        else if (!Layers.IsWallLayer(layer))
                        {
                            continue;
                        }
                    }

                    // The layer is recorded before the type test, so layers of unsupported
                    // entities also appear in the source-layer list.
                    sourceLayers.Add(layer);

                    if (e is Line line)
                    {
                        geometry.Add(new ServerEntity
                        {
                            type = "line",
                            layer = layer,
                            x1 = line.StartPoint.X,
                            y1 = line.StartPoint.Y,
                            x2 = line.EndPoint.X,
                            y2 = line.EndPoint.Y
                        });
                    }
                    else if (e is Polyline pl)
                    {
                        // A bulge above 1e-8 at any vertex sends the whole polyline as tessellated
                        // lines, as in the room collector.
                        bool hasBulge = false;
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-8)
                            {
                                hasBulge = true;
                                break;
                            }
                        }

                        if (!hasBulge)
                        {
                            var verts = new List<List<double>>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                            {
                                var p = pl.GetPoint2dAt(i);
                                verts.Add(new List<double> { p.X, p.Y });
                            }

                            geometry.Add(new ServerEntity
                            {
                                type = "polyline",
                                layer = layer,
                                vertices = verts,
                                closed = pl.Closed
                            });
                        }
                        else
                        {
                            foreach (var ln in CurveTessellator.TessellateToLines(pl, tolChord))
                            {
                                geometry.Add(new ServerEntity
                                {
                                    type = "line",
                                    layer = layer,
                                    x1 = ln.StartPoint.X,
                                    y1 = ln.StartPoint.Y,
                                    x2 = ln.EndPoint.X,
                                    y2 = ln.EndPoint.Y
                                });
                            }
                        }
                    }
                    else if (e is Arc arc)
                    {
                        // Angles are converted from radians to degrees;
                        // ConvertServerEntitiesToCadEntities applies the reverse conversion on the
                        // way back.
                        geometry.Add(new ServerEntity
                        {
                            type = "arc",
                            layer = layer,
                            cx = arc.Center.X,
                            cy = arc.Center.Y,
                            radius = arc.Radius,
                            startDeg = arc.StartAngle * 180.0 / Math.PI,
                            endDeg = arc.EndAngle * 180.0 / Math.PI
                        });
                    }
                    else if (e is Polyline2d pl2d)
                    {
                        foreach (var ln in CurveTessellator.TessellateToLines(pl2d, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else if (e is Polyline3d pl3d)
                    {
                        foreach (var ln in CurveTessellator.TessellateToLines(pl3d, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else if (e is Spline sp)
                    {
                        foreach (var ln in CurveTessellator.TessellateToLines(sp, tolChord))
                        {
                            geometry.Add(new ServerEntity
                            {
                                type = "line",
                                layer = layer,
                                x1 = ln.StartPoint.X,
                                y1 = ln.StartPoint.Y,
                                x2 = ln.EndPoint.X,
                                y2 = ln.EndPoint.Y
                            });
                        }
                    }
                    else
                    {
                        // Circles end up here as well, since this collector has no circle branch.
                        var tn = e.GetType().Name;
                        unsupportedCounts[tn] = unsupportedCounts.TryGetValue(tn, out var c) ? c + 1 : 1;
                    }
                }

                // At most eight distinct layers are listed, followed by ", ..." when there are
                // more.
                if (sourceLayers.Count > 0)
                {
                    ed.WriteMessage($"\n[Lanretia] Source layers: {string.Join(", ", sourceLayers.Take(8))}{(sourceLayers.Count > 8 ? ", ..." : "")}");
                }

                tr.Commit();
            }
            catch
            {
                // swallow, return partial geometry
            }

            // The report runs even after an early exception, listing what was counted up to that
            // point.
            if (unsupportedCounts.Count > 0)
            {
                ed.WriteMessage($"\n[Lanretia] Unsupported selected geometry skipped: {string.Join(", ", unsupportedCounts.Select(kv => $"{kv.Key}:{kv.Value}"))}");
            }

            return geometry;
        }

        /// <summary>
        /// Entities with missing fields are dropped without notice. Polyline vertices with fewer
        /// than two coordinates are skipped after the count check, so the result can have fewer
        /// than two vertices. Circles from the server are not converted.
        /// </summary>
        private static List<Entity> ConvertServerEntitiesToCadEntities(IEnumerable<ServerEntity> serverEntities)
        {
            var entities = new List<Entity>();

            foreach (var s in serverEntities)
            {
                // The type match ignores case, so "LINE" and "Line" both convert; unknown types
                // are dropped.
                var type = (s.type ?? string.Empty).ToLowerInvariant();
                if (type == "line" && s.x1.HasValue && s.y1.HasValue && s.x2.HasValue && s.y2.HasValue)
                {
                    entities.Add(new Line(new Point3d(s.x1.Value, s.y1.Value, 0), new Point3d(s.x2.Value, s.y2.Value, 0)));
                }
                else if (type == "polyline" && s.vertices != null && s.vertices.Count >= 2)
                {
                    // Vertices are appended at the end with bulge 0 and zero widths, so every
                    // segment is straight.
                    var pl = new Polyline();
                    for (int i = 0; i < s.vertices.Count; i++)
                    {
                        var v = s.vertices[i];
                        if (v == null || v.Count < 2) continue;
                        pl.AddVertexAt(pl.NumberOfVertices, new Point2d(v[0], v[1]), 0, 0, 0);
                    }
                    // A missing closed flag gives an open polyline.
                    pl.Closed = s.closed ?? false;
                    entities.Add(pl);
                }
                else if (type == "arc" && s.cx.HasValue && s.cy.HasValue && s.radius.HasValue && s.startDeg.HasValue && s.endDeg.HasValue)
                {
                    // Arcs get a +Z normal and degrees turned back into radians; example: startDeg
                    // 90 gives π/2.
                    entities.Add(new Arc(
                        new Point3d(s.cx.Value, s.cy.Value, 0),
                        new Vector3d(0, 0, 1),
                        s.radius.Value,
                        s.startDeg.Value * Math.PI / 180.0,
                        s.endDeg.Value * Math.PI / 180.0));
                }
            }

            return entities;
        }

        /// <summary>
        /// Bounds come from line ends, polyline vertices and the full circle box of each arc, not
        /// its swept part. Circles are not counted. Non-finite points are ignored. With no usable
        /// points the result is a zero-size box at the origin, which callers test for.
        /// </summary>
        private static Extents3d GetSourceGeometryBounds(IEnumerable<ServerEntity> geometry)
        {
            bool hasAny = false;
            // The extreme starting values mean the first accepted point sets both the minimum and
            // the maximum.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            // Each accepted point widens the box; a NaN or infinite coordinate leaves it
            // untouched.
            void AddPoint(double x, double y)
            {
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                {
                    return;
                }

                hasAny = true;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }

            foreach (var g in geometry ?? Enumerable.Empty<ServerEntity>())
            {
                var type = (g.type ?? string.Empty).ToLowerInvariant();

                if (type == "line")
                {
                    if (g.x1.HasValue && g.y1.HasValue) AddPoint(g.x1.Value, g.y1.Value);
                    if (g.x2.HasValue && g.y2.HasValue) AddPoint(g.x2.Value, g.y2.Value);
                    continue;
                }

                if (type == "polyline" && g.vertices != null)
                {
                    foreach (var v in g.vertices)
                    {
                        if (v == null || v.Count < 2) continue;
                        AddPoint(v[0], v[1]);
                    }
                    continue;
                }

                if (type == "arc" && g.cx.HasValue && g.cy.HasValue && g.radius.HasValue)
                {
                    // The absolute radius keeps a negative value from inverting the box; example:
                    // center (10, 5) with r 2 adds corners (8, 3) and (12, 7).
                    var r = Math.Abs(g.radius.Value);
                    AddPoint(g.cx.Value - r, g.cy.Value - r);
                    AddPoint(g.cx.Value + r, g.cy.Value + r);
                }
            }

            if (!hasAny)
            {
                // A single accepted point gives a zero-size box too, since the minimum equals the
                // maximum.
                return new Extents3d(Point3d.Origin, Point3d.Origin);
            }

            return new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0));
        }


        /// <summary>
        /// Matches whole phrases only, ignoring case and surrounding spaces. Any other text is
        /// ignored.
        /// </summary>
        public static void HandleChatCommand(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The comparison uses the whole trimmed text; example: "add room names please" does
            // not match.
            if (text.Trim().Equals("Add Room names", StringComparison.OrdinalIgnoreCase))
            {
                TaskFeatureRunner.EnsureAllDefaultsPersisted();
                // This goes through the registered command, which persists defaults again and also
                // runs initialization.
                AddRoomNamesCommand();
            }
            else if (text.Trim().Equals("Add Area", StringComparison.OrdinalIgnoreCase))
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Only height and units are loaded; the area worker always uses selected or picked
                // geometry.
                FeatureRunPreferences.LoadAreaSettings(out var useTextHeight, out var useUnits);
                // Unlike the other branches, this does not call EnsureAllDefaultsPersisted before
                // loading settings.
                _ = AddAreaCommandAsync(doc.Editor, doc.Database, useTextHeight, useUnits);
            }
            else if (text.Trim().Equals("Add Room Dimensions", StringComparison.OrdinalIgnoreCase))
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                TaskFeatureRunner.EnsureAllDefaultsPersisted();
                // The stored selection flag is used here, as in the registered command.
                FeatureRunPreferences.LoadRoomDimensionsSettings(out var textH, out var off, out var suffix, out var useSel);

                _ = AddRoomDimensionsCommandAsync(doc.Editor, doc.Database, textH, off, suffix, useSel);
            }
            else if (text.Trim().Equals("Create Double line Plan", StringComparison.OrdinalIgnoreCase))
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                TaskFeatureRunner.EnsureAllDefaultsPersisted();
                FeatureRunPreferences.LoadDoubleLineSettings(
                    out var thickness,
                    out var interiorT,
                    out var alignMode,
                    out var targetLayer,
                    out bool useSelectedGeometry);
                // Alignment and interior thickness are passed on; the worker handles them as in
                // the registered command.
                _ = CreateDoubleLinePlanAsync(doc.Editor, doc.Database, thickness, interiorT, alignMode, targetLayer, useSelectedGeometry);
            }
            else if (text.Trim().Equals("Create Center line plan", StringComparison.OrdinalIgnoreCase))
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                TaskFeatureRunner.EnsureAllDefaultsPersisted();
                FeatureRunPreferences.LoadCenterLineSettings(
                    out var columnLayerSame,
                    out var columnLayer,
                    out var textH,
                    out var useSel,
                    out var gridLayer,
                    out var dimLayer,
                    out var bubbleLayer,
                    out var unitsSuffix,
                    out var incremental);
                // Named arguments leave allowAuthRetry and allowSignatureRetry at their true
                // defaults and status null.
                _ = CreateCenterLinePlanAsync(
                    doc.Editor,
                    doc.Database,
                    columnLayerSame,
                    columnLayer,
                    textH,
                    useSel,
                    gridLayer: gridLayer,
                    dimLayer: dimLayer,
                    bubbleLayer: bubbleLayer,
                    unitsSuffix: unitsSuffix,
                    incrementalDimensioning: incremental);
            }
        }

        /// <summary>
        /// Carries out the agent's reply to this text (the turn DrawingAgent read for it) on the
        /// AutoCAD main thread: delete, move and query through AgentEditExecutor, everything else
        /// through AgentCreateExecutor; doorOver / windowOver cut a door or window into the walls
        /// of the open request instead. A yes / no to "Delete those too?" becomes the hosted
        /// choice. The outcome goes to the command line and to onResult; a call that did nothing
        /// hands back its task and the walls it is about.
        /// </summary>
        public static void CreateWallsInteractive(Editor ed, Database db, string text, string taskId, bool doorOver, bool windowOver, Action<AgentWallResult, AgentWallContext> onResult)
        {
            // Nothing is returned to the caller; the outcome reaches it only through the command
            // line and onResult.
            AutoCadMainThread.Schedule(() =>
            {
                var turn = DrawingAgent.TurnFor(text, db);
                // The intent is trimmed and lowercased; with a turn whose intent is missing or
                // unknown, the create branch handles it.
                var intent = (turn?.Response.Intent ?? "").Trim().ToLowerInvariant();
                AgentEditResult result;
                // A missing turn gives the lost-turn result, which keeps the task open.
                if (turn == null) result = LostTurn();
                else if (intent == "delete" || intent == "move" || intent == "query")
                    result = AgentEditExecutor.Apply(ed, db, turn.Response, turn.Scene, text, HostedChoice(text));
                else
                {
                    // Door or window flags overwrite the turn's Kind before creation; doorOver
                    // wins when both are set.
                    if (doorOver || windowOver) turn.Response.Kind = doorOver ? "door" : "window";
                    result = AgentCreateExecutor.Apply(ed, db, turn.Response, turn.Scene, text);
                }
                ReportAgentResult(ed, result);
                // Success mirrors result.Acted; wall handles come from the result's pending
                // handles, then the turn's handles, then an empty list, so onResult never receives
                // null for them.
                onResult?.Invoke(new AgentWallResult { Success = result.Acted, Message = result.Message },
                    new AgentWallContext { TaskId = taskId, ExistingWallHandles = result.PendingWallHandles ?? turn?.Handles ?? new List<string>() });
            }, "Create (agent)");
        }

        /// <summary>
        /// Door variant; the turn's Kind is forced to "door" before creation.
        /// </summary>
        public static Task CreateDoorInteractiveAsync(Editor ed, Database db, string text) => CreateOpeningInteractiveAsync(ed, db, text, "door");

        public static Task CreateWindowInteractiveAsync(Editor ed, Database db, string text) => CreateOpeningInteractiveAsync(ed, db, text, "window");

        /// <summary>
        /// Forces the turn's Kind to the requested opening and creates it on the AutoCAD main
        /// thread; the returned task completes when that work does.
        /// </summary>
        private static Task CreateOpeningInteractiveAsync(Editor ed, Database db, string text, string kind)
        {
            return AutoCadMainThread.RunAsync(() =>
            {
                var turn = DrawingAgent.TurnFor(text, db);
                // Kind is set only when a turn exists; a missing turn reports the lost-turn
                // message.
                if (turn != null) turn.Response.Kind = kind;
                ReportAgentResult(ed, turn == null ? LostTurn() : AgentCreateExecutor.Apply(ed, db, turn.Response, turn.Scene, text));
            }, "Create " + kind);
        }

        /// <summary>
        /// The result asks the user to repeat the request and marks the task to stay open.
        /// </summary>
        private static AgentEditResult LostTurn() =>
            new AgentEditResult { KeepTaskOpen = true, Message = "I have no answer for that request in this drawing. Tell me again." };

        /// <summary>"yes" / "include" also deletes a wall's doors and windows, "no" / "faces" only its faces.</summary>
        private static string HostedChoice(string text)
        {
            // Null becomes empty and surrounding spaces are trimmed before matching.
            var t = (text ?? "").Trim();
            // Only the start of the text is tested, and \b needs a word boundary after the word:
            // "ok, go" matches, while "yesterday" and "allow" do not.
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^(yes|yeah|yep|sure|ok|okay|include|both|all)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "include";
            // Tested after the yes list; example: "no thanks" gives "faces", while "nothing" gives
            // no match.
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^(no|nope|faces|only the wall|just the wall)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "faces";
            // Any other reply gives null, which is passed to AgentEditExecutor as the choice.
            return null;
        }

        private static void ReportAgentResult(Editor ed, AgentEditResult result)
        {
            // Blank or whitespace messages write nothing; others get the prefix and a trailing
            // newline.
            if (!string.IsNullOrWhiteSpace(result.Message)) ed.WriteMessage("\n[Lanretia] " + result.Message + "\n");
        }
    }
}
