/*
 * Plain data holder for one parcel's measures and names, with no logic; ParcelAreaHa is set
 * separately and is not derived from ParcelArea here.
 */
namespace TopoSuite.Models
{
    /// <summary>
    /// Representa os dados de uma parcela do AutoCAD Civil 3D.
    /// </summary>
    public class CivilParcelData
    {
        public double ParcelArea { get; set; }
        public double ParcelAreaHa { get; set; }
        public double ParcelPerimeter { get; set; }
        public int ParcelNumber { get; set; }
        public string ParcelName { get; set; } = "";
        public string ParcelStyle { get; set; } = "";
        public string SiteName { get; set; } = "";
    }
}
