using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using RaldaRix.Ui;
using RaldaRix.Services;
using RaldaRix.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// Captures the active drawing and its current chat thread so later replies land in that
        /// thread even if the user switches drawings mid-reply. Any failure, or no drawing, yields
        /// ChatReplyScope.Empty, so callers can always dispose the result.
        /// </summary>
        private static IDisposable EnterActiveReplyScope()
        {
            try
            {
                // The document manager is read on the AutoCAD main thread; the snapshot carries
                // the document and its path back to this thread.
                var snap = AutoCadMainThread.Run(() =>
                {
                    var d = Application.DocumentManager.MdiActiveDocument;
                    return new ActiveDocSnap
                    {
                        Document = d,
                        Name = d == null ? "" : DrawingPath(d)
                    };
                });
                // Without a drawing or a session store there is nothing to bind to, so replies
                // fall back to whatever thread is active when they arrive.
                if (snap.Document == null || _sessions == null)
                {
                    return ChatReplyScope.Empty;
                }
                // Activating the session here makes it the active one as well as returning it, so
                // the thread chosen below is the one the user is looking at.
                var session = _sessions.Activate(snap.Document, snap.Name);
                var thread = session.ActiveThread;
                if (thread == null)
                {
                    return ChatReplyScope.Empty;
                }
                return ChatReplyScope.Enter(session.ProjectKey, thread.Id, snap.Document);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("EnterActiveReplyScope", ex);
                return ChatReplyScope.Empty;
            }
        }

        /// <summary>
        /// Resolves the thread that replies and agent state belong to: the thread bound by the
        /// current reply scope when it still exists, otherwise the session's active thread. Returns
        /// null when no sessions are loaded.
        /// </summary>
        private static ChatThread AgentThread()
        {
            var scope = ChatReplyScope.Current;
            if (_sessions != null && scope != null && scope.IsBound)
            {
                var inScope = _sessions.FindThread(scope.ProjectKey, scope.ThreadId);
                if (inScope != null)
                {
                    return inScope;
                }
            }
            return _sessions?.ActiveThread;
        }

        /// <summary>
        /// Returns null when the user has turned transcript storage off, so no transcript key is
        /// created for that thread.
        /// </summary>
        private static string CurrentTranscriptKey()
        {
            if (!PreferencesService.StoreTranscripts())
            {
                return null;
            }
            var t = AgentThread();
            return t == null ? null : t.EnsureTranscriptKey();
        }

        /// <summary>
        /// Per-thread state stored on the resolved chat thread rather than in a static field, so
        /// each drawing and thread keeps its own open task. Setting it with no thread is a silent
        /// no-op, and every set persists the thread.
        /// </summary>
        private static string _openAgentTaskId
        {
            get { return AgentThread()?.OpenAgentTaskId; }
            set
            {
                var t = AgentThread();
                if (t == null) return;
                lock (t.Sync) { t.OpenAgentTaskId = value; }
                _sessions?.PersistThread(t);
            }
        }
        /// <summary>
        /// The getter returns a copy taken under the thread lock, so callers can iterate it while
        /// the onResult callback replaces the list from the AutoCAD thread.
        /// </summary>
        private static List<string> _pendingWallHandles
        {
            get
            {
                var t = AgentThread();
                if (t?.PendingWallHandles == null) return null;
                lock (t.Sync)
                {
                    return t.PendingWallHandles == null ? null : new List<string>(t.PendingWallHandles);
                }
            }
            set
            {
                var t = AgentThread();
                if (t == null) return;
                lock (t.Sync) { t.PendingWallHandles = value; }
                _sessions?.PersistThread(t);
            }
        }
        /// <summary>
        /// Path of the last attached or dropped image for this thread; clearing it makes the image
        /// one-shot for later requests.
        /// </summary>
        private static string _lastImagePath
        {
            get { return AgentThread()?.LastImagePath; }
            set
            {
                var t = AgentThread();
                if (t == null) return;
                lock (t.Sync) { t.LastImagePath = value; }
                _sessions?.PersistThread(t);
            }
        }

        /// <summary>
        /// Records the user's message unless the newest user text turn already holds the same text
        /// and is under 10 seconds old, which avoids a duplicate when the send path has already
        /// appended it.
        /// </summary>
        private static void EnsureUserTurnPersisted(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var thread = AgentThread();
            if (thread == null) return;
            lock (thread.Sync)
            {
                // Scans backwards but only as far as the newest user text turn; the break means an
                // older identical message never suppresses a new one.
                for (var i = thread.Messages.Count - 1; i >= 0; i--)
                {
                    var m = thread.Messages[i];
                    if (!string.Equals(m.Role, "user", StringComparison.Ordinal) ||
                        !string.Equals(m.Kind, "text", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (string.Equals(m.Text, text, StringComparison.Ordinal) &&
                        (DateTime.UtcNow - m.CreatedUtc).TotalSeconds < 10)
                    {
                        return;
                    }
                    break;
                }
            }
            // Appended outside the lock and not painted again, because the chat view already shows
            // what the user typed.
            thread.Append("user", "text", text, attachmentPath: null, delivered: false, liveOnly: false);
            _sessions?.PersistThread(thread);
        }

        /// <summary>
        /// Records an image turn unless the very last message is the same attachment. Paths are
        /// compared without case because Windows file paths are not case sensitive.
        /// </summary>
        private static void EnsureImageTurnPersisted(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var thread = AgentThread();
            if (thread == null) return;
            lock (thread.Sync)
            {
                if (thread.Messages.Count > 0)
                {
                    var last = thread.Messages[thread.Messages.Count - 1];
                    if (string.Equals(last.Kind, "image", StringComparison.Ordinal) &&
                        string.Equals(last.AttachmentPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            thread.Append("user", "image", "Received", attachmentPath: path, delivered: false, liveOnly: false);
            _sessions?.PersistThread(thread);
        }

        /// <summary>
        /// Exact button captions, compared without case after trimming, open their options panel
        /// directly and skip the agent. Any open agent task is cleared first so a later reply is
        /// not treated as a continuation of it.
        /// </summary>
        private static bool TryOpenTaskFeatureOptionsPanel(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var t = text.Trim();
            if (t.Equals("Add Room names", StringComparison.OrdinalIgnoreCase))
            {
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your room names options.");
                RunOnChatUi(() => _chat?.ShowRoomNamesOptionsPanel());
                return true;
            }
            if (t.Equals("Add Area", StringComparison.OrdinalIgnoreCase))
            {
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your area calculation options.");
                RunOnChatUi(() => _chat?.ShowAreaOptionsPanel());
                return true;
            }
            if (t.Equals("Add Room Dimensions", StringComparison.OrdinalIgnoreCase))
            {
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your room dimensions options.");
                RunOnChatUi(() => _chat?.ShowRoomDimensionsOptionsPanel());
                return true;
            }
            if (t.Equals("Create Double line Plan", StringComparison.OrdinalIgnoreCase))
            {
                ClearOpenAgentTask();
                _chat?.AddBot("Manual two-pass workflow: select one wall group, set thickness, run. Repeat for next wall group.");
                RunOnChatUi(() => _chat?.ShowDoubleLineOptionsPanel());
                return true;
            }
            if (t.Equals("Create Center line plan", StringComparison.OrdinalIgnoreCase))
            {
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your center line plan options.");
                RunOnChatUi(() => _chat?.ShowCenterLineOptionsPanel());
                return true;
            }
            return false;
        }

        /// <summary>
        /// async void because it is a UI event handler; exceptions are not observed by a caller.
        /// The reply scope is entered before the first await so every reply in this turn goes to
        /// the thread that was active when the user pressed send.
        /// </summary>
        private static async void Chat_OnSend(string text)
        {
            var replyScope = EnterActiveReplyScope();
            try
            {
            _chat?.SetStatus("Thinking...");
            // Exact panel captions are handled before the open-task check, so pressing a tool
            // button always leaves any pending agent request.
            if (TryOpenTaskFeatureOptionsPanel(text))
            {
                _chat?.SetStatus("Ready.");
                return;
            }

            // While an agent request is open, input is either a cancel, an edit or query that
            // would conflict with the pending selection, or a continuation of that request.
            if (_openAgentTaskId != null)
            {
                if (IsAgentCancel(text))
                {
                    ClearOpenAgentTask();
                    RunOnChatUi(() => _chat?.ShowMainFlowButtons(true));
                    _chat?.AddBot("Cancelled the open request. What would you like to draw?");
                    _chat?.SetStatus("Ready.");
                    return;
                }
                if (LooksLikeAgentEditOrQuery(text))
                {
                    // Asking to edit or query while we have pending geometry - keep task but explain
                    var msg = "Your " + TaskKindAgent.DisplayName(_openAgentTaskId) +
                              " selection is still open. Say a door, window, wall or column to add to it, or say cancel first.";
                    _chat?.AddBot(msg);
                    _chat?.SetStatus("Ready.");
                    return;
                }
                // continuation: true keeps the open task id and passes the pending wall handles to
                // the extractor instead of inferring a new task.
                await RunAgentTurnAsync(text, continuation: true);
                _chat?.SetStatus("Ready.");
                return;
            }

            // Not inside an open create request: route plain English to the assistant.
            if (LooksLikeCreateRequest(text))
            {
                // A create verb with no known task gets an honest "can't draw" reply instead of an
                // agent turn.
                var taskId = TaskKindAgent.InferTaskId(text);
                if (taskId != null)
                {
                    var def = TaskManifest.Agent.FirstOrDefault(d => d.TaskId == taskId);
                    var target = def != null ? def.Kind : AgentTaskKind.Wall;
                    // Pre-specifies the target kind before the turn; the kind falls back to Wall
                    // when the inferred id has no manifest entry.
                    IntentParser.TryPreSpecify(text, target);
                    await RunAgentTurnAsync(text, continuation: false);
                    _chat?.SetStatus("Ready.");
                }
                else
                {
                    _chat?.AddBot(UnsupportedCreateMessage(text));
                    _chat?.SetStatus("Ready.");
                    return;
                }

                return;
            }
            // Element names with an action word but no create verb, such as "door to the foyer",
            // still go to the agent.
            if (LooksLikePlanElement(text))
            {
                await RunAgentTurnAsync(text, continuation: false);
                _chat?.SetStatus("Ready.");
                return;
            }

            string fromPanel = _lastImagePath;

            // Plain text with an attached image on disk only records the image and arms it for
            // vectorizing; the options panel is not reopened here.
            if (!string.IsNullOrWhiteSpace(fromPanel) && File.Exists(fromPanel))
            {
                EnsureImageTurnPersisted(fromPanel);
                _pendingFilePath = fromPanel;
                _chat?.SetStatus("Ready.");
                // Options panel already offered when file was first dropped or attached
                return;
            }

            // If no file, respond conversationally
            OnPrompt(text);
            _chat?.SetStatus("Ready.");
            }
            finally
            {
                // Disposed in finally so the scope is released on early returns and on exceptions
                // alike.
                replyScope?.Dispose();
            }
        }

        /// <summary>
        /// Routes free text by substring keywords, checked in order, so the first match wins. For
        /// example, "create section plan" matches neither center line nor double line and opens the
        /// section panel.
        /// </summary>
        private static async void Chat_OnLanretiaSend(string message, string selectedModel)
        {
            var replyScope = EnterActiveReplyScope();
            try
            {
            _chat?.SetStatus("Thinking...");
            bool handled = false;
            // A null message becomes empty so the Contains checks cannot throw.
            var lower = (message ?? "").ToLower();

            // ---------------- Edge-case direct commands ----------------
            if (lower.Contains("create center line") || lower.Contains("create centre line") || lower.Contains("centerline plan") || lower.Contains("centre line plan"))
            {
                handled = true;
                // Show the center line options panel.
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your center line plan options.");
                RunOnChatUi(() => _chat?.ShowCenterLineOptionsPanel());
            }
            else if (lower.Contains("create double line") || lower.Contains("double line plan"))
            {
                handled = true;
                ClearOpenAgentTask();
                _chat?.AddBot("Manual two-pass workflow: select one wall group, set thickness, run. Repeat for next wall group.");
                RunOnChatUi(() => _chat?.ShowDoubleLineOptionsPanel());
            }
            else if (lower.Contains("section plan") || lower.Contains("create section"))
            {
                handled = true;
                ClearOpenAgentTask();
                RunOnChatUi(() => _chat?.ShowSectionOptionsPanel());
            }
            else if (lower.Contains("room name") || lower.Contains("room text") || lower.Contains("label room") || lower.Contains("name room"))
            {
                handled = true;
                // Room names run straight away with prompts skipped and a text height of 0, unlike
                // the button path, which opens an options panel first.
                AutoCadMainThread.Schedule(() => {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return Task.CompletedTask;
                    ViewRoomsAndAreas.CreateRoomNamesAndAreas(doc.Editor, doc.Database, log: msg => _chat?.AddBot(msg), skipPrompts: true, bubbleAllRooms: true, textHeight: 0);
                    return Task.CompletedTask;
                }, "Add Room Names");
            }
            else if (lower.Contains("area calculation") || lower.Contains("room area") || lower.Contains("calculate area") || lower.Contains("create area"))
            {
                handled = true;
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your area calculation options.");
                RunOnChatUi(() => _chat?.ShowAreaOptionsPanel());
            }
            else if (lower.Contains("room dimensions") || lower.Contains("dimension rooms") || lower.Contains("room dims"))
            {
                handled = true;
                ClearOpenAgentTask();
                _chat?.AddBot("Please configure your room dimensions options.");
                RunOnChatUi(() => _chat?.ShowRoomDimensionsOptionsPanel());
            }
            else if (lower.Contains("vectorize"))
            {
                handled = true;
                // Vectorize needs an image file that still exists; the path is armed for
                // Chat_OnVectorizeOptionsChosen, which reads _pendingFilePath.
                string src = _lastImagePath;
                if (!string.IsNullOrWhiteSpace(src) && File.Exists(src))
                {
                    _pendingFilePath = src;
                    RunOnChatUi(() => _chat?.ShowVectorizeOptionsPanel());
                }
                else
                {
                    _chat?.AddBot("Attach an image first, or drag and drop it onto this window, then say vectorize again.");
                }
            }
            else if (LooksLikeCreateRequest(message) && TaskKindAgent.InferTaskId(message) != null)
            {
                var taskId = TaskKindAgent.InferTaskId(message);
                var def = TaskManifest.Agent.FirstOrDefault(d => d.TaskId == taskId);
                var target = def != null ? def.Kind : AgentTaskKind.Wall;
                IntentParser.TryPreSpecify(message, target);
                await RunAgentTurnAsync(message, continuation: false);
                _chat?.SetStatus("Ready.");
                return;
            }
            else if (LooksLikePlanElement(message))
            {
                await RunAgentTurnAsync(message, continuation: false);
                _chat?.SetStatus("Ready.");
                return;
            }

            // ---------------- Fallback: conversational AI ----------------
            // If none of the above explicit commands fired, let the agent
            // orchestrator answer (or ask a clarifying question).
            if (!handled)
            {
                await RunAgentTurnAsync(message, continuation: false);
            }
            _chat?.SetStatus("Ready.");
            }
            finally
            {
                replyScope?.Dispose();
            }
        }

        /// <summary>
        /// Returns -1 when there is no chat view; FailStreamingReply treats any negative id as "no
        /// bubble" and posts a fresh message instead.
        /// </summary>
        private static int BeginStreamingReply(string statusText)
        {
            _chat?.SetAssistantBusy(true);
            return _chat?.BeginBotResponse(statusText) ?? -1;
        }

        private static void FailStreamingReply(int messageId, string text)
        {
            try
            {
                if (_chat != null && messageId >= 0)
                {
                    _chat.CompleteBotResponse(messageId, text);
                }
                else
                {
                    _chat?.AddBot(text);
                }
            }
            finally
            {
                // Busy is always cleared, even if completing the bubble throws.
                _chat?.SetAssistantBusy(false);
            }
        }

        /// <summary>
        /// The thinking model is returned only when premium models are enabled and the message has
        /// a reasoning keyword. Every other path returns the same default, so the later keyword
        /// groups only label intent.
        /// </summary>
        private static string DetermineBestFoundationalModelForTask(string message)
        {
            var lower = message.ToLowerInvariant();
            var credits = CreditsService.GetCachedSummary();

            // Deep reasoning / analysis
            if ((credits?.PremiumModelsEnabled ?? false) &&
                (lower.Contains("analyze") || lower.Contains("explain") ||
                 lower.Contains("why") || lower.Contains("how") ||
                 lower.Contains("reasoning") || lower.Contains("logic")))
            {
                // Substring checks also match inside words, so "show" contains "how" and selects
                // this model when premium is on.
                return "gpt_5_thinking";
            }

            // Vectorization / drawing intelligence
            if (lower.Contains("vectorize") || lower.Contains("sketch") ||
                lower.Contains("drawing") || lower.Contains("plan") ||
                lower.Contains("section") || lower.Contains("dimension") ||
                lower.Contains("autocad") || lower.Contains("architecture") ||
                lower.Contains("engineering") || lower.Contains("construction"))
            {
                return "gpt_5";
            }

            // Creative / broad knowledge
            if (lower.Contains("create") || lower.Contains("design") ||
                lower.Contains("imagine") || lower.Contains("creative"))
            {
                return "gpt_5";
            }

            return "gpt_5"; // default to best general chat model
        }

        /// <summary>
        /// Options are stored before the file check so a later run reuses the last chosen values. A
        /// blank layer falls back to the current layer name.
        /// </summary>
        private static async void Chat_OnVectorizeOptionsChosen(double tolerance, string layer, double strayMarkThreshold)
        {
            var replyScope = EnterActiveReplyScope();
            try
            {
                _pendingTol = tolerance;
                _pendingLayer = string.IsNullOrWhiteSpace(layer) ? GetCurrentLayerName() : layer.Trim();
                _pendingStrayMarkThreshold = strayMarkThreshold;
                if (string.IsNullOrEmpty(_pendingFilePath) || !File.Exists(_pendingFilePath))
                {
                    // No file means nothing to vectorize, so the image state is left as it is.
                    return;
                }
                _chat?.AddBot("Vectorizing with selected options.");
                // The selected model falls back to "lanretia_1_0" when the chat view returns null.
                string modelTag = _chat?.GetSelectedModel() ?? "lanretia_1_0";
                if (_pendingFilePath != null)
                {
                    await VectorizeAndRenderAsync(_pendingFilePath, _pendingTol, _pendingLayer, _pendingStrayMarkThreshold, modelTag);
                }
                // Both paths are cleared after the run, so another vectorize needs a new
                // attachment.
                _pendingFilePath = null;
                _lastImagePath = null;
            }
            finally
            {
                replyScope?.Dispose();
            }
        }

        /// <summary>
        /// The public handlers only hop onto the AutoCAD main thread; the Core methods check
        /// credits and the active drawing there, and then schedule the actual command as a separate
        /// step.
        /// </summary>
        private static void Chat_OnDoubleLineOptionsChosen(double exteriorThickness, double interiorThickness, string alignmentMode, string targetLayer, bool useSelectedGeometry)
        {
            AutoCadMainThread.Schedule(() =>
            {
                Chat_OnDoubleLineOptionsChosenCore(exteriorThickness, interiorThickness, alignmentMode, targetLayer, useSelectedGeometry);
            }, "Create Double Line Plan");
        }

        private static void Chat_OnDoubleLineOptionsChosenCore(double exteriorThickness, double interiorThickness, string alignmentMode, string targetLayer, bool useSelectedGeometry)
        {
            // Each feature is gated by its own name; a refusal always gives the same low-credits
            // reply.
            if (!FeatureAccessService.TryBeginTaskFeature("Create Double Line Plan"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            _chat?.AddBot("Creating double line plan for current selected pass (uniform thickness).");
            // Scheduled again rather than awaited here, so the command runs as its own main-thread
            // job after this one returns.
            AutoCadMainThread.Schedule(() => CommandHandler.CreateDoubleLinePlanAsync(doc.Editor, doc.Database,
                exteriorThickness, interiorThickness, alignmentMode, targetLayer, useSelectedGeometry,
                msg => _chat?.AddBot(msg)), "Create Double Line Plan");
        }

        private static void Chat_OnCenterLineOptionsChosen(string columnLayerSame, string columnLayer, double textHeight, bool useSelectedGeometry, string gridLayer, string dimLayer, string bubbleLayer, string unitsSuffix, bool incrementalDimensioning)
        {
            AutoCadMainThread.Schedule(() =>
            {
                Chat_OnCenterLineOptionsChosenCore(columnLayerSame, columnLayer, textHeight, useSelectedGeometry, gridLayer, dimLayer, bubbleLayer, unitsSuffix, incrementalDimensioning);
            }, "Create Center Line Plan");
        }

        private static void Chat_OnCenterLineOptionsChosenCore(string columnLayerSame, string columnLayer, double textHeight, bool useSelectedGeometry, string gridLayer, string dimLayer, string bubbleLayer, string unitsSuffix, bool incrementalDimensioning)
        {
            if (!FeatureAccessService.TryBeginTaskFeature("Create Center Line Plan"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            _chat?.AddBot("Creating center line plan with your settings.");
            AutoCadMainThread.Schedule(() => CommandHandler.CreateCenterLinePlanAsync(doc.Editor, doc.Database,
                columnLayerSame, columnLayer, textHeight, useSelectedGeometry, gridLayer, dimLayer, bubbleLayer,
                unitsSuffix, incrementalDimensioning, true, true,
                msg => _chat?.AddBot(msg)), "Create Center Line Plan");
        }

        private static void Chat_OnRoomDimensionsOptionsChosen(double textHeight, double offset, string unitsSuffix, bool useSelectedGeometry)
        {
            AutoCadMainThread.Schedule(() =>
            {
                Chat_OnRoomDimensionsOptionsChosenCore(textHeight, offset, unitsSuffix, useSelectedGeometry);
            }, "Add Room Dimensions");
        }

        private static void Chat_OnRoomDimensionsOptionsChosenCore(double textHeight, double offset, string unitsSuffix, bool useSelectedGeometry)
        {
            if (!FeatureAccessService.TryBeginTaskFeature("Add Room Dimensions"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            AutoCadMainThread.Schedule(() => RunRoomDimensionsWorkflowAsync(doc, textHeight, offset, unitsSuffix, useSelectedGeometry), "Add Room Dimensions");
        }

        private static void Chat_OnAreaOptionsChosen(double textHeight, string units)
        {
            AutoCadMainThread.Schedule(() =>
            {
                Chat_OnAreaOptionsChosenCore(textHeight, units);
            }, "Add Area");
        }

        private static void Chat_OnAreaOptionsChosenCore(double textHeight, string units)
        {
            if (!FeatureAccessService.TryBeginTaskFeature("Add Area"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            AutoCadMainThread.Schedule(() => RunAreaWorkflowAsync(doc, textHeight, units), "Add Area");
        }

        private static void Chat_OnRoomNamesOptionsChosen(double textHeight)
        {
            AutoCadMainThread.Schedule(() =>
            {
                Chat_OnRoomNamesOptionsChosenCore(textHeight);
            }, "Add Room Names");
        }

        private static void Chat_OnRoomNamesOptionsChosenCore(double textHeight)
        {
            if (!FeatureAccessService.TryBeginTaskFeature("Add Room Names"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }
            AutoCadMainThread.Schedule(() => RunRoomNamesWorkflowAsync(doc, textHeight), "Add Room Names");
        }

        /// <summary>
        /// Sections skip the credit check that the other option handlers make.
        /// </summary>
        private static void Chat_OnSectionOptionsChosen(double floorToFloor, double slabThickness)
        {
            AutoCadMainThread.Schedule(() =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                    return;
                }
                _chat?.AddBot("Generating section with your settings.");
                // The inner job awaits the generator with ConfigureAwait(false), so code after
                // that await may run off the main thread. Failures are reported to the chat and to
                // the AutoCAD command line.
                AutoCadMainThread.Schedule(async () =>
                {
                    try
                    {
                        // Generation needs the chat view, so when _chat is null nothing is
                        // generated.
                        if (_chat != null)
                        {
                            await SectionGenerator.GenerateAsync(doc.Editor, doc.Database, _chat, floorToFloor, slabThickness).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        AutoCadMainThread.ReportUnhandled(ex, "section");
                        _chat?.AddBot("Section generation failed: " + ex.GetBaseException().Message);
                        doc.Editor.WriteMessage($"\n[Lanretia] Section generation error: {ex}");
                    }
                }, "section");
            }, "section");
        }

        /// <summary>
        /// Falls back to a plain "Done." if reading preferences fails, so the closing reply is
        /// always shown.
        /// </summary>
        private static void ShowPrefsBanner()
        {
            try
            {
                var prefs = PreferencesService.GetProfile() ?? new UserProfile();
                string layer = string.IsNullOrWhiteSpace(prefs.PreferredLayer) ? "default" : prefs.PreferredLayer;
                // Saved units take priority; otherwise the drawing's INSUNITS value is used.
                string units = !string.IsNullOrWhiteSpace(prefs.Units) ? prefs.Units : GetAcadUnitsOrDefault();
                _chat?.AddBot("Done. (Layer: " + layer + ", Units: " + units + ")");
            }
            catch
            {
                _chat?.AddBot("Done.");
            }
        }

        private static string GetAcadUnitsOrDefault()
        {
            try
            {
                // INSUNITS codes 1 through 7 map to the names below. Any other code, a missing
                // value or a conversion error gives "unitless".
                var value = Application.GetSystemVariable("INSUNITS");
                if (value == null) return "unitless";
                int code = Convert.ToInt32(value);
                switch (code)
                {
                    case 1: return "inches";
                    case 2: return "feet";
                    case 3: return "miles";
                    case 4: return "mm";
                    case 5: return "cm";
                    case 6: return "m";
                    case 7: return "km";
                    default: return "unitless";
                }
            }
            catch
            {
                return "unitless";
            }
        }

        /// <summary>
        /// The first double-quoted span wins; otherwise the last space-separated token is returned,
        /// but only when there are at least two tokens. For example, 'open "C:\a b.png"' gives C:\a
        /// b.png, "open C:\x.png" gives C:\x.png, and a single word gives an empty string.
        /// </summary>
        private static string ExtractQuotedOrRawPath(string input)
        {
            try
            {
                int first = input.IndexOf('"');
                if (first >= 0)
                {
                    int second = input.IndexOf('"', first + 1);
                    if (second > first)
                    {
                        return input.Substring(first + 1, second - first - 1);
                    }
                }
                var parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    return parts.Last();
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>Drops the open-ended agent task for the current transcript thread only.</summary>
        private static void ClearOpenAgentTask()
        {
            var t = AgentThread();
            if (t == null) return;
            lock (t.Sync)
            {
                t.OpenAgentTaskId = null;
                t.AgentConversation.Clear();
                t.PendingWallHandles = null;
            }
            _sessions?.PersistThread(t);
        }

        /// <summary>
        /// Matches only at the start of the trimmed text, so "cancel the door" cancels while
        /// "please cancel" does not.
        /// </summary>
        private static bool IsAgentCancel(string text)
        {
            var s = (text ?? "").Trim();
            return Regex.IsMatch(s, @"^(cancel|stop|never mind|nevermind)\b", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Any delete, move, query or selection word counts, so "add a wall to these" is treated as
        /// an edit and not as a create.
        /// </summary>
        private static bool LooksLikeAgentEditOrQuery(string text)
        {
            var t = text ?? "";
            if (Regex.IsMatch(t, @"\b(delete|erase|remove|move|shift|nudge|query|count)\b",
                    RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(t, @"\bhow many\b", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(t, @"\b(these|selection|selected)\b", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(t, @"\bdescribe\b.*\b(selection|these|selected|entities)\b",
                    RegexOptions.IgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A message that names a plan element to draw (door/room/column/...) without
        /// an explicit "create" verb, e.g. "door to the foyer" or "a room here". Routed
        /// through the assistant, which confirms the entity and task before drawing.
        /// </summary>
        private static bool LooksLikePlanElement(string text)
        {
            var t = text ?? "";
            bool hasEntity = Regex.IsMatch(t,
                @"\b(walls?|doors?|windows?|columns?|rooms?|grids?|dimensions?|dimension)\b",
                RegexOptions.IgnoreCase);
            bool hasAction = Regex.IsMatch(t,
                @"\b(create|draw|place)\b|\badd\s+(a|an|the|new)\b", RegexOptions.IgnoreCase)
                || IntentParser.IsTargetedAdd(t);
            // Both parts are required, so a bare "walls" or "draw" alone does not match.
            return hasEntity && hasAction;
        }

        /// <summary>Honest reply for a request to draw an element we don't have (yet).</summary>
        internal static string UnsupportedCreateMessage(string text)
        {
            // Takes the first word after the verb and skips an article. For example, "add a bench"
            // gives "bench" and then "benches"; "draw a fox" gives "foxes"; a word that already
            // ends in s is left as it is.
            var m = Regex.Match(text ?? "",
                @"\b(?:create|draw|place|add)\s+(?:(?:a|an|the|new|some)\s+)?([a-z][a-z\-]*)",
                RegexOptions.IgnoreCase);
            var noun = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
            if (noun.Length > 0 && !noun.EndsWith("s", StringComparison.Ordinal))
            {
                noun += Regex.IsMatch(noun, "(sh|ch|x|z)$") ? "es" : "s";
            }
            return (noun.Length > 0 ? "I can't draw " + noun + " yet. " : "I can't draw that yet. ")
                + "I can draw walls, doors, windows, columns, rooms, grids, and dimensions, "
                + "and select entities to query, delete, or move them.";
        }

        /// <summary>
        /// Edit or query wording is checked first and always wins over create verbs.
        /// </summary>
        private static bool LooksLikeCreateRequest(string text)
        {
            // "Add a wall to these" / "draw a room over there" must not enter create mode.
            if (LooksLikeAgentEditOrQuery(text)) return false;
            var t = text ?? "";
            return Regex.IsMatch(t, @"\b(create|draw|place)\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(t, @"\badd\s+(a|an|the|new)\b", RegexOptions.IgnoreCase)
                || IntentParser.IsTargetedAdd(t);
        }
        /// <summary>
        /// Appends to the per-thread model conversation and trims it under the thread lock, then
        /// persists the thread. Blank content is ignored.
        /// </summary>
        private static void RememberAgentTurn(string role, string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return;
            var t = AgentThread();
            if (t == null) return;
            lock (t.Sync)
            {
                t.AgentConversation.Add(new Dictionary<string, string>
                {
                    ["role"] = role,
                    ["content"] = content.Trim()
                });
                t.TrimAgentConversation();
            }
            _sessions?.PersistThread(t);
        }

        /// <summary>
        /// One agent turn. The credit and drawing checks come first, then making sure a task is
        /// open, extraction, validation, spatial handling, and finally either interactive creation
        /// or a follow-up question.
        /// </summary>
        private static async Task RunAgentTurnAsync(string text, bool continuation)
        {
            if (!FeatureAccessService.TryBeginTaskFeature("open-ended plan design"))
            {
                _chat?.AddBot("Trial credits are low. Open the Upgrade tab to get more credits and continue.");
                return;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                return;
            }

            // Make sure a task is open before asking the model. A fresh open
            // create request gets its task pre-picked deterministically so the
            // model isn't left to guess which draw task to run; the task is
            // re-inferred again once its extracted schema arrives below.
            if (!continuation)
            {
                // Pre-picking a task only happens on a fresh request; a continuation keeps the
                // task already open.
                var task = TaskKindAgent.InferTaskId(text);
                if (task != null)
                {
                    var def = TaskManifest.Agent.FirstOrDefault(d => d.TaskId == task);
                    var target = def != null ? def.Kind : AgentTaskKind.Wall;
                    IntentParser.TryPreSpecify(text, target);
                    _openAgentTaskId = task;
                }
            }
            if (_openAgentTaskId == null)
            {
                // No task has been pre-clicked: show the painted buttons and
                // reply with a simple "click one" message instead of firing
                // the AI turn (which could try to pick a task name as text).
                RunOnChatUi(() => _chat?.ShowMainFlowButtons(false));
                _chat?.AddBot("Click a button below to start. Each tool opens its own panel with options; I only switch to that tool's panel when you flip to its tab.");
                _chat?.SetStatus("Ready.");
                return;
            }

            // Pending wall handles are only sent on a continuation, so they are read before the
            // clear below.
            var continuationHandles = continuation ? _pendingWallHandles : null;
            // Clear any pending task from a prior turn: ask_user returns false (and
            // no new handles), which would otherwise leave the stale pending in place
            // and overwrite _openAgentTaskId with that wrong task.
            _pendingWallHandles = null;

            // Image-grounded chat (or a pinned dropped image) describes the image
            // for spatial/markup tasks; wall unions need Wall tools instead —
            // infer the task first, then only send the image for spatial tasks.
            string image = null;
            // The text's own task takes precedence over the open one when deciding whether to
            // attach the image.
            string effectiveTask = TaskKindAgent.InferTaskId(text) ?? _openAgentTaskId;
            if (TaskKindAgent.IsSpatialTaskId(effectiveTask))
            {
                image = _lastImagePath;
                if (image != null)
                {
                    // One-shot: clear the capture before the (slow) network turn so a
                    // lingering clipboard preview isn't reused by later messages.
                    _lastImagePath = null;
                    _chat?.ClearAttachment();
                }
            }

            var schema = await DrawingAgent.ExtractAsync(text, _openAgentTaskId, image, continuationHandles, AgentThread()?.AgentConversation);
            if (schema == null)
            {
                // Vision model offline: fall back to grounded chat for spatial tasks.
                if (image != null)
                {
                    bool isLocal;
                    try
                    {
                        isLocal = await OpenAiClient.IsLocalServerAvailable();
                    }
                    catch
                    {
                        isLocal = false;
                    }
                    if (isLocal)
                    {
                        _chat?.AddBot("Vision model unavailable, falling back to grounded chat.");
                        // Deliberately not awaited; the grounded reply streams on its own and this
                        // turn ends here.
                        GroundedSpatialChatAsync(text, image);
                        return;
                    }
                }
                // A non-empty requirements message explains what is missing; otherwise a generic
                // retry reply is used.
                var missing = await OpenAiClient.MissingRequirementsMessageAsync(isImageRequest: image != null);
                if (!string.IsNullOrWhiteSpace(missing))
                {
                    _chat?.AddBot(missing);
                }
                else
                {
                    // Reachable but unusable (timeout, error, no key / budget): the
                    // failure detail is already in the chat; don't claim the outage
                    // is local or that nothing is running.
                    _chat?.AddBot("I couldn't get an answer from the model just now. Check the chat, then try again.");
                }
                return;
            }
            // The exchange is kept on the thread and sent with the next turn of this request.
            RememberAgentTurn("user", text);
            RememberAgentTurn("assistant", schema.AskUser?.Question ?? schema.VisibleMessage);
            if (!string.IsNullOrWhiteSpace(schema.Type) && schema.Type != "none")
            {
                // A schema that validates for a known type ends the turn with no further reply
                // here.
                var result = TaskKindAgent.Validate(schema);
                if (result.Ok)
                {
                    return;
                }
            }

            // Unrecognized editor task chosen by the model.
            if (string.Equals(_openAgentTaskId, "?", StringComparison.Ordinal) && schema.Type == "none")
            {
                _chat?.AddBot("That tool doesn't exist yet. I can turn a plan image into a drawing, or create a double-line plan, center-line plan, room names, areas, room dimensions, or a section.");
                _openAgentTaskId = null;
                _pendingWallHandles = null;
                _chat?.SetStatus("Ready.");
                return;
            }

            var inferred = TaskKindAgent.InferTaskId(text);
            if (string.IsNullOrWhiteSpace(schema.TaskId) && inferred != null)
            {
                schema.TaskId = inferred;
            }
            // If the model switched tasks during an open request, RepairContinuationTaskId decides
            // which id to keep.
            if (_openAgentTaskId != null && !string.Equals(schema.TaskId, _openAgentTaskId, StringComparison.Ordinal))
            {
                schema.TaskId = TaskKindAgent.RepairContinuationTaskId(text, schema.TaskId, _openAgentTaskId);
            }

            // Spatial tasks are finished by TryHandle, so the open request and the pending handles
            // are both cleared.
            if (AgentSpatialTask.TryHandle(schema, doc.Editor))
            {
                _pendingWallHandles = null;
                _openAgentTaskId = null;
                return;
            }

            bool wantsDoorPlacement = string.Equals(schema.TaskId, "door_placement", StringComparison.OrdinalIgnoreCase);
            bool wantsWindowPlacement = string.Equals(schema.TaskId, "window_placement", StringComparison.OrdinalIgnoreCase);
            var taskDef = TaskManifest.Agent.FirstOrDefault(d => d.TaskId == schema.TaskId);
            var isEditorTask = taskDef != null || wantsDoorPlacement || wantsWindowPlacement;
            // Creation starts only when there is no pending question and the task id names a
            // manifest task or a door or window placement.
            var enterCreateMode = schema.AskUser == null
                                  && !string.IsNullOrWhiteSpace(schema.TaskId)
                                  && isEditorTask;

            if (enterCreateMode)
            {
                var describeBack = DescribeBackCommand.TryExtract(text);
                var message = schema.VisibleMessage;
                if (!string.IsNullOrWhiteSpace(describeBack))
                {
                    message = (message + " " + DescribeBackCommand.BuildDescribeIntro()).TrimStart();
                }
                _chat?.AddBot(message);

                // Values are copied into locals so the scheduled job does not read schema fields
                // after this method has gone on.
                var captured = text;
                var task = schema.TaskId;
                var doorOver = schema.DoorOver;
                var windowOver = schema.WindowOver;

                AutoCadMainThread.Schedule(() =>
                {
                    if (wantsDoorPlacement)
                    {
                        // Door and window placement are started and not awaited; the job reports
                        // completion at once.
                        CommandHandler.CreateDoorInteractiveAsync(doc.Editor, doc.Database, text: captured);
                        return Task.CompletedTask;
                    }
                    if (wantsWindowPlacement)
                    {
                        CommandHandler.CreateWindowInteractiveAsync(doc.Editor, doc.Database, text: captured);
                        return Task.CompletedTask;
                    }

                    CommandHandler.CreateWallsInteractive(doc.Editor, doc.Database,
                        text: captured, taskId: task,
                        doorOver: doorOver,
                        windowOver: windowOver,
                        onResult: (res, ctx) =>
                        {
                            // Success closes the request. Failure keeps it open with the context's
                            // task and any walls already picked, so the next message continues
                            // from there.
                            if (res.Success)
                            {
                                // Selection is captured.
                                _openAgentTaskId = null;
                                _pendingWallHandles = null;
                            }
                            else
                            {
                                _openAgentTaskId = ctx?.TaskId ?? task;
                                _pendingWallHandles = (ctx?.ExistingWallHandles != null && ctx.ExistingWallHandles.Count > 0)
                                    ? new List<string>(ctx.ExistingWallHandles)
                                    : null;
                            }
                        });
                    return Task.CompletedTask;
                }, "Create (continue)");
            }
            else
            {
                // A question keeps the model's task open so the user's answer arrives as a
                // continuation.
                if (schema.AskUser != null)
                {
                    _openAgentTaskId = schema.TaskId;
                    _pendingWallHandles = null;
                }
                else
                {
                    // A remark reply (no task to draw): don't leave an unrelated
                    // open-ended agent task waiting behind it.
                    ClearOpenAgentTask();
                }
                var displayQuestion = (schema.AskUser != null && !string.IsNullOrWhiteSpace(schema.AskUser.Question))
                    ? schema.AskUser.Question
                    : schema.VisibleMessage;
                var describeBackQ = DescribeBackCommand.TryExtract(text);
                if (!string.IsNullOrWhiteSpace(describeBackQ))
                {
                    displayQuestion = (displayQuestion + " " + DescribeBackCommand.BuildDescribeIntro()).TrimStart();
                }
                _chat?.AddBot(displayQuestion);

                // Flashing the highlight is scheduled on the main thread, because the editor is
                // only touched there.
                if (schema.AskUser != null
                    && !string.IsNullOrWhiteSpace(schema.AskUser.ArchitecturalReason))
                {
                    var reason = schema.AskUser.ArchitecturalReason;
                    var key = TaskManifest.CanonicalTaskId(schema.TaskId);
                    AutoCadMainThread.Schedule(() =>
                    {
                        HighlightStage.Flash(doc.Editor, key, reason);
                        return Task.CompletedTask;
                    }, "Highlight");
                }
            }
        }
    }
}
