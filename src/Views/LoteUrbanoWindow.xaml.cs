/*
 * Drives the urban-lot window. It lists Civil 3D parcels grouped by site, reads the chosen
 * parcel's vertices and bulges from the drawing, turns them into a closed ring of boundary
 * segments shown in the grid, and lets the user tag each segment's side and neighbour. State lives
 * in private fields tied to the current parcel's DWG handle: a local lot record with its segment
 * rows, plus an urban property record whose segment overrides and neighbour rows supply the
 * description text. Changing parcel, closing the window or generating a memorial saves the lot
 * currently loaded, so its edits are written while its fields still hold them. The memorial and
 * the coordinate table are built from the same segment list, either grouped into sides or listed
 * one row per segment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;
using Autodesk.AutoCAD.Geometry;
using Win = System.Windows;
using Microsoft.Win32;
using Autodesk.AutoCAD.DatabaseServices;

namespace TopoSuite.Views
{
    public partial class LoteUrbanoWindow : Window
    {
        /// <summary>
        /// Sentinel first entry of the block combo. CmbQuadra_SelectionChanged compares against it
        /// to show every parcel instead of filtering by site name, so it must never match a real
        /// site name.
        /// </summary>
        private const string QuadraTodas = "(Todas as quadras)";

        /// <summary>
        /// Rows bound to GridSegmentos. Each row's start and end vertex objects come from
        /// _vertices, so segment i runs from vertex i to vertex i+1, and the last one wraps back to
        /// vertex 0.
        /// </summary>
        private readonly ObservableCollection<SegmentoViewModel> _segmentos = new ObservableCollection<SegmentoViewModel>();
        /// <summary>
        /// Boundary corners in drawing order, each corner held once. The ring is closed by index
        /// wrap-around in MontarSegmentos and in the table, not by repeating the first vertex.
        /// </summary>
        private List<VerticeGleba> _vertices = new List<VerticeGleba>();
        /// <summary>
        /// Bulge per vertex, indexed in parallel with _vertices, for the edge that leaves that
        /// vertex. Zero means a straight edge; any other value means an arc.
        /// </summary>
        private List<double> _bulges = new List<double>();
        /// <summary>
        /// Neighbour data read from the drawing, keyed by segment index. MontarSegmentos reads the
        /// owner, property or parcel name and the DWG handle from it, but only as a fallback to the
        /// urban reading.
        /// </summary>
        private Dictionary<int, DadosConfrontante> _confrontantes = new Dictionary<int, DadosConfrontante>();
        // Confrontantes do ImovelUrbano (fonte de verdade do memorial urbano). Chave = índice do
        // segmento. O Civil 3D só contribui como sugestão inicial no fluxo "Ler Vértices".
        private Dictionary<int, CivilReaderUrbano.DadosConfrontanteUrbano> _confrontantesUrb = new Dictionary<int, CivilReaderUrbano.DadosConfrontanteUrbano>();
        /// <summary>
        /// Parcel area and perimeter as read from the drawing or restored from the lot record. The
        /// memorial treats zero or NaN as no value at all.
        /// </summary>
        private double _areaParcel;
        private double _perimetroParcel;
        /// <summary>
        /// DWG handle of the loaded parcel. It is the key for both local records, and while it is
        /// empty nothing is saved.
        /// </summary>
        private string _handleAtual = "";
        /// <summary>
        /// Id of the loaded parcel in the drawing. It is used for the table's area reading and for
        /// the property-set export.
        /// </summary>
        private ObjectId _parcelIdAtual = ObjectId.Null;
        /// <summary>
        /// Local lot record id. It stays 0 until the first save returns an id, and
        /// SalvarDadosAtuais sends it back so later saves address the same row.
        /// </summary>
        private int _loteIdAtual = 0;
        /// <summary>
        /// Urban property record id. A value of 0 or less means no record exists yet, which turns
        /// off the per-segment neighbour lookups and the override persistence.
        /// </summary>
        private int _imovelUrbanoIdAtual = 0;
        private List<ParcelItem> _parcelasTodas = new List<ParcelItem>();
        private bool _dbInicializado = false;
        /// <summary>
        /// Time of the last Activated sync. It starts at MinValue so that the first activation
        /// always passes the two-second throttle.
        /// </summary>
        private DateTime _ultimoSync = DateTime.MinValue;

        public LoteUrbanoWindow()
        {
            // The grid is bound before any loading so the rows added later appear without
            // rebinding. InicializarDb must run before CarregarParcelas, because selecting the
            // first block cascades into CmbParcela_SelectionChanged, which reads the local
            // database only when _dbInicializado is already true.
            InitializeComponent();
            OwnerRestore.Anexar(this);
            GridSegmentos.ItemsSource = _segmentos;

            TxtEmailLogado.Text = LicenseService.ObterEmailLogado() ?? "";
            CarregarDefaultsGlobais();
            InicializarDb();
            CarregarParcelas();

            // Salva automaticamente ao fechar a janela
            this.Closing += LoteUrbanoWindow_Closing;
            // Re-sincroniza o imóvel urbano a partir do PropertySet do Civil sempre que a janela
            // recebe foco de novo (throttle embutido evita spam). Cobre o caso de o usuário ter
            // editado um proprietário/confrontante no Civil 3D enquanto esta janela estava aberta.
            this.Activated += LoteUrbanoWindow_Activated;
        }

        /// <summary>
        /// Pulls the urban property data back from the parcel's property set each time the window
        /// regains focus, so edits made in the drawing while the window was open appear here.
        /// </summary>
        private void LoteUrbanoWindow_Activated(object sender, EventArgs e)
        {
            // The timestamp is updated before the id check, so the throttle also counts
            // activations made while no property record is loaded. For example, activations at t=0
            // s and t=1.5 s result in a single sync attempt.
            if ((DateTime.Now - _ultimoSync).TotalSeconds < 2) return;
            _ultimoSync = DateTime.Now;
            if (_imovelUrbanoIdAtual <= 0) return;
            // Sync failures are swallowed so that focusing the window can never raise an error
            // dialog.
            try { PsetSyncService.SincronizarImovelUrbanoDoCivil(_imovelUrbanoIdAtual); } catch { }
        }

        /// <summary>
        /// Carrega o MC e o Hemisfério salvos na última edição de qualquer lote urbano (em
        /// PluginSettings). Sem valor salvo, usa "-45" e "Sul".
        /// </summary>
        private void CarregarDefaultsGlobais()
        {
            // Any settings read failure leaves the XAML defaults: an empty MC and the Sul item,
            // which is index 0.
            try
            {
                var s = PluginSettings.Carregar();
                TxtMC.Text = s.MeridianoCentralUltimo ?? "-45";
                // Any saved value that starts with N or n selects Norte (index 1). Every other
                // value, including a missing one, selects Sul.
                CmbHemisferio.SelectedIndex = (s.HemisferioUltimo ?? "Sul").StartsWith("N", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }
            catch { }
        }

        // ─── Inicialização ──────────────────────────────────────────
        private void InicializarDb()
        {
            // The local database is opened only for a document whose Name is not blank.
            // _dbInicializado then gates every load and save in this window, so when it stays
            // false the window still reads geometry but keeps nothing.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && !string.IsNullOrWhiteSpace(doc.Name))
                {
                    DatabaseService.Inicializar(doc.Name);
                    _dbInicializado = true;
                }
            }
            catch { }
        }

        private void LoteUrbanoWindow_Closing(object sender, CancelEventArgs e)
        {
            // Saves before clearing the preview, so edits made since the last parcel change or
            // memorial are kept on close, including the close that logout triggers.
            SalvarDadosAtuais();
            PreviewTransientService.Limpar();
        }

        private void CarregarParcelas()
        {
            try
            {
                // Builds one item per parcel. The display name is "site › parcel", while Id and
                // Handle keep the drawing identity used for matching and for the local record key.
                var lista = CivilReader.ListarParcelasPorSite();
                _parcelasTodas = lista.Select(p => new ParcelItem
                {
                    Id = p.prId,
                    Nome = p.siteName + " › " + p.parcelName,
                    SiteName = p.siteName,
                    ParcelName = p.parcelName,
                    Handle = p.handle,
                    Estilo = p.estilo,
                }).ToList();

                // Site names are de-duplicated without regard to case and sorted naturally, so a
                // list such as Q1, Q10, Q2 is shown as Q1, Q2, Q10.
                var quadras = new List<string> { QuadraTodas };
                quadras.AddRange(_parcelasTodas
                    .Select(p => p.SiteName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, NaturalComparer.Instance));
                CmbQuadra.ItemsSource = quadras;
                // Setting the index fires CmbQuadra_SelectionChanged, which fills the parcel combo
                // and selects its first item, which in turn loads that lot.
                CmbQuadra.SelectedIndex = 0;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Erro ao listar parcelas: " + ex.Message, "Erro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        // ─── Eventos ────────────────────────────────────────────────
        private void CmbParcela_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Must run first: at this point _handleAtual and _segmentos still describe the
            // previously selected lot, so that lot is written before its state is discarded below.
            SalvarDadosAtuais();
            _segmentos.Clear();
            _vertices.Clear();
            _bulges.Clear();
            _confrontantes = new Dictionary<int, DadosConfrontante>();
            _areaParcel = 0;
            _perimetroParcel = 0;
            _parcelIdAtual = ObjectId.Null;
            _loteIdAtual = 0;
            _imovelUrbanoIdAtual = 0;
            // Removes any highlight drawn for the previous lot's selected segments.
            PreviewTransientService.Limpar();

            var item = CmbParcela.SelectedItem as ParcelItem;
            if (item == null)
            {
                _handleAtual = "";
                AtualizarVisibilidadeSemDados(true);
                return;
            }

            _parcelIdAtual = item.Id;
            _handleAtual = item.Handle;

            // Without a database only the parcel identity is kept; the grid stays empty until Ler
            // Vértices is clicked.
            if (!_dbInicializado)
            {
                AtualizarVisibilidadeSemDados(true);
                return;
            }

            // Loads only the local cache. A parcel that was never saved clears the property fields
            // and shows the empty-grid hint instead of reading the drawing.
            var db = DatabaseService.CarregarLoteUrbano(item.Handle);
            if (db == null)
            {
                LimparCamposImovel();
                AtualizarVisibilidadeSemDados(true);
                return;
            }

            _loteIdAtual = db.Id;
            _areaParcel = db.AreaParcelM2;
            _perimetroParcel = db.PerimetroParcelM;
            PreencherCamposImovel(db);

            try
            {
                // The property id must be set before ReconstruirSegmentosDoBanco, which uses it to
                // lay the saved per-segment overrides over the rebuilt rows.
                var imovelAtual = DatabaseService.ObterImovelUrbanoPorHandle(item.Handle);
                _imovelUrbanoIdAtual = imovelAtual?.Id ?? 0;
            }
            catch { _imovelUrbanoIdAtual = 0; }

            ReconstruirSegmentosDoBanco(db.Id);
            // The hint stays visible when the saved lot has no segment rows.
            AtualizarVisibilidadeSemDados(_segmentos.Count == 0);
        }

        private void AtualizarVisibilidadeSemDados(bool semDados)
        {
            // Guards against a call made before the named label field is assigned.
            if (LblSemDados != null)
                LblSemDados.Visibility = semDados ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LimparCamposImovel()
        {
            TxtNomeImovel.Text = "";
            TxtMatricula.Text = "";
            CmbTipoDocumento.Text = "Matrícula";
            TxtEndereco.Text = "";
            TxtInscricaoMunicipal.Text = "";
            TxtMunicipio.Text = "";
            TxtUF.Text = "";
            TxtObservacoes.Text = "";
        }

        private void PreencherCamposImovel(LoteUrbanoDb db)
        {
            // Shares the field mapping with CarregarDadosDoBanco. MC and hemisphere are
            // overwritten only when the record holds a value, so a blank saved value keeps the
            // global default loaded at startup.
            TxtNomeImovel.Text = db.NomeImovel;
            TxtMatricula.Text = db.Matricula;
            CmbTipoDocumento.Text = string.IsNullOrWhiteSpace(db.TipoDocumento) ? "Matrícula" : db.TipoDocumento;
            TxtEndereco.Text = db.Endereco;
            TxtInscricaoMunicipal.Text = db.InscricaoMunicipal;
            TxtMunicipio.Text = db.Municipio;
            TxtUF.Text = db.UF;
            TxtObservacoes.Text = db.Observacoes;

            if (!string.IsNullOrWhiteSpace(db.MeridianoCentral))
                TxtMC.Text = db.MeridianoCentral;
            if (!string.IsNullOrWhiteSpace(db.Hemisferio))
                CmbHemisferio.SelectedIndex = db.Hemisferio.Equals("Norte", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        /// <summary>
        /// Reconstroi os segmentos apenas do cache de lote persistido no banco
        /// (LoteUrbano/SegmentoLote) — NÃO consulta o Civil 3D nem outros lotes.
        /// </summary>
        private void ReconstruirSegmentosDoBanco(int loteId)
        {
            // Returns with no rows added when the lot has no saved segments, which leaves the
            // caller's empty-grid hint on.
            var segBanco = DatabaseService.ListarSegmentosLote(loteId);
            if (segBanco.Count == 0) return;

            _vertices = new List<VerticeGleba>();
            _bulges = new List<double>();

            // Rows are taken in the order returned and rebuilt as a chain. The first row adds its
            // start vertex, and every row adds its end vertex, so row i starts at _vertices[i],
            // which is the same object that ended row i-1.
            for (int i = 0; i < segBanco.Count; i++)
            {
                var sb = segBanco[i];

                if (i == 0)
                {
                    _vertices.Add(new VerticeGleba
                    {
                        Ordem = i,
                        Codigo = sb.VerticeInicio,
                        Este = sb.EsteInicio,
                        Norte = sb.NorteInicio,
                        Altitude = sb.AltitudeInicio
                    });
                    _bulges.Add(sb.Bulge);
                }

                var vFim = new VerticeGleba
                {
                    Ordem = i + 1,
                    Codigo = sb.VerticeFim,
                    Este = sb.EsteFim,
                    Norte = sb.NorteFim,
                    Altitude = sb.AltitudeFim
                };
                _vertices.Add(vFim);
                _bulges.Add(sb.Bulge);

                var vIni = _vertices[i];
                // Distance and azimuth are recomputed from the saved coordinates rather than
                // stored, so they always match the vertex positions.
                var (distSeg, azDeg) = CivilReader.CalcularSegmentoUtm(vIni.Este, vIni.Norte, vFim.Este, vFim.Norte);

                // Bulge is the tangent of a quarter of the arc's included angle, with its sign
                // giving the direction. With bulge 1 the angle is π (a half circle), and a 10 m
                // chord gives a radius of 10/(2·sin(π/2)) = 5 m and an arc length of 5π ≈ 15.71 m.
                // The grid then shows the arc length, not the chord.
                bool isArco = Math.Abs(sb.Bulge) > 1e-9;
                double distLado = distSeg;
                double raio = 0;
                bool sentHorario = false;
                if (isArco)
                {
                    double theta = 4.0 * Math.Atan(Math.Abs(sb.Bulge));
                    raio = distSeg / (2.0 * Math.Sin(theta / 2.0));
                    distLado = raio * theta;
                    // A negative bulge means the arc turns clockwise from the start vertex to the
                    // end vertex.
                    sentHorario = sb.Bulge < 0;
                }

                _segmentos.Add(new SegmentoViewModel
                {
                    VerticeInicio = vIni,
                    VerticeFim = vFim,
                    Distancia = distLado,
                    AzimuteDeg = azDeg,
                    IsArco = isArco,
                    Bulge = sb.Bulge,
                    Raio = raio,
                    SentidoHorario = sentHorario,
                    Tipo = sb.Tipo,
                    Confrontante = sb.Confrontante,
                });
            }

            // Urban overrides are matched to rows by their Ordem, which is the segment index, so
            // they line up only while the segment count and order match those of the last save.
            if (_imovelUrbanoIdAtual > 0)
            {
                try
                {
                    var segsUrb = DatabaseService.ListarSegmentosLoteUrbano(_imovelUrbanoIdAtual);
                    if (segsUrb.Count > 0)
                    {
                        var urbMap = segsUrb.ToDictionary(s => s.Ordem, s => s);
                        for (int i = 0; i < _segmentos.Count; i++)
                        {
                            if (urbMap.TryGetValue(i, out var u))
                            {
                                var sm = _segmentos[i];
                                // Null overrides become empty strings, which reverses
                                // PersistirSegmentosUrbanos, where a blank value is stored as
                                // null.
                                sm.Cns = u.CnsOverride ?? "";
                                sm.Matricula = u.MatriculaOverride ?? "";
                                sm.Descritivo = u.DescritivoOverride ?? "";
                                sm.DescritivoModo = u.DescritivoModo;
                                // The link is set only when present, so a row without a saved link
                                // keeps ConfrontanteUrbanoId at its default.
                                if (u.ConfrontanteUrbanoId.HasValue)
                                    sm.ConfrontanteUrbanoId = u.ConfrontanteUrbanoId.Value;
                            }
                        }
                    }
                }
                catch { }
            }

            // A closed chain ends at the start corner. When the last vertex has the same code as
            // the first and lies within 1 mm of it, it is dropped so each corner appears once. For
            // example, A→B, B→C, C→A first yields A, B, C, A and then A, B, C.
            if (_vertices.Count > 1 && _vertices[0].Codigo == _vertices[^1].Codigo
                && Math.Abs(_vertices[0].Este - _vertices[^1].Este) < 0.001
                && Math.Abs(_vertices[0].Norte - _vertices[^1].Norte) < 0.001)
            {
                _vertices.RemoveAt(_vertices.Count - 1);
                if (_bulges.Count > _vertices.Count)
                    _bulges.RemoveAt(_bulges.Count - 1);
            }
        }

        private void CmbQuadra_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Does nothing before CarregarParcelas has filled the list, and so also during the
            // first combo setup.
            if (_parcelasTodas == null || _parcelasTodas.Count == 0) return;
            var filtro = CmbQuadra.SelectedItem as string;
            IEnumerable<ParcelItem> query = _parcelasTodas;
            // Compares site names without regard to case, the same way the block list was
            // de-duplicated.
            if (!string.IsNullOrEmpty(filtro) && filtro != QuadraTodas)
                query = _parcelasTodas.Where(p => string.Equals(p.SiteName, filtro, StringComparison.OrdinalIgnoreCase));

            var lista = query.ToList();
            CmbParcela.ItemsSource = lista;
            // Auto-selecting the first parcel loads it through CmbParcela_SelectionChanged. An
            // empty filter result leaves the parcel combo with nothing selected.
            if (lista.Count > 0)
                CmbParcela.SelectedIndex = 0;
        }

        private void GridSegmentos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AtualizarPreviewSelecao();
        }

        private void AtualizarPreviewSelecao()
        {
            // Every selected row is sent together with its bulge, so multi-row selections and arcs
            // are highlighted in the drawing. An empty selection clears the highlight.
            var selecionados = GridSegmentos.SelectedItems.Cast<SegmentoViewModel>().ToList();
            if (selecionados.Count == 0)
            {
                PreviewTransientService.Limpar();
                return;
            }

            var arestas = selecionados.Select(s => (s.VerticeInicio.Este, s.VerticeInicio.Norte,
                                                    s.VerticeFim.Este, s.VerticeFim.Norte,
                                                    s.Bulge)).ToList();
            PreviewTransientService.Destacar(arestas);
        }

        private void BtnSelecionarParcela_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

                // The window is hidden so the user can pick in the drawing, and it is shown again
                // right after the prompt on every outcome, including ESC. The catch path also
                // shows it again.
                Hide();
                var opts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions("\nClique na parcela (ESC para cancelar): ");
                opts.SetRejectMessage("\nObjeto não é uma parcela.");
                // Passing true restricts the pick to Parcel objects exactly; any other object gets
                // the reject message and the prompt repeats.
                opts.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);

                var res = ed.GetEntity(opts);
                Show();
                Activate();

                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                // Matching uses only the parcels in the current block filter, so a parcel from
                // another site gives the not-found message even though it exists in the drawing.
                var lista = CmbParcela.ItemsSource as List<ParcelItem>;
                var match = lista?.FirstOrDefault(p => p.Id == res.ObjectId);

                if (match != null)
                {
                    // Selecting the item runs the normal parcel change, which saves the previous
                    // lot and loads this one.
                    CmbParcela.SelectedItem = match;
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "Parcela não encontrada na lista.",
                        "LOTEURBANO", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                Show();
                Activate();
                System.Windows.MessageBox.Show(
                    "Erro: " + ex.Message, "LOTEURBANO",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnLerVertices_Click(object sender, RoutedEventArgs e)
        {
            var item = CmbParcela.SelectedItem as ParcelItem;
            if (item == null)
            {
                System.Windows.MessageBox.Show("Selecione uma parcela.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Side tags saved for this parcel, keyed by segment index, are read before the drawing
            // is read so that a new read keeps the user's FRENTE, DIREITO, FUNDO and ESQUERDO
            // choices. They stay null when there is no database or no record.
            Dictionary<int, string> tiposSalvos = null;
            if (_dbInicializado && !string.IsNullOrWhiteSpace(item.Handle))
            {
                var dbLocal = DatabaseService.CarregarLoteUrbano(item.Handle);
                if (dbLocal != null)
                {
                    var segBanco = DatabaseService.ListarSegmentosLote(dbLocal.Id);
                    tiposSalvos = segBanco.ToDictionary(s => s.Ordem, s => s.Tipo);
                }
            }

            // The old highlight is cleared because the vertex data it refers to is about to be
            // replaced.
            PreviewTransientService.Limpar();
            try
            {
                var (vertices, area, perim) = CivilReader.LerVerticesLoteUrbanoComBulge(item.Id);
                // At least three vertices are needed to form a closed ring. On failure the
                // previous lot state is left untouched.
                if (vertices.Count < 3)
                {
                    System.Windows.MessageBox.Show($"Parcela \"{item.Nome}\" retornou {vertices.Count} vértices. Mínimo 3.", "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                _parcelIdAtual = item.Id;
                _handleAtual = item.Handle;
                _areaParcel = area;
                _perimetroParcel = perim;

                // Only UTM Este and Norte and the altitude are kept. Latitude and Longitude are
                // left at zero because ObterLatLon derives them from the MC and hemisphere when
                // the table is built.
                _vertices = vertices.Select((v, i) => new VerticeGleba
                {
                    Ordem = i,
                    Codigo = v.Codigo,
                    Este = v.X,
                    Norte = v.Y,
                    Altitude = v.Altitude,
                    Latitude = 0,
                    Longitude = 0,
                }).ToList();
                _bulges = vertices.Select(v => v.Bulge).ToList();

                try
                {
                    var pontosParcelaUtm = _vertices
                        .Select(v => (v.Este, v.Norte))
                        .ToList();
                    // Any failure of this reading becomes an empty map so MontarSegmentos still
                    // builds every segment, just without names from this source.
                    _confrontantes = CivilReader.LerConfrontantesPorSegmento(item.Id, pontosParcelaUtm);
                }
                catch { _confrontantes = new Dictionary<int, DadosConfrontante>(); }

                try
                {
                    // Search distance used when looking for street alignments next to each edge.
                    // It is 15.0 unless the settings give another value.
                    double offsetBusca = 15.0;
                    try { offsetBusca = TopoSuite.Services.PluginSettings.Carregar().OffsetBuscaAlinhamento; } catch { }
                    var pontosFonte = _vertices.Select(v => (v.Este, v.Norte)).ToList();
                    _confrontantesUrb = CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(item.Id, pontosFonte, offsetBusca);
                }
                catch { _confrontantesUrb = new Dictionary<int, CivilReaderUrbano.DadosConfrontanteUrbano>(); }

                // MontarSegmentos matches neighbours using _imovelUrbanoIdAtual as it stands here,
                // from the earlier parcel selection. The record is created or refreshed only
                // afterwards, so a lot read for the first time gets no per-segment neighbour link
                // in this pass.
                MontarSegmentos();

                // Saved tags override the index-based defaults only for indices that still exist
                // and whose saved text is not blank.
                if (tiposSalvos != null)
                {
                    for (int i = 0; i < _segmentos.Count; i++)
                    {
                        if (tiposSalvos.TryGetValue(i, out var tipoSalvo) && !string.IsNullOrWhiteSpace(tipoSalvo))
                            _segmentos[i].Tipo = tipoSalvo;
                    }
                }

                // Refills the property fields from the local record, replacing whatever is typed
                // there with the saved values.
                CarregarDadosDoBanco(item.Handle);

                if (_dbInicializado && !string.IsNullOrWhiteSpace(item.Handle))
                {
                    try
                    {
                        // Refreshes the urban property record from the fields just loaded, then
                        // detects neighbours for that record from the parcel edges.
                        _imovelUrbanoIdAtual = UpsertImovelUrbanoAtual(item.Handle, item.Nome);
                        var pontosFonte = _vertices.Select(v => (v.Este, v.Norte)).ToList();
                        ConfrontanteUrbanoService.DetectarEPopular(_imovelUrbanoIdAtual, item.Id, pontosFonte);
                    }
                    catch { }
                }

                AtualizarVisibilidadeSemDados(_segmentos.Count == 0);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao ler vértices: " + ex.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void SalvarDadosAtuais()
        {
            // Saves only when a database is open, a parcel is loaded and there are rows. A lot
            // that was selected but never read, or that has no saved segments, therefore writes
            // nothing.
            if (!_dbInicializado || string.IsNullOrWhiteSpace(_handleAtual) || _segmentos.Count == 0)
                return;

            try
            {
                // An Id of 0 makes this a first save. The returned id is kept so that the segment
                // rows and later saves refer to the same record.
                var db = new LoteUrbanoDb
                {
                    Id = _loteIdAtual,
                    DwgHandle = _handleAtual,
                    NomeParcela = _parcelasTodas.FirstOrDefault(p => p.Handle == _handleAtual)?.Nome ?? "",
                    NomeImovel = TxtNomeImovel.Text.Trim(),
                    Matricula = TxtMatricula.Text.Trim(),
                    TipoDocumento = (CmbTipoDocumento.Text ?? "").Trim(),
                    Endereco = TxtEndereco.Text.Trim(),
                    InscricaoMunicipal = TxtInscricaoMunicipal.Text.Trim(),
                    Municipio = TxtMunicipio.Text.Trim(),
                    UF = TxtUF.Text.Trim(),
                    Proprietario = "",
                    CpfCnpj = "",
                    Observacoes = TxtObservacoes.Text.Trim(),
                    MeridianoCentral = TxtMC.Text.Trim(),
                    Hemisferio = CmbHemisferio.SelectedIndex == 0 ? "Sul" : "Norte",
                    AreaParcelM2 = _areaParcel,
                    PerimetroParcelM = _perimetroParcel,
                };

                _loteIdAtual = DatabaseService.SalvarLoteUrbano(db);

                var segs = new List<SegmentoLoteDb>();
                // Each row stores both codes and the full coordinates of both ends plus the bulge,
                // which is all ReconstruirSegmentosDoBanco needs to rebuild the ring without the
                // drawing.
                for (int i = 0; i < _segmentos.Count; i++)
                {
                    var seg = _segmentos[i];
                    segs.Add(new SegmentoLoteDb
                    {
                        LoteId = _loteIdAtual,
                        Ordem = i,
                        VerticeInicio = seg.VerticeInicioCodigo,
                        VerticeFim = seg.VerticeFimCodigo,
                        Tipo = seg.Tipo,
                        Confrontante = seg.Confrontante,
                        EsteInicio = seg.VerticeInicio?.Este ?? 0,
                        NorteInicio = seg.VerticeInicio?.Norte ?? 0,
                        AltitudeInicio = seg.VerticeInicio?.Altitude ?? 0,
                        EsteFim = seg.VerticeFim?.Este ?? 0,
                        NorteFim = seg.VerticeFim?.Norte ?? 0,
                        AltitudeFim = seg.VerticeFim?.Altitude ?? 0,
                        Bulge = seg.Bulge,
                    });
                }

                DatabaseService.SalvarSegmentosLote(_loteIdAtual, segs);

                try
                {
                    // The current MC and hemisphere become the defaults that
                    // CarregarDefaultsGlobais loads for the next window. A blank MC leaves the
                    // previous default in place.
                    var settings = TopoSuite.Services.PluginSettings.Carregar();
                    var mc = TxtMC.Text.Trim();
                    var hem = CmbHemisferio.SelectedIndex == 0 ? "Sul" : "Norte";
                    if (!string.IsNullOrWhiteSpace(mc)) settings.MeridianoCentralUltimo = mc;
                    settings.HemisferioUltimo = hem;
                    settings.Salvar();
                }
                catch { }

                // Runs after the local save, but its failures are handled separately.
                PersistirSegmentosUrbanos();
            }
            catch { }
        }

        private void PersistirSegmentosUrbanos()
        {
            // Needs an urban property record; without one, grid overrides such as Descritivo, CNS
            // and Matrícula are not persisted.
            if (_imovelUrbanoIdAtual <= 0 || _segmentos.Count == 0) return;
            try
            {
                var lista = new List<SegmentoLoteUrbano>();
                for (int i = 0; i < _segmentos.Count; i++)
                {
                    var seg = _segmentos[i];
                    // A linked neighbour record takes precedence and is stored as "parcela". Typed
                    // text without a link is stored as "manual", and a row with neither gets an
                    // empty type.
                    string confrTipo = seg.ConfrontanteUrbanoId > 0 ? "parcela"
                        : !string.IsNullOrWhiteSpace(seg.Confrontante) ? "manual" : "";
                    lista.Add(new SegmentoLoteUrbano
                    {
                        ImovelUrbanoId = _imovelUrbanoIdAtual,
                        Ordem = i,
                        VerticeInicio = seg.VerticeInicioCodigo,
                        VerticeFim = seg.VerticeFimCodigo,
                        EsteInicio = seg.VerticeInicio?.Este ?? 0,
                        NorteInicio = seg.VerticeInicio?.Norte ?? 0,
                        AltitudeInicio = seg.VerticeInicio?.Altitude ?? 0,
                        EsteFim = seg.VerticeFim?.Este ?? 0,
                        NorteFim = seg.VerticeFim?.Norte ?? 0,
                        AltitudeFim = seg.VerticeFim?.Altitude ?? 0,
                        Bulge = seg.Bulge,
                        Tipo = seg.Tipo,
                        ConfrontanteTipo = confrTipo,
                        ConfrontanteTextoLivre = confrTipo == "manual" ? seg.Confrontante : "",
                        ConfrontanteUrbanoId = seg.ConfrontanteUrbanoId > 0 ? seg.ConfrontanteUrbanoId : (int?)null,
                        CnsOverride = string.IsNullOrWhiteSpace(seg.Cns) ? null : seg.Cns,
                        MatriculaOverride = string.IsNullOrWhiteSpace(seg.Matricula) ? null : seg.Matricula,
                        DescritivoOverride = string.IsNullOrWhiteSpace(seg.Descritivo) ? null : seg.Descritivo,
                        DescritivoModo = seg.DescritivoModo,
                    });
                }
                DatabaseService.SalvarSegmentosLoteUrbano(_imovelUrbanoIdAtual, lista);
            }
            catch { }
        }

        /// <summary>
        /// Builds the urban property record from the current field values and returns the id from
        /// SalvarImovelUrbano. No Id is set on the object, so it carries only the DWG handle to
        /// identify the parcel. A blank handle returns 0 without saving.
        /// </summary>
        private int UpsertImovelUrbanoAtual(string handle, string nomeParcela)
        {
            if (string.IsNullOrWhiteSpace(handle)) return 0;
            string tipoDoc = (CmbTipoDocumento.Text ?? "").Trim();
            // A blank document type becomes Matrícula, and a blank MC becomes -45, the same
            // fallbacks used when loading.
            if (string.IsNullOrWhiteSpace(tipoDoc)) tipoDoc = "Matrícula";
            var imovel = new ImovelUrbano
            {
                DwgHandle = handle,
                NomeParcela = nomeParcela ?? "",
                NomeImovel = TxtNomeImovel.Text.Trim(),
                TipoDocumento = tipoDoc,
                NumeroDocumento = TxtMatricula.Text.Trim(),
                Municipio = TxtMunicipio.Text.Trim(),
                UF = TxtUF.Text.Trim(),
                Endereco = TxtEndereco.Text.Trim(),
                InscricaoMunicipal = TxtInscricaoMunicipal.Text.Trim(),
                Observacoes = TxtObservacoes.Text.Trim(),
                MeridianoCentral = string.IsNullOrWhiteSpace(TxtMC.Text) ? "-45" : TxtMC.Text.Trim(),
                Hemisferio = CmbHemisferio.SelectedIndex == 0 ? "Sul" : "Norte",
                AreaParcelM2 = _areaParcel,
                PerimetroParcelM = _perimetroParcel,
            };
            return DatabaseService.SalvarImovelUrbano(imovel);
        }

        private void CarregarDadosDoBanco(string dwgHandle)
        {
            // Called after MontarSegmentos during Ler Vértices. A missing record resets
            // _loteIdAtual to 0 so the next save creates a new row.
            if (!_dbInicializado) return;
            try
            {
                var db = DatabaseService.CarregarLoteUrbano(dwgHandle);
                if (db == null) { _loteIdAtual = 0; return; }

                _loteIdAtual = db.Id;
                TxtNomeImovel.Text = db.NomeImovel;
                TxtMatricula.Text = db.Matricula;
                CmbTipoDocumento.Text = string.IsNullOrWhiteSpace(db.TipoDocumento) ? "Matrícula" : db.TipoDocumento;
                TxtEndereco.Text = db.Endereco;
                TxtInscricaoMunicipal.Text = db.InscricaoMunicipal;
                TxtMunicipio.Text = db.Municipio;
                TxtUF.Text = db.UF;
                TxtObservacoes.Text = db.Observacoes;

                if (!string.IsNullOrWhiteSpace(db.MeridianoCentral))
                    TxtMC.Text = db.MeridianoCentral;
                if (!string.IsNullOrWhiteSpace(db.Hemisferio))
                    CmbHemisferio.SelectedIndex = db.Hemisferio.Equals("Norte", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

                // Reapplies the saved tags by index, skipping indices that fall outside the
                // current grid when the parcel now has fewer segments.
                var segs = DatabaseService.ListarSegmentosLote(db.Id);
                foreach (var seg in segs)
                {
                    if (seg.Ordem >= 0 && seg.Ordem < _segmentos.Count)
                        _segmentos[seg.Ordem].Tipo = seg.Tipo;
                }
            }
            catch { }
        }

        private void MontarSegmentos()
        {
            // Builds one segment per vertex. With n vertices, j = (i + 1) % n makes the last
            // segment close the ring; for n = 4 the segments are 0→1, 1→2, 2→3 and 3→0.
            _segmentos.Clear();
            for (int i = 0; i < _vertices.Count; i++)
            {
                int j = (i + 1) % _vertices.Count;
                var vIni = _vertices[i];
                var vFim = _vertices[j];

                var (distSeg, azDeg) = CivilReader.CalcularSegmentoUtm(vIni.Este, vIni.Norte, vFim.Este, vFim.Norte);
                // A missing bulge counts as a straight edge.
                double bulge = i < _bulges.Count ? _bulges[i] : 0;

                bool isArco = Math.Abs(bulge) > 1e-9;
                double distLado = distSeg;
                double raio = 0;
                bool sentHorario = false;
                if (isArco)
                {
                    double theta = 4.0 * Math.Atan(Math.Abs(bulge));
                    raio = distSeg / (2.0 * Math.Sin(theta / 2.0));
                    distLado = raio * theta;
                    sentHorario = bulge < 0;
                }

                // Default tags assume the first four edges are front, right, back and left in
                // drawing order. Any fifth or later edge defaults to FRENTE until it is retagged.
                var tipo = i switch
                {
                    0 => "FRENTE",
                    1 => "DIREITO",
                    2 => "FUNDO",
                    3 => "ESQUERDO",
                    _ => "FRENTE"
                };

                // Sugestão inicial do confrontante (memorial urbano): alinhamento/rua ou parcela
                // vizinha; o nome do proprietário, quando existir, tem prioridade. O handle do
                // DWG é guardado para a reconciliação com o ImovelUrbano.
                string confNome = "";
                string confHandle = "";
                // For an alignment reading the street name is used; otherwise the neighbour
                // parcel's name.
                if (_confrontantesUrb.TryGetValue(i, out var cu))
                {
                    confNome = cu.Tipo == "alinhamento" ? cu.NomeAlinhamento : cu.ParcelName;
                    confHandle = cu.DwgHandle ?? "";
                }
                // From the other reading, the owner name always wins. The property name and then
                // the parcel name are used only when no name has been found yet. The handle from
                // the urban reading is kept when present.
                if (_confrontantes.TryGetValue(i, out var confV))
                {
                    if (!string.IsNullOrWhiteSpace(confV.NomeProprietario))
                        confNome = confV.NomeProprietario;
                    else if (string.IsNullOrWhiteSpace(confNome) && !string.IsNullOrWhiteSpace(confV.NomeImovel))
                        confNome = confV.NomeImovel;
                    else if (string.IsNullOrWhiteSpace(confNome))
                        confNome = confV.NomeParcela ?? "";

                    if (string.IsNullOrWhiteSpace(confHandle))
                        confHandle = confV.DwgHandle ?? "";
                }

                var seg = new SegmentoViewModel
                {
                    VerticeInicio = vIni,
                    VerticeFim = vFim,
                    Distancia = distLado,
                    AzimuteDeg = azDeg,
                    IsArco = isArco,
                    Bulge = bulge,
                    Raio = raio,
                    SentidoHorario = sentHorario,
                    Tipo = tipo,
                    Confrontante = confNome,
                    ConfrontanteDwgHandle = confHandle,
                };

                string handleParaMatch = confHandle;
                // Alignment handles are prefixed with "AL:" both for the lookup and on the row,
                // which keeps them apart from parcel handles and lets the export step skip
                // streets.
                if (_confrontantesUrb.TryGetValue(i, out var cuConf) && cuConf.Tipo == "alinhamento"
                    && !string.IsNullOrWhiteSpace(cuConf.DwgHandle))
                {
                    handleParaMatch = $"AL:{cuConf.DwgHandle}";
                    seg.ConfrontanteDwgHandle = handleParaMatch;
                }
                if (_imovelUrbanoIdAtual > 0 && !string.IsNullOrWhiteSpace(handleParaMatch))
                {
                    try
                    {
                        var conf = DatabaseService.ObterConfrontanteUrbanoPorHandle(_imovelUrbanoIdAtual, handleParaMatch);
                        if (conf != null)
                        {
                            seg.ConfrontanteUrbanoId = conf.Id;
                            seg.Cns = conf.CnsCartorio ?? "";
                            seg.Matricula = conf.NumeroRegistro ?? "";
                            // The mode comes from the global combo. Before a selection exists the
                            // index is -1, and mode 1 (property name, else owner) is used.
                            int modoGlobal = CmbDescritivoGlobal?.SelectedIndex >= 0 ? CmbDescritivoGlobal.SelectedIndex : 1;
                            seg.DescritivoModo = modoGlobal;
                            // A linked neighbour record also fills CNS and registry number. Lookup
                            // errors leave the row with only its name.
                            seg.Descritivo = CalcularDescritivoAutomatico(conf, seg.DescritivoModo, confNome);
                        }
                    }
                    catch { }
                }
                // Without a linked record the description is the suggested name, so every row
                // enters the grid with some text when any name was found.
                if (string.IsNullOrWhiteSpace(seg.Descritivo))
                    seg.Descritivo = confNome;

                _segmentos.Add(seg);
            }
        }

        /// <summary>
        /// Builds the description text for one neighbour in the given mode, using the index order
        /// of CmbDescritivoGlobal: 0 owner, 1 property or owner, 2 owner and document, 3 property
        /// and owner, 4 manual. Mode 4 returns the fallback unchanged without reading any owners.
        /// </summary>
        private static string CalcularDescritivoAutomatico(ConfrontanteUrbano conf, int modo, string fallback)
        {
            if (modo == 4) return fallback;

            var props = DatabaseService.ListarConfrontanteProprietariosUrbanos(conf.Id);
            // The owner marked Responsavel is preferred; otherwise the first listed owner is used.
            // With no owners every owner-based part is empty.
            var primeiro = props.FirstOrDefault(p => p.Responsavel) ?? props.FirstOrDefault();
            string NomeProp = primeiro?.Nome ?? "";
            // A PJ owner contributes its CNPJ; any other type contributes its CPF.
            string Documento = primeiro?.Tipo == "PJ" ? (primeiro.Cnpj ?? "") : (primeiro?.Cpf ?? "");
            string NomeImovel = !string.IsNullOrWhiteSpace(conf.NomeImovel) ? conf.NomeImovel : "";

            // Joins two parts with " - " and skips a blank side. For example, ("Ana", "123") gives
            // "Ana - 123", ("", "123") gives "123", and two blanks give "".
            string Juntar(string a, string b)
            {
                return string.IsNullOrWhiteSpace(a) ? (string.IsNullOrWhiteSpace(b) ? "" : b)
                     : (string.IsNullOrWhiteSpace(b) ? a : a + " - " + b);
            }

            return modo switch
            {
                1 => string.IsNullOrWhiteSpace(NomeImovel) ? NomeProp : NomeImovel,
                2 => Juntar(NomeProp, Documento),
                3 => Juntar(NomeImovel, NomeProp),
                _ => string.IsNullOrWhiteSpace(NomeProp)
                        ? (string.IsNullOrWhiteSpace(NomeImovel) ? fallback : NomeImovel)
                        : NomeProp,
            };
        }

        private void CmbDescritivoGlobal_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against a call made before the combo's named field is assigned, and against a
            // cleared selection.
            if (CmbDescritivoGlobal == null) return;
            int modoIdx = CmbDescritivoGlobal.SelectedIndex;
            if (modoIdx < 0) return;

            foreach (var seg in _segmentos)
            {
                // Manual text is protected: a row in manual mode with text keeps both its mode and
                // its text when an automatic mode is picked. Choosing Manual itself only switches
                // the mode and leaves every text as it is.
                if (seg.DescritivoModo == 4 && !string.IsNullOrWhiteSpace(seg.Descritivo) && modoIdx != 4)
                    continue;

                seg.DescritivoModo = modoIdx;
                // Only rows linked to a neighbour record are recomputed; unlinked rows keep their
                // current text under the new mode.
                if (modoIdx != 4 && seg.ConfrontanteUrbanoId > 0)
                {
                    try
                    {
                        var conf = DatabaseService.ObterConfrontanteUrbano(seg.ConfrontanteUrbanoId);
                        if (conf != null)
                            seg.Descritivo = CalcularDescritivoAutomatico(conf, modoIdx, seg.Confrontante);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Converte um vértice UTM para Latitude/Longitude usando a zona
        /// do Meridiano Central e o hemisfério informados pelo usuário.
        /// </summary>
        private static (double lat, double lon) ObterLatLon(VerticeGleba v, int zona, bool hemisfSul)
        {
            // Rounding to 8 decimal places of a degree keeps about a millimetre of precision at
            // the equator.
            var (lat, lon) = CoordConverter.UtmParaLatLon(v.Este, v.Norte, zona, hemisfSul);
            return (Math.Round(lat, 8), Math.Round(lon, 8));
        }

        private void AtribuirLadoEmLote(string tipo)
        {
            // Tags every selected row at once; the grid allows extended selection for this.
            var selecionados = GridSegmentos.SelectedItems.Cast<SegmentoViewModel>().ToList();
            if (selecionados.Count == 0)
            {
                System.Windows.MessageBox.Show("Selecione pelo menos uma linha no grid.", "Aviso",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            foreach (var seg in selecionados)
                seg.Tipo = tipo;
        }

        private void BtnLoteFrente_Click(object sender, RoutedEventArgs e) => AtribuirLadoEmLote("FRENTE");
        private void BtnLoteDireito_Click(object sender, RoutedEventArgs e) => AtribuirLadoEmLote("DIREITO");
        private void BtnLoteFundo_Click(object sender, RoutedEventArgs e) => AtribuirLadoEmLote("FUNDO");
        private void BtnLoteEsquerdo_Click(object sender, RoutedEventArgs e) => AtribuirLadoEmLote("ESQUERDO");

        private void BtnGerenciarProprietarios_Click(object sender, RoutedEventArgs e)
        {
            // Makes sure an urban property record exists, creating it from the current fields when
            // needed, before the owners dialog is opened on it.
            if (!GarantirImovelUrbano()) return;
            try
            {
                var imovel = DatabaseService.ObterImovelUrbano(_imovelUrbanoIdAtual);
                if (imovel == null)
                {
                    System.Windows.MessageBox.Show("Não foi possível carregar o imóvel urbano. Clique em Ler Vértices antes.",
                        "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                var win = new ProprietariosUrbanosWindow(imovel, false) { Owner = this };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao abrir proprietários:\n\n" + ex.Message, "Erro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnGerenciarConfrontantes_Click(object sender, RoutedEventArgs e)
        {
            if (!GarantirImovelUrbano()) return;
            try
            {
                var win = new ConfrontantesUrbanosWindow(_imovelUrbanoIdAtual) { Owner = this };
                // Grid descriptions are refreshed only when the dialog reports a saved result.
                if (win.ShowDialog() == true)
                    AtualizarDescritivosDoGridAposEdicao();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao abrir confrontantes:\n\n" + ex.Message, "Erro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes property-set data to the drawing: first for the current lot's parcel, then for
        /// every neighbour record that points to a parcel handle. At the end it shows a count of
        /// exports and a list of failures.
        /// </summary>
        private void BtnEnviarCivil_Click(object sender, RoutedEventArgs e)
        {
            if (!GarantirImovelUrbano()) return;
            try
            {
                // Garante que o cadastro reflete as últimas edições antes de exportar.
                if (!string.IsNullOrWhiteSpace(_handleAtual))
                {
                    string nomeParcela = (CmbParcela.SelectedItem as ParcelItem)?.Nome ?? "";
                    // The record is rewritten from the fields first, so the export carries the
                    // latest edits.
                    _imovelUrbanoIdAtual = UpsertImovelUrbanoAtual(_handleAtual, nomeParcela);
                }

                int totalOk = 0;
                var erros = new List<string>();

                // 1) Imóvel do lote atual → parcela selecionada
                var imovelAtual = DatabaseService.ObterImovelUrbano(_imovelUrbanoIdAtual);
                // The current lot is exported only when a record was loaded and a parcel id is
                // known.
                if (imovelAtual != null && !_parcelIdAtual.IsNull)
                {
                    var propsAtual = DatabaseService.ListarProprietariosUrbanos(_imovelUrbanoIdAtual);
                    try
                    {
                        PropertySetUrbanoService.ExportarImovelUrbanoParaCivil(imovelAtual, propsAtual, _parcelIdAtual);
                        totalOk++;
                    }
                    catch (System.Exception ex) { erros.Add($"Imóvel atual: {ex.Message}"); }
                }

                // 2) Confrontantes com handle de parcela → parcela correspondente no DWG
                var docAtual = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var db = docAtual?.Database;
                int semHandle = 0;
                int ruasPuladas = 0;
                if (db != null)
                {
                    foreach (var c in DatabaseService.ListarConfrontantesUrbanos(_imovelUrbanoIdAtual))
                    {
                        // Street neighbours, marked with the "AL:" prefix, have no parcel to write
                        // to and are only counted.
                        if (!string.IsNullOrWhiteSpace(c.DwgHandle) && c.DwgHandle.StartsWith("AL:", StringComparison.OrdinalIgnoreCase))
                        {
                            ruasPuladas++;
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(c.DwgHandle))
                        {
                            semHandle++;
                            continue;
                        }
                        ObjectId idParcela;
                        try
                        {
                            // Handles are stored as hexadecimal text; for example, "2A3F" parses
                            // to 10815. Text that is not valid hexadecimal throws and is reported
                            // as an invalid handle.
                            long raw = Convert.ToInt64(c.DwgHandle, 16);
                            if (!db.TryGetObjectId(new global::Autodesk.AutoCAD.DatabaseServices.Handle(raw), out idParcela)
                                || idParcela.IsNull)
                            {
                                erros.Add($"{c.NomeImovel}: parcela não encontrada no DWG (handle {c.DwgHandle})");
                                continue;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            erros.Add($"{c.NomeImovel}: handle inválido ({ex.Message})");
                            continue;
                        }

                        // Only the registry fields of the neighbour are copied into a temporary
                        // property object; it is used for the export and not saved.
                        var confImovel = new ImovelUrbano
                        {
                            DwgHandle = c.DwgHandle,
                            NomeImovel = c.NomeImovel ?? "",
                            TipoDocumento = string.IsNullOrWhiteSpace(c.TipoRegistro) ? "Matrícula" : c.TipoRegistro,
                            NumeroDocumento = c.NumeroRegistro ?? "",
                            CnsCartorio = c.CnsCartorio ?? "",
                            ComarcaCartorio = c.Comarca ?? "",
                        };
                        var confProps = DatabaseService.ListarConfrontanteProprietariosUrbanos(c.Id)
                            .Select(p => ConfrontanteUrbanoService.MapearConfrontanteProprietarioParaUrbano(p))
                            .ToList();

                        try
                        {
                            PropertySetUrbanoService.ExportarImovelUrbanoParaCivil(confImovel, confProps, idParcela);
                            totalOk++;
                        }
                        catch (System.Exception ex) { erros.Add($"{c.NomeImovel}: {ex.Message}"); }
                    }
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"PropertySets urbanos exportados em {totalOk} parcela(s).");
                if (ruasPuladas > 0)
                    sb.AppendLine($"{ruasPuladas} alinhamento(s) (ruas) pulado(s) — não têm parcela.");
                if (semHandle > 0)
                    sb.AppendLine($"{semHandle} confrontante(s) sem handle de parcela.");
                if (erros.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Erros:");
                    foreach (var erro in erros)
                        sb.AppendLine($"  • {erro}");
                }

                // The warning icon is used whenever at least one export failed, even if others
                // succeeded.
                System.Windows.MessageBox.Show(sb.ToString(), "Enviar ao Civil 3D",
                    System.Windows.MessageBoxButton.OK,
                    erros.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao enviar ao Civil 3D:\n\n" + ex.Message, "Erro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Precondition for the owner, neighbour and export actions: a database must be open and a
        /// parcel loaded. The urban property record is created on demand, and false is returned
        /// when no positive id results.
        /// </summary>
        private bool GarantirImovelUrbano()
        {
            if (!_dbInicializado)
            {
                System.Windows.MessageBox.Show("Banco de dados não inicializado. Abra um DWG salvo.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(_handleAtual))
            {
                System.Windows.MessageBox.Show("Selecione uma parcela e clique em Ler Vértices antes.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
            if (_imovelUrbanoIdAtual <= 0)
            {
                string nomeParcela = (CmbParcela.SelectedItem as ParcelItem)?.Nome ?? "";
                _imovelUrbanoIdAtual = UpsertImovelUrbanoAtual(_handleAtual, nomeParcela);
            }
            return _imovelUrbanoIdAtual > 0;
        }

        /// <summary>
        /// Re-reads each row's neighbour by its stored handle after the neighbours dialog. Rows
        /// with no handle, or whose handle no longer matches a record, are left as they were.
        /// </summary>
        private void AtualizarDescritivosDoGridAposEdicao()
        {
            if (_imovelUrbanoIdAtual <= 0) return;
            foreach (var seg in _segmentos)
            {
                if (string.IsNullOrWhiteSpace(seg.ConfrontanteDwgHandle)) continue;
                try
                {
                    var conf = DatabaseService.ObterConfrontanteUrbanoPorHandle(_imovelUrbanoIdAtual, seg.ConfrontanteDwgHandle);
                    if (conf == null) continue;
                    seg.ConfrontanteUrbanoId = conf.Id;
                    // A null CNS or registry number keeps the row's current value rather than
                    // blanking it.
                    seg.Cns = conf.CnsCartorio ?? seg.Cns;
                    seg.Matricula = conf.NumeroRegistro ?? seg.Matricula;
                    // Manual rows keep their typed description; other rows are recomputed in their
                    // own mode, not the global one.
                    if (seg.DescritivoModo != 4)
                        seg.Descritivo = CalcularDescritivoAutomatico(conf, seg.DescritivoModo, seg.Confrontante);
                }
                catch { }
            }
        }

        private void BtnGerarMemorial_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_segmentos.Count == 0)
            {
                System.Windows.MessageBox.Show("Leia os vértices de uma parcela primeiro.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (_imovelUrbanoIdAtual > 0)
            {
                // Pulls the latest data from the drawing before the checks and the export read the
                // records.
                try { PsetSyncService.SincronizarImovelUrbanoDoCivil(_imovelUrbanoIdAtual); } catch { }
            }

            // A row counts as complete when either the description or the neighbour name is
            // present, matching how MontarLados resolves the name.
            var semConf = _segmentos.Where(s => string.IsNullOrWhiteSpace(s.Descritivo) && string.IsNullOrWhiteSpace(s.Confrontante)).ToList();
            if (semConf.Count > 0)
            {
                System.Windows.MessageBox.Show($"{semConf.Count} segmento(s) sem confrontante preenchido.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The MC must be an integer such as -45, since the memorial's coordinates depend on
            // it.
            if (!int.TryParse(TxtMC.Text.Trim(), out _))
            {
                System.Windows.MessageBox.Show(
                    "Preencha o Meridiano Central (MC) antes de gerar o memorial.\n\nEx.: -45 para MC 45°W.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                TxtMC.Focus();
                return;
            }
            if (CmbHemisferio.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show(
                    "Selecione o Hemisfério (Sul ou Norte) antes de gerar o memorial.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                CmbHemisferio.Focus();
                return;
            }

            var dlgOpcoes = new MemorialUrbanoOpcoesWindow();
            // Cancelling the options dialog or getting no options stops before any file is chosen.
            if (dlgOpcoes.ShowDialog() != true || dlgOpcoes.Opcoes == null) return;

            // Spaces in the property name become underscores in the suggested file name, and the
            // folder defaults to that of the drawing when it has a name.
            var dlg = new SaveFileDialog
            {
                Filter = "Documento Word (*.docx)|*.docx",
                FileName = "Memorial_" + TxtNomeImovel.Text.Trim().Replace(" ", "_") + ".docx",
            };
            try
            {
                var docAtivo = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (docAtivo != null && !string.IsNullOrWhiteSpace(docAtivo.Name))
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(docAtivo.Name);
            }
            catch { }
            if (dlg.ShowDialog() != true) return;

            try
            {
                string tipoDoc = (CmbTipoDocumento.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(tipoDoc)) tipoDoc = "Matrícula";
                var imovel = new Imovel
                {
                    NomeImovel = TxtNomeImovel.Text.Trim(),
                    NumeroDocumento = TxtMatricula.Text.Trim(),
                    TipoDocumento = tipoDoc,
                    Municipio = TxtMunicipio.Text.Trim(),
                    UF = TxtUF.Text.Trim().ToUpperInvariant(),
                };

                // Left empty; owner data reaches the memorial through proprietariosUrbanos
                // instead.
                var proprietarios = new List<Proprietario>();

                var gleba = new Gleba
                {
                    NomeGleba = TxtNomeImovel.Text.Trim(),
                    MeridianoCentral = TxtMC.Text.Trim(),
                    Hemisferio = CmbHemisferio.SelectedIndex == 0 ? "Sul" : "Norte",
                };

                var lados = MontarLados();
                PerfilProfissional perfil = null;
                try { perfil = PerfilService.Carregar(); } catch { }

                // Zero, negative or NaN values are passed as null.
                double? area = (double.IsNaN(_areaParcel) || _areaParcel <= 0) ? (double?)null : _areaParcel;
                double? perim = (double.IsNaN(_perimetroParcel) || _perimetroParcel <= 0) ? (double?)null : _perimetroParcel;
                string endereco = string.IsNullOrWhiteSpace(TxtEndereco.Text) ? null : TxtEndereco.Text.Trim();
                string inscricao = string.IsNullOrWhiteSpace(TxtInscricaoMunicipal.Text) ? null : TxtInscricaoMunicipal.Text.Trim();
                string obs = string.IsNullOrWhiteSpace(TxtObservacoes.Text) ? null : TxtObservacoes.Text.Trim();

                // Confrontantes a partir da tabela ConfrontanteUrbano (fonte única,
                // compartilhada com o Enviar ao Civil).
                List<(ConfrontanteUrbano confrontante, List<ConfrontanteProprietarioUrbano> proprietarios)>? confrontantesUrbanos = null;
                List<Models.ProprietarioUrbano>? propsUrbanos = null;
                if (_dbInicializado && !string.IsNullOrWhiteSpace(_handleAtual))
                {
                    try
                    {
                        if (_imovelUrbanoIdAtual <= 0)
                        {
                            var nomeParcela = (CmbParcela.SelectedItem as ParcelItem)?.Nome ?? "";
                            _imovelUrbanoIdAtual = UpsertImovelUrbanoAtual(_handleAtual, nomeParcela);
                        }

                        // The grid's current overrides are saved first, so the records behind the
                        // id given to the adapter already hold the latest neighbour edits.
                        PersistirSegmentosUrbanos();
                        confrontantesUrbanos = MemorialUrbanoAdapter.MapConfrontantesUrbanos(_imovelUrbanoIdAtual);
                        var props = DatabaseService.ListarProprietariosUrbanos(_imovelUrbanoIdAtual);
                        // An empty owner list is passed as null rather than as an empty list.
                        if (props != null && props.Count > 0) propsUrbanos = props;
                    }
                    catch { }
                }

                MemorialUrbanoService.GerarDocx(
                    imovel, proprietarios, gleba, _vertices, lados, perfil,
                    dlgOpcoes.Opcoes, dlg.FileName, area, perim,
                    endereco: endereco,
                    inscricaoMunicipal: inscricao,
                    observacoes: obs,
                    confrontantesEstruturados: confrontantesUrbanos,
                    proprietariosEstruturados: propsUrbanos);

                ArquivoHelper.AbrirArquivo(dlg.FileName);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Erro ao gerar memorial:\n\n" + ex.Message, "Erro",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Side tags are compared trimmed and upper-cased, so "frente " and "FRENTE" fall in the
        /// same side.
        /// </summary>
        private static string NormLado(string s) => (s ?? "").Trim().ToUpperInvariant();
        /// <summary>
        /// Neighbour names are only trimmed, so a difference in case starts a new group.
        /// </summary>
        private static string NormConf(string s) => (s ?? "").Trim();

        /// <summary>
        /// Turns the segment ring into sides for the memorial: consecutive segments with the same
        /// tag form one side, and inside each side consecutive segments with the same neighbour
        /// form a group. The result is sorted FRENTE, DIREITO, FUNDO, ESQUERDO and renumbered, and
        /// the input and result are echoed to the drawing's command line.
        /// </summary>
        private List<LadoLote> MontarLados()
        {
            // The description wins over the neighbour name when present, the same rule the
            // completeness check applies.
            string ResolverConf(SegmentoViewModel s) => string.IsNullOrWhiteSpace(s.Descritivo) ? (s.Confrontante ?? "") : s.Descritivo;

            var result = new List<LadoLote>();
            if (_segmentos.Count == 0) return result;

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"\n[LoteUrbano] Montando lados a partir de {_segmentos.Count} segmentos:");
                    for (int i = 0; i < _segmentos.Count; i++)
                    {
                        var x = _segmentos[i];
                        sb.AppendLine($"  [{i}] {x.VerticeInicioCodigo}→{x.VerticeFimCodigo} | Tipo=[{x.Tipo}] Conf=[{x.Confrontante}] Dist={x.Distancia:F2} Arco={x.IsArco}");
                    }
                    doc.Editor.WriteMessage(sb.ToString());
                }
            }
            catch { }

            // Splits the walk into runs of equal tag. Two runs with the same tag that are not
            // adjacent stay separate sides.
            var primeiros = new List<(string tipo, List<SegmentoViewModel> segs)>();
            string tAtual = NormLado(_segmentos[0].Tipo);
            var lst = new List<SegmentoViewModel> { _segmentos[0] };
            for (int i = 1; i < _segmentos.Count; i++)
            {
                if (NormLado(_segmentos[i].Tipo) == tAtual)
                {
                    lst.Add(_segmentos[i]);
                }
                else
                {
                    primeiros.Add((tAtual, lst));
                    tAtual = NormLado(_segmentos[i].Tipo);
                    lst = new List<SegmentoViewModel> { _segmentos[i] };
                }
            }
            primeiros.Add((tAtual, lst));

            // The ring has no real start, so a run at the end that continues into the first run is
            // merged in front of it. For example, tags F, F, D, FU, E, F give runs F[0,1], D[2],
            // FU[3], E[4], F[5], and the merge turns them into F[5,0,1], D[2], FU[3], E[4].
            if (primeiros.Count > 1 && primeiros[0].tipo == primeiros[^1].tipo)
            {
                var last = primeiros[^1];
                primeiros.RemoveAt(primeiros.Count - 1);
                var first = primeiros[0];
                var merged = new List<SegmentoViewModel>(last.segs);
                merged.AddRange(first.segs);
                primeiros[0] = (first.tipo, merged);
            }

            int ordem = 1;
            foreach (var (tipo, segs) in primeiros)
            {
                var lado = new LadoLote { Tipo = tipo, Ordem = ordem++ };

                // Agrupa segmentos consecutivos com o mesmo confrontante normalizado,
                // preservando a ordem original dos segmentos.
                string chaveAtual = NormConf(ResolverConf(segs[0]));
                // A side always has at least one group, since each run holds at least one segment.
                var buffer = new List<SegmentoLado> { ToSegLado(segs[0]) };
                for (int i = 1; i < segs.Count; i++)
                {
                    string chaveSeg = NormConf(ResolverConf(segs[i]));
                    if (chaveSeg == chaveAtual)
                    {
                        buffer.Add(ToSegLado(segs[i]));
                    }
                    else
                    {
                        lado.GruposConfrontante.Add(new GrupoConfrontanteLado
                        {
                            NomeConfrontante = chaveAtual,
                            Segmentos = buffer,
                        });
                        chaveAtual = chaveSeg;
                        buffer = new List<SegmentoLado> { ToSegLado(segs[i]) };
                    }
                }
                lado.GruposConfrontante.Add(new GrupoConfrontanteLado
                {
                    NomeConfrontante = chaveAtual,
                    Segmentos = buffer,
                });

                result.Add(lado);
            }

            // Ordem fixa: FRENTE(1) → DIREITO(2) → FUNDO(3) → ESQUERDO(4).
            var ordemFixa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["FRENTE"] = 1,
                ["DIREITO"] = 2,
                ["FUNDO"] = 3,
                ["ESQUERDO"] = 4,
            };
            // Unknown tags sort last with key 99. OrderBy is stable, so sides with equal keys keep
            // their walk order.
            result = result
                .OrderBy(l => ordemFixa.TryGetValue(l.Tipo, out int o) ? o : 99)
                .ToList();
            for (int i = 0; i < result.Count; i++) result[i].Ordem = i + 1;

            try
            {
                var doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc2 != null)
                {
                    var sb2 = new System.Text.StringBuilder("[LoteUrbano] Lados montados:");
                    foreach (var l in result)
                    {
                        sb2.AppendLine();
                        int totalSegs = l.GruposConfrontante.Sum(g => g.Segmentos.Count);
                        sb2.Append($"  {l.Tipo} (ordem {l.Ordem}): {totalSegs} segmento(s) em {l.GruposConfrontante.Count} grupo(s) de confrontante; dist total = {l.DistanciaTotal:F2}m");
                    }
                    doc2.Editor.WriteMessage(sb2.ToString() + "\n");
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Copies only the geometry. The neighbour name is carried by the enclosing group, not by
        /// the segment.
        /// </summary>
        private static SegmentoLado ToSegLado(SegmentoViewModel s)
        {
            return new SegmentoLado
            {
                VerticeInicio = s.VerticeInicio,
                VerticeFim = s.VerticeFim,
                AzimuteDeg = s.AzimuteDeg,
                Distancia = s.Distancia,
                IsArco = s.IsArco,
                Bulge = s.Bulge,
                Raio = s.Raio,
                SentidoHorario = s.SentidoHorario,
            };
        }

        private void BtnGerarTabela_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_segmentos.Count == 0)
            {
                System.Windows.MessageBox.Show("Leia os vértices de uma parcela primeiro.",
                    "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var dlgOpcoes = new TabelaOpcoesWindow();
            if (dlgOpcoes.ShowDialog() != true) return;

            string mcText  = TxtMC.Text.Trim();
            string hemisf  = CmbHemisferio.SelectedIndex == 0 ? "Sul" : "Norte";
            // The UTM zone comes from the MC text and the flag from the hemisphere combo; both are
            // used for every latitude and longitude below.
            int    zona    = CoordConverter.ZonaDeMeridianoCentral(mcText);
            bool   hemisfS = hemisf.Equals("Sul", StringComparison.OrdinalIgnoreCase);

            var segs = new List<TabelaCoordenadasService.SegmentoTabela>();
            double distTotal = 0;
            double areaM2    = 0;

            // In SGL mode the rows reuse the grid's lengths, which are arc lengths for curved
            // edges, and the area is computed from latitude and longitude.
            if (dlgOpcoes.ModoSgl)
            {
                // SIGEF/INCRA — usa os segmentos do grid (distância/azimute já calculados)
                // e converte as coordenadas UTM para Lat/Lon.
                foreach (var s in _segmentos)
                {
                    var (la, lo) = ObterLatLon(s.VerticeInicio, zona, hemisfS);
                    segs.Add(new TabelaCoordenadasService.SegmentoTabela
                    {
                        CodigoInicio = s.VerticeInicioCodigo.ToUpperInvariant(),
                        CodigoFim    = s.VerticeFimCodigo.ToUpperInvariant(),
                        Este         = s.VerticeInicio.Este,
                        Norte        = s.VerticeInicio.Norte,
                        Latitude     = la,
                        Longitude    = lo,
                        AzimuteDeg   = s.AzimuteDeg,
                        Distancia    = s.Distancia,
                        Confrontante = s.Confrontante,
                    });
                }
                distTotal = _segmentos.Sum(s => s.Distancia);

                try
                {
                    var verticesLatLon = _vertices.Select(v =>
                    {
                        var (la, lo) = ObterLatLon(v, zona, hemisfS);
                        return new VerticeGleba { Latitude = la, Longitude = lo, Altitude = v.Altitude };
                    }).ToList();
                    // The area is built from geographic coordinates only, as new vertices without
                    // UTM values. On failure it stays 0.
                    areaM2 = MemorialDescritivoService.CalcularAreaSgl(verticesLatLon, 0, true, 3, 2, false);
                }
                catch { }
            }
            else
            {
                // Demais modos — calcula azimute/distância a partir das coordenadas UTM dos vértices.
                for (int i = 0; i < _vertices.Count; i++)
                {
                    // The other modes recompute each edge from the vertices, so a curved edge is
                    // listed by its chord and not its arc length, and the total is the sum of the
                    // chords.
                    int j = (i + 1) % _vertices.Count;
                    var vIni = _vertices[i];
                    var vFim = _vertices[j];

                    var (dist, az) = CivilReader.CalcularSegmentoUtm(vIni.Este, vIni.Norte,
                                                     vFim.Este, vFim.Norte);
                    var (la, lo) = ObterLatLon(vIni, zona, hemisfS);

                    // Neighbour text is taken by index from the grid. A vertex with no matching
                    // row gets an empty name.
                    string conf = i < _segmentos.Count ? _segmentos[i].Confrontante : "";

                    segs.Add(new TabelaCoordenadasService.SegmentoTabela
                    {
                        CodigoInicio = vIni.Codigo.ToUpperInvariant(),
                        CodigoFim    = vFim.Codigo.ToUpperInvariant(),
                        Este         = vIni.Este,
                        Norte        = vIni.Norte,
                        Latitude     = la,
                        Longitude    = lo,
                        AzimuteDeg   = az,
                        Distancia    = dist,
                        Confrontante = conf,
                    });

                    distTotal += dist;
                }

                // This area is read from the parcel in the drawing, not from the stored value, and
                // stays 0 on failure.
                try { areaM2 = CivilReader.LerAreaPerimetroParcela(_parcelIdAtual).areaM2; }
                catch { }
            }

            string nomeImovel = TxtNomeImovel.Text.Trim();

            // Word export and model-space insertion are independent options, and either or both
            // may run with the same rows and totals.
            if (dlgOpcoes.GerarDocx)
            {
                var dlgDocx = new SaveFileDialog
                {
                    Filter   = "Documento Word (*.docx)|*.docx",
                    FileName = "Tabela_" + nomeImovel.Replace(" ", "_") + ".docx",
                };
                try
                {
                    var docAtivo = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (docAtivo != null && !string.IsNullOrWhiteSpace(docAtivo.Name))
                        dlgDocx.InitialDirectory = System.IO.Path.GetDirectoryName(docAtivo.Name);
                }
                catch { }

                if (dlgDocx.ShowDialog() == true)
                {
                    try
                    {
                        TabelaCoordenadasService.GerarDocx(
                            segs, nomeImovel, areaM2, distTotal,
                            dlgOpcoes.AzimutComSegundos,
                            dlgOpcoes.CasasDecimaisDist,
                            dlgOpcoes.CasasDecimaisCoord,
                            dlgOpcoes.UsarUtm,
                            dlgOpcoes.AreaEmHectares,
                            dlgDocx.FileName);

                        ArquivoHelper.AbrirArquivo(dlgDocx.FileName);
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.MessageBox.Show("Erro ao gerar tabela:\n\n" + ex.Message, "Erro",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }

            if (dlgOpcoes.GerarModel)
            {
                try
                {
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

                    // As with the parcel pick, the window is hidden during the point prompt and
                    // shown again afterwards. A cancelled prompt inserts nothing.
                    Hide();
                    var ptOpts = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                        "\nClique no ponto de inserção da tabela: ");
                    var ptRes = ed.GetPoint(ptOpts);
                    Show();
                    Activate();

                    if (ptRes.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        TabelaCoordenadasService.InserirNoModel(
                            segs, nomeImovel, areaM2, distTotal,
                            dlgOpcoes.AzimutComSegundos,
                            dlgOpcoes.CasasDecimaisDist,
                            dlgOpcoes.CasasDecimaisCoord,
                            dlgOpcoes.UsarUtm,
                            dlgOpcoes.AreaEmHectares,
                            dlgOpcoes.AlturaTexto,
                            ptRes.Value);

                        ed.WriteMessage("\nTabela inserida no Model.\n");
                    }
                }
                catch (System.Exception ex)
                {
                    Show();
                    System.Windows.MessageBox.Show("Erro ao inserir tabela no Model:\n\n" + ex.Message, "Erro",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private async void BtnLogout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                "Deseja sair da sua conta?\n\nVocê precisará fazer login novamente para usar o plugin.",
                "Sair da conta", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                // Logout runs off the UI thread. The window closes whether or not the server call
                // succeeded, and closing saves the current lot.
                bool logoutOk = await Task.Run(() => LicenseService.LogoutAsync());
                if (!logoutOk)
                    System.Windows.MessageBox.Show("Sessão encerrada localmente, mas não foi possível encerrar no servidor.\nSe necessário, faça logout pelo site.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
            }
        }

        private void BtnFechar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }

}
