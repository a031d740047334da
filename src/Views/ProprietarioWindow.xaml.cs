/*
 * Fills the form from a Proprietario, keeps the sections in step with the owner type, the deceased
 * flag and each marital-status combo, and on confirm builds a new Proprietario from the controls
 * of the chosen type. Loading goes through CarregarDados, which sets the radio buttons, checkbox
 * and combos and so raises the same handlers the user triggers later. The four visibility methods
 * share the named controls as state, and each returns early if its target control does not exist
 * yet. The caller should read Resultado only when ShowDialog returns true, because it stays null
 * after cancel or a rejected save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ProprietarioWindow : Window
    {
        /// <summary>
        /// Set only by BtnConfirmar_Click after the name check passes, so it is null whenever
        /// DialogResult is not true.
        /// </summary>
        public Proprietario Resultado { get; private set; }
        /// <summary>
        /// Supplies the identity fields copied into the result and is never modified by the window.
        /// When no owner is passed it is a new Proprietario, so a new record starts from that
        /// type's defaults.
        /// </summary>
        private readonly Proprietario _original;

        /// <summary>
        /// Passing null opens the form for a new owner. CarregarDados must come after
        /// InitializeComponent because it writes to the named controls. The CPF boxes are attached
        /// only after they already hold the loaded values.
        /// </summary>
        public ProprietarioWindow(Proprietario existente = null)
        {
            InitializeComponent();
            _original = existente ?? new Proprietario();
            CarregarDados(_original);
            CpfTextBoxBehavior.Anexar(TxtCpf, TxtCpfConjuge, TxtCpfRepEspolio, TxtCpfConjRepEspolio,
                                      TxtCpfRepresentante, TxtCpfConjRepresentante);
        }

        // ── eventos de visibilidade condicional ──────────────────

        private void RbTipo_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires only on the newly selected radio, but both share a group, so this one
            // handler covers every switch in either direction.
            AtualizarVisibilidadeTipo();
        }

        private void ChkFalecido_Toggled(object sender, RoutedEventArgs e)
        {
            AtualizarVisibilidadeTipo();
        }

        /// <summary>
        /// PF shows the person group and, when the marital status allows, the spouse group, PJ
        /// shows only the company group, and the estate
        /// group appears only for a PF marked deceased. Example: if PJ is checked while ChkFalecido
        /// is still ticked from earlier, falecido is false because it requires isPF, so GrpEspolio
        /// collapses.
        /// </summary>
        private void AtualizarVisibilidadeTipo()
        {
            if (GrpPF == null || GrpPJ == null) return;           // XAML ainda não inicializado
            bool isPF = RbPF.IsChecked == true;
            GrpPF.Visibility       = isPF  ? Visibility.Visible : Visibility.Collapsed;
            if (isPF) AtualizarVisibilidadeConjuge(); else GrpConjuge.Visibility = Visibility.Collapsed;
            bool falecido = isPF && ChkFalecido != null && ChkFalecido.IsChecked == true;
            GrpEspolio.Visibility  = falecido ? Visibility.Visible : Visibility.Collapsed;
            GrpPJ.Visibility       = isPF  ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A Tipo other than "PJ", including null on a new owner, loads as a person. Setting
        /// IsChecked and the combo selections raises their handlers, so visibility follows the data
        /// as it loads. The explicit AtualizarVisibilidade calls cover combos that get no
        /// selection, where no event fires. Only the controls of the loaded type are written, and
        /// the other type's controls stay empty.
        /// </summary>
        private void CarregarDados(Proprietario p)
        {
            if (p.Tipo == "PJ")
            {
                RbPJ.IsChecked           = true;
                TxtRazaoSocial.Text      = p.Nome;
                TxtCnpj.Text             = p.Cnpj;
                TxtRepresentante.Text    = p.RepresentanteLegal;
                TxtCpfRepresentante.Text = p.CpfRepresentante;
                TxtRgRepresentante.Text  = p.RgRepresentante;
                TxtNacRepresentante.Text = p.NacionalidadeRepresentante;
                TxtProfRepresentante.Text= p.ProfissaoRepresentante;
                SelecionarCombo(CmbEcRepresentante, p.EstadoCivilRepresentante);
                TxtCargoRepresentante.Text = p.CargoRepresentante;
                TxtEndRepresentante.Text = p.EnderecoRepresentante;
                SelecionarCombo(CmbRegimeRepresentante, p.RegimeBensRepresentante);
                TxtNomeConjRepresentante.Text = p.ConjugeRepresentante;
                TxtCpfConjRepresentante.Text  = p.CpfConjugeRepresentante;
                TxtRgConjRepresentante.Text   = p.RgConjugeRepresentante;
                TxtNacConjRepresentante.Text  = p.NacConjugeRepresentante;
                TxtProfConjRepresentante.Text = p.ProfConjugeRepresentante;
                TxtPaiConjRepresentante.Text  = p.NomePaiConjugeRep;
                TxtMaeConjRepresentante.Text  = p.NomeMaeConjugeRep;
                AtualizarVisibilidadeConjRepresentante();
            }
            else
            {
                RbPF.IsChecked      = true;
                TxtNome.Text        = p.Nome;
                TxtCpf.Text         = p.Cpf;
                TxtRg.Text          = p.Rg;
                TxtNacionalidade.Text = p.Nacionalidade;
                TxtProfissao.Text   = p.Profissao;
                SelecionarCombo(CmbEstadoCivil, p.EstadoCivil);
                SelecionarCombo(CmbRegimeBens,  p.RegimeBens);
                TxtNomePai.Text     = p.NomePai;
                TxtNomeMae.Text     = p.NomeMae;
                TxtEndereco.Text    = p.Endereco;
                TxtNomeConjuge.Text = p.NomeConjuge;
                TxtCpfConjuge.Text  = p.CpfConjuge;
                TxtRgConjuge.Text   = p.RgConjuge;
                TxtNacConjuge.Text  = p.NacionalidadeConjuge;
                TxtProfConjuge.Text = p.ProfissaoConjuge;
                TxtNomePaiConjuge.Text = p.NomePaiConjuge;
                TxtNomeMaeConjuge.Text = p.NomeMaeConjuge;
                AtualizarVisibilidadeConjuge();
                // The box starts unchecked, so only a true value raises Checked here. A false
                // value leaves GrpEspolio as the RbPF change set it.
                ChkFalecido.IsChecked        = p.Falecido;
                SelecionarCombo(CmbTipoRepEspolio, p.TipoRepresentacao);
                TxtNomeRepEspolio.Text       = p.NomeRepEspolio;
                TxtCpfRepEspolio.Text        = p.CpfRepEspolio;
                TxtRgRepEspolio.Text         = p.RgRepEspolio;
                TxtNacRepEspolio.Text        = p.NacionalidadeRepEspolio;
                TxtProfRepEspolio.Text       = p.ProfissaoRepEspolio;
                SelecionarCombo(CmbEcRepEspolio, p.EstadoCivilRepEspolio);
                TxtEndRepEspolio.Text        = p.EnderecoRepEspolio;
                SelecionarCombo(CmbRegimeRepEspolio, p.RegimeBensRepEspolio);
                TxtNomePaiRepEspolio.Text    = p.NomePaiRepEspolio;
                TxtNomeMaeRepEspolio.Text    = p.NomeMaeRepEspolio;
                TxtNomeConjRepEspolio.Text   = p.ConjugeRepEspolio;
                TxtCpfConjRepEspolio.Text    = p.CpfConjugeRepEspolio;
                TxtRgConjRepEspolio.Text     = p.RgConjugeRepEspolio;
                TxtNacConjRepEspolio.Text    = p.NacConjugeRepEspolio;
                TxtProfConjRepEspolio.Text   = p.ProfConjugeRepEspolio;
                TxtPaiConjRepEspolio.Text    = p.NomePaiConjugeRepEspolio;
                TxtMaeConjRepEspolio.Text    = p.NomeMaeConjugeRepEspolio;
                AtualizarVisibilidadeConjRepEspolio();
            }
        }

        private void CmbEstadoCivil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarVisibilidadeConjuge();
        }

        /// <summary>
        /// The spouse group and the property-regime label and combo are shown only for Casado(a) or
        /// União Estável. The match is on the item's exact display text, so renaming a ComboBoxItem
        /// changes this rule. With no selection ec is empty and all three collapse.
        /// </summary>
        private void AtualizarVisibilidadeConjuge()
        {
            if (GrpConjuge == null) return;
            var item = CmbEstadoCivil.SelectedItem as ComboBoxItem;
            string ec = item?.Content?.ToString() ?? "";
            bool visivel = ec == "Casado(a)" || ec == "União Estável";
            GrpConjuge.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
            LblRegimeBens.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
            CmbRegimeBens.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CmbEcRepEspolio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarVisibilidadeConjRepEspolio();
        }

        /// <summary>
        /// Uses the same rule for the estate representative, but only the spouse group toggles; the
        /// representative's own regime label and combo stay visible.
        /// </summary>
        private void AtualizarVisibilidadeConjRepEspolio()
        {
            if (GrpConjugeRepEspolio == null) return;
            var item = CmbEcRepEspolio.SelectedItem as ComboBoxItem;
            string ec = item?.Content?.ToString() ?? "";
            bool visivel = ec == "Casado(a)" || ec == "União Estável";
            GrpConjugeRepEspolio.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CmbEcRepresentante_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarVisibilidadeConjRepresentante();
        }

        /// <summary>
        /// Uses the same rule for the company's legal representative, toggling the spouse group and
        /// the regime label and combo together.
        /// </summary>
        private void AtualizarVisibilidadeConjRepresentante()
        {
            if (GrpConjugeRepresentante == null) return;
            var item = CmbEcRepresentante.SelectedItem as ComboBoxItem;
            string ec = item?.Content?.ToString() ?? "";
            bool visivel = ec == "Casado(a)" || ec == "União Estável";
            GrpConjugeRepresentante.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
            LblRegimeRepresentante.Visibility  = visivel ? Visibility.Visible : Visibility.Collapsed;
            CmbRegimeRepresentante.Visibility  = visivel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a new object rather than editing _original, so a cancelled or rejected save
        /// leaves the caller's instance unchanged. Every control of the chosen type is read whether
        /// visible or not, so spouse or estate text typed earlier is saved even after the status
        /// that showed it changes.
        /// </summary>
        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // Runs on all six CPF boxes, including those of the type not being saved, before any
            // text is read.
            CpfTextBoxBehavior.MarcarTodos(TxtCpf, TxtCpfConjuge, TxtCpfRepEspolio, TxtCpfConjRepEspolio,
                                           TxtCpfRepresentante, TxtCpfConjRepresentante);
            // Only these four values carry over. Every field of the other owner type is left at
            // Proprietario's defaults, so switching an owner from PF to PJ drops the person data.
            var p = new Proprietario
            {
                Id      = _original.Id,
                ImovelId= _original.ImovelId,
                Ordem   = _original.Ordem,
                Responsavel = _original.Responsavel,
            };

            if (RbPJ.IsChecked == true)
            {
                p.Tipo                      = "PJ";
                p.Nome                      = TxtRazaoSocial.Text.Trim();
                p.Cnpj                      = TxtCnpj.Text.Trim();
                p.RepresentanteLegal        = TxtRepresentante.Text.Trim();
                p.CpfRepresentante          = TxtCpfRepresentante.Text.Trim();
                p.RgRepresentante           = TxtRgRepresentante.Text.Trim();
                p.NacionalidadeRepresentante= TxtNacRepresentante.Text.Trim();
                p.ProfissaoRepresentante    = TxtProfRepresentante.Text.Trim();
                p.EstadoCivilRepresentante  = LerCombo(CmbEcRepresentante);
                p.CargoRepresentante        = TxtCargoRepresentante.Text.Trim();
                p.EnderecoRepresentante     = TxtEndRepresentante.Text.Trim();
                p.RegimeBensRepresentante   = LerCombo(CmbRegimeRepresentante);
                p.ConjugeRepresentante      = TxtNomeConjRepresentante.Text.Trim();
                p.CpfConjugeRepresentante   = TxtCpfConjRepresentante.Text.Trim();
                p.RgConjugeRepresentante    = TxtRgConjRepresentante.Text.Trim();
                p.NacConjugeRepresentante   = TxtNacConjRepresentante.Text.Trim();
                p.ProfConjugeRepresentante  = TxtProfConjRepresentante.Text.Trim();
                p.NomePaiConjugeRep         = TxtPaiConjRepresentante.Text.Trim();
                p.NomeMaeConjugeRep         = TxtMaeConjRepresentante.Text.Trim();
            }
            else
            {
                p.Tipo                    = "PF";
                p.Nome                    = TxtNome.Text.Trim();
                p.Cpf                     = TxtCpf.Text.Trim();
                p.Rg                      = TxtRg.Text.Trim();
                p.Nacionalidade           = TxtNacionalidade.Text.Trim();
                p.Profissao               = TxtProfissao.Text.Trim();
                p.EstadoCivil             = LerCombo(CmbEstadoCivil);
                p.RegimeBens              = LerCombo(CmbRegimeBens);
                p.NomePai                 = TxtNomePai.Text.Trim();
                p.NomeMae                 = TxtNomeMae.Text.Trim();
                p.Endereco                = TxtEndereco.Text.Trim();
                p.NomeConjuge             = TxtNomeConjuge.Text.Trim();
                p.CpfConjuge              = TxtCpfConjuge.Text.Trim();
                p.RgConjuge               = TxtRgConjuge.Text.Trim();
                p.NacionalidadeConjuge    = TxtNacConjuge.Text.Trim();
                p.ProfissaoConjuge        = TxtProfConjuge.Text.Trim();
                p.NomePaiConjuge          = TxtNomePaiConjuge.Text.Trim();
                p.NomeMaeConjuge          = TxtNomeMaeConjuge.Text.Trim();
                p.Falecido                = ChkFalecido.IsChecked == true;
                var tipoRep               = LerCombo(CmbTipoRepEspolio);
                // With no representation type chosen, the value saved is INVENTARIANTE, the first
                // item of CmbTipoRepEspolio. This happens even when Falecido is false.
                p.TipoRepresentacao       = string.IsNullOrEmpty(tipoRep) ? "INVENTARIANTE" : tipoRep;
                p.NomeRepEspolio          = TxtNomeRepEspolio.Text.Trim();
                p.CpfRepEspolio           = TxtCpfRepEspolio.Text.Trim();
                p.RgRepEspolio            = TxtRgRepEspolio.Text.Trim();
                p.NacionalidadeRepEspolio = TxtNacRepEspolio.Text.Trim();
                p.ProfissaoRepEspolio     = TxtProfRepEspolio.Text.Trim();
                p.EstadoCivilRepEspolio   = LerCombo(CmbEcRepEspolio);
                p.EnderecoRepEspolio      = TxtEndRepEspolio.Text.Trim();
                p.RegimeBensRepEspolio    = LerCombo(CmbRegimeRepEspolio);
                p.NomePaiRepEspolio       = TxtNomePaiRepEspolio.Text.Trim();
                p.NomeMaeRepEspolio       = TxtNomeMaeRepEspolio.Text.Trim();
                p.ConjugeRepEspolio       = TxtNomeConjRepEspolio.Text.Trim();
                p.CpfConjugeRepEspolio    = TxtCpfConjRepEspolio.Text.Trim();
                p.RgConjugeRepEspolio     = TxtRgConjRepEspolio.Text.Trim();
                p.NacConjugeRepEspolio    = TxtNacConjRepEspolio.Text.Trim();
                p.ProfConjugeRepEspolio   = TxtProfConjRepEspolio.Text.Trim();
                p.NomePaiConjugeRepEspolio = TxtPaiConjRepEspolio.Text.Trim();
                p.NomeMaeConjugeRepEspolio = TxtMaeConjRepEspolio.Text.Trim();
            }

            // For PJ, Nome holds the razão social; for PF it holds the person's name. The text is
            // already trimmed, so a name of only spaces fails here, and the window stays open with
            // the entered data.
            if (string.IsNullOrWhiteSpace(p.Nome))
            {
                MessageBox.Show("Informe o nome do proprietário.", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Resultado = p;
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Resultado is never assigned on this path, so the caller sees null.
            DialogResult = false;
            Close();
        }

        // ── utilitários de ComboBox ──────────────────────────────

        private static void SelecionarCombo(ComboBox cmb, string valor)
        {
            // A null or empty value keeps the combo's current selection. A value with no item
            // whose text matches exactly is also ignored, so stored text outside the XAML items
            // never shows. Every item must be a ComboBoxItem, or the typed foreach cast throws.
            if (string.IsNullOrEmpty(valor)) return;
            foreach (ComboBoxItem item in cmb.Items)
                if (item.Content?.ToString() == valor)
                { cmb.SelectedItem = item; return; }
        }

        private static string LerCombo(ComboBox cmb)
        {
            // Returns the selected item's display text, or an empty string when nothing is
            // selected, so model fields never receive null from a combo. It round-trips with
            // SelecionarCombo only while both see the same item texts.
            return (cmb.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        }
    }
}
