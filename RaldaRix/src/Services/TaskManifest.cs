using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldaRix.Services
{
    /// <summary>What an agent task works on; Edit covers delete, move and query of existing elements.</summary>
    public enum AgentTaskKind { Wall, Column, Room, Grid, Dimension, Edit }

    public sealed class AgentTaskDef
    {
        public string TaskId { get; set; }
        public AgentTaskKind Kind { get; set; }
    }

    /// <summary>
    /// The agent's editor tasks. Door and window placement are not listed: they are cut into a
    /// wall, so callers treat them apart and pre-specify a wall as their target.
    /// </summary>
    public static class TaskManifest
    {
        public static readonly IReadOnlyList<AgentTaskDef> Agent = new List<AgentTaskDef>
        {
            new AgentTaskDef { TaskId = "wall", Kind = AgentTaskKind.Wall },
            new AgentTaskDef { TaskId = "column", Kind = AgentTaskKind.Column },
            new AgentTaskDef { TaskId = "room", Kind = AgentTaskKind.Room },
            new AgentTaskDef { TaskId = "grid", Kind = AgentTaskKind.Grid },
            new AgentTaskDef { TaskId = "dimension", Kind = AgentTaskKind.Dimension },
            new AgentTaskDef { TaskId = "edit", Kind = AgentTaskKind.Edit },
        };

        /// <summary>
        /// Lower-cased id with element names and plurals mapped to their task, e.g. "Walls" gives
        /// "wall" and "door" gives "door_placement"; null or blank gives null, an unknown id is
        /// returned lower-cased.
        /// </summary>
        public static string CanonicalTaskId(string taskId)
        {
            if (string.IsNullOrWhiteSpace(taskId)) return null;
            var id = taskId.Trim().ToLowerInvariant();
            if (id == "door" || id == "doors") return "door_placement";
            if (id == "window" || id == "windows") return "window_placement";
            if (id.EndsWith("s", StringComparison.Ordinal) && Agent.Any(d => d.TaskId == id.Substring(0, id.Length - 1)))
                return id.Substring(0, id.Length - 1);
            return id;
        }
    }
}
