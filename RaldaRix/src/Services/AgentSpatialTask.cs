using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    public static class AgentSpatialTask
    {
        /// <summary>
        /// Finishes a spatial turn ("show me the doors"): the elements the reply points out are
        /// selected on the AutoCAD main thread and its message goes to the command line. False for
        /// every other task and for a spatial turn that still asks a question.
        /// </summary>
        public static bool TryHandle(DrawingAgentSchema schema, Editor ed)
        {
            if (schema?.Turn == null || ed == null || schema.AskUser != null || !TaskKindAgent.IsSpatialTaskId(schema.TaskId)) return false;
            var turn = schema.Turn;
            AutoCadMainThread.Schedule(() =>
            {
                var wanted = new HashSet<string>(turn.Response.TargetIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                var ids = new List<ObjectId>();
                foreach (var handle in turn.Scene.Elements.Where(e => wanted.Contains(e.Id ?? "")).SelectMany(e => e.Handles ?? new List<string>()))
                {
                    try
                    {
                        var id = turn.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                        if (id.IsValid && !id.IsErased) ids.Add(id);
                    }
                    catch { }
                }
                try { ed.SetImpliedSelection(ids.Distinct().ToArray()); } catch { }
                ed.WriteMessage("\n[Lanretia] " + schema.VisibleMessage + "\n");
            }, "Show");
            return true;
        }
    }
}
