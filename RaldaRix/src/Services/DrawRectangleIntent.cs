/*
 * Rectangle request by X, Y, Width and Height; Centered defaults to false and AsPolyline to true,
 * and this class only stores them.
 */
namespace RaldaRix.Services
{
    public sealed class DrawRectangleIntent : IntentBase
    {
        public DrawRectangleIntent() { Kind = IntentKind.DrawRectangle; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Centered { get; set; } = false;
        public bool AsPolyline { get; set; } = true;
    }
}
