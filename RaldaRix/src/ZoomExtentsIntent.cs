namespace RaldaRix
{
    // Instruction to zoom to the drawing extents.
    public sealed class ZoomExtentsIntent : IIntent { }
}
