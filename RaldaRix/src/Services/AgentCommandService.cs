/*
 * Defines the data exchanged with an agent: a snapshot of the drawing and the fields one agent
 * turn can return. The snapshot holds summaries of selected entities, recognised plan elements,
 * labels and counts. AgentScene.ToPayload turns it into nested dictionaries keyed in snake_case,
 * ordering elements by kind and capping how many are kept. Null members are replaced with
 * defaults, so every top-level key is present. AgentTurnResponse only holds values; nothing shown
 * here fills or reads it.
 */
using System.Linq;
using Newtonsoft.Json;

namespace RaldaRix.Services
{
    /// <summary>单个（被选中的）实体的摘要。</summary>
    public sealed class AgentSceneEntity
    {
        /// <summary>
        /// Each string property defaults to "", so a freshly built entity serializes empty strings
        /// rather than nulls.
        /// </summary>
        [JsonProperty("handle")] public string Handle { get; set; } = "";
        [JsonProperty("dxf")]    public string Dxf { get; set; } = "";
        [JsonProperty("layer")]  public string Layer { get; set; } = "";
        [JsonProperty("bbox")]   public string Bbox { get; set; } = "";
        [JsonProperty("length")] public double Length { get; set; }
    }

    public sealed class AgentScene
    {
        [JsonProperty("drawing_unit")] public string DrawingUnit { get; set; } = "unitless";
        [JsonProperty("selection_count")] public int SelectionCount { get; set; }          // 真实选集数
        [JsonProperty("selection_truncated")] public bool SelectionTruncated { get; set; }   // 是否截断
        [JsonProperty("selection")] public System.Collections.Generic.List<AgentSceneEntity> Selection { get; set; } = new System.Collections.Generic.List<AgentSceneEntity>();
        /// <summary>
        /// Elements, ElementsTruncated, CountsByKind and Labels carry no JsonProperty name. Their
        /// snake_case keys come only from ToPayload.
        /// </summary>
        public System.Collections.Generic.List<AgentPlanElement> Elements { get; set; } = new System.Collections.Generic.List<AgentPlanElement>();
        public bool ElementsTruncated { get; set; }
        /// <summary>视口内各类型计数。</summary>
        [JsonProperty("viewport_other_counts")] public System.Collections.Generic.Dictionary<string,int> ViewportOtherCounts { get; set; } = new System.Collections.Generic.Dictionary<string,int>();
        public System.Collections.Generic.Dictionary<string, int> CountsByKind { get; set; } = new System.Collections.Generic.Dictionary<string, int>();
        public System.Collections.Generic.List<AgentLabel> Labels { get; set; } = new System.Collections.Generic.List<AgentLabel>();

        /// <summary>
        /// Lower rank sorts first, so doors come before windows, columns and walls. Any other kind,
        /// and a null kind (which falls to the switch default), gets 4 and sorts last.
        /// </summary>
        static int ElementRank(string kind)
        {
            switch (kind) { case "door": return 0; case "window": return 1; case "column": return 2; case "wall": return 3; default: return 4; }
        }

