/*
 * Opens a docked AutoCAD palette that hosts a WPF chat panel, and keeps that chat bound to
 * whichever drawing is active. ShowPaletteCore builds the palette set, chat panel and session
 * manager once into static fields and wires the chat's events. On every call it then persists
 * feature defaults, sizes and docks the palette, starts the learning system in the background and
 * hooks document events. Document activation, creation, destruction and save notifications flow
 * into RefreshSavedDrawing and ShowDrawingChat. These resolve the drawing's on-disk path, update
 * the session manager and repaint the active thread on the chat's dispatcher. Static guard flags
 * keep event subscriptions from being added twice when the palette is opened again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using WinFormsControl = System.Windows.Forms.Control;
using RaldaRix.Ui;
using RaldaRix.Models;
using RaldaRix.Services;
using Newtonsoft.Json;
using System.Linq;
using System.IO;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// Null until the first ShowPaletteCore call, then reused by every later open and by the
        /// command entry points below.
        /// </summary>
        static PaletteSet? _palette;
        static ChatPanel? _chat;
        /// <summary>
        /// Guards WireChatHandlers separately from the palette check, because subscribing twice
        /// would make every chat event run its handler twice.
        /// </summary>
        private static bool _chatHandlersWired;
        /// <summary>
        /// Holds the per-drawing chat sessions; it is created at most once and survives reopening
        /// the palette.
        /// </summary>
        static ChatSessionManager? _sessions;
        /// <summary>
        /// Subscribes to UsageTracker.TotalsChanged at most once, so repeated palette opens and
        /// ResetUsage calls do not stack listeners.
        /// </summary>
        private static void EnsureUsageTotalsUiHook()
        {
            if (_usageTotalsUiHooked)
            {
                return;
            }

            // The flag is set before subscribing, so an exception thrown by the subscription still
            // prevents a second attempt.
            _usageTotalsUiHooked = true;
            UsageTracker.TotalsChanged += snap =>
            {
                try
                {
                    // Reads _chat when the event fires rather than when it was subscribed, so the
                    // update reaches the panel even if the panel is created later; with no panel,
                    // nothing happens.
                    _chat?.SetTimeSaved(TimeSpan.FromSeconds(snap.TotalSecondsSaved));
                }
                catch
                {
                    // ignore UI update failures
                }
            };
        }

        /// <summary>
        /// Creates a single client on first access; trailing slashes are trimmed from the
        /// environment value so that a base ending in "/" and one without it produce the same
        /// client base.
        /// </summary>
        private static AiClient Ai =>
            _aiClientBacking ??= new AiClient(
                Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/') ?? "https://api.drafting-assistant.example");

        /// <summary>
        /// Opening goes through the bootstrap rather than building the palette directly here.
        /// </summary>
        public static void ShowPalette()
        {
            LanretiaBootstrap.OpenLanretia();
        }

        /// <summary>
        /// Forwards to ShowPaletteCore unchanged.
        /// </summary>
        internal static void CreateAndShowPalette()
        {
            ShowPaletteCore();
        }

        /// <summary>
        /// Every step runs inside one outer try, and any exception not handled locally ends in
        /// ReportPaletteError; the optional steps have their own try blocks so that one failure
        /// does not stop the palette from opening.
        /// </summary>
        internal static void ShowPaletteCore()
        {
            StartupDiagnostics.Log("ShowPaletteCore enter");
            try
            {
                // Runs first, so the thread that opens the palette is registered before any later
                // step uses AutoCadMainThread.
                AutoCadMainThread.RegisterMainThread();
                StartupDiagnostics.Log("RegisterMainThread ok");

                // Load the remembered session preferences before ChatPanel's
                // constructor runs and paints the sign-in chip.
                try
                {
                    AuthenticationService.EnsureSessionPreferencesInitialized();
                    StartupDiagnostics.Log("EnsureSessionPreferencesInitialized ok");
                }
                catch (Exception prefEx)
                {
                    StartupDiagnostics.LogException("EnsureSessionPreferencesInitialized threw", prefEx);
                }

                // Captured before creation so that the sizing step further down can tell a first
                // opening from a reused palette.
                bool created = _palette == null;
                if (_palette == null)
                {
                    StartupDiagnostics.Log("before new PaletteSet");
                    // Left and right are the only sides allowed for docking, and the properties
                    // menu and close button are shown; this block runs once per process because
                    // _palette is static.
                    _palette = new PaletteSet("SybeVik", Guid.NewGuid())
                    {
                        DockEnabled = DockSides.Left | DockSides.Right,
                        Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton
                    };
                    StartupDiagnostics.Log("PaletteSet ok");

                    StartupDiagnostics.Log("before new ChatPanel");
                    _chat = new ChatPanel();
                    // An existing session manager is kept, so per-drawing chats survive if the
                    // panel is rebuilt.
                    if (_sessions == null)
                    {
                        _sessions = new ChatSessionManager();
                    }
                    // Sessions are attached before handlers are wired and before the panel is
                    // shown, so handlers and the first paint see the session manager.
                    _chat.AttachSessions(_sessions);
                    StartupDiagnostics.Log("ChatPanel ok");

                    if (!_chatHandlersWired)
                    {
                        StartupDiagnostics.Log("before WireChatHandlers");
                        WireChatHandlers(_chat);
                        _chatHandlersWired = true;
                        StartupDiagnostics.Log("WireChatHandlers ok");
                    }

                    StartupDiagnostics.Log("before new ElementHost");
                    // ElementHost bridges the WPF ChatPanel into the WinForms control model that
                    // the palette set accepts, filling the whole tab.
                    var host = new System.Windows.Forms.Integration.ElementHost
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        Child = _chat
                    };
                    StartupDiagnostics.Log("ElementHost ok");

                    StartupDiagnostics.Log("before palette.Add");
                    _palette.Add("Chat", host);
                    _palette.MinimumSize = new System.Drawing.Size(520, 260);
                    StartupDiagnostics.Log("palette.Add ok");

                    // Let the chat panel start its network refresh in a deferred way.
                    try
                    {
                        // A failure here is logged and opening continues, leaving the panel usable
                        // without its network refresh.
                        _chat.BeginDeferredNetworkRefresh();
                        StartupDiagnostics.Log("BeginDeferredNetworkRefresh ok");
                    }
                    catch (Exception iex)
                    {
                        StartupDiagnostics.LogException("BeginDeferredNetworkRefresh threw", iex);
                    }
                }
                else
                {
                    StartupDiagnostics.Log("reusing existing palette");
                }

                // Make sure the feature defaults are persisted every time the palette opens.
                try
                {
                    // Runs for both new and reused palettes, outside the creation block.
                    TaskFeatureRunner.EnsureAllDefaultsPersisted();
                    StartupDiagnostics.Log("EnsureAllDefaultsPersisted ok");
                }
                catch (Exception def)
                {
                    StartupDiagnostics.LogException("EnsureAllDefaultsPersisted threw", def);
                }

                StartupDiagnostics.Log("before palette.Visible = true");
                // The palette is made visible before it is sized and docked below.
                _palette.Visible = true;
                StartupDiagnostics.Log("palette.Visible = true ok");
                // Undocks, widens and then re-docks on the left. A missing width defaults to 400
                // and is scaled by 1.6 with a 600 floor on the first opening. For example, 400
                // becomes 640 and 300 becomes 600; a reused palette keeps its width.
                _palette.Dock = DockSides.None;
                var requested = _palette.Size;
                if (requested.Width <= 0)
                {
                    requested = new System.Drawing.Size(400, Math.Max(260, requested.Height));
                }
                int wide = created ? Math.Max(600, (int)Math.Round(requested.Width * 1.6)) : requested.Width;
                _palette.Size = new System.Drawing.Size(wide, requested.Height);
                _palette.Dock = DockSides.Left;
                StartupDiagnostics.Log("palette sized + docked");

                try
                {
                    // Focus failures are ignored; they must not block the rest of the open path.
                    _chat?.Focus();
                }
                catch { }

                // Wire the Time Saved chip. The UsageTracker listener is registered
                // only once.
                try
                {
                    // LoadAsync is started without awaiting, so opening does not wait for the
                    // totals to load.
                    EnsureUsageTotalsUiHook();
                    UsageTracker.Instance.LoadAsync();
                }
                catch
                {
                    // defensive — UsageTracker must never break the chat open path
                }

                try
                {
                    // Ribbon failures are logged and do not stop opening.
                    RibbonInit.EnsureRibbon();
                    StartupDiagnostics.Log("EnsureRibbon ok");
                }
                catch (Exception rx)
                {
                    StartupDiagnostics.LogException("EnsureRibbon threw", rx);
                }

                // Seed + register the learning system in the background.
                var userId = Environment.GetEnvironmentVariable("LANRETIA_USER_ID")
                    ?? System.Security.Principal.WindowsIdentity.GetCurrent()?.Name
                    ?? Environment.UserName
                    ?? "anon";
                // The user id is resolved on the calling thread, falling back in order to the
                // environment variable, the Windows identity name, Environment.UserName and then
                // "anon"; only the learning initialization runs on the thread pool, and its errors
                // are logged there.
                Task.Run(() =>
                {
                    try { InitializeLearningSystem(userId); }
                    catch (Exception ex)
                    {
                        StartupDiagnostics.LogException("InitializeLearningSystem (bg) threw", ex);
                    }
                });

                try
                {
                    // Subscribes to document events once and repaints the chat for the active
                    // drawing.
                    EnsureChatDocumentHooks();
                    StartupDiagnostics.Log("EnsureChatDocumentHooks ok");
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.LogException("EnsureChatDocumentHooks threw", ex);
                }

                // These scheduling calls run on each open; any once-only behaviour depends on the
                // called methods themselves.
                LanretiaBootstrap.ScheduleDeferredServicesOnce();

                PluginUpdateCoordinator.ScheduleStartupUpdateCheck();
                PluginUpdateCoordinator.NotifyUiMayBeReady();
                StartupDiagnostics.Log("ShowPaletteCore exit ok");
            }
            catch (Exception ex)
            {
                // Catches anything thrown above, logs it and surfaces the error through
                // ReportPaletteError.
                StartupDiagnostics.LogException("ShowPaletteCore caught", ex);
                ReportPaletteError(ex);
            }
        }

        /// <summary>
        /// Runs once per process, guarded by _chatHandlersWired, and subscribes static handlers to
        /// the chat's send, file drop, option and selection-state events.
        /// </summary>
        private static void WireChatHandlers(ChatPanel chat)
        {
            // Unhandled main-thread errors are posted to the current panel through _chat, not
            // through the chat parameter.
            AutoCadMainThread.UnhandledError += msg =>
            {
                _chat?.AddBot(msg);
            };

            FeatureAccessService.NavigateToSubscribe = () => _chat?.ShowSubscribeTab();

            // Static handlers are used, so each subscription can be matched exactly if it is ever
            // removed.
            chat.OnSend += Chat_OnSend;
            chat.OnLanretiaSend += Chat_OnLanretiaSend;
            chat.OnFilesDropped += HandleDroppedFiles;

            // Wire tab option handlers
            chat.OnVectorizeOptionsChosen += Chat_OnVectorizeOptionsChosen;
            chat.OnDoubleLineOptionsChosen += Chat_OnDoubleLineOptionsChosen;
            chat.OnCenterLineOptionsChosen += Chat_OnCenterLineOptionsChosen;
            chat.OnRoomDimensionsOptionsChosen += Chat_OnRoomDimensionsOptionsChosen;
            chat.OnAreaOptionsChosen += Chat_OnAreaOptionsChosen;
            chat.OnRoomNamesOptionsChosen += Chat_OnRoomNamesOptionsChosen;
            chat.OnSectionOptionsChosen += Chat_OnSectionOptionsChosen;
            chat.RequestLayers += GetCurrentLayers;
            chat.RequestDoubleLineSelectionState += HasSelectedDoubleLineGeometry;
            // The center line, room dimensions, area and room names tabs all answer their
            // selection-state query with the same geometry check.
            chat.RequestCenterLineSelectionState += HasSelectedRoomDimensionsGeometry;
            chat.RequestRoomDimensionsSelectionState += HasSelectedRoomDimensionsGeometry;
            chat.RequestAreaSelectionState += HasSelectedRoomDimensionsGeometry; // Same as room dimensions (polylines)
            chat.RequestRoomNamesSelectionState += HasSelectedRoomDimensionsGeometry; // Same as room dimensions (polylines)
        }

        /// <summary>
        /// Reports through AutoCadMainThread first, then writes the innermost exception message to
        /// the command line; errors while writing are swallowed so that reporting cannot throw back
        /// into the caller's catch block.
        /// </summary>
        private static void ReportPaletteError(Exception ex)
        {
            AutoCadMainThread.ReportUnhandled(ex, "palette");
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc?.Editor;
                ed?.WriteMessage($"\n[Lanretia] Error opening palette: {ex.GetBaseException().Message}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Zeroes the usage totals by adding the negative of each current value; for example, 3600
        /// seconds saved, 12 queries and 5 tasks become additions of -3600 seconds, -12 and -5,
        /// leaving all three at 0.
        /// </summary>
        public static void ResetUsage()
        {
            LanretiaBootstrap.EnsureInitialized();

            try
            {
                EnsureUsageTotalsUiHook();
                // Blocks until loading finishes, so that Current holds the stored totals rather
                // than values from before the load.
                UsageTracker.Instance.LoadAsync().GetAwaiter().GetResult();

                var snap = UsageTracker.Instance.Current;
                UsageTracker.Instance.AddTimeSaved(TimeSpan.FromSeconds(-snap.TotalSecondsSaved));
                UsageTracker.Instance.AddQuery((int)(-snap.QueriesAnswered));
                UsageTracker.Instance.AddTask((int)(-snap.TasksExecuted));
            }
            catch { /* ignore errors */ }
        }

        /// <summary>
        /// Requires sign-in and an open chat panel, then schedules the generation on the AutoCAD
        /// main thread under the label "section".
        /// </summary>
        public static void GenerateSection()
        {
            LanretiaBootstrap.EnsureInitialized();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            try
            {
                // Check authentication first
                if (!AuthenticationService.RequireAuthenticationCached("Section Generation"))
                {
                    ed.WriteMessage("\n[Lanretia] Please sign in to use section generation features.");
                    return;
                }

                // The generator writes its progress to the chat, so it cannot run without the
                // panel.
                if (_chat == null)
                {
                    ed.WriteMessage("\n[Lanretia] Chat panel not available. Please open the Lanretia palette first.");
                    return;
                }

                // Post progress message to chat
                _chat?.AddBot("Starting section generation...");

                // Run section generation on the AutoCAD main thread (it reads the editor and database)
                AutoCadMainThread.Schedule(async () =>
                {
                    try
                    {
                        if (_chat != null)
                        {
                            await SectionGenerator.GenerateAsync(ed, db, _chat);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _chat?.AddBot($"Section generation failed: {ex.Message}");
                        ed.WriteMessage($"\n[Lanretia] Section generation error: {ex}");
                    }
                }, "section");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Error starting section generation: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the selection synchronously and returns Task.CompletedTask on every path; the
        /// payload build continues on a thread-pool task after this method has returned.
        /// </summary>
        public static Task ReadSelection()
        {
            LanretiaBootstrap.EnsureInitialized();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                if (!AuthenticationService.RequireAuthenticationCached("Selection Reading"))
                {
                    _chat?.AddBot("Please sign in to use selection reading features.");
                    return Task.CompletedTask;
                }

                _chat?.AddBot("Reading selection.");
                var snapshot = SelectionReader.ReadCurrentOrPrompt(ed, splineTolerance: 0.5, gapPx: 3, hatchMaxAreaM2: 0);
                var summary = SelectionSummary.FromSnapshot(snapshot);

                // A failed read and an empty selection are reported separately: failure shows the
                // summary's error message, while zero entities shows a plain notice.
                if (!summary.Success)
                {
                    _chat?.AddBot($"Selection failed: {summary.ErrorMessage}");
                    return Task.CompletedTask;
                }

                if (summary.TotalEntities == 0)
                {
                    _chat?.AddBot("No entities selected.");
                    return Task.CompletedTask;
                }

                // The summary is shown before the online check, so it also appears offline.
                _chat?.ShowSelectionSummary(summary);

                // Check if online and proceed with AI analysis
                if (IsOnline())
                {
                    _chat?.AddBot("Analyzing with AI.");
                    // One query is counted as soon as analysis starts, before the payload is
                    // built.
                    UsageTracker.Instance.AddQuery(1);

                    // The payload is built and serialized on the thread pool and then posted to
                    // the chat as indented JSON.
                    Task.Run(async () =>
                    {
                        var payload = await ModelPayloadBuilder.BuildReadSelectionPayloadAsync(snapshot);
                        var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                        _chat?.AddBot("Send to lanretia-model...\n" + json);
                    });
                }
                else
                {
                    _chat?.AddBot("You appear to be offline. AI analysis requires internet.");
                }
            }
            catch (System.Exception ex)
            {
                _chat?.AddBot($"Error reading selection: {ex.Message}");
                ed.WriteMessage($"\n[Lanretia] {ex}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the selection and writes the full snapshot as indented JSON to a fixed file under
        /// the roaming application data folder, replacing the previous run's file, then shows the
        /// counts in a message box.
        /// </summary>
        public static void ReadSelectionTest()
        {
            LanretiaBootstrap.EnsureInitialized();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                var snapshot = SelectionReader.ReadCurrentOrPrompt(ed, splineTolerance: 0.5, gapPx: 3, hatchMaxAreaM2: 0);
                var summary = SelectionSummary.FromSnapshot(snapshot);

                // Save debug JSON
                var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanretia", "debug");
                // CreateDirectory does nothing when the folder already exists, so repeated runs
                // are fine.
                Directory.CreateDirectory(tempPath);
                var jsonPath = Path.Combine(tempPath, "last-selection.json");
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                File.WriteAllText(jsonPath, json);

                // For example, 10 entities on 2 layers with 1 skipped produces "Read 10 entities
                // across 2 layers. (1 skipped, 0 errors)"; the bracketed part appears only when
                // skipped or error counts are nonzero.
                var message = $"Read {summary.TotalEntities} entities across {summary.Layers.Count} layers.";
                if (summary.SkippedCount > 0 || summary.ErrorCount > 0)
                {
                    message += $" ({summary.SkippedCount} skipped, {summary.ErrorCount} errors)";
                }

                System.Windows.Forms.MessageBox.Show(message, "Selection Test", System.Windows.Forms.MessageBoxButtons.OK);
                ed.WriteMessage($"\n[Lanretia] Selection test completed. Debug file: {jsonPath}");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[Lanretia] Selection test failed: {ex.Message}");
            }
        }

        // ---- Per-drawing chat ----------------------------------------
        private static void RunOnChatUi(Action action)
        {
            // Does nothing before the panel exists, runs inline when already on the panel's
            // dispatcher thread, and otherwise queues the action with BeginInvoke without waiting
            // for it.
            if (_chat == null)
            {
                return;
            }

            if (_chat.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _chat.Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Guards EnsureChatDocumentHooks so that document collection events are subscribed at most
        /// once per process.
        /// </summary>
        private static bool _chatDocumentHooksWired;
        private static FeedbackSession? _feedback;
        private static bool _usageTotalsUiHooked;
        private static AiClient? _aiClientBacking;
        private static LearningManager? _learningManager;
        private static VersionedModelClient? _modelClient;
        /// <summary>
        /// Remaining Idle callbacks for the post-save refresh; ScheduleSaveRefresh resets it to 20.
        /// </summary>
        private static int _saveRefreshTries;
        private static string? _pendingFilePath;

        /// <summary>
        /// Subscribes to document collection events, hooks every drawing that is already open,
        /// because creation events will not fire for those, and then paints the active drawing's
        /// chat.
        /// </summary>
        private static void EnsureChatDocumentHooks()
        {
            if (_chatDocumentHooksWired)
            {
                return;
            }

            // The flag is set before subscribing, so an exception part way through does not cause
            // a second round of subscriptions on the next open.
            _chatDocumentHooksWired = true;

            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentActivated += OnChatDocumentActivated;
            dm.DocumentCreated += OnChatDocumentCreated;
            dm.DocumentToBeDestroyed += OnChatDocumentToBeDestroyed;

            foreach (Document doc in dm)
            {
                HookChatDatabase(doc);
            }

            var active = dm.MdiActiveDocument;
            if (active != null)
            {
                ShowDrawingChat(active);
            }
        }

        /// <summary>
        /// Switching drawings repaints the chat with the newly active drawing's thread; exceptions
        /// are logged rather than thrown into AutoCAD's event dispatch.
        /// </summary>
        private static void OnChatDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (e?.Document != null)
                {
                    ShowDrawingChat(e.Document);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat DocumentActivated", ex);
            }
        }

        private static void OnChatDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                // Don't switch to the new drawing yet; activation will show its chat.
                if (e?.Document == null)
                {
                    return;
                }

                // The new drawing gets its save and command hooks and a project entry in the
                // session manager, but no repaint until it is activated.
                HookChatDatabase(e.Document);
                _sessions?.EnsureProject(e.Document);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat DocumentCreated", ex);
            }
        }

        private static void OnChatDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                var doc = e?.Document;
                if (doc == null)
                {
                    return;
                }

                // Unhooks before releasing the session, so a late save event cannot refer to a
                // session that has already been released.
                UnhookChatDatabase(doc);
                _sessions?.Release(doc);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat DocumentToBeDestroyed", ex);
            }
        }

        /// <summary>
        /// Removing before adding makes this idempotent: calling it twice for the same document
        /// leaves a single subscription to each event.
        /// </summary>
        private static void HookChatDatabase(Document? doc)
        {
            try
            {
                if (doc?.Database == null)
                {
                    return;
                }

                doc.Database.SaveComplete -= OnChatDatabaseSaveComplete;
                doc.Database.SaveComplete += OnChatDatabaseSaveComplete;
                doc.CommandEnded -= OnChatCommandEnded;
                doc.CommandEnded += OnChatCommandEnded;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat HookDatabase", ex);
            }
        }

        /// <summary>
        /// Mirrors HookChatDatabase; removing a handler that was never added has no effect.
        /// </summary>
        private static void UnhookChatDatabase(Document? doc)
        {
            try
            {
                if (doc?.Database == null)
                {
                    return;
                }

                doc.Database.SaveComplete -= OnChatDatabaseSaveComplete;
                doc.CommandEnded -= OnChatCommandEnded;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat UnhookDatabase", ex);
            }
        }

        private static void OnChatDatabaseSaveComplete(object sender, EventArgs e)
        {
            try
            {
                // The database is matched to its document by reference; a database with no
                // matching open document is ignored.
                var db = sender as Database;

                // Resolve the owning document, then ask AutoCAD for the real on-disk path.
                // Database.Filename can be stale immediately after SAVEAS.
                Document? doc = null;
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (db != null && ReferenceEquals(d.Database, db))
                    {
                        doc = d;
                        break;
                    }
                }

                if (doc == null)
                {
                    return;
                }

                // Refreshes at once and then again over the next idle cycles, because the visible
                // path may update only after the save event.
                RefreshSavedDrawing(doc);
                ScheduleSaveRefresh();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat SaveComplete", ex);
            }
        }

        private static void OnChatCommandEnded(object sender, CommandEventArgs e)
        {
            try
            {
                // Only SAVE, QSAVE, SAVEAS and -SAVEAS pass, after normalisation in IsSaveCommand.
                if (!IsSaveCommand(e?.GlobalCommandName))
                {
                    return;
                }

                // Falls back to the active document when the sender is not a Document.
                var doc = sender as Document ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                if (doc == null)
                {
                    return;
                }

                // Command ended — refresh from the drawing's current path.
                RefreshSavedDrawing(doc);
                ScheduleSaveRefresh();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat CommandEnded", ex);
            }
        }

        private static bool IsSaveCommand(string? command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // Leading underscores are stripped, so "_qsave" matches QSAVE and "_-SAVEAS" becomes
            // "-SAVEAS"; the hyphen stays and is matched explicitly, and comparisons ignore case.
            command = command.Trim().TrimStart('_');
            return command.Equals("SAVE", StringComparison.OrdinalIgnoreCase)
                || command.Equals("QSAVE", StringComparison.OrdinalIgnoreCase)
                || command.Equals("SAVEAS", StringComparison.OrdinalIgnoreCase)
                || command.Equals("-SAVEAS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A second save during the countdown restarts it at 20, and the remove-then-add pattern
        /// keeps a single Idle subscription.
        /// </summary>
        private static void ScheduleSaveRefresh()
        {
            _saveRefreshTries = 20;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnChatSaveIdle;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnChatSaveIdle;
        }

        /// <summary>
        /// Decrements before refreshing, so the handler runs exactly 20 times after a schedule,
        /// unsubscribing on the call that brings the count to 0.
        /// </summary>
        private static void OnChatSaveIdle(object sender, EventArgs e)
        {
            _saveRefreshTries--;
            try
            {
                // Refreshes the active document, which may differ from the document that was
                // saved.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    RefreshSavedDrawing(doc);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("chat SaveIdle", ex);
            }

            if (_saveRefreshTries <= 0)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnChatSaveIdle;
                // Clamps the counter so that it never stays negative after unsubscribing.
                _saveRefreshTries = 0;
            }
        }

        /// <summary>
        /// Records the path in the session manager only when it is a saved path, and repaints only
        /// when the document is active and either a session was renamed or the label changed.
        /// </summary>
        private static void RefreshSavedDrawing(Document? doc)
        {
            if (doc == null || _sessions == null)
            {
                return;
            }

            var path = DrawingPath(doc);
            var renamed = false;

            if (ChatProjectResolver.IsSavedPath(path))
            {
                renamed = _sessions.NoteSaved(doc, path);
            }

            // Inactive documents still have their session updated but are not repainted.
            if (!ReferenceEquals(doc, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
            {
                return;
            }

            // Skip repaint when we already show this exact label and did not rename
            // a session bucket.
            var label = ChatProjectResolver.ContextLabel(path);
            if (!renamed && string.Equals(_shownContextLabel, label, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The already resolved path is passed in, so ShowDrawingChat does not resolve it
            // again.
            ShowDrawingChat(doc, path);
        }

        /// <summary>
        /// Resolves the path in this order: the visible window title path (active document only),
        /// then Database.Filename, then Document.Name, then an empty string; each later step is
        /// used only when the earlier one is not a saved path.
        /// </summary>
        private static string DrawingPath(Document? doc)
        {
            if (doc != null && ReferenceEquals(doc, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
            {
                var visible = VisibleDrawingPath(doc);
                if (ChatProjectResolver.IsSavedPath(visible))
                {
                    return visible;
                }
            }

            try
            {
                var db = doc?.Database?.Filename;
                if (ChatProjectResolver.IsSavedPath(db))
                {
                    // The null-coalesce only guards the compiler's nullability; a value that
                    // passes IsSavedPath is returned as it is.
                    return db ?? "";
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                return doc?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the drawing path from the main window title or the document window
        /// title, which can be newer than Database.Filename right after a save.
        /// </summary>
        private static string VisibleDrawingPath(Document doc)
        {
            // Tries the main window title first, then the document window title, and finally a
            // bare file name resolved against the database's folder; each failure is ignored and
            // leads to the next option.
            try
            {
                var title = LastDwgPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Text);
                if (ChatProjectResolver.IsSavedPath(title))
                {
                    return title;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                var windowText = doc?.Window?.Text;
                var fromDoc = LastDwgPath(windowText);
                if (ChatProjectResolver.IsSavedPath(fromDoc))
                {
                    return fromDoc;
                }

                // For a window text that is a bare name such as "Plan.dwg" and a Filename of
                // C:\Jobs\Old.dwg, this tries C:\Jobs\Plan.dwg and accepts it only if that file
                // exists.
                var name = doc?.Window?.Text ?? "";
                if (name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                    && !Path.IsPathRooted(name))
                {
                    var folder = doc?.Database?.Filename;
                    var dir = ChatProjectResolver.IsSavedPath(folder)
                        ? Path.GetDirectoryName(folder)
                        : "";
                    if (!string.IsNullOrEmpty(dir))
                    {
                        var resolved = Path.Combine(dir, name);
                        if (File.Exists(resolved))
                        {
                            return resolved;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            return "";
        }

        /// <summary>
        /// Returns the last drive-letter path ending in .dwg found in the text, or an empty string
        /// when there is none.
        /// </summary>
        private static string LastDwgPath(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            // Match.Empty has Success false, so text without a match falls through to an empty
            // string.
            var match = System.Text.RegularExpressions.Match.Empty;
            // Square brackets are excluded from path segments, so in "App - [C:\A\x.dwg]" the
            // match is C:\A\x.dwg without the closing bracket; the loop keeps overwriting match,
            // so when two paths appear the later one wins.
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(
                    text,
                    @"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n\[\]]+\\)*[^\\/:*?""<>|\r\n\[\]]+\.dwg",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                match = m;
            }

            return match.Success ? match.Value : "";
        }

        /// <summary>
        /// Re-bind the chat to the current user: release per-drawing chats of other
        /// users and repaint the active drawing's chat. Call after login/logout.
        /// </summary>
        internal static void RebindChatForCurrentUser()
        {
            try
            {
                if (_sessions == null || _chat == null)
                {
                    return;
                }

                // When ReleaseOtherUsers returns false the current chat is left as it is and no
                // repaint happens.
                if (!_sessions.ReleaseOtherUsers())
                {
                    return;
                }

                Func<Document?> readActiveDocument =
                    () => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The active document is read through AutoCadMainThread.Run rather than directly,
                // because this method can be called after sign-in or sign-out rather than from an
                // AutoCAD event.
                var active = AutoCadMainThread.Run(readActiveDocument);

                if (active != null)
                {
                    ShowDrawingChat(active);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("RebindChatForCurrentUser", ex);
            }
        }

        /// <summary>
        /// Resolves the path with DrawingPath before delegating.
        /// </summary>
        private static void ShowDrawingChat(Document? doc)
        {
            ShowDrawingChat(doc, DrawingPath(doc));
        }

        /// <summary>
        /// Activates the document's session under the given path, records the label that
        /// RefreshSavedDrawing compares against, and shows the active thread on the chat's UI
        /// thread.
        /// </summary>
        private static void ShowDrawingChat(Document? doc, string? name)
        {
            if (_sessions == null || _chat == null || doc == null)
            {
                return;
            }

            // A blank name falls back to the resolved drawing path, so a session is never
            // activated under an empty name when a path can be found.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = DrawingPath(doc);
            }

            var session = _sessions.Activate(doc, name);
            var label = ChatProjectResolver.ContextLabel(name);
            _shownContextLabel = label;
            // The thread is captured before dispatching, so the queued action shows this session's
            // thread even if another drawing is activated before it runs.
            var thread = session.ActiveThread;
            RunOnChatUi(() => _chat?.ShowThread(thread, label, true));
        }

    }
}
