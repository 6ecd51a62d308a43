/*
 * Carries out an agent's parsed turn against the open drawing: it answers queries from a scene
 * summary, or deletes or moves entities. Apply normalises the intent and resolves targets in one
 * of two ways: from recognised plan elements through ResolveElementHandles, or from raw handles
 * limited to the current selection. It then hands the handle list to Mutate. Mutate maps the
 * handles to object ids, applies the edit inside one transaction bracketed by undo marks, and
 * regenerates the view. Every path that does not act returns a message with KeepTaskOpen set so
 * the conversation can continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    /// <summary>
    /// Outcome of one edit attempt. Acted is set only when something was changed or a query was
    /// answered. KeepTaskOpen is set when the user must reply. PendingWallHandles carries wall
    /// handles while the door/window delete choice is awaited.
    /// </summary>
    public sealed class AgentEditResult
    {
        public bool Acted { get; set; }
        public bool KeepTaskOpen { get; set; }
        public List<string> PendingWallHandles { get; set; }
        public string Message { get; set; } = "";
    }

    public static class AgentEditExecutor
    {
        /// <summary>
        /// hostedChoice is the user's answer to the wall-opening question ("faces" or "include").
        /// Any other value, including null, causes that question to be asked when a deleted wall
        /// hosts openings.
        /// </summary>
        public static AgentEditResult Apply(
            Editor ed,
            Database db,
            AgentTurnResponse action,
            AgentScene scene,
            string userText = null,
            string hostedChoice = null)
        {
            if (ed == null || db == null || action == null)
            {
                return new AgentEditResult
                {
                    KeepTaskOpen = true,
                    Message = "No active drawing. Open a drawing, select the entities, and try again.",
                };
            }

            // Intent is compared trimmed and lowercased, so " Delete " counts as delete. A null
            // intent becomes empty and falls through to the clarifying question below.
            var intent = (action.Intent ?? "").Trim().ToLowerInvariant();
            if (intent == "query")
            {
                return Query(action, scene, userText);
            }

            // Any intent other than query, delete or move edits nothing, and returns the model's
            // own question when it supplied one.
            if (intent != "delete" && intent != "move")
            {
                return new AgentEditResult
                {
                    KeepTaskOpen = true,
                    Message = string.IsNullOrWhiteSpace(action.Question)
                        ? "Select the entities and say whether to query, delete, or move them."
                        : action.Question,
                };
            }

            var resolved = ResolveElementHandles(
                action,
                scene,
                intent,
                hostedChoice,
                out var pendingWall,
                out var ask);
            // A non-null ask means resolution needs the user. An empty handle list comes back
            // alongside it, so nothing is edited this turn.
            if (ask != null)
            {
                return new AgentEditResult
                {
                    KeepTaskOpen = true,
                    Message = ask,
                    PendingWallHandles = pendingWall,
                };
            }

            // Handles compare case-insensitively, so "2a" and "2A" name the same entity.
            var allowed = new HashSet<string>(
                (scene.Selection ?? new List<AgentSceneEntity>()).Select(item => item.Handle ?? ""),
                StringComparer.OrdinalIgnoreCase);
            var requested = resolved ?? action.TargetHandles ?? new List<string>();
            // Handles resolved from plan elements are used as they are, while raw TargetHandles
            // are kept only if they are in the current selection. A null from resolution selects
            // the raw path.
            var handles = resolved != null
                ? requested.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : requested
                    .Where(handle => allowed.Contains(handle))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            if (handles.Count == 0)
            {
                return new AgentEditResult
                {
                    KeepTaskOpen = true,
                    Message = "Those entities are not in the current selection. Select them and tell me again.",
                };
            }

            if (intent == "move")
            {
                // A null vector covers a missing or negative distance, an unknown unit or an
                // unrecognised direction, and all of these get the same prompt.
                var move = TryMoveVector(db, action.Distance, action.Unit, action.Direction);
                if (move == null)
                {
                    return new AgentEditResult
                    {
                        KeepTaskOpen = true,
                        Message = "How far, and which way? For example, 300 mm north.",
                    };
                }

                var moved = Mutate(
                    ed,
                    db,
                    handles,
                    entity => entity.TransformBy(Matrix3d.Displacement(move.Value)));
                // Zero means no handle resolved to a live entity that could be opened for write.
                if (moved == 0)
                {
                    return new AgentEditResult
                    {
                        KeepTaskOpen = true,
                        Message = "I could not move those entities. Select them again and tell me the distance and direction.",
                    };
                }

                // The message echoes the distance, unit and direction as given, e.g. "Moved 2
                // entities 300 mm north."
                return new AgentEditResult
                {
                    Acted = true,
                    Message = "Moved " + moved + (moved == 1 ? " entity" : " entities")
                        + " " + action.Distance + " " + action.Unit + " " + action.Direction + ".",
                };
            }

            var deleted = Mutate(
                ed,
                db,
                handles,
                entity => entity.Erase());
            if (deleted == 0)
            {
                return new AgentEditResult
                {
                    KeepTaskOpen = true,
                    Message = "I could not delete those entities. Select them again.",
                };
            }

            return new AgentEditResult
            {
                Acted = true,
                Message = "Deleted " + deleted + (deleted == 1 ? " entity" : " entities") + ".",
            };
        }

        /// <summary>
        /// Answers without touching the drawing. When the model named a kind and the user's words
        /// don't mention selecting, the reply is a count from the scene. Otherwise it is the
        /// model's reply followed by the selection count.
        /// </summary>
        private static AgentEditResult Query(
            AgentTurnResponse action,
            AgentScene scene,
            string userText)
        {
            var asked = userText ?? "";
            var kind = (action.Kind ?? "").Trim().ToLowerInvariant();
            // Word boundaries let "selected" match but not "selector".
            var selectionQuestion = Regex.IsMatch(
                asked,
                @"\b(select|selected|selection)\b",
                RegexOptions.IgnoreCase);
            if (!string.IsNullOrWhiteSpace(kind) && !selectionQuestion)
            {
                (scene.CountsByKind ?? new Dictionary<string, int>()).TryGetValue(kind, out var count);
                // A kind missing from CountsByKind leaves count at 0. The plural only appends "s":
                // kind "door" with count 1 gives "1 door in the view.", and with 3 gives "3 doors
                // in the view."
                var noun = count == 1 ? kind : kind + "s";
                var reply = count + " " + noun + " in the view.";
                if (kind == "room")
                {
                    // Room areas come from each room element's Size with at most one decimal, so
                    // 12.34 prints as "12.3 m2". The Kind match here is exact and case-sensitive.
                    var areas = (scene.Elements ?? new List<AgentPlanElement>())
                        .Where(item => item.Kind == "room")
                        .Select(item => item.Size.ToString("0.#") + " m2");
                    var areaText = string.Join(", ", areas);
                    if (!string.IsNullOrWhiteSpace(areaText))
                    {
                        reply += " Areas: " + areaText + ".";
                    }
                }

                return new AgentEditResult
                {
                    Acted = true,
                    Message = reply,
                };
            }

            var modelReply = (action.Reply ?? "").Trim();
            // A null DrawingUnit shows as "unitless", e.g. "3 selected (unitless)."
            var selectionReply = scene.SelectionCount + " selected (" + (scene.DrawingUnit ?? "unitless") + ").";
            var combined = string.IsNullOrWhiteSpace(modelReply)
                ? selectionReply
                : modelReply + "\n" + selectionReply;
            return new AgentEditResult
            {
                Acted = true,
                Message = combined,
            };
        }

        /// <summary>
        /// Turns the model's TargetIds into entity handles through the scene's plan elements. It
        /// returns null when no ids were given, so the caller uses raw handles. It returns an empty
        /// list with ask set when the user must clarify.
        /// </summary>
        private static List<string> ResolveElementHandles(
            AgentTurnResponse action,
            AgentScene scene,
            string intent,
            string hostedChoice,
            out List<string> pendingWall,
            out string ask)
        {
            pendingWall = null;
            ask = null;
            var ids = action.TargetIds ?? new List<string>();
            if (ids.Count == 0)
            {
                return null;
            }

            var elements = (scene.Elements ?? new List<AgentPlanElement>())
                .Where(item => ids.Any(id => string.Equals(id, item.Id, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Every matched element must have "high" confidence. A single match without it, or no
            // match at all, turns the whole request into a question rather than a partial edit.
            if (elements.Count == 0 || elements.Any(item =>
                    !string.Equals(item.Confidence, "high", StringComparison.OrdinalIgnoreCase)))
            {
                ask = "I'm not sure which " + (string.IsNullOrWhiteSpace(action.Kind)
                    ? "element"
                    : action.Kind) + " you mean. Select it and tell me again.";
                return new List<string>();
            }

            var handles = elements
                .SelectMany(item => item.Handles ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Walls are kept apart because doors and windows link to them through HostId.
            var hostWalls = elements.Where(item => item.Kind == "wall").ToList();
            // The user is asked to select the lines only when there are neither handles nor walls.
            if (handles.Count == 0 && hostWalls.Count == 0)
            {
                ask = "Select the lines that make up that " + (action.Kind ?? "element") + " and tell me again.";
                return handles;
            }

            if (hostWalls.Count == 0)
            {
                return handles;
            }

            var wallIds = new HashSet<string>(hostWalls.Select(item => item.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            var hosted = (scene.Elements ?? new List<AgentPlanElement>())
                .Where(item => (item.Kind == "door" || item.Kind == "window")
                    && wallIds.Contains(item.HostId ?? ""))
                .ToList();
            // Moving a wall always brings its hosted doors and windows along, with no question
            // asked.
            if (intent == "move")
            {
                handles.AddRange(hosted.SelectMany(item => item.Handles ?? new List<string>()));
                return handles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            // With no hosted openings, or with the choice "faces", only the matched elements' own
            // handles are deleted.
            if (hosted.Count == 0 || string.Equals(hostedChoice, "faces", StringComparison.OrdinalIgnoreCase))
            {
                return handles;
            }

            if (string.Equals(hostedChoice, "include", StringComparison.OrdinalIgnoreCase))
            {
                handles.AddRange(hosted.SelectMany(item => item.Handles ?? new List<string>()));
                return handles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            // Without a choice, the wall handles are returned in pendingWall so a later call can
            // pass the user's answer as hostedChoice. Handles of other matched elements are not
            // included there.
            ask = "That wall contains a door or window. Delete those too?";
            pendingWall = hostWalls
                .SelectMany(item => item.Handles ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new List<string>();
        }

        /// <summary>
        /// Applies mutate to each entity named by handles and returns how many were changed.
        /// Handles are first mapped to object ids in a short transaction, so unknown or erased
        /// handles drop out before any write. The edit itself runs in a second transaction.
        /// </summary>
        private static int Mutate(
            Editor ed,
            Database db,
            IList<string> handles,
            Action<Entity> mutate)
        {
            var doc = ed.Document;
            var ids = new List<ObjectId>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var handle in handles)
                {
                    if (TryObjectId(db, handle, out var id))
                    {
                        ids.Add(id);
                    }
                }
                tr.Commit();
            }

            if (ids.Count == 0)
            {
                return 0;
            }

            try
            {
                // Selecting the targets is visual feedback only; a failure here does not stop the
                // edit.
                ed.SetImpliedSelection(ids.ToArray());
            }
            catch
            {
            }

            var count = 0;
            // Undo marks group the whole edit into one undo step. EndUndoMark runs in finally only
            // if the start mark succeeded, and it runs even when the mutation throws.
            var marked = TryUndoMark(doc, "StartUndoMark");
            try
            {
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in ids)
                    {
                        // Opening with openErased false plus the IsErased check means a duplicate
                        // handle for the same entity is not counted twice after an erase.
                        // Entities that cannot be opened for write, such as those on a locked
                        // layer, are skipped so the rest of the edit still goes through.
                        Entity entity;
                        try
                        {
                            entity = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            continue;
                        }
                        if (entity != null && !entity.IsErased)
                        {
                            mutate(entity);
                            count++;
                        }
                    }
                    // A single commit after the loop lands all changes together.
                    tr.Commit();
                }
            }
            finally
            {
                if (marked)
                {
                    TryUndoMark(doc, "EndUndoMark");
                }
            }

            try
            {
                // Regen refreshes the display. Its failures are ignored because the edit is
                // already committed.
                ed.Regen();
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Calls a parameterless method by name on the document's COM object through late binding.
        /// Any failure returns false rather than throwing.
        /// </summary>
        private static bool TryUndoMark(Document doc, string methodName)
        {
            try
            {
                var raw = DocumentExtension.GetAcadDocument(doc);
                raw.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, raw, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryObjectId(Database db, string handleText, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                // Handle text is read as hexadecimal, so "2A" becomes 42. Text that isn't hex
                // throws and yields false.
                var value = Convert.ToInt64(handleText, 16);
                var handle = new Handle(value);
                id = db.GetObjectId(false, handle, 0);
                // Ids that are invalid or already erased are rejected.
                return id.IsValid && !id.IsErased;
            }
            catch
            {
                return false;
            }
        }

        private static Vector3d? TryMoveVector(
            Database db,
            double? distance,
            string unit,
            string direction)
        {
            // A zero distance passes this check and produces a zero vector.
            if (distance == null || distance < 0 || string.IsNullOrWhiteSpace(unit) || string.IsNullOrWhiteSpace(direction))
            {
                return null;
            }

            if (!TryUnitToMeters(unit, out var metersPerUnit))
            {
                return null;
            }

            // The distance is scaled to metres and then converted to drawing units through
            // UnitUtils.FromMeters; 300 mm gives 0.3 m before conversion.
            var drawingDistance = UnitUtils.FromMeters(distance.Value * metersPerUnit, db);
            switch (direction.Trim().ToLowerInvariant())
            {
                // North/up is +Y and east/right is +X. Z is always 0, so moves stay in the plan.
                case "north":
                case "up":
                    return new Vector3d(0, drawingDistance, 0);
                case "south":
                case "down":
                    return new Vector3d(0, -drawingDistance, 0);
                case "east":
                case "right":
                    return new Vector3d(drawingDistance, 0, 0);
                case "west":
                case "left":
                    return new Vector3d(-drawingDistance, 0, 0);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives metres per unit. Unit text is trimmed and lowercased, so " FT " matches. Unknown
        /// units such as "yd" return false with 0.
        /// </summary>
        private static bool TryUnitToMeters(string unit, out double meters)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm":
                    meters = 0.001;
                    return true;
                case "cm":
                    meters = 0.01;
                    return true;
                case "m":
                    meters = 1;
                    return true;
                case "in":
                    meters = 0.0254;
                    return true;
                case "ft":
                    meters = 0.3048;
                    return true;
                default:
                    meters = 0;
                    return false;
            }
        }
    }
}
