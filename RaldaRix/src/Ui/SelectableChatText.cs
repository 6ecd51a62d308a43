using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RaldaRix.Ui
{
    // Wrapping, multi-line, click-and-drag-selectable transcript text (WPF has no
    // built-in multi-line selectable text). Backed by a read-only TextBox wearing
    // a bare, un-themed template. Word wrap needs a concrete width: at infinity a
    // TextBox grows past the viewport and overflows instead of wrapping. So the
    // measure runs at a concrete width, and the height returned is the one
    // FormattedText computes at that width.
    internal sealed class SelectableChatText : TextBox
    {
        /// <summary>
        /// Read each time a menu opens; null, an empty result or a throw all leave the transcript
        /// ID entry hidden.
        /// </summary>
        internal static Func<string> TranscriptKeySource { get; set; }

        // The text the context menu offers to copy, taken when the menu opens.
        private string _menuCopy = "";

        public SelectableChatText()
        {
            // Read-only but still focusable, so selection and Ctrl+C keep working; the visible
            // caret shows where a keyboard selection starts.
            IsReadOnly = true;
            IsReadOnlyCaretVisible = true;
            IsInactiveSelectionHighlightEnabled = false;
            AcceptsReturn = true;
            AcceptsTab = false;
            IsUndoEnabled = false;
            AllowDrop = false;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(0);
            Margin = new Thickness(0);
            MinWidth = 0;
            MinHeight = 0;
            FocusVisualStyle = null;
            Cursor = Cursors.IBeam;
            TextWrapping = TextWrapping.Wrap;
            Foreground = Brushes.Black;
            CaretBrush = Brushes.Black;
            SelectionBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0xD2, 0xF5));
            SelectionOpacity = 0.6;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // One shared template for every instance; its ScrollViewer must keep the
            // PART_ContentHost name or the TextBox has nowhere to host its text.
            Template = BareTemplate;

            // Our own context menu replaces the textbox's default one. With no
            // selection, Copy takes the whole message; the transcript ID entry
            // shows only when there is an ID to copy.
            var copy = new MenuItem { Header = "Copy" };
            copy.Click += (_, __) => WriteClipboard(_menuCopy);

            // Captured by the menu item's closure and refreshed on every opening, so the item
            // copies the ID current when the menu opened.
            string transcriptKey = "";
            var separator = new Separator();
            var copyTranscript = TranscriptKeyMenu.Build(() => transcriptKey);

            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(copy);
            ContextMenu.Items.Add(separator);
            ContextMenu.Items.Add(copyTranscript);
            ContextMenuOpening += (_, e) =>
            {
                // Taken now rather than on click, because by the time Copy is clicked the
                // selection may already have changed.
                _menuCopy = SelectionLength > 0 ? SelectedText : Text ?? "";
                transcriptKey = "";
                try { transcriptKey = TranscriptKeySource?.Invoke() ?? ""; }
                catch { }
                bool hasKey = !string.IsNullOrWhiteSpace(transcriptKey);
                copy.Visibility = string.IsNullOrEmpty(_menuCopy) ? Visibility.Collapsed : Visibility.Visible;
                // The separator shows only when entries sit on both sides of it.
                separator.Visibility = hasKey && copy.Visibility == Visibility.Visible
                    ? Visibility.Visible : Visibility.Collapsed;
                copyTranscript.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
                // With nothing to copy and no ID, the menu is suppressed rather than shown empty.
                if (string.IsNullOrEmpty(_menuCopy) && !hasKey)
                    e.Handled = true;
            };

            // Selection goes the moment the menu does: copying is done with it.
            ContextMenu.Closed += (_, __) => Deselect();

            // Leaving the text drops its selection, except when focus moves
            // into the open context menu.
            LostKeyboardFocus += (_, __) =>
            {
                // Opening the menu moves keyboard focus into it; clearing the selection then would
                // leave Copy with nothing selected.
                if (ContextMenu != null && ContextMenu.IsOpen)
                    return;
                Deselect();
            };

            // Ctrl+C is handled here directly rather than through the TextBox's
            // own copy command. The key may arrive as System with the real key
            // in SystemKey; Handled is set only after the clipboard write.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        // Drops the selection without touching focus.
        internal void Deselect()
        {
            if (SelectionLength == 0)
                return;
            // Collapses to the current start, so the caret stays where it was instead of jumping
            // to the beginning.
            Select(SelectionStart, 0);
        }

        // Clears the selection of every transcript text under root.
        internal static void DeselectAll(DependencyObject root)
        {
            if (root == null)
                return;
            // Recursion stops at each SelectableChatText, so text nested inside one is not
            // visited.
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is SelectableChatText t)
                    t.Deselect();
                else
                    DeselectAll(child);
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Exact match, so Ctrl+Shift+C and Ctrl+Alt+C are not taken.
            if (key != Key.C || Keyboard.Modifiers != ModifierKeys.Control)
                return;
            string value = SelectionLength > 0 ? SelectedText : Text ?? "";
            WriteClipboard(value);
            e.Handled = true;
        }

        private static void WriteClipboard(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            // A single retry, since the clipboard can be briefly held by another process; a second
            // failure is dropped silently.
            try { System.Windows.Clipboard.SetDataObject(value, true); }
            catch
            {
                try { System.Windows.Clipboard.SetDataObject(value, true); }
                catch { }
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double width = constraint.Width;
            // An infinite or collapsed width would stop wrapping, so a width is derived from the
            // enclosing viewport instead.
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 1)
                width = TranscriptWidth();

            // The base measure still runs so the template's content host gets laid out at the
            // wrapping width.
            base.MeasureOverride(new Size(width, double.PositiveInfinity));

            // A single space keeps an empty message one line tall instead of zero.
            string value = string.IsNullOrEmpty(Text) ? " " : Text;
            double dpi = 1;
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
            catch { dpi = 1; }
            var ft = new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Black,
                dpi)
            {
                MaxTextWidth = width
            };
            // Shave the laid-out width too, so a short message does not get a
            // background as wide as the transcript. The +4 keeps the caret's
            // last pixel, and the result never exceeds the width measured at.
            double laid = System.Math.Min(width, System.Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 4);
            // At least one font size plus 2; e.g. 12pt text whose layout is 31.2 high gets
            // ceil(31.2)+2 = 34.
            double height = System.Math.Max(FontSize + 2, System.Math.Ceiling(ft.Height) + 2);
            return new Size(laid, height);
        }

        // The width the transcript is laid out at: the enclosing ScrollViewer's
        // viewport less 48, or 480 outside one.
        private double TranscriptWidth()
        {
            for (DependencyObject p = this; p != null; p = VisualTreeHelper.GetParent(p))
            {
                // Viewports of 32 or less are taken as not yet laid out and skipped, so an
                // ancestor further up is tried.
                if (p is ScrollViewer sv && sv.ViewportWidth > 32)
                    return System.Math.Max(80, sv.ViewportWidth - 48);
            }
            return 480;
        }

        private static ControlTemplate BuildTemplate()
        {
            var template = new ControlTemplate(typeof(SelectableChatText));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.Name = "PART_ContentHost";
            scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
            scroll.SetValue(UIElement.FocusableProperty, false);
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroll.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            template.VisualTree = scroll;
            return template;
        }

        private static readonly ControlTemplate BareTemplate = BuildTemplate();
    }
}
