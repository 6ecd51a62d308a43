namespace RaldaRix
{
    // Room dimensions placed Offset away from the walls; UnitsSuffix may be empty.
    public sealed class WorkflowRoomDimensionsIntent : IIntent
    {
        public double TextHeight { get; set; }
        public double Offset { get; set; }
        public string UnitsSuffix { get; set; }
        public bool UseSelectedGeometry { get; set; }
    }
}
