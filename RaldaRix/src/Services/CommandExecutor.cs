/*
 * Turns a parsed chat action into an effect in the active drawing and returns a short status
 * string for the user. ExecuteAsync checks the action and the active document, records the command
 * use in preferences, and dispatches on the action's kind. Most handlers build a sequence of
 * command-line tokens with TypedInput and pass it to CursorSimulator.Run. Import and vectorize
 * open a file dialog instead, and vectorize also calls the shared AI client and renders what it
 * returns. Exceptions raised during dispatch become "Error: ..." strings, so callers get text
 * rather than a throw, and ToServiceAction reuses TypedInput to expose the same tokens as a
 * command name plus arguments.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using RaldaRix;            // CursorSimulator
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace RaldaRix.Services
{
    /// <summary>
    /// Executes a parsed ChatAction, mostly by simulating command-line input.
    /// </summary>
    public static class CommandExecutor
    {
        /// <summary>Synchronous wrapper for existing code paths.</summary>
        public static string Execute(ChatAction action, bool simulateCursor = true)
        {
            // This blocks the calling thread until the async path finishes. The simulateCursor
            // argument is not passed on. The async path runs without the caller's context, so its
            // continuations do not wait for the thread blocked here.
            var context = System.Threading.SynchronizationContext.Current;
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // GetResult rethrows the original exception rather than an AggregateException, but
            // ExecuteAsync already turns dispatch failures into strings.
            try { return ExecuteAsync(action).GetAwaiter().GetResult(); }
            finally { System.Threading.SynchronizationContext.SetSynchronizationContext(context); }
        }

        /// <summary>Async version.</summary>
        public static async Task<string> ExecuteAsync(ChatAction action)
        {
            // A null action and an action with a null intent both return this message without
            // touching the document.
            if (action?.Intent == null) return "No action to execute.";
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The document is only checked here; no handler below uses doc directly.
            if (doc == null) return "No active drawing.";

            try
            {
                // The switch is on action.Kind, but each handler casts action.Intent directly, so
                // a Kind that does not match the intent's type raises InvalidCastException, which
                // the catch below reports as an "Error:" message.
                switch (action.Kind)
                {
                    case IntentKind.Answer:
                        // The "as" cast means a mismatched intent or a null hint falls back to
                        // "OK.".
                        return (action.Intent as AnswerIntent)?.AnswerHint ?? "OK.";

                    case IntentKind.DrawLine:
                        // Usage is counted before the handler runs, so it is recorded even when
                        // the handler returns a validation message or throws.
                        RaldaRix.PreferencesService.BumpCommandUse("LINE");
                        return DrawLine((DrawLineIntent)action.Intent);

                    case IntentKind.DrawCircle:
                        RaldaRix.PreferencesService.BumpCommandUse("CIRCLE");
                        return DrawCircle((DrawCircleIntent)action.Intent);

                    case IntentKind.DrawRectangle:
                        RaldaRix.PreferencesService.BumpCommandUse("RECTANGLE");
                        return DrawRectangle((DrawRectangleIntent)action.Intent);

                    case IntentKind.DrawPolyline:
                        RaldaRix.PreferencesService.BumpCommandUse("POLYLINE");
                        return DrawPolyline((DrawPolylineIntent)action.Intent);

                    case IntentKind.Offset:
                        RaldaRix.PreferencesService.BumpCommandUse("OFFSET");
                        return await OffsetAsync((OffsetIntent)action.Intent);

                    case IntentKind.Move:
                        RaldaRix.PreferencesService.BumpCommandUse("MOVE");
                        return await MoveAsync((MoveIntent)action.Intent);

                    case IntentKind.Rotate:
                        RaldaRix.PreferencesService.BumpCommandUse("ROTATE");
                        return await RotateAsync((RotateIntent)action.Intent);

                    case IntentKind.Cleanup:
                        RaldaRix.PreferencesService.BumpCommandUse("CLEANUP");
                        return await CleanupAsync((CleanupIntent)action.Intent);

                    case IntentKind.ImportFile:
                        RaldaRix.PreferencesService.BumpCommandUse("IMPORT");
                        // The import handler only opens a dialog and reports the chosen path;
                        // nothing is added to the drawing here.
                        return ImportFile((ImportFileIntent)action.Intent);

                    case IntentKind.Vectorize:
                        RaldaRix.PreferencesService.BumpCommandUse("VECTORIZE");
                        return await VectorizeAsync((VectorizeIntent)action.Intent);

                    default:
                        return "I don't know how to do that yet.";
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message reaches the user; the exception type and stack trace
                // are dropped.
                return $"Error: {ex.Message}";
            }
        }

        // ---------- LINE ----------
        private static string DrawLine(DrawLineIntent it)
        {
            // The returned text is fixed and does not reflect whether the simulated command
            // actually succeeded.
            CursorSimulator.Run(TypedInput(it));
            return "Line drawn (cursor-simulated).";
        }

        // ---------- CIRCLE ----------
        private static string DrawCircle(DrawCircleIntent it)
        {
            CursorSimulator.Run(TypedInput(it));
            return "Circle drawn (cursor-simulated).";
        }

        // ---------- RECTANGLE ----------
        private static string DrawRectangle(DrawRectangleIntent it)
        {
            CursorSimulator.Run(TypedInput(it));
            return "Rectangle drawn (cursor-simulated).";
        }

        // ---------- POLYLINE (cursor-simulated) ----------
        private static string DrawPolyline(DrawPolylineIntent it)
        {
            // This check keeps TypedInput from dereferencing a null Polyline or Points list and
            // keeps PLINE from receiving fewer than two vertices.
            if (it.Polyline?.Points == null || it.Polyline.Points.Count < 2)
                return "Need at least two points for a polyline.";

            CursorSimulator.Run(TypedInput(it));

            return "Polyline drawn (cursor-simulated).";
        }

        // ---------- OFFSET ----------
        private static Task<string> OffsetAsync(OffsetIntent it)
        {
            // Run OFFSET command with distance, expecting user to select entity and side via cursor
            if (Math.Abs(it.Distance) <= 0) return Task.FromResult("Offset distance must be > 0.");

            // Only the command name and the distance are typed, so the entity and the side are
            // left for the user to pick.
            CursorSimulator.Run(TypedInput(it));

            return Task.FromResult($"Offset: specify side to offset by {it.Distance}.");
        }

        // ---------- MOVE (cursor-simulated transformation) ----------
        private static Task<string> MoveAsync(MoveIntent it)
        {
            var input = TypedInput(it);
            CursorSimulator.Run(input);
            // A length above one means TypedInput built the full MOVE sequence with a
            // displacement; a bare "MOVE" leaves the command waiting for the user.
            if (input.Length > 1)
                return Task.FromResult($"Move: displaced selection by ({it.Dx}, {it.Dy}).");
            return Task.FromResult("Move: select objects and specify from/to.");
        }

        // ---------- ROTATE (cursor-simulated transformation) ----------
        private static Task<string> RotateAsync(RotateIntent it)
        {
            // Angles within 1e-9 degrees of zero are rejected before any input is sent.
            if (Math.Abs(it.Degrees) < 1e-9) return Task.FromResult("Rotate angle must be non-zero.");
            var input = TypedInput(it);
            CursorSimulator.Run(input);
            // TypedInput returns the longer array only when both Cx and Cy have values.
            if (input.Length > 1)
                return Task.FromResult($"Rotate: {it.Degrees}° around ({it.Cx},{it.Cy}).");
            return Task.FromResult($"Rotate: select objects and specify base point, then angle {it.Degrees}°.");
        }

        // ---------- IMPORT FILE ----------
        private static string ImportFile(ImportFileIntent it)
        {
            // An empty or whitespace filter on the intent falls back to images and PDF plus an
            // all-files option.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select an image/PDF",
                Filter = string.IsNullOrWhiteSpace(it.Filter)
                         ? "Images/PDF|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.pdf|All files|*.*"
                         : it.Filter,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so both a cancel (false) and null count as no
            // choice.
            if (dlg.ShowDialog() != true) return "No file chosen.";
            return $"File selected: {dlg.FileName}";
        }

        // ---------- VECTORIZE (pro feature) ----------
        private static async Task<string> VectorizeAsync(VectorizeIntent it)
        {
            // Check authentication first
            if (!RaldaRix.Services.AuthenticationService.RequireAuthentication("Sketch Vectorization"))
                return "Authentication required to use vectorization feature.";

            // A null FilePath becomes "" so that the same whitespace test below triggers the
            // picker.
            var path = it.FilePath ?? "";
            if (string.IsNullOrWhiteSpace(path))
            {
                var pick = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose an image/PDF to vectorize",
                    Filter = "Images/PDF|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.pdf|All files|*.*",
                    Multiselect = false
                };
                if (pick.ShowDialog() == true) path = pick.FileName;
            }
            // This is reached with an empty path when the user cancels the picker.
            if (string.IsNullOrWhiteSpace(path)) return "No file to vectorize.";

            try
            {
                // The layer comes from preferences with "AI_GEOM" as the default, and the same
                // value goes to the vectorizer and to the renderer as its default layer.
                var targetLayer = RaldaRix.PreferencesService.GetPreferredLayerOrDefault("AI_GEOM");
                var res = await _ai.VectorizeAsync(
                    filePath: path,
                    targetLayer: targetLayer,
                    lineThreshold: 0.6,
                    snapTolerance: 0.0,      // unknown scale, skip snapping
                    orthogonalBias: null,    // auto via engine
                    anonId: "anon",
                    sessionId: "sess",
                    templateVersion: "lanretia_1_0");

                // A null result, a null entity list and an empty list all give the no-geometry
                // message, and nothing is rendered.
                if (res?.Entities != null && res.Entities.Any())
                {
                    VectorRenderer.RenderToCurrentDb(res, new RenderOptions { DefaultLayer = targetLayer });
                    return $"Vectorized {Path.GetFileName(path)}.";
                }
                return "Vectorizer returned no geometry.";
            }
            catch (System.Exception ex)
            {
                return $"Vectorize failed: {ex.Message}";
            }
        }

        // ---------- CLEANUP (cursor-simulated commands) ----------
        private static async Task<string> CleanupAsync(CleanupIntent it)
        {
            try
            {
                // Simulate cursor: ZOOM Extents, then JOIN selection
                var input = TypedInput(it);
                // The first two tokens are ZOOM and E; the remaining tokens run JOIN with its two
                // Enters after the pause.
                CursorSimulator.Run(input.Take(2).ToArray());
                // A fixed 500 ms wait separates the two batches of simulated input.
                await Task.Delay(500); // Let zoom settle
                CursorSimulator.Run(input.Skip(2).ToArray());
                return "Cleanup completed (cursor-simulated).";
            }
            catch (System.Exception ex) { return $"Cleanup failed: {ex.Message}"; }
        }

        // ---------- typed input ----------
        /// <summary>
        /// The command an intent types at the command line (see <see cref="TypedInput"/>); the
        /// palette's typed chat commands run through this too.
        /// </summary>
        public static ServiceAction ToServiceAction(IIntent intent)
        {
            var input = TypedInput(intent);
            // Name is the first token and Args holds the rest, with "" entries kept as Enter
            // answers; intents that TypedInput rejects throw NotSupportedException from here.
            return new ServiceAction { Name = input[0], Args = input.Skip(1).ToArray() };
        }

        /// <summary>
        /// The command name, then the answers to its prompts; "" is an Enter. An intent that is not
        /// typed input (vectorize, import, answers) throws NotSupportedException.
        /// </summary>
        internal static string[] TypedInput(IIntent intent)
        {
            // Numbers are formatted with the invariant culture so that the decimal point never
            // turns into a comma and clashes with the comma separating x and y; for example,
            // X1=1.5, Y1=2 gives "1.5,2".
            switch (intent)
            {
                case DrawLineIntent it:
                    // LINE command → two points → Enter
                    return new[]
                    {
                        "LINE",
                        FormattableString.Invariant($"{it.X1},{it.Y1}"),
                        FormattableString.Invariant($"{it.X2},{it.Y2}"),
                        ""  // Enter to end command
                    };

                case DrawCircleIntent it:
                    return new[]
                    {
                        "CIRCLE",
                        FormattableString.Invariant($"{it.Cx},{it.Cy}"),
                        it.Radius.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };

                case DrawRectangleIntent it:
                {
                    double x1, y1, x2, y2;
                    // For example, with X=10, Y=5, Width=4 and Height=2, a centered rectangle
                    // gives corners "8,4" and "12,6", while an uncentered one gives "10,5" and
                    // "14,7".
                    if (it.Centered)
                    {
                        x1 = it.X - it.Width / 2;  y1 = it.Y - it.Height / 2;
                        x2 = it.X + it.Width / 2;  y2 = it.Y + it.Height / 2;
                    }
                    else
                    {
                        x1 = it.X;             y1 = it.Y;
                        x2 = it.X + it.Width;  y2 = it.Y + it.Height;
                    }
                    // RECTANGLE takes two opposite corners, and no trailing Enter is added.
                    return new[]
                    {
                        "RECTANGLE",
                        FormattableString.Invariant($"{x1},{y1}"),
                        FormattableString.Invariant($"{x2},{y2}")
                    };
                }

                case DrawPolylineIntent it:
                {
                    // Only X and Y of each point are typed, so every vertex is sent as a 2D
                    // coordinate.
                    var seq = new List<string> { "PLINE" };  // AutoCAD command to start polyline
                    seq.AddRange(it.Polyline.Points.Select(p => FormattableString.Invariant($"{p.X},{p.Y}")));
                    // The "C" option closes the polyline and ends the command; an open polyline
                    // ends with an Enter.
                    seq.Add(it.Polyline.Closed ? "C" : "");
                    return seq.ToArray();
                }

                case OffsetIntent it:
                    return new[]
                    {
                        "OFFSET",
                        it.Distance.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };

                case MoveIntent it:
                    // The displacement counts as non-zero when either component exceeds 1e-9 in
                    // magnitude.
                    if (Math.Abs(it.Dx) > 1e-9 || Math.Abs(it.Dy) > 1e-9)
                    {
                        // Run MOVE command with displacement offset, expecting user to select entity
                        return new[]
                        {
                            "MOVE",
                            "",         // Will prompt for selection
                            "0,0",      // Base point
                            FormattableString.Invariant($"{it.Dx},{it.Dy}")  // To displacement point
                        };
                    }
                    // With no displacement, only the command name is typed and every prompt is
                    // left to the user.
                    return new[] { "MOVE" };

                case RotateIntent it:
                    // Both centre coordinates are required; if only one is set, only a bare ROTATE
                    // is typed.
                    if (it.Cx.HasValue && it.Cy.HasValue)
                    {
                        return new[]
                        {
                            "ROTATE",
                            "",         // Will prompt for selection
                            FormattableString.Invariant($"{it.Cx.Value},{it.Cy.Value}"),  // Base point
                            it.Degrees.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        };
                    }
                    return new[] { "ROTATE" };

                case ZoomExtentsIntent _:
                    // "E" answers ZOOM's option prompt with Extents.
                    return new[] { "ZOOM", "E" };

                case CleanupIntent _:
                    // ZOOM Extents, then JOIN ended by Enters.
                    return new[] { "ZOOM", "E", "JOIN", "", "" };

                default:
                    // A null intent is reported as "No intent" in the exception message.
                    throw new NotSupportedException($"{intent?.GetType().Name ?? "No intent"} is not a typed command.");
            }
        }

        // ---------- helpers ----------
        private static string NormalizeLayer(string requested)
        {
            if (!string.IsNullOrWhiteSpace(requested))
                return requested.Trim();

            // Use the plugin's preferred/default layer logic
            return RaldaRix.PreferencesService.GetPreferredLayerOrDefault("AI_GEOM");
        }

        /// <summary>
        /// A single client is created when the class initialises and is shared by every vectorize
        /// call.
        /// </summary>
        static readonly AiClient _ai = new AiClient("https://api.vector-service.example");
    }
}
