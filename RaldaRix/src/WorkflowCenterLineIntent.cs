namespace RaldaRix
{
    // Center-line plan from columns, picked by selection or found by layer scan on ColumnLayer.
    public sealed class WorkflowCenterLineIntent : IIntent
    {
        public bool UseSelectedGeometry { get; set; }
        public string ColumnLayer { get; set; }
        public double TextHeight { get; set; }
    }
}
