// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.Colors): ACI and true colours.
// Not Autodesk code.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, Foreground = 197, None = 200 }

    public sealed partial class Color
    {
        private Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public static Color FromColorIndex(ColorMethod method, short index) => new(method, index, 0, 0, 0);
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
    }
}
