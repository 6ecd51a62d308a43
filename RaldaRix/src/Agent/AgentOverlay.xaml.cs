/*
 * A full-screen overlay window that draws the demonstration: a small dot image as a ghost cursor,
 * a caption box and a rubber-band line, with opacity fades when shown or hidden. The animator
 * calls these methods through RunOnUI. It positions the cursor by its centre and passes points in
 * the window's own coordinates. ShowOverlay and HideOverlay share the _hiding flag, so a fade-out
 * that finishes after a later show leaves the window visible.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RaldaRix.Agent
{
    public partial class AgentOverlay : Window
    {
        /// <summary>
        /// Shared by fade-in and fade-out, so each transition takes 180 ms whatever the animator's
        /// speed setting.
        /// </summary>
        private readonly Duration _fadeDur = new Duration(TimeSpan.FromMilliseconds(180));

        private bool _hiding;

        public AgentOverlay()
        {
            InitializeComponent();
            TryLoadCursor();
        }

        private void TryLoadCursor()
        {
            // Draw a small blue dot as the ghost cursor.
            try
            {
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(240, 30, 144, 255)), null, new Point(9, 9), 9, 9);
                }
                // The 18 × 18 bitmap at 96 DPI matches the dot's 9-unit radius centred at (9, 9),
                // so the dot fills it edge to edge.
                var bmp = new RenderTargetBitmap(18, 18, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(dv);
                GhostCursor.Source = bmp;
            }
            catch
            {
                // ignore; fallback blank cursor
            }
        }

        public void ShowOverlay()
        {
            // A hidden window fades in from zero; a visible one fades back to full opacity.
            _hiding = false;
            if (!IsVisible)
            {
                // Starting transparent avoids a frame at full opacity before the fade begins.
                Opacity = 0;
                this.Show();
            }
            // BeginAnimation replaces any running fade, so a fade-out in progress reverses from
            // its current opacity.
            var anim = new DoubleAnimation(1, _fadeDur);
            BeginAnimation(OpacityProperty, anim);
        }

        public void HideOverlay()
        {
            _hiding = true;
            var anim = new DoubleAnimation(0, _fadeDur);
            // _hiding is rechecked when the fade finishes, so a ShowOverlay called in the meantime
            // keeps the window visible.
            anim.Completed += (_, __) => { try { if (_hiding) this.Hide(); } catch { } };
            BeginAnimation(OpacityProperty, anim);
        }

        public void SetCursor(Point pt)
        {
            // Stores the top-left so that the given point becomes the cursor's centre; GetCursor
            // in the animator undoes this offset.
            Canvas.SetLeft(GhostCursor, pt.X - GhostCursor.Width / 2.0);
            Canvas.SetTop(GhostCursor, pt.Y - GhostCursor.Height / 2.0);
        }

        public void SetCaption(string text)
        {
            // Null, empty or whitespace text hides the caption box but leaves the old text in
            // place until the next non-blank caption.
            if (string.IsNullOrWhiteSpace(text))
            {
                CaptionHost.Visibility = Visibility.Collapsed;
                return;
            }
            CaptionText.Text = text;
            CaptionHost.Visibility = Visibility.Visible;
        }

        public void ShowRubberBand(Point from, Point to)
        {
            Rubber.Visibility = Visibility.Visible;
            // Points are in window coordinates, which match screen coordinates because the window
            // sits at the origin at full screen size.
            Rubber.X1 = from.X; Rubber.Y1 = from.Y;
            Rubber.X2 = to.X; Rubber.Y2 = to.Y;
        }

        public void HideRubberBand()
        {
            Rubber.Visibility = Visibility.Collapsed;
        }
    }
}
