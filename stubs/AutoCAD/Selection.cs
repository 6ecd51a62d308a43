// Stand-in for the AutoCAD .NET API: the edge curves of a hatch loop that is not a polyline
// (read by EntitySerializers for the selection snapshot).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract partial class Curve2d
    {
        public abstract Point2d StartPoint { get; }
    }

    public partial class Curve2dCollection : List<Curve2d> { }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class HatchLoop
    {
        public Curve2dCollection Curves { get; } = new Curve2dCollection();
    }
}
