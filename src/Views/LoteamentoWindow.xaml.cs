/*
 * Runs the main subdivision window. On opening it prepares the drawing's database and fills the
 * block list. Selecting a block fills the lot list, and selecting a lot fills the property card,
 * the owners grid and the grouped neighbours grid. Each action reads or writes through
 * DatabaseService, then calls CarregarQuadras or CarregarLotes so the lists match the saved state,
 * and SelecionarLotePorId puts the affected lot back under selection. Picking a parcel hides the
 * window while the user works in the drawing. Vertex detail windows are tracked in a static map so
 * the button brings forward a lot's open window instead of opening another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.EditorInput;
using TopoSuite.Models;
using TopoSuite.Services;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace TopoSuite.Views
{
    public partial class LoteamentoWindow : Window
    {
        /// <summary>
        /// Backing list of LstLotes. Refreshing means replacing its contents, never the instance.
        /// Clearing it also clears the list selection, which resets the card through
        /// LstLotes_SelectionChanged.
        /// </summary>
        private readonly ObservableCollection<ImovelUrbano> _lotes = new ObservableCollection<ImovelUrbano>();
        /// <summary>
        /// Set only when a drawing with a non-blank name was open at construction. While it is
        /// false, both loaders leave their lists empty.
        /// </summary>
        private bool _dbInicializado = false;
        /// <summary>
        /// Static, so it is shared by every instance of this window. It maps a lot Id to its open
        /// detail window, and the entry is removed when that window closes.
        /// </summary>
        private static readonly Dictionary<int, LoteDetalheWindow> _detalhes = new Dictionary<int, LoteDetalheWindow>();

        /// <summary>
        /// Rows for GridProprietarios, built as anonymous objects. The XAML columns bind to these
        /// property names, so renaming a property here blanks its column without a build error.
        /// </summary>
        private readonly ObservableCollection<object> _proprietariosView = new ObservableCollection<object>();
        /// <summary>
        /// Rows for GridConfrontantes: one row per distinct neighbour, built in AtualizarCards,
        /// with the side count in QtdSegmentos.
        /// </summary>
        private readonly ObservableCollection<object> _confrontantesView = new ObservableCollection<object>();

        public LoteamentoWindow()
        {
            InitializeComponent();
            TopoSuite.Services.OwnerRestore.Anexar(this);
            TxtEmailLogado.Text = LicenseService.ObterEmailLogado() ?? "";
            // ItemsSource is set before loading because CarregarQuadras selects the first block,
            // and that selection's handler fills _lotes straight away.
            LstLotes.ItemsSource = _lotes;
            GridProprietarios.ItemsSource = _proprietariosView;
            GridConfrontantes.ItemsSource = _confrontantesView;
            // Must run before CarregarQuadras, which returns at once while the database flag is
            // false.
            InicializarDb();
            CarregarQuadras();
        }

        private void InicializarDb()
        {
            try
            {
                // The database is opened per drawing and keyed by the active document's Name. With
                // no document or a blank name the flag stays false. Any exception from opening is
                // swallowed and also leaves it false, so the window still opens, with empty lists.
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && !string.IsNullOrWhiteSpace(doc.Name))
                {
                    DatabaseService.Inicializar(doc.Name);
                    _dbInicializado = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// First entry of the block list, meaning no filter. CarregarLotes compares the selected
        /// item against it by value.
        /// </summary>
        private const string QuadrasTodas = "(Todas)";

        private void CarregarQuadras()
        {
            if (!_dbInicializado) return;
            var nomes = DatabaseService.ListarQuadrasUrbanas();
            // Clearing and then selecting index 0 raises LstQuadras_SelectionChanged, so this call
            // also reloads the lot list for "(Todas)". Action handlers rely on this to refresh
            // after they save or delete.
            LstQuadras.Items.Clear();
            LstQuadras.Items.Add(QuadrasTodas);
            // Block names are sorted case-insensitively and placed after the fixed "(Todas)"
            // entry, so "(Todas)" is always index 0.
            foreach (var q in nomes.OrderBy(q => q, StringComparer.OrdinalIgnoreCase))
                LstQuadras.Items.Add(q);
            if (LstQuadras.Items.Count > 0) LstQuadras.SelectedIndex = 0;
        }

        private void CarregarLotes()
        {
            // Cleared before the database check so that an uninitialised database shows an empty
            // list rather than stale rows.
            _lotes.Clear();
            if (!_dbInicializado) return;
            // SelectedItem is null while the block list is being cleared or is empty; the fallback
            // then lists every lot.
            string quadra = LstQuadras.SelectedItem as string ?? QuadrasTodas;
            var imoveis = quadra == QuadrasTodas
                ? DatabaseService.ListarImoveisUrbanos()
                : DatabaseService.ListarImoveisUrbanosPorQuadra(quadra);
            foreach (var im in imoveis) _lotes.Add(im);
        }

        private void LstQuadras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CarregarLotes();
        }

        private void LstLotes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarCards(LstLotes.SelectedItem as ImovelUrbano);
        }

        /// <summary>
        /// Fills the card, owners and neighbours for one lot, or resets the labels when im is null.
        /// Both grid collections are cleared first so no rows from the previous lot remain.
        /// </summary>
        private void AtualizarCards(ImovelUrbano im)
        {
            _proprietariosView.Clear();
            _confrontantesView.Clear();

            if (im == null)
            {
                LblImovelNome.Text = "—";
                LblImovelDoc.Text = "";
                LblImovelCartorio.Text = "";
                LblImovelMunUf.Text = "";
                LblImovelEndereco.Text = "";
                LblImovelInscMun.Text = "";
                LblGlebaQuadra.Text = "";
                LblGlebaLote.Text = "";
                LblGlebaArea.Text = "";
                LblGlebaPerim.Text = "";
                LblGlebaStatus.Text = "Nenhum imóvel selecionado.";
                return;
            }

            // If the property name is blank, DisplayNome is shown. If the document number is
            // blank, "(sem documento)" is shown instead of type and number.
            LblImovelNome.Text = string.IsNullOrWhiteSpace(im.NomeImovel) ? im.DisplayNome : im.NomeImovel;
            LblImovelDoc.Text = string.IsNullOrWhiteSpace(im.NumeroDocumento)
                ? "(sem documento)"
                : $"{im.TipoDocumento} {im.NumeroDocumento}";
            // Joins only the non-blank parts. CNS "123" with comarca "X" gives "CNS 123 · X"; only
            // a comarca gives "X"; neither gives "(não informado)".
            var cartorio = string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(im.CnsCartorio) ? "" : $"CNS {im.CnsCartorio}",
                string.IsNullOrWhiteSpace(im.ComarcaCartorio) ? "" : im.ComarcaCartorio
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            LblImovelCartorio.Text = string.IsNullOrWhiteSpace(cartorio) ? "(não informado)" : cartorio;
            // Municipality "X" and UF "SP" give "X / SP". A blank part drops out along with the
            // separator.
            LblImovelMunUf.Text = string.Join(" / ", new[] { im.Municipio, im.UF }.Where(s => !string.IsNullOrWhiteSpace(s)));
            LblImovelEndereco.Text = string.IsNullOrWhiteSpace(im.Endereco) ? "(sem endereço)" : im.Endereco;
            LblImovelInscMun.Text = im.InscricaoMunicipal;
            LblGlebaQuadra.Text = im.SiteName;
            LblGlebaLote.Text = im.NomeParcela;
            // Two decimals in invariant format, then a comma as decimal mark: 1234.567 becomes
            // "1234.57", then "1234,57". No thousands separator is added.
            LblGlebaArea.Text = im.AreaParcelM2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            LblGlebaPerim.Text = im.PerimetroParcelM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

            // Status da gleba: conta segmentos. 0 = ainda não leu vértices.
            var segs = DatabaseService.ListarSegmentosLoteUrbano(im.Id);
            // Each read segment is one side. The count is also reused below to build the neighbour
            // rows.
            LblGlebaStatus.Text = segs.Count == 0
                ? "⚠ sem vértices lidos"
                : $"✓ {segs.Count} vértice(s) lido(s)";

            // CPF is shown only for type "PF" and CNPJ only for "PJ"; any other type leaves both
            // blank.
            foreach (var p in DatabaseService.ListarProprietariosUrbanos(im.Id))
            {
                _proprietariosView.Add(new
                {
                    Responsavel = p.Responsavel ? "✓" : "",
                    Tipo = p.Tipo,
                    Nome = p.Nome,
                    Cpf = p.Tipo == "PF" ? p.Cpf : "",
                    Cnpj = p.Tipo == "PJ" ? p.Cnpj : ""
                });
            }

            // Confrontantes agrupados: parcela interna/externa, alinhamento, manual.
            var agrupados = new Dictionary<string, (string tipo, string desc, string proprietario, string docRef, int lados)>();
            // Groups segments by a neighbour key, so a neighbour bordering several sides becomes
            // one row with its side count. Example: segments to lot 7, lot 7, alignment "Rua A"
            // and none give rows P:7 (2), A:Rua A (1) and SEM (1). The prefixes keep an alignment
            // and a manual entry with the same text apart.
            foreach (var s in segs)
            {
                string chave, tipo, desc;
                string propInfo = "";
                string docRef = "";
                // A "parcela" segment without a neighbour Id fails this test and ends in the last
                // branch, counted as having no neighbour.
                if (s.ConfrontanteTipo == "parcela" && s.ConfrontanteImovelUrbanoId.HasValue)
                {
                    var conf = DatabaseService.ObterImovelUrbano(s.ConfrontanteImovelUrbanoId.Value);
                    // A neighbour Id that no longer resolves to a lot is skipped, so its sides
                    // appear in no row.
                    if (conf == null) continue;
                    chave = $"P:{conf.Id}";
                    tipo = conf.Externo ? "parcela (externa)" : "parcela";
                    desc = !string.IsNullOrWhiteSpace(conf.NomeImovel)
                        ? conf.NomeImovel
                        : conf.NomeParcela;
                    docRef = conf.NumeroDocumento;
                    var props = DatabaseService.ListarProprietariosUrbanos(conf.Id);
                    // The owner shown is the responsible one, else the first listed, else blank.
                    var respProp = props.FirstOrDefault(p => p.Responsavel) ?? props.FirstOrDefault();
                    propInfo = respProp?.Nome ?? "";
                }
                else if (s.ConfrontanteTipo == "alinhamento")
                {
                    chave = $"A:{s.ConfrontanteTextoLivre}";
                    tipo = "alinhamento";
                    desc = s.ConfrontanteTextoLivre;
                }
                else if (s.ConfrontanteTipo == "manual")
                {
                    chave = $"M:{s.ConfrontanteTextoLivre}";
                    tipo = "manual";
                    desc = s.ConfrontanteTextoLivre;
                }
                else
                {
                    chave = "SEM";
                    tipo = "⚠ sem confrontante";
                    desc = "";
                }

                // The first segment of a group sets the displayed fields; later segments only add
                // to the count.
                if (agrupados.TryGetValue(chave, out var ex))
                    agrupados[chave] = (ex.tipo, ex.desc, ex.proprietario, ex.docRef, ex.lados + 1);
                else
                    agrupados[chave] = (tipo, desc, propInfo, docRef, 1);
            }

            foreach (var kv in agrupados)
            {
                var (tipo, desc, prop, docRef, lados) = kv.Value;
                // Property names here must match the Binding paths of the XAML columns: Tipo,
                // NomeImovel, Matricula, Proprietario and QtdSegmentos.
                _confrontantesView.Add(new { Tipo = tipo, NomeImovel = desc, Proprietario = prop, Matricula = docRef, QtdSegmentos = lados });
            }
        }

        private void BtnNovoManual_Click(object sender, RoutedEventArgs e)
        {
            var win = new Views.ImovelUrbanoWindow { Owner = this };
            if (win.ShowDialog() != true) return;
            // Runs only after a confirmed save. It reloads blocks, since a new block name may
            // appear, then reselects the saved lot by the Id the dialog reports.
            CarregarQuadras();
            SelecionarLotePorId(win.ImovelIdSalvo);
        }

        private void BtnNovoDoCivil_Click(object sender, RoutedEventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (ed == null) return;

            // Hidden so the user can pick in the drawing. The finally block shows and activates
            // the window again after a cancel, a success or an exception.
            Hide();
            try
            {
                var peo = new PromptEntityOptions("\nSelecione a parcela para criar o imóvel urbano:");
                // The reject message must be set before AddAllowedClass or the AutoCAD API throws.
                // The true argument restricts picks to exactly the Parcel type.
                peo.SetRejectMessage("\nSelecione uma Parcel.");
                peo.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);

                var per = ed.GetEntity(peo);
                // A cancel or any non-OK result ends here, and the finally block still restores
                // the window.
                if (per.Status != PromptStatus.OK) return;

                CriarImovelDeParcela(per.ObjectId);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Builds and saves a lot for the picked parcel, using property-set data when it can be
        /// imported. The parcel's drawing handle is what keeps the same parcel from being
        /// registered twice.
        /// </summary>
        private void CriarImovelDeParcela(Autodesk.AutoCAD.DatabaseServices.ObjectId parcelId)
        {
            // Tenta ler PropertySet compatível para pré-popular campos
            var dadosImportados = PropertySetUrbanoService.ImportarDoCivil(parcelId);
            // Resolve o site + handle + nome da parcela
            var lista = CivilReaderUrbano.ListarParcelasComSite();
            // entry is a value, so no match yields its default, whose Id is null. Nothing is
            // created when the picked parcel is missing from the site listing.
            var entry = lista.FirstOrDefault(x => x.Id == parcelId);
            if (entry.Id.IsNull) return;

            var existente = DatabaseService.ObterImovelUrbanoPorHandle(entry.Handle);
            // A handle that is already registered shows a notice and selects the existing lot
            // instead of creating another.
            if (existente != null)
            {
                MessageBox.Show(
                    $"Essa parcela já está cadastrada como '{existente.DisplayNome}'.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Information);
                CarregarQuadras();
                SelecionarLotePorId(existente.Id);
                return;
            }

            // The parcel name also serves as the property name until imported data replaces it.
            // Without imported data, only these drawing fields are saved.
            var im = new ImovelUrbano
            {
                DwgHandle = entry.Handle,
                SiteName = entry.SiteName,
                NomeParcela = entry.Name,
                NomeImovel = entry.Name,
                Externo = false
            };
            if (dadosImportados != null)
            {
                var (imovelImportado, props) = dadosImportados.Value;
                // Blank imported values fall back: the name to the parcel name, and the document
                // type to "Matrícula".
                im.NomeImovel = string.IsNullOrWhiteSpace(imovelImportado.NomeImovel) ? entry.Name : imovelImportado.NomeImovel;
                im.TipoDocumento = string.IsNullOrWhiteSpace(imovelImportado.TipoDocumento) ? "Matrícula" : imovelImportado.TipoDocumento;
                im.NumeroDocumento = imovelImportado.NumeroDocumento;
                im.CnsCartorio = imovelImportado.CnsCartorio;
                im.ComarcaCartorio = imovelImportado.ComarcaCartorio;
                im.Municipio = imovelImportado.Municipio;
                im.UF = imovelImportado.UF;
                im.Endereco = imovelImportado.Endereco;
                im.InscricaoMunicipal = imovelImportado.InscricaoMunicipal;
                im.Observacoes = imovelImportado.Observacoes;
                // Owners need the new lot's Id, so they are saved only after the lot itself.
                int newId = DatabaseService.SalvarImovelUrbano(im);
                if (props.Count > 0) DatabaseService.SalvarProprietariosUrbanos(newId, props);
                im.Id = newId;
            }
            else
            {
                im.Id = DatabaseService.SalvarImovelUrbano(im);
            }

            // Reloads so the new block and lot are listed before SelecionarLotePorId searches
            // _lotes for the new Id.
            CarregarQuadras();
            SelecionarLotePorId(im.Id);
        }

        private void SelecionarLotePorId(int id)
        {
            // Ids of zero or below stop here, as does an Id that no longer loads.
            if (id <= 0) return;
            var lote = DatabaseService.ObterImovelUrbano(id);
            if (lote == null) return;
            // Garante que a quadra correspondente está visível (hidrata qualquer
            // filtro inicial que possa ter escondido a nova gleba)
            foreach (var item in LstQuadras.Items)
            {
                // Because CarregarQuadras always puts "(Todas)" first, the loop stops there
                // whenever the list is filled. The full list stays shown, and the lot is searched
                // among all lots.
                if (item is string s && (s == QuadrasTodas || s == lote.SiteName))
                {
                    LstQuadras.SelectedItem = item;
                    break;
                }
            }
            // Relies on callers having reloaded _lotes first. Selecting a different item raises
            // LstLotes_SelectionChanged, which fills the card.
            var match = _lotes.FirstOrDefault(l => l.Id == id);
            if (match != null) LstLotes.SelectedItem = match;
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // Both Edit buttons run the same handler, so they behave identically.
            BtnEditarImovel_Click(sender, e);
        }

        private void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano im)) return;
            var res = MessageBox.Show(
                $"Excluir \"{im.DisplayNome}\"?\n\nTodos os segmentos, proprietários e referências deste imóvel serão apagados.",
                "Confirmar exclusão",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;
            DatabaseService.ExcluirImovelUrbano(im.Id);
            // Reloading drops the deleted lot from the list. Clearing the lot list also clears its
            // selection, which resets the card to its empty state.
            CarregarQuadras();
        }

        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano src)) return;
            // The copy takes the descriptive fields and Externo, but not DwgHandle, Id or the area
            // values. It is therefore not tied to a drawing parcel, and saving gives it a new Id.
            // " (cópia)" is appended to both names.
            var dup = new ImovelUrbano
            {
                SiteName = src.SiteName,
                NomeParcela = src.NomeParcela + " (cópia)",
                NomeImovel = src.NomeImovel + " (cópia)",
                TipoDocumento = src.TipoDocumento,
                NumeroDocumento = src.NumeroDocumento,
                CnsCartorio = src.CnsCartorio,
                ComarcaCartorio = src.ComarcaCartorio,
                Municipio = src.Municipio,
                UF = src.UF,
                Endereco = src.Endereco,
                InscricaoMunicipal = src.InscricaoMunicipal,
                Observacoes = src.Observacoes,
                NumeroArt = src.NumeroArt,
                MeridianoCentral = src.MeridianoCentral,
                Hemisferio = src.Hemisferio,
                Externo = src.Externo
            };
            int newId = DatabaseService.SalvarImovelUrbano(dup);
            // Only owners are copied to the new Id. The source's segments are not, so the copy
            // shows no read vertices until they are read for it.
            var props = DatabaseService.ListarProprietariosUrbanos(src.Id);
            if (props.Count > 0) DatabaseService.SalvarProprietariosUrbanos(newId, props);
            CarregarQuadras();
            SelecionarLotePorId(newId);
        }

        private void BtnEditarImovel_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano im)) return;
            // Edits the selected lot. Only a confirmed save reloads the current block's lots and
            // reselects the saved lot.
            var win = new Views.ImovelUrbanoWindow(im) { Owner = this };
            if (win.ShowDialog() != true) return;
            CarregarLotes();
            SelecionarLotePorId(win.ImovelIdSalvo);
        }

        private void BtnAbrirVertices_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano im)) return;
            // If this lot's window is still loaded, it is brought forward instead of a second one
            // being opened.
            if (_detalhes.TryGetValue(im.Id, out var existente) && existente.IsLoaded)
            {
                existente.Activate();
                return;
            }
            try
            {
                var win = new LoteDetalheWindow(im);
                _detalhes[im.Id] = win;
                // The handler captures im, so closing removes this lot's key even if another lot
                // is selected by then.
                win.Closed += (_, _) => _detalhes.Remove(im.Id);
                // Shown modeless through AutoCAD, so it stays open alongside this window and the
                // drawing.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessWindow(win);
                win.Activate();
            }
            catch (Exception ex)
            {
                // Drops any entry added before the failure. The full exception text goes to the
                // command line; the dialog shows only its message.
                _detalhes.Remove(im.Id);
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[LoteUrbano] Erro ao abrir vértices: {ex}\n");
                MessageBox.Show(
                    "Erro ao abrir a janela de vértices:\n\n" + ex.Message +
                    "\n\nDetalhes enviados para a command line do Civil 3D.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnGerenciarProprietarios_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano im)) return;
            var win = new Views.ProprietariosUrbanosWindow(im, mostrarImportarDeOutroImovel: true);
            win.Owner = this;
            // Modal. The cards are redrawn for the same lot whatever the dialog returns.
            win.ShowDialog();
            AtualizarCards(im); // re-render
        }

        private void GridProprietarios_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click anywhere in the owners grid opens the manager for the lot selected in
            // the list. The mouse arguments are passed on as RoutedEventArgs.
            BtnGerenciarProprietarios_Click(sender, e);
        }

        private void BtnGerarMemorial_Click(object sender, RoutedEventArgs e)
        {
            if (!(LstLotes.SelectedItem is ImovelUrbano im))
            {
                MessageBox.Show("Selecione um imóvel primeiro.", "Gerar Memorial", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Generation needs read segments. Without any, the user is sent to read vertices first
            // and nothing else runs.
            var segs = DatabaseService.ListarSegmentosLoteUrbano(im.Id);
            if (segs.Count == 0)
            {
                MessageBox.Show(
                    "Este imóvel não tem vértices lidos. Abra a janela de vértices e clique em 'Ler Vértices' antes.",
                    "Gerar Memorial", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlgOpt = new Views.MemorialUrbanoOpcoesWindow { Owner = this };
            // A cancel or a null options result ends here, before the file dialog is shown.
            if (dlgOpt.ShowDialog() != true || dlgOpt.Opcoes == null) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Salvar Memorial Descritivo",
                Filter = "Documento Word (*.docx)|*.docx",
                FileName = $"Memorial_{SanitizarNome(im.SiteName)}_{SanitizarNome(im.NomeParcela)}.docx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Owners and profile are read at generation time. Any failure while reading or
                // writing is shown in a dialog, and no file is opened.
                var props = DatabaseService.ListarProprietariosUrbanos(im.Id);
                var perfil = PerfilService.Carregar();
                var gravadoAntes = System.IO.File.GetLastWriteTimeUtc(dlg.FileName);
                Services.MemorialUrbanoAdapter.GerarDocx(im, props, segs, perfil, dlgOpt.Opcoes, dlg.FileName);
                // GerarDocx returns without writing when the licence check fails: nothing to report then.
                if (System.IO.File.GetLastWriteTimeUtc(dlg.FileName) == gravadoAntes) return;
                var abrir = MessageBox.Show(
                    "Memorial gerado em:\n" + dlg.FileName + "\n\nAbrir agora?",
                    "Gerar Memorial", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (abrir == MessageBoxResult.Yes) Services.ArquivoHelper.AbrirArquivo(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao gerar memorial: " + ex.Message,
                    "Gerar Memorial", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnGerarMemoriaisLote_Click(object sender, RoutedEventArgs e)
        {
            // Passes a snapshot of the lots listed now, so the block filter limits the batch.
            var w = new Views.MemoriaisLoteWindow(_lotes.ToList());
            w.Owner = this;
            w.ShowDialog();
        }

        private void BtnGerarTabela_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Gerar tabela de coordenadas: use o comando SIGEF ou abra os vértices e copie manualmente.\nIntegração nativa da tabela para lote urbano chegará em versão futura.",
                "Gerar Tabela", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string SanitizarNome(string s)
        {
            // Blank input gives "sem_nome". Otherwise, characters invalid in file names, spaces
            // and both slash kinds all become '_'.
            if (string.IsNullOrWhiteSpace(s)) return "sem_nome";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Replace(' ', '_').Replace('/', '_').Replace('\\', '_');
        }

        private void BtnPreencherLadosLote_Click(object sender, RoutedEventArgs e)
        {
            // Works only on the lots currently listed, meaning the selected block or all lots.
            var lotes = _lotes.ToList();
            if (lotes.Count == 0) { MessageBox.Show("Sem imóveis na seleção atual."); return; }

            // Settings are loaded on each click, so changes saved in BtnConfigs apply from the
            // next run.
            var settings = PluginSettings.Carregar();

            var resp = MessageBox.Show(
                "Sobrescrever lados que já estão atribuídos?",
                "Preencher Lados",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Yes passes true and No passes false. The layer names from the settings go to the
            // detector unchanged.
            bool sobrescrever = resp == MessageBoxResult.Yes;

            var res = DetectorLadosService.Detectar(lotes, sobrescrever,
                settings.LayerFrente, settings.LayerFundos);

            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Imóveis processados: {res.ImoveisProcessados}");
            msg.AppendLine($"FRENTE: {res.SegmentosFrente} | DIREITO: {res.SegmentosDireito} | FUNDO: {res.SegmentosFundo} | ESQUERDO: {res.SegmentosEsquerdo}");
            msg.AppendLine($"Vazios: {res.SegmentosVazios}");
            if (res.Pendencias.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"⚠ {res.Pendencias.Count} imóvel(is) com pendências:");
                // At most 20 pending items are listed. With 27 pending, the dialog shows 20 lines
                // and then "... e mais 7.".
                foreach (var p in res.Pendencias.Take(20))
                    msg.AppendLine($"  • {p.NomeExibicao} — {p.Motivo}");
                if (res.Pendencias.Count > 20)
                    msg.AppendLine($"  ... e mais {res.Pendencias.Count - 20}.");
            }
            MessageBox.Show(msg.ToString(), "Preencher Lados",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Atualiza os cards do imóvel selecionado (confrontantes/lados)
            if (LstLotes.SelectedItem is ImovelUrbano im)
                AtualizarCards(im);
        }

        private void BtnPreencherEnderecosLote_Click(object sender, RoutedEventArgs e)
        {
            var lotes = _lotes.ToList();
            if (lotes.Count == 0) { MessageBox.Show("Sem imóveis na seleção atual."); return; }

            var settings = PluginSettings.Carregar();

            var resp = MessageBox.Show(
                "Sobrescrever endereços que já estão preenchidos?",
                "Preencher Endereços",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            bool sobrescrever = resp == MessageBoxResult.Yes;

            // The search offset and the address template come from the settings. Pending items are
            // reported with the same 20-item cap as for sides.
            var res = DetectorEnderecoService.Detectar(lotes, sobrescrever,
                settings.OffsetBuscaAlinhamento, settings.TemplateEndereco);

            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Processados: {res.TotalProcessados}   Atualizados: {res.EnderecosAtualizados}");
            if (res.Pendencias.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"⚠ {res.Pendencias.Count} imóvel(is) com pendências:");
                foreach (var p in res.Pendencias.Take(20))
                    msg.AppendLine($"  • {p.NomeExibicao} — {p.Motivo}");
                if (res.Pendencias.Count > 20)
                    msg.AppendLine($"  ... e mais {res.Pendencias.Count - 20}.");
            }
            MessageBox.Show(msg.ToString(), "Preencher Endereços",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Recarrega o imóvel selecionado para exibir o novo endereço
            var selecionado = LstLotes.SelectedItem as ImovelUrbano;
            CarregarLotes();
            if (selecionado != null)
                LstLotes.SelectedItem = _lotes.FirstOrDefault(l => l.Id == selecionado.Id);
            if (LstLotes.SelectedItem is ImovelUrbano im2)
                AtualizarCards(im2);
        }

        private void BtnPreencherDadosLote_Click(object sender, RoutedEventArgs e)
        {
            // Se há imóveis listados pela quadra atual, opera sobre eles; senão, todos.
            var lotes = _lotes.Count > 0
                ? _lotes.ToList()
                : DatabaseService.ListarImoveisUrbanos();
            // Reached empty only when no lots are listed and the database returns none either.
            if (lotes.Count == 0)
            {
                MessageBox.Show("Nenhum imóvel cadastrado. Cadastre pelo menos um antes.",
                    "Preenchimento em Lote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var win = new Views.PreenchimentoLoteWindow(lotes) { Owner = this };
            // Only a confirmed dialog reloads the list.
            if (win.ShowDialog() == true)
                CarregarLotes();
        }

        private void BtnPerfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new PerfilProfissionalWindow { Owner = this };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure to open the profile window is shown in a dialog rather than leaving
                // this handler.
                MessageBox.Show("Erro ao abrir Perfil: " + ex.Message,
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnConfigs_Click(object sender, RoutedEventArgs e)
        {
            var settings = PluginSettings.Carregar();

            // Built in code rather than XAML. FindResource throws if a brush key cannot be found
            // in the resources in scope.
            var dlg = new Window
            {
                Title = "Configurações Urbanas",
                Width = 520,
                Height = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            };

            var grid = new Grid { Margin = new Thickness(16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Six auto-height rows: rows 0 to 3 hold settings, row 4 the hint and row 5 the
            // buttons.
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Puts a label in column 0 and the input in column 1 of the given row.
            void AdicionarLinha(int row, string label, FrameworkElement input)
            {
                var lbl = new TextBlock
                {
                    Text = label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 6)
                };
                Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
                grid.Children.Add(lbl);
                Grid.SetRow(input, row); Grid.SetColumn(input, 1);
                grid.Children.Add(input);
            }

            // The offset is shown in invariant format, so 2.5 appears as "2.5".
            var txtOffset = new TextBox { Text = settings.OffsetBuscaAlinhamento.ToString(System.Globalization.CultureInfo.InvariantCulture), Margin = new Thickness(0, 0, 0, 6) };
            var txtLayerFrente = new TextBox { Text = settings.LayerFrente, Margin = new Thickness(0, 0, 0, 6) };
            var txtLayerFundos = new TextBox { Text = settings.LayerFundos, Margin = new Thickness(0, 0, 0, 6) };
            var txtTemplate = new TextBox { Text = settings.TemplateEndereco, Margin = new Thickness(0, 0, 0, 6) };

            AdicionarLinha(0, "Offset busca alinhamento (m):", txtOffset);
            AdicionarLinha(1, "Layer FRENTE:", txtLayerFrente);
            AdicionarLinha(2, "Layer FUNDOS:", txtLayerFundos);
            AdicionarLinha(3, "Template endereço:", txtTemplate);

            var lblHint = new TextBlock
            {
                Text = "Placeholders no template: {rua}, {quadra}, {lote}",
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10)
            };
            Grid.SetRow(lblHint, 4); Grid.SetColumn(lblHint, 1);
            grid.Children.Add(lblHint);

            var bottomPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var btnSalvar = new Button { Content = "Salvar", Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 8, 0) };
            var btnCancelar = new Button { Content = "Cancelar", Padding = new Thickness(10, 7, 10, 7) };

            btnSalvar.Click += (s, ev) =>
            {
                // A comma is accepted as the decimal mark: "2,5" becomes "2.5", then 2.5.
                // Unparseable text keeps the previous offset, while the other fields are still
                // saved.
                if (double.TryParse(txtOffset.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double offset))
                    settings.OffsetBuscaAlinhamento = offset;
                settings.LayerFrente = txtLayerFrente.Text.Trim();
                settings.LayerFundos = txtLayerFundos.Text.Trim();
                settings.TemplateEndereco = txtTemplate.Text.Trim();
                settings.Salvar();
                // Setting DialogResult closes the modal dialog and makes ShowDialog return.
                dlg.DialogResult = true;
            };
            btnCancelar.Click += (s, ev) => dlg.DialogResult = false;

            bottomPanel.Children.Add(btnSalvar);
            bottomPanel.Children.Add(btnCancelar);
            Grid.SetRow(bottomPanel, 5); Grid.SetColumn(bottomPanel, 1);
            grid.Children.Add(bottomPanel);

            dlg.Content = grid;
            // The settings are written only by Salvar; Cancel or closing the window leaves them
            // unsaved.
            dlg.ShowDialog();
        }

        private async void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            // async void: a logout failure is swallowed so the window closes either way.
            try { await LicenseService.LogoutAsync(); } catch { }
            this.Close();
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
