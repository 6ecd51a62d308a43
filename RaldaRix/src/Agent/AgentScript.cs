/*
 * Defines the step types that make up an agent script and three canned scripts built from them.
 * Each step holds get-only properties saying what to show and for how long, in milliseconds at
 * normal speed. Positions are fractions of the primary screen that the animator converts and
 * clamps. The builders are iterators, so nothing is produced until enumeration, and RunAsync
 * copies the whole sequence into a list before playing it in order.
 */
#nullable enable
using System.Collections.Generic;

namespace RaldaRix.Agent
{
    // A simple normalized 2D point (0..1 screen coords).
    public struct Vec2D
    {
        /// <summary>
        /// Not clamped here; PercentToScreen pins values outside 0..1 to the screen edges.
        /// </summary>
        public double X, Y;
        public Vec2D(double x, double y) { X = x; Y = y; }
    }

    /// <summary>
    /// A base with no members; the animator picks each behaviour by matching the concrete subclass.
    /// </summary>
    public abstract class AgentStep { }

    public class Move : AgentStep
    {
        public Vec2D To { get; }
        public int Ms { get; }
        /// <summary>
        /// Ms is the glide time before speed scaling; the animator splits it into 16 ms frames.
        /// </summary>
        public Move(Vec2D to, int ms = 300) { To = to; Ms = ms; }
    }

    public class Pause : AgentStep
    {
        public int Ms { get; }
        /// <summary>
        /// Waits for Ms scaled by speed, leaving the cursor and caption as the previous step left
        /// them.
        /// </summary>
        public Pause(int ms) { Ms = ms; }
    }

    public class Click : AgentStep
    {
        public bool Right { get; }
        public Click(bool right = false) { Right = right; }
    }

    public class TypeText : AgentStep
    {
        public string Text { get; }
        public int PerKeyMs { get; }
        /// <summary>
        /// PerKeyMs applies to each character, so the total time is length × PerKeyMs before
        /// scaling.
        /// </summary>
        public TypeText(string text, int perKeyMs = 40) { Text = text; PerKeyMs = perKeyMs; }
    }

    public class CommandHint : AgentStep
    {
        public string Text { get; }
        public int Ms { get; }
        /// <summary>
        /// The caption stays after Ms ends; it is replaced by the next step that sets a caption,
        /// not cleared.
        /// </summary>
        public CommandHint(string text, int ms = 800) { Text = text; Ms = ms; }
    }

    public class RubberBand : AgentStep
    {
        public Vec2D From { get; }
        public Vec2D To { get; }
        public int Ms { get; }
        /// <summary>
        /// The line is hidden as soon as it reaches To, so Ms covers only the stretch; the ghost
        /// cursor does not move.
        /// </summary>
        public RubberBand(Vec2D from, Vec2D to, int ms = 300) { From = from; To = to; Ms = ms; }
    }

    public class ExecuteCommand : AgentStep
    {
        public string Command { get; }
        public int Ms { get; }
        /// <summary>
        /// The animator only captions the command with an "Executing:" prefix for Ms.
        /// </summary>
        public ExecuteCommand(string command, int ms = 500) { Command = command; Ms = ms; }
    }

    // Builders for canned multi-command animations.
    public static class AgentScript
    {
        // Normalized (0..1) helper:
        private static Vec2D ScreenPct(double xPct, double yPct) => new Vec2D(xPct, yPct);

