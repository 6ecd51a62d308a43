using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RaldaRix.Services
{
    public sealed class AgentAskUser
    {
        public string Question { get; set; } = "";
        /// <summary>Why the answer is needed, in drawing terms; shown beside the elements it concerns.</summary>
        public string ArchitecturalReason { get; set; } = "";
    }

    /// <summary>What the palette needs to know of one agent turn.</summary>
    public sealed class DrawingAgentSchema
    {
        /// <summary>"none" unless the model returned a typed tool schema (see TaskKindAgent.Validate).</summary>
        public string Type { get; set; } = "none";
        public string TaskId { get; set; }
        /// <summary>Set when the model needs an answer before anything is drawn.</summary>
        public AgentAskUser AskUser { get; set; }
        public string VisibleMessage { get; set; } = "";
        /// <summary>A door (window) to cut into the walls of the open request, not a placement task of its own.</summary>
        public bool DoorOver { get; set; }
        public bool WindowOver { get; set; }
        internal AgentTurn Turn { get; set; }
    }

    /// <summary>One turn as the service answered it, with the scene it was asked about.</summary>
    internal sealed class AgentTurn
    {
        public string Text;
        public Database Database;
        public AgentScene Scene;
        public AgentTurnResponse Response;
        public List<string> Handles;
    }

    /// <summary>Outcome of an interactive agent call: Success when the drawing was changed or the question answered.</summary>
    public sealed class AgentWallResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>The task a failed call leaves open and the walls it is about (for the next message).</summary>
    public sealed class AgentWallContext
    {
        public string TaskId { get; set; }
        public List<string> ExistingWallHandles { get; set; } = new List<string>();
    }

    /// <summary>
    /// Sends one agent turn to the service (POST /api/v1/agent/turn): the scene the user sees
    /// (AgentScene.ToPayload), the message, the open task with the walls it is about, the agent
    /// conversation so far and an attached image, and reads the reply as an AgentTurnResponse.
    /// </summary>
    public static class DrawingAgent
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        private static readonly JsonSerializer SnakeCase = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        });
        private static AgentTurn _last;

        /// <summary>The last turn, when it answered this text in this drawing.</summary>
        internal static AgentTurn TurnFor(string text, Database db)
        {
            var turn = _last;
            return turn != null && turn.Text == text && turn.Database == db ? turn : null;
        }

        /// <summary>
        /// Null when there is no drawing or the service cannot be reached or refuses the turn
        /// (not signed in, offline, an error status).
        /// </summary>
        public static async Task<DrawingAgentSchema> ExtractAsync(string text, string openTaskId, string imagePath, List<string> handles,
            List<Dictionary<string, string>> conversation = null)
        {
            // The reply scope names the drawing the user was on when the message was sent.
            var doc = ChatReplyScope.Current?.Document ?? Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            var history = (conversation ?? new List<Dictionary<string, string>>()).Select(d => new Dictionary<string, string>(d)).ToList();
            var targetKind = IntentParser.TakePreSpecified(text);
            AgentScene scene;
            try { scene = AutoCadMainThread.Run(() => AgentSceneReader.Read(doc.Editor, doc.Database)); }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("DrawingAgent scene", ex);
                scene = new AgentScene();
            }

            var payload = scene.ToPayload();
            payload["message"] = text ?? "";
            payload["open_task_id"] = openTaskId;
            payload["continuation_handles"] = handles ?? new List<string>();
            payload["conversation"] = history;
            if (targetKind != null) payload["target_kind"] = targetKind.Value.ToString().ToLowerInvariant();
            JObject body;
            try
            {
                if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
                {
                    payload["image_name"] = Path.GetFileName(imagePath);
                    payload["image_base64"] = Convert.ToBase64String(File.ReadAllBytes(imagePath));
                }
                var apiBase = Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/') ?? "https://api.lanretia.example";
                // AiClient's request carries the same headers as the credits call: the session
                // token, the user id and the machine anchor.
                using (var req = new AiClient(apiBase).NewRequest(HttpMethod.Post, "/api/v1/agent/turn",
                    new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json")))
                {
                    using (var res = await Http.SendAsync(req).ConfigureAwait(false))
                    {
                        CreditsService.ApplyResponseHeaders(res.Headers);
                        if (!res.IsSuccessStatusCode) return null;
                        body = JObject.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.LogException("DrawingAgent.ExtractAsync", ex);
                return null;
            }

            var response = ReadResponse(body);
            var turn = new AgentTurn { Text = text, Database = doc.Database, Scene = scene, Response = response, Handles = handles };
            _last = turn;
            var taskId = TaskManifest.CanonicalTaskId(response.TaskId);
            var kind = (response.Kind ?? "").Trim().ToLowerInvariant();
            bool placement = taskId == "door_placement" || taskId == "window_placement";
            var schema = new DrawingAgentSchema
            {
                Type = (string)body["type"] ?? "none",
                TaskId = taskId,
                VisibleMessage = !string.IsNullOrWhiteSpace(response.Message) ? response.Message : response.Reply ?? "",
                DoorOver = kind == "door" && !placement,
                WindowOver = kind == "window" && !placement,
                Turn = turn,
            };
            if (!string.IsNullOrWhiteSpace(response.Question))
                schema.AskUser = new AgentAskUser { Question = response.Question, ArchitecturalReason = (string)body["architectural_reason"] ?? "" };
            return schema;
        }

        /// <summary>The reply's snake_case keys (task_open, target_ids, dim_x1 ...) onto AgentTurnResponse.</summary>
        internal static AgentTurnResponse ReadResponse(JObject body) => body.ToObject<AgentTurnResponse>(SnakeCase) ?? new AgentTurnResponse();
    }
}
