/*
 * Rotate request by Degrees; Cx and Cy are nullable, so an unset centre stays null rather than
 * zero.
 */
namespace RaldaRix.Services
{
    public sealed class RotateIntent : IntentBase
    {
        public RotateIntent() { Kind = IntentKind.Rotate; }
        public string SelectionHint { get; set; }
        public double Degrees { get; set; }
        public double? Cx { get; set; }
        public double? Cy { get; set; }
    }
}
