/*
 * Builds the two face lines of each wall from a graph of nodes and edges, with each wall offset by
 * half its interior or exterior thickness to either side of its centerline. The edges at each node
 * are first sorted by direction. Each pair of angular neighbours then gets one mitred corner
 * point, and a node with a single edge gets square cap points. These points are stored in two
 * dictionaries keyed by (edge, node) and are read only after every node is done. Each edge is then
 * joined from its point at one end to the matching point at the other, and any missing entry is
 * filled with a square cap at that end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services
{
    internal static class DoubleLineJunctionBuilder
    {
        /// <summary>
        /// Returns new Line objects, two for each drawn edge. A graph with no edges gives an empty
        /// list.
        /// </summary>
        public static List<Line> BuildCenterlineDoubleLines(WallGraph graph, DoubleLineOptions options)
        {
            var result = new List<Line>();
            if (graph.Edges.Count == 0)
                return result;

            var incidentByNode = BuildSortedIncidentEdges(graph);
            var leftVertex = new Dictionary<(int edgeId, int nodeId), Point3d>();
            var rightVertex = new Dictionary<(int edgeId, int nodeId), Point3d>();

            // Node ids stored in the edges must be valid indexes into graph.Nodes. Nodes that have
            // no two-node edges are skipped.
            for (int nodeId = 0; nodeId < graph.Nodes.Count; nodeId++)
            {
                if (!incidentByNode.TryGetValue(nodeId, out var inc) || inc.Count == 0)
                    continue;

                int deg = inc.Count;
                // A dead end has nothing to meet, so its two points are the node offset to each
                // side of the edge.
                if (deg == 1)
                {
                    var first = inc[0];
                    ComputeFreeEndCap(graph, first.EdgeId, nodeId, first.OtherNodeId, options, leftVertex, rightVertex);
                    continue;
                }

                // Each neighbouring pair (prev, cur) sets prev's left point and cur's right point
                // at this node; this includes the wrap from the last edge back to the first.
                // Example: at the origin, with E0 toward (10,0), E1 toward (0,10) and half
                // thickness 0.1, the pair (E1, E0) gives the outer corner (−0.1, −0.1) and the
                // pair (E0, E1) gives the inner corner (0.1, 0.1).
                for (int i = 0; i < deg; i++)
                {
                    var prev = inc[(i - 1 + deg) % deg];
                    var cur = inc[i];
                    ComputeCornerBetween(graph, prev.EdgeId, cur.EdgeId, nodeId, options, leftVertex, rightVertex);
                }
            }

            // Edges without exactly two nodes, or shorter than half of MinEdgeLength, are not
            // drawn, although they still took part in the corners at their nodes above.
            for (int edgeId = 0; edgeId < graph.Edges.Count; edgeId++)
            {
                var e = graph.Edges[edgeId];
                if (e.ConnectedNodeIds.Count != 2)
                    continue;

                int nA = e.ConnectedNodeIds[0];
                int nB = e.ConnectedNodeIds[1];
                var pa = graph.Nodes[nA].Position;
                var pb = graph.Nodes[nB].Position;
                if (pa.DistanceTo(pb) < options.MinEdgeLength * 0.5)
                    continue;

                if (!TryGetChainPoint(leftVertex, edgeId, nA, e, options, pa, pb, true, out var l0) ||
                    !TryGetChainPoint(leftVertex, edgeId, nB, e, options, pa, pb, true, out var l1) ||
                    !TryGetChainPoint(rightVertex, edgeId, nA, e, options, pa, pb, false, out var r0) ||
                    !TryGetChainPoint(rightVertex, edgeId, nB, e, options, pa, pb, false, out var r1))
                {
                    continue;
                }

                // Left and right are taken from each end's outward tangent, so the left point at
                // one end lies on the same face as the right point at the other end.
                result.Add(new Line(l0, r1));
                result.Add(new Line(r0, l1));
            }

            return result;
        }

        /// <summary>
        /// Returns the stored corner or cap point for this edge end, and otherwise computes a
        /// square cap there. pa and pb are the positions of the edge's first and second node.
        /// </summary>
        private static bool TryGetChainPoint(
            Dictionary<(int edgeId, int nodeId), Point3d> dict,
            int edgeId,
            int nodeId,
            WallEdge edge,
            DoubleLineOptions options,
            Point3d pa,
            Point3d pb,
            bool useLeftChain,
            out Point3d pt)
        {
            if (dict.TryGetValue((edgeId, nodeId), out pt))
                return true;

            // The end is matched against the edge's first node. self is the node being looked up,
            // and other is the far end that sets the tangent.
            Point3d selfActual = nodeId == edge.ConnectedNodeIds[0] ? pa : pb;
            Point3d otherActual = nodeId == edge.ConnectedNodeIds[0] ? pb : pa;
            ComputeCapFallback(selfActual, otherActual, edge, options, out var leftPt, out var rightPt);
            pt = useLeftChain ? leftPt : rightPt;
            return true;
        }

        /// <summary>
        /// Maps each node id to its two-node edges, each paired with the node at the edge's other
        /// end. The edges are sorted by the Atan2 angle from the node toward that other node, which
        /// orders them counter-clockwise from the negative X direction.
        /// </summary>
        private static Dictionary<int, List<IncidentEdge>> BuildSortedIncidentEdges(WallGraph graph)
        {
            var map = new Dictionary<int, List<IncidentEdge>>();
            for (int eid = 0; eid < graph.Edges.Count; eid++)
            {
                var e = graph.Edges[eid];
                if (e.ConnectedNodeIds.Count != 2)
                    continue;
                int n0 = e.ConnectedNodeIds[0];
                int n1 = e.ConnectedNodeIds[1];
                AddIncident(map, n0, eid, n1);
                AddIncident(map, n1, eid, n0);
            }

            foreach (var key in map.Keys.ToList())
            {
                var p = graph.Nodes[key].Position;
                var list = map[key];
                list.Sort((x, y) =>
                {
                    var px = graph.Nodes[x.OtherNodeId].Position;
                    var py = graph.Nodes[y.OtherNodeId].Position;
                    double ax = Math.Atan2(px.Y - p.Y, px.X - p.X);
                    double ay = Math.Atan2(py.Y - p.Y, py.X - p.X);
                    return ax.CompareTo(ay);
                });
            }

            return map;
        }

        private static void AddIncident(Dictionary<int, List<IncidentEdge>> map, int nodeId, int edgeId, int otherNodeId)
        {
            if (!map.TryGetValue(nodeId, out var list))
            {
                list = new List<IncidentEdge>();
                map[nodeId] = list;
            }
            list.Add(new IncidentEdge { EdgeId = edgeId, OtherNodeId = otherNodeId });
        }

        /// <summary>
        /// Stores square-cap points for the only edge at a dead-end node, offset to the left and
        /// right of the tangent toward the far node.
        /// </summary>
        private static void ComputeFreeEndCap(
            WallGraph graph,
            int edgeId,
            int nodeId,
            int otherNodeId,
            DoubleLineOptions options,
            Dictionary<(int edgeId, int nodeId), Point3d> leftVertex,
            Dictionary<(int edgeId, int nodeId), Point3d> rightVertex)
        {
            var edge = graph.Edges[edgeId];
            var self = graph.Nodes[nodeId].Position;
            var other = graph.Nodes[otherNodeId].Position;
            ComputeCapFallback(self, other, edge, options, out var leftPt, out var rightPt);
            leftVertex[(edgeId, nodeId)] = leftPt;
            rightVertex[(edgeId, nodeId)] = rightPt;
        }

        /// <summary>
        /// Mitres the corner between two angularly adjacent edges by crossing prev's left offset
        /// line with cur's right offset line. Each edge uses its own half thickness, so walls of
        /// different thickness still meet on their faces.
        /// </summary>
        private static void ComputeCornerBetween(
            WallGraph graph,
            int edgePrev,
            int edgeCur,
            int nodeId,
            DoubleLineOptions options,
            Dictionary<(int edgeId, int nodeId), Point3d> leftVertex,
            Dictionary<(int edgeId, int nodeId), Point3d> rightVertex)
        {
            var nodePos = graph.Nodes[nodeId].Position;
            var prevE = graph.Edges[edgePrev];
            var curE = graph.Edges[edgeCur];
            double halfPrev = HalfThickness(prevE, options);
            double halfCur = HalfThickness(curE, options);

            // If either edge has zero length, no mitre can be built. Only the current edge then
            // gets cap points, and this call does not write the previous edge's left point at this
            // node.
            if (!TryOffsetLineAtNode(graph, edgePrev, nodeId, halfPrev, out var pPrevL, out var prevTan, out var pPrevR) ||
                !TryOffsetLineAtNode(graph, edgeCur, nodeId, halfCur, out var pCurL, out var curTan, out var pCurR))
            {
                FallbackCornerFromEdge(graph, edgeCur, nodeId, options, leftVertex, rightVertex);
                return;
            }

            var leftOut = pCurL;
            var rightOut = pCurR;
            // Offsets here come from each edge's own outward tangent and the neighbours run
            // counter-clockwise, so the wedge between them is bounded by the previous edge's left
            // face and the current edge's right face; their meeting point is both the previous
            // edge's left vertex and the current edge's right vertex.
            if (!DoubleLineGeometry2D.TryIntersectFullLines(pPrevL, prevTan, pCurR, curTan, out var li, 1e-8))
            {
                // Parallel offset lines have no single crossing, as when two edges leave the node
                // in opposite directions. The corner is then the node moved to the current edge's
                // right by its half thickness. For a straight run of equal thickness, that point
                // lies on the same face line as prev's left offset.
                int otherId = graph.Edges[edgeCur].ConnectedNodeIds[0] == nodeId
                    ? graph.Edges[edgeCur].ConnectedNodeIds[1]
                    : graph.Edges[edgeCur].ConnectedNodeIds[0];
                var rawDir = (graph.Nodes[otherId].Position - nodePos).GetNormal();
                leftOut = DoubleLineGeometry2D.FallbackOffsetPointAtNode(nodePos, rawDir, halfCur, false);
            }
            else
            {
                leftOut = li;
            }

            rightOut = leftOut;

            leftVertex[(edgePrev, nodeId)] = leftOut;
            rightVertex[(edgeCur, nodeId)] = rightOut;
        }

        /// <summary>
        /// Used when a corner cannot be mitred. It writes square-cap points for the given edge at
        /// the node, with the tangent pointing toward the edge's far end.
        /// </summary>
        private static void FallbackCornerFromEdge(
            WallGraph graph,
            int edgeId,
            int nodeId,
            DoubleLineOptions options,
            Dictionary<(int edgeId, int nodeId), Point3d> leftVertex,
            Dictionary<(int edgeId, int nodeId), Point3d> rightVertex)
        {
            var e = graph.Edges[edgeId];
            int otherId = e.ConnectedNodeIds[0] == nodeId ? e.ConnectedNodeIds[1] : e.ConnectedNodeIds[0];
            var self = graph.Nodes[nodeId].Position;
            var other = graph.Nodes[otherId].Position;
            ComputeCapFallback(self, other, e, options, out var leftPt, out var rightPt);
            leftVertex[(edgeId, nodeId)] = leftPt;
            rightVertex[(edgeId, nodeId)] = rightPt;
        }

        /// <summary>
        /// Gives the edge's unit tangent pointing away from the node toward its far end, along with
        /// the node moved by halfThickness to the tangent's left and right. When the two nodes
        /// coincide within 1e-12 it fails and leaves the defaults in place.
        /// </summary>
        private static bool TryOffsetLineAtNode(
            WallGraph graph,
            int edgeId,
            int nodeId,
            double halfThickness,
            out Point3d leftPoint,
            out Vector3d tangent,
            out Point3d rightPoint)
        {
            leftPoint = Point3d.Origin;
            rightPoint = Point3d.Origin;
            tangent = Vector3d.XAxis;
            var e = graph.Edges[edgeId];
            int otherId = e.ConnectedNodeIds[0] == nodeId ? e.ConnectedNodeIds[1] : e.ConnectedNodeIds[0];
            var pn = graph.Nodes[nodeId].Position;
            var po = graph.Nodes[otherId].Position;
            var raw = po - pn;
            if (raw.Length < 1e-12)
                return false;
            tangent = raw.GetNormal();
            var left = DoubleLineGeometry2D.UnitPerpendicularLeft(tangent);
            leftPoint = new Point3d(pn.X + left.X * halfThickness, pn.Y + left.Y * halfThickness, pn.Z);
            rightPoint = new Point3d(pn.X - left.X * halfThickness, pn.Y - left.Y * halfThickness, pn.Z);
            return true;
        }

        /// <summary>
        /// Exterior walls use ExteriorThickness and all other walls use InteriorThickness. Half of
        /// it goes to each side of the centerline.
        /// </summary>
        private static double HalfThickness(WallEdge edge, DoubleLineOptions options)
        {
            double t = edge.IsExterior ? options.ExteriorThickness : options.InteriorThickness;
            return t * 0.5;
        }

        /// <summary>
        /// Builds a square cap at self by moving self half the edge's thickness to the left and
        /// right of the direction toward other. Example: self (0,0), other (10,0) and thickness 0.2
        /// give left (0,0.1) and right (0,−0.1). Coincident points put both outputs at self.
        /// </summary>
        private static void ComputeCapFallback(
            Point3d self,
            Point3d other,
            WallEdge edge,
            DoubleLineOptions options,
            out Point3d leftPt,
            out Point3d rightPt)
        {
            var raw = other - self;
            if (raw.Length < 1e-12)
            {
                leftPt = rightPt = self;
                return;
            }
            var tangent = raw.GetNormal();
            var left = DoubleLineGeometry2D.UnitPerpendicularLeft(tangent);
            double half = (edge.IsExterior ? options.ExteriorThickness : options.InteriorThickness) * 0.5;
            leftPt = new Point3d(self.X + left.X * half, self.Y + left.Y * half, self.Z);
            rightPt = new Point3d(self.X - left.X * half, self.Y - left.Y * half, self.Z);
        }

        /// <summary>
        /// One entry in a node's incident list: the edge and the node at its other end, which sets
        /// the edge's direction as seen from this node.
        /// </summary>
        private sealed class IncidentEdge
        {
            public int EdgeId { get; set; }
            public int OtherNodeId { get; set; }
        }
    }
}
