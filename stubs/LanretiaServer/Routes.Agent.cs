// Stand-in for the product's web service: the drawing agent's turn (POST /api/v1/agent/turn), a
// plain stand-in for the model. It reads a request as the model would: the intent (create,
// delete, move, query, show) and the element kind from the words, the targets from the plan
// elements whose handles were selected (or handed back on a continuation), sizes from the numbers
// in the text; it asks when something needed is missing, and reads the answer together with the
// request it answers (the conversation sent), so the open task is kept. Lengths go out in metres.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class AgentRoutes : IRouteArea
    {
        private const RegexOptions Ci = RegexOptions.IgnoreCase;
        private const string Measure = @"(\d+(?:\.\d+)?)\s*(mm|cm|m|in|ft)\b";
        private static readonly string[] Kinds = { "door", "window", "dimension", "column", "grid", "room", "wall" };

        public void Register(Server server) => server.Map("POST", "/api/v1/agent/turn", Turn);

        private static void Turn(Request req, Response res)
        {
            if (CoreRoutes.RequireCredits(req, res) == null) return;
            var body = req.Json();
            var text = ((string)body["message"] ?? "").Trim();
            if (text.Length == 0)
            {
                res.Error(400, "EMPTY_MESSAGE", "Message is required.");
                return;
            }
            res.Json(200, Answer(text, body));
        }

        private static JObject Answer(string text, JObject body)
        {
            var elements = (body["elements"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var selected = (body["selection"] as JArray ?? new JArray()).Select(s => (string)s["handle"] ?? "").ToList();
            var pending = (body["continuation_handles"] as JArray ?? new JArray()).Select(h => (string)h ?? "").ToList();
            var openTask = (string)body["open_task_id"] ?? "";
            var reply = new JObject
            {
                ["success"] = true, ["task_open"] = false, ["charged"] = false, ["retried"] = false,
                ["message"] = "", ["question"] = "", ["reply"] = "", ["confidence"] = "high",
                ["task_id"] = "", ["intent"] = "", ["kind"] = "", ["unit"] = "m",
                ["target_ids"] = new JArray(), ["target_handles"] = new JArray(selected),
            };

            // The answer to "Delete those too?": the walls handed back are deleted, with or without their openings.
            var hosted = Regex.Match(text, @"^(?:(yes|yeah|yep|sure|ok|okay|include|both|all)|no|nope|faces|only the wall|just the wall)\b", Ci);
            if (pending.Count > 0 && hosted.Success)
            {
                var walls = Targets(elements, "wall", pending);
                Set(reply, "edit", "delete", "wall", walls, hosted.Groups[1].Success ? "Deleting the wall with its doors and windows." : "Deleting the wall and keeping its doors and windows.");
                return reply;
            }

            // A reply to the last question is read together with the messages it answers.
            var request = text;
            var conversation = (body["conversation"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            if (conversation.Count > 0 && ((string)conversation.Last()["content"] ?? "").Contains("?"))
            {
                var asked = new List<string>();
                for (int i = conversation.Count - 1; i >= 0; i--)
                {
                    var content = (string)conversation[i]["content"] ?? "";
                    if ((string)conversation[i]["role"] == "user") asked.Insert(0, content);
                    else if (!content.Contains("?")) break;
                }
                request = string.Join(" ", asked.Concat(new[] { text }));
            }

            var kind = Kinds.FirstOrDefault(k => Regex.IsMatch(request, @"\b" + k + @"s?\b", Ci));
            var intent = Regex.IsMatch(request, @"\b(delete|erase|remove)\b", Ci) ? "delete"
                : Regex.IsMatch(request, @"\b(move|shift|nudge)\b", Ci) ? "move"
                : Regex.IsMatch(request, @"\b(how many|count|query|what|which)\b|\bdescribe\b.*\b(selection|these|selected|entities)\b", Ci) ? "query"
                : Regex.IsMatch(request, @"\b(show|highlight|mark|where)\b", Ci) && kind != null ? "show"
                : Regex.IsMatch(request, @"\b(create|draw|place|add|make|put|insert)\b", Ci) || kind != null ? "create" : "";
            var direction = Regex.Match(request, @"\b(north|south|east|west|up|down|left|right)\b", Ci).Value.ToLowerInvariant();
            var thick = Regex.Match(request, Measure + @"\s*thick|thick(?:ness)?\s*(?:of\s*)?" + Measure, Ci);
            var sizes = Regex.Matches(request, Measure, Ci).Cast<Match>()
                .Where(m => !thick.Success || m.Index + m.Length <= thick.Index || m.Index >= thick.Index + thick.Length)
                .Select(Meters).ToList();
            double? size = sizes.Count > 0 ? sizes[0] : (double?)null;
            double? thickness = thick.Success ? Meters(thick) : (double?)null;
            var picked = selected.Concat(pending).ToList();

            switch (intent)
            {
                case "delete":
                case "move":
                    {
                        var targets = Targets(elements, kind, picked);
                        var noun = kind ?? "element";
                        if (targets.Count == 0) return Ask(reply, "edit", intent, kind, "Select the " + noun + " to " + intent + ", then tell me again.", "");
                        if (intent == "move" && (size == null || direction.Length == 0))
                            return Ask(reply, "edit", intent, kind, "How far, and which way should the " + noun + " move? For example, 1 m east.", "");
                        reply["distance"] = size;
                        reply["direction"] = direction;
                        Set(reply, "edit", intent, kind, targets, intent == "move"
                            ? "Moving the selected " + noun + " " + Num(size.Value) + " m " + direction + "."
                            : "Deleting the selected " + noun + ".");
                        return reply;
                    }
                case "query":
                    {
                        var counts = body["counts_by_kind"] as JObject ?? new JObject();
                        string answer;
                        if (kind == null || Regex.IsMatch(request, @"\b(describe|select|selected|selection|these)\b", Ci))
                        {
                            var parts = (body["selection"] as JArray ?? new JArray())
                                .GroupBy(s => (string)s["dxf"] + " on layer " + (string)s["layer"]).Select(g => g.Count() + " " + g.Key).ToList();
                            answer = parts.Count == 0 ? "Nothing is selected." : "Selected: " + string.Join(", ", parts) + ".";
                        }
                        else
                        {
                            var n = (int?)counts[kind] ?? 0;
                            answer = "There " + (n == 1 ? "is 1 " + kind : "are " + n + " " + kind + "s") + " in view.";
                        }
                        Set(reply, "edit", "query", kind, new List<string>(), answer);
                        reply["reply"] = answer;
                        return reply;
                    }
                case "show":
                    {
                        var found = elements.Where(e => (string)e["kind"] == kind && (string)e["confidence"] == "high").Select(e => (string)e["id"]).ToList();
                        Set(reply, "show", "show", kind, found, found.Count == 0 ? "I can't find any " + kind + "s in view." : "Highlighted " + found.Count + " " + kind + (found.Count == 1 ? "." : "s."));
                        return reply;
                    }
                case "create":
                    break;
                default:
                    reply["message"] = "I can draw walls, doors, windows, columns, rooms, grids and dimensions, and query, delete or move what you select.";
                    return reply;
            }

            if (kind == null)
            {
                reply["message"] = "I can draw walls, doors, windows, columns, rooms, grids and dimensions. Which one should I draw?";
                return reply;
            }
            var at = Regex.Match(request, @"\bat\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)", Ci);
            if (at.Success)
            {
                reply["place_x"] = double.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture);
                reply["place_y"] = double.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            var task = kind == "door" || kind == "window" ? (openTask == "wall" && pending.Count > 0 ? "wall" : kind + "_placement") : kind;
            var hostKind = kind == "dimension" ? null : kind == "door" || kind == "window" ? "wall" : (string)body["target_kind"] ?? kind;
            var host = Targets(elements, hostKind, picked).FirstOrDefault(id => kind != "dimension" || id.StartsWith("wall") || id.StartsWith("room"));
            reply["host_id"] = host ?? "";
            reply["direction"] = direction.Length > 0 ? direction : kind == "grid" ? "north" : "east";
            switch (kind)
            {
                case "wall":
                    if (size == null || thickness == null)
                        return Ask(reply, task, "create", kind, "How long and how thick should the wall be? For example, 4 m long, 230 mm thick.", "A wall is drawn as two faces: its length and the thickness between the faces are needed.");
                    reply["distance"] = size;
                    reply["thickness"] = thickness;
                    break;
                case "door":
                case "window":
                    if (host == null)
                        return Ask(reply, task, "create", kind, "Which wall should the " + kind + " go in? Select the wall, then tell me again.", "A " + kind + " is cut into a wall's faces, so it needs a wall to sit in.");
                    if (size == null)
                        return Ask(reply, task, "create", kind, "How wide should the " + kind + " be? For example, " + (kind == "door" ? "0.9 m." : "1.2 m."), "The gap cut in the wall is as wide as the " + kind + ".");
                    reply["width"] = size;
                    reply["position"] = Regex.Match(request, @"\b(start|end)\b", Ci).Success ? Regex.Match(request, @"\b(start|end)\b", Ci).Value.ToLowerInvariant() : "center";
                    reply["swing"] = Regex.IsMatch(request, @"\bright\b", Ci) ? "right" : "left";
                    break;
                case "column":
                    if (size == null) return Ask(reply, task, "create", kind, "How big should the column be? For example, 300 mm square.", "A column is placed by its size across.");
                    reply["width"] = size;
                    reply["shape"] = Regex.IsMatch(request, @"\b(round|circular)\b", Ci) ? "round" : "rect";
                    break;
                case "room":
                    if (sizes.Count < 2 || thickness == null)
                        return Ask(reply, task, "create", kind, "How wide and deep is the room, and how thick are its walls? For example, 4 m by 3 m, 230 mm thick.", "A room is drawn as four walls around its floor.");
                    reply["width"] = sizes[0];
                    reply["distance"] = sizes[1];
                    reply["thickness"] = thickness;
                    break;
                case "grid":
                    var count = Regex.Match(request, @"\b(\d+)\s*(?:grid\s*)?(?:lines|axes)\b", Ci);
                    if (size == null || !count.Success)
                        return Ask(reply, task, "create", kind, "What spacing, and how many grid lines? For example, 6 m, 4 lines.", "Grid lines are set out at equal spacing.");
                    reply["spacing"] = size;
                    reply["count"] = int.Parse(count.Groups[1].Value, CultureInfo.InvariantCulture);
                    break;
                case "dimension":
                    if (host == null) return Ask(reply, task, "create", kind, "Which wall or room should I dimension? Select it, then tell me again.", "A dimension measures an edge of a wall or room.");
                    reply["distance"] = size;
                    reply["dim_mode"] = Regex.IsMatch(request, @"\b(outside|external)\b", Ci) ? "external" : "internal";
                    break;
            }
            Set(reply, task, "create", kind, host == null ? new List<string>() : new List<string> { host }, "Drawing the " + kind + ".");
            return reply;
        }

        /// <summary>Ids of the high-confidence elements of a kind (any kind for null) that own one of the handles.</summary>
        private static List<string> Targets(List<JObject> elements, string kind, List<string> handles)
        {
            var set = new HashSet<string>(handles, StringComparer.OrdinalIgnoreCase);
            return elements.Where(e => (kind == null || (string)e["kind"] == kind) && (string)e["confidence"] == "high"
                    && (e["handles"] as JArray ?? new JArray()).Any(h => set.Contains((string)h)))
                .Select(e => (string)e["id"]).ToList();
        }

        private static void Set(JObject reply, string task, string intent, string kind, List<string> targets, string message)
        {
            reply["task_id"] = task;
            reply["intent"] = intent;
            reply["kind"] = kind ?? "";
            reply["target_ids"] = new JArray(targets);
            reply["message"] = message;
        }

        private static JObject Ask(JObject reply, string task, string intent, string kind, string question, string reason)
        {
            Set(reply, task, intent, kind, new List<string>(), question);
            reply["question"] = question;
            reply["architectural_reason"] = reason;
            reply["task_open"] = true;
            return reply;
        }

        private static double Meters(Match m)
        {
            var number = m.Groups[1].Success ? m.Groups[1] : m.Groups[3];
            var unit = (m.Groups[2].Success ? m.Groups[2] : m.Groups[4]).Value.ToLowerInvariant();
            var scale = unit == "mm" ? 0.001 : unit == "cm" ? 0.01 : unit == "in" ? 0.0254 : unit == "ft" ? 0.3048 : 1.0;
            return double.Parse(number.Value, CultureInfo.InvariantCulture) * scale;
        }

        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
