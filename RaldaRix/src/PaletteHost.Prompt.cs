/*
 * Handles one chat prompt from the palette: after empty-text, keyword and authentication gates, it
 * parses the text into an intent and dispatches on the intent's runtime type. Workflow intents
 * clear any open agent task and run their own executor. Free-form fallback text goes either to the
 * agent loop (when a task is open or the text reads as an edit, query or plan element) or to a
 * streamed question-and-answer call, and help topics use the same streamed path. Other intents run
 * as an editor command. Streamed replies follow one pattern: begin a placeholder, push partial
 * text into it by id, then complete or fail it, after which usage and estimated time saved are
 * updated in UsageTracker and mirrored into the chat panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RaldaRix.Models;
using RaldaRix.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.AutoCAD.Windows;
using System.Windows.Media;
using WinMediaColor = System.Windows.Media.Color;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// The method is async void, so callers cannot await it or observe its exceptions; the
        /// outer catch is the only place errors surface.
        /// </summary>
        private static async void OnPrompt(string text)
        {
            // The reply scope is disposed at the end of the method body, after every await has
            // finished, because `using var` lasts to the end of the enclosing block.
            using var _activeReplyScope = EnterActiveReplyScope();
            // Declared outside the try so the catch can echo the exception to the editor; it stays
            // null if the failure happens before the active document is read.
            Editor? ed = null;
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                // The user turn is persisted before any gate, so blocked, unauthenticated or
                // unparseable prompts are still recorded.
                EnsureUserTurnPersisted(text);
                // Block image/video generation keywords
                string lower = text.ToLowerInvariant();
                if (lower.Contains("generate image") || lower.Contains("create image") || lower.Contains("make video") || lower.Contains("create video") ||
                    lower.Contains("dalle") || lower.Contains("midjourney") || lower.Contains("stable diffusion") || lower.Contains("text to image") || lower.Contains("text-to-image") || lower.Contains("text to video") || lower.Contains("text-to-video"))
                {
                    _chat?.AddBot("Image and video generation is not supported for your current plan.");
                    // A blocked prompt still counts as one query, and a tracker failure is
                    // swallowed so the refusal message stands.
                    try { UsageTracker.Instance.AddQuery(1); } catch { }
                    return;
                }
                // Delivery is marked only after the block check, so blocked prompts are never
                // marked delivered.
                _chat?.MarkLastUserMessageDelivered();
                // The JSON line is built by hand; only the user text passes through Telemetry.Esc,
                // and the timestamp and session id are inserted as they are.
                Telemetry.LogRaw("{\"ts\":\"" + Telemetry.NowIso() + "\",\"session\":\"" + Telemetry.SessionId + "\",\"event\":\"user_message\",\"text\":\"" + Telemetry.Esc(text) + "\"}");
                // Exact phrase after trimming, compared case-insensitively; it issues UNDO with
                // argument "1" and skips authentication and intent parsing.
                if (text.Trim().Equals("undo last agent step", StringComparison.OrdinalIgnoreCase))
                {
                    CursorSimulator.Run("UNDO", "1");
                    _chat?.AddBot("Undid the most recent step.");
                    return;
                }
                // Panel requests are handled before the active-document check, so they work with
                // no drawing open.
                if (TryOpenTaskFeatureOptionsPanel(text))
                    return;
                // The active document is read through AutoCadMainThread.Run; a null result means
                // no drawing window is active.
                var doc = AutoCadMainThread.Run(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                ed = doc?.Editor;
                if (doc == null || ed == null)
                {
                    _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                    return;
                }
                // Sketch to Drawing menu command → open dialog, then follow metadata prompt flow.
                if (!string.IsNullOrWhiteSpace(text) && text.Trim().Equals("Sketch to Drawing", StringComparison.OrdinalIgnoreCase))
                {
                    // Checked only after the exact menu text matches, and under its own feature
                    // label rather than the general "AI Chat" check below.
                    if (!AuthenticationService.RequireAuthenticationCached("Sketch to Drawing"))
                    {
                        _chat?.AddBot("Sign in to continue using Sketch to Drawing.");
                        return;
                    }
                    // Only one file can be chosen; the default filter shows images and PDFs, while
                    // "All files" still lets other types through.
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "Select an image or PDF",
                        Filter = "Supported files|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.pdf|All files|*.*",
                        Multiselect = false
                    };
                    var ok = dlg.ShowDialog();
                    // ShowDialog returns a nullable bool, so only an explicit true counts, and
                    // File.Exists rejects a name that is not on disk.
                    if (ok == true && File.Exists(dlg.FileName))
                    {
                        // The chat is primed for vectorization first; the file then goes through
                        // the same handler as a drag-and-drop.
                        _chat?.PrepareVectorizeFile(dlg.FileName);
                        HandleDroppedFiles(new[] { dlg.FileName });
                    }
                    else
                    {
                        _chat?.AddBot("No file selected. Please choose a new image or PDF to continue.");
                    }
                    return;
                }
                // Every prompt that reaches this point, whatever intent it parses to, needs a
                // cached sign-in.
                if (!AuthenticationService.RequireAuthenticationCached("AI Chat"))
                {
                    _chat?.AddBot("Please sign in to use AI features.");
                    return;
                }
                IIntent intent;
                // Parser exceptions become a chat message carrying the parser's own text instead
                // of reaching the outer catch.
                try { intent = IntentParser.Parse(text); }
                catch (Exception pe)
                {
                    _chat?.AddBot($"Could not interpret that request: {pe.Message}");
                    return;
                }
                Telemetry.LogRaw("{\"ts\":\"" + Telemetry.NowIso() + "\",\"session\":\"" + Telemetry.SessionId + "\",\"event\":\"intent\",\"type\":\"" + intent.GetType().Name + "\"}");
                switch (intent)
                {
                    // Matches only a vectorize intent without a path; one that carries a path
                    // matches none of the typed cases and falls to the default branch.
                    case VectorizeIntent v when string.IsNullOrEmpty(v.FilePath):
                        // Falls back to the last dropped file, which must still exist on disk.
                        if (!string.IsNullOrEmpty(_lastImagePath) && File.Exists(_lastImagePath))
                        {
                            _chat?.AddBot("Vectorizing last dropped file.");
                            if (_lastImagePath != null)
                            {
                                // Uses the panel's selected model, or the literal tag when the
                                // panel is absent or returns null.
                                var vectorizeModelTag = _chat?.GetSelectedModel() ?? "lanretia_1_0";
                                await VectorizeAndRenderAsync(_lastImagePath!, 0.6, GetCurrentLayerName(), 0, vectorizeModelTag);
                            }
                        }
                        else
                        {
                            _chat?.AddBot("Drop a sketch/image/PDF or type: `vectorize /path/to/file`");
                        }
                        break;
                    // Each workflow case drops any open agent task before running its executor.
                    case WorkflowCenterLineIntent workflowCl:
                        ClearOpenAgentTask();
                        // With ConfigureAwait(false), the rest of the method, including disposal
                        // of the reply scope, may resume off the calling thread.
                        await ExecuteWorkflowCenterLineAsync(workflowCl).ConfigureAwait(false);
                        break;
                    case WorkflowDoubleLineIntent workflowDl:
                        ClearOpenAgentTask();
                        await ExecuteWorkflowDoubleLineAsync(workflowDl).ConfigureAwait(false);
                        break;
                    case WorkflowRoomNamesIntent workflowRooms:
                        ClearOpenAgentTask();
                        await ExecuteWorkflowRoomNamesAsync(workflowRooms).ConfigureAwait(false);
                        break;
                    case WorkflowAreaIntent workflowArea:
                        ClearOpenAgentTask();
                        await ExecuteWorkflowAreaAsync(workflowArea).ConfigureAwait(false);
                        break;
                    case WorkflowRoomDimensionsIntent workflowRoomDims:
                        ClearOpenAgentTask();
                        await ExecuteWorkflowRoomDimensionsAsync(workflowRoomDims).ConfigureAwait(false);
                        break;
                    case FallbackIntent fb:
                        // Assigned before the lambda below captures it; it receives a real id only
                        // once a placeholder has started.
                        int fbStreamingReplyId = 0;
                        // A cancel phrase ends any open task and never reaches the model.
                        if (IsAgentCancel(fb.Original))
                        {
                            ClearOpenAgentTask(); 
                            _chat?.AddBot("Cancelled."); 
                            break; 
                        }
                        // An open agent task is inferred from a non-blank task id.
                        var hasOpenTask = !string.IsNullOrWhiteSpace(_openAgentTaskId);
                        // Without an open task, a creation request is refused unless it names a
                        // plan element; a create request that does name one goes on to the agent
                        // below.
                        if (!hasOpenTask && LooksLikeCreateRequest(fb.Original) && !LooksLikePlanElement(fb.Original))
                        {
                            _chat?.AddBot(UnsupportedCreateMessage(fb.Original));
                            break;
                        }
                        // The agent handles continuations and texts that read as an edit, query or
                        // plan element; the flag tells it whether this turn continues an open
                        // task.
                        if (hasOpenTask || LooksLikeAgentEditOrQuery(fb.Original) || LooksLikePlanElement(fb.Original))
                        {
                            // The online check comes after routing so the offline message can name
                            // drawing edits specifically.
                            if (!IsOnline())
                            {
                                _chat?.AddBot("You appear to be offline. Drawing edits require internet.");
                                break;
                            }
                            await RunAgentTurnAsync(fb.Original, hasOpenTask).ConfigureAwait(false);
                            break;
                        }
                        // Plain question-and-answer path; the query is counted before the online
                        // check, so offline attempts are still counted.
                        var modelTag = ResolveSelectedModelTag(_chat?.GetSelectedModel() ?? "gpt_5");
                        UsageTracker.Instance.AddQuery(1);
                        if (!IsOnline())
                        {
                            _chat?.AddBot("You appear to be offline. Q&A requires internet.");
                            break;
                        }
                        // The returned id is what the streaming callback, completion and failure
                        // calls use to address the same chat bubble.
                        fbStreamingReplyId = BeginStreamingReply("Thinking");
                        // The stopwatch spans the whole streamed exchange, including completion,
                        // and feeds the time-saved estimate.
                        using (var sw = StopwatchScope.Start("qa_simple"))
                        {
                            string? fin = null;
                            try
                            {
                                var reply = await Ai.SendToFoundationalModelStreamAsync(
                                        fb.Original,
                                        modelTag,
                                        partial =>
                                        {
                                            // Blank partials are skipped, so the placeholder keeps
                                            // its last visible text.
                                            if (!string.IsNullOrWhiteSpace(partial))
                                                _chat?.UpdateBotStreamingMessage(fbStreamingReplyId, partial, false);
                                        },
                                        default,
                                        CurrentTranscriptKey());
                                // On failure the placeholder becomes an error message, and break
                                // leaves the switch, skipping the time-saved estimate; the
                                // stopwatch scope is still disposed.
                                if (!reply.Success)
                                {
                                    FailStreamingReply(fbStreamingReplyId, AiClient.FormatUserChatError(reply.Message));
                                    break;
                                }
                                // A null message becomes an empty string, giving an answer_length
                                // of 0.
                                fin = reply.Message ?? string.Empty;
                                await CompleteStreamingReplyAsync(fbStreamingReplyId, fin);
                            }
                            catch (Exception aiEx)
                            {
                                FailStreamingReply(fbStreamingReplyId, AiClient.FormatUserChatError(aiEx.Message));
                                break;
                            }
                            var dt = sw.Elapsed.TotalSeconds;
                            var meta = new Dictionary<string, object>
                            {
                                ["question_length"] = fb.Original?.Length ?? 0,
                                ["answer_length"] = fin?.Length ?? 0
                            };
                            // Only a positive estimate is recorded; the panel then shows the
                            // running total read back from the tracker, not just this increment.
                            var savedQa = await Ai.EstimateTimeSavedAsync("qa_simple", dt, meta);
                            if (savedQa > 0)
                            {
                                UsageTracker.Instance.AddTimeSaved(TimeSpan.FromSeconds(savedQa));
                                var updated = UsageTracker.Instance.Current;
                                _chat?.SetTimeSaved(TimeSpan.FromSeconds(updated.TotalSecondsSaved));
                            }
                        }
                        break;
                    // Same streamed flow as the fallback question path, but the question is the
                    // help topic, or a generic question when the topic is null.
                    case HelpIntent hi:
                        int helpStreamingReplyId = 0;
                        var helpModelTag = ResolveSelectedModelTag(_chat?.GetSelectedModel() ?? "gpt_5");
                        UsageTracker.Instance.AddQuery(1);
                        if (!IsOnline())
                        {
                            _chat?.AddBot("You appear to be offline. Q&A requires internet.");
                            break;
                        }
                        helpStreamingReplyId = BeginStreamingReply("Thinking");
                        using (var sw = StopwatchScope.Start("qa_simple"))
                        {
                            var helpQuestion = hi.Topic ?? "What can you do?";
                            string? fin = null;
                            try
                            {
                                var reply = await Ai.SendToFoundationalModelStreamAsync(
                                        helpQuestion,
                                        helpModelTag,
                                        partial =>
                                        {
                                            if (!string.IsNullOrWhiteSpace(partial))
                                                _chat?.UpdateBotStreamingMessage(helpStreamingReplyId, partial, false);
                                        },
                                        default,
                                        CurrentTranscriptKey());
                                if (!reply.Success)
                                {
                                    FailStreamingReply(helpStreamingReplyId, AiClient.FormatUserChatError(reply.Message));
                                    break;
                                }
                                fin = reply.Message ?? string.Empty;
                                await CompleteStreamingReplyAsync(helpStreamingReplyId, fin);
                            }
                            catch (Exception aiEx)
                            {
                                FailStreamingReply(helpStreamingReplyId, AiClient.FormatUserChatError(aiEx.Message));
                                break;
                            }
                            var dt = sw.Elapsed.TotalSeconds;
                            var meta = new Dictionary<string, object>
                            {
                                ["question_length"] = helpQuestion?.Length ?? 0,
                                ["answer_length"] = fin?.Length ?? 0
                            };
                            var savedQa = await Ai.EstimateTimeSavedAsync("qa_simple", dt, meta);
                            if (savedQa > 0)
                            {
                                UsageTracker.Instance.AddTimeSaved(TimeSpan.FromSeconds(savedQa));
                                var updated = UsageTracker.Instance.Current;
                                _chat?.SetTimeSaved(TimeSpan.FromSeconds(updated.TotalSecondsSaved));
                            }
                        }
                        break;
                    default:
                        // Any remaining intent is counted as a task and run as an editor command
                        // built from the intent.
                        UsageTracker.Instance.AddTask(1);
                        _chat?.AddBot("Executing command.");
                        var action = AdaptToServiceAction(intent);
                        using (var sw = StopwatchScope.Start("vectorize_image"))
                        {
                            // The command runs inside Task.Run, so it executes on a pool thread
                            // while this method awaits.
                            await Task.Run(() => CursorSimulator.Run(action.Name, action.Args));
                            // Time saved is the looked-up estimate minus whole elapsed seconds,
                            // floored at zero: with the default 420 and a 100.7 s run, the cast
                            // truncates to 100 and 320 s is added, while a run longer than the
                            // estimate adds nothing.
                            var est = TimeEstimates.GetSeconds("vectorize_image", 420);
                            var savedSeconds = Math.Max(0, est - (int)sw.Elapsed.TotalSeconds);
                            if (savedSeconds > 0)
                            {
                                UsageTracker.Instance.AddTimeSaved(TimeSpan.FromSeconds(savedSeconds));
                                var updated = UsageTracker.Instance.Current;
                                _chat?.SetTimeSaved(TimeSpan.FromSeconds(updated.TotalSecondsSaved));
                            }
                        }
                        // A failing regen is ignored so a finished command is not reported as an
                        // error.
                        try { ed.Regen(); } catch { }
                        ShowPrefsBanner();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reports the exception, shows its innermost message in chat, and writes the full
                // exception text to the command line when an editor was obtained; a failing write
                // is ignored.
                AutoCadMainThread.ReportUnhandled(ex, "chat");
                _chat?.AddBot("Error: " + ex.GetBaseException().Message);
                try { ed?.WriteMessage($"\n[Lanretia] {ex}"); } catch { }
            }
        }
    }
}
