// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.GraphicsInterface): transient
// graphics. A command-line host draws nothing, so the manager only keeps the list. Not Autodesk code.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }

    public partial class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new();
        public List<DBObject> Transients { get; } = new();
        public bool AddTransient(DBObject d, TransientDrawingMode mode, int subMode, IntegerCollection viewports) { Transients.Add(d); return true; }
        public bool EraseTransient(DBObject d, IntegerCollection viewports) => Transients.Remove(d);
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial class IntegerCollection : List<int> { }
}
