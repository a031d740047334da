/*
 * One plot of an Imovel, placed by Ordem and linked to a drawing object by DwgHandle, with its own
 * projection settings, side type and an optional owner id that stays null when no owner is linked.
 */
namespace TopoSuite.Models;

public class Gleba
{
    public int Id { get; set; }
    public int ImovelId { get; set; }
    public int Ordem { get; set; }
    public string NomeGleba { get; set; } = "";
    public string DwgHandle { get; set; } = "";
    public string MeridianoCentral { get; set; } = "-45";
    public string Hemisferio { get; set; } = "Sul";
    public int? ProprietarioId { get; set; }
    public string TipoLado { get; set; } = "Externo";
    public string AreaSgl { get; set; } = "";
    public string CodigoSigef { get; set; } = "";
}