        /// <summary>按类型优先级排序，最多取 400 个元素，连同选集与标签组成载荷。</summary>
        public System.Collections.Generic.Dictionary<string, object> ToPayload()
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // OrderBy is stable, and ThenBy breaks ties by Id, with null treated as "". Take then
            // keeps only the first AgentSceneReader.MaxElements entries. So if there are too many,
            // unknown kinds are dropped first, then walls. ElementsTruncated is passed through as
            // set; this cap does not recompute it.
            foreach (var e in System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderBy(Elements ?? new System.Collections.Generic.List<AgentPlanElement>(), el => ElementRank(el.Kind)).ThenBy(el => el.Id ?? ""), AgentSceneReader.MaxElements))
            {
                // Null strings and lists become "", "low" or an empty list, so every element has
                // the same base keys whatever the source left unset.
                var d = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["id"] = e.Id ?? "", ["kind"] = e.Kind ?? "", ["confidence"] = e.Confidence ?? "low",
                    ["center_x"] = e.CenterX, ["center_y"] = e.CenterY, ["host_id"] = e.HostId ?? "",
                    ["size"] = e.Size, ["handles"] = e.Handles ?? new System.Collections.Generic.List<string>()
                };
                // Only walls get segment endpoints and a thickness. Other kinds carry just the
                // shared keys.
                if (e.Kind == "wall")  // 墙带线段坐标 + 厚度
                {
                    d["x1"] = e.CenterStart.X; d["y1"] = e.CenterStart.Y; d["x2"] = e.CenterEnd.X; d["y2"] = e.CenterEnd.Y;
                    d["thickness"] = e.ThicknessDrawing;
                    // The key is written only when true, so a reader must treat a missing in_block
                    // as false.
                    if (e.InBlock) d["in_block"] = true;   // 块实例墙
                }
                list.Add(d);
            }
            var labels = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // Labels are reduced to text plus coordinates; a null Labels list yields an empty
            // array rather than a missing key.
            foreach (var l in (Labels ?? new System.Collections.Generic.List<AgentLabel>()))
                labels.Add(new System.Collections.Generic.Dictionary<string, object> { ["text"] = l.Text ?? "", ["x"] = l.X, ["y"] = l.Y });
            // Selection entities go out as the objects themselves, so their JsonProperty names
            // decide their keys, while elements and labels are already plain dictionaries.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["drawing_unit"] = DrawingUnit ?? "unitless",
                ["selection_count"] = SelectionCount, ["selection_truncated"] = SelectionTruncated,   // 真实选集数 + 截断标记
                ["viewport_other_counts"] = ViewportOtherCounts ?? new System.Collections.Generic.Dictionary<string,int>(),
                ["selection"] = Selection ?? new System.Collections.Generic.List<AgentSceneEntity>(),
                ["elements"] = list, ["elements_truncated"] = ElementsTruncated,
                ["counts_by_kind"] = CountsByKind ?? new System.Collections.Generic.Dictionary<string, int>(),
                ["labels"] = labels
            };
        }
    }

    /// <summary>agent 一轮响应。</summary>
    public sealed class AgentTurnResponse
    {
        public bool Success { get; set; }
        public bool TaskOpen { get; set; }
        public bool Charged { get; set; }
        public bool Retried { get; set; }
        /// <summary>
        /// The nullable numbers let "not supplied" stay distinct from zero. Count likewise stays
        /// null until a value is given.
        /// </summary>
        public double? Distance { get; set; }
        public string Unit { get; set; }
        public string Direction { get; set; }
        public double? Width { get; set; }
        public double? Thickness { get; set; }
        public double? Spacing { get; set; }
        public double? PlaceX { get; set; }
        public double? PlaceY { get; set; }
        public double? DimX1 { get; set; }
        public double? DimY1 { get; set; }
        public double? DimX2 { get; set; }
        public double? DimY2 { get; set; }
        public double? DimTowardX { get; set; }
        public double? DimTowardY { get; set; }
        public int? Count { get; set; }

        /// <summary>
        /// Most strings and lists default to empty. Unit and Direction have no initializer and stay
        /// null until set.
        /// </summary>
        public string Message { get; set; } = "";          // assistant 消息
        public string TaskId { get; set; } = "";
        public string Intent { get; set; } = "";
        public System.Collections.Generic.List<string> TargetHandles { get; set; } = new System.Collections.Generic.List<string>();
        public string Question { get; set; } = "";
        public string Reply { get; set; } = "";
        public string Confidence { get; set; } = "";
        public string Kind { get; set; } = "";
        public System.Collections.Generic.List<string> TargetIds { get; set; } = new System.Collections.Generic.List<string>();
        public string HostId { get; set; } = "";
        public string DimMode { get; set; } = "";
        public string Position { get; set; } = "";
        public string Swing { get; set; } = "";
        public string Shape { get; set; } = "";
    }
}
