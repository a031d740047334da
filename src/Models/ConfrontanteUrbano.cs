/*
 * Describes one urban neighbouring property of an ImovelUrbano: its registry identification,
 * drawing handle, a stored summary of its owners and whether it stays out of the signature area.
 */
namespace TopoSuite.Models;

public class ConfrontanteUrbano
{
    public int Id { get; set; }
    public int ImovelUrbanoId { get; set; }

    public string NomeImovel { get; set; } = "";
    public string NumeroRegistro { get; set; } = "";
    public string TipoRegistro { get; set; } = "Matrícula";
    public string CnsCartorio { get; set; } = "";
    public string Comarca { get; set; } = "";
    public string DwgHandle { get; set; } = "";
    public string ProprietariosResumo { get; set; } = "";

    // True quando o confrontante não deve aparecer na área "ASSINAM:".
    public bool NaoAssina { get; set; }

    /// <summary>
    /// A blank or whitespace-only NomeImovel drops the name, so NumeroRegistro "123" gives "Mat.
    /// 123", and NomeImovel "Lote 4" gives "Lote 4 (Mat. 123)".
    /// </summary>
    public string Resumo => !string.IsNullOrWhiteSpace(NomeImovel)
        ? $"{NomeImovel} (Mat. {NumeroRegistro})"
        : $"Mat. {NumeroRegistro}";
}
