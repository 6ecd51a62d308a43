/*
 * Polyline request whose Polyline starts as an empty, open Polyline2 rather than null.
 */
namespace RaldaRix.Services
{
    public sealed class DrawPolylineIntent : IntentBase
    {
        public DrawPolylineIntent() { Kind = IntentKind.DrawPolyline; }
        public Polyline2 Polyline { get; set; } = new Polyline2();
    }
}
