/*
 * Line request given by two endpoints, (X1, Y1) and (X2, Y2), each defaulting to zero.
 */
namespace RaldaRix.Services
{
    public sealed class DrawLineIntent : IntentBase
    {
        public DrawLineIntent() { Kind = IntentKind.DrawLine; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }
}
