// Stand-in for the AutoCAD .NET API: entity highlighting. There is no screen, so highlighting
// draws nothing.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity
    {
        public void Highlight() { }
        public void Unhighlight() { }
    }
}
