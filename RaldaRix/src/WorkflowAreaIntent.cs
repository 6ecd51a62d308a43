namespace RaldaRix
{
    // Room area labels; Units is "sq.m" or "sq.ft".
    public sealed class WorkflowAreaIntent : IIntent
    {
        public double TextHeight { get; set; }
        public string Units { get; set; }
        public bool UseSelectedGeometry { get; set; }
    }
}
