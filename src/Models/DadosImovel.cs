/*
 * A flat bundle of property, owner, registry, responsible-professional and geodetic data plus the
 * list of vertices. The owner is held as single strings rather than as Proprietario records.
 */
using System.Collections.Generic;

namespace TopoSuite.Models;

public class DadosImovel
{
    public string NomeImovel { get; set; } = "";
    public string Proprietario { get; set; } = "";
    public string CpfCnpj { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string UF { get; set; } = "";
    public string Comarca { get; set; } = "";
    public string NumeroMatricula { get; set; } = "";
    public string CartorioRegistro { get; set; } = "";
    public string Responsavel { get; set; } = "";
    public string CreaArt { get; set; } = "";
    public string SistemaGeodesico { get; set; } = "SIRGAS 2000";
    public string Fuso { get; set; } = "";
    public double AreaHa { get; set; }
    /// <summary>
    /// The list starts empty, so it is never null unless a caller replaces it.
    /// </summary>
    public List<Vertice> Vertices { get; set; } = new();
}
