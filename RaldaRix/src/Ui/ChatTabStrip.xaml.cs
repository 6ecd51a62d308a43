/*
 * Builds a row of chat tabs from a ChatTabSnapshot and turns clicks, drags, renames and popup
 * actions into events that carry a chat id. Nothing here changes the snapshot; the owner acts on
 * an event and calls Bind again. Bind rebuilds every tab from scratch. Each tab's handlers capture
 * their own entry but share the control's drag fields and rename flag. A press arms a drag,
 * movement past 6 pixels makes it a real drag, and release raises either MoveRequested with a drop
 * index or SelectRequested. The overflow popup is refilled each time it opens, from the last
 * snapshot bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RaldaRix.Models;

namespace RaldaRix.Ui
{
    // The chat tab row: open chats, + new, history, and the overflow popup
    // listing the open chats.
    public partial class ChatTabStrip : UserControl
    {
        /// <summary>
        /// Each event passes an id, plus a value where one applies, or nothing for new and history;
        /// none of these handlers alter _snapshot themselves.
        /// </summary>
        public event Action NewRequested;
        public event Action<string> SelectRequested;
        public event Action<string> HideRequested;
        public event Action<string> ReopenRequested;
        public event Action<string> DeleteRequested;
        public event Action<string, string> RenameRequested;
        /// <summary>
        /// The int is a drop slot counted over the tab row as it stands, the dragged tab included,
        /// as computed by IndexAt.
        /// </summary>
        public event Action<string, int> MoveRequested;
        public event Action HistoryRequested;

        /// <summary>
        /// Drag state shared by all tabs: _dragId names the tab pressed, _dragStart is the press
        /// point in TabRow coordinates, and _dragging turns true once the pointer has moved far
        /// enough sideways.
        /// </summary>
        private string _dragId;
        private Point _dragStart;
        private bool _dragging;

        /// <summary>
        /// Starts empty so the overflow popup can list chats, or its placeholder, before any Bind.
        /// </summary>
        private ChatTabSnapshot _snapshot = new ChatTabSnapshot();

        public ChatTabStrip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True while an inline rename box is open; a finished commit and every Bind clear it.
        /// </summary>
        public bool IsRenaming
        {
            get { return _renaming; }
        }

        public void Bind(ChatTabSnapshot snapshot)
        {
            // A null snapshot is treated as empty. The rename flag is reset because clearing the
            // row throws away any open rename box.
            _snapshot = snapshot ?? new ChatTabSnapshot();
            _renaming = false;
            TabRow.Children.Clear();

            FrameworkElement active = null;
            // Ids are compared ordinally; if several entries match the active id, each is drawn
            // active and the last one is brought into view.
            for (int i = 0; i < _snapshot.Open.Count; i++)
            {
                ChatTabEntry entry = _snapshot.Open[i];
                FrameworkElement tab = BuildTab(entry,
                    string.Equals(entry.Id, _snapshot.ActiveThreadId, StringComparison.Ordinal));
                TabRow.Children.Add(tab);
                if (string.Equals(entry.Id, _snapshot.ActiveThreadId, StringComparison.Ordinal))
                    active = tab;
            }

            // Keep the active tab in view in a scrolled strip.
            active?.BringIntoView();
        }

        private FrameworkElement BuildTab(ChatTabEntry entry, bool active)
        {
            // A blank title shows "New chat". The tooltip repeats the text because the title is
            // cut with an ellipsis past 150 units.
            TextBlock title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(entry.Title) ? "New chat" : entry.Title,
                FontSize = 11.5,
                Foreground = active
                    ? new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x1B))
                    : new SolidColorBrush(Color.FromRgb(0x71, 0x71, 0x7A)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 150
            };

            // The close glyph is always visible on the active tab; on other tabs it appears only
            // while hovered.
            TextBlock close = new TextBlock
            {
                Text = "\u00D7",
                FontSize = 13,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x71, 0x71, 0x7A)),
                Cursor = Cursors.Hand,
                Visibility = active ? Visibility.Visible : Visibility.Collapsed
            };
            // Marking the press handled keeps it from bubbling to the tab border, so closing
            // neither arms a drag nor selects the chat.
            close.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                HideRequested?.Invoke(entry.Id);
            };

            // A chat with a turn running, or one with unread replies, says so
            // right on its tab.
            FrameworkElement status = BuildStatus(entry);

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            content.Children.Add(title);
            // BuildStatus returns null when there is nothing to show, and then no dot is added.
            if (status != null)
                content.Children.Add(status);
            content.Children.Add(close);

            Border border = new Border
            {
                Child = content,
                Padding = new Thickness(10, 4, 8, 4),
                Margin = new Thickness(0, 0, 2, 0),
                Background = active ? Brushes.White : Brushes.Transparent,
                BorderBrush = active
                    ? new SolidColorBrush(Color.FromRgb(0x1F, 0x8B, 0xFF))
                    : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand,
                Tag = entry.Id,
                ToolTip = title.Text
            };

            // Right-click offers a rename; a double-click renames inline too,
            // the Windows-explorer way.
            border.ContextMenu = BuildRenameMenu(() => BeginRename(border, title, entry));

            // The transcript id goes at the end of the same menu.
            TranscriptKeyMenu.AddTo(border.ContextMenu, entry.TranscriptKey);

            // Leaving the tab hides the glyph again, but only on inactive tabs, since active ones
            // keep it shown.
            border.MouseEnter += (_, __) => close.Visibility = Visibility.Visible;
            border.MouseLeave += (_, __) =>
            {
                if (!active)
                    close.Visibility = Visibility.Collapsed;
            };
            border.MouseLeftButtonDown += (_, e) =>
            {
                // A press with ClickCount 2 or more opens the inline rename instead of arming a
                // drag.
                if (e.ClickCount >= 2)
                {
                    e.Handled = true;
                    BeginRename(border, title, entry);
                    return;
                }

                _dragId = entry.Id;
                // The position is taken against TabRow so it matches the coordinates IndexAt uses
                // on release.
                _dragStart = e.GetPosition(TabRow);
                _dragging = false;
            };
            border.MouseMove += (_, e) =>
            {
                // Only the tab that was pressed reacts, and only while the left button is still
                // held.
                if (_dragId != entry.Id || e.LeftButton != MouseButtonState.Pressed)
                    return;
                // Pressing at X 40 and moving to X 47 (7 > 6) starts a drag; moving to 46 does
                // not. Capturing the mouse keeps move and release events coming to this tab even
                // over a neighbour.
                if (Math.Abs(e.GetPosition(TabRow).X - _dragStart.X) > 6)
                {
                    _dragging = true;
                    border.CaptureMouse();
                }
            };
            border.MouseLeftButtonUp += (_, e) =>
            {
                // A release with no matching press on this tab is ignored.
                if (_dragId != entry.Id)
                    return;
                border.ReleaseMouseCapture();

                if (_dragging)
                {
                    // The drop index is read before the drag state is reset, then the move is
                    // raised for this tab's id.
                    int index = IndexAt(e.GetPosition(TabRow));
                    _dragging = false;
                    _dragId = null;
                    MoveRequested?.Invoke(entry.Id, index);
                }
                else
                {
                    // A release that never crossed the threshold counts as a click and selects the
                    // chat.
                    _dragId = null;
                    SelectRequested?.Invoke(entry.Id);
                }
                e.Handled = true;
            };

            return border;
        }

        private static FrameworkElement BuildStatus(ChatTabEntry entry)
        {
            // Busy and unread share the same blue dot; with neither flag set, no element is made.
            if (!entry.IsBusy && !entry.HasUnread)
                return null;

            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromRgb(0x1F, 0x8B, 0xFF))
            };

            if (entry.IsBusy)
            {
                // Busy dots pulse opacity between 1 and 0.25, 700 ms each way, repeating forever.
                var pulse = new System.Windows.Media.Animation.DoubleAnimation(
                    1.0, 0.25, new Duration(TimeSpan.FromMilliseconds(700)))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                dot.BeginAnimation(UIElement.OpacityProperty, pulse);
            }

            return dot;
        }

        // A tab's right-click menu with one entry that renames the chat once
        // the menu has closed.
        private static ContextMenu BuildRenameMenu(Action rename)
        {
            // The rename runs only after the menu has closed, so the box is created and focused
            // once the menu is gone. The flag carries the click over and is cleared, so a later
            // close without a click does nothing.
            var menu = new ContextMenu();
            var item = new MenuItem { Header = "Rename chat" };
            bool start = false;
            item.Click += (_, __) => start = true;
            menu.Closed += (_, __) =>
            {
                if (!start)
                    return;
                start = false;
                rename();
            };
            menu.Items.Add(item);
            return menu;
        }

        private bool _renaming;

        // The title swaps for a text box in place; Enter or focus loss commits,
        // Escape keeps the old name.
        private void BeginRename(Border border, TextBlock title, ChatTabEntry entry)
        {
            // A second rename is ignored while one is open. Each early return below clears the
            // flag, so a failed start does not block later renames.
            if (_renaming)
                return;
            _renaming = true;

            TextBox box = new TextBox
            {
                Text = title.Text,
                FontSize = 11.5,
                MinWidth = 60,
                MaxWidth = 150,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            StackPanel content = border.Child as StackPanel;
            if (content == null)
            {
                _renaming = false;
                return;
            }
            // The box takes the title's exact slot, ahead of the status dot and the close glyph.
            int index = content.Children.IndexOf(title);
            if (index < 0)
            {
                _renaming = false;
                return;
            }
            content.Children.RemoveAt(index);
            content.Children.Insert(index, box);

            box.Focus();
            box.SelectAll();

            // committed stops a second commit, for example Enter followed by the box losing focus.
            // save is set by Enter and by focus loss, never by Escape.
            bool committed = false;
            bool save = false;
            void Commit()
            {
                if (committed)
                    return;
                committed = true;
                _renaming = false;

                // " Plans " trims to "Plans". If the title was already "Plans", the text is blank,
                // or Escape was pressed, nothing is raised and Bind(_snapshot) restores the plain
                // title. Otherwise only RenameRequested is raised, and the box stays until the
                // owner rebinds.
                string next = (box.Text ?? "").Trim();
                if (save && !string.IsNullOrWhiteSpace(next) &&
                    !string.Equals(next, title.Text, StringComparison.Ordinal))
                {
                    RenameRequested?.Invoke(entry.Id, next);
                }
                else
                {
                    Bind(_snapshot);
                }
            }

            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    save = true;
                    Commit();
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Commit();
                }
            };
            // Focus loss saves, so clicking elsewhere keeps the typed name.
            box.LostFocus += (_, __) => { save = true; Commit(); };
        }

        // Drop index among the visible tabs for a point along the row.
        private int IndexAt(Point point)
        {
            // Walks the tabs left to right, summing ActualWidth; the point lands before a tab when
            // it is left of that tab's midpoint. With widths 100 and 80: X 30 gives 0, X 120 gives
            // 1 (midpoint 140), and X 150 gives 2, the end. Children that are not
            // FrameworkElements are neither measured nor counted.
            int index = 0;
            double left = 0;
            for (int i = 0; i < TabRow.Children.Count; i++)
            {
                if (!(TabRow.Children[i] is FrameworkElement element))
                    continue;
                double w = element.ActualWidth;
                if (point.X < left + w / 2)
                    return index;
                left += w;
                index++;
            }
            return index;
        }

        private void NewChatButton_Click(object sender, RoutedEventArgs e)
        {
            NewRequested?.Invoke();
        }

        // Closes the overflow popup.
        public void CloseOverflow()
        {
            OverflowPopup.IsOpen = false;
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed before HistoryRequested is raised.
            OverflowPopup.IsOpen = false;
            HistoryRequested?.Invoke();
        }

        private void OverflowButton_Click(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt on every open from _snapshot, so it always shows the last Bind.
            OverflowList.Children.Clear();

            // A section is listed only when it has chats; closed ones offer a reopen.
            if (_snapshot.Open.Count > 0)
                AddSection("Open", _snapshot.Open, false);
            if (_snapshot.Closed.Count > 0)
                AddSection("Closed", _snapshot.Closed, true);

            // With no chats at all nothing was added, so the placeholder shows.
            if (OverflowList.Children.Count == 0)
            {
                OverflowList.Children.Add(new TextBlock
                {
                    Text = "No chats yet",
                    Margin = new Thickness(8, 6, 8, 6),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x71, 0x71, 0x7A)),
                    FontSize = 12
                });
            }

            OverflowPopup.IsOpen = true;
        }

        /// <summary>
        /// The title button fills the star column and Delete sits in the auto column. reopen
        /// decides whether the title raises ReopenRequested (closed chats) or SelectRequested (open
        /// chats). Delete raises DeleteRequested in either section.
        /// </summary>
        private void AddSection(string heading, System.Collections.Generic.List<ChatTabEntry> entries, bool reopen)
        {
            OverflowList.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x71, 0x71, 0x7A)),
                Margin = new Thickness(8, 6, 8, 2)
            });

            for (int i = 0; i < entries.Count; i++)
            {
                ChatTabEntry entry = entries[i];
                Grid row = new Grid { Margin = new Thickness(2, 1, 2, 1) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Button open = new Button
                {
                    Content = string.IsNullOrWhiteSpace(entry.Title) ? "New chat" : entry.Title,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = Cursors.Hand,
                    FontSize = 12
                };
                // entry is declared inside the loop, so each row's handlers capture their own
                // entry. Both buttons close the popup before raising their event.
                open.Click += (_, __) =>
                {
                    OverflowPopup.IsOpen = false;
                    if (reopen)
                        ReopenRequested?.Invoke(entry.Id);
                    else
                        SelectRequested?.Invoke(entry.Id);
                };
                Grid.SetColumn(open, 0);

                Button remove = new Button
                {
                    Content = "Delete",
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)),
                    Padding = new Thickness(6, 4, 8, 4),
                    Cursor = Cursors.Hand,
                    FontSize = 11
                };
                remove.Click += (_, __) =>
                {
                    OverflowPopup.IsOpen = false;
                    DeleteRequested?.Invoke(entry.Id);
                };
                Grid.SetColumn(remove, 1);

                row.Children.Add(open);
                row.Children.Add(remove);
                OverflowList.Children.Add(row);
            }
        }
    }
}
