/*
 * Plays a scripted list of steps as an on-screen demonstration: a ghost cursor glides, captions
 * appear and a rubber-band line stretches across a full-screen overlay window. RunAsync reads the
 * saved profile to decide whether to play and how fast. It copies the script into a list, fades
 * the overlay in, then awaits one primitive animation per step in order. Each primitive pushes
 * frames or captions to the overlay through RunOnUI and waits on Task.Delay with the caller's
 * token. Cancellation ends the run quietly, and the finally block fades the overlay out however
 * the run ends.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RaldaRix.Agent
{
    public sealed class AgentAnimator : IDisposable
    {
        /// <summary>
        /// The one overlay window driven by every animation; it is set only by the constructor and
        /// closed in Dispose.
        /// </summary>
        private AgentOverlay? _overlay = null;
        private readonly object _gate = new();

        public AgentAnimator()
        {
            _overlay = CreateOverlay();
        }

        private AgentOverlay CreateOverlay()
        {
            AgentOverlay? ov = null;
            try
            {
                ov = new AgentOverlay();
                // Sizes the window to the primary screen so that points from PercentToScreen,
                // computed against the same screen size, line up with the overlay's canvas.
                PositionOverlayFullScreen(ov);
            }
            catch
            {
                // In restricted environments, window creation might fail; keep a dummy.
            }
            return ov ?? new AgentOverlay();
        }

        private static void PositionOverlayFullScreen(AgentOverlay ov)
        {
            try
            {
                // SystemParameters reports the primary screen in device-independent units, the
                // same units WPF uses for Left, Top, Width and Height, so no DPI conversion is
                // needed here.
                ov.Left = 0; ov.Top = 0; ov.Width = SystemParameters.PrimaryScreenWidth; ov.Height = SystemParameters.PrimaryScreenHeight;
            }
            catch
            {
                // ignore
            }
        }

        public async Task RunAsync(IEnumerable<AgentStep> script, CancellationToken ct)
        {
            // Honor preferences.
            if (!PreferencesEnabled()) return;
            // The 0.25 floor limits slow-down to four times: a 300 ms step lasts at most 1200 ms,
            // while a profile speed of 2 halves it to 150 ms. Zero, negative and tiny speeds all
            // become 0.25.
            var speed = Math.Max(0.25, PreferencesSpeed());

            // Materializes the script once, so a lazy AgentScript iterator runs to completion
            // before anything shows; a null script counts as empty and returns without showing the
            // overlay.
            var steps = script?.ToList() ?? new List<AgentStep>();
            if (steps.Count == 0) return;

            // Show overlay on the UI thread.
            await RunOnUI(() =>
            {
                try { _overlay?.ShowOverlay(); } catch { }
                // A blank caption makes SetCaption collapse the caption box, so text left from a
                // previous run does not reappear.
                try { _overlay?.SetCaption(" "); } catch { }
            });

            try
            {
                foreach (var s in steps)
                {
                    ct.ThrowIfCancellationRequested();
                    // Dispatches on the step's concrete type; a step type with no case here is
                    // skipped with no delay.
                    switch (s)
                    {
                        case Move m:
                            await AnimateMoveAsync(m, speed, ct);
                            break;
                        case Pause p:
                            await Task.Delay(Scale(p.Ms, speed), ct);
                            break;
                        case Click:
                            await FlashClickAsync(ct);
                            break;
                        case TypeText t:
                            await AnimateTypingAsync(t, speed, ct);
                            break;
                        case CommandHint h:
                            await ShowHintAsync(h, speed, ct);
                            break;
                        case RubberBand rb:
                            await AnimateRubberAsync(rb, speed, ct);
                            break;
                        case ExecuteCommand ec:
                            await ExecuteCommandAsync(ec, speed, ct);
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // user cancel
            }
            finally
            {
                // Hide overlay back on UI thread.
                await RunOnUI(() =>
                {
                    // Hides the band too, because cancellation mid-stretch stops
                    // AnimateRubberAsync before its own hide call.
                    try { _overlay?.HideRubberBand(); } catch { }
                    try { _overlay?.HideOverlay(); } catch { }
                });
            }
        }

        // --- Preferences ---

        private bool PreferencesEnabled()
        {
            try
            {
                var prof = PreferencesService.GetProfile();
                // A missing profile counts as enabled, and so does any failure to read it.
                return prof == null || prof.AgentAnimationEnabled;
            }
            catch
            {
                return true;
            }
        }

        private double PreferencesSpeed()
        {
            try
            {
                // A null profile or a read failure gives normal speed 1.0; RunAsync then applies
                // its 0.25 floor.
                return PreferencesService.GetProfile()?.AgentSpeed ?? 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        // --- Primitive animations ---

        private async Task AnimateMoveAsync(Move m, double speed, CancellationToken ct)
        {
            var dur = Scale(m.Ms, speed);
            // The glide starts wherever the ghost cursor was left, or at the screen centre before
            // the first move.
            var start = GetCursor();
            var target = PercentToScreen(m.To);
            // Frame count follows the scaled duration at 16 ms per frame, with at least 8 frames.
            // For example, 400 ms gives 25 frames, while 100 ms gives 6 and is raised to 8, so
            // short moves last about 128 ms.
            int steps = Math.Max(8, dur / 16); // ~60 FPS
            // Starting at i = 1 skips the start point, and the last frame has k = 1, so the cursor
            // lands exactly on the target.
            for (int i = 1; i <= steps; i++)
            {
                ct.ThrowIfCancellationRequested();
                double k = EaseInOut(i / (double)steps);
                double x = Lerp(start.X, target.X, k);
                double y = Lerp(start.Y, target.Y, k);

                // Awaiting the dispatcher call keeps frames in order; x and y are declared inside
                // the loop, so each closure keeps its own frame's values.
                await RunOnUI(() =>
                {
                    _overlay?.SetCursor(new Point(x, y));
                });

                await Task.Delay(16, ct);
            }
        }

        private async Task FlashClickAsync(CancellationToken ct)
        {
            // The dot replaces the caption and stays until the next step sets one; the 90 ms wait
            // is fixed and not scaled by speed.
            await RunOnUI(() => _overlay?.SetCaption("●"));
            await Task.Delay(90, ct);
        }

        private async Task AnimateTypingAsync(TypeText t, double speed, CancellationToken ct)
        {
            string soFar = "";
            var text = t.Text ?? "";
            // Each frame shows the text typed so far: "ZOOM" at 60 ms per key shows Z, ZO, ZOO,
            // ZOOM over 240 ms at speed 1. Empty or null text shows no frames and takes no time.
            for (int i = 0; i < text.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                soFar += text[i];
                // The snapshot gives the closure a value that later appends cannot change.
                var view = soFar;
                await RunOnUI(() => _overlay?.SetCaption(view));
                await Task.Delay(Scale(t.PerKeyMs, speed), ct);
            }
        }

        private async Task ShowHintAsync(CommandHint h, double speed, CancellationToken ct)
        {
            // A null text becomes empty, which SetCaption treats as hiding the caption for the
            // whole delay.
            await RunOnUI(() => _overlay?.SetCaption(h.Text ?? ""));
            await Task.Delay(Scale(h.Ms, speed), ct);
        }

        private async Task AnimateRubberAsync(RubberBand rb, double speed, CancellationToken ct)
        {
            var dur = Scale(rb.Ms, speed);
            var from = PercentToScreen(rb.From);
            var to = PercentToScreen(rb.To);

            // Start collapsed at the from point, then grow toward the to point.
            await RunOnUI(() => _overlay?.ShowRubberBand(from, from));
            // Same frame rule as AnimateMoveAsync: 600 ms gives 37 frames, the integer part of
            // 37.5.
            int steps = Math.Max(8, dur / 16);
            for (int i = 1; i <= steps; i++)
            {
                ct.ThrowIfCancellationRequested();
                double k = EaseInOut(i / (double)steps);
                double x = Lerp(from.X, to.X, k);
                double y = Lerp(from.Y, to.Y, k);
                var p = new Point(x, y);
                await RunOnUI(() => _overlay?.ShowRubberBand(from, p));
                await Task.Delay(16, ct);
            }
            // The line is removed as soon as it reaches full length, so a following Pause shows no
            // band.
            await RunOnUI(() => _overlay?.HideRubberBand());
        }

        private async Task ExecuteCommandAsync(ExecuteCommand ec, double speed, CancellationToken ct)
        {
            // Only a caption is shown for the scaled time; a null command shows as empty after the
            // prefix.
            await RunOnUI(() => _overlay?.SetCaption($"Executing: {ec.Command}"));
            await Task.Delay(Scale(ec.Ms, speed), ct);
        }

        // --- Utilities ---

        private static int Scale(int ms, double speed)
        {
            if (speed <= 0) speed = 1.0;
            // Math.Round rounds halves to even by default: 75 / 2 = 37.5 becomes 38, and 125 / 2 =
            // 62.5 becomes 62.
            var scaled = (int)Math.Round(ms / speed);
            // The 1 ms floor keeps a zero or negative step from reaching Task.Delay as 0, as -1
            // (which means wait forever), or as another negative value that it rejects.
            return Math.Max(1, scaled);
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
        /// <summary>
        /// Quadratic ease-in-out on 0..1, slow at both ends and fast in the middle: t = 0.25 gives
        /// 0.125, t = 0.5 gives 0.5, t = 0.75 gives 0.875, t = 1 gives 1.
        /// </summary>
        private static double EaseInOut(double t) => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;

        private Point GetCursor()
        {
            try
            {
                // Adds half the cursor's size to its stored top-left, undoing the offset SetCursor
                // applies, so the result is the cursor's centre.
                var x = Canvas.GetLeft(_overlay!.GhostCursor) + _overlay.GhostCursor.Width / 2.0;
                var y = Canvas.GetTop(_overlay.GhostCursor) + _overlay.GhostCursor.Height / 2.0;
                // Canvas.GetLeft returns NaN until SetLeft has been called, and an unset Width is
                // NaN too; in either case the start point is the primary screen's centre.
                if (double.IsNaN(x) || double.IsNaN(y))
                {
                    return new Point(SystemParameters.PrimaryScreenWidth / 2.0, SystemParameters.PrimaryScreenHeight / 2.0);
                }
                return new Point(x, y);
            }
            catch
            {
                // Also covers a null overlay, where the dereference above throws.
                return new Point(SystemParameters.PrimaryScreenWidth / 2.0, SystemParameters.PrimaryScreenHeight / 2.0);
            }
        }

        private static Point PercentToScreen(Vec2D v)
        {
            var w = SystemParameters.PrimaryScreenWidth;
            var h = SystemParameters.PrimaryScreenHeight;
            // Scales the fractions by the screen size and clamps them into it: (0.25, 0.48) on a
            // 1920 × 1080 screen gives (480, 518.4), and 1.2 on either axis pins to that edge.
            return new Point(Math.Max(0, Math.Min(w, v.X * w)), Math.Max(0, Math.Min(h, v.Y * h)));
        }

        // Run work on the WPF UI thread.
        private static Task RunOnUI(Action act)
        {
            try
            {
                // With a running WPF application, InvokeAsync queues the work on its dispatcher,
                // and the returned task completes after the work has run. Calls made from the UI
                // thread are also queued rather than run inline.
                if (Application.Current is not null)
                    return Application.Current.Dispatcher.InvokeAsync(act).Task;
            }
            catch
            {
                // fallback to current thread
            }
            // Without an application, or if queuing threw, the action runs synchronously on the
            // caller's thread, and any exception it throws propagates.
            act();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // A closed WPF window cannot be shown again, so the overlay is not usable by RunAsync
            // after this.
            try { _overlay?.Close(); } catch { }
        }
    }
}
