/*
 * A surveyed point with its code, projected coordinates, altitude, per-axis sigma values,
 * geographic coordinates, and a method that defaults to "GPS".
 */
namespace TopoSuite.Models;

public class Vertice
{
    public string Codigo { get; set; } = "";
    public double Este { get; set; }
    public double Norte { get; set; }
    public double Altitude { get; set; }
    public double SigmaE { get; set; }
    public double SigmaN { get; set; }
    public double SigmaZ { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Metodo { get; set; } = "GPS";
}
