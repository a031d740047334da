/*
 * Bundles one neighbouring parcel's registry fields into a single immutable record compared by
 * value.
 */
namespace TopoSuite.Services;

/// <summary>
/// Trailing values default to empty strings, or to null for Proprietario, so callers can omit them.
/// </summary>
public record DadosConfrontante(
    string Cns,
    string Matricula,
    string NomeImovel,
    string NomeProprietario,
    string CpfCnpj,
    string TipoProprietario,
    string NomeParcela = "",
    string Comarca = "",
    string TipoRegistro = "",
    string Ccir = "",
    string CodigoSigef = "",
    string AreaSgl = "",
    TopoSuite.Models.ConfrontanteProprietario? Proprietario = null,
    string DwgHandle = "");
