// Part of the stand-in for the host's API (AutoCAD .NET, DBObject.AcadObject): a polyline's COM
// object, which Civil 3D COM calls take as their entity argument. Not Autodesk code.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline
    {
        /// <summary>The COM object (AcadLWPolyline) of this polyline.</summary>
        public object AcadObject => new AcadLWPolyline(this);

        public sealed partial class AcadLWPolyline
        {
            internal Polyline Polyline { get; }
            internal AcadLWPolyline(Polyline p) { Polyline = p; }
        }
    }
}
