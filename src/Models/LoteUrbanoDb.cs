/*
 * Stores an urban lot row in flat form: the owner is kept as single name and document strings
 * rather than as owner records. The projection defaults match those of ImovelUrbano and Gleba.
 */
namespace TopoSuite.Models;

/// <summary>
/// Lote urbano do banco do TopoSuite (SQLite).
/// </summary>
public class LoteUrbanoDb
{
    public int Id { get; set; }
    public string DwgHandle { get; set; } = "";
    public string NomeParcela { get; set; } = "";
    public string NomeImovel { get; set; } = "";
    public string Matricula { get; set; } = "";
    public string TipoDocumento { get; set; } = "Matrícula";
    public string Endereco { get; set; } = "";
    public string InscricaoMunicipal { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string UF { get; set; } = "";
    public string Proprietario { get; set; } = "";
    public string CpfCnpj { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string MeridianoCentral { get; set; } = "-45";
    public string Hemisferio { get; set; } = "Sul";
    /// <summary>
    /// Both values start at 0 and are only what was assigned. Nothing here derives them from
    /// geometry.
    /// </summary>
    public double AreaParcelM2 { get; set; }
    public double PerimetroParcelM { get; set; }
}
