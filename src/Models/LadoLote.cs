/*
 * Models one side of a lot perimeter as a start–end vertex pair with its own distance, azimuth,
 * type and neighbour text. A side can also be split into groups per neighbour, each group made of
 * straight or arc segments between VerticeGleba points, and its length is then taken from those
 * groups instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace TopoSuite.Models;

public class LadoLote
{
    public int Id { get; set; }
    public int LoteId { get; set; }
    public int Ordem { get; set; }
    public double VerticeInicioEste { get; set; }
    public double VerticeInicioNorte { get; set; }
    public double VerticeInicioAlt { get; set; }
    public double VerticeFimEste { get; set; }
    public double VerticeFimNorte { get; set; }
    public double VerticeFimAlt { get; set; }
    public double Distancia { get; set; }
    public double Azimute { get; set; }
    public string Tipo { get; set; } = "";
    public string Confrontante { get; set; } = "";
    public string VerticeInicioCodigo { get; set; } = "";
    public string VerticeFimCodigo { get; set; } = "";
    public List<GrupoConfrontanteLado> GruposConfrontante { get; set; } = new();
    /// <summary>
    /// Groups take precedence whenever at least one exists, and Distancia is then ignored. Example:
    /// one group with segments 10 and 5.5 plus another with 4 gives 19.5 even if Distancia holds
    /// 20. With no groups, Distancia is returned as is.
    /// </summary>
    public double DistanciaTotal => GruposConfrontante.Count > 0
        ? GruposConfrontante.Sum(g => g.DistanciaTotal)
        : Distancia;
}

public class GrupoConfrontanteLado
{
    public string NomeConfrontante { get; set; } = "";
    public List<SegmentoLado> Segmentos { get; set; } = new();
    /// <summary>
    /// A group with no segments sums to 0 and adds nothing to the side total.
    /// </summary>
    public double DistanciaTotal => Segmentos.Sum(s => s.Distancia);
}

public class SegmentoLado
{
    /// <summary>
    /// The null! initialisers leave both vertices null on a new segment, so they must be assigned
    /// before anything reads them.
    /// </summary>
    public VerticeGleba VerticeInicio { get; set; } = null!;
    public VerticeGleba VerticeFim { get; set; } = null!;
    public double AzimuteDeg { get; set; }
    public double Distancia { get; set; }
    public bool IsArco { get; set; }
    public double Bulge { get; set; }
    public double Raio { get; set; }
    public bool SentidoHorario { get; set; }
}
