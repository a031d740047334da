/*
 * Stores one perimeter segment of a lot row, found through LoteId and placed by Ordem. It holds
 * named start and end vertices with their coordinates and altitudes, a bulge value, a side type
 * defaulting to "FRENTE", and the neighbour text.
 */
namespace TopoSuite.Models;

/// <summary>Segmento do perímetro de um lote do banco, com bulge (arco/reta).</summary>
public class SegmentoLoteDb
{
    public int Id { get; set; }
    public int LoteId { get; set; }
    public int Ordem { get; set; }
    public string VerticeInicio { get; set; } = "";
    public string VerticeFim { get; set; } = "";
    public double EsteInicio { get; set; }
    public double NorteInicio { get; set; }
    public double AltitudeInicio { get; set; }
    public double EsteFim { get; set; }
    public double NorteFim { get; set; }
    public double AltitudeFim { get; set; }
    public double Bulge { get; set; }
    public string Tipo { get; set; } = "FRENTE";
    public string Confrontante { get; set; } = "";
}
