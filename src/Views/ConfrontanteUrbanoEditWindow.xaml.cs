/*
 * Edits one bordering urban property and a single owner record, loading both from and saving both
 * to DatabaseService. The constructor picks the owner row before the window shows, and the Loaded
 * handler copies both records into the controls. After that, every change to the owner type, the
 * deceased checkbox or a marital-status combo recomputes which panels and regime-of-property
 * fields are visible. On save, the property is written first so its returned id can link the owner
 * row. Then only the fields for the chosen owner type are read from the controls, and the other
 * type's fields are blanked before the owner is written.
 */
using System;
using System.Linq;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ConfrontanteUrbanoEditWindow : Window
    {
        /// <summary>
        /// The caller's object, edited in place. Its fields are overwritten at save time before the
        /// database call, so a failed save still leaves the edited values in it.
        /// </summary>
        private readonly ConfrontanteUrbano _confrontante;
        /// <summary>
        /// The one owner row this dialog edits. Other owner rows of the same property are loaded
        /// but never touched here.
        /// </summary>
        private ConfrontanteProprietarioUrbano _prop;

        public ConfrontanteUrbanoEditWindow(ConfrontanteUrbano confrontante)
        {
            InitializeComponent();
            _confrontante = confrontante;

            // An Id above zero marks a property that already exists in the database, so its owners
            // can be listed. A new property has no id yet, so its owner's ConfrontanteUrbanoId is
            // only filled in at save time.
            if (_confrontante.Id > 0)
            {
                var proprietarios = DatabaseService.ListarConfrontanteProprietariosUrbanos(_confrontante.Id);
                // Picks the owner flagged Responsavel, then any first owner, and otherwise builds
                // a new linked one. For example, with owners [A, B(Responsavel)] B is edited, with
                // [A] A is edited, and with none a fresh row is created.
                _prop = proprietarios.FirstOrDefault(p => p.Responsavel)
                     ?? proprietarios.FirstOrDefault()
                     ?? new ConfrontanteProprietarioUrbano { ConfrontanteUrbanoId = _confrontante.Id, Responsavel = true };
            }
            else
            {
                _prop = new ConfrontanteProprietarioUrbano { Responsavel = true };
            }

            // Filling the controls waits for Loaded. A load error is reported with its stack trace
            // instead of closing the window, and the CPF boxes are still passed to
            // CpfTextBoxBehavior afterwards.
            Loaded += (_, _) =>
            {
                try { PopularForm(); }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro ao carregar dados:\n\n{ex.Message}\n\n{ex.StackTrace}",
                        "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Runs after PopularForm, so the boxes already hold their stored text when they
                // are handed over. These are the same six boxes passed to MarcarTodos on save.
                CpfTextBoxBehavior.Anexar(TxtPfCpf, TxtPfCpfConjuge, TxtPfCpfRep, TxtPfCpfConjugeRep,
                                          TxtPjRepCpf, TxtPjCpfConjugeRep);
            };
        }

        /// <summary>
        /// Copies the property and owner into every control, for both owner types at once. Null
        /// strings become empty text.
        /// </summary>
        private void PopularForm()
        {
            TxtNomeImovel.Text = _confrontante.NomeImovel ?? "";
            // A blank stored type shows as "Matrícula". On save, an empty combo is stored as "",
            // because the ?? there only replaces null.
            CmbTipoRegistro.Text = string.IsNullOrWhiteSpace(_confrontante.TipoRegistro) ? "Matrícula" : _confrontante.TipoRegistro;
            TxtNumeroRegistro.Text = _confrontante.NumeroRegistro ?? "";
            TxtCnsCartorio.Text = _confrontante.CnsCartorio ?? "";
            TxtComarca.Text = _confrontante.Comarca ?? "";
            ChkNaoAssina.IsChecked = _confrontante.NaoAssina;

            // Any Tipo other than exactly "PJ", including null, opens as a person. Checking the
            // radio button fires RbTipo_Checked at once, before the combos below are filled.
            if (_prop.Tipo == "PJ") RbPJ.IsChecked = true; else RbPF.IsChecked = true;

            // PF
            TxtPfNome.Text = _prop.Nome ?? "";
            TxtPfCpf.Text = _prop.Cpf ?? "";
            TxtPfRg.Text = _prop.Rg ?? "";
            TxtPfNacionalidade.Text = _prop.Nacionalidade ?? "";
            TxtPfProfissao.Text = _prop.Profissao ?? "";
            CmbPfEstadoCivil.Text = _prop.EstadoCivil ?? "";
            CmbPfRegimeBens.Text = _prop.RegimeBens ?? "";
            TxtPfEndereco.Text = _prop.Endereco ?? "";
            TxtPfNomePai.Text = _prop.NomePai ?? "";
            TxtPfNomeMae.Text = _prop.NomeMae ?? "";
            ChkPfFalecido.IsChecked = _prop.Falecido;

            TxtPfNomeConjuge.Text = _prop.NomeConjuge ?? "";
            TxtPfCpfConjuge.Text = _prop.CpfConjuge ?? "";
            TxtPfRgConjuge.Text = _prop.RgConjuge ?? "";
            TxtPfNacionalidadeConjuge.Text = _prop.NacionalidadeConjuge ?? "";
            TxtPfProfissaoConjuge.Text = _prop.ProfissaoConjuge ?? "";
            TxtPfNomePaiConjuge.Text = _prop.NomePaiConjuge ?? "";
            TxtPfNomeMaeConjuge.Text = _prop.NomeMaeConjuge ?? "";

            // A deceased owner without a stored representation type starts with "Inventariante",
            // the combo's only listed item.
            CmbPfTipoRep.Text = string.IsNullOrWhiteSpace(_prop.TipoRepresentacao) ? "Inventariante" : _prop.TipoRepresentacao;
            TxtPfNomeRep.Text = _prop.NomeRepEspolio ?? "";
            TxtPfCpfRep.Text = _prop.CpfRepEspolio ?? "";
            TxtPfRgRep.Text = _prop.RgRepEspolio ?? "";
            TxtPfNacionalidadeRep.Text = _prop.NacionalidadeRepEspolio ?? "";
            TxtPfProfissaoRep.Text = _prop.ProfissaoRepEspolio ?? "";
            CmbPfEstadoCivilRep.Text = _prop.EstadoCivilRepEspolio ?? "";
            CmbPfRegimeBensRep.Text = _prop.RegimeBensRepEspolio ?? "";
            TxtPfEnderecoRep.Text = _prop.EnderecoRepEspolio ?? "";
            TxtPfNomePaiRep.Text = _prop.NomePaiRepEspolio ?? "";
            TxtPfNomeMaeRep.Text = _prop.NomeMaeRepEspolio ?? "";
            TxtPfConjugeRep.Text = _prop.ConjugeRepEspolio ?? "";
            TxtPfCpfConjugeRep.Text = _prop.CpfConjugeRepEspolio ?? "";
            TxtPfRgConjugeRep.Text = _prop.RgConjugeRepEspolio ?? "";
            TxtPfNacionalidadeConjugeRep.Text = _prop.NacConjugeRepEspolio ?? "";
            TxtPfProfissaoConjugeRep.Text = _prop.ProfConjugeRepEspolio ?? "";
            TxtPfNomePaiConjugeRep.Text = _prop.NomePaiConjugeRepEspolio ?? "";
            TxtPfNomeMaeConjugeRep.Text = _prop.NomeMaeConjugeRepEspolio ?? "";

            // PJ
            TxtPjRazaoSocial.Text = _prop.Nome ?? "";
            TxtPjCnpj.Text = _prop.Cnpj ?? "";
            TxtPjRepNome.Text = _prop.RepresentanteLegal ?? "";
            TxtPjRepCpf.Text = _prop.CpfRepresentante ?? "";
            TxtPjRepRg.Text = _prop.RgRepresentante ?? "";
            TxtPjRepCargo.Text = _prop.CargoRepresentante ?? "";
            TxtPjRepProfissao.Text = _prop.ProfissaoRepresentante ?? "";
            TxtPjRepNacionalidade.Text = _prop.NacionalidadeRepresentante ?? "";
            CmbPjEstadoCivilRep.Text = _prop.EstadoCivilRepresentante ?? "";
            CmbPjRegimeBensRep.Text = _prop.RegimeBensRepresentante ?? "";
            TxtPjRepEndereco.Text = _prop.EnderecoRepresentante ?? "";
            TxtPjRepNomePai.Text = _prop.NomePaiRepresentante ?? "";
            TxtPjRepNomeMae.Text = _prop.NomeMaeRepresentante ?? "";
            TxtPjConjugeRep.Text = _prop.ConjugeRepresentante ?? "";
            TxtPjCpfConjugeRep.Text = _prop.CpfConjugeRepresentante ?? "";
            TxtPjRgConjugeRep.Text = _prop.RgConjugeRepresentante ?? "";
            TxtPjNacionalidadeConjugeRep.Text = _prop.NacConjugeRepresentante ?? "";
            TxtPjProfissaoConjugeRep.Text = _prop.ProfConjugeRepresentante ?? "";
            TxtPjNomePaiConjugeRep.Text = _prop.NomePaiConjugeRep ?? "";
            TxtPjNomeMaeConjugeRep.Text = _prop.NomeMaeConjugeRep ?? "";

            // Needed because the visibility pass triggered by the radio button above ran before
            // the deceased flag and the marital-status texts were set.
            AtualizarVisibilidadePanels();
        }

        private void RbTipo_Checked(object sender, RoutedEventArgs e)
            => AtualizarVisibilidadePanels();

        private void ChkPfFalecido_Changed(object sender, RoutedEventArgs e)
            => AtualizarVisibilidadePanels();

        /// <summary>
        /// SelectionChanged fires before an editable ComboBox updates its Text, so reading Text
        /// right away would see the old value. Queuing the update at Background priority lets Text
        /// catch up first.
        /// </summary>
        private void AgendarAtualizacaoVisibilidade()
            => Dispatcher.BeginInvoke((System.Action)AtualizarVisibilidadePanels, System.Windows.Threading.DispatcherPriority.Background);

        private void CmbPfEstadoCivil_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => AgendarAtualizacaoVisibilidade();

        private void CmbPfEstadoCivilRep_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => AgendarAtualizacaoVisibilidade();

        private void CmbPjEstadoCivilRep_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => AgendarAtualizacaoVisibilidade();

        /// <summary>
        /// Derives all conditional visibility from the current control state, so it can be called
        /// any number of times in any order. The null checks let it run even when called while
        /// named elements are still unassigned.
        /// </summary>
        private void AtualizarVisibilidadePanels()
        {
            var pJ = RbPJ?.IsChecked == true;
            if (PanelPF != null)
                PanelPF.Visibility = pJ ? Visibility.Collapsed : Visibility.Visible;
            if (PanelPJ != null)
                PanelPJ.Visibility = pJ ? Visibility.Visible : Visibility.Collapsed;

            var pfFalecido = ChkPfFalecido?.IsChecked == true;
            if (PanelPfEspolio != null)
                PanelPfEspolio.Visibility = pfFalecido ? Visibility.Visible : Visibility.Collapsed;

            // The owner's spouse panel shows only for a living, married owner. Once the deceased
            // box is checked, only the estate representative's spouse can show. Hiding a panel
            // does not clear its boxes.
            bool pfConjugeVisivel = !pfFalecido && EhCasado(CmbPfEstadoCivil?.Text);
            bool pfRepConjugeVisivel = pfFalecido && EhCasado(CmbPfEstadoCivilRep?.Text);
            // The PF flags need no PJ test because PanelPF, which contains them, is already
            // collapsed for a company.
            bool pjConjugeVisivel = pJ && EhCasado(CmbPjEstadoCivilRep?.Text);

            if (PanelPfConjuge != null)
                PanelPfConjuge.Visibility = pfConjugeVisivel ? Visibility.Visible : Visibility.Collapsed;
            if (PanelPfConjugeRepEspolio != null)
                PanelPfConjugeRepEspolio.Visibility = pfRepConjugeVisivel ? Visibility.Visible : Visibility.Collapsed;
            if (PanelPjConjugeRep != null)
                PanelPjConjugeRep.Visibility = pjConjugeVisivel ? Visibility.Visible : Visibility.Collapsed;

            SetVis(LblPfRegimeBens, CmbPfRegimeBens, pfConjugeVisivel);
            SetVis(LblPfRegimeBensRep, CmbPfRegimeBensRep, pfRepConjugeVisivel);
            SetVis(LblPjRegimeBensRep, CmbPjRegimeBensRep, pjConjugeVisivel);
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the regime-of-property label and combo keep their
        /// space. The fields below therefore do not shift when marital status changes.
        /// </summary>
        private static void SetVis(System.Windows.UIElement? lbl, System.Windows.UIElement? ctl, bool visivel)
        {
            var vis = visivel ? Visibility.Visible : Visibility.Hidden;
            if (lbl != null) lbl.Visibility = vis;
            if (ctl != null) ctl.Visibility = vis;
        }

        /// <summary>
        /// Matches by prefix after trimming and lower-casing. For example, "Casado(a)" becomes
        /// "casado(a)" and matches "casad", and "União Estável" matches "união". Typed "uniao
        /// estavel" matches the unaccented prefix, while "Solteiro(a)", "Divorciado(a)",
        /// "Viúvo(a)", blank and null all return false.
        /// </summary>
        private static bool EhCasado(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            var t = s.Trim().ToLowerInvariant();
            return t.StartsWith("casad") || t.StartsWith("união") || t.StartsWith("uniao");
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // The property name is the only required field, and no owner field is checked.
            if (string.IsNullOrWhiteSpace(TxtNomeImovel.Text))
            {
                MessageBox.Show("Informe o Nome do Imóvel.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtNomeImovel.Focus();
                return;
            }

            // Called on the same six CPF boxes as at load, before any field is read into the
            // records.
            CpfTextBoxBehavior.MarcarTodos(TxtPfCpf, TxtPfCpfConjuge, TxtPfCpfRep, TxtPfCpfConjugeRep,
                                           TxtPjRepCpf, TxtPjCpfConjugeRep);

            _confrontante.NomeImovel = TxtNomeImovel.Text.Trim();
            _confrontante.TipoRegistro = (CmbTipoRegistro.Text ?? "Matrícula").Trim();
            _confrontante.NumeroRegistro = TxtNumeroRegistro.Text.Trim();
            _confrontante.CnsCartorio = TxtCnsCartorio.Text.Trim();
            _confrontante.Comarca = TxtComarca.Text.Trim();
            _confrontante.NaoAssina = ChkNaoAssina.IsChecked == true;

            try
            {
                // The property must be saved first, because the returned id is the key that links
                // the owner. If the owner save below throws, the property row has already been
                // written and the dialog stays open.
                _prop.ConfrontanteUrbanoId = DatabaseService.SalvarConfrontanteUrbano(_confrontante);

                bool pJ = RbPJ.IsChecked == true;
                _prop.Tipo = pJ ? "PJ" : "PF";
                // Whatever row was loaded, the saved owner is always marked as the one
                // responsible.
                _prop.Responsavel = true;

                // Each branch reads only its own panel and blanks the other type's fields. This
                // way, switching a stored person to a company, or back, leaves no stale values
                // from the earlier type in the saved row.
                if (pJ)
                {
                    _prop.Nome = TxtPjRazaoSocial.Text.Trim();
                    _prop.Cnpj = TxtPjCnpj.Text.Trim();
                    _prop.Cpf = "";
                    _prop.RepresentanteLegal = TxtPjRepNome.Text.Trim();
                    _prop.CpfRepresentante = TxtPjRepCpf.Text.Trim();
                    _prop.RgRepresentante = TxtPjRepRg.Text.Trim();
                    _prop.CargoRepresentante = TxtPjRepCargo.Text.Trim();
                    _prop.ProfissaoRepresentante = TxtPjRepProfissao.Text.Trim();
                    _prop.NacionalidadeRepresentante = TxtPjRepNacionalidade.Text.Trim();
                    _prop.EstadoCivilRepresentante = (CmbPjEstadoCivilRep.Text ?? "").Trim();
                    _prop.RegimeBensRepresentante = (CmbPjRegimeBensRep.Text ?? "").Trim();
                    _prop.EnderecoRepresentante = TxtPjRepEndereco.Text.Trim();
                    _prop.NomePaiRepresentante = TxtPjRepNomePai.Text.Trim();
                    _prop.NomeMaeRepresentante = TxtPjRepNomeMae.Text.Trim();
                    _prop.ConjugeRepresentante = TxtPjConjugeRep.Text.Trim();
                    _prop.CpfConjugeRepresentante = TxtPjCpfConjugeRep.Text.Trim();
                    _prop.RgConjugeRepresentante = TxtPjRgConjugeRep.Text.Trim();
                    _prop.NacConjugeRepresentante = TxtPjNacionalidadeConjugeRep.Text.Trim();
                    _prop.ProfConjugeRepresentante = TxtPjProfissaoConjugeRep.Text.Trim();
                    _prop.NomePaiConjugeRep = TxtPjNomePaiConjugeRep.Text.Trim();
                    _prop.NomeMaeConjugeRep = TxtPjNomeMaeConjugeRep.Text.Trim();

                    _prop.Nacionalidade = _prop.Profissao = "";
                    _prop.Rg = _prop.Cpf = "";
                    _prop.EstadoCivil = _prop.RegimeBens = "";
                    _prop.Endereco = _prop.NomePai = _prop.NomeMae = "";
                    // A company cannot be deceased, so the flag is reset together with the person
                    // and estate fields.
                    _prop.Falecido = false;
                    _prop.NomeConjuge = _prop.CpfConjuge = _prop.RgConjuge = "";
                    _prop.NacionalidadeConjuge = _prop.ProfissaoConjuge = "";
                    _prop.NomePaiConjuge = _prop.NomeMaeConjuge = "";
                    _prop.NomeRepEspolio = _prop.CpfRepEspolio = _prop.RgRepEspolio = "";
                    _prop.NacionalidadeRepEspolio = _prop.ProfissaoRepEspolio = "";
                    _prop.EstadoCivilRepEspolio = _prop.RegimeBensRepEspolio = _prop.EnderecoRepEspolio = "";
                    _prop.NomePaiRepEspolio = _prop.NomeMaeRepEspolio = "";
                    _prop.ConjugeRepEspolio = _prop.CpfConjugeRepEspolio = _prop.RgConjugeRepEspolio = "";
                    _prop.NacConjugeRepEspolio = _prop.ProfConjugeRepEspolio = "";
                    _prop.NomePaiConjugeRepEspolio = _prop.NomeMaeConjugeRepEspolio = "";
                }
                else
                {
                    _prop.Nome = TxtPfNome.Text.Trim();
                    _prop.Cpf = TxtPfCpf.Text.Trim();
                    _prop.Rg = TxtPfRg.Text.Trim();
                    _prop.Nacionalidade = TxtPfNacionalidade.Text.Trim();
                    _prop.Profissao = TxtPfProfissao.Text.Trim();
                    _prop.EstadoCivil = (CmbPfEstadoCivil.Text ?? "").Trim();
                    _prop.RegimeBens = (CmbPfRegimeBens.Text ?? "").Trim();
                    _prop.Endereco = TxtPfEndereco.Text.Trim();
                    _prop.NomePai = TxtPfNomePai.Text.Trim();
                    _prop.NomeMae = TxtPfNomeMae.Text.Trim();

                    _prop.Cnpj = "";
                    _prop.RepresentanteLegal = "";
                    _prop.CpfRepresentante = _prop.CargoRepresentante = _prop.RgRepresentante = "";
                    _prop.ProfissaoRepresentante = _prop.NacionalidadeRepresentante = "";
                    _prop.EstadoCivilRepresentante = _prop.RegimeBensRepresentante = _prop.EnderecoRepresentante = "";
                    _prop.NomePaiRepresentante = _prop.NomeMaeRepresentante = "";
                    _prop.ConjugeRepresentante = _prop.CpfConjugeRepresentante = _prop.RgConjugeRepresentante = "";
                    _prop.NacConjugeRepresentante = _prop.ProfConjugeRepresentante = "";
                    _prop.NomePaiConjugeRep = _prop.NomeMaeConjugeRep = "";

                    // Spouse boxes are saved as typed even when the spouse panel is hidden. A
                    // single or deceased owner keeps any spouse text left in them.
                    _prop.NomeConjuge = TxtPfNomeConjuge.Text.Trim();
                    _prop.CpfConjuge = TxtPfCpfConjuge.Text.Trim();
                    _prop.RgConjuge = TxtPfRgConjuge.Text.Trim();
                    _prop.NacionalidadeConjuge = TxtPfNacionalidadeConjuge.Text.Trim();
                    _prop.ProfissaoConjuge = TxtPfProfissaoConjuge.Text.Trim();
                    _prop.NomePaiConjuge = TxtPfNomePaiConjuge.Text.Trim();
                    _prop.NomeMaeConjuge = TxtPfNomeMaeConjuge.Text.Trim();

                    _prop.Falecido = ChkPfFalecido.IsChecked == true;
                    // Estate-representative fields are saved only for a deceased owner, and are
                    // blanked otherwise so a cleared checkbox drops them.
                    if (_prop.Falecido)
                    {
                        _prop.TipoRepresentacao = (CmbPfTipoRep.Text ?? "Inventariante").Trim();
                        _prop.NomeRepEspolio = TxtPfNomeRep.Text.Trim();
                        _prop.CpfRepEspolio = TxtPfCpfRep.Text.Trim();
                        _prop.RgRepEspolio = TxtPfRgRep.Text.Trim();
                        _prop.NacionalidadeRepEspolio = TxtPfNacionalidadeRep.Text.Trim();
                        _prop.ProfissaoRepEspolio = TxtPfProfissaoRep.Text.Trim();
                        _prop.EstadoCivilRepEspolio = (CmbPfEstadoCivilRep.Text ?? "").Trim();
                        _prop.RegimeBensRepEspolio = (CmbPfRegimeBensRep.Text ?? "").Trim();
                        _prop.EnderecoRepEspolio = TxtPfEnderecoRep.Text.Trim();
                        _prop.NomePaiRepEspolio = TxtPfNomePaiRep.Text.Trim();
                        _prop.NomeMaeRepEspolio = TxtPfNomeMaeRep.Text.Trim();
                        _prop.ConjugeRepEspolio = TxtPfConjugeRep.Text.Trim();
                        _prop.CpfConjugeRepEspolio = TxtPfCpfConjugeRep.Text.Trim();
                        _prop.RgConjugeRepEspolio = TxtPfRgConjugeRep.Text.Trim();
                        _prop.NacConjugeRepEspolio = TxtPfNacionalidadeConjugeRep.Text.Trim();
                        _prop.ProfConjugeRepEspolio = TxtPfProfissaoConjugeRep.Text.Trim();
                        _prop.NomePaiConjugeRepEspolio = TxtPfNomePaiConjugeRep.Text.Trim();
                        _prop.NomeMaeConjugeRepEspolio = TxtPfNomeMaeConjugeRep.Text.Trim();
                    }
                    else
                    {
                        _prop.NomeRepEspolio = _prop.CpfRepEspolio = _prop.RgRepEspolio = "";
                        _prop.NacionalidadeRepEspolio = _prop.ProfissaoRepEspolio = "";
                        _prop.EstadoCivilRepEspolio = _prop.RegimeBensRepEspolio = _prop.EnderecoRepEspolio = "";
                        _prop.NomePaiRepEspolio = _prop.NomeMaeRepEspolio = "";
                        _prop.ConjugeRepEspolio = _prop.CpfConjugeRepEspolio = _prop.RgConjugeRepEspolio = "";
                        _prop.NacConjugeRepEspolio = _prop.ProfConjugeRepEspolio = "";
                        _prop.NomePaiConjugeRepEspolio = _prop.NomeMaeConjugeRepEspolio = "";
                    }
                }

                // The owner carries the property id set just above, so this save links it to the
                // property row written first.
                DatabaseService.SalvarConfrontanteProprietarioUrbano(_prop);
                // A true DialogResult tells the code that opened the dialog that both records were
                // written. Any exception skips this and leaves the window open with the message.
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes nothing to the database. The caller's object changes only if a save was attempted
        /// and failed earlier.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
