/*
 * Chat input, dropped files and the room-dimension command are handled here, all reporting back
 * through the shared static _chat panel. A chat message opens a streaming reply slot, and partial
 * model output flows into that slot before the final text or an error replaces it. A dropped file
 * is recorded in _lastImagePath and _pendingFilePath, and then the vectorize options panel is
 * shown. The room-dimension workflow saves its settings, collects geometry and calls the cloud
 * API, retrying once after a session refresh. It then draws the returned dimensions on the AutoCAD
 * main thread and records usage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RaldaRix.Models;
using RaldaRix.Services;
using RaldaRix.Ui;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>
        /// Declared async void, so callers cannot await it or observe failures; every exception has
        /// to be caught inside, which is why both an outer and an inner try exist.
        /// </summary>
        private static async void SendChatMessage(string message)
        {
            // Declared outside the try so the outer catch can still write the exception to the
            // command line once an editor was found.
            Editor ed = null;
            try
            {
                // StreamingReply holds the streaming reply id and supplies the OnPartial callback
                // handed to the model call, so chunks that arrive during the await reach that same reply.
                var reply = new StreamingReply();
                Document doc = Application.DocumentManager.MdiActiveDocument;
                ed = doc?.Editor;
                if (doc == null || ed == null)
                {
                    _chat?.AddBot("No active drawing. Open or activate a drawing window, then try again.");
                    return;
                }
                // Marked as delivered only after the drawing check passes, so a message sent with
                // no active drawing never gets the delivered mark.
                _chat?.MarkLastUserMessageDelivered();
                // The JSON is built by string concatenation; only the user message goes through
                // Telemetry.Esc, and the other values are inserted as they are.
                Telemetry.LogRaw("{\"ts\":\"" + Telemetry.NowIso() + "\",\"session\":\"" + Telemetry.SessionId + "\",\"event\":\"model_change\",\"model\":\"auto\",\"message\":\"" + Telemetry.Esc(message) + "\"}");
                string model = "auto";
                // The id is assigned before the await, so any OnPartial chunk arriving during the
                // model call updates this placeholder instead of creating a new message.
                reply.streamingReplyId = BeginStreamingReply("Thinking");
                try
                {
                    ModelReply result = await Ai.SendToFoundationalModelStreamAsync(message, model, reply.OnPartial, default, CurrentTranscriptKey());
                    // A failed call and a successful call with an empty message are treated alike;
                    // a null message falls back to a generic text before formatting.
                    if (!result.Success || string.IsNullOrEmpty(result.Message))
                    {
                        FailStreamingReply(reply.streamingReplyId, AiClient.FormatUserChatError(result.Message ?? "Failed to get response from selected model"));
                    }
                    else
                    {
                        // With a live chat and a valid id, the final text replaces the streamed
                        // content in one update flagged true, and busy is cleared here. Otherwise
                        // CompleteStreamingReplyAsync takes over, and it clears busy in its
                        // finally block.
                        if (_chat != null && reply.streamingReplyId >= 0)
                        {
                            _chat.UpdateBotStreamingMessage(reply.streamingReplyId, result.Message, true);
                            _chat.SetAssistantBusy(false);
                        }
                        else
                        {
                            await CompleteStreamingReplyAsync(reply.streamingReplyId, result.Message);
                        }
                        // Usage counting and the credit alert each sit in their own empty catch,
                        // so a bookkeeping failure cannot turn an answer already shown into an
                        // error.
                        try
                        {
                            UsageTracker.Instance.AddQuery(1);
                        }
                        catch
                        {
                        }
                        try
                        {
                            // A null Usage or CreditAlert becomes an empty string, so only an
                            // alert of "low" in any letter case shows the warning.
                            if (string.Equals(result.Usage?.CreditAlert ?? string.Empty, "low", StringComparison.OrdinalIgnoreCase))
                            {
                                _chat?.AddBot("Low credits. Click Upgrade to view pricing and get 200,000 credits. Each task costs 600 credits and agent chat costs 1000 credits.");
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors from the model call or from completing the reply are written into the
                    // existing reply slot rather than added as a separate message.
                    FailStreamingReply(reply.streamingReplyId, AiClient.FormatUserChatError(exception.Message));
                }
            }
            catch (Exception exception)
            {
                // Reached only for failures outside the inner try, such as telemetry or
                // BeginStreamingReply throwing; the full exception text goes to the command line,
                // not only its message.
                _chat?.AddBot(AiClient.FormatUserChatError(exception.Message));
                try
                {
                    ed?.WriteMessage(string.Format("\n[Lanretia] {0}", exception));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// With a valid id (0 or more), the text is streamed into the existing message, and a null
        /// text becomes empty. Otherwise the text is added as a new message, unless it is blank.
        /// The finally block clears busy even if streaming throws, and the exception still reaches
        /// the caller.
        /// </summary>
        private static async Task CompleteStreamingReplyAsync(int messageId, string text)
        {
            try
            {
                if (_chat != null && messageId >= 0)
                {
                    await _chat.StreamBotMessageAsync(messageId, text ?? string.Empty);
                }
                else if (!string.IsNullOrWhiteSpace(text))
                {
                    _chat?.AddBot(text);
                }
            }
            finally
            {
                _chat?.SetAssistantBusy(false);
            }
        }

        /// <summary>
        /// The reply scope wraps the whole body, so it is disposed on every exit, including the
        /// early returns for no paths, no drawing or no existing file.
        /// </summary>
        private static async void HandleDroppedFiles(string[] paths)
        {
            using (EnterActiveReplyScope())
            {
                if (paths == null || paths.Length == 0)
                {
                    return;
                }
                Editor ed = null;
                try
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    ed = doc?.Editor;
                    if (doc == null || ed == null)
                    {
                        _chat?.AddBot("No active drawing. Open a drawing before importing files.");
                        return;
                    }
                    // Only the first path that exists on disk is used. For example, with a missing
                    // "a.png" followed by an existing "b.pdf" and "c.dwg", "b.pdf" is chosen and
                    // "c.dwg" is ignored.
                    string filePath = paths.FirstOrDefault(p => File.Exists(p));
                    if (filePath == null)
                    {
                        _chat?.AddBot("No valid files found.");
                        return;
                    }
                    _lastImagePath = filePath;
                    EnsureImageTurnPersisted(filePath);
                    _chat?.AddBot("Received file: " + Path.GetFileName(filePath) + ". Choose vectorize options.");
                    // Stored before the panel is shown, so the path is already in place when the
                    // panel appears.
                    _pendingFilePath = filePath;
                    // Shown through RunOnChatUi rather than called directly, which hands the panel
                    // call to the chat UI dispatcher.
                    RunOnChatUi(() => _chat?.ShowVectorizeOptionsPanel());
                    ed.Regen();
                }
                catch (Exception exception)
                {
                    _chat?.AddBot("Import failed: " + exception.Message);
                    try
                    {
                        ed?.WriteMessage(string.Format("\n[Lanretia] {0}", exception));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// doc is dereferenced without a null check, so callers must pass an open document. Text
        /// height, offset, units and the selection flag are both saved as preferences and sent
        /// unchanged to the API.
        /// </summary>
        private static async Task RunRoomDimensionsWorkflowAsync(Document doc, double textHeight, double offset, string unitsSuffix, bool useSelectedGeometry)
        {
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            // A whitespace-only suffix is normalised to empty, so "  " is both stored and sent as
            // "".
            if (string.IsNullOrWhiteSpace(unitsSuffix))
            {
                unitsSuffix = "";
            }
            // Invariant culture keeps the decimal point fixed, so 2.5 is stored as "2.5" on any
            // locale. The settings are saved before geometry collection, so they persist even if a
            // later step fails.
            PreferencesService.SetKv("room_dim_text_height", textHeight.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("room_dim_offset", offset.ToString(CultureInfo.InvariantCulture));
            PreferencesService.SetKv("room_dim_units", unitsSuffix);
            PreferencesService.SetKv("room_dim_use_selected_geometry", (useSelectedGeometry ? "true" : "false"));
            _chat?.AddBot("Collecting geometry...");
            List<ServerEntity> entities;
            try
            {
                entities = CommandHandler.CollectRoomDimensionsGeometryForApi(ed, db, useSelectedGeometry);
            }
            catch (Exception exception)
            {
                _chat?.AddBot("Failed to collect geometry: " + exception.Message);
                return;
            }
            if (entities.Count == 0)
            {
                _chat?.AddBot("No supported geometry found. Please select the plan geometry and try again.");
                return;
            }
            _chat?.AddBot(string.Format("Sending {0} entities to cloud for room detection...", entities.Count));
            // Started before the API call and stopped only after a successful draw, so the
            // recorded time covers the upload, the server work and the drawing.
            Stopwatch roomDimSw = Stopwatch.StartNew();

            ServerRoomDimensionsResponse response = null;
            Exception apiError = null;
            try
            {
                // ConfigureAwait(false) lets the code after this await run off the AutoCAD thread,
                // which is why the drawing is later marshalled through AutoCadMainThread.RunAsync.
                response = await CommandHandler.CallRoomDimensionsApiAsync(entities, textHeight, offset, unitsSuffix, useSelectedGeometry).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                apiError = exception;
            }
            // Errors are checked in order: insufficient credits first, then an expired token, and
            // finally offline or a generic failure.
            if (apiError != null)
            {
                if (FeatureAccessService.IsInsufficientCreditsError(apiError))
                {
                    FeatureAccessService.HandleInsufficientCredits(apiError);
                    _chat?.AddBot("Trial credits exhausted. Open the Upgrade tab to get more credits and continue.");
                    return;
                }
                string errorMessage = apiError.Message ?? string.Empty;
                // Token expiry is detected only from the message text, either "invalid token" or
                // "(401)". The call is retried exactly once after a refresh, and a second failure
                // is reported without another refresh.
                if (errorMessage.IndexOf("invalid token", StringComparison.OrdinalIgnoreCase) >= 0 || errorMessage.IndexOf("(401)", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _chat?.AddBot("Session token expired. Refreshing session...");
                    if (!await AuthenticationService.TryRefreshSessionAsync(true).ConfigureAwait(false))
                    {
                        _chat?.AddBot("Unable to refresh session automatically. Please sign in again to continue.");
                        AuthenticationService.RequireAuthenticationCached("Add Room Dimensions");
                        return;
                    }
                    try
                    {
                        response = await CommandHandler.CallRoomDimensionsApiAsync(entities, textHeight, offset, unitsSuffix, useSelectedGeometry).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        _chat?.AddBot("API call failed after refresh: " + exception.Message);
                        return;
                    }
                }
                else
                {
                    string failureMessage = (CommandHandler.IsOfflineLikeException(apiError) ? "You are offline. Add Room Dimensions requires an internet connection." : "API call failed: " + apiError.Message);
                    _chat?.AddBot(failureMessage);
                    return;
                }
            }
            if (!response.Success)
            {
                _chat?.AddBot("Server error: " + (string.IsNullOrWhiteSpace(response.Message) ? "unsuccessful response" : response.Message));
                return;
            }
            // A successful response can still carry no dimensions; the room count defaults to 0
            // when Rooms is null.
            if (response.Dimensions == null || response.Dimensions.Count == 0)
            {
                _chat?.AddBot(string.Format("API detected {0} rooms but returned 0 dimensions. Ensure the geometry contains closed polyline room boundaries.", response.Rooms?.Count ?? 0));
                return;
            }
            _chat?.AddBot(string.Format("Received {0} dimensions for {1} rooms. Drawing...", response.Dimensions.Count, response.Rooms?.Count ?? 0));
            await AutoCadMainThread.RunAsync(() =>
            {
                int placed = DimensionPlacer.ApplyServerRoomDimensions(ed, db, response.Dimensions, textHeight, unitsSuffix);
                // When nothing was placed, the stopwatch keeps running and neither time saved nor
                // task usage is recorded.
                if (placed <= 0)
                {
                    _chat?.AddBot("Dimensions were returned but could not be drawn. Check AutoCAD command line for details.");
                }
                else
                {
                    roomDimSw.Stop();
                    // The elapsed seconds are passed together with the fixed value 600 under the
                    // "add_room_dimensions" key.
                    CommandHandler.RecordTimeSavedFromManualEstimate("add_room_dimensions", 600, roomDimSw.Elapsed.TotalSeconds);
                    UsageTracker.Instance.AddTask(1);
                    _chat?.AddBot(string.Format("Added {0} room dimensions.", placed));
                    ed.WriteMessage(string.Format("\n[Lanretia] Added {0} room dimensions via cloud processing.", placed));
                }
            }, "Add Room Dimensions").ConfigureAwait(false);
        }
    }
}
