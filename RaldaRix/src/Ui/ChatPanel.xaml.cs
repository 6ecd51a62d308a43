using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RaldaRix.Models;
using RaldaRix.Services;

namespace RaldaRix.Ui
{
    // The palette's chat view: the drawing's chat tabs and history, the transcript, the tool
    // buttons with their option panels, the model picker, attachments and the Upgrade tab.
    // Callers run on any thread; every member marshals its UI work to the panel's dispatcher.
    internal partial class ChatPanel : UserControl
    {
        public event Action<string> OnSend;
        /// <summary>A message sent while the Lanretia model is picked, with that model's tag.</summary>
        public event Action<string, string> OnLanretiaSend;
        public event Action<string[]> OnFilesDropped;
        public event Action<double, string, double> OnVectorizeOptionsChosen;
        public event Action<double, double, string, string, bool> OnDoubleLineOptionsChosen;
        public event Action<string, string, double, bool, string, string, string, string, bool> OnCenterLineOptionsChosen;
        public event Action<double, double, string, bool> OnRoomDimensionsOptionsChosen;
        public event Action<double, string> OnAreaOptionsChosen;
        public event Action<double> OnRoomNamesOptionsChosen;
        public event Action<double, double> OnSectionOptionsChosen;
        public event Func<List<string>> RequestLayers;
        public event Func<bool> RequestDoubleLineSelectionState;
        public event Func<bool> RequestCenterLineSelectionState;
        public event Func<bool> RequestRoomDimensionsSelectionState;
        public event Func<bool> RequestAreaSelectionState;
        public event Func<bool> RequestRoomNamesSelectionState;

        /// <summary>
        /// The default model and the fallback when the picked item has no string tag.
        /// </summary>
        private const string LanretiaModel = "lanretia_1_0";
        private readonly ChatTabStrip _tabs = new ChatTabStrip();
        private readonly ChatHistoryPanel _history = new ChatHistoryPanel();
        /// <summary>Bubble of each message of the thread shown, by message id.</summary>
        private readonly Dictionary<int, Border> _rows = new Dictionary<int, Border>();
        /// <summary>Replies still streaming, by message id, with the thread each lands in.</summary>
        private readonly ConcurrentDictionary<int, ChatThread> _live = new ConcurrentDictionary<int, ChatThread>();
        private ChatSessionManager _sessions;
        /// <summary>
        /// Volatile because ReplyThread and Send read it from caller threads while the UI thread
        /// replaces it.
        /// </summary>
        private volatile ChatThread _thread;
        private volatile string _model = LanretiaModel;
        /// <summary>The drawing's layers, read once per option panel.</summary>
        private List<string> _layers;

        public ChatPanel()
        {
            InitializeComponent();
            TabsHost.Child = _tabs;
            HistoryHost.Child = _history;
            // The key is taken from whichever thread is shown at the moment it is asked for.
            SelectableChatText.TranscriptKeySource = () => _thread?.EnsureTranscriptKey();

            // A tab operation that returns null makes Show fall back to the active thread.
            _tabs.NewRequested += () => Show(_sessions?.CreateThread());
            _tabs.SelectRequested += Select;
            _tabs.HideRequested += id => Show(_sessions?.HideThread(id));
            _tabs.ReopenRequested += id => Show(_sessions?.ReopenThread(id));
            _tabs.DeleteRequested += Delete;
            _tabs.RenameRequested += (id, title) => { _sessions?.RenameThread(id, title); RefreshTabs(); };
            _tabs.MoveRequested += (id, index) => { _sessions?.MoveThread(id, index); RefreshTabs(); };
            _tabs.HistoryRequested += ToggleHistory;

            _history.OpenRequested += OpenFromHistory;
            // The history is rebound after a delete so the removed chat disappears from the list.
            _history.DeleteRequested += id => { Delete(id); _history.Bind(_sessions?.HistorySnapshot()); };
            _history.RenameRequested += (id, title) =>
            {
                _sessions?.RenameThread(id, title);
                RefreshTabs();
                _history.Bind(_sessions?.HistorySnapshot());
            };
            _history.CloseRequested += () => HistoryHost.Visibility = Visibility.Collapsed;
            _history.PreviewKeyDown += History_PreviewKeyDown;

            // CreditsChanged may fire on any thread, so the repaint is marshalled to the
            // dispatcher.
            CreditsService.CreditsChanged += s => OnUi(() => PaintCredits(s));
            PaintAccount();
            PaintCredits(CreditsService.GetCachedSummary());
        }

