/*
 * Defines the data model of a wall graph. Edges carry curve geometry and endpoint data, and nodes
 * carry a position. Edges and nodes refer to each other through lists of integer ids rather than
 * object references, so those ids must stay consistent with whatever collections index them.
 * InteriorFaceRecord bundles a face's edge ids, signed area and boundary vertices into a read-only
 * value.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RaldaRix.Services;

public class WallEdge
{
    /// <summary>
    /// The null! initializer only silences nullable warnings: Geometry, like Layer, stays null
    /// until it is assigned.
    /// </summary>
    public Curve Geometry { get; set; } = null!;
    public Extents3d Bounds { get; set; }
    public bool IsExterior { get; set; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public double Length { get; set; }
    public List<int> ConnectedNodeIds { get; set; } = new();
    public string Layer { get; set; } = null!;
    public ObjectId SourceEntityId { get; set; }
}

public class WallNode
{
    public Point3d Position { get; set; }
    public List<int> ConnectedEdgeIds { get; set; } = new();
    /// <summary>
    /// Degree is recounted from ConnectedEdgeIds on each read, so an id added twice counts twice.
    /// </summary>
    public int Degree => ConnectedEdgeIds.Count;
    public bool IsExterior { get; set; }
}

public readonly struct InteriorFaceRecord
{
    public InteriorFaceRecord(
        IReadOnlyList<int> edgeIds,
        double signedArea,
        IReadOnlyList<Point3d> boundaryVertices)
    {
        // The lists are stored by reference, not copied, so later changes to the caller's lists
        // show through the record.
        EdgeIds = edgeIds;
        SignedArea = signedArea;
        BoundaryVertices = boundaryVertices;
    }

    public IReadOnlyList<int> EdgeIds { get; }
    public double SignedArea { get; }
    public IReadOnlyList<Point3d> BoundaryVertices { get; }
}
