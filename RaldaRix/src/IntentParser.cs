using System;
using System.Globalization;
using System.Text.RegularExpressions;
using RaldaRix.Services;

namespace RaldaRix
{
    public static class IntentParser
    {
        public static IIntent Parse(string text)
        {
            // Empty or whitespace-only input always goes to free-form handling with an empty
            // original text.
            if (string.IsNullOrWhiteSpace(text)) return new FallbackIntent { Original = string.Empty };
            // Every matcher below works on this trimmed, lower-cased copy, while free-form and
            // help intents keep the text as typed.
            string cmd = text.Trim().ToLowerInvariant();

            if (cmd.StartsWith("vectorize") || cmd.Contains("convert image") || cmd.Contains("trace sketch"))
            {
                return new VectorizeIntent { FilePath = null, Layer = "AI_GEOM" };
            }
            if (cmd.Contains("zoom extents") || cmd == "ze" || cmd == "zoom all")
                return new ZoomExtentsIntent();
            // Fixed tolerances are used here. Any number in the command is ignored.
            if (cmd.Contains("cleanup") || cmd.Contains("clean up") || cmd.Contains("straighten") || cmd.Contains("fix joints") || cmd.Contains("join lines"))
                return new CleanupIntent { JoinTolerance = 1.0, AngleTolerance = 2.0, PreferPolylines = true };

            if (cmd.StartsWith("help") || cmd == "?" || cmd.Contains("what can you do"))
                return new HelpIntent { Topic = text };

            // COMPLEX ARCHITECTURAL ELEMENTS (→ Freeform for full AI intelligence)
            // Any command about walls, doors, windows, columns, rooms, grids, dimensions
            // should go to freeform so the AI can understand the full context
            if (IsFreeformPlanElement(cmd))
            {
                return new FallbackIntent { Original = text };
            }

            // Workflow: Center-line plan from columns
            if (MatchesCenterLineWorkflow(cmd))
            {
                var intent = new WorkflowCenterLineIntent
                {
                    UseSelectedGeometry = !cmd.Contains("layer scan") && !cmd.Contains("scan layer"),
                    ColumnLayer = ExtractLayerName(cmd) ?? "COLUMNS"
                };
                var h = ExtractTextHeight(cmd);
                intent.TextHeight = h ?? 2.5; // DEFAULT: 2.5 DU
                return intent;
            }

            // Workflow: Double-line plan
            if (MatchesDoubleLineWorkflow(cmd))
            {
                var intent = new WorkflowDoubleLineIntent
                {
                    UseSelectedGeometry = !cmd.Contains("layer scan") && !cmd.Contains("scan layer")
                };
                // The first number anywhere in the text is taken, so a number that appears before
                // the thickness is read as the thickness. A unitless number counts as mm and the
                // result is in metres, as the default is: "0.23 m", "230 mm" and "230" give 0.23.
                var thickness = ExtractFirstNumberWithUnits(cmd);
                intent.ExteriorThickness = thickness ?? 0.23; // DEFAULT: 0.23
                intent.TargetLayer = ExtractLayerName(cmd) ?? "AI_WALLS_DOUBLE";
                return intent;
            }

            // Workflow: Room names
            if (MatchesRoomNamesWorkflow(cmd))
            {
                var intent = new WorkflowRoomNamesIntent();
                var h = ExtractTextHeight(cmd);
                intent.TextHeight = h ?? 2.5; // DEFAULT: 2.5 DU
                intent.UseSelectedGeometry = true; // Always use selection
                return intent;
            }

            // Workflow: Area labels
            if (MatchesAreaWorkflow(cmd))
            {
                var intent = new WorkflowAreaIntent();
                var h = ExtractTextHeight(cmd);
                intent.TextHeight = h ?? 2.5; // DEFAULT: 2.5 DU
                intent.Units = ExtractAreaUnits(cmd);
                intent.UseSelectedGeometry = true; // Always use selection
                return intent;
            }

            // Workflow: Room dimensions
            if (MatchesRoomDimensionsWorkflow(cmd))
            {
                var intent = new WorkflowRoomDimensionsIntent();
                var h = ExtractTextHeight(cmd);
                intent.TextHeight = h ?? 2.5; // DEFAULT: 2.5 DU
                var offset = ExtractOffset(cmd);
                intent.Offset = offset ?? 0.5; // DEFAULT: 0.5 DU
                intent.UnitsSuffix = ExtractUnitsSuffix(cmd);
                intent.UseSelectedGeometry = true; // Always use selection
                return intent;
            }

            // Demo: draw line X1,Y1 to X2,Y2 (on AI_GEOM)
            var lineMatch = Regex.Match(cmd, @"(?:draw\s+)?line\s+(?<p1>[-+]?\d+(\.\d+)?\s*,\s*[-+]?\d+(\.\d+)?)\s*(to|->)\s*(?<p2>[-+]?\d+(\.\d+)?\s*,\s*[-+]?\d+(\.\d+)?)");
            if (lineMatch.Success)
            {
                var p1 = ParsePoint(lineMatch.Groups["p1"].Value);
                var p2 = ParsePoint(lineMatch.Groups["p2"].Value);
                if (p1 != null && p2 != null)
                {
                    return new DrawLineIntent { X1 = p1.Value.x, Y1 = p1.Value.y, X2 = p2.Value.x, Y2 = p2.Value.y, Layer = "AI_GEOM" };
                }
            }

            // Free-form handling gets the untrimmed input, and a line command whose points fail to
            // parse also ends up here.
            return new FallbackIntent { Original = text };
        }