        public void AttachSessions(ChatSessionManager sessions)
        {
            _sessions = sessions;
            OnUi(RefreshTabs);
        }

        public void ShowThread(ChatThread thread, string label, bool scrollToEnd)
        {
            OnUi(() => ShowThreadCore(thread, label, scrollToEnd));
        }

        /// <summary>Refreshes credits once the panel is idle, so opening the palette never waits on the network.</summary>
        public void BeginDeferredNetworkRefresh()
        {
            // Queued at ApplicationIdle and then moved to the thread pool, so neither the palette
            // opening nor the network call blocks the UI thread.
            OnUi(() => Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Action(() => Task.Run(RefreshCreditsAsync))));
        }

        public void SetTimeSaved(TimeSpan saved)
        {
            // Hours are truncated. For example, 90 minutes shows "1h 30m" and 125 seconds shows
            // "2m 5s".
            OnUi(() => TimeSavedText.Text = "Time saved: " + (saved.TotalHours >= 1
                ? (int)saved.TotalHours + "h " + saved.Minutes + "m"
                : saved.Minutes + "m " + saved.Seconds + "s"));
        }

        public void AddBot(string text)
        {
            // Blank text, or no thread to put it in, is dropped without a message.
            if (string.IsNullOrWhiteSpace(text)) return;
            var thread = ReplyThread();
            if (thread == null) return;
            int id = thread.Append("assistant", "text", text, null, true, false);
            // Persisted before it is painted, so a message that shows has already been stored.
            _sessions?.PersistThread(thread);
            OnUi(() => Paint(thread, id, true));
        }

        public void SetStatus(string status)
        {
            OnUi(() => StatusText.Text = status ?? "");
        }

        public void ShowSubscribeTab()
        {
            OnUi(() =>
            {
                PaintCredits(CreditsService.GetCachedSummary());
                MainTabs.SelectedItem = SubscribeTab;
            });
        }

        /// <summary>Shows the tool buttons; closeOptions also closes an open option panel.</summary>
        public void ShowMainFlowButtons(bool closeOptions)
        {
            OnUi(() =>
            {
                if (closeOptions) OptionsHost.Visibility = Visibility.Collapsed;
                ToolButtons.Visibility = Visibility.Visible;
            });
        }

        public void SetAssistantBusy(bool busy)
        {
            OnUi(() => BusyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed);
        }

        public string GetSelectedModel()
        {
            return _model;
        }

        public void ClearAttachment()
        {
            OnUi(() => ShowAttachment(null, ""));
        }

        public void MarkLastUserMessageDelivered()
        {
            var thread = ReplyThread();
            if (thread == null) return;
            int id = -1;
            lock (thread.Sync)
            {
                // Only the newest user text message is considered. Image turns are skipped, and
                // older undelivered messages stay as they are.
                for (int i = thread.Messages.Count - 1; i >= 0; i--)
                {
                    var m = thread.Messages[i];
                    if (m.Role != "user" || m.Kind != "text") continue;
                    if (!m.Delivered)
                    {
                        m.Delivered = true;
                        id = m.Id;
                    }
                    break;
                }
            }
            // Nothing changed, so nothing is persisted or repainted.
            if (id < 0) return;
            _sessions?.PersistThread(thread);
            OnUi(() => Paint(thread, id, false));
        }

        /// <summary>Shows the file as the one the next vectorize run takes.</summary>
        public void PrepareVectorizeFile(string path)
        {
            OnUi(() => ShowAttachment(path, "To vectorize: "));
        }

