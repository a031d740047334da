/*
 * Holds one owner of a non-urban neighbouring property, attached to its parent through
 * ConfrontanteId and placed in sequence by Ordem. Its personal, spouse, company-representative and
 * estate-representative fields match Proprietario name for name. Every text field starts as an
 * empty string and Tipo starts as "PF", so a new record reads as a living PF owner with no data
 * filled in.
 */
namespace TopoSuite.Models;

public class ConfrontanteProprietario
{
    public int Id { get; set; }
    public int ConfrontanteId { get; set; }
    public int Ordem { get; set; }
    /// <summary>
    /// Responsavel is a plain flag with no change notice, unlike Proprietario.Responsavel. Nothing
    /// here stops several owners of the same neighbour from being marked responsible at once.
    /// </summary>
    public bool Responsavel { get; set; }

    public string Tipo { get; set; } = "PF";
    public string Nome { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string Nacionalidade { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string EstadoCivil { get; set; } = "";
    public string Profissao { get; set; } = "";
    public string NomePai { get; set; } = "";
    public string NomeMae { get; set; } = "";
    public string RegimeBens { get; set; } = "";
    public string NomeConjuge { get; set; } = "";
    public string CpfConjuge { get; set; } = "";
    public string RgConjuge { get; set; } = "";
    public string NacionalidadeConjuge { get; set; } = "";
    public string ProfissaoConjuge { get; set; } = "";
    public string NomePaiConjuge { get; set; } = "";
    public string NomeMaeConjuge { get; set; } = "";

    public string Cnpj { get; set; } = "";
    public string RepresentanteLegal { get; set; } = "";
    public string CpfRepresentante { get; set; } = "";
    public string RgRepresentante { get; set; } = "";
    public string CargoRepresentante { get; set; } = "";
    public string NacionalidadeRepresentante { get; set; } = "";
    public string ProfissaoRepresentante { get; set; } = "";
    public string EstadoCivilRepresentante { get; set; } = "";
    public string EnderecoRepresentante { get; set; } = "";
    /// <summary>
    /// This defaults to "INVENTARIANTE" on every new record, whether or not Falecido is set, so its
    /// value alone does not show that the owner is an estate.
    /// </summary>
    public string TipoRepresentacao { get; set; } = "INVENTARIANTE";

    public string NomeRepEspolio { get; set; } = "";
    public string CpfRepEspolio { get; set; } = "";
    public string RgRepEspolio { get; set; } = "";
    public string NacionalidadeRepEspolio { get; set; } = "";
    public string ProfissaoRepEspolio { get; set; } = "";
    public string EstadoCivilRepEspolio { get; set; } = "";
    public string EnderecoRepEspolio { get; set; } = "";
    public string NomePaiRepresentante { get; set; } = "";
    public string NomeMaeRepresentante { get; set; } = "";
    public string RegimeBensRepresentante { get; set; } = "";
    public string ConjugeRepresentante { get; set; } = "";
    public string CpfConjugeRepresentante { get; set; } = "";
    public string RgConjugeRepresentante { get; set; } = "";
    public string NacConjugeRepresentante { get; set; } = "";
    public string ProfConjugeRepresentante { get; set; } = "";
    public string NomePaiConjugeRep { get; set; } = "";
    public string NomeMaeConjugeRep { get; set; } = "";
    public string NomePaiRepEspolio { get; set; } = "";
    public string NomeMaeRepEspolio { get; set; } = "";
    public string RegimeBensRepEspolio { get; set; } = "";
    public string ConjugeRepEspolio { get; set; } = "";
    public string CpfConjugeRepEspolio { get; set; } = "";
    public string RgConjugeRepEspolio { get; set; } = "";
    public string NacConjugeRepEspolio { get; set; } = "";
    public string ProfConjugeRepEspolio { get; set; } = "";
    public string NomePaiConjugeRepEspolio { get; set; } = "";
    public string NomeMaeConjugeRepEspolio { get; set; } = "";

    public bool Falecido { get; set; }
    /// <summary>
    /// Only the exact, case-sensitive value "PJ" takes the first branch, and Falecido is checked
    /// only for every other Tipo. With Nome "A", Tipo "PJ" gives "[PJ] A", Tipo "PF" with Falecido
    /// set gives "[PF] Espólio de A", and Tipo "" gives "[PF] A". A null Nome becomes an empty
    /// string inside the interpolation, so Resumo itself is never null.
    /// </summary>
    public string Resumo => Tipo == "PJ"
        ? $"[PJ] {Nome}"
        : (Falecido ? $"[PF] Espólio de {Nome}" : $"[PF] {Nome}");
}
