using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RaldaRix.Services;

namespace RaldaRix
{
    public partial class PaletteHost
    {
        /// <summary>The context label the panel shows now; RefreshSavedDrawing skips repaints of it.</summary>
        private static string _shownContextLabel;
        /// <summary>The last vectorize options chosen in the panel.</summary>
        private static double _pendingTol;
        private static string _pendingLayer;
        private static double _pendingStrayMarkThreshold;

        /// <summary>The active drawing and its path, read on the AutoCAD main thread.</summary>
        private sealed class ActiveDocSnap
        {
            public Document Document;
            public string Name;
        }

        /// <summary>
        /// One streamed reply of SendChatMessage: the id of its bubble, and the callback the model
        /// call hands each partial text to.
        /// </summary>
        private sealed class StreamingReply
        {
            public int streamingReplyId = -1;

            public void OnPartial(string textSoFar)
            {
                // Blank partials are dropped, as in OnPrompt, so the bubble never empties mid-stream.
                if (!string.IsNullOrWhiteSpace(textSoFar))
                {
                    _chat?.UpdateBotStreamingMessage(streamingReplyId, textSoFar, false);
                }
            }
        }

        /// <summary>Layer names of the active drawing, sorted; empty without a drawing.</summary>
        private static List<string> GetCurrentLayers()
        {
            var layers = new List<string>();
            try
            {
                AutoCadMainThread.Run(() =>
                {
                    var db = Application.DocumentManager.MdiActiveDocument?.Database;
                    if (db == null) return;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        foreach (ObjectId id in table)
                        {
                            layers.Add(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                        }
                        tr.Commit();
                    }
                });
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("GetCurrentLayers", ex);
            }
            layers.Sort(StringComparer.OrdinalIgnoreCase);
            return layers;
        }

        /// <summary>The drawing's current layer (CLAYER), or "0" when it cannot be read.</summary>
        private static string GetCurrentLayerName()
        {
            try
            {
                var name = AutoCadMainThread.Run(() => Application.GetSystemVariable("CLAYER") as string);
                return string.IsNullOrWhiteSpace(name) ? "0" : name;
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>True when the pick-first selection holds a wall centre line the double-line plan can use.</summary>
        private static bool HasSelectedDoubleLineGeometry()
        {
            return SelectionHas(e => e is Line || e is Arc || e is Polyline || e is Polyline2d || e is Polyline3d || e is Spline);
        }

        /// <summary>True when the pick-first selection holds room boundary curves (the room dimensions collector's types).</summary>
        private static bool HasSelectedRoomDimensionsGeometry()
        {
            return SelectionHas(e => e is Line || e is Arc || e is Circle || e is Polyline || e is Polyline2d || e is Polyline3d || e is Spline);
        }

        private static bool SelectionHas(Func<Entity, bool> supported)
        {
            try
            {
                return AutoCadMainThread.Run(() =>
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    var sel = doc?.Editor.SelectImplied();
                    if (sel == null || sel.Status != PromptStatus.OK || sel.Value == null) return false;
                    // Read only: the transaction is dropped without a commit.
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (var id in sel.Value.GetObjectIds())
                        {
                            if (tr.GetObject(id, OpenMode.ForRead, false) is Entity e && supported(e)) return true;
                        }
                        return false;
                    }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Whether any network connection is up; an error counts as online so the call itself reports it.</summary>
        private static bool IsOnline()
        {
            try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }

        /// <summary>
        /// The chat model asked for the picker's tag. The thinking model needs premium models on the
        /// account and otherwise falls back to gpt_5; a tag that is no chat model (blank,
        /// lanretia_1_0) lets the service choose ("auto").
        /// </summary>
        private static string ResolveSelectedModelTag(string tag)
        {
            var t = (tag ?? "").Trim().ToLowerInvariant();
            if (t == "gpt_5_thinking")
            {
                return (CreditsService.GetCachedSummary()?.PremiumModelsEnabled ?? false) ? t : "gpt_5";
            }
            return t == "gpt_5" ? t : "auto";
        }

        /// <summary>
        /// Streams a model answer about the image into the chat. The chat service takes text only,
        /// so the question carries what the plug-in knows of the image: its name and pixel size.
        /// </summary>
        private static async Task GroundedSpatialChatAsync(string text, string imagePath)
        {
            int replyId = BeginStreamingReply("Looking at the image");
            try
            {
                string facts = Path.GetFileName(imagePath ?? "");
                try
                {
                    using (var img = System.Drawing.Image.FromFile(imagePath))
                    {
                        facts += ", " + img.Width + "x" + img.Height + " px";
                    }
                }
                catch { }
                var reply = await Ai.SendToFoundationalModelStreamAsync(
                    (text ?? "") + "\n\n[Attached image: " + facts + "]",
                    ResolveSelectedModelTag(_chat?.GetSelectedModel()),
                    partial =>
                    {
                        if (!string.IsNullOrWhiteSpace(partial))
                            _chat?.UpdateBotStreamingMessage(replyId, partial, false);
                    },
                    default,
                    CurrentTranscriptKey()).ConfigureAwait(false);
                if (!reply.Success)
                {
                    FailStreamingReply(replyId, AiClient.FormatUserChatError(reply.Message));
                    return;
                }
                await CompleteStreamingReplyAsync(replyId, reply.Message).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FailStreamingReply(replyId, AiClient.FormatUserChatError(ex.Message));
            }
        }
    }
}