        public void ShowSelectionSummary(SelectionSummary summary)
        {
            if (summary == null) return;
            // For example: "Selection: 12 entities on 3 layers (2 skipped, 0 errors)."
            var text = "Selection: " + summary.TotalEntities + " entities on " + summary.Layers.Count + " layers";
            if (summary.SkippedCount > 0 || summary.ErrorCount > 0)
            {
                text += " (" + summary.SkippedCount + " skipped, " + summary.ErrorCount + " errors)";
            }
            AddBot(text + ".");
        }

        // ---- Streaming replies ----------------------------------------

        /// <summary>
        /// Starts a reply bubble holding the status text, live only (never saved), in the thread the
        /// caller's reply scope names. The thread is busy until the reply completes. -1 without a thread.
        /// </summary>
        public int BeginBotResponse(string status)
        {
            var thread = ReplyThread();
            if (thread == null) return -1;
            // A null status gives "Thinking...".
            int id = thread.Append("assistant", "text", (status ?? "Thinking") + "...", null, true, true);
            // Registered before the thread is marked busy and painted, so an update from another
            // thread already finds it.
            _live[id] = thread;
            thread.IsBusy = true;
            OnUi(() =>
            {
                Paint(thread, id, false);
                RefreshTabs();
            });
            return id;
        }

        /// <summary>
        /// Shows the text received so far; final stores it, ends the stream and frees the thread. A
        /// final text for a reply that is not streaming is added as a message of its own.
        /// </summary>
        public void UpdateBotStreamingMessage(int messageId, string textSoFar, bool final)
        {
            // An unknown id, including the -1 that BeginBotResponse returns without a thread,
            // drops partial text. A final text is added as a message of its own.
            if (!_live.TryGetValue(messageId, out var thread))
            {
                if (final) AddBot(textSoFar);
                return;
            }
            var m = thread.FindMessage(messageId);
            if (m != null)
            {
                // Message fields are changed under the thread's lock, the same lock ShowThreadCore
                // copies the list under.
                lock (thread.Sync)
                {
                    if (final)
                    {
                        // A final text replaces the stored text and clears LiveText. A partial
                        // update only sets LiveText.
                        m.Text = textSoFar ?? "";
                        m.LiveText = null;
                    }
                    else
                    {
                        m.LiveText = textSoFar ?? "";
                    }
                }
            }
            if (!final)
            {
                OnUi(() => Paint(thread, messageId, false));
                return;
            }
            // Removed before busy is recomputed, so the thread stays busy while another reply in
            // it is still streaming.
            _live.TryRemove(messageId, out _);
            thread.IsBusy = _live.Values.Any(t => ReferenceEquals(t, thread));
            _sessions?.PersistThread(thread);
            OnUi(() =>
            {
                Paint(thread, messageId, true);
                RefreshTabs();
            });
        }

        public void CompleteBotResponse(int messageId, string text)
        {
            UpdateBotStreamingMessage(messageId, text, true);
        }

        /// <summary>
        /// Types the final text into the bubble in up to 40 steps, then completes it. Text the
        /// stream has already shown is not typed again.
        /// </summary>
        public async Task StreamBotMessageAsync(int messageId, string text)
        {
            text = text ?? "";
            if (_live.TryGetValue(messageId, out var thread))
            {
                string shown = thread.FindMessage(messageId)?.DisplayText ?? "";
                // The shown text is skipped only when it is an exact ordinal prefix of the final
                // text. Otherwise typing restarts from the beginning.
                int from = text.StartsWith(shown, StringComparison.Ordinal) ? shown.Length : 0;
                // For example, 400 new characters give a step of 10, so 39 partial updates come
                // before the final one. Under 80 characters the step is 1.
                int step = Math.Max(1, (text.Length - from) / 40);
                for (int n = from + step; n < text.Length; n += step)
                {
                    UpdateBotStreamingMessage(messageId, text.Substring(0, n), false);
                    // About 15 ms per step, so a 400-character reply types out in roughly 0.6 s.
                    await Task.Delay(15).ConfigureAwait(false);
                }
            }
            UpdateBotStreamingMessage(messageId, text, true);
        }

