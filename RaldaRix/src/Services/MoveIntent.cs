/*
 * Move request: a selection hint plus a displacement Dx, Dy, both defaulting to zero.
 */
namespace RaldaRix.Services
{
    public sealed class MoveIntent : IntentBase
    {
        public MoveIntent() { Kind = IntentKind.Move; }
        public string SelectionHint { get; set; }
        public double Dx { get; set; }
        public double Dy { get; set; }
    }
}
