/*
 * Snaps straight walls that are nearly axis-aligned to exact multiples of 90° by moving graph
 * nodes, then writes the new node positions back into every edge. Edges are visited longest first.
 * The lower-numbered node stays fixed, and the higher-numbered node is rotated around it at
 * unchanged length. A node moved for one edge also changes the other edges that meet at that node.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    internal static class WallGraphOrthogonalizer
    {
        /// <summary>
        /// A threshold of zero or less turns snapping off. Example: with 5°, an edge from (0,0) to
        /// (10,0.5) has an angle of about 2.86° and snaps to 0°. Its far node moves to (10.0125,
        /// 0), which keeps the length √100.25.
        /// </summary>
        public static void Apply(WallGraph graph, DoubleLineOptions options)
        {
            if (options.OrthogonalizeDegrees <= 0 || graph.Edges.Count == 0)
                return;

            double thrRad = options.OrthogonalizeDegrees * (Math.PI / 180.0);
            double q = Math.PI / 2.0;

            // The order is fixed from the edge lengths when sorting starts, before any node moves.
            // Only edges whose geometry is a Line are candidates.
            foreach (var edge in graph.Edges.OrderByDescending(e => e.Length))
            {
                if (!(edge.Geometry is Line) || edge.ConnectedNodeIds.Count != 2)
                    continue;

                int a = edge.ConnectedNodeIds[0];
                int b = edge.ConnectedNodeIds[1];
                int anchorNode = Math.Min(a, b);
                int movedNode = Math.Max(a, b);

                var ps = graph.Nodes[anchorNode].Position;
                var dirVec = graph.Nodes[movedNode].Position - ps;
                if (dirVec.Length < 1e-9)
                    continue;

                double angle = Math.Atan2(dirVec.Y, dirVec.X);
                // The nearest multiple of 90° to the edge's direction, measured from the anchor.
                // Edges that deviate by more than the threshold are left alone.
                double snapped = Math.Round(angle / q) * q;
                if (Math.Abs(angle - snapped) > thrRad)
                    continue;

                double len = dirVec.Length;
                var newPos = new Point3d(
                    ps.X + len * Math.Cos(snapped),
                    ps.Y + len * Math.Sin(snapped),
                    ps.Z);

                MoveNodeTo(graph, movedNode, newPos);
            }

            // Writes the final node positions into the endpoints of every two-node edge and, for
            // straight edges, into their Line geometry.
            foreach (var e in graph.Edges)
            {
                if (e.ConnectedNodeIds.Count != 2)
                    continue;
                var pa = graph.Nodes[e.ConnectedNodeIds[0]].Position;
                var pb = graph.Nodes[e.ConnectedNodeIds[1]].Position;
                e.StartPoint = pa;
                e.EndPoint = pb;
                if (e.Geometry is Line ln)
                {
                    ln.StartPoint = pa;
                    ln.EndPoint = pb;
                }
            }
        }

        /// <summary>
        /// Moves one node and refreshes the endpoints and Line geometry of each edge listed on that
        /// node, so those edges match their nodes while the snapping loop continues.
        /// </summary>
        private static void MoveNodeTo(WallGraph graph, int nodeId, Point3d newPos)
        {
            graph.Nodes[nodeId].Position = newPos;
            foreach (var eid in graph.Nodes[nodeId].ConnectedEdgeIds)
            {
                var e = graph.Edges[eid];
                if (e.ConnectedNodeIds.Count != 2)
                    continue;
                var pa = graph.Nodes[e.ConnectedNodeIds[0]].Position;
                var pb = graph.Nodes[e.ConnectedNodeIds[1]].Position;
                e.StartPoint = pa;
                e.EndPoint = pb;
                if (e.Geometry is Line ln)
                {
                    ln.StartPoint = pa;
                    ln.EndPoint = pb;
                }
            }
        }
    }
}