        /// <summary>
        /// Because this is an iterator, fileName and layer are read only when enumeration reaches
        /// their captions, and null interpolates as empty text. Most blocks follow one pattern:
        /// hint, glide, click flash, typed command, then an executing caption and strokes. At speed
        /// 1 the first ZOOM block waits 800 + 400 + 90 + 240 + 200 + 80 + 800 + 300 = 2910 ms.
        /// </summary>
        public static IEnumerable<AgentStep> ForVectorize(string fileName, string layer)
        {
            // Animated walkthrough of the vectorization flow
            yield return new CommandHint($"Starting vectorization of {fileName}", 1200);
            yield return new Pause(500);
            
            // Zoom to extents first
            yield return new CommandHint("ZOOM Extents", 800);
            yield return new Move(ScreenPct(0.5, 0.5), 400);
            yield return new Click();
            yield return new TypeText("ZOOM", 60);
            yield return new Pause(200);
            // Each TypeText starts from an empty string, so the caption reads Z, ZO, ZOO, ZOOM and
            // then just E.
            yield return new TypeText("E", 80);
            // The executing caption replaces the typed letters.
            yield return new ExecuteCommand("ZOOM E", 800);
            yield return new Pause(300);
            
            // Sketch analysis hint
            yield return new CommandHint("Analyzing uploaded sketch...", 1500);
            yield return new Move(ScreenPct(0.3, 0.45), 350);
            yield return new Pause(800);
            
            // Draw major structural lines
            yield return new CommandHint("LINE", 600);
            yield return new Move(ScreenPct(0.25, 0.48), 300);
            yield return new Click();
            yield return new TypeText("LINE", 50);
            yield return new ExecuteCommand("LINE", 600);
            // A horizontal stroke from 20% to 70% of the width at mid-height; the cursor stays at
            // the previous Move point.
            yield return new RubberBand(ScreenPct(0.2, 0.5), ScreenPct(0.7, 0.5), 600);
            yield return new Pause(200);
            
            // Draw vertical supports
            yield return new CommandHint("LINE", 500);
            yield return new Move(ScreenPct(0.45, 0.35), 280);
            yield return new Click();
            yield return new TypeText("LINE", 50);
            yield return new ExecuteCommand("LINE", 500);
            // A vertical stroke at 45% of the width, from 30% to 70% of the height.
            yield return new RubberBand(ScreenPct(0.45, 0.3), ScreenPct(0.45, 0.7), 550);
            yield return new Pause(200);
            
            // Draw polyline for detected contours
            yield return new CommandHint("POLYLINE", 700);
            yield return new Move(ScreenPct(0.35, 0.52), 300);
            yield return new Click();
            yield return new TypeText("POLYLINE", 60);
            yield return new ExecuteCommand("POLYLINE", 700);
            yield return new RubberBand(ScreenPct(0.3, 0.55), ScreenPct(0.5, 0.4), 450);
            yield return new Pause(100);
            // Starts where the previous stroke ended, at (0.5, 0.4), so the two strokes read as
            // one bent polyline even though each is hidden when it finishes.
            yield return new RubberBand(ScreenPct(0.5, 0.4), ScreenPct(0.7, 0.55), 480);
            yield return new Pause(200);
            
            // Zoom to window
            yield return new CommandHint("ZOOM Window", 800);
            yield return new Move(ScreenPct(0.4, 0.45), 350);
            yield return new Click();
            yield return new TypeText("ZOOM", 60);
            yield return new Pause(200);
            yield return new TypeText("W", 80);
            yield return new ExecuteCommand("ZOOM W", 800);
            yield return new RubberBand(ScreenPct(0.35, 0.4), ScreenPct(0.55, 0.6), 400);
            yield return new Pause(300);
            
            // Add detail lines
            yield return new CommandHint("Adding details...", 1000);
            yield return new Move(ScreenPct(0.42, 0.48), 250);
            yield return new Click();
            // With no ExecuteCommand here, the typed LINE stays as the caption through both
            // strokes.
            yield return new TypeText("LINE", 50);
            yield return new Pause(150);
            yield return new RubberBand(ScreenPct(0.4, 0.47), ScreenPct(0.5, 0.53), 350);
            yield return new Pause(120);
            yield return new RubberBand(ScreenPct(0.41, 0.5), ScreenPct(0.49, 0.5), 300);
            yield return new Pause(200);
            
            // Add curved element
            yield return new CommandHint("ARC", 700);
            yield return new Move(ScreenPct(0.32, 0.58), 280);
            yield return new Click();
            yield return new TypeText("ARC", 60);
            yield return new Pause(200);
            yield return new RubberBand(ScreenPct(0.3, 0.6), ScreenPct(0.38, 0.52), 380);
            yield return new Pause(150);
            
            // Final review
            yield return new CommandHint("ZOOM Previous", 650);
            yield return new Move(ScreenPct(0.5, 0.5), 300);
            yield return new Click();
            yield return new TypeText("ZOOM", 60);
            yield return new Pause(200);
            // The block ends on the typed P, with no executing caption.
            yield return new TypeText("P", 80);
            yield return new Pause(400);
            
            // Select and convert to proper layer
            yield return new CommandHint("Selecting vectorized geometry...", 900);
            yield return new Move(ScreenPct(0.25, 0.35), 350);
            // The band spans 60% of the width and 40% of the height; no click precedes it.
            yield return new RubberBand(ScreenPct(0.2, 0.3), ScreenPct(0.8, 0.7), 600);
            yield return new Pause(300);
            
            yield return new CommandHint($"Setting layer: {layer}", 800);
            yield return new Move(ScreenPct(0.2, 0.12), 300);
            yield return new Click();
            // PROPERTIES at 80 ms per key takes 800 ms at speed 1.
            yield return new TypeText("PROPERTIES", 80);
            yield return new Pause(500);
            
            // Final completion
            yield return new CommandHint("ZOOM Extents - Showing results", 1000);
            yield return new Move(ScreenPct(0.5, 0.5), 350);
            yield return new Click();
            yield return new TypeText("ZOOM", 60);
            yield return new Pause(200);
            yield return new TypeText("E", 80);
            yield return new ExecuteCommand("ZOOM E", 1000);
            yield return new Pause(500);
            
            // Focus on result with visual emphasis
            yield return new CommandHint("Focusing on vectorized results...", 1200);
            yield return new Move(ScreenPct(0.45, 0.52), 300);
            // Shows the executing caption without a typing step or click first.
            yield return new ExecuteCommand("ZOOM W", 800);
            yield return new RubberBand(ScreenPct(0.4, 0.48), ScreenPct(0.6, 0.56), 600);
            yield return new Pause(600);
            // This caption stays through the closing pause until RunAsync fades the overlay out.
            yield return new CommandHint($"✓ Vectorization successful - {layer} layer created", 1500);
            yield return new Pause(600);
        }

