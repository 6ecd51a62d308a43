/*
 * Stores the settings of five drawing features as string key-value preferences and launches those
 * features from fixed task labels. FeatureRunPreferences pairs a Save and a Load for each feature:
 * numbers are written in invariant culture, defaults are filled on load, and a
 * "_feature_configured" marker is set on save. TaskFeatureRunner.TryRunTemplate recognizes a label
 * and moves to the main thread. There it persists any missing defaults, checks for an active
 * drawing, loads the matching settings and passes them to the caller-supplied handler.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    public static class FeatureRunPreferences
    {
        /// <summary>
        /// The key "area" reads "area_feature_configured". Only "true", in any case, counts, and a
        /// missing key reads as "false".
        /// </summary>
        private static bool IsConfigured(string featureKey)
            => string.Equals(
                PreferencesService.GetKv(featureKey + "_feature_configured", "false"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        private static void MarkConfigured(string featureKey)
            => PreferencesService.SetKv(featureKey + "_feature_configured", "true");

        /// <summary>
        /// Uses invariant culture, so "2.5" parses while "2,5" fails and the caller falls back to
        /// its default. Blank input also fails, leaving value at 0.
        /// </summary>
        private static bool TryParseDouble(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            return double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Blank input gives the default. "true", "1" or "yes", in any case, give true, and any
        /// other text, such as "no" or "on", gives false.
        /// </summary>
        private static bool ParseBool(string raw, bool defaultValue = true)
        {
            if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
            return string.Equals(raw.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw.Trim(), "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsAreaConfigured() => IsConfigured("area");

        public static void SaveAreaSettings(double textHeight, string units)
        {
            // Numbers are written in invariant culture so LoadAreaSettings parses them the same
            // way on any locale.
            PreferencesService.SetKv("area_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("area_units", units ?? "sq.m");
            // Marking after the values are written keeps EnsureAllDefaultsPersisted from
            // overwriting them later.
            MarkConfigured("area");
        }

        public static void LoadAreaSettings(out double textHeight, out string units)
        {
            // A missing or unparsable height gives 2.5, and a missing, null or blank unit gives
            // "sq.m".
            textHeight = TryParseDouble(PreferencesService.GetKv("area_text_height", ""), out var h) ? h : 2.5;
            units = PreferencesService.GetKv("area_units", "sq.m") ?? "sq.m";
            if (string.IsNullOrWhiteSpace(units)) units = "sq.m";
        }

        internal static bool IsRoomDimensionsConfigured() => IsConfigured("room_dimensions");

        public static void SaveRoomDimensionsSettings(
            double textHeight,
            double offset,
            string unitsSuffix,
            bool useSelectedGeometry)
        {
            PreferencesService.SetKv("room_dim_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("room_dim_offset", offset.ToString(CultureInfo.InvariantCulture));
            // A null suffix is stored as empty, which loads back as no suffix.
            PreferencesService.SetKv("room_dim_units", unitsSuffix ?? "");
            PreferencesService.SetKv("room_dim_use_selected_geometry", useSelectedGeometry ? "true" : "false");
            MarkConfigured("room_dimensions");
        }

        public static void LoadRoomDimensionsSettings(
            out double textHeight,
            out double offset,
            out string unitsSuffix,
            out bool useSelectedGeometry)
        {
            // Defaults are height 2.5, offset 0.5 and an empty suffix. Geometry defaults to true
            // because both the stored default and ParseBool's default are true.
            textHeight = TryParseDouble(PreferencesService.GetKv("room_dim_text_height", ""), out var th) ? th : 2.5;
            offset = TryParseDouble(PreferencesService.GetKv("room_dim_offset", ""), out var off) ? off : 0.5;
            unitsSuffix = PreferencesService.GetKv("room_dim_units", "") ?? "";
            useSelectedGeometry = ParseBool(PreferencesService.GetKv("room_dim_use_selected_geometry", "true"));
        }

        internal static bool IsRoomNamesConfigured() => IsConfigured("room_names");

        public static void SaveRoomNamesSettings(double textHeight)
        {
            PreferencesService.SetKv("room_names_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
            MarkConfigured("room_names");
        }

        public static void LoadRoomNamesSettings(out double textHeight)
        {
            // Falls back to 2.5 when the key is missing or unparsable.
            textHeight = TryParseDouble(PreferencesService.GetKv("room_names_text_height", ""), out var h) ? h : 2.5;
        }

        internal static bool IsCenterLineConfigured() => IsConfigured("center_line");

        public static void SaveCenterLineSettings(
            string columnLayerSame,
            string columnLayer,
            double textHeight,
            bool useSelectedGeometry,
            string gridLayer,
            string dimLayer,
            string bubbleLayer,
            string unitsSuffix,
            bool incrementalDimensioning = false)
        {
            // Null column settings become "Yes" and "COLUMNS"; these two values are stored as
            // given, without trimming.
            PreferencesService.SetKv("center_line_column_layer_same", columnLayerSame ?? "Yes");
            PreferencesService.SetKv("center_line_column_layer", columnLayer ?? "COLUMNS");
            PreferencesService.SetKv("center_line_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("center_line_use_selected_geometry", useSelectedGeometry ? "true" : "false");
            // Blank layer names get defaults and other names are trimmed before storing;
            // Layers.DimLayer supplies the dimension-layer default.
            gridLayer = string.IsNullOrWhiteSpace(gridLayer) ? "AI_GRID" : gridLayer.Trim();
            dimLayer = string.IsNullOrWhiteSpace(dimLayer) ? Layers.DimLayer : dimLayer.Trim();
            bubbleLayer = string.IsNullOrWhiteSpace(bubbleLayer) ? "AI_GRID_LABELS" : bubbleLayer.Trim();
            PreferencesService.SetKv("center_line_grid_layer", gridLayer);
            PreferencesService.SetKv("center_line_dim_layer", dimLayer);
            PreferencesService.SetKv("center_line_bubble_layer", bubbleLayer);
            // The grid layer is also written to center_line_target_layer, which
            // LoadCenterLineSettings uses as the fallback for blank grid and bubble layers.
            PreferencesService.SetKv("center_line_target_layer", gridLayer);
            PreferencesService.SetKv("center_line_units_suffix", unitsSuffix ?? "");
            PreferencesService.SetKv(
                "center_line_incremental_dimensioning",
                incrementalDimensioning ? "true" : "false");
            MarkConfigured("center_line");
        }

        public static void LoadCenterLineSettings(
            out string columnLayerSame,
            out string columnLayer,
            out double textHeight,
            out bool useSelectedGeometry,
            out string gridLayer,
            out string dimLayer,
            out string bubbleLayer,
            out string unitsSuffix,
            out bool incrementalDimensioning)
        {
            columnLayerSame = PreferencesService.GetKv("center_line_column_layer_same", "Yes") ?? "Yes";
            columnLayer = PreferencesService.GetKv("center_line_column_layer", "COLUMNS") ?? "COLUMNS";
            textHeight = TryParseDouble(PreferencesService.GetKv("center_line_text_height", ""), out var h) ? h : 2.5;
            useSelectedGeometry = ParseBool(PreferencesService.GetKv("center_line_use_selected_geometry", "true"));
            // center_line_target_layer (default "AI_GRID") backs both a blank grid layer and a
            // blank bubble layer. Example with nothing stored: grid and bubble both load as
            // "AI_GRID", not "AI_GRID_LABELS", and EnsureAllDefaultsPersisted then stores those
            // values.
            var legacyLine = PreferencesService.GetKv("center_line_target_layer", "AI_GRID") ?? "AI_GRID";
            gridLayer = PreferencesService.GetKv("center_line_grid_layer", "") ?? "";
            if (string.IsNullOrWhiteSpace(gridLayer)) gridLayer = legacyLine;
            dimLayer = PreferencesService.GetKv("center_line_dim_layer", "") ?? "";
            if (string.IsNullOrWhiteSpace(dimLayer)) dimLayer = Layers.DimLayer;
            bubbleLayer = PreferencesService.GetKv("center_line_bubble_layer", "") ?? "";
            if (string.IsNullOrWhiteSpace(bubbleLayer)) bubbleLayer = legacyLine;
            unitsSuffix = PreferencesService.GetKv("center_line_units_suffix", "") ?? "";
            // Unlike the other flags, this one defaults to false when blank or missing.
            incrementalDimensioning = ParseBool(
                PreferencesService.GetKv("center_line_incremental_dimensioning", "false"),
                defaultValue: false);
        }

        internal static bool IsDoubleLineConfigured() => IsConfigured("double_line");

        public static void SaveDoubleLineSettings(
            double exteriorThickness,
            double interiorThickness,
            string alignmentMode,
            string targetLayer,
            bool useSelectedGeometry,
            string sourceLayer,
            bool lockShiftAcrossPasses)
        {
            var inv = CultureInfo.InvariantCulture;
            // The exterior thickness is written both under its own key and as the manual effective
            // thickness, which LoadDoubleLineSettings reads first.
            PreferencesService.SetKv("double_line_exterior_thickness", exteriorThickness.ToString(inv));
            PreferencesService.SetKv("double_line_interior_thickness", interiorThickness.ToString(inv));
            PreferencesService.SetKv("double_line_manual_effective_thickness", exteriorThickness.ToString(inv));
            PreferencesService.SetKv("double_line_alignment", "CenterLine");
            PreferencesService.SetKv("double_line_target_layer", targetLayer ?? "AI_WALLS_DOUBLE");
            PreferencesService.SetKv("double_line_use_selected_geometry", useSelectedGeometry ? "true" : "false");
            PreferencesService.SetKv("double_line_source_layer", sourceLayer ?? "");
            PreferencesService.SetKv("double_line_lock_shift_across_passes", lockShiftAcrossPasses ? "true" : "false");
            MarkConfigured("double_line");
        }

        public static void LoadDoubleLineSettings(
            out double exteriorThickness,
            out double interiorThickness,
            out string alignmentMode,
            out string targetLayer,
            out bool useSelectedGeometry)
        {
            // Reads the manual effective thickness, falling back to the exterior key and then to
            // "0.23"; an unparsable value gives 0.23. Example: manual "0.3" and exterior "0.25"
            // give 0.3.
            exteriorThickness = TryParseDouble(
                PreferencesService.GetKv(
                    "double_line_manual_effective_thickness",
                    PreferencesService.GetKv("double_line_exterior_thickness", "0.23")),
                out var ext)
                ? ext
                : 0.23;
            // A missing or unparsable interior thickness takes the exterior value, so the 0.3
            // above gives 0.3 for both.
            interiorThickness = TryParseDouble(PreferencesService.GetKv("double_line_interior_thickness", ""), out var intv)
                ? intv
                : exteriorThickness;
            // The alignment is fixed, and no stored value is read for it.
            alignmentMode = "CenterLine";
            targetLayer = PreferencesService.GetKv("double_line_target_layer", "AI_WALLS_DOUBLE") ?? "AI_WALLS_DOUBLE";
            useSelectedGeometry = ParseBool(PreferencesService.GetKv("double_line_use_selected_geometry", "true"));
        }
    }

    public static class TaskFeatureRunner
    {
        /// <summary>
        /// Holds one callback per feature. Any callback left null is skipped through ?.Invoke, so
        /// its label then does nothing after its settings are loaded.
        /// </summary>
        public sealed class Handlers
        {
            public Action<double> RunRoomNames { get; set; }
            public Action<double, string> RunArea { get; set; }
            public Action<double, double, string, bool> RunRoomDimensions { get; set; }
            public Action<double, double, string, string, bool> RunDoubleLine { get; set; }
            public Action<
                string, string, double, bool,
                /*gridLayer*/ string, /*dimLayer*/ string, /*bubbleLayer*/ string,
                string /*unitsSuffix*/, bool /*incrementalDimensioning*/> RunCenterLine { get; set; }
        }

        /// <summary>
        /// Runs AuthenticationService.EnsureSessionPreferencesInitialized first. Then, for each
        /// feature not yet marked configured, it loads the stored-or-default values and saves them
        /// back, which also sets the marker. A marked feature is skipped, so later edits are not
        /// overwritten here.
        /// </summary>
        public static void EnsureAllDefaultsPersisted()
        {
            AuthenticationService.EnsureSessionPreferencesInitialized();
            if (!FeatureRunPreferences.IsAreaConfigured())
            {
                FeatureRunPreferences.LoadAreaSettings(out var aTh, out var aUnits);
                FeatureRunPreferences.SaveAreaSettings(aTh, aUnits);
            }
            if (!FeatureRunPreferences.IsRoomDimensionsConfigured())
            {
                FeatureRunPreferences.LoadRoomDimensionsSettings(out var rTh, out var rOff, out var rSuf, out var rGeom);
                FeatureRunPreferences.SaveRoomDimensionsSettings(rTh, rOff, rSuf, rGeom);
            }
            if (!FeatureRunPreferences.IsRoomNamesConfigured())
            {
                FeatureRunPreferences.LoadRoomNamesSettings(out var rnTh);
                FeatureRunPreferences.SaveRoomNamesSettings(rnTh);
            }
            if (!FeatureRunPreferences.IsCenterLineConfigured())
            {
                FeatureRunPreferences.LoadCenterLineSettings(
                    out var clSame, out var clLayer, out var clTh, out var clGeom,
                    out var clGrid, out var clDim, out var clBubble, out var clSuf, out var clInc);
                FeatureRunPreferences.SaveCenterLineSettings(
                    clSame, clLayer, clTh, clGeom, clGrid, clDim, clBubble, clSuf, clInc);
            }
            if (!FeatureRunPreferences.IsDoubleLineConfigured())
            {
                FeatureRunPreferences.LoadDoubleLineSettings(
                    out var dlExt, out var dlInt, out var dlAlign, out var dlTarget, out var dlGeom);
                // First-time double-line defaults also store an empty source layer and lock-shift
                // set to true.
                FeatureRunPreferences.SaveDoubleLineSettings(
                    dlExt, dlInt, dlAlign, dlTarget, dlGeom, "", true);
            }
        }

        /// <summary>
        /// Runs an AI task-feature template on the AutoCAD main thread using the saved settings.
        /// </summary>
        /// <param name="text">Task label, e.g. <c>Add Room names</c>.</param>
        /// <param name="handlers">Callbacks that execute the selected feature.</param>
        /// <param name="reportUserMessage">Optional callback for user messages, e.g. when no drawing is active.</param>
        /// <returns>True when the label was recognized as a task-feature template.</returns>
        public static bool TryRunTemplate(string text, Handlers handlers, Action<string> reportUserMessage = null)
        {
            // Null handlers or blank text return false, and nothing runs.
            if (handlers == null || string.IsNullOrWhiteSpace(text)) return false;

            // Surrounding spaces are trimmed and matching ignores case, so "  add area " is
            // recognized.
            var template = text.Trim();
            if (!IsTaskTemplate(template)) return false;

            // On the main thread the feature runs before this method returns. Otherwise it is
            // queued under the template label, so true means the label was recognized, not that
            // the feature finished.
            if (AutoCadMainThread.IsMainThread)
                RunTemplateOnMainThread(template, handlers, reportUserMessage);
            else
                AutoCadMainThread.Schedule(() => RunTemplateOnMainThread(template, handlers, reportUserMessage), template);
            return true;
        }

        /// <summary>
        /// These five labels must match the branches in RunTemplateOnMainThread; a label listed
        /// here without a branch would return true yet run nothing.
        /// </summary>
        private static bool IsTaskTemplate(string template)
            => template.Equals("Add Room names", StringComparison.OrdinalIgnoreCase)
               || template.Equals("Add Area", StringComparison.OrdinalIgnoreCase)
               || template.Equals("Add Room Dimensions", StringComparison.OrdinalIgnoreCase)
               || template.Equals("Create Double line Plan", StringComparison.OrdinalIgnoreCase)
               || template.Equals("Create Center line plan", StringComparison.OrdinalIgnoreCase);

        private static void RunTemplateOnMainThread(
            string template,
            Handlers handlers,
            Action<string> reportUserMessage)
        {
            // Defaults are persisted before the drawing check, so they are written even when no
            // drawing is active.
            EnsureAllDefaultsPersisted();

            // This method is reached only through TryRunTemplate, which runs it on the main thread
            // either directly or through Schedule.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // Without an active drawing no handler runs, and the message goes only to the
                // optional callback.
                reportUserMessage?.Invoke("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }

            // Each branch loads its feature's settings at run time, so values saved since the last
            // run take effect, and it returns after calling its handler.
            if (template.Equals("Add Room names", StringComparison.OrdinalIgnoreCase))
            {
                FeatureRunPreferences.LoadRoomNamesSettings(out var th);
                handlers.RunRoomNames?.Invoke(th);
                return;
            }

            if (template.Equals("Add Area", StringComparison.OrdinalIgnoreCase))
            {
                FeatureRunPreferences.LoadAreaSettings(out var th, out var units);
                handlers.RunArea?.Invoke(th, units);
                return;
            }

            if (template.Equals("Add Room Dimensions", StringComparison.OrdinalIgnoreCase))
            {
                FeatureRunPreferences.LoadRoomDimensionsSettings(out var th, out var offset, out var units, out var geom);
                handlers.RunRoomDimensions?.Invoke(th, offset, units, geom);
                return;
            }

            if (template.Equals("Create Double line Plan", StringComparison.OrdinalIgnoreCase))
            {
                FeatureRunPreferences.LoadDoubleLineSettings(
                    out var ext, out var inr, out var align, out var target, out var geom);
                handlers.RunDoubleLine?.Invoke(ext, inr, align, target, geom);
                return;
            }

            if (template.Equals("Create Center line plan", StringComparison.OrdinalIgnoreCase))
            {
                FeatureRunPreferences.LoadCenterLineSettings(
                    out var columnLayerSame,
                    out var columnLayer,
                    out var th,
                    out var geom,
                    out var gridLayer,
                    out var dimLayer,
                    out var bubbleLayer,
                    out var units,
                    out var incrementalDimensioning);
                // The nine values are passed in the same order as the Handlers.RunCenterLine
                // signature.
                handlers.RunCenterLine?.Invoke(
                    columnLayerSame,
                    columnLayer,
                    th,
                    geom,
                    gridLayer,
                    dimLayer,
                    bubbleLayer,
                    units,
                    incrementalDimensioning);
            }
        }
    }
}
