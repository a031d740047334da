/*
 * Presents the neighbouring parcels (confrontantes) of one property, lets the user link each to a
 * Civil 3D parcel, and manages each neighbour's owners so that one of them carries the Responsável
 * flag. The constructor loads the drawing's parcels into _todasParcelas, which the style filter
 * narrows into _parcelas for the parcel combo. Carregar then syncs each neighbour from Civil 3D,
 * reloads the neighbours from DatabaseService and records in _idsDivergentes those whose conflict
 * analysis returns a result. Selecting a neighbour fills the detail fields and _confProps. The
 * flags _carregandoSelecao and _atualizandoResponsavel mark changes made by code, so the combo and
 * checkbox handlers ignore them, and most edits are saved through DatabaseService before the bound
 * collections change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ConfrontantesWindow : Window
    {
        /// <summary>
        /// The property whose neighbours are shown. Its Id scopes every database list read here and
        /// is written as ImovelId on every neighbour saved from this window.
        /// </summary>
        private readonly Imovel _imovel;
        /// <summary>
        /// Bound to LstConfrontantes in the constructor. Carregar clears and refills this same
        /// instance, so the binding never needs to be reassigned.
        /// </summary>
        private readonly ObservableCollection<Confrontante> _confrontantes = new ObservableCollection<Confrontante>();
        /// <summary>
        /// Owners of the selected neighbour, bound to GridConfrontanteProps.
        /// GarantirExatamenteUmResponsavel enforces its single-responsible rule on this collection.
        /// </summary>
        private readonly ObservableCollection<ConfrontanteProprietario> _confProps = new ObservableCollection<ConfrontanteProprietario>();
        /// <summary>
        /// Neighbour shown in the right panel, or null when nothing is selected. Every button
        /// handler checks it before acting.
        /// </summary>
        private Confrontante _selecionado;
        /// <summary>
        /// Every parcel read from the drawing, sorted by name. It stays empty when reading fails.
        /// </summary>
        private List<ParcelItem> _todasParcelas = new List<ParcelItem>();
        private List<ParcelItem> _parcelas = new List<ParcelItem>();

        /// <summary>
        /// Raised around code that sets CmbParcelas.SelectedItem or ItemsSource, so
        /// CmbParcelas_SelectionChanged does not treat the change as a user choice and relink the
        /// neighbour to a parcel.
        /// </summary>
        private bool _carregandoSelecao;
        /// <summary>
        /// Raised while code itself changes Responsavel flags, so the checkbox Checked and
        /// Unchecked events caused by those changes are ignored instead of starting the rule again.
        /// </summary>
        private bool _atualizandoResponsavel;

        /// <summary>
        /// Ids of neighbours whose database record differs from their parcel's PropertySet. Rebuilt
        /// on every Carregar, it drives the banner count and the warning panel of the selected
        /// neighbour.
        /// </summary>
        private readonly HashSet<int> _idsDivergentes = new HashSet<int>();

        /// <summary>
        /// Binds both collections first, so later code only mutates them. Parcels load before
        /// neighbours because selecting a neighbour looks up its linked parcel in _parcelas.
        /// </summary>
        public ConfrontantesWindow(Imovel imovel)
        {
            InitializeComponent();
            _imovel = imovel;
            LstConfrontantes.ItemsSource = _confrontantes;
            GridConfrontanteProps.ItemsSource = _confProps;
            TxtTituloEsquerdo.Text = "Confrontantes — " + imovel.NomeImovel;
            CarregarParcelas();
            Carregar();
        }

        /// <summary>
        /// Reads the drawing's parcels with their styles, builds the style filter list and applies
        /// it. Any failure is swallowed, which leaves both parcel lists empty while the rest of the
        /// window still works from the database.
        /// </summary>
        private void CarregarParcelas()
        {
            try
            {
                // Each parcel is copied into a ParcelItem with its ObjectId, name, handle and
                // style, then ordered by name so the combo lists them alphabetically.
                _todasParcelas = CivilReader.ListarParcelsComEstilo()
                    .Select(p => new ParcelItem { Id = p.Id, Nome = p.Nome, Handle = p.Handle, Estilo = p.Estilo })
                    .OrderBy(p => p.Nome)
                    .ToList();

                // Blank styles collapse into a single "(sem estilo)" entry. For example, styles
                // "B", "", "A", "B" give the three entries "A", "B" and "(sem estilo)", sorted
                // with the default string order.
                var estilos = _todasParcelas
                    .Select(p => string.IsNullOrWhiteSpace(p.Estilo) ? "(sem estilo)" : p.Estilo)
                    .Distinct()
                    .OrderBy(e => e)
                    .ToList();
                estilos.Insert(0, "Todos");
                CmbFiltroEstilo.ItemsSource = estilos;
                // Setting the index also raises CmbFiltroEstilo_SelectionChanged. The filter can
                // therefore run twice here, and repeating it gives the same lists.
                CmbFiltroEstilo.SelectedIndex = 0;

                AplicarFiltroParcelas();
            }
            catch { }
        }

        private void CmbFiltroEstilo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AplicarFiltroParcelas();

        /// <summary>
        /// Rebuilds _parcelas for the chosen style and reassigns the combo source while
        /// _carregandoSelecao is raised. It then reselects the selected neighbour's linked parcel;
        /// if that parcel is filtered out, the combo is left with no selection.
        /// </summary>
        private void AplicarFiltroParcelas()
        {
            string filtro = CmbFiltroEstilo?.SelectedItem as string;
            // An empty selection also counts as no filter, so _parcelas shares the full list.
            if (string.IsNullOrEmpty(filtro) || filtro == "Todos")
                _parcelas = _todasParcelas;
            else if (filtro == "(sem estilo)")
                _parcelas = _todasParcelas.Where(p => string.IsNullOrWhiteSpace(p.Estilo)).ToList();
            else
                _parcelas = _todasParcelas.Where(p => p.Estilo == filtro).ToList();

            // Replacing ItemsSource resets the combo selection and raises its SelectionChanged
            // event. The flag keeps that event from linking a parcel to the neighbour.
            _carregandoSelecao = true;
            CmbParcelas.ItemsSource = _parcelas;

            if (_selecionado != null && !string.IsNullOrEmpty(_selecionado.DwgHandle))
            {
                // Matched by drawing handle, because a neighbour stores only DwgHandle. The result
                // is null when the linked parcel is hidden by the filter, which empties the combo.
                var atual = _parcelas.FirstOrDefault(p => p.Handle == _selecionado.DwgHandle);
                CmbParcelas.SelectedItem = atual;
            }

            _carregandoSelecao = false;
        }

        /// <summary>
        /// Lets the user pick a parcel by clicking it in the drawing instead of using the combo.
        /// The window is hidden during the prompt and shown again on every path, the catch
        /// included.
        /// </summary>
        private void BtnSelecionarParcela_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // MdiActiveDocument is null when no drawing is open. The exception this causes is
                // caught below, where the window is shown again.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument.Editor;

                // Hidden rather than closed, so the window keeps its state while the user clicks
                // in the drawing.
                this.Hide();

                var promptOpts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    "\nClique na parcela (ESC para cancelar): ");
                // The AutoCAD API requires SetRejectMessage before AddAllowedClass. With exact
                // matching on Parcel, clicks on any other object repeat the prompt with the reject
                // message.
                promptOpts.SetRejectMessage("\nObjeto não é uma parcela.");
                promptOpts.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);

                var res = ed.GetEntity(promptOpts);
                // Shown again before the status is checked, so ESC or a failed pick also brings
                // the window back.
                this.Show();
                this.Activate();

                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                // Searches the full list, not the filtered one, so a parcel hidden by the style
                // filter is still found and can be selected.
                var parcela = _todasParcelas.FirstOrDefault(p => p.Id == res.ObjectId);
                if (parcela == null)
                {
                    MessageBox.Show("Parcela não encontrada na lista.",
                        "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Garante que a parcela aparece na lista atual (volta ao filtro "Todos" se necessário)
                if (!_parcelas.Contains(parcela))
                    CmbFiltroEstilo.SelectedIndex = 0;

                // This assignment is not guarded by _carregandoSelecao.
                // CmbParcelas_SelectionChanged therefore handles it as a user choice and links the
                // parcel to the selected neighbour through AutoImportarDaParcela. With no
                // neighbour selected, only the combo changes.
                CmbParcelas.SelectedItem = parcela;
            }
            catch (System.Exception ex)
            {
                this.Show();
                this.Activate();
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Rebuilds the neighbour list from the database after pushing Civil 3D data into each
        /// existing record, then recomputes the divergence flags. Both the sync and each
        /// per-neighbour check fail silently, so an unreadable drawing still yields the stored
        /// list. Callers that want to keep a selection must restore it afterwards, because the
        /// collection is cleared and refilled with new instances.
        /// </summary>
        private void Carregar()
        {
            // Sincroniza os confrontantes do imóvel com o Civil 3D antes de carregar a lista.
            try
            {
                // This first read only drives the sync. The list is read again below, so the
                // objects displayed carry whatever the sync wrote.
                var confrontantesExistentes = DatabaseService.ListarConfrontantes(_imovel.Id);
                foreach (var c in confrontantesExistentes)
                    TopoSuite.Services.PsetSyncService.SincronizarConfrontanteDoCivil(c.Id);
            }
            catch { }

            // Clearing the collection raises LstConfrontantes_SelectionChanged with no item, which
            // sets _selecionado to null and resets the right panel.
            _confrontantes.Clear();
            _idsDivergentes.Clear();

            var confs = DatabaseService.ListarConfrontantes(_imovel.Id);
            foreach (var c in confs)
            {
                var props = DatabaseService.ListarConfrontanteProprietarios(c.Id);
                // Joins the non-blank owner names. For example, owners "Ana", "" and "Rui" give
                // "Ana; Rui", and a neighbour with no owners gets an empty summary.
                c.ProprietariosResumo = props.Count > 0
                    ? string.Join("; ", props.Select(p => p.Nome).Where(n => !string.IsNullOrWhiteSpace(n)))
                    : "";
                try
                {
                    // A non-null analysis means the database and the PropertySet differ. If the
                    // analysis throws, the neighbour counts as not divergent.
                    c.TemDivergenciaPSet = TopoSuite.Services.ConflictResolutionConfrontanteService.Analisar(c.Id) != null;
                    if (c.TemDivergenciaPSet) _idsDivergentes.Add(c.Id);
                }
                catch { c.TemDivergenciaPSet = false; }
                _confrontantes.Add(c);
            }

            AtualizarBannerDivergencias();
        }

        /// <summary>
        /// Shows the banner with a singular or plural message when at least one neighbour diverges,
        /// and collapses it otherwise.
        /// </summary>
        private void AtualizarBannerDivergencias()
        {
            int qtd = _idsDivergentes.Count;
            if (qtd == 0)
            {
                BannerDivergencias.Visibility = Visibility.Collapsed;
                return;
            }

            TxtBannerDivergencias.Text = qtd == 1
                ? "⚠ 1 confrontante com divergência entre banco e PropertySet — clique para resolver."
                : $"⚠ {qtd} confrontantes com divergência entre banco e PropertySet — clique em cada um para resolver.";
            BannerDivergencias.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Loads the chosen neighbour into the right panel: header, registry fields, divergence
        /// panel, linked parcel and owners. It also runs with a null item when the list is cleared
        /// or the selected row is removed or replaced.
        /// </summary>
        private void LstConfrontantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selecionado = LstConfrontantes.SelectedItem as Confrontante;
            // Cleared first, so the previous neighbour's owners never remain in the grid if
            // loading the new ones fails.
            _confProps.Clear();

            if (_selecionado == null)
            {
                TxtHeaderNome.Text = "Selecione um confrontante";
                LimparCampos();
                PainelDivergenciaSelecionado.Visibility = Visibility.Collapsed;
                return;
            }

            // Read from the set that Carregar filled, so the panel shows the result of the last
            // reload and does not run a fresh analysis.
            PainelDivergenciaSelecionado.Visibility = _idsDivergentes.Contains(_selecionado.Id)
                ? Visibility.Visible
                : Visibility.Collapsed;

            TxtHeaderNome.Text = _selecionado.NomeImovel;
            PreencherCampos(_selecionado);

            // The combo is changed by code here, so the flag stops its handler from relinking.
            // When the linked parcel is missing or filtered out, FirstOrDefault gives null and the
            // combo shows nothing.
            _carregandoSelecao = true;
            if (!string.IsNullOrEmpty(_selecionado.DwgHandle))
                CmbParcelas.SelectedItem = _parcelas.FirstOrDefault(p => p.Handle == _selecionado.DwgHandle);
            else
                CmbParcelas.SelectedIndex = -1;
            _carregandoSelecao = false;

            try
            {
                var props = DatabaseService.ListarConfrontanteProprietarios(_selecionado.Id);
                foreach (var p in props)
                    _confProps.Add(p);
                // Corrects stored data in which no owner, or more than one owner, is responsible.
                // Every flag it changes is saved back to the database.
                GarantirExatamenteUmResponsavel();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao carregar proprietários: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the seven registry fields of the neighbour into the read-only text blocks.
        /// LimparCampos below blanks the same seven blocks.
        /// </summary>
        private void PreencherCampos(Confrontante c)
        {
            ValNumeroRegistro.Text = c.NumeroRegistro;
            ValTipoRegistro.Text = c.TipoRegistro;
            ValCns.Text = c.CnsCartorio;
            ValComarca.Text = c.Comarca;
            ValCcir.Text = c.NumeroCcir;
            ValCodigoSigef.Text = c.CodigoSigef;
            ValAreaSgl.Text = c.AreaSgl;
        }

        private void LimparCampos()
        {
            ValNumeroRegistro.Text = "";
            ValTipoRegistro.Text = "";
            ValCns.Text = "";
            ValComarca.Text = "";
            ValCcir.Text = "";
            ValCodigoSigef.Text = "";
            ValAreaSgl.Text = "";
        }

        /// <summary>
        /// Opens the editor with null to create a neighbour. On OK the neighbour is tied to this
        /// property, saved, appended and selected. Nothing is saved when the dialog is cancelled or
        /// returns no result.
        /// </summary>
        private void BtnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            var win = new ConfrontanteWindow(null) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var conf = win.Resultado;
            conf.ImovelId = _imovel.Id;

            try
            {
                // Saved before it is added, so the list never shows a record the database refused.
                DatabaseService.SalvarConfrontante(conf);
                _confrontantes.Add(conf);
                // Selecting the new item runs LstConfrontantes_SelectionChanged, which fills the
                // details and loads its owners.
                LstConfrontantes.SelectedItem = conf;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao salvar: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Batch import: prompts for parcels until the user presses ESC or Enter, then creates one
        /// neighbour per accepted pick from its PropertySet data, together with its owner when one
        /// is present. Repeated picks, parcels missing from the filtered list and parcels already
        /// linked to a neighbour of this property are skipped with a message on the command line.
        /// </summary>
        private void BtnImportarLote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument.Editor;

                this.Hide();

                // ObjectId, display name and handle of each accepted parcel. They are kept until
                // picking ends, so every database write happens after the window returns.
                var selecionados = new List<(Autodesk.AutoCAD.DatabaseServices.ObjectId Id, string Nome, string Handle)>();

                // Number shown in the prompt. It grows only on accepted picks, so a skipped click
                // reuses the same number.
                int n = 1;
                while (true)
                {
                    var promptOpts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                        $"\nClique na parcela confrontante #{n} (ESC para encerrar): ");
                    promptOpts.SetRejectMessage("\nObjeto nao e uma parcela.");
                    promptOpts.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);
                    // AllowNone lets Enter end the loop as ESC does, because any status other than
                    // OK breaks out.
                    promptOpts.AllowNone = true;

                    var res = ed.GetEntity(promptOpts);
                    if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;

                    // Verifica se ja foi selecionada
                    if (selecionados.Any(p => p.Id == res.ObjectId))
                    {
                        ed.WriteMessage("\nParcela ja selecionada, ignorando.");
                        continue;
                    }

                    // Looked up in _parcelas, the style-filtered list, so a parcel hidden by the
                    // current filter has no handle here and is skipped as not found.
                    var info = _parcelas.FirstOrDefault(p => p.Id == res.ObjectId);
                    string nome = info?.Nome ?? "";
                    string handle = info?.Handle ?? "";

                    if (string.IsNullOrEmpty(handle))
                    {
                        ed.WriteMessage("\nParcela nao encontrada na lista, ignorando.");
                        continue;
                    }

                    // Verifica se ja esta no banco (mesmo imovel)
                    var jaExiste = _confrontantes.Any(c => c.DwgHandle == handle);
                    if (jaExiste)
                    {
                        ed.WriteMessage($"\nParcela '{nome}' ja vinculada a um confrontante neste imovel, ignorando.");
                        continue;
                    }

                    selecionados.Add((res.ObjectId, nome, handle));
                    ed.WriteMessage($"\n  #{n}: {nome}");
                    n++;
                }

                // The window is shown again only after the loop. An exception while picking
                // reaches the outer catch, which also shows it.
                this.Show();
                this.Activate();

                if (selecionados.Count == 0) return;

                int importados = 0;
                // Each parcel is imported on its own. A failure is swallowed and only leaves that
                // parcel out of the count.
                foreach (var (id, nome, handle) in selecionados)
                {
                    try
                    {
                        var dados = CivilReader.LerDadosConfrontantePorId(id);
                        // Name fallback order: the PropertySet property name, then the Civil 3D
                        // parcel name, then the name from the list. For example, an empty
                        // NomeImovel with NomeParcela "Lote 7" gives nomeFinal "Lote 7" and
                        // nomeSubstituido true.
                        bool nomeSubstituido = false;
                        string nomeFinal;
                        if (!string.IsNullOrWhiteSpace(dados.NomeImovel))
                        {
                            nomeFinal = dados.NomeImovel;
                        }
                        else if (!string.IsNullOrWhiteSpace(dados.NomeParcela))
                        {
                            nomeFinal = dados.NomeParcela;
                            nomeSubstituido = true;
                        }
                        else
                        {
                            nomeFinal = nome;
                            nomeSubstituido = true;
                        }
                        // Builds the neighbour from the PropertySet fields. TipoRegistro falls
                        // back to "Matrícula" when the parcel has none, and DwgHandle links the
                        // neighbour to the picked parcel.
                        var conf = new TopoSuite.Models.Confrontante
                        {
                            ImovelId       = _imovel.Id,
                            NomeImovel     = nomeFinal,
                            CnsCartorio    = dados.Cns,
                            NumeroRegistro = dados.Matricula,
                            Comarca        = dados.Comarca,
                            TipoRegistro   = !string.IsNullOrWhiteSpace(dados.TipoRegistro) ? dados.TipoRegistro : "Matrícula",
                            NumeroCcir     = dados.Ccir,
                            CodigoSigef    = dados.CodigoSigef,
                            AreaSgl        = dados.AreaSgl,
                            DwgHandle      = handle
                        };
                        DatabaseService.SalvarConfrontante(conf);

                        // Se o nome (NomeParcela do Civil 3D) foi aproveitado para o
                        // Nome do Imóvel, sincroniza de volta ao PropertySet da parcela
                        // (não sobrescreve o NomeParcela do Civil 3D).
                        if (nomeSubstituido && !string.IsNullOrWhiteSpace(nomeFinal))
                        {
                            // Writes back only the property name field. A parcel without that
                            // PropertySet throws, the error is ignored, and the import still goes
                            // on.
                            try { PropertySetService.GravarCampo(handle, "DADOS DO IMOVEL", "01-NOME_DO_IMOVEL", nomeFinal); }
                            catch { /* silencia - PSet inexistente na parcela */ }
                        }

                        // Importar proprietario se existir no Civil 3D
                        if (dados.Proprietario != null && !string.IsNullOrWhiteSpace(dados.Proprietario.Nome))
                        {
                            // The single PropertySet owner is saved as the responsible owner at
                            // position 0. Only the fields of its kind are copied: the company and
                            // representative fields for PJ, and the person, spouse and
                            // estate-representative fields otherwise.
                            var p = dados.Proprietario;
                            var cp = new TopoSuite.Models.ConfrontanteProprietario
                            {
                                ConfrontanteId = conf.Id,
                                Tipo = p.Tipo,
                                Nome = p.Nome,
                                Responsavel = true,
                                Ordem = 0
                            };
                            // Any Tipo other than "PJ", an empty one included, takes the
                            // individual branch.
                            if (p.Tipo == "PJ")
                            {
                                cp.Cnpj = p.Cnpj;
                                cp.RepresentanteLegal = p.RepresentanteLegal;
                                cp.CpfRepresentante = p.CpfRepresentante;
                                cp.RgRepresentante = p.RgRepresentante;
                                cp.CargoRepresentante = p.CargoRepresentante;
                                cp.ProfissaoRepresentante = p.ProfissaoRepresentante;
                                cp.EstadoCivilRepresentante = p.EstadoCivilRepresentante;
                                cp.RegimeBensRepresentante = p.RegimeBensRepresentante;
                                cp.EnderecoRepresentante = p.EnderecoRepresentante;
                                cp.NomePaiRepresentante = p.NomePaiRepresentante;
                                cp.NomeMaeRepresentante = p.NomeMaeRepresentante;
                                cp.NacionalidadeRepresentante = p.NacionalidadeRepresentante;
                                cp.ConjugeRepresentante = p.ConjugeRepresentante;
                                cp.CpfConjugeRepresentante = p.CpfConjugeRepresentante;
                                cp.RgConjugeRepresentante = p.RgConjugeRepresentante;
                                cp.ProfConjugeRepresentante = p.ProfConjugeRepresentante;
                                cp.NomePaiConjugeRep = p.NomePaiConjugeRep;
                                cp.NomeMaeConjugeRep = p.NomeMaeConjugeRep;
                                cp.NacConjugeRepresentante = p.NacConjugeRepresentante;
                            }
                            else
                            {
                                cp.Cpf = p.Cpf;
                                cp.Rg = p.Rg;
                                cp.Profissao = p.Profissao;
                                cp.EstadoCivil = p.EstadoCivil;
                                cp.RegimeBens = p.RegimeBens;
                                cp.Endereco = p.Endereco;
                                cp.NomePai = p.NomePai;
                                cp.NomeMae = p.NomeMae;
                                cp.Nacionalidade = p.Nacionalidade;
                                cp.Falecido = p.Falecido;
                                cp.NomeConjuge = p.NomeConjuge;
                                cp.CpfConjuge = p.CpfConjuge;
                                cp.RgConjuge = p.RgConjuge;
                                cp.ProfissaoConjuge = p.ProfissaoConjuge;
                                cp.NomePaiConjuge = p.NomePaiConjuge;
                                cp.NomeMaeConjuge = p.NomeMaeConjuge;
                                cp.NacionalidadeConjuge = p.NacionalidadeConjuge;
                                cp.TipoRepresentacao = p.TipoRepresentacao;
                                cp.NomeRepEspolio = p.NomeRepEspolio;
                                cp.CpfRepEspolio = p.CpfRepEspolio;
                                cp.RgRepEspolio = p.RgRepEspolio;
                                cp.ProfissaoRepEspolio = p.ProfissaoRepEspolio;
                                cp.EstadoCivilRepEspolio = p.EstadoCivilRepEspolio;
                                cp.RegimeBensRepEspolio = p.RegimeBensRepEspolio;
                                cp.EnderecoRepEspolio = p.EnderecoRepEspolio;
                                cp.NomePaiRepEspolio = p.NomePaiRepEspolio;
                                cp.NomeMaeRepEspolio = p.NomeMaeRepEspolio;
                                cp.NacionalidadeRepEspolio = p.NacionalidadeRepEspolio;
                                cp.ConjugeRepEspolio = p.ConjugeRepEspolio;
                                cp.CpfConjugeRepEspolio = p.CpfConjugeRepEspolio;
                                cp.RgConjugeRepEspolio = p.RgConjugeRepEspolio;
                                cp.ProfConjugeRepEspolio = p.ProfConjugeRepEspolio;
                                cp.NomePaiConjugeRepEspolio = p.NomePaiConjugeRepEspolio;
                                cp.NomeMaeConjugeRepEspolio = p.NomeMaeConjugeRepEspolio;
                                cp.NacConjugeRepEspolio = p.NacConjugeRepEspolio;
                            }
                            // Uses conf.Id, read after the neighbour was saved above, so the owner
                            // row attaches to the neighbour just created.
                            DatabaseService.SalvarConfrontanteProprietario(cp);
                        }
                        // Reached only when every write above succeeded. If the owner save throws,
                        // the neighbour stays saved but is not counted.
                        importados++;
                    }
                    catch { }
                }

                // Reloads so the new neighbours appear with their owner summaries and divergence
                // flags.
                Carregar();
                MessageBox.Show($"{importados} confrontante(s) importado(s) com sucesso!",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                this.Show();
                this.Activate();
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits the selected neighbour in the dialog, saves the dialog's result object, and puts
        /// that object in place of the old one in the list.
        /// </summary>
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null)
            {
                MessageBox.Show("Selecione um confrontante.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var win = new ConfrontanteWindow(_selecionado) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            try
            {
                DatabaseService.SalvarConfrontante(win.Resultado);
                // Replacing the item at the same index updates the row and can drop the list
                // selection. The result is therefore assigned again and reselected, and the
                // selection handler reloads its owners.
                int idx = _confrontantes.IndexOf(_selecionado);
                _confrontantes[idx] = win.Resultado;
                _selecionado = win.Resultado;
                LstConfrontantes.SelectedItem = _selecionado;
                PreencherCampos(_selecionado);
                TxtHeaderNome.Text = _selecionado.NomeImovel;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao atualizar: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Acts only when the user picks a parcel in the combo. It refuses a parcel already linked
        /// to another neighbour of this property, and otherwise links it through
        /// AutoImportarDaParcela.
        /// </summary>
        private void CmbParcelas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Não processa mudanças programáticas (vindas de LstConfrontantes_SelectionChanged
            // ou do próprio AutoImportarDaParcela). Só age quando o usuário muda manualmente.
            if (_carregandoSelecao) return;
            if (_selecionado == null) return;

            var parcela = CmbParcelas.SelectedItem as ParcelItem;
            // Clearing the combo to no selection never unlinks the neighbour.
            if (parcela == null) return;
            // Picking the parcel that is already linked does nothing.
            if (_selecionado.DwgHandle == parcela.Handle) return;

            // Conflito: parcela já vinculada a outro confrontante?
            bool jaExiste = _confrontantes.Any(c => c.Id != _selecionado.Id && c.DwgHandle == parcela.Handle);
            if (jaExiste)
            {
                MessageBox.Show("Essa parcela já está vinculada a outro confrontante neste imóvel.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Restaura a seleção anterior visual sem disparar o evento novamente.
                _carregandoSelecao = true;
                // Puts back the neighbour's current link, or leaves the combo empty when it has
                // none.
                CmbParcelas.SelectedItem = string.IsNullOrEmpty(_selecionado.DwgHandle)
                    ? null
                    : _parcelas.FirstOrDefault(p => p.Handle == _selecionado.DwgHandle);
                _carregandoSelecao = false;
                return;
            }

            AutoImportarDaParcela(parcela);
        }

        /// <summary>
        /// Vincula a parcela ao confrontante selecionado e avisa o usuário quando há
        /// divergência entre os dados já existentes (NomeImovel, CNS, Matrícula, Comarca)
        /// e os do PropertySet.
        /// </summary>
        private void AutoImportarDaParcela(ParcelItem parcela)
        {
            // Saves the link first, then compares four fields with the PropertySet, only where
            // both sides are non-blank, so a field blank on either side is never reported. Stored
            // values are never overwritten here. It ends by reloading and reselecting the
            // neighbour.
            if (_selecionado == null) return;
            try
            {
                // Sempre associa o DwgHandle primeiro
                var conf = _selecionado;
                conf.DwgHandle = parcela.Handle;
                conf.ImovelId = _imovel.Id;
                DatabaseService.SalvarConfrontante(conf);

                // Lê dados do PSet
                var dados = CivilReader.LerDadosConfrontantePorId(parcela.Id);

                // Detecta divergências entre os campos já preenchidos e o PSet
                var divergencias = new List<string>();
                // The comparison is exact and case-sensitive, so "Sítio A" and "sítio a" count as
                // different.
                if (!string.IsNullOrWhiteSpace(dados.NomeImovel) &&
                    !string.IsNullOrWhiteSpace(conf.NomeImovel) &&
                    dados.NomeImovel != conf.NomeImovel)
                    divergencias.Add($"Nome do imóvel: banco=\"{conf.NomeImovel}\" × PropertySet=\"{dados.NomeImovel}\"");

                if (!string.IsNullOrWhiteSpace(dados.Cns) &&
                    !string.IsNullOrWhiteSpace(conf.CnsCartorio) &&
                    dados.Cns != conf.CnsCartorio)
                    divergencias.Add($"CNS: banco=\"{conf.CnsCartorio}\" × PropertySet=\"{dados.Cns}\"");

                if (!string.IsNullOrWhiteSpace(dados.Matricula) &&
                    !string.IsNullOrWhiteSpace(conf.NumeroRegistro) &&
                    dados.Matricula != conf.NumeroRegistro)
                    divergencias.Add($"Matrícula: banco=\"{conf.NumeroRegistro}\" × PropertySet=\"{dados.Matricula}\"");

                if (!string.IsNullOrWhiteSpace(dados.Comarca) &&
                    !string.IsNullOrWhiteSpace(conf.Comarca) &&
                    dados.Comarca != conf.Comarca)
                    divergencias.Add($"Comarca: banco=\"{conf.Comarca}\" × PropertySet=\"{dados.Comarca}\"");

                // The dialog only informs. The link is saved whatever the user does next.
                if (divergencias.Count > 0)
                {
                    // Mostra as divergências encontradas; o vínculo já foi gravado
                    MessageBox.Show(
                        "Parcela vinculada com sucesso, porém foram encontradas divergências entre os dados do banco e o PropertySet:\n\n" +
                        string.Join("\n", divergencias) +
                        "\n\nUse o botão \"Importar Civil 3D\" para sobrescrever com os dados do PropertySet, ou mantenha os dados atuais.",
                        "Dados divergentes", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                PreencherCampos(conf);
                TxtHeaderNome.Text = conf.NomeImovel;
                // Carregar rebuilds the list with new instances and clears the selection, so the
                // neighbour is found again by Id and reselected. This also refreshes its
                // divergence panel.
                Carregar();
                LstConfrontantes.SelectedItem = _confrontantes.FirstOrDefault(c => c.Id == conf.Id);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao vincular parcela:\n" + ex.Message,
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Overwrites the selected neighbour with the PropertySet data of the parcel chosen in the
        /// combo and links that parcel, then imports the PropertySet owner into the first owner
        /// row. Blank PropertySet fields replace stored values, except NomeImovel, which falls back
        /// to the parcel name, and TipoRegistro, which keeps its stored value.
        /// </summary>
        private void BtnImportarCivil_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null)
            { MessageBox.Show("Selecione um confrontante.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var parcela = CmbParcelas.SelectedItem as ParcelItem;
            if (parcela == null)
            { MessageBox.Show("Selecione uma parcela no ComboBox.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            try
            {
                var conf = _selecionado;
                var dados = CivilReader.LerDadosConfrontantePorId(parcela.Id);

                // For example, a blank NomeImovel with NomeParcela "Lote 7" gives "Lote 7". When
                // both are blank, the parcel name is used as it is.
                conf.NomeImovel     = !string.IsNullOrWhiteSpace(dados.NomeImovel) ? dados.NomeImovel : dados.NomeParcela;
                conf.CnsCartorio    = dados.Cns;
                conf.NumeroRegistro = dados.Matricula;
                conf.Comarca        = dados.Comarca;
                conf.TipoRegistro   = !string.IsNullOrWhiteSpace(dados.TipoRegistro) ? dados.TipoRegistro : conf.TipoRegistro;
                conf.NumeroCcir     = dados.Ccir;
                conf.CodigoSigef    = dados.CodigoSigef;
                conf.AreaSgl        = dados.AreaSgl;
                conf.DwgHandle      = parcela.Handle;
                conf.ImovelId       = _imovel.Id;

                DatabaseService.SalvarConfrontante(conf);
                PreencherCampos(conf);
                TxtHeaderNome.Text = conf.NomeImovel;
                // The reload replaces the list instances, and conf stays the old object, used
                // below only for its Id. Reselecting runs the selection handler, which refills
                // _confProps from the database.
                Carregar();
                LstConfrontantes.SelectedItem = _confrontantes.FirstOrDefault(c => c.Id == conf.Id);

                // Importar proprietario do PropertySet
                if (dados.Proprietario != null && !string.IsNullOrWhiteSpace(dados.Proprietario.Nome))
                {
                    var p = dados.Proprietario;
                    // The first owner in the reloaded grid is overwritten with the imported owner
                    // and keeps its Id, its Responsavel flag and its Ordem. With no owners, a new
                    // responsible owner at position 0 is created.
                    var existente = _confProps.FirstOrDefault();
                    var cpImport = existente ?? new ConfrontanteProprietario();
                    cpImport.ConfrontanteId = conf.Id;
                    cpImport.Responsavel    = existente?.Responsavel ?? true;
                    cpImport.Ordem          = existente?.Ordem ?? 0;
                    cpImport.Tipo = p.Tipo; cpImport.Nome = p.Nome;
                    if (p.Tipo == "PJ")
                    {
                        cpImport.Cnpj                     = p.Cnpj;
                        cpImport.RepresentanteLegal        = p.RepresentanteLegal;
                        cpImport.CpfRepresentante          = p.CpfRepresentante;
                        cpImport.RgRepresentante           = p.RgRepresentante;
                        cpImport.CargoRepresentante        = p.CargoRepresentante;
                        cpImport.ProfissaoRepresentante    = p.ProfissaoRepresentante;
                        cpImport.EstadoCivilRepresentante  = p.EstadoCivilRepresentante;
                        cpImport.RegimeBensRepresentante   = p.RegimeBensRepresentante;
                        cpImport.EnderecoRepresentante     = p.EnderecoRepresentante;
                        cpImport.NomePaiRepresentante      = p.NomePaiRepresentante;
                        cpImport.NomeMaeRepresentante      = p.NomeMaeRepresentante;
                        cpImport.NacionalidadeRepresentante = p.NacionalidadeRepresentante;
                        cpImport.ConjugeRepresentante      = p.ConjugeRepresentante;
                        cpImport.CpfConjugeRepresentante   = p.CpfConjugeRepresentante;
                        cpImport.RgConjugeRepresentante    = p.RgConjugeRepresentante;
                        cpImport.ProfConjugeRepresentante  = p.ProfConjugeRepresentante;
                        cpImport.NomePaiConjugeRep         = p.NomePaiConjugeRep;
                        cpImport.NomeMaeConjugeRep         = p.NomeMaeConjugeRep;
                        cpImport.NacConjugeRepresentante   = p.NacConjugeRepresentante;
                    }
                    else
                    {
                        cpImport.Cpf                    = p.Cpf;
                        cpImport.Rg                     = p.Rg;
                        cpImport.Profissao              = p.Profissao;
                        cpImport.EstadoCivil            = p.EstadoCivil;
                        cpImport.RegimeBens             = p.RegimeBens;
                        cpImport.Endereco               = p.Endereco;
                        cpImport.NomePai                = p.NomePai;
                        cpImport.NomeMae                = p.NomeMae;
                        cpImport.Nacionalidade          = p.Nacionalidade;
                        cpImport.Falecido               = p.Falecido;
                        cpImport.NomeConjuge            = p.NomeConjuge;
                        cpImport.CpfConjuge             = p.CpfConjuge;
                        cpImport.RgConjuge              = p.RgConjuge;
                        cpImport.ProfissaoConjuge       = p.ProfissaoConjuge;
                        cpImport.NomePaiConjuge         = p.NomePaiConjuge;
                        cpImport.NomeMaeConjuge         = p.NomeMaeConjuge;
                        cpImport.NacionalidadeConjuge   = p.NacionalidadeConjuge;
                        cpImport.TipoRepresentacao      = p.TipoRepresentacao;
                        cpImport.NomeRepEspolio         = p.NomeRepEspolio;
                        cpImport.CpfRepEspolio          = p.CpfRepEspolio;
                        cpImport.RgRepEspolio           = p.RgRepEspolio;
                        cpImport.ProfissaoRepEspolio    = p.ProfissaoRepEspolio;
                        cpImport.EstadoCivilRepEspolio  = p.EstadoCivilRepEspolio;
                        cpImport.RegimeBensRepEspolio   = p.RegimeBensRepEspolio;
                        cpImport.EnderecoRepEspolio     = p.EnderecoRepEspolio;
                        cpImport.NomePaiRepEspolio      = p.NomePaiRepEspolio;
                        cpImport.NomeMaeRepEspolio      = p.NomeMaeRepEspolio;
                        cpImport.NacionalidadeRepEspolio = p.NacionalidadeRepEspolio;
                        cpImport.ConjugeRepEspolio      = p.ConjugeRepEspolio;
                        cpImport.CpfConjugeRepEspolio   = p.CpfConjugeRepEspolio;
                        cpImport.RgConjugeRepEspolio    = p.RgConjugeRepEspolio;
                        cpImport.ProfConjugeRepEspolio  = p.ProfConjugeRepEspolio;
                        cpImport.NomePaiConjugeRepEspolio   = p.NomePaiConjugeRepEspolio;
                        cpImport.NomeMaeConjugeRepEspolio   = p.NomeMaeConjugeRepEspolio;
                        cpImport.NacConjugeRepEspolio       = p.NacConjugeRepEspolio;
                    }
                    // After the save, the owners are read again from the database, so the grid
                    // shows the stored rows whether the owner was updated or created.
                    DatabaseService.SalvarConfrontanteProprietario(cpImport);
                    if (existente == null) _confProps.Add(cpImport);
                    _confProps.Clear();
                    foreach (var loaded in DatabaseService.ListarConfrontanteProprietarios(conf.Id))
                        _confProps.Add(loaded);
                }

                MessageBox.Show("Dados importados com sucesso!", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // The stack trace is included in the message, along with the exception text.
                MessageBox.Show("Erro ao importar:\n" + ex.Message + "\n\n" + ex.StackTrace,
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the selected neighbour and its stored owners into the PropertySet of the parcel
        /// chosen in the combo, then records that parcel as the neighbour's link. Owners come from
        /// the database, not the grid, so only saved changes are exported.
        /// </summary>
        private void BtnExportarCivil2_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null)
            {
                MessageBox.Show("Selecione um confrontante.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var parcela = CmbParcelas.SelectedItem as ParcelItem;
            if (parcela == null)
            {
                MessageBox.Show("Selecione uma parcela no ComboBox.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var proprietarios = DatabaseService.ListarConfrontanteProprietarios(_selecionado.Id);
                PropertySetService.ExportarConfrontanteParaCivil(_selecionado, proprietarios, parcela.Id);
                // The link is saved only after the export succeeds. A failed export leaves the
                // stored handle unchanged.
                _selecionado.DwgHandle = parcela.Handle;
                DatabaseService.SalvarConfrontante(_selecionado);
                MessageBox.Show("Dados exportados com sucesso!", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao exportar:\n" + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the neighbour and, as the prompt states, its owners, then resets the right
        /// panel. The delete runs before the list changes, so if it throws the list keeps the
        /// neighbour.
        /// </summary>
        private void BtnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null) return;
            if (MessageBox.Show($"Remover confrontante \"{_selecionado.NomeImovel}\" e todos os seus proprietários?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                DatabaseService.DeletarConfrontante(_selecionado.Id);
                // Removing the selected item also runs the selection handler with no item. The
                // explicit resets below lead to the same empty panel.
                _confrontantes.Remove(_selecionado);
                _confProps.Clear();
                _selecionado = null;
                LimparCampos();
                TxtHeaderNome.Text = "Selecione um confrontante";
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro ao remover: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates an owner for the selected neighbour from the dialog's Proprietario and appends
        /// it to the grid.
        /// </summary>
        private void BtnAdicionarProp_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null)
            {
                MessageBox.Show("Selecione um confrontante primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var win = new ProprietarioWindow(null) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var p = win.Resultado;
            // Ordem is one above the highest listed, so with owners at 0 and 2 the new one gets 3
            // and sorts last.
            var cp = new ConfrontanteProprietario
            {
                ConfrontanteId = _selecionado.Id,
                Tipo = p.Tipo,
                Ordem = _confProps.Count == 0 ? 0 : _confProps.Max(x => x.Ordem) + 1,
                Responsavel = p.Responsavel,
                Nome = p.Nome, Cpf = p.Cpf, Rg = p.Rg,
                Nacionalidade = p.Nacionalidade, Endereco = p.Endereco,
                EstadoCivil = p.EstadoCivil, Profissao = p.Profissao,
                NomePai = p.NomePai, NomeMae = p.NomeMae, RegimeBens = p.RegimeBens,
                NomeConjuge = p.NomeConjuge, CpfConjuge = p.CpfConjuge,
                RgConjuge = p.RgConjuge, NacionalidadeConjuge = p.NacionalidadeConjuge,
                ProfissaoConjuge = p.ProfissaoConjuge,
                NomePaiConjuge = p.NomePaiConjuge, NomeMaeConjuge = p.NomeMaeConjuge,
                Cnpj = p.Cnpj, RepresentanteLegal = p.RepresentanteLegal,
                CpfRepresentante = p.CpfRepresentante, RgRepresentante = p.RgRepresentante,
                CargoRepresentante = p.CargoRepresentante, NacionalidadeRepresentante = p.NacionalidadeRepresentante,
                ProfissaoRepresentante = p.ProfissaoRepresentante, EstadoCivilRepresentante = p.EstadoCivilRepresentante,
                EnderecoRepresentante = p.EnderecoRepresentante, Falecido = p.Falecido,
                RegimeBensRepresentante = p.RegimeBensRepresentante, ConjugeRepresentante = p.ConjugeRepresentante,
                CpfConjugeRepresentante = p.CpfConjugeRepresentante, RgConjugeRepresentante = p.RgConjugeRepresentante,
                NacConjugeRepresentante = p.NacConjugeRepresentante, ProfConjugeRepresentante = p.ProfConjugeRepresentante,
                NomePaiConjugeRep = p.NomePaiConjugeRep, NomeMaeConjugeRep = p.NomeMaeConjugeRep,
                TipoRepresentacao = p.TipoRepresentacao,
                NomeRepEspolio = p.NomeRepEspolio, CpfRepEspolio = p.CpfRepEspolio,
                RgRepEspolio = p.RgRepEspolio, NacionalidadeRepEspolio = p.NacionalidadeRepEspolio,
                ProfissaoRepEspolio = p.ProfissaoRepEspolio, EstadoCivilRepEspolio = p.EstadoCivilRepEspolio,
                EnderecoRepEspolio = p.EnderecoRepEspolio,
                RegimeBensRepEspolio = p.RegimeBensRepEspolio, NomePaiRepEspolio = p.NomePaiRepEspolio,
                NomeMaeRepEspolio = p.NomeMaeRepEspolio, ConjugeRepEspolio = p.ConjugeRepEspolio,
                CpfConjugeRepEspolio = p.CpfConjugeRepEspolio, RgConjugeRepEspolio = p.RgConjugeRepEspolio,
                NacConjugeRepEspolio = p.NacConjugeRepEspolio, ProfConjugeRepEspolio = p.ProfConjugeRepEspolio,
                NomePaiConjugeRepEspolio = p.NomePaiConjugeRepEspolio, NomeMaeConjugeRepEspolio = p.NomeMaeConjugeRepEspolio,
            };

            try
            {
                // Added to the grid only after the save succeeds. If the new owner is responsible
                // it becomes the only one; otherwise the current responsible owner stays, or the
                // first row is marked when there is none.
                DatabaseService.SalvarConfrontanteProprietario(cp);
                _confProps.Add(cp);
                GarantirExatamenteUmResponsavel(cp.Responsavel ? cp : null);
                // Refreshes the owner summary under the neighbour's name in the left list.
                AtualizarResumoSelecionadoNaLista();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits the grid's selected owner in the same dialog, copying ConfrontanteProprietario
        /// into a Proprietario and back. Nothing changes when no row is selected or the dialog is
        /// cancelled.
        /// </summary>
        private void BtnEditarProp_Click(object sender, RoutedEventArgs e)
        {
            var cp = GridConfrontanteProps.SelectedItem as ConfrontanteProprietario;
            if (cp == null) return;

            // The dialog works on a Proprietario, so the owner's fields are copied into one. The
            // edits reach cp only after OK.
            var prop = new Proprietario
            {
                Tipo = cp.Tipo, Responsavel = cp.Responsavel,
                Nome = cp.Nome, Cpf = cp.Cpf, Rg = cp.Rg,
                Nacionalidade = cp.Nacionalidade, Endereco = cp.Endereco,
                EstadoCivil = cp.EstadoCivil, Profissao = cp.Profissao,
                NomePai = cp.NomePai, NomeMae = cp.NomeMae, RegimeBens = cp.RegimeBens,
                NomeConjuge = cp.NomeConjuge, CpfConjuge = cp.CpfConjuge,
                RgConjuge = cp.RgConjuge, NacionalidadeConjuge = cp.NacionalidadeConjuge,
                ProfissaoConjuge = cp.ProfissaoConjuge,
                NomePaiConjuge = cp.NomePaiConjuge, NomeMaeConjuge = cp.NomeMaeConjuge,
                Cnpj = cp.Cnpj, RepresentanteLegal = cp.RepresentanteLegal,
                CpfRepresentante = cp.CpfRepresentante, RgRepresentante = cp.RgRepresentante,
                CargoRepresentante = cp.CargoRepresentante, NacionalidadeRepresentante = cp.NacionalidadeRepresentante,
                ProfissaoRepresentante = cp.ProfissaoRepresentante, EstadoCivilRepresentante = cp.EstadoCivilRepresentante,
                EnderecoRepresentante = cp.EnderecoRepresentante, Falecido = cp.Falecido,
                RegimeBensRepresentante = cp.RegimeBensRepresentante, ConjugeRepresentante = cp.ConjugeRepresentante,
                CpfConjugeRepresentante = cp.CpfConjugeRepresentante, RgConjugeRepresentante = cp.RgConjugeRepresentante,
                NacConjugeRepresentante = cp.NacConjugeRepresentante, ProfConjugeRepresentante = cp.ProfConjugeRepresentante,
                NomePaiConjugeRep = cp.NomePaiConjugeRep, NomeMaeConjugeRep = cp.NomeMaeConjugeRep,
                TipoRepresentacao = cp.TipoRepresentacao,
                NomeRepEspolio = cp.NomeRepEspolio, CpfRepEspolio = cp.CpfRepEspolio,
                RgRepEspolio = cp.RgRepEspolio, NacionalidadeRepEspolio = cp.NacionalidadeRepEspolio,
                ProfissaoRepEspolio = cp.ProfissaoRepEspolio, EstadoCivilRepEspolio = cp.EstadoCivilRepEspolio,
                EnderecoRepEspolio = cp.EnderecoRepEspolio,
                RegimeBensRepEspolio = cp.RegimeBensRepEspolio, NomePaiRepEspolio = cp.NomePaiRepEspolio,
                NomeMaeRepEspolio = cp.NomeMaeRepEspolio, ConjugeRepEspolio = cp.ConjugeRepEspolio,
                CpfConjugeRepEspolio = cp.CpfConjugeRepEspolio, RgConjugeRepEspolio = cp.RgConjugeRepEspolio,
                NacConjugeRepEspolio = cp.NacConjugeRepEspolio, ProfConjugeRepEspolio = cp.ProfConjugeRepEspolio,
                NomePaiConjugeRepEspolio = cp.NomePaiConjugeRepEspolio, NomeMaeConjugeRepEspolio = cp.NomeMaeConjugeRepEspolio,
            };

            var win = new ProprietarioWindow(prop) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var r = win.Resultado;
            // cp is changed in place before the save, so the in-memory owner holds the new values
            // even if the save below throws.
            cp.Tipo = r.Tipo; cp.Responsavel = r.Responsavel;
            cp.Nome = r.Nome; cp.Cpf = r.Cpf; cp.Rg = r.Rg;
            cp.Nacionalidade = r.Nacionalidade; cp.Endereco = r.Endereco;
            cp.EstadoCivil = r.EstadoCivil; cp.Profissao = r.Profissao;
            cp.NomePai = r.NomePai; cp.NomeMae = r.NomeMae; cp.RegimeBens = r.RegimeBens;
            cp.NomeConjuge = r.NomeConjuge; cp.CpfConjuge = r.CpfConjuge;
            cp.RgConjuge = r.RgConjuge; cp.NacionalidadeConjuge = r.NacionalidadeConjuge;
            cp.ProfissaoConjuge = r.ProfissaoConjuge;
            cp.NomePaiConjuge = r.NomePaiConjuge; cp.NomeMaeConjuge = r.NomeMaeConjuge;
            cp.Cnpj = r.Cnpj; cp.RepresentanteLegal = r.RepresentanteLegal;
            cp.CpfRepresentante = r.CpfRepresentante; cp.RgRepresentante = r.RgRepresentante;
            cp.CargoRepresentante = r.CargoRepresentante; cp.NacionalidadeRepresentante = r.NacionalidadeRepresentante;
            cp.ProfissaoRepresentante = r.ProfissaoRepresentante; cp.EstadoCivilRepresentante = r.EstadoCivilRepresentante;
            cp.EnderecoRepresentante = r.EnderecoRepresentante; cp.Falecido = r.Falecido;
            cp.RegimeBensRepresentante = r.RegimeBensRepresentante; cp.ConjugeRepresentante = r.ConjugeRepresentante;
            cp.CpfConjugeRepresentante = r.CpfConjugeRepresentante; cp.RgConjugeRepresentante = r.RgConjugeRepresentante;
            cp.NacConjugeRepresentante = r.NacConjugeRepresentante; cp.ProfConjugeRepresentante = r.ProfConjugeRepresentante;
            cp.NomePaiConjugeRep = r.NomePaiConjugeRep; cp.NomeMaeConjugeRep = r.NomeMaeConjugeRep;
            cp.TipoRepresentacao = r.TipoRepresentacao;
            cp.NomeRepEspolio = r.NomeRepEspolio; cp.CpfRepEspolio = r.CpfRepEspolio;
            cp.RgRepEspolio = r.RgRepEspolio; cp.NacionalidadeRepEspolio = r.NacionalidadeRepEspolio;
            cp.ProfissaoRepEspolio = r.ProfissaoRepEspolio; cp.EstadoCivilRepEspolio = r.EstadoCivilRepEspolio;
            cp.EnderecoRepEspolio = r.EnderecoRepEspolio;
            cp.RegimeBensRepEspolio = r.RegimeBensRepEspolio; cp.NomePaiRepEspolio = r.NomePaiRepEspolio;
            cp.NomeMaeRepEspolio = r.NomeMaeRepEspolio; cp.ConjugeRepEspolio = r.ConjugeRepEspolio;
            cp.CpfConjugeRepEspolio = r.CpfConjugeRepEspolio; cp.RgConjugeRepEspolio = r.RgConjugeRepEspolio;
            cp.NacConjugeRepEspolio = r.NacConjugeRepEspolio; cp.ProfConjugeRepEspolio = r.ProfConjugeRepEspolio;
            cp.NomePaiConjugeRepEspolio = r.NomePaiConjugeRepEspolio; cp.NomeMaeConjugeRepEspolio = r.NomeMaeConjugeRepEspolio;

            try
            {
                DatabaseService.SalvarConfrontanteProprietario(cp);
                // Assigning the item to its own index raises a replace notification, which makes
                // the grid redraw the row with the edited values.
                int idx = _confProps.IndexOf(cp);
                _confProps[idx] = cp;
                // An owner marked responsible in the dialog takes the flag from the others. If the
                // only responsible owner is unmarked, the first owner in the grid gets the flag,
                // which can be this same owner.
                GarantirExatamenteUmResponsavel(cp.Responsavel ? cp : null);
                AtualizarResumoSelecionadoNaLista();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected owner after confirmation. If it was the responsible one, the first
        /// remaining owner takes over the flag.
        /// </summary>
        private void BtnRemoverProp_Click(object sender, RoutedEventArgs e)
        {
            var cp = GridConfrontanteProps.SelectedItem as ConfrontanteProprietario;
            if (cp == null) return;
            if (MessageBox.Show($"Remover \"{cp.Nome}\"?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                DatabaseService.DeletarConfrontanteProprietario(cp.Id);
                _confProps.Remove(cp);
                // With no owners left, the rule has nothing to do.
                GarantirExatamenteUmResponsavel();
                AtualizarResumoSelecionadoNaLista();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
                
        /// <summary>
        /// A double-click anywhere in the grid edits the selected row, as the button does, and does
        /// nothing when no row is selected.
        /// </summary>
        private void GridProps_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BtnEditarProp_Click(sender, e);
        }

        // ──────────────────────────────────────────────────────────────────────
        //  RESPONSÁVEL — exatamente um proprietário marcado como Responsável
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Garante que exatamente UM proprietário da lista está marcado como Responsável.
        /// Se nenhum estiver, marca o primeiro.
        /// Se vários estiverem, mantém o indicado por <paramref name="preferido"/>
        /// (ou o primeiro marcado, quando não informado) e desmarca os demais.
        /// </summary>
        private void GarantirExatamenteUmResponsavel(ConfrontanteProprietario preferido = null)
        {
            // An empty grid has no owner to mark, so the rule is skipped.
            if (_confProps.Count == 0) return;

            // The target is the preferred owner when it is still in the grid, otherwise the first
            // flagged owner, otherwise the first row. For example, flags false, true, true with no
            // preference keep the second owner and clear the third.
            var alvo = (preferido != null && _confProps.Contains(preferido))
                ? preferido
                : (_confProps.FirstOrDefault(p => p.Responsavel) ?? _confProps[0]);

            // Todos os demais viram false; o alvo vira true.
            _atualizandoResponsavel = true;
            try
            {
                foreach (var p in _confProps)
                {
                    // Compared by reference, because owners are told apart by their instance in
                    // the grid, not by Id.
                    bool deveSer = ReferenceEquals(p, alvo);
                    // Only rows whose flag actually changes are saved, one call each. A failing
                    // save is ignored and the loop goes on.
                    if (p.Responsavel != deveSer)
                    {
                        p.Responsavel = deveSer;
                        // Persiste a mudança na flag, sem refletir
                        // novamente na UI (já estamos atualizando manualmente).
                        try { DatabaseService.SalvarConfrontanteProprietario(p); } catch { /* silencia */ }
                    }
                }
            }
            finally
            {
                // Reset in finally, so an exception cannot leave the checkbox handlers switched
                // off.
                _atualizandoResponsavel = false;
            }
        }

        /// <summary>
        /// CheckBox "Responsável" marcado na linha do grid: o usuário escolheu quem é
        /// o responsável, então desmarca o(s) outro(s) automaticamente.
        /// </summary>
        private void ChkResponsavel_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores checks caused by GarantirExatamenteUmResponsavel itself.
            if (_atualizandoResponsavel) return;
            // The row's owner is taken from the checkbox DataContext, which the cell template sets
            // to the grid item.
            if (!(sender is CheckBox cb) || !(cb.DataContext is ConfrontanteProprietario marcado)) return;

            // The checked row becomes the preferred target, so every other row is unchecked and
            // saved.
            GarantirExatamenteUmResponsavel(marcado);
        }

        /// <summary>
        /// CheckBox "Responsável" desmarcado diretamente: se nenhum outro registro
        /// estiver marcado, re-marca este automaticamente para garantir que sempre
        /// exista exatamente um responsável destacado na lista.
        /// </summary>
        private void ChkResponsavel_Unchecked(object sender, RoutedEventArgs e)
        {
            // Ignores unchecks made by the rule itself while it moves the flag to another row.
            if (_atualizandoResponsavel) return;
            if (!(sender is CheckBox cb) || !(cb.DataContext is ConfrontanteProprietario desmarcado)) return;

            // While the one-responsible rule holds, no other row is flagged here, so the user's
            // uncheck is undone. To change the responsible owner, the user checks another row
            // instead.
            bool algumOutroMarcado = _confProps.Any(p => p.Responsavel && !ReferenceEquals(p, desmarcado));
            if (!algumOutroMarcado)
            {
                _atualizandoResponsavel = true;
                // The flag is raised so that a Checked event caused by marking the owner again is
                // ignored and does not run the rule.
                try { desmarcado.Responsavel = true; }
                finally { _atualizandoResponsavel = false; }
            }
        }

        /// <summary>
        /// Recalcula o resumo textual de proprietários do confrontante selecionado
        /// e atualiza a lista esquerda.
        /// </summary>
        private void AtualizarResumoSelecionadoNaLista()
        {
            // Reads the owners from the database rather than the grid, so the summary shows what
            // was saved.
            if (_selecionado == null) return;
            var props = DatabaseService.ListarConfrontanteProprietarios(_selecionado.Id);
            _selecionado.ProprietariosResumo = props.Count > 0
                ? string.Join("; ", props.Select(p => p.Nome).Where(n => !string.IsNullOrWhiteSpace(n)))
                : "";
            // Items.Refresh rebuilds the list's view, so the summary changed on an existing item
            // is displayed.
            LstConfrontantes.Items.Refresh();
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Runs the analysis again for the selected neighbour. If it finds no divergence, the
        /// window just reloads. Otherwise the resolution dialog opens and the chosen side is
        /// applied, either importing from the PropertySet or keeping the database, and the window
        /// then reloads and reselects. Cancelling the dialog or an error when applying leaves the
        /// list as it was.
        /// </summary>
        private void BtnResolverDivergencia_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionado == null) return;

            var resultado = TopoSuite.Services.ConflictResolutionConfrontanteService.Analisar(_selecionado.Id);
            if (resultado == null)
            {
                // The reload clears the stale divergence flag for a neighbour that no longer
                // diverges. The selection is lost with it.
                Carregar();
                return;
            }

            var win = new TopoSuite.Views.Sigef.ConflictResolutionConfrontanteWindow(resultado) { Owner = this };
            if (win.ShowDialog() != true) return;

            try
            {
                // Any other result applies nothing but still reloads below.
                if (win.Resultado == TopoSuite.Services.ConflictResolutionConfrontanteService.Resolucao.ImportarPSet)
                {
                    TopoSuite.Services.ConflictResolutionConfrontanteService.ImportarDoPSet(resultado);
                }
                else if (win.Resultado == TopoSuite.Services.ConflictResolutionConfrontanteService.Resolucao.ManterBanco)
                {
                    TopoSuite.Services.ConflictResolutionConfrontanteService.ManterBanco(_selecionado.Id);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Erro ao aplicar resolução: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here skips the reload, so the flags and the banner stay as they were.
                return;
            }

            // Guarda o id do confrontante atualmente selecionado ANTES do Carregar(),
            // que substitui a coleção e faria a instância em memória ficar obsoleta.
            int? idAtual = _selecionado?.Id;

            Carregar();

            // Restaura a seleção (e os details) usando o novo item da lista, evitando
            // mostrar dados desatualizados com um TemDivergenciaPSet já reduzido a false.
            if (idAtual.HasValue)
            {
                LstConfrontantes.SelectedItem = _confrontantes.FirstOrDefault(c => c.Id == idAtual.Value);
            }
        }
    }
}
