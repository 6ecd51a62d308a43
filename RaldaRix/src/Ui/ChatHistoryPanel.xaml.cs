/*
 * Shows a searchable, date-grouped list of past chats and reports the user's choices (open,
 * delete, rename, close) through events instead of changing the entries itself. Bind keeps a
 * null-free copy of the entries. Rebuild filters that copy by the search text, sorts it newest
 * first and rebuilds every row, keeping the `_rows` and `_rowIds` lists index-aligned so the
 * keyboard highlight and OpenHighlighted can map a row index to a chat id. Typing in the search
 * box re-runs Rebuild. Inline rename swaps a title for a text box and ends by rebinding the held
 * entries, which also resets the highlight to the first row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaldaRix.Models;

namespace RaldaRix.Ui
{
    public partial class ChatHistoryPanel : UserControl
    {
        public ChatHistoryPanel()
        {
            InitializeComponent();
        }

        public event Action CloseRequested;
        public event Action<string> OpenRequested;
        public event Action<string> DeleteRequested;
        public event Action<string, string> RenameRequested;

        /// <summary>
        /// True from the moment BeginRename swaps in its text box until Commit runs or the next
        /// Bind.
        /// </summary>
        public bool IsRenaming => _renaming;

        /// <summary>
        /// Used when the panel is reopened. `_suppressSearch` stops clearing the box from running
        /// its own Rebuild, since Bind rebuilds straight after.
        /// </summary>
        public void ResetAndBind(IReadOnlyList<ChatHistoryEntry> entries)
        {
            _suppressSearch = true;
            SearchBox.Text = "";
            _suppressSearch = false;
            Bind(entries);
        }

        /// <summary>
        /// Maximum snippet length in characters, before any "…" is added.
        /// </summary>
        const int SnippetLength = 80;

        /// <summary>
        /// Display order of the date groups; the strings must match what GroupName returns exactly,
        /// since Rebuild compares them ordinally.
        /// </summary>
        static readonly string[] GroupOrder =
            { "Today", "Yesterday", "Previous 7 days", "Previous 30 days", "Older" };

        /// <summary>
        /// Built once and shared by every row's open button.
        /// </summary>
        static readonly ControlTemplate BareButtonTemplate = CreateBareButtonTemplate();

        bool _suppressSearch;
        bool _renaming;
        List<ChatHistoryEntry> _entries = new List<ChatHistoryEntry>();
        readonly List<string> _rowIds = new List<string>();
        readonly List<Border> _rows = new List<Border>();
        /// <summary>
        /// Index into `_rows` and `_rowIds`, or -1 when nothing is highlighted; Rebuild resets it.
        /// </summary>
        int _highlight = -1;

        public void Bind(IReadOnlyList<ChatHistoryEntry> entries)
        {
            // A new bind cancels an in-flight inline rename.
            _renaming = false;
            // A fresh list, so later changes to the caller's list do not show up here. Null items
            // are skipped, and a null argument binds an empty list.
            _entries = new List<ChatHistoryEntry>();
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i] != null) _entries.Add(entries[i]);
                }
            }
            Rebuild();
        }

        public void FocusSearch()
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        /// <summary>
        /// With no highlight yet, the first move lands on row 0 whatever the delta. Otherwise, for
        /// example, with 3 rows at index 2 and delta +1, next is 3 and is clamped back to 2.
        /// </summary>
        public void MoveHighlight(int delta)
        {
            if (_rowIds.Count == 0) return;
            int next = _highlight < 0 ? 0 : _highlight + delta;
            // Clamp rather than wrap.
            if (next < 0) next = 0;
            if (next >= _rowIds.Count) next = _rowIds.Count - 1;
            SetHighlight(next);
        }

        public void OpenHighlighted()
        {
            // Guards against -1 and against an index left over from a list that has since shrunk.
            if (_highlight < 0 || _highlight >= _rowIds.Count) return;
            OpenRequested?.Invoke(_rowIds[_highlight]);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null-checked because the hint element may not be connected yet when the first
            // TextChanged arrives.
            if (SearchHint != null)
                SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;

            if (_suppressSearch) return;
            Rebuild();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        private void Rebuild()
        {
            // The trimmed query is also passed to BuildRow so snippets centre on the same text
            // that matched.
            string query = (SearchBox.Text ?? "").Trim();
            var matched = new List<ChatHistoryEntry>();
            for (int i = 0; i < _entries.Count; i++)
            {
                if (Matches(_entries[i], query)) matched.Add(_entries[i]);
            }

            // Newest first by UpdatedUtc. Because every group below walks this list in order, rows
            // stay newest first inside each group.
            matched.Sort((a, b) => b.UpdatedUtc.CompareTo(a.UpdatedUtc));

            ListBody.Children.Clear();
            _rowIds.Clear();
            _rows.Clear();
            _highlight = -1;

            // One pass over the matches per group. A header is added only when at least one entry
            // falls in that group, so empty groups leave no heading.
            for (int g = 0; g < GroupOrder.Length; g++)
            {
                string group = GroupOrder[g];
                bool headerAdded = false;
                for (int i = 0; i < matched.Count; i++)
                {
                    if (!string.Equals(GroupName(matched[i].UpdatedUtc), group, StringComparison.Ordinal))
                        continue;

                    if (!headerAdded)
                    {
                        ListBody.Children.Add(new TextBlock
                        {
                            Text = group,
                            FontSize = 11,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(113, 113, 122)),
                            Margin = new Thickness(4, 8, 4, 2)
                        });
                        headerAdded = true;
                    }

                    Border row = BuildRow(matched[i], query);
                    ListBody.Children.Add(row);
                    _rows.Add(row);
                    // Added in the same order as `_rows`, which keeps both lists index-aligned for
                    // SetHighlight and OpenHighlighted.
                    _rowIds.Add(matched[i].Id);
                }
            }

            bool empty = _rowIds.Count == 0;
            EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // The empty message depends on whether a search is active, so an empty drawing and a
            // search with no hits read differently.
            EmptyText.Text = string.IsNullOrEmpty(query)
                ? "No past chats in this drawing"
                : "No chats match";
            ListScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

            // A non-empty list always starts with its first row highlighted, so Enter opens the
            // newest match.
            if (_rowIds.Count > 0) SetHighlight(0);
        }

        private Border BuildRow(ChatHistoryEntry entry, string query)
        {
            var title = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(entry.Title) ? "New chat" : entry.Title,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(24, 24, 27)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The title row carries a trailing "Open" label for chats that
            // are not closed.
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(title, 0);
            titleRow.Children.Add(title);
            if (!entry.Closed)
            {
                var open = new TextBlock
                {
                    Text = "Open",
                    FontSize = 10,
                    Margin = new Thickness(6, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(31, 139, 255)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(open, 1);
                titleRow.Children.Add(open);
            }

            var titleStack = new StackPanel();
            titleStack.Children.Add(titleRow);

            string snippet = SnippetFor(entry, query);
            if (!string.IsNullOrEmpty(snippet))
            {
                titleStack.Children.Add(new TextBlock
                {
                    Text = snippet,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(113, 113, 122)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }

            DateTime local = entry.UpdatedUtc.ToLocalTime();
            // Today's chats show a time such as "3:05 PM", older ones a date such as "Mar 4", both
            // in the current culture.
            string stamp = local.Date == DateTime.Today
                ? local.ToString("h:mm tt")
                : local.ToString("MMM d");
            var time = new TextBlock
            {
                Text = stamp,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(113, 113, 122)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            // A small red text button for deleting the chat.
            var del = new Button
            {
                Content = "Delete",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                Padding = new Thickness(6, 4, 4, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Copied into a local so the click and menu handlers below keep this row's id.
            string id = entry.Id;
            del.Click += (_, e) =>
            {
                // Marks the click handled so it does not bubble further up the tree.
                e.Handled = true;
                DeleteRequested?.Invoke(id);
            };

            // A status dot (pulsing while busy, solid when unread) sits
            // between title and time, only while one applies.
            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(titleStack, 0);
            FrameworkElement status = BuildStatus(entry);
            if (status != null) Grid.SetColumn(status, 1);
            // Without a status dot the time moves into column 1, and the empty auto-width column 2
            // takes no space.
            Grid.SetColumn(time, status == null ? 1 : 2);
            rowGrid.Children.Add(titleStack);
            if (status != null) rowGrid.Children.Add(status);
            rowGrid.Children.Add(time);

            // A button with a bare template, so the row is clickable without
            // any button visuals.
            var openButton = new Button
            {
                Content = rowGrid,
                Template = BareButtonTemplate,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The open button fills column 0 and the delete button sits in column 1, so clicking
            // Delete does not also open the chat.
            openButton.Click += (_, __) => OpenRequested?.Invoke(id);
            Grid.SetColumn(openButton, 0);
            Grid.SetColumn(del, 1);

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(openButton);
            row.Children.Add(del);

            var border = new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 4, 6),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Tag = id
            };

            // Right-click menu. Rename edits the title row inline (Enter
            // commits, Esc cancels, clicking away commits).
            var menu = new ContextMenu();
            var rename = new MenuItem { Header = "Rename chat" };
            // Set by the menu item and read when the menu closes; the rename starts only if the
            // menu closed because Rename was chosen.
            bool startRename = false;
            rename.Click += (_, __) => startRename = true;
            menu.Closed += (_, __) =>
            {
                if (!startRename) return;
                startRename = false;
                // Swap only once the menu has closed, so keyboard focus is
                // already back in the tree when the inline box takes it.
                BeginRename(titleRow, title, id);
            };
            menu.Items.Add(rename);
            // Adds further items to the same menu using the entry's TranscriptKey.
            TranscriptKeyMenu.AddTo(menu, entry.TranscriptKey);
            border.ContextMenu = menu;

            return border;
        }

        private void BeginRename(Grid titleRow, TextBlock title, string id)
        {
            // Only one inline edit at a time; a second Rename while one is open is ignored.
            if (_renaming) return;
            _renaming = true;

            var box = new TextBox
            {
                Text = title.Text,
                FontSize = 11.5,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // The box takes the title's exact position in the grid. If the title is no longer in
            // this row, the rename is abandoned and the flag is cleared.
            int slot = titleRow.Children.IndexOf(title);
            if (slot < 0)
            {
                _renaming = false;
                return;
            }
            titleRow.Children.RemoveAt(slot);
            titleRow.Children.Insert(slot, box);
            Grid.SetColumn(box, 0);
            box.Focus();
            box.SelectAll();

            // Enter followed by the box losing focus, or the rebind removing the focused box, can
            // call Commit more than once. The flag makes only the first call count.
            bool committed = false;
            void Commit(bool save)
            {
                if (committed) return;
                committed = true;
                _renaming = false;
                string next = (box.Text ?? "").Trim();
                // Only a non-blank, trimmed name that differs from the current title raises
                // RenameRequested. For example, "  Plan  " over "Plan" raises nothing.
                if (save && !string.IsNullOrWhiteSpace(next)
                    && !string.Equals(next, title.Text, StringComparison.Ordinal))
                {
                    RenameRequested?.Invoke(id, next);
                }
                // Reads the `_entries` field at this point, so if a RenameRequested handler has
                // already bound new entries, those are the ones shown. Either way the inline box
                // is replaced by fresh rows.
                Bind(_entries);
            }

            box.KeyDown += (_, ke) =>
            {
                if (ke.Key == System.Windows.Input.Key.Return)
                {
                    ke.Handled = true;
                    Commit(true);
                }
                else if (ke.Key == System.Windows.Input.Key.Escape)
                {
                    ke.Handled = true;
                    Commit(false);
                }
            };
            // Clicking away saves, as Enter does.
            box.LostFocus += (_, __) => Commit(true);
        }

        private static ControlTemplate CreateBareButtonTemplate()
        {
            // The template holds only a ContentPresenter, with no border, background or focus
            // chrome, so the row content draws as-is and stretches to full width.
            var template = new ControlTemplate(typeof(Button));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);
            template.VisualTree = presenter;
            return template;
        }

        private void SetHighlight(int index)
        {
            _highlight = index;
            for (int i = 0; i < _rows.Count; i++)
            {
                // Each call repaints every row, so the old highlight is cleared without being
                // tracked. An index of -1 clears them all.
                _rows[i].Background = i == index
                    ? new SolidColorBrush(Color.FromRgb(232, 243, 255))
                    : Brushes.Transparent;
            }

            // Follow the highlight so arrow navigation keeps it on screen.
            if (index >= 0 && index < _rows.Count) _rows[index].BringIntoView();
        }

        /// <summary>
        /// Returns null when there is nothing to show. When the entry is both busy and unread, the
        /// dot pulses.
        /// </summary>
        private static FrameworkElement BuildStatus(ChatHistoryEntry entry)
        {
            if (!entry.IsBusy && !entry.HasUnread) return null;
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromRgb(31, 139, 255))
            };

            if (entry.IsBusy)
            {
                // Fades opacity from 1 to 0.25 over 700 ms, then back, repeating for as long as
                // the dot exists.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(
                    1, 0.25, new Duration(TimeSpan.FromMilliseconds(700)))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                dot.BeginAnimation(UIElement.OpacityProperty, anim);
            }

            return dot;
        }

        /// <summary>
        /// Case-insensitive substring match on the title first, then on each text. An empty query
        /// matches every entry, and null titles or texts count as empty.
        /// </summary>
        private static bool Matches(ChatHistoryEntry entry, string query)
        {
            if (string.IsNullOrEmpty(query)) return true;
            if ((entry.Title ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var texts = entry.Texts;
            if (texts == null) return false;
            for (int i = 0; i < texts.Count; i++)
            {
                if ((texts[i] ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// When searching, snippets come from the first text that contains the query. Otherwise, or
        /// when no text matches, the first user text is trimmed and shown.
        /// </summary>
        private static string SnippetFor(ChatHistoryEntry entry, string query)
        {
            if (!string.IsNullOrEmpty(query) && entry.Texts != null)
            {
                for (int i = 0; i < entry.Texts.Count; i++)
                {
                    string text = entry.Texts[i] ?? "";
                    if (text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        return MatchingSnippet(text, query);
                }
            }
            return TrimSnippet(entry.FirstUserText);
        }

        private static string MatchingSnippet(string text, string query)
        {
            string compact = Compact(text);
            int index = compact.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            // Compacting can remove the match, for example when the query has a double space that
            // Compact collapsed. In that case the compacted text is trimmed from the start
            // instead.
            if (index < 0) return TrimSnippet(compact);

            // Keeps up to 20 characters of context before the match. For example, a 200-character
            // text with the match at index 50 gives start 30 and length 80, and the result is
            // wrapped in "…" on both sides because 30 > 0 and 110 < 200.
            int start = Math.Max(0, index - 20);
            int length = Math.Min(SnippetLength, compact.Length - start);
            string part = compact.Substring(start, length).Trim();
            if (start > 0) part = "…" + part;
            if (start + length < compact.Length) part += "…";
            return part;
        }

        private static string TrimSnippet(string text)
        {
            string compact = Compact(text);
            // For example, a 100-character text is cut to 80 characters, trailing spaces are
            // removed and "…" is added.
            return compact.Length <= SnippetLength
                ? compact
                : compact.Substring(0, SnippetLength).TrimEnd() + "…";
        }

        /// <summary>
        /// Turns line breaks into spaces and repeats the replace until no double spaces remain.
        /// Null or whitespace-only input yields "".
        /// </summary>
        private static string Compact(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string value = text.Trim().Replace("\r", " ").Replace("\n", " ");
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            return value;
        }

        /// <summary>
        /// Compares local calendar dates. Something from 3 days ago is "Previous 7 days", 8 days
        /// ago is "Previous 30 days", and 31 days ago is "Older".
        /// </summary>
        private static string GroupName(DateTime utc)
        {
            DateTime local = utc.ToLocalTime().Date;
            DateTime today = DateTime.Today;
            if (local == today) return "Today";
            if (local == today.AddDays(-1)) return "Yesterday";
            if (local >= today.AddDays(-7)) return "Previous 7 days";
            if (local >= today.AddDays(-30)) return "Previous 30 days";
            return "Older";
        }
    }
}
