using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    public static class HighlightStage
    {
        /// <summary>
        /// Shows what a question is about: writes the reason on the command line and highlights,
        /// for 1.5 s, the elements the task works on (walls for a door, window or dimension,
        /// otherwise the task's own kind). Runs on the AutoCAD main thread.
        /// </summary>
        public static void Flash(Editor ed, string key, string reason)
        {
            var db = ed?.Document?.Database;
            if (db == null) return;
            if (!string.IsNullOrWhiteSpace(reason)) ed.WriteMessage("\n[Lanretia] " + reason + "\n");
            var kind = key == "door_placement" || key == "window_placement" || key == "dimension" ? "wall" : key;
            var handles = AgentSceneReader.Read(ed, db).Elements
                .Where(e => e.Kind == kind && e.Confidence == "high")
                .SelectMany(e => e.Handles ?? new List<string>()).Distinct().ToList();
            if (handles.Count == 0) return;
            Highlight(db, handles, true);
            Task.Delay(1500).ContinueWith(_ => AutoCadMainThread.Schedule(() => Highlight(db, handles, false), "Highlight"));
        }

        private static void Highlight(Database db, List<string> handles, bool on)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var handle in handles)
                    {
                        var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                        if (!id.IsValid || id.IsErased || !(tr.GetObject(id, OpenMode.ForRead, false) is Entity entity)) continue;
                        if (on) entity.Highlight(); else entity.Unhighlight();
                    }
                    tr.Commit();
                }
            }
            catch { }
        }
    }
}
