// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.Colors): ACI colours.
// Not Autodesk code.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, Foreground = 197, None = 200 }

    public sealed partial class Color
    {
        private Color(ColorMethod m, short index) { ColorMethod = m; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod method, short index) => new(method, index);
    }
}
