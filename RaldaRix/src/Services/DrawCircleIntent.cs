/*
 * Circle request holding centre coordinates and radius, all zero unless set.
 */
namespace RaldaRix.Services
{
    public sealed class DrawCircleIntent : IntentBase
    {
                public DrawCircleIntent() { Kind = IntentKind.DrawCircle; }
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double Radius { get; set; }
    }
}