        // ---- Option panels --------------------------------------------

        public void ShowRoomNamesOptionsPanel()
        {
            OnUi(() =>
            {
                // Each opening reloads the last saved values.
                FeatureRunPreferences.LoadRoomNamesSettings(out var textHeight);
                BeginOptions("Room names");
                var h = Number("Text height", textHeight);
                SelectionNote(RequestRoomNamesSelectionState);
                // Num throws FormatException for a bad field, and EndOptions catches it.
                EndOptions(() => OnRoomNamesOptionsChosen?.Invoke(Num(h, "Text height")));
            });
        }

        public void ShowAreaOptionsPanel()
        {
            OnUi(() =>
            {
                FeatureRunPreferences.LoadAreaSettings(out var textHeight, out var units);
                BeginOptions("Area labels");
                var h = Number("Text height", textHeight);
                var u = Field("Units", units);
                SelectionNote(RequestAreaSelectionState);
                // Units are sent trimmed. A blank value is resolved later to "sq.m" by the area
                // flow.
                EndOptions(() => OnAreaOptionsChosen?.Invoke(Num(h, "Text height"), u.Text.Trim()));
            });
        }

        public void ShowRoomDimensionsOptionsPanel()
        {
            OnUi(() =>
            {
                FeatureRunPreferences.LoadRoomDimensionsSettings(out var textHeight, out var offset, out var suffix, out var useSelected);
                BeginOptions("Room dimensions");
                var h = Number("Text height", textHeight);
                var o = Number("Offset", offset);
                var s = Field("Units suffix", suffix);
                var sel = SelectionField(useSelected, RequestRoomDimensionsSelectionState);
                EndOptions(() => OnRoomDimensionsOptionsChosen?.Invoke(
                    Num(h, "Text height"), Num(o, "Offset"), s.Text.Trim(), sel.IsChecked == true));
            });
        }

        public void ShowDoubleLineOptionsPanel()
        {
            OnUi(() =>
            {
                FeatureRunPreferences.LoadDoubleLineSettings(out var exterior, out var interior, out var alignment, out var layer, out var useSelected);
                BeginOptions("Double line plan (one wall group per pass)");
                var ext = Number("Exterior wall thickness", exterior);
                var inner = Number("Interior wall thickness", interior);
                var target = LayerField("Target layer", layer);
                var sel = SelectionField(useSelected, RequestDoubleLineSelectionState);
                EndOptions(() => OnDoubleLineOptionsChosen?.Invoke(
                    Num(ext, "Exterior wall thickness"), Num(inner, "Interior wall thickness"), alignment,
                    target.Text.Trim(), sel.IsChecked == true));
            });
        }

        public void ShowCenterLineOptionsPanel()
        {
            OnUi(() =>
            {
                FeatureRunPreferences.LoadCenterLineSettings(out var same, out var column, out var textHeight, out var useSelected,
                    out var grid, out var dim, out var bubble, out var suffix, out var incremental);
                BeginOptions("Center line plan");
                // Editable, so any typed text is passed on, not only "Yes" or "No".
                var sameBox = Row("Columns on one layer", new ComboBox { IsEditable = true, ItemsSource = new[] { "Yes", "No" } });
                sameBox.Text = same;
                var columnBox = LayerField("Column layer", column);
                var h = Number("Text height", textHeight);
                var gridBox = LayerField("Grid layer", grid);
                var dimBox = LayerField("Dimension layer", dim);
                var bubbleBox = LayerField("Bubble layer", bubble);
                var s = Field("Units suffix", suffix);
                var inc = new CheckBox { Content = "Incremental dimensioning", IsChecked = incremental, Margin = new Thickness(0, 4, 0, 0) };
                OptionsBody.Children.Add(inc);
                var sel = SelectionField(useSelected, RequestCenterLineSelectionState);
                EndOptions(() => OnCenterLineOptionsChosen?.Invoke(
                    sameBox.Text.Trim(), columnBox.Text.Trim(), Num(h, "Text height"), sel.IsChecked == true,
                    gridBox.Text.Trim(), dimBox.Text.Trim(), bubbleBox.Text.Trim(), s.Text.Trim(), inc.IsChecked == true));
            });
        }

