/*
 * Holds one owner of an urban property with the personal, spouse, company-representative and
 * estate-representative details as plain strings. Each string defaults to empty, so text built
 * from them never meets null. Only Responsavel raises PropertyChanged. The other fields change
 * silently, so a bound view shows edits to them only when it re-reads the object. Resumo derives a
 * one-line label from Tipo, Falecido and Nome each time it is read.
 */
using System.ComponentModel;

namespace TopoSuite.Models
{
    // Cadastro de proprietario do imovel urbano.
    public class ProprietarioUrbano : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged under the given name; the null-conditional call does nothing when
        /// no handler is attached.
        /// </summary>
        private void Notify(string prop) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        public int Id { get; set; }
        public int ImovelUrbanoId { get; set; }
        /// <summary>
        /// Ordem has no setter logic, so any ordering or uniqueness among owners of one property
        /// must be kept by the code that assigns it.
        /// </summary>
        public int Ordem { get; set; }

        private bool _responsavel;
        /// <summary>
        /// The setter raises the event even when the new value equals the old one, so a check box
        /// bound here refreshes on every assignment.
        /// </summary>
        public bool Responsavel
        {
            get => _responsavel;
            set { _responsavel = value; Notify(nameof(Responsavel)); }
        }

        // PF marcado como falecido: imprime 'Espólio de <Nome>'.
        public bool Falecido { get; set; }

        /// <summary>
        /// The label is built on every read, and there is no notification when Tipo, Nome or
        /// Falecido change. Only the exact, case-sensitive "PJ" takes the company branch, which
        /// ignores Falecido. Any other Tipo, including empty, is treated as PF. Example: Tipo "PF",
        /// Falecido true and Nome "X" give "[PF] Espólio de X"; Tipo "PJ" with the same values
        /// gives "[PJ] X".
        /// </summary>
        public System.String Resumo => Tipo == "PJ"
            ? "[PJ] " + Nome
            : (Falecido ? "[PF] Espólio de " + Nome : "[PF] " + Nome);

        /// <summary>
        /// Defaults to "PF", so a new owner is an individual until changed, and Resumo follows
        /// that.
        /// </summary>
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

        // Campos de pessoa juridica.
        public string Cnpj { get; set; } = "";
        /// <summary>
        /// The representative's fields mirror the owner's individual fields. Later spouse fields
        /// use shortened names (Nac, Prof, NomePaiConjugeRep), so mapping code must use these exact
        /// names.
        /// </summary>
        public string RepresentanteLegal { get; set; } = "";
        public string CpfRepresentante { get; set; } = "";
        public string RgRepresentante { get; set; } = "";
        public string CargoRepresentante { get; set; } = "";
        // Qualificação da pessoa física representante legal
        public string NacionalidadeRepresentante { get; set; } = "";
        public string ProfissaoRepresentante { get; set; } = "";
        public string EstadoCivilRepresentante { get; set; } = "";
        public string EnderecoRepresentante { get; set; } = "";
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

        // Campos de espólio.
        public string TipoRepresentacao { get; set; } = "INVENTARIANTE";
        /// <summary>
        /// This set repeats the representative set for the estate case, alongside
        /// TipoRepresentacao, which defaults to "INVENTARIANTE".
        /// </summary>
        public string NomeRepEspolio { get; set; } = "";
        public string CpfRepEspolio { get; set; } = "";
        public string RgRepEspolio { get; set; } = "";
        public string NacionalidadeRepEspolio { get; set; } = "";
        public string ProfissaoRepEspolio { get; set; } = "";
        public string EstadoCivilRepEspolio { get; set; } = "";
        public string EnderecoRepEspolio { get; set; } = "";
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
    }
}
