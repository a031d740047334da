/*
 * Holds one owner of an urban neighbouring property, attached through ConfrontanteUrbanoId and
 * placed in sequence by Ordem. Its PF, spouse, PJ-representative and estate-representative fields
 * repeat those of the non-urban neighbour owner and of Proprietario exactly. Text fields default
 * to empty strings and Tipo defaults to "PF", so missing data shows up as blanks rather than
 * nulls.
 */
namespace TopoSuite.Models;

public class ConfrontanteProprietarioUrbano
{
    public int Id { get; set; }
    public int ConfrontanteUrbanoId { get; set; }
    public int Ordem { get; set; }
    /// <summary>
    /// This is a plain stored flag that raises no event. More than one owner per urban neighbour
    /// may have it set, because nothing here enforces a single one.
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
    /// A new record is "INVENTARIANTE" even when Falecido is false, so code that picks estate
    /// wording has to look at Falecido rather than at this field.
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
    /// The comparison with "PJ" is ordinal and case-sensitive, so "pj" falls into the PF branch.
    /// Example: Nome "B" with Falecido true and Tipo "PF" yields "[PF] Espólio de B". A PJ record
    /// with Falecido true still yields "[PJ] B", because the estate wording applies only outside
    /// the PJ branch.
    /// </summary>
    public string Resumo => Tipo == "PJ"
        ? $"[PJ] {Nome}"
        : (Falecido ? $"[PF] Espólio de {Nome}" : $"[PF] {Nome}");
}
