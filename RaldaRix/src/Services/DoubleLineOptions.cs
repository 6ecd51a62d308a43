/*
 * Holds the tunable settings, with their default values, as a mutable property bag. Nothing here
 * validates a value or checks one setting against another, so callers must supply consistent
 * values.
 */
namespace RaldaRix.Services;

public class DoubleLineOptions
{
    public double ExteriorThickness { get; set; } = 0.23;
    /// <summary>
    /// The interior default of 0.115 is exactly half the exterior default of 0.23.
    /// </summary>
    public double InteriorThickness { get; set; } = 0.115;
    /// <summary>
    /// When left unset, Alignment takes the zero value of AlignmentMode.
    /// </summary>
    public AlignmentMode Alignment { get; set; }
    public string TargetLayer { get; set; } = "AI_WALLS_DOUBLE";
    /// <summary>
    /// PruneStubLength and OrthogonalizeDegrees have no initializer, so both default to 0.
    /// </summary>
    public double PruneStubLength { get; set; }
    public bool PreferFlushJunctions { get; set; }
    public double OrthogonalizeDegrees { get; set; }
    public bool IncludeInteriorRoomLoops { get; set; }
    public bool UseSelectedGeometry { get; set; } = true;
    public double VertexTol { get; set; } = 1e-3;
    public double JoinTol { get; set; } = 2e-3;
    public double MiterTolDeg { get; set; } = 12.0;
    public double MinEdgeLength { get; set; } = 1e-2;
    public int JunctionCleanupPasses { get; set; } = 2;
    public double SnapToleranceMultiplier { get; set; } = 15.0;
    public double ColinearMergeMultiplier { get; set; } = 10.0;
    public double TessellationChordTolerance { get; set; } = 1e-3;
    public bool UseJunctionCenteredGeometry { get; set; } = true;
}
