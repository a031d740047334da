/*
 * Edits one urban lot owner in a modal WPF dialog. The constructor copies an existing
 * ProprietarioUrbano, or a blank one, into the form, and Confirmar builds a new ProprietarioUrbano
 * from the form and exposes it as Resultado. A Tipo of "PJ" selects the company section; any other
 * value, including null, selects the natural-person section with its spouse and
 * estate-representative groups. Three marital-status combos show or hide their spouse groups
 * through matching Atualizar methods, which return early if InitializeComponent has not yet
 * created the controls. The caller should read Resultado only after the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ProprietarioUrbanoWindow : Window
    {
        /// <summary>
        /// Never null once the constructor has run. The dialog never writes to it; it only supplies
        /// the initial field values and the identity fields copied into the result.
        /// </summary>
        private readonly ProprietarioUrbano _original;
        /// <summary>
        /// Stays null until a confirmation passes the name check, so a cancelled or closed dialog
        /// leaves it null.
        /// </summary>
        public ProprietarioUrbano Resultado { get; private set; }

        /// <summary>
        /// Passing nothing opens an empty form for a new owner; passing a record opens it for
        /// editing.
        /// </summary>
        public ProprietarioUrbanoWindow(ProprietarioUrbano existente = null)
        {
            // Must run before CarregarDados, because loading writes straight into the named
            // controls that this call creates.
            InitializeComponent();
            _original = existente ?? new ProprietarioUrbano();
            CarregarDados(_original);

            // Anexar máscara de CPF a todas as caixas de CPF da janela
            CpfTextBoxBehavior.Anexar(
                TxtCpf, TxtCpfConjuge,
                TxtCpfRepEspolio, TxtCpfConjRepEspolio,
                TxtCpfRepresentante, TxtCpfConjRepresentante);
        }

        // ── Alternância PF / PJ ────────────────────────────

        private void RbTipo_Changed(object sender, RoutedEventArgs e)
        {
            // Durante InitializeComponent os RadioButtons disparam o evento
            // antes dos GroupBoxes serem inicializados — verificar null protege.
            if (GrpPF == null || GrpPJ == null) return;

            // Both radio buttons use this handler on Checked only. Checking RbPJ unchecks RbPF, so
            // reading RbPF alone tells which type is active.
            bool isPF = RbPF.IsChecked == true;
            GrpPF.Visibility = isPF ? Visibility.Visible : Visibility.Collapsed;
            if (isPF && CmbEstadoCivil != null) AtualizarVisibilidadeConjuge();
            else GrpConjuge.Visibility = Visibility.Collapsed;
            GrpEspolio.Visibility = isPF ? Visibility.Visible : Visibility.Collapsed;
            GrpPJ.Visibility = isPF ? Visibility.Collapsed : Visibility.Visible;
        }

        // ── Carregar dados nos campos ──────────────────────

        private void CarregarDados(ProprietarioUrbano p)
        {
            // The match is exact and case-sensitive. "pj", null or "" all fall to the
            // natural-person branch. Only the chosen branch's controls are filled; the other
            // type's controls keep their empty defaults.
            if (p.Tipo == "PJ")
            {
                // Checking this raises RbTipo_Changed, which swaps the visible groups to the
                // company section.
                RbPJ.IsChecked            = true;
                TxtRazaoSocial.Text       = p.Nome;
                TxtCnpj.Text              = p.Cnpj;
                TxtRepresentante.Text     = p.RepresentanteLegal;
                TxtCpfRepresentante.Text  = p.CpfRepresentante;
                TxtRgRepresentante.Text   = p.RgRepresentante;
                TxtNacRepresentante.Text  = p.NacionalidadeRepresentante;
                TxtProfRepresentante.Text = p.ProfissaoRepresentante;
                // SelecionarCombo leaves the combo unchanged when the stored value is empty or
                // matches no item, so the XAML default stays in place.
                SelecionarCombo(CmbEcRepresentante, p.EstadoCivilRepresentante);
                TxtCargoRepresentante.Text = p.CargoRepresentante;
                TxtEndRepresentante.Text   = p.EnderecoRepresentante;
                SelecionarCombo(CmbRegimeRepresentante, p.RegimeBensRepresentante);
                TxtNomeConjRepresentante.Text  = p.ConjugeRepresentante;
                TxtCpfConjRepresentante.Text   = p.CpfConjugeRepresentante;
                TxtRgConjRepresentante.Text    = p.RgConjugeRepresentante;
                TxtNacConjRepresentante.Text   = p.NacConjugeRepresentante;
                TxtProfConjRepresentante.Text  = p.ProfConjugeRepresentante;
                TxtPaiConjRepresentante.Text   = p.NomePaiConjugeRep;
                TxtMaeConjRepresentante.Text   = p.NomeMaeConjugeRep;
                // Recomputes the spouse-group visibility from whatever the combo now shows, so the
                // layout matches the loaded marital status.
                AtualizarVisibilidadeConjRepresentante();
            }
            else
            {
                RbPF.IsChecked            = true;
                TxtNome.Text              = p.Nome;
                TxtCpf.Text               = p.Cpf;
                TxtRg.Text                = p.Rg;
                TxtNacionalidade.Text     = p.Nacionalidade;
                TxtProfissao.Text         = p.Profissao;
                SelecionarCombo(CmbEstadoCivil, p.EstadoCivil);
                SelecionarCombo(CmbRegimeBens,  p.RegimeBens);
                TxtNomePai.Text           = p.NomePai;
                TxtNomeMae.Text           = p.NomeMae;
                TxtEndereco.Text          = p.Endereco;
                TxtNomeConjuge.Text       = p.NomeConjuge;
                TxtCpfConjuge.Text        = p.CpfConjuge;
                TxtRgConjuge.Text         = p.RgConjuge;
                TxtNacConjuge.Text        = p.NacionalidadeConjuge;
                TxtProfConjuge.Text       = p.ProfissaoConjuge;
                TxtNomePaiConjuge.Text    = p.NomePaiConjuge;
                TxtNomeMaeConjuge.Text    = p.NomeMaeConjuge;
                AtualizarVisibilidadeConjuge();
                ChkFalecido.IsChecked        = p.Falecido;
                // The XAML preselects INVENTARIANTE, so an empty stored value keeps that choice.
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

        // ── Estado civil → mostrar/ocultar Cônjuge ─────────

        private void CmbEstadoCivil_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AtualizarVisibilidadeConjuge();

        /// <summary>
        /// Shared by the SelectionChanged handler, RbTipo_Changed and CarregarDados.
        /// </summary>
        private void AtualizarVisibilidadeConjuge()
        {
            if (GrpConjuge == null) return; // guard: chamado durante InitializeComponent
            var sel   = CmbEstadoCivil.SelectedItem as ComboBoxItem;
            // If nothing is selected, ec becomes "" and the spouse fields are hidden.
            string ec = sel?.Content?.ToString() ?? "";
            // These literals must match the ComboBoxItem Content text in the XAML exactly. For
            // example, "Casado(a)" shows the spouse fields, and "Viúvo(a)" or "Divorciado(a)"
            // hides them.
            bool casado = ec == "Casado(a)" || ec == "União Estável";
            GrpConjuge.Visibility   = casado ? Visibility.Visible : Visibility.Collapsed;
            LblRegimeBens.Visibility = casado ? Visibility.Visible : Visibility.Collapsed;
            // The property-regime label and combo are shown and hidden together with the spouse
            // group.
            CmbRegimeBens.Visibility = casado ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Espólio EC → mostrar/ocultar Cônjuge do Espólio ─

        private void CmbEcRepEspolio_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AtualizarVisibilidadeConjRepEspolio();

        /// <summary>
        /// Unlike the other two Atualizar methods, this one toggles only the spouse group. The
        /// estate representative's regime label and combo stay visible whatever the status.
        /// </summary>
        private void AtualizarVisibilidadeConjRepEspolio()
        {
            if (GrpConjugeRepEspolio == null) return; // guard: chamado durante InitializeComponent
            var sel   = CmbEcRepEspolio.SelectedItem as ComboBoxItem;
            string ec = sel?.Content?.ToString() ?? "";
            bool casado = ec == "Casado(a)" || ec == "União Estável";
            GrpConjugeRepEspolio.Visibility = casado ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── PJ EC → mostrar/ocultar Cônjuge do Representante ─

        private void CmbEcRepresentante_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AtualizarVisibilidadeConjRepresentante();

        /// <summary>
        /// Same rule as AtualizarVisibilidadeConjuge, applied to the company's legal
        /// representative. It also toggles that representative's regime label and combo.
        /// </summary>
        private void AtualizarVisibilidadeConjRepresentante()
        {
            if (GrpConjugeRepresentante == null) return;
            var sel   = CmbEcRepresentante.SelectedItem as ComboBoxItem;
            string ec = sel?.Content?.ToString() ?? "";
            bool casado = ec == "Casado(a)" || ec == "União Estável";
            GrpConjugeRepresentante.Visibility = casado ? Visibility.Visible : Visibility.Collapsed;
            LblRegimeRepresentante.Visibility  = casado ? Visibility.Visible : Visibility.Collapsed;
            CmbRegimeRepresentante.Visibility  = casado ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Confirmar ──────────────────────────────────────

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // Garante formatação de máscara CPF em todas as caixas antes de ler os valores
            CpfTextBoxBehavior.MarcarTodos(
                TxtCpf, TxtCpfConjuge,
                TxtCpfRepEspolio, TxtCpfConjRepEspolio,
                TxtCpfRepresentante, TxtCpfConjRepresentante);

            // Starts from a new object rather than editing _original. Only these four identity
            // fields carry over; every other value comes from the controls of the selected type,
            // and the other type's properties are not set here.
            var p = new ProprietarioUrbano
            {
                Id             = _original.Id,
                ImovelUrbanoId = _original.ImovelUrbanoId,
                Ordem          = _original.Ordem,
                Responsavel    = _original.Responsavel
            };

            // Collapsed groups are still read. Text typed into a spouse group before the marital
            // status changed is therefore kept in the result.
            if (RbPJ.IsChecked == true)
            {
                p.Tipo                     = "PJ";
                // For a company, the razão social becomes Nome, so the required-name check below
                // applies to it.
                p.Nome                     = TxtRazaoSocial.Text.Trim();
                p.Cnpj                     = TxtCnpj.Text.Trim();
                p.RepresentanteLegal       = TxtRepresentante.Text.Trim();
                p.CpfRepresentante         = TxtCpfRepresentante.Text.Trim();
                p.RgRepresentante          = TxtRgRepresentante.Text.Trim();
                p.NacionalidadeRepresentante = TxtNacRepresentante.Text.Trim();
                p.ProfissaoRepresentante   = TxtProfRepresentante.Text.Trim();
                // LerCombo returns "" rather than null when nothing is selected, so combo-backed
                // properties are never null.
                p.EstadoCivilRepresentante = LerCombo(CmbEcRepresentante);
                p.CargoRepresentante       = TxtCargoRepresentante.Text.Trim();
                p.EnderecoRepresentante    = TxtEndRepresentante.Text.Trim();
                p.RegimeBensRepresentante  = LerCombo(CmbRegimeRepresentante);
                p.ConjugeRepresentante     = TxtNomeConjRepresentante.Text.Trim();
                p.CpfConjugeRepresentante  = TxtCpfConjRepresentante.Text.Trim();
                p.RgConjugeRepresentante   = TxtRgConjRepresentante.Text.Trim();
                p.NacConjugeRepresentante  = TxtNacConjRepresentante.Text.Trim();
                p.ProfConjugeRepresentante = TxtProfConjRepresentante.Text.Trim();
                p.NomePaiConjugeRep        = TxtPaiConjRepresentante.Text.Trim();
                p.NomeMaeConjugeRep        = TxtMaeConjRepresentante.Text.Trim();
            }
            else
            {
                p.Tipo             = "PF";
                // Trim is applied to each field, so surrounding whitespace is never stored.
                p.Nome             = TxtNome.Text.Trim();
                p.Cpf              = TxtCpf.Text.Trim();
                p.Rg               = TxtRg.Text.Trim();
                p.Nacionalidade    = TxtNacionalidade.Text.Trim();
                p.Profissao        = TxtProfissao.Text.Trim();
                p.EstadoCivil      = LerCombo(CmbEstadoCivil);
                p.RegimeBens       = LerCombo(CmbRegimeBens);
                p.NomePai          = TxtNomePai.Text.Trim();
                p.NomeMae          = TxtNomeMae.Text.Trim();
                p.Endereco         = TxtEndereco.Text.Trim();
                p.NomeConjuge      = TxtNomeConjuge.Text.Trim();
                p.CpfConjuge       = TxtCpfConjuge.Text.Trim();
                p.RgConjuge        = TxtRgConjuge.Text.Trim();
                p.NacionalidadeConjuge = TxtNacConjuge.Text.Trim();
                p.ProfissaoConjuge = TxtProfConjuge.Text.Trim();
                p.NomePaiConjuge   = TxtNomePaiConjuge.Text.Trim();
                p.NomeMaeConjuge   = TxtNomeMaeConjuge.Text.Trim();
                // Only an explicit check counts; an unchecked or indeterminate box gives false.
                p.Falecido                   = ChkFalecido.IsChecked == true;
                p.TipoRepresentacao          = LerCombo(CmbTipoRepEspolio);
                // Falls back to INVENTARIANTE when no representation type is selected, matching
                // the XAML default.
                if (string.IsNullOrEmpty(p.TipoRepresentacao)) p.TipoRepresentacao = "INVENTARIANTE";
                p.NomeRepEspolio             = TxtNomeRepEspolio.Text.Trim();
                p.CpfRepEspolio              = TxtCpfRepEspolio.Text.Trim();
                p.RgRepEspolio               = TxtRgRepEspolio.Text.Trim();
                p.NacionalidadeRepEspolio    = TxtNacRepEspolio.Text.Trim();
                p.ProfissaoRepEspolio        = TxtProfRepEspolio.Text.Trim();
                p.EstadoCivilRepEspolio      = LerCombo(CmbEcRepEspolio);
                p.EnderecoRepEspolio         = TxtEndRepEspolio.Text.Trim();
                p.RegimeBensRepEspolio       = LerCombo(CmbRegimeRepEspolio);
                p.NomePaiRepEspolio          = TxtNomePaiRepEspolio.Text.Trim();
                p.NomeMaeRepEspolio          = TxtNomeMaeRepEspolio.Text.Trim();
                p.ConjugeRepEspolio          = TxtNomeConjRepEspolio.Text.Trim();
                p.CpfConjugeRepEspolio       = TxtCpfConjRepEspolio.Text.Trim();
                p.RgConjugeRepEspolio        = TxtRgConjRepEspolio.Text.Trim();
                p.NacConjugeRepEspolio       = TxtNacConjRepEspolio.Text.Trim();
                p.ProfConjugeRepEspolio      = TxtProfConjRepEspolio.Text.Trim();
                p.NomePaiConjugeRepEspolio   = TxtPaiConjRepEspolio.Text.Trim();
                p.NomeMaeConjugeRepEspolio   = TxtMaeConjRepEspolio.Text.Trim();
            }

            // Runs after the whole object is built. Trimming has already turned a whitespace-only
            // name into "", which fails here.
            if (string.IsNullOrWhiteSpace(p.Nome))
            {
                MessageBox.Show("Informe o nome do proprietário.", "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returns without closing, so the user can correct the name; Resultado keeps its
                // previous value.
                return;
            }

            // Resultado is assigned before DialogResult, so the caller sees it as soon as
            // ShowDialog returns true. Setting DialogResult is only valid on a window opened with
            // ShowDialog.
            Resultado    = p;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// This button is marked IsCancel in the XAML, so Esc also lands here. Resultado is not
        /// touched.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ── Helpers ────────────────────────────────────────

        private static void SelecionarCombo(ComboBox cmb, string valor)
        {
            // A null or empty value leaves the current selection alone instead of clearing it.
            if (string.IsNullOrEmpty(valor)) return;
            // The cast assumes every item is a ComboBoxItem, as in the XAML. The first item whose
            // Content text matches exactly is selected; if none matches, the selection is left
            // unchanged.
            foreach (ComboBoxItem item in cmb.Items)
                if (item.Content?.ToString() == valor)
                { cmb.SelectedItem = item; return; }
        }

        /// <summary>
        /// This is the reverse of SelecionarCombo: it returns the selected item's Content text, so
        /// values saved here reload through an exact text match.
        /// </summary>
        private static string LerCombo(ComboBox cmb)
        {
            var item = cmb.SelectedItem as ComboBoxItem;
            return item?.Content?.ToString() ?? "";
        }
    }
}