        /// <summary>
        /// Returns null unless the text has exactly one comma and both halves parse with the
        /// invariant culture, e.g. "3.5, -2" gives (3.5, -2).
        /// </summary>
        private static (double x, double y)? ParsePoint(string s)
        {
            var parts = s.Split(',');
            if (parts.Length != 2) return null;
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return (x, y);
            return null;
        }

        private static readonly System.Text.RegularExpressions.Regex ReUnits = new System.Text.RegularExpressions.Regex(
            @"(?<num>[-+]?\d+(\.\d+)?)\s*(?<unit>(?:mm|cm|m)\b)?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static double? ExtractFirstNumberWithUnits(string text)
        {
            var m = ReUnits.Match(text);
            if (!m.Success) return null;
            return ToDrawingUnits(m.Value);
        }

        private static double ToDrawingUnits(string token)
        {
            // The unit group is optional and "m" follows "mm" and "cm" in the alternation, so
            // "5mm" and "5cm" keep their two-letter unit; a unit must end its word ("200 main"
            // has none), and a number with no unit counts as millimetres. The result is in metres.
            var m = ReUnits.Match(token);
            if (!m.Success) return 0;
            // This Parse cannot throw because the num group matched only signed digits with an
            // optional dot fraction.
            var num = double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture);
            var unit = m.Groups["unit"].Success ? m.Groups["unit"].Value.ToLowerInvariant() : "mm";
            return unit switch
            {
                "m" => num,
                "cm" => num / 100.0,
                _ => num / 1000.0 // mm default
            };
        }