        /// <summary>
        /// There are no pauses here, so each band disappears the moment it is full and the next
        /// hint appears at once. At speed 1 the waits total 700 + 320 + 90 + 800 + 360 + 800 + 360
        /// = 3430 ms.
        /// </summary>
        public static IEnumerable<AgentStep> ForCleanup()
        {
            yield return new CommandHint("Zoom extents", 700);
            // Glides to near the bottom centre; 320 ms becomes 20 frames.
            yield return new Move(ScreenPct(0.5, 0.92), 320);
            yield return new Click();
            yield return new CommandHint("Fix joints", 800);
            yield return new RubberBand(ScreenPct(0.28, 0.5), ScreenPct(0.72, 0.5), 360);
            yield return new CommandHint("Straighten", 800);
            // A diagonal stroke rising from left to right, with y going from 0.6 to 0.4.
            yield return new RubberBand(ScreenPct(0.3, 0.6), ScreenPct(0.7, 0.4), 360);
        }

        public static IEnumerable<AgentStep> ForImport(string fileName)
        {
            yield return new CommandHint($"Import {fileName}", 800);
            // 360 ms becomes 22 frames by integer division of 22.5, about 352 ms of frame delays
            // at speed 1.
            yield return new Move(ScreenPct(0.2, 0.08), 360);
            yield return new Click();
            yield return new CommandHint("Place…", 700);
            yield return new Move(ScreenPct(0.5, 0.55), 400);
            yield return new Click();
            yield return new CommandHint("Scale…", 700);
            // This is the last step, so the band is hidden as it finishes and RunAsync then fades
            // the overlay out.
            yield return new RubberBand(ScreenPct(0.48, 0.56), ScreenPct(0.6, 0.56), 360);
        }
    }
}