        public void ShowSectionOptionsPanel()
        {
            OnUi(() =>
            {
                BeginOptions("Section");
                // Section uses fixed starting values, and nothing is loaded or saved here.
                var floor = Number("Floor to floor height", 3.0);
                var slab = Number("Slab thickness", 0.2);
                EndOptions(() => OnSectionOptionsChosen?.Invoke(Num(floor, "Floor to floor height"), Num(slab, "Slab thickness")));
            });
        }

        public void ShowVectorizeOptionsPanel()
        {
            OnUi(() =>
            {
                // The tolerance the settings store; a blank layer means the drawing's current layer.
                if (!double.TryParse(PreferencesService.GetKv("default_tolerance", "0.6"), NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance))
                {
                    tolerance = 0.6;
                }
                BeginOptions("Vectorize image");
                var tol = Number("Tolerance (0 to 1)", tolerance);
                var layer = LayerField("Layer (blank: current)", "");
                var stray = Number("Stray mark threshold", 0);
                EndOptions(() => OnVectorizeOptionsChosen?.Invoke(Num(tol, "Tolerance"), layer.Text.Trim(), Num(stray, "Stray mark threshold")));
            });
        }

        private void BeginOptions(string title)
        {
            // Cleared so each panel asks for the layers once, however many layer fields it has.
            _layers = null;
            OptionsBody.Children.Clear();
            OptionsBody.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            OptionsHost.Visibility = Visibility.Visible;
            ToolButtons.Visibility = Visibility.Collapsed;
        }

        private void HideOptions()
        {
            OptionsHost.Visibility = Visibility.Collapsed;
            ToolButtons.Visibility = Visibility.Visible;
        }

        private T Row<T>(string label, T input) where T : FrameworkElement
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The caption is docked left at a fixed 160 px, and the input, added last, fills the
            // rest of the row.
            var caption = new TextBlock { Text = label, Width = 160, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(caption, Dock.Left);
            row.Children.Add(caption);
            row.Children.Add(input);
            OptionsBody.Children.Add(row);
            return input;
        }

        private TextBox Field(string label, string value)
        {
            return Row(label, new TextBox { Text = value ?? "" });
        }

