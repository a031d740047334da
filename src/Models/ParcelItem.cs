/*
 * A list entry for a drawing parcel, holding its AutoCAD ObjectId, site and parcel names, handle
 * and style. All properties are init-only, and ToString shows Nome.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace TopoSuite.Models;

public class ParcelItem
{
    public ObjectId Id { get; init; }
    public string Nome { get; init; } = "";
    public string SiteName { get; init; } = "";
    public string ParcelName { get; init; } = "";
    public string Handle { get; init; } = "";
    public string Estilo { get; init; } = "";

    public override string ToString() => Nome;
}
