// Stand-in for the product's web service: room names, area labels and room dimensions, computed
// from the geometry sent (RoomGeometry). Requests and answers use the JSON names of the plug-in's
// RoomNamesRequestDto / AreaLabelsRequestDto / RoomDimensionsRequestDto and their Server* answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class RoomRoutes : IRouteArea
    {
        public void Register(Server server)
        {
            server.Map("POST", "/api/v1/room-names", (req, res) => Answer(req, res, "labels", (rooms, options) =>
            {
                var text = Str(options, "placeholderText", "Room");
                var layer = Str(options, "layer", "AI_TEXT");
                return rooms.Select((r, i) => new JObject
                {
                    ["roomId"] = Id(i),
                    ["text"] = text + " " + (i + 1).ToString(CultureInfo.InvariantCulture),
                    ["position"] = r.LabelPoint.ToJson(),
                    ["layer"] = layer,
                });
            }));

            server.Map("POST", "/api/v1/area-labels", (req, res) => Answer(req, res, "labels", (rooms, options) =>
            {
                var units = Str(options, "units", "sq.m");
                var factor = Num(options, "areaFactor", 1.0);
                var layer = Str(options, "layer", "AI_AREA");
                var height = Num(options, "textHeight", 2.5);
                return rooms.Select((r, i) =>
                {
                    // Below the room name's point, as far as 1.5 text heights while that stays in
                    // the room, so both labels fit.
                    var at = r.LabelPoint;
                    for (double d = 1.5 * height; d > 0.01 * height; d /= 2)
                    {
                        var below = new Pt(r.LabelPoint.X, r.LabelPoint.Y - d);
                        if (!r.Contains(below)) continue;
                        at = below;
                        break;
                    }
                    var converted = r.Area * factor;
                    return new JObject
                    {
                        ["roomId"] = Id(i),
                        ["text"] = converted.ToString("0.00", CultureInfo.InvariantCulture) + " " + units,
                        ["position"] = at.ToJson(),
                        ["area"] = r.Area,
                        ["convertedArea"] = converted,
                        ["units"] = units,
                        ["layer"] = layer,
                    };
                });
            }));

            server.Map("POST", "/api/v1/room-dimensions", (req, res) => Answer(req, res, "dimensions", (rooms, options) =>
            {
                var offset = Num(options, "offset", 15.0);
                var suffix = Str(options, "unitsSuffix", "");
                // Width along the room's axis, below it; depth across, to its right; each dimension
                // line offset from the room by the options' offset.
                return rooms.SelectMany((r, i) => new[]
                {
                    Dimension(i, "width", r.At(r.UMin, r.VMin), r.At(r.UMax, r.VMin), r.At((r.UMin + r.UMax) / 2, r.VMin - offset), r.UMax - r.UMin, suffix),
                    Dimension(i, "depth", r.At(r.UMax, r.VMin), r.At(r.UMax, r.VMax), r.At(r.UMax + offset, (r.VMin + r.VMax) / 2), r.VMax - r.VMin, suffix),
                });
            }));
        }

        /// <summary>
        /// Signed-in callers with credits only. Rooms smaller than minRoomArea (square drawing units)
        /// or longer than maxAspectRatio times their width are left out.
        /// </summary>
        private static void Answer(Request req, Response res, string listName, Func<List<Room>, JObject, IEnumerable<JToken>> build)
        {
            if (CoreRoutes.RequireCredits(req, res) == null) return;
            var body = req.Json();
            var entities = body["entities"] as JArray ?? new JArray();
            var options = body["options"] as JObject ?? new JObject();
            var minArea = Num(options, "minRoomArea", 2.0);
            var maxAspect = Num(options, "maxAspectRatio", 8.0);
            var rooms = RoomGeometry.FindRooms(entities, Num(options, "gapTolerance", 0.05))
                .Where(r => r.Area >= minArea)
                .Where(r => Math.Max(r.UMax - r.UMin, r.VMax - r.VMin) <= maxAspect * Math.Min(r.UMax - r.UMin, r.VMax - r.VMin))
                .ToList();

            res.Json(200, new JObject
            {
                ["success"] = true,
                ["diagnostics"] = new JObject { ["entity_count"] = entities.Count, ["room_count"] = rooms.Count },
                [listName] = new JArray(build(rooms, options)),
                ["rooms"] = new JArray(rooms.Select((r, i) => new JObject
                {
                    ["roomId"] = Id(i),
                    ["vertices"] = new JArray(r.Vertices.Select(v => v.ToJson())),
                    ["centroid"] = r.Centroid.ToJson(),
                    ["area"] = r.Area,
                    ["axisAngle"] = r.AxisAngle,
                })),
                ["message"] = rooms.Count == 0 ? "No closed rooms found in the geometry sent." : "",
            });
        }

        private static JToken Dimension(int room, string orientation, Pt x1, Pt x2, Pt dimLine, double length, string suffix) => new JObject
        {
            ["roomId"] = Id(room),
            ["orientation"] = orientation,
            ["xLine1"] = x1.ToJson(),
            ["xLine2"] = x2.ToJson(),
            ["dimLinePoint"] = dimLine.ToJson(),
            ["measuredLength"] = length,
            ["unitsSuffix"] = suffix,
        };

        private static string Id(int index) => "room-" + (index + 1).ToString(CultureInfo.InvariantCulture);

        private static double Num(JObject o, string key, double fallback) =>
            o[key] != null && o[key].Type != JTokenType.Null ? (double)o[key] : fallback;

        private static string Str(JObject o, string key, string fallback) =>
            string.IsNullOrWhiteSpace((string)o[key]) ? fallback : (string)o[key];
    }
}
