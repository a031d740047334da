/*
 * Holds the registry, location, responsibility-record and area text of a non-urban property that
 * Gleba rows point to through ImovelId. Two derived strings format it for lists and headings
 * without changing stored data.
 */
namespace TopoSuite.Models;

public class Imovel
{
    public int Id { get; set; }
    public string NomeImovel { get; set; } = "";
    /// <summary>
    /// New records default to these fixed strings for service nature, status, area nature and
    /// document type. Only the blank fields need user input.
    /// </summary>
    public string NaturezaServico { get; set; } = "Particular";
    public string Situacao { get; set; } = "Imóvel Registrado";
    public string NaturezaArea { get; set; } = "Particular";
    public string TipoDocumento { get; set; } = "Matrícula";
    public string NumeroDocumento { get; set; } = "";
    public string CnsCartorio { get; set; } = "";
    public string ComarcaCartorio { get; set; } = "";
    public string NumeroCcir { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string UF { get; set; } = "";
    public string NumeroArt { get; set; } = "";
    public string DescricaoAreaManual { get; set; } = "";
    public string AreaRegistro { get; set; } = "";
    public string Localidade { get; set; } = "";

    /// <summary>"SP-SP" ou "Município-UF" — usado em listas e cabeçalhos.</summary>
    public string MunicipioUf
    {
        get
        {
            // Null parts count as empty and both parts are trimmed, so no stray dash appears.
            // Municipio " X " with UF "" gives "X", UF "SP" alone gives "SP", and both give
            // "X-SP".
            string m = (Municipio ?? "").Trim();
            string u = (UF ?? "").Trim();
            if (m.Length == 0 && u.Length == 0) return "";
            if (u.Length == 0) return m;
            if (m.Length == 0) return u;
            return m + "-" + u;
        }
        set
        {
            // Inverse of get: "X-SP" (or the list's "X/SP") splits at the last separator when a
            // state abbreviation follows it; anything else ("Xangri-Lá") is the municipality alone.
            string t = (value ?? "").Trim();
            int i = t.LastIndexOfAny(new[] { '-', '/' });
            string uf = i >= 0 ? t[(i + 1)..].Trim() : "";
            bool temUf = TopoSuite.Services.SigefSearchService.ListaUfs
                .Any(x => x.cod.Equals(uf, StringComparison.OrdinalIgnoreCase));
            Municipio = temUf ? t[..i].Trim() : t;
            UF = temUf ? uf.ToUpperInvariant() : "";
        }
    }

    /// <summary>"Nome do Imovel (Mat. 52.386)" pra exibição em listas.</summary>
    public string DisplayNome => string.IsNullOrWhiteSpace(NumeroDocumento)
        ? NomeImovel
        : $"{NomeImovel} (Mat. {NumeroDocumento})";
}
