/*
 * Holds an urban property linked to a drawing object through DwgHandle, SiteName and NomeParcela,
 * with its registry, address and projection settings. It also stores the parcel's area and
 * perimeter as plain numbers.
 */
namespace TopoSuite.Models;

public class ImovelUrbano
{
    public int Id { get; set; }
    public string DwgHandle { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string NomeParcela { get; set; } = "";
    public string NomeImovel { get; set; } = "";
    public string TipoDocumento { get; set; } = "Matrícula";
    public string NumeroDocumento { get; set; } = "";
    public string CnsCartorio { get; set; } = "";
    public string ComarcaCartorio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string UF { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string InscricaoMunicipal { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string NumeroArt { get; set; } = "";
    public string MeridianoCentral { get; set; } = "-45";
    public string Hemisferio { get; set; } = "Sul";
    /// <summary>
    /// Area and perimeter are stored values that start at 0. Nothing in this class computes them
    /// from geometry.
    /// </summary>
    public double AreaParcelM2 { get; set; }
    public double PerimetroParcelM { get; set; }
    public bool Externo { get; set; }

    /// <summary>
    /// The name falls back in order: NomeImovel, then NomeParcela, then a marker with the handle.
    /// For example, both blank with handle "2A7" gives "(sem nome — handle 2A7)".
    /// </summary>
    public string DisplayNome => string.IsNullOrWhiteSpace(NomeImovel)
        ? (string.IsNullOrWhiteSpace(NomeParcela) ? $"(sem nome — handle {DwgHandle})" : NomeParcela)
        : NomeImovel;
}
