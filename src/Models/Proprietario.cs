/*
 * Holds one owner of an Imovel, found through ImovelId and placed by Ordem, with PF, spouse,
 * PJ-representative and estate fields on the same object. Only Responsavel raises PropertyChanged.
 * Every other property, including Nome, Tipo and Falecido that feed Resumo, changes without
 * notice, so bindings on them do not refresh by themselves.
 */
using System.ComponentModel;

namespace TopoSuite.Models;

public class Proprietario : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscribers, the null-conditional call does nothing. Callers pass nameof so the
    /// event name stays in step with the property.
    /// </summary>
    private void Notify(string prop) => PropertyChanged?.Invoke(this, new(prop));

    public int Id { get; set; }
    public int ImovelId { get; set; }
    public int Ordem { get; set; }
    private bool _responsavel;
    /// <summary>
    /// The event fires on every assignment, even when the value is unchanged. Setting one owner
    /// does not clear the flag on the others.
    /// </summary>
    public bool Responsavel { get => _responsavel; set { _responsavel = value; Notify(nameof(Responsavel)); } }

    /// <summary>
    /// Resumo compares this to "PJ" case-sensitively; any other value, including "" or "pj", is
    /// summarised as PF.
    /// </summary>
    public string Tipo { get; set; } = "PF";
    public string Nome { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string Nacionalidade { get; set; } = "";
    public string Endereco { get; set; } = "";
    public string EstadoCivil { get; set; } = "";
    public string Profissao { get; set; } = "";

    // Filiação PF
    public string NomePai { get; set; } = "";
    public string NomeMae { get; set; } = "";

    public string RegimeBens { get; set; } = "";

    // Cônjuge PF
    public string NomeConjuge { get; set; } = "";
    public string CpfConjuge { get; set; } = "";
    public string RgConjuge { get; set; } = "";
    public string NacionalidadeConjuge { get; set; } = "";
    public string ProfissaoConjuge { get; set; } = "";
    public string NomePaiConjuge { get; set; } = "";
    public string NomeMaeConjuge { get; set; } = "";

    // PJ
    public string Cnpj { get; set; } = "";
    /// <summary>
    /// The PJ fields sit beside the PF fields, and changing Tipo does not clear either set.
    /// </summary>
    public string RepresentanteLegal { get; set; } = "";
    public string CpfRepresentante { get; set; } = "";
    public string RgRepresentante { get; set; } = "";
    public string CargoRepresentante { get; set; } = "";
    // Nacionalidade/profissão/estado civil do representante legal
    public string NacionalidadeRepresentante { get; set; } = "";
    public string ProfissaoRepresentante { get; set; } = "";
    public string EstadoCivilRepresentante { get; set; } = "";
    public string EnderecoRepresentante { get; set; } = "";

    // Tipo de representação do espólio: INVENTARIANTE ou PROCURADOR
    public string TipoRepresentacao { get; set; } = "INVENTARIANTE";

    // Inventariante/Procurador do espólio (campos opcionais — usados quando Falecido=true)
    public string NomeRepEspolio { get; set; } = "";
    public string CpfRepEspolio { get; set; } = "";
    public string RgRepEspolio { get; set; } = "";
    public string NacionalidadeRepEspolio { get; set; } = "";
    public string ProfissaoRepEspolio { get; set; } = "";
    public string EstadoCivilRepEspolio { get; set; } = "";
    public string EnderecoRepEspolio { get; set; } = "";
    // Filiação + regime + cônjuge do inventariante ou procurador do espólio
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
    // Filiação + regime + cônjuge do de cujus (proprietário falecido)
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

    // Se o proprietário é falecido (espólio).
    public bool Falecido { get; set; }
    /// <summary>
    /// Falecido only affects non-PJ owners: with Nome "A", a PF estate gives "[PF] Espólio de A",
    /// while a PJ with Falecido set still gives "[PJ] A". Because Resumo raises no event, views
    /// bound to it do not refresh when Nome changes.
    /// </summary>
    public string Resumo => Tipo == "PJ"
        ? $"[PJ] {Nome}"
        : Falecido ? $"[PF] Espólio de {Nome}" : $"[PF] {Nome}";
}
