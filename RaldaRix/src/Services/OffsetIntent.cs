/*
 * Offset request carrying a distance and a selection hint; distance defaults to zero.
 */
namespace RaldaRix.Services
{
    public sealed class OffsetIntent : IntentBase
    {
        public OffsetIntent() { Kind = IntentKind.Offset; }
        public double Distance { get; set; }
        public string SelectionHint { get; set; }
    }
}
