/*
 * Mutable two-coordinate value type; ToString prints "(X, Y)" using current-culture number
 * formatting.
 */
namespace RaldaRix.Services
{
    public struct Point2
    {
        public double X;
        public double Y;

        public Point2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString() => $"({X}, {Y})";
    }
}
