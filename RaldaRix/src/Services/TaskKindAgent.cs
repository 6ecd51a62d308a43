using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RaldaRix.Services
{
    public sealed class AgentSchemaValidation
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Picks the agent task a request belongs to, from its words alone, so the model is not left
    /// to guess which tool to run.
    /// </summary>
    public static class TaskKindAgent
    {
        private const RegexOptions Ci = RegexOptions.IgnoreCase;

        /// <summary>
        /// Delete, move and count requests and describing the selection are "edit"; show or
        /// highlight with an element is "show"; otherwise the first element named picks the task,
        /// doors and windows before the walls they sit in ("add a door to this wall" is a door).
        /// Null when no element or edit word is named, e.g. "draw a bench".
        /// </summary>
        public static string InferTaskId(string text)
        {
            var t = text ?? "";
            if (Regex.IsMatch(t, @"\b(delete|erase|remove|move|shift|nudge|query|count)\b|\bhow many\b|\bdescribe\b.*\b(selection|these|selected|entities)\b", Ci)) return "edit";
            string element = null;
            foreach (var pair in new[] { ("doors?", "door_placement"), ("windows?", "window_placement"), ("dimensions?", "dimension"),
                                         ("columns?", "column"), ("grids?", "grid"), ("rooms?", "room"), ("walls?", "wall") })
            {
                if (Regex.IsMatch(t, @"\b" + pair.Item1 + @"\b", Ci)) { element = pair.Item2; break; }
            }
            if (element == null) return null;
            return Regex.IsMatch(t, @"\b(show|highlight|mark|where)\b", Ci) ? "show" : element;
        }

        public static string DisplayName(string taskId)
        {
            switch (TaskManifest.CanonicalTaskId(taskId))
            {
                case "door_placement": return "door";
                case "window_placement": return "window";
                case "show": return "highlight";
                case null: return "drawing";
                default: return TaskManifest.CanonicalTaskId(taskId);
            }
        }

        /// <summary>Spatial tasks point things out on the plan; only they are sent the attached image.</summary>
        public static bool IsSpatialTaskId(string taskId) => TaskManifest.CanonicalTaskId(taskId) == "show";

        /// <summary>
        /// Ok for a typed tool schema the model completed for a known task (its type names the
        /// task it was made for); the plug-in's agent turns come untyped ("none").
        /// </summary>
        public static AgentSchemaValidation Validate(DrawingAgentSchema schema)
        {
            var type = TaskManifest.CanonicalTaskId(schema?.Type);
            if (type == null || type == "none")
                return new AgentSchemaValidation { Error = "The reply has no schema type." };
            bool known = TaskManifest.Agent.Any(d => d.TaskId == type) || type == "door_placement" || type == "window_placement";
            if (!known) return new AgentSchemaValidation { Error = "Unknown schema type \"" + type + "\"." };
            if (schema.AskUser != null || TaskManifest.CanonicalTaskId(schema.TaskId) != type)
                return new AgentSchemaValidation { Error = "The " + DisplayName(type) + " schema is incomplete." };
            return new AgentSchemaValidation { Ok = true };
        }

        /// <summary>
        /// While a request is open the model may name another task: keep the open one unless the
        /// text itself names the model's task, e.g. "make it a room" moves a wall request to room.
        /// </summary>
        public static string RepairContinuationTaskId(string text, string modelTaskId, string openTaskId)
        {
            if (string.IsNullOrWhiteSpace(modelTaskId)) return openTaskId;
            if (string.IsNullOrWhiteSpace(openTaskId)) return modelTaskId;
            return string.Equals(InferTaskId(text), modelTaskId, StringComparison.OrdinalIgnoreCase) ? modelTaskId : openTaskId;
        }
    }
}
