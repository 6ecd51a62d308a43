namespace RaldaRix
{
    // Instruction to draw a wall segment of specified length and (optional) thickness.
    public sealed class DrawWallIntent : IIntent
    {
        /// <summary>
        /// Geometry goes on this layer unless a caller sets another.
        /// </summary>
        public string Layer { get; set; } = "AI_GEOM";
        public double Length { get; set; }
        /// <summary>
        /// Null means no thickness was given, which is distinct from zero.
        /// </summary>
        public double? Thickness { get; set; }
    }
}