        private static bool IsFreeformPlanElement(string cmd)
        {
            // These exact phrases name workflows and contain plan words such as "create" and
            // "room", so without this early exit they would be sent to free-form handling instead
            // of reaching their workflow matchers below.
            if (cmd == "create center line plan" || cmd == "create double line plan" || cmd == "add room dimensions" || cmd == "add area" || cmd == "add room names")
                return false;

            // Check if command is about architectural plan elements
            bool isAboutPlanElement = System.Text.RegularExpressions.Regex.IsMatch(cmd, @"\b(walls?|doors?|windows?|columns?|rooms?|grids?|dimensions?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // AND the command has a plan intent:
            // - Action verbs: delete, erase, remove, move, shift, nudge, query, count, create, draw, place
            // - Question patterns: "how many", "add a/an/the/new", targeted adds
            bool hasPlanIntent = System.Text.RegularExpressions.Regex.IsMatch(cmd, @"\b(delete|erase|remove|move|shift|nudge|query|count|create|draw|place)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                                 System.Text.RegularExpressions.Regex.IsMatch(cmd, @"\bhow many\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                                 System.Text.RegularExpressions.Regex.IsMatch(cmd, @"\badd\s+(a|an|the|new)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                                 IsTargetedAdd(cmd);
            
            // Both conditions are needed: a plan word alone ("room names") or a verb alone ("draw
            // line 0,0 to 5,5") must still reach the matchers below.
            return isAboutPlanElement && hasPlanIntent;
        }

        /// <summary>
        /// This needs a preposition somewhere after the element word, e.g. "add wall to room 2"
        /// matches but "add wall" alone does not. Null input is treated as empty text.
        /// </summary>
        internal static bool IsTargetedAdd(string text)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? "", @"\badd\s+(?:(?:a|an|the|new|one)\s+)?(dimensions?|walls?|doors?|windows?|columns?|grids?)\b.*\b(to|on|in|for|along|at|of)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool MatchesCenterLineWorkflow(string cmd)
        {
            return (cmd.Contains("center line") || cmd.Contains("centerline") || cmd.Contains("column grid") || cmd.Contains("grid line")) ||
                   (cmd.Contains("building plan") && (cmd.Contains("column") || cmd.Contains("grid"))) ||
                   (cmd.Contains("make") && cmd.Contains("plan") && cmd.Contains("grid"));
        }

        private static bool MatchesDoubleLineWorkflow(string cmd)
        {
            return (cmd.Contains("double line") || cmd.Contains("double-line") || (cmd.Contains("wall") && (cmd.Contains("thickness") || cmd.Contains("offset"))));
        }

        private static bool MatchesRoomNamesWorkflow(string cmd)
        {
            return (cmd.Contains("room name") || cmd.Contains("room names") || cmd.Contains("label room") || cmd.Contains("name rooms"));
        }

        private static bool MatchesAreaWorkflow(string cmd)
        {
            return (cmd.Contains("add area") || cmd.Contains("room area") || cmd.Contains("calculate area") || cmd.Contains("area label"));
        }

        private static bool MatchesRoomDimensionsWorkflow(string cmd)
        {
            return (cmd.Contains("room dimension") || cmd.Contains("room dimensions") || cmd.Contains("dimension room") || cmd.Contains("add dimension"));
        }

        private static string ExtractLayerName(string cmd)
        {
            // The second alternative also matches "layer" followed directly by a name without
            // "on", e.g. "scan layer cols" gives "cols"; the "layer scan" mode words name no layer.
            var match = System.Text.RegularExpressions.Regex.Match(cmd, @"(?:on\s+layer|layer\s+)(?!scan\b)([a-z0-9_\-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        private static double? ExtractTextHeight(string cmd)
        {
            // The text is lower-cased before this call, so the captured number is the only part
            // that matters; a separator ":" or "=" is optional.
            var match = System.Text.RegularExpressions.Regex.Match(cmd, @"text\s*height\s*[:=]?\s*([-+]?\d+(\.\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : null;
        }

        private static double? ExtractOffset(string cmd)
        {
            var match = System.Text.RegularExpressions.Regex.Match(cmd, @"offset\s*[:=]?\s*([-+]?\d+(\.\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : null;
        }

        private static string ExtractAreaUnits(string cmd)
        {
            // Feet phrases are checked first. With no unit phrase the default is square metres.
            if (cmd.Contains("sq.ft") || cmd.Contains("square feet") || cmd.Contains("sqft")) return "sq.ft";
            if (cmd.Contains("sq.m") || cmd.Contains("square meter") || cmd.Contains("sqm")) return "sq.m";
            return "sq.m"; // DEFAULT
        }

        private static string ExtractUnitsSuffix(string cmd)
        {
            // The order of these checks matters: "mm" is tested before "cm" and "m", and the tests
            // are plain substring searches, so any word containing "mm" or "cm" picks that suffix.
            // Likewise " in" matches any word that begins with "in".
            if (cmd.Contains("mm")) return "mm";
            if (cmd.Contains("cm")) return "cm";
            if (cmd.Contains(" m") || cmd.EndsWith(" m")) return "m";
            if (cmd.Contains("inch") || cmd.Contains(" in")) return "in";
            if (cmd.Contains("ft") || cmd.Contains("feet")) return "ft";
            return string.Empty; // NO UNIT
        }

        private static (string Text, RaldaRix.Services.AgentTaskKind Kind)? _preSpecified;

        /// <summary>
        /// Records the kind the next agent turn for this text targets (a door or window targets
        /// the wall it goes in), for DrawingAgent to send with that turn. Blank text and edits,
        /// which target the selection, record nothing.
        /// </summary>
        public static bool TryPreSpecify(string text, RaldaRix.Services.AgentTaskKind kind)
        {
            if (string.IsNullOrWhiteSpace(text) || kind == RaldaRix.Services.AgentTaskKind.Edit) return false;
            _preSpecified = (text, kind);
            return true;
        }

        /// <summary>The kind recorded for this text, taken once.</summary>
        internal static RaldaRix.Services.AgentTaskKind? TakePreSpecified(string text)
        {
            var pre = _preSpecified;
            _preSpecified = null;
            return pre != null && pre.Value.Text == text ? pre.Value.Kind : null;
        }
    }
}