        private TextBox Number(string label, double value)
        {
            // Written with invariant culture so Num reads it back. For example, 2.5 stays "2.5"
            // and never becomes "2,5".
            return Field(label, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>An editable list of the drawing's layers, starting at the given name.</summary>
        private ComboBox LayerField(string label, string value)
        {
            // A missing handler or a null answer gives an empty list, cached until the next
            // BeginOptions.
            _layers = _layers ?? RequestLayers?.Invoke() ?? new List<string>();
            var box = Row(label, new ComboBox { IsEditable = true, ItemsSource = _layers });
            box.Text = value ?? "";
            return box;
        }

        /// <summary>"Use selected geometry": ticked when it was last used and a usable selection is there now.</summary>
        private CheckBox SelectionField(bool lastUsed, Func<bool> request)
        {
            // With no handler, the selection counts as empty.
            bool selected = request?.Invoke() ?? false;
            var box = new CheckBox
            {
                Content = selected ? "Use selected geometry" : "Use selected geometry (nothing suitable selected)",
                IsChecked = lastUsed && selected,
                Margin = new Thickness(0, 4, 0, 0)
            };
            OptionsBody.Children.Add(box);
            return box;
        }

        private void SelectionNote(Func<bool> request)
        {
            // The note appears only when nothing suitable is selected.
            if (request?.Invoke() ?? false) return;
            OptionsBody.Children.Add(new TextBlock
            {
                Text = "Select the room boundaries in the drawing first.",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        private void EndOptions(Action run)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var ok = new Button { Content = "Run", Padding = new Thickness(12, 2, 12, 2) };
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
            ok.Click += (_, __) =>
            {
                // A field that is not a number keeps the panel open and says which one.
                try
                {
                    run();
                    HideOptions();
                }
                catch (FormatException ex)
                {
                    StatusText.Text = ex.Message;
                }
            };
            cancel.Click += (_, __) => HideOptions();
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            OptionsBody.Children.Add(buttons);
        }

        private static double Num(TextBox box, string name)
        {
            // Invariant culture, so "2,5" is rejected and "2.5" is accepted.
            if (double.TryParse((box.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            throw new FormatException(name + " must be a number, for example 2.5.");
        }

        // ---- Chats: tabs, history, transcript ---------------------------

        private void OnUi(Action action)
        {
            // Runs inline on the UI thread and keeps order there. From other threads it is queued
            // and the caller does not wait.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        /// <summary>The thread a reply belongs to: the one the caller's reply scope names, else the one shown.</summary>
        private ChatThread ReplyThread()
        {
            var scope = ChatReplyScope.Current;
            ChatThread thread = null;
            // A bound reply scope lets a reply land in the chat that asked, even after the user
            // switched tabs.
            if (_sessions != null && scope != null && scope.IsBound)
            {
                thread = _sessions.FindThread(scope.ProjectKey, scope.ThreadId);
            }
            // Falls back to the chat shown, then to the session's active chat.
            return thread ?? _thread ?? _sessions?.ActiveThread;
        }

        /// <summary>
        /// Paints a message of the thread shown. A message that lands (complete) in a thread not
        /// shown marks that thread unread instead.
        /// </summary>
        private void Paint(ChatThread thread, int id, bool landed)
        {
            // Partial updates to a chat not shown are skipped. They are stored on the message and
            // appear when that chat is shown.
            if (!ReferenceEquals(thread, _thread))
            {
                if (landed)
                {
                    _sessions?.MarkUnread(thread.ProjectKey, thread.Id);
                    RefreshTabs();
                }
                return;
            }
            var m = thread.FindMessage(id);
            if (m == null) return;
            // An existing bubble is updated in place, both its text and its fade.
            if (_rows.TryGetValue(id, out var row))
            {
                ((SelectableChatText)row.Child).Text = m.DisplayText;
                row.Opacity = m.Role == "user" && !m.Delivered ? 0.6 : 1;
            }
            else
            {
                AddRow(m);
            }
            TranscriptScroll.ScrollToEnd();
        }

        private void AddRow(ChatMessageRecord m)
        {
            bool user = m.Role == "user";
            var row = new Border
            {
                Child = new SelectableChatText
                {
                    Text = m.Kind == "image" ? "[Image] " + Path.GetFileName(m.AttachmentPath ?? "") : m.DisplayText,
                    Background = Brushes.Transparent
                },
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(user ? 40 : 0, 3, user ? 0 : 40, 3),
                CornerRadius = new CornerRadius(6),
                HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = new SolidColorBrush(user ? Color.FromRgb(0xDB, 0xEA, 0xFE) : Color.FromRgb(0xF4, 0xF4, 0xF5)),
                // A user message stays faded until the assistant has taken it up.
                Opacity = user && !m.Delivered ? 0.6 : 1
            };
            Transcript.Children.Add(row);
            // Keyed by message id so later paints update this bubble.
            _rows[m.Id] = row;
        }

        private void ShowThreadCore(ChatThread thread, string label, bool scrollToEnd)
        {
            var old = _thread;
            // Drafts are swapped only on a real switch, so showing the same chat again keeps the
            // text being typed.
            if (!ReferenceEquals(old, thread))
            {
                // Each chat keeps its own unsent draft.
                if (old != null) old.Draft = InputBox.Text;
                InputBox.Text = thread?.Draft ?? "";
            }
            _thread = thread;
            ContextLabel.Text = label ?? "";
            // The transcript and the id map are rebuilt from scratch for the chat shown.
            Transcript.Children.Clear();
            _rows.Clear();
            if (thread != null)
            {
                List<ChatMessageRecord> messages;
                lock (thread.Sync)
                {
                    // A copy taken under the lock, so bubbles are built without holding it.
                    messages = new List<ChatMessageRecord>(thread.Messages);
                }
                foreach (var m in messages) AddRow(m);
            }
            ShowAttachment(thread?.LastImagePath, "Attached: ");
            // A repaint follows a change of user too, so the sign-in chip is painted again.
            PaintAccount();
            RefreshTabs();
            // The history list is rebound only while it is visible.
            if (HistoryHost.Visibility == Visibility.Visible) _history.Bind(_sessions?.HistorySnapshot());
            if (scrollToEnd) TranscriptScroll.ScrollToEnd();
        }

        /// <summary>Shows what a tab operation left active (null: the active thread) under the current label.</summary>
        private void Show(ChatThread thread)
        {
            if (_sessions == null) return;
            // Keeps the current context label.
            ShowThreadCore(thread ?? _sessions.ActiveThread, ContextLabel.Text, true);
        }

        private void RefreshTabs()
        {
            // A rebind would drop a rename in progress.
            if (_sessions != null && !_tabs.IsRenaming) _tabs.Bind(_sessions.ActiveSnapshot());
        }

        private void Select(string id)
        {
            var thread = _sessions?.SelectThread(id);
            if (thread == null) return;
            // Selecting a chat clears its unread mark.
            _sessions.ClearUnread(thread.ProjectKey, thread.Id);
            Show(thread);
        }

        private void Delete(string id)
        {
            if (_sessions == null) return;
            // A false return means the chat is still answering, and nothing is removed.
            if (_sessions.DeleteThread(id, out var show)) Show(show);
            else StatusText.Text = "A chat cannot be deleted while it is answering.";
        }

        private void ToggleHistory()
        {
            if (HistoryHost.Visibility == Visibility.Visible)
            {
                HistoryHost.Visibility = Visibility.Collapsed;
                return;
            }
            _history.ResetAndBind(_sessions?.HistorySnapshot());
            HistoryHost.Visibility = Visibility.Visible;
            // Input priority lets the panel become visible before the search box takes focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(_history.FocusSearch));
        }

        private void OpenFromHistory(string id)
        {
            var entry = _sessions?.HistorySnapshot().FirstOrDefault(e => e.Id == id);
            if (entry == null) return;
            HistoryHost.Visibility = Visibility.Collapsed;
            // Closed chats are reopened and open ones are selected.
            if (entry.Closed) Show(_sessions.ReopenThread(id));
            else Select(id);
        }

        private void History_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While renaming, the keys go to the rename box.
            if (_history.IsRenaming) return;
            if (e.Key == Key.Up) _history.MoveHighlight(-1);
            else if (e.Key == Key.Down) _history.MoveHighlight(1);
            else if (e.Key == Key.Enter) _history.OpenHighlighted();
            else if (e.Key == Key.Escape) HistoryHost.Visibility = Visibility.Collapsed;
            else return;
            // Only the navigation keys above are marked handled.
            e.Handled = true;
        }

        // ---- Sending, attachments, account and credits -------------------

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendInput();
        }

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends; Shift+Enter starts a new line.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                SendInput();
            }
        }

        private void SendInput()
        {
            var text = (InputBox.Text ?? "").Trim();
            // An empty message is not sent. The box is cleared before handing on.
            if (text.Length == 0) return;
            InputBox.Text = "";
            Send(text, _model == LanretiaModel);
        }

        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            // A tool button sends its caption, which opens that tool's option panel.
            Send((string)((Button)sender).Content, false);
        }

        /// <summary>
        /// Records the user's message in the chat shown, then hands it on: to OnLanretiaSend while
        /// the Lanretia model is picked (its tools by keyword, then the drawing agent), otherwise to
        /// OnSend (tool captions, agent requests, an attached image, then the picked chat model).
        /// </summary>
        private void Send(string text, bool lanretia)
        {
            var thread = _thread;
            if (thread != null)
            {
                // User messages start undelivered and stay faded until
                // MarkLastUserMessageDelivered.
                int id = thread.Append("user", "text", text, null, false, false);
                _sessions?.PersistThread(thread);
                Paint(thread, id, false);
                // The first message names the tab.
                RefreshTabs();
            }
            // Handed on even when no chat is shown, so the request is never lost.
            if (lanretia) OnLanretiaSend?.Invoke(text, _model);
            else OnSend?.Invoke(text);
        }

        private void ModelPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An item without a string tag selects the Lanretia model.
            _model = ((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Tag as string ?? LanretiaModel;
        }

        private void Panel_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Panel_PreviewDrop(object sender, DragEventArgs e)
        {
            // A drop without a file list is left unhandled.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files) || files.Length == 0) return;
            e.Handled = true;
            AttachFiles(files);
        }

        private void AttachButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Attach an image or PDF",
                Filter = "Supported files|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.pdf|All files|*.*"
            };
            if (dlg.ShowDialog() == true) AttachFiles(new[] { dlg.FileName });
        }

        /// <summary>Shows the image turn and the attachment, then hands the files on.</summary>
        private void AttachFiles(string[] files)
        {
            // Only the first existing file becomes an image turn. Every dropped path is still
            // handed on, even when none exist.
            var path = files.FirstOrDefault(File.Exists);
            var thread = _thread;
            if (path != null && thread != null)
            {
                int id = thread.Append("user", "image", "Received", path, false, false);
                _sessions?.PersistThread(thread);
                Paint(thread, id, false);
                ShowAttachment(path, "Attached: ");
            }
            OnFilesDropped?.Invoke(files);
        }

        private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            // The chat's attached image is the one its next requests would use.
            var thread = _thread;
            if (thread != null)
            {
                lock (thread.Sync)
                {
                    thread.LastImagePath = null;
                }
                _sessions?.PersistThread(thread);
            }
            ShowAttachment(null, "");
        }

        private void ShowAttachment(string path, string caption)
        {
            // An attachment whose file is gone is hidden.
            bool has = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            AttachmentText.Text = has ? caption + Path.GetFileName(path) : "";
            AttachmentRow.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (AuthenticationService.IsAuthenticatedCached())
            {
                // The chats are rebound after sign-out, so the signed-out state no longer shows
                // the previous user's chats.
                AuthenticationService.SignOut();
                PaletteHost.RebindChatForCurrentUser();
            }
            else
            {
                // The sign-in dialog rebinds the chats to the user who signs in.
                AuthenticationService.RequireAuthenticationCached("Lanretia");
            }
            PaintAccount();
            PaintCredits(CreditsService.GetCachedSummary());
            BeginDeferredNetworkRefresh();
        }

        private void PaintAccount()
        {
            var user = AuthenticationService.IsAuthenticatedCached() ? AuthenticationService.GetCurrentUserCached() : null;
            AccountButton.Content = user == null ? "Sign in" : "Sign out";
            AccountButton.ToolTip = user?.Email;
        }

        private void PaintCredits(CreditSummary summary)
        {
            // Formatted for the current culture. For example, 12500 shows as "12,500" under en-US.
            CreditsText.Text = summary == null ? "" : summary.RemainingCredits.ToString("N0", CultureInfo.CurrentCulture) + " credits";
            PlanText.Text = summary == null
                ? "Sign in to see your plan and credits."
                : "Plan: " + summary.PlanTier + ". Credits left: " + summary.RemainingCredits.ToString("N0", CultureInfo.CurrentCulture)
                  + (summary.PremiumModelsEnabled ? ". Premium models are on." : ".");
        }

        private async Task RefreshCreditsAsync()
        {
            try
            {
                // A failed refresh is only logged. The repaint below still runs with the cached
                // summary.
                await CreditsService.RefreshAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("ChatPanel credits refresh", ex);
            }
            OnUi(() =>
            {
                PaintAccount();
                PaintCredits(CreditsService.GetCachedSummary());
            });
        }

        private void Pricing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AuthenticationService.WebsitePricingUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("ChatPanel pricing link", ex);
            }
        }

        private void RefreshCredits_Click(object sender, RoutedEventArgs e)
        {
            BeginDeferredNetworkRefresh();
        }
    }
}
