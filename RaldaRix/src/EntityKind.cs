/*
 * Names six kinds of drawing entity, from lines and arcs to text.
 */
namespace RaldaRix
{
    public enum EntityKind
    {
        Line,
        Polyline,
        Spline,
        Arc,
        Circle,
        Text
    }
}
