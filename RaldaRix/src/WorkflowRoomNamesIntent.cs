namespace RaldaRix
{
    // Room name labels.
    public sealed class WorkflowRoomNamesIntent : IIntent
    {
        public double TextHeight { get; set; }
        public bool UseSelectedGeometry { get; set; }
    }
}
