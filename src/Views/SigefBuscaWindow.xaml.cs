/*
 * Lets the user define a latitude/longitude search box, either from the property's vertices plus a
 * margin in metres or from a rectangle picked in the drawing, and then query certified parcels for
 * one state inside that box. The box lives in four shared fields plus two flags (box set, box
 * picked as a rectangle, which a search then keeps); every path that sets
 * them also infers the state and refreshes the on-screen summary. A search fills an observable
 * collection bound to the grid, and the three action buttons work on its checked rows. They
 * download each parcel's files and import them, draw the parcel outlines as closed polylines in
 * the current space, or save bare neighbour records against the property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.EditorInput;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class SigefBuscaWindow : Window
    {
        /// <summary>
        /// Property that neighbours are attached to. It may be null, and then only new-property
        /// import and drawing are possible.
        /// </summary>
        private readonly Imovel _imovel;
        /// <summary>
        /// Supplies the central meridian and hemisphere used for every UTM conversion in this
        /// window. When null, conversions fall back to defaults or to values derived from the box.
        /// </summary>
        private readonly Gleba _gleba;
        /// <summary>
        /// Source vertices for the automatic box. Two or more are required before the box is
        /// computed from them.
        /// </summary>
        private readonly List<VerticeGleba> _vertices;
        /// <summary>
        /// Bound to the grid once in the constructor, so Clear and Add on it show up directly in
        /// the table. Each row's Selecionada is toggled by the checkbox column.
        /// </summary>
        private readonly ObservableCollection<SigefParcela> _resultados = new ObservableCollection<SigefParcela>();

        // Bbox calculado
        private double _bboxWest, _bboxSouth, _bboxEast, _bboxNorth;
        /// <summary>
        /// Gates searching. Set only after a box has been computed from vertices or picked on
        /// screen.
        /// </summary>
        private bool _bboxDefinido;
        private bool _bboxDoRetangulo;

        /// <summary>
        /// The state list shows each entry as upper-case code, an em dash, then the name.
        /// SelecionarUf matches on that prefix and ObterUfSelecionada reads its first two
        /// characters, so state codes must be two letters.
        /// </summary>
        public SigefBuscaWindow(Imovel imovel, Gleba gleba, List<VerticeGleba> vertices)
        {
            InitializeComponent();
            _imovel = imovel;
            _gleba = gleba;
            _vertices = vertices;

            DgResultados.ItemsSource = _resultados;

            // Popula UFs
            CmbUf.ItemsSource = SigefSearchService.ListaUfs
                .Select(u => u.Item1.ToUpper() + " — " + u.Item2)
                .ToList();

            // Inicializa imóvel sem vértices = usar retângulo
            if (_vertices != null && _vertices.Count >= 2)
            {
                // Computing the box here also preselects the inferred state, so a search can run
                // with no further input.
                CalcularBboxDosVertices();
            }
            else
            {
                // The margin box is hidden because only the vertex-based box uses the margin; a
                // picked rectangle is taken as drawn.
                TxtBboxInfo.Text = "Sem vértices. Use \"Selecionar Retângulo no Desenho\" para definir a área.";
                TxtLblMargem.Visibility = Visibility.Collapsed;
                TxtMargem.Visibility = Visibility.Collapsed;
            }
        }

        // ══════════════════════════════════════════════════════════════
        // BBOX COM MARGEM
        // ══════════════════════════════════════════════════════════════

        private void CalcularBboxDosVertices()
        {
            // Fewer than two usable points leave the previous box and flag untouched.
            if (_vertices == null || _vertices.Count < 2) return;

            // Converte UTM → lat/lon se necessário
            var pontosLatLon = new List<(double lat, double lon)>();

            // If any easting exceeds 10000, all vertices are read as UTM metres. Otherwise each is
            // read as geographic degrees.
            if (_vertices.Any(v => v.Este > 10000) && _gleba != null)
            {
                int zona = CoordConverter.ZonaDeMeridianoCentral(_gleba.MeridianoCentral);
                // A missing hemisphere counts as south.
                bool sul = _gleba.Hemisferio?.Contains("Sul", StringComparison.OrdinalIgnoreCase) ?? true;

                foreach (var v in _vertices)
                {
                    var (lat, lon) = CoordConverter.UtmParaLatLon(v.Este, v.Norte, zona, sul);
                    pontosLatLon.Add((lat, lon));
                }
            }
            else
            {
                foreach (var v in _vertices)
                {
                    // Stored latitude/longitude win when both are nonzero. Otherwise Norte/Este
                    // are taken as already being latitude/longitude in degrees. Vertices with both
                    // pairs zero are dropped.
                    if (v.Latitude != 0 && v.Longitude != 0)
                        pontosLatLon.Add((v.Latitude, v.Longitude));
                    else if (v.Este != 0 && v.Norte != 0)
                        pontosLatLon.Add((v.Norte, v.Este)); // graus decimais
                }
            }

            if (pontosLatLon.Count < 2) return;

            double minLat = pontosLatLon.Min(p => p.lat);
            double maxLat = pontosLatLon.Max(p => p.lat);
            double minLon = pontosLatLon.Min(p => p.lon);
            double maxLon = pontosLatLon.Max(p => p.lon);

            // Margem em metros → graus
            double metrosParaMargem;
            // The margin is parsed with invariant culture, with a comma read as the decimal
            // separator. Any unparsable text falls back to 500 m.
            if (!double.TryParse(TxtMargem.Text.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out metrosParaMargem))
                metrosParaMargem = 500;

            // Roughly metres per degree of latitude. For 500 m the margin is about 0.00449°, and
            // the same degree value is added on all four sides, longitude included.
            double margemLat = metrosParaMargem / 111_320.0;

            _bboxWest = minLon - margemLat;
            _bboxSouth = minLat - margemLat;
            _bboxEast = maxLon + margemLat;
            _bboxNorth = maxLat + margemLat;
            _bboxDefinido = true;

            // Infereir UF
            string uf = SigefSearchService.InferirUf((minLat + maxLat) / 2, (minLon + maxLon) / 2);
            // Overwrites the state picked in the combo whenever a matching item exists. If none
            // matches, the current selection stays.
            SelecionarUf(uf);

            AtualizarInfoBbox();
        }

        private void SelecionarUf(string uf)
        {
            // The trailing em dash keeps the match to the code prefix, so a name that begins with
            // the same letters is not matched by mistake.
            var alvo = uf.ToUpper() + " —";
            for (int i = 0; i < CmbUf.Items.Count; i++)
            {
                var item = CmbUf.Items[i] as string;
                if (item != null && item.StartsWith(alvo, StringComparison.OrdinalIgnoreCase))
                {
                    CmbUf.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the lower-case two-letter code of the chosen item, or an empty string when
        /// nothing is selected.
        /// </summary>
        private string ObterUfSelecionada()
        {
            var item = CmbUf.SelectedItem as string;
            if (item != null && item.Length >= 2)
                return item.Substring(0, 2).ToLowerInvariant();
            return "";
        }

        private void AtualizarInfoBbox()
        {
            if (!_bboxDefinido)
            {
                TxtBboxInfo.Text = "Nenhuma área de busca definida.";
                return;
            }
            // Invariant culture keeps a dot as the decimal separator regardless of the machine
            // locale.
            TxtBboxInfo.Text = string.Format(CultureInfo.InvariantCulture,
                "Bbox: Lat {0:F5}° a {1:F5}° | Lon {2:F5}° a {3:F5}°",
                _bboxSouth, _bboxNorth, _bboxWest, _bboxEast);
        }

        // ══════════════════════════════════════════════════════════════
        // SELECIONAR RETÂNGULO
        // ══════════════════════════════════════════════════════════════

        private void BtnSelecionarRetangulo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window is hidden so the user can click in the drawing. The finally block
                // shows and activates it again on every exit, including cancelled prompts and
                // errors.
                this.Hide();

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active drawing the method returns before any prompt, and the box stays
                // unchanged.
                if (doc == null)
                {
                    MessageBox.Show("Nenhum documento ativo no Civil 3D.",
                        "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.Show();
                    return;
                }

                var ed = doc.Editor;
                using (doc.LockDocument())
                {
                    var p1Res = ed.GetPoint(new PromptPointOptions("\nPrimeiro canto da área de busca: "));
                    // Escape or any non-OK status abandons the pick and keeps the previous box.
                    if (p1Res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { this.Show(); return; }

                    var p2Res = ed.GetCorner(new PromptCornerOptions("\nCanto oposto: ", p1Res.Value));
                    if (p2Res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { this.Show(); return; }

                    // Normalising the two corners lets the user drag in any direction. Picking NE
                    // then SW gives the same box as SW then NE.
                    double x1 = Math.Min(p1Res.Value.X, p2Res.Value.X);
                    double x2 = Math.Max(p1Res.Value.X, p2Res.Value.X);
                    double y1 = Math.Min(p1Res.Value.Y, p2Res.Value.Y);
                    double y2 = Math.Max(p1Res.Value.Y, p2Res.Value.Y);

                    // Zona UTM da gleba (padrão 23 Sul)
                    int zona = 23; bool sul = true;
                    if (_gleba != null)
                    {
                        zona = CoordConverter.ZonaDeMeridianoCentral(_gleba.MeridianoCentral);
                        sul = _gleba.Hemisferio?.Contains("Sul", StringComparison.OrdinalIgnoreCase) ?? true;
                    }

                    // Only the SW and NE corners are projected. Min/max is taken again so the box
                    // stays ordered after conversion.
                    var (latSW, lonW) = CoordConverter.UtmParaLatLon(x1, y1, zona, sul);
                    var (latNE, lonE) = CoordConverter.UtmParaLatLon(x2, y2, zona, sul);

                    _bboxWest = Math.Min(lonW, lonE);
                    _bboxSouth = Math.Min(latSW, latNE);
                    _bboxEast = Math.Max(lonW, lonE);
                    _bboxNorth = Math.Max(latSW, latNE);
                    _bboxDefinido = true;
                    _bboxDoRetangulo = true;

                    // Infereir UF
                    string uf = SigefSearchService.InferirUf(
                        (_bboxSouth + _bboxNorth) / 2, (_bboxWest + _bboxEast) / 2);
                    SelecionarUf(uf);

                    AtualizarInfoBbox();
                    ed.WriteMessage($"\nÁrea selecionada: " +
                        $"{_bboxSouth:F5} a {_bboxNorth:F5} lat, " +
                        $"{_bboxWest:F5} a {_bboxEast:F5} lon");
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Erro ao selecionar retângulo: {ex.Message}",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Show();
                this.Activate();
            }
        }

        // ══════════════════════════════════════════════════════════════
        // BUSCAR SIGEF
        // ══════════════════════════════════════════════════════════════

        private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            // Both the vertex path and the rectangle path set the flag, so this only triggers when
            // neither has run.
            if (!_bboxDefinido)
            {
                MessageBox.Show(
                    "Defina uma área de busca primeiro.\n\n" +
                    "Se a gleba tiver vértices, o bbox é calculado automaticamente.\n" +
                    "Caso contrário, use \"Selecionar Retângulo no Desenho\".",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Recalcula bbox com margem atual (se tiver vértices)
            if (_vertices != null && _vertices.Count >= 2 && !_bboxDoRetangulo)
                CalcularBboxDosVertices();

            string uf = ObterUfSelecionada();
            if (string.IsNullOrEmpty(uf))
            {
                MessageBox.Show("Selecione um estado (UF).", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button stops overlapping searches from clearing and refilling the same
            // collection at once. The finally block always enables it again.
            BtnBuscar.IsEnabled = false;
            PainelProgress.Visibility = Visibility.Visible;
            TxtStatus.Text = $"Buscando parcelas certificadas em {uf.ToUpper()}...";
            _resultados.Clear();
            TxtResultCount.Text = "";

            try
            {
                // The query runs on a pool thread to keep the window responsive. After the await,
                // execution is back on the UI thread, which lets the bound collection be changed
                // safely.
                var parcelas = await System.Threading.Tasks.Task.Run(() =>
                    SigefSearchService.BuscarPorBbox(_bboxWest, _bboxSouth, _bboxEast, _bboxNorth, uf));

                foreach (var b in parcelas)
                    _resultados.Add(b);

                TxtResultCount.Text = parcelas.Count == 0
                    ? "Nenhuma parcela encontrada na região."
                    : $"{parcelas.Count} parcela(s) encontrada(s).";
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                TxtResultCount.Text = "Timeout — servidor do INCRA não respondeu. Tente novamente.";
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                TxtResultCount.Text = $"Erro de conexão: {httpEx.Message}";
                MessageBox.Show(
                    "Não foi possível conectar ao servidor do INCRA.\n\n" +
                    "O Acervo Fundiário pode estar em manutenção ou indisponível.\n" +
                    "Tente novamente em alguns minutos.",
                    "SIGEF — Erro de Conexão", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (System.Exception ex)
            {
                TxtResultCount.Text = $"Erro: {ex.Message}";
            }
            finally
            {
                BtnBuscar.IsEnabled = true;
                PainelProgress.Visibility = Visibility.Collapsed;
            }

        }

        // ══════════════════════════════════════════════════════════════
        // AÇÕES SOBRE RESULTADOS
        // ══════════════════════════════════════════════════════════════

        private async void BtnBaixarSigef_Click(object sender, RoutedEventArgs e)
        {
            // Only checked rows with a parcel code can be downloaded, because the code is the
            // download key.
            var selecionadas = _resultados.Where(p => p.Selecionada && !string.IsNullOrEmpty(p.ParcelaCodigo)).ToList();
            if (selecionadas.Count == 0)
            {
                MessageBox.Show("Selecione pelo menos uma parcela.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Verifica login
            if (!SigefDownloadService.EstaLogado)
            {
                var login = new SigefLoginWindow();
                if (login.ShowDialog() != true) return;
            }

            // Pergunta modo
            string modo = "novo";
            // Without a current property there is nothing to attach a neighbour to, so the mode is
            // always a new property. Yes maps to new, No to neighbour, and Cancel aborts.
            if (_imovel != null)
            {
                var resp = MessageBox.Show(
                    "Como importar os dados?\n\nSIM = Criar como novo imóvel\nNÃO = Importar como confrontante do imóvel atual",
                    "Modo de importação", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (resp == MessageBoxResult.Cancel) return;
                modo = resp == MessageBoxResult.Yes ? "novo" : "confrontante";
            }

            PainelProgress.Visibility = Visibility.Visible;
            TxtStatus.Text = "Baixando dados do SIGEF...";
            int sucesso = 0, falhas = 0;

            foreach (var parcela in selecionadas)
            {
                // The counter shows the position of the parcel now running. With one success and
                // one failure so far it shows 3 of N.
                TxtStatus.Text = $"Baixando {parcela.NomeArea}... ({sucesso + falhas + 1}/{selecionadas.Count})";

                try
                {
                    // Baixa os 3 CSVs
                    var resultado = await SigefDownloadService.BaixarArquivos(parcela.ParcelaCodigo);
                    // A download that reports failure is counted silently, with no message; only
                    // exceptions raise a dialog.
                    if (!resultado.Sucesso)
                    {
                        falhas++;
                        continue;
                    }

                    // Lê os CSVs
                    var dados = CsvSigefImportService.Ler(resultado.CaminhoVertice, resultado.CaminhoLimite, resultado.CaminhoMemorial);

                    // Each parcel is imported in the mode chosen once before the loop.
                    if (modo == "novo")
                    {
                        // CRIAR COMO NOVO IMÓVEL
                        TxtStatus.Text = $"Importando {parcela.NomeArea} no Civil 3D...";
                        OdsImportCivilService.Importar(dados, false);
                    }
                    else
                    {
                        // IMPORTAR COMO CONFRONTANTE
                        var confr = new Confrontante
                        {
                            ImovelId = _imovel.Id,
                            NomeImovel = !string.IsNullOrEmpty(dados.Imovel.NomeImovel) ? dados.Imovel.NomeImovel : parcela.NomeArea,
                            NumeroRegistro = dados.Imovel.NumeroDocumento,
                            CnsCartorio = dados.Imovel.CnsCartorio,
                            CodigoSigef = parcela.ParcelaCodigo,
                        };
                        // The neighbour record is saved before points and polylines are created.
                        // If a later step throws, the record stays saved but the parcel is still
                        // counted as a failure.
                        DatabaseService.SalvarConfrontante(confr);

                        // Cria CogoPoints dos vértices
                        TxtStatus.Text = $"Criando CogoPoints de {parcela.NomeArea}...";
                        // Each plot's vertices become COGO points grouped under the neighbour's
                        // name. Vertices without a code are skipped, and a plot with none adds
                        // nothing.
                        foreach (var (gleba, verts) in dados.Glebas)
                        {
                            var pontos = verts
                                .Where(v => !string.IsNullOrWhiteSpace(v.Codigo))
                                .Select(v => new PontosImportService.PontoImport(
                                    v.Codigo, v.Este, v.Norte, v.Altitude,
                                    v.SigmaE, v.SigmaN, v.SigmaH, "", v.Metodo))
                                .ToList();

                            if (pontos.Count > 0)
                                PontosImportService.ImportarPontos(pontos, confr.NomeImovel);
                        }

                        // Cria polyline da parcela em layer INCRA
                        CsvSigefImportWindow.CriarPolylinesSigefStatic(dados);
                    }

                    // Reached only when download, reading and the chosen import all finish without
                    // throwing.
                    sucesso++;
                }
                catch (Exception ex)
                {
                    // A per-parcel catch lets the remaining selected parcels still run after one
                    // fails.
                    falhas++;
                    MessageBox.Show($"Erro ao processar {parcela.NomeArea}:\n{ex.Message}",
                        "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // The progress panel is hidden only after every parcel has been tried; the summary
            // then gives both counts.
            PainelProgress.Visibility = Visibility.Collapsed;
            MessageBox.Show(
                $"Download concluído!\n\nParcelas importadas: {sucesso}\nFalhas: {falhas}",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnDesenhar_Click(object sender, RoutedEventArgs e)
        {
            // Rows with fewer than three vertices cannot form a closed outline, so they are left
            // out silently.
            var selecionadas = _resultados.Where(p => p.Selecionada && p.Vertices.Count >= 3).ToList();
            if (selecionadas.Count == 0)
            {
                MessageBox.Show("Selecione pelo menos uma parcela com geometria.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Outlines are projected into the property's zone so they line up with its drawing.
            // Without a property, the zone comes from the box centre.
            int zona = 23; bool sul = true;
            if (_gleba != null)
            {
                zona = CoordConverter.ZonaDeMeridianoCentral(_gleba.MeridianoCentral);
                sul = _gleba.Hemisferio?.Contains("Sul", StringComparison.OrdinalIgnoreCase) ?? true;
            }
            else
            {
                // The zone is derived from the box centre longitude. A centre at −45° gives
                // (−45+183)/6 = 23. It is clamped to the valid 1–60 range, and south is chosen for
                // a negative centre latitude.
                zona = (int)(((_bboxWest + _bboxEast) / 2 + 183) / 6);
                zona = Math.Max(1, Math.Min(60, zona));
                sul = (_bboxSouth + _bboxNorth) / 2 < 0;
            }

            int count = 0;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active drawing the method returns quietly and no summary is shown.
                if (doc == null) return;

                // The document lock is needed to write to the drawing from this window. Disposing
                // the transaction without Commit discards every change made so far.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(
                        doc.Database.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                    // The layer is created once, in colour index 4, and reused on later runs. The
                    // table is upgraded to write only when a new record must be added.
                    if (!lt.Has("SIGEF_VIZINHOS"))
                    {
                        lt.UpgradeOpen();
                        var newLayer = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord
                        {
                            Name  = "SIGEF_VIZINHOS",
                            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 4), // ciano
                        };
                        lt.Add(newLayer);
                        tr.AddNewlyCreatedDBObject(newLayer, true);
                    }

                    // Entities go into the active space, which may be a layout rather than model
                    // space.
                    var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                        doc.Database.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                    foreach (var parcela in selecionadas)
                    {
                        var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                        for (int i = 0; i < parcela.Vertices.Count; i++)
                        {
                            // Parcel vertices are latitude/longitude pairs, converted to UTM
                            // metres for the polyline.
                            var (latV, lonV) = parcela.Vertices[i];
                            var (utmX, utmY) = CoordConverter.LatLonParaUtm(latV, lonV, zona, sul);
                            pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(utmX, utmY), 0, 0, 0);
                        }
                        // Closing the polyline joins the last vertex back to the first, so the
                        // vertex list need not repeat the start point.
                        pl.Closed = true;
                        pl.Layer  = "SIGEF_VIZINHOS";
                        ms.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        count++;
                    }

                    tr.Commit();
                    doc.Editor.WriteMessage($"\n{count} parcela(s) SIGEF desenhada(s) na layer SIGEF_VIZINHOS.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao desenhar: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here prevents the success dialog after an error.
                return;
            }
            MessageBox.Show($"{count} parcela(s) desenhada(s) na layer \"SIGEF_VIZINHOS\".", "SIGEF",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Creates neighbour records from the search rows alone, with no download, so only the name
        /// and parcel code are filled in.
        /// </summary>
        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (_imovel == null)
            {
                MessageBox.Show("Nenhum imóvel selecionado na MainWindow.\nSelecione um imóvel antes de importar confrontantes.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unlike downloading, this does not require a parcel code, so a row with an empty code
            // is saved as well.
            var selecionadas = _resultados.Where(p => p.Selecionada).ToList();
            if (selecionadas.Count == 0)
            {
                MessageBox.Show("Selecione pelo menos uma parcela.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int importadas = 0;
            foreach (var parcela in selecionadas)
            {
                // A blank area name is replaced by "Parcela " followed by the parcel code.
                var confr = new Confrontante
                {
                    ImovelId         = _imovel.Id,
                    NomeImovel       = string.IsNullOrWhiteSpace(parcela.NomeArea)
                                       ? "Parcela " + parcela.ParcelaCodigo
                                       : parcela.NomeArea,
                    CodigoSigef      = parcela.ParcelaCodigo
                };
                DatabaseService.SalvarConfrontante(confr);
                importadas++;
            }

            MessageBox.Show(
                importadas + " confrontante(s) importado(s) para o imóvel \"" + _imovel.NomeImovel + "\".",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
