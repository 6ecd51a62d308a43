namespace RaldaRix
{
    // Double-line wall plan; ExteriorThickness is in metres.
    public sealed class WorkflowDoubleLineIntent : IIntent
    {
        public bool UseSelectedGeometry { get; set; }
        public double ExteriorThickness { get; set; }
        public string TargetLayer { get; set; }
    }
}
