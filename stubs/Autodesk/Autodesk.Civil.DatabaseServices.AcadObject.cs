// Part of the stand-in for the host's API (Civil 3D COM, used through dynamic): a site's COM
// object (AeccSite) with its ParcelSegments, so a closed polyline added to the site forms a parcel
// the way the host does. Written from the plug-in's calls; not Autodesk code.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public partial class Site
    {
        /// <summary>The COM object (AeccSite, used through dynamic): ParcelSegments.</summary>
        public object AcadObject => new AcadSite(this);

        public sealed partial class AcadSite
        {
            private readonly Site _s;
            internal AcadSite(Site s) { _s = s; }
            public AcadParcelSegments ParcelSegments => new(_s);
        }

        public sealed partial class AcadParcelSegments
        {
            private readonly Site _s;
            internal AcadParcelSegments(Site s) { _s = s; }

            /// <summary>
            /// Adds the entity (a polyline's COM object) as parcel segments; a closed outline
            /// forms a new parcel of the site. eraseExisting erases the source entity.
            /// </summary>
            public void AddFromEntity(object entity, bool eraseExisting)
            {
                var pl = ((Polyline.AcadLWPolyline)entity).Polyline;
                if (pl.Closed && pl.NumberOfVertices >= 3)
                {
                    var contorno = new Polyline { Closed = true };
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        contorno.AddVertexAt(i, pl.GetPoint2dAt(i), pl.GetBulgeAt(i), 0, 0);
                    _s.CriarParcela(contorno, $"Property : {_s.Parcelas.Count + 1}");
                }
                if (eraseExisting) pl.Erase();
            }
        }
    }
}
