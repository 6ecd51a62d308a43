/*
 * Cleanup request with a selection hint and tuning values defaulting to join 1.0, angle 2.0 and
 * polylines preferred.
 */
namespace RaldaRix.Services
{
    public sealed class CleanupIntent : IntentBase
    {
        public CleanupIntent() { Kind = IntentKind.Cleanup; }
        public string SelectionHint { get; set; }
        public double JoinTolerance { get; set; } = 1.0;
        public double AngleTolerance { get; set; } = 2.0;
        public bool PreferPolylines { get; set; } = true;
    }
}
