/*
 * Ordered point list plus closed flag; Points starts empty and Closed false.
 */
using System.Collections.Generic;

namespace RaldaRix.Services
{
    public sealed class Polyline2
    {
        public List<Point2> Points { get; set; } = new List<Point2>();
        public bool Closed { get; set; }
    }
}
