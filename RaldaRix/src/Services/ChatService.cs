/*
 * Turns one line of chat into a reply string and a ChatAction, trying cheaper interpretations
 * first. HandleAsync runs ParseDeterministic's regex patterns for drawing and editing commands,
 * then keyword checks for import and vectorize requests. Only after those does it ask
 * OpenAIHelper, and only when an API key is set in the environment; otherwise it echoes the text.
 * The first step that matches wins, so a prompt with coordinates that also mentions importing is
 * treated as a drawing command.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Central place to interpret prompts:
    /// 1) minimal deterministic parser (fast, no network, good for CI/tests)
    /// 2) fallback to OpenAI for natural Q&A or complex ops
    /// </summary>
    public static class ChatService
    {
        /// <summary>
        /// Null input becomes empty. The reply for a parsed command only names det.Kind; nothing is
        /// drawn here.
        /// </summary>
        public static async Task<(string reply, ChatAction action)> HandleAsync(string userText)
        {
            userText = (userText ?? string.Empty).Trim();
            var det = ParseDeterministic(userText);
            if (det != null)
                return ($"OK, executing: {det.Kind}", det);

            // Try to detect imports / vectorize requests via keywords
            if (MentionsImport(userText))
                return ("Pick a file to import.",
                        ChatAction.From(new ImportFileIntent
                        {
                            RawText = userText,
                            Filter = "Images/PDF|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.pdf|All files|*.*"
                        }));

            // Checked after import, so text mentioning both, such as "import and vectorize",
            // yields the import action.
            if (MentionsVectorize(userText))
                return ("Vectorizing the last/selected file…",
                        ChatAction.From(new VectorizeIntent
                        {
                            RawText = userText,
                            EmitText = true,
                            DefaultLayer = "AI_GEOM"
                        }));

            // Fallback to LLM
            var hasKey = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));

            // Only the presence of the key is checked; a null answer is replaced with a fixed
            // apology and an empty AnswerHint.
            if (hasKey)
            {
                var answer = await OpenAIHelper.AnswerAsync(
                    "You are an AutoCAD expert assistant. Answer succinctly, with step-by-step commands when useful. " +
                    "Prefer AutoCAD native workflows (MODEL space, commands, layers).", userText);

                return (answer ?? "I couldn’t fetch an answer just now.",
                        ChatAction.From(new AnswerIntent { RawText = userText, AnswerHint = answer ?? "" }));
            }
            else
            {
                // fallback: no key, no local understanding
                return ("You said: " + userText,
                        ChatAction.From(new AnswerIntent { RawText = userText, AnswerHint = userText }));
            }
        }

        // ───────────────────────────── Deterministic subset (NO LLM) ─────────────────────────────

        private static ChatAction ParseDeterministic(string t)
        {
            // Patterns run in a fixed order, and the first that both matches and parses wins; null
            // means nothing was recognized. Matching uses the lowercased text while RawText keeps
            // the original.
            var lower = t.ToLowerInvariant();

            // Examples (intentionally small, “golden path”):
            // draw line 0,0 10,0
            var mLine = Regex.Match(lower, @"\b(line|draw line)\b[^0-9\-]*([\-0-9\.]+)\s*,?\s*([\-0-9\.]+)[^\d\-]+([\-0-9\.]+)\s*,?\s*([\-0-9\.]+)");
            if (mLine.Success && TryD(mLine.Groups[2].Value, out var x1) && TryD(mLine.Groups[3].Value, out var y1) &&
                TryD(mLine.Groups[4].Value, out var x2) && TryD(mLine.Groups[5].Value, out var y2))
            {
                return ChatAction.From(new DrawLineIntent { RawText = t, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Layer = ExtractLayer(lower) });
            }

            // draw circle 0,0 r5
            var mCircle = Regex.Match(lower, @"\b(circle|draw circle)\b.*?([\-0-9\.]+)\s*,\s*([\-0-9\.]+).*?(r|radius)\s*([\-0-9\.]+)");
            // "draw circle 0,0 r5" gives centre (0,0) and radius 5; a negative radius is made
            // positive.
            if (mCircle.Success && TryD(mCircle.Groups[2].Value, out var cx) && TryD(mCircle.Groups[3].Value, out var cy) && TryD(mCircle.Groups[5].Value, out var r))
            {
                return ChatAction.From(new DrawCircleIntent { RawText = t, Cx = cx, Cy = cy, Radius = Math.Abs(r), Layer = ExtractLayer(lower) });
            }

            // draw rectangle 0,0 4x2
            var mRect = Regex.Match(lower, @"\b(rect|rectangle|draw rectangle)\b.*?(center\s+)?([\-0-9\.]+)\s*,\s*([\-0-9\.]+).*?([\-0-9\.]+)\s*[x×]\s*([\-0-9\.]+)");
            // "rectangle center 0,0 4x2" sets Centered, X 0, Y 0, Width 4, Height 2; without
            // "center" the same numbers arrive with Centered false. Either "x" or "×" separates
            // width and height.
            if (mRect.Success && TryD(mRect.Groups[3].Value, out var rx) && TryD(mRect.Groups[4].Value, out var ry) &&
                TryD(mRect.Groups[5].Value, out var w) && TryD(mRect.Groups[6].Value, out var h))
            {
                return ChatAction.From(new DrawRectangleIntent
                {
                    RawText = t,
                    X = rx,
                    Y = ry,
                    Width = Math.Abs(w),
                    Height = Math.Abs(h),
                    Centered = !string.IsNullOrEmpty(mRect.Groups[2].Value),
                    AsPolyline = true,
                    Layer = ExtractLayer(lower)
                });
            }

            // draw polyline (x1,y1 x2,y2 ...) [close]
            var mPl = Regex.Match(lower, @"\b(polyline|draw polyline)\b(.*)$");
            // Every x,y pair after the keyword becomes a point, with parentheses optional:
            // "polyline (0,0) (5,0) (5,5) close" gives three points, closed. Fewer than two points
            // falls through to the edit patterns.
            if (mPl.Success)
            {
                var ptsText = mPl.Groups[2].Value;
                var ptsMatches = Regex.Matches(ptsText, @"\(?\s*([\-0-9\.]+)\s*,\s*([\-0-9\.]+)\s*\)?");
                var pl = new Polyline2();
                foreach (Match pm in ptsMatches)
                {
                    if (TryD(pm.Groups[1].Value, out var px) && TryD(pm.Groups[2].Value, out var py))
                        pl.Points.Add(new Point2(px, py));
                }
                if (pl.Points.Count >= 2)
                {
                    pl.Closed = ptsText.Contains("close") || ptsText.Contains("closed");
                    return ChatAction.From(new DrawPolylineIntent { RawText = t, Polyline = pl, Layer = ExtractLayer(lower) });
                }
            }

            // Move / Rotate / Offset basic syntax
            var mOffset = Regex.Match(lower, @"\boffset\b.*?([\-0-9\.]+)");
            // Takes the first number anywhere after "offset" as a magnitude, so "offset -2.5"
            // gives 2.5.
            if (mOffset.Success && TryD(mOffset.Groups[1].Value, out var dist))
                return ChatAction.From(new OffsetIntent { RawText = t, Distance = Math.Abs(dist) });

            var mMove = Regex.Match(lower, @"\bmove\b.*?([\-0-9\.]+)\s*,\s*([\-0-9\.]+)");
            // "move 3,-4" gives Dx 3, Dy -4.
            if (mMove.Success && TryD(mMove.Groups[1].Value, out var dx) && TryD(mMove.Groups[2].Value, out var dy))
                return ChatAction.From(new MoveIntent { RawText = t, Dx = dx, Dy = dy });

            var mRotate = Regex.Match(lower, @"\brotate\b.*?([\-0-9\.]+)(?:.*?around.*?([\-0-9\.]+)\s*,\s*([\-0-9\.]+))?");
            // "rotate 90 around 1,2" gives 90 degrees about (1,2); without an "around" point the
            // optional groups are empty, TryD fails, and Cx/Cy stay null.
            if (mRotate.Success && TryD(mRotate.Groups[1].Value, out var deg))
            {
                double? ax = null, ay = null;
                if (TryD(mRotate.Groups[2].Value, out var axx) && TryD(mRotate.Groups[3].Value, out var ayy)) { ax = axx; ay = ayy; }
                return ChatAction.From(new RotateIntent { RawText = t, Degrees = deg, Cx = ax, Cy = ay });
            }

            return null;
        }

        /// <summary>
        /// These are plain substring tests, so words such as "inserted" or "reimport" also count.
        /// </summary>
        private static bool MentionsImport(string t)
        {
            var lower = t.ToLowerInvariant();
            return lower.Contains("upload") || lower.Contains("attach") || lower.Contains("import") || lower.Contains("insert") || lower.Contains("open file") || lower.Contains("browse");
        }

        private static bool MentionsVectorize(string t)
        {
            var lower = t.ToLowerInvariant();
            return lower.Contains("vectorize") || lower.Contains("generate 2d") || lower.Contains("trace plan") || lower.Contains("make 2d") || lower.Contains("create 2d");
        }

        /// <summary>
        /// Accepts "on layer walls" or "layer: walls"; names are limited to letters, digits,
        /// underscore and hyphen, and come back lowercased because the input already is. Returns
        /// null when no layer is given.
        /// </summary>
        private static string ExtractLayer(string lower)
        {
            var m = Regex.Match(lower, @"(?:on\s+layer|layer\s*:)\s*([a-z0-9_\-]+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator under any locale;
        /// NumberStyles.Float also allows a sign, an exponent and surrounding whitespace.
        /// </summary>
        private static bool TryD(string s, out double d) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
    }
}
