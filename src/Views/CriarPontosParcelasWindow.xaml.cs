/*
 * Lists every Civil 3D site's parcels and creates survey points at the corners of the parcels the
 * user chooses. The constructor loads all parcels once into `_parcelasTodas`, sorted naturally by
 * site and parcel name. The block combo then rebuilds `_parcelas`, the grid's source, from that
 * master list. The selection buttons and the drawing pick loop set `Selecionada` and `Ordem` on
 * those shared view models. Creation reads only the rows currently shown, asks the service for
 * ordered vertices per parcel, then makes one `CriarPontos` call over all groups and reports its
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Views
{
    public partial class CriarPontosParcelasWindow : Window
    {
        /// <summary>
        /// Holds the same instances as `_parcelasTodas`, so selection flags set on a row survive a
        /// filter change. Rows hidden by the current filter are ignored by every button.
        /// </summary>
        private readonly ObservableCollection<ParcelaSelecaoViewModel> _parcelas = new ObservableCollection<ParcelaSelecaoViewModel>();
        private readonly List<ParcelaSelecaoViewModel> _parcelasTodas = new List<ParcelaSelecaoViewModel>();
        /// <summary>
        /// Sentinel first combo entry meaning "no filter". The filter compares against it by value.
        /// </summary>
        private const string QuadraTodas = "(Todas as quadras)";

        /// <summary>
        /// `ItemsSource` must be set before `CarregarParcelas`, because that method sets
        /// `SelectedIndex = 0`. That fires `CmbQuadra_SelectionChanged`, which fills `_parcelas`
        /// for the grid.
        /// </summary>
        public CriarPontosParcelasWindow()
        {
            InitializeComponent();
            GridParcelas.ItemsSource = _parcelas;
            CarregarParcelas();
        }

        private void CarregarParcelas()
        {
            try
            {
                // Raw per-site data is gathered inside the lock and transaction. The view models
                // are built after both are released.
                var sitesData = new List<(string SiteName, List<(ObjectId Id, string ParcelName, int NVertices)>)>();

                var doc = Application.DocumentManager.MdiActiveDocument;
                using (doc.LockDocument())
                {
                    var civilDoc = CivilApplication.ActiveDocument;
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId sId in civilDoc.GetSiteIds())
                        {
                            var site = tr.GetObject(sId, OpenMode.ForRead) as Site;
                            if (site == null) continue;

                            var parcelList = new List<(ObjectId, string, int)>();
                            foreach (ObjectId parcelId in site.GetParcelIds())
                            {
                                var parcel = tr.GetObject(parcelId, OpenMode.ForRead) as Parcel;
                                if (parcel == null) continue;

                                // Counts distinct start points of the first loop's segments, with
                                // coordinates truncated to thousandths. For example, (10.0004,
                                // 5.0) and (10.0009, 5.0) both become (10000, 5000) and are
                                // counted once. If any late-bound call throws, the count keeps
                                // what it had reached, possibly 0.
                                int nPts = 0;
                                try
                                {
                                    dynamic dyn = parcel.AcadObject;
                                    if (dyn != null)
                                    {
                                        dynamic coords = dyn.ParcelLoops.Item(0);
                                        var seen = new HashSet<(long, long)>();
                                        foreach (dynamic c in coords)
                                        {
                                            double x = (double)c.StartX;
                                            double y = (double)c.StartY;
                                            if (seen.Add(((long)(x * 1000), (long)(y * 1000))))
                                                nPts++;
                                        }
                                    }
                                }
                                catch { }

                                parcelList.Add((parcelId, parcel.Name ?? "", nPts));
                            }
                            sitesData.Add((site.Name ?? "", parcelList));
                        }
                        // Commits the transaction, even though objects were only opened for
                        // reading.
                        tr.Commit();
                    }
                }

                // Ordenar (natural sort)
                var sitesOrdenados = sitesData
                    .OrderBy(s => s.SiteName, NaturalComparer.Instance)
                    .ToList();

                // Clears the master list first, so a second call would not duplicate rows.
                _parcelasTodas.Clear();
                foreach (var (siteName, parcels) in sitesOrdenados)
                {
                    foreach (var (id, parcelName, nPts) in parcels
                        .OrderBy(p => p.ParcelName, NaturalComparer.Instance)
                        .ToList())
                    {
                        // `Nome` joins site and parcel with a separator. It is the label shown
                        // when all blocks are listed, and it is also used in editor messages.
                        _parcelasTodas.Add(new ParcelaSelecaoViewModel
                        {
                            Id = id,
                            SiteName = siteName,
                            ParcelName = parcelName,
                            Nome = siteName + " › " + parcelName,
                            QtdVertices = nPts,
                        });
                    }
                }

                // Dropdown de quadras
                var sitesUnicos = _parcelasTodas
                    .Select(p => p.SiteName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, NaturalComparer.Instance)
                    .ToList();

                // The sentinel always sits at index 0. Site names that differ only by case
                // collapse into one entry, and the filter then matches all of them.
                var dropdownItems = new List<string> { QuadraTodas };
                dropdownItems.AddRange(sitesUnicos);
                CmbQuadra.ItemsSource = dropdownItems;
                CmbQuadra.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // If loading fails before the combo is filled, the grid stays empty.
                MessageBox.Show($"Erro ao listar parcelas: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CmbQuadra_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Leaves the grid empty when nothing was loaded.
            if (_parcelasTodas.Count == 0) return;

            var filtro = CmbQuadra.SelectedItem as string;
            // A null selection counts as "all blocks".
            bool todas = string.IsNullOrEmpty(filtro) || filtro == QuadraTodas;

            IEnumerable<ParcelaSelecaoViewModel> filtered = todas
                ? _parcelasTodas
                : _parcelasTodas.Where(p => string.Equals(p.SiteName, filtro, StringComparison.OrdinalIgnoreCase));

            _parcelas.Clear();
            foreach (var p in filtered)
            {
                // With the filter on, only the parcel name is shown, since the block is implied.
                // For example, "Q1 › L3" becomes "L3".
                p.NomeExibicao = todas ? p.Nome : p.ParcelName;
                _parcelas.Add(p);
            }
        }

        private void TxtPrefixo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // `TextChanged` can fire while `InitializeComponent` is connecting elements.
            // `TxtPrefixo` is connected before `TxtPreview`, which may still be null at that
            // point.
            if (TxtPreview == null) return;
            var prefix = TxtPrefixo.Text.Trim();
            // Preview only: prefix "P" shows "(P-001, P-002, ...)", and an empty or blank prefix
            // shows nothing.
            TxtPreview.Text = string.IsNullOrEmpty(prefix) ? "" : $"  ({prefix}-001, {prefix}-002, ...)";
        }

        private void BtnSelecionarTodas_Click(object sender, RoutedEventArgs e)
        {
            // Numbers the visible rows 1..n in their current grid order. Rows hidden by the filter
            // keep their previous state.
            int ordem = 1;
            foreach (var p in _parcelas)
            {
                p.Selecionada = true;
                p.Ordem = ordem++;
            }
        }

        private void BtnLimparSelecao_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in _parcelas)
            {
                p.Selecionada = false;
                p.Ordem = 0;
            }
        }

        /// <summary>
        /// Resets the visible rows so that picks define the order from #1.
        /// </summary>
        private void BtnSelecionarNoDesenho_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in _parcelas)
            {
                p.Selecionada = false;
                p.Ordem = 0;
            }

            try
            {
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                // Hidden so the user can click in the drawing. It is shown again on both the
                // normal and the error path.
                this.Hide();
                int ordem = 1;

                while (true)
                {
                    var peo = new PromptEntityOptions($"\nClique na parcela #{ordem} (ESC para encerrar): ");
                    peo.SetRejectMessage("\nObjeto não é uma parcela.");
                    peo.AddAllowedClass(typeof(Parcel), true);
                    // Enter yields a non-OK status, so it ends the loop just as ESC does.
                    peo.AllowNone = true;
                    var res = ed.GetEntity(peo);

                    if (res.Status != PromptStatus.OK) break;

                    // Only parcels in the current filtered list are accepted. A parcel from
                    // another block gets a message, and the prompt repeats for the same number.
                    var p = _parcelas.FirstOrDefault(x => x.Id == res.ObjectId);
                    if (p == null)
                    {
                        ed.WriteMessage("\nParcela não encontrada na lista.");
                        continue;
                    }
                    // A second click on an already chosen parcel does not renumber it, and `ordem`
                    // does not advance.
                    if (p.Selecionada)
                    {
                        ed.WriteMessage($"\nParcela \"{p.Nome}\" já selecionada (#{p.Ordem}).");
                        continue;
                    }

                    p.Selecionada = true;
                    p.Ordem = ordem;
                    ed.WriteMessage($"\n  #{ordem} → {p.Nome}");
                    ordem++;
                }

                this.Show();
                this.Activate();
            }
            catch (System.Exception ex)
            {
                this.Show();
                this.Activate();
                MessageBox.Show("Erro na seleção: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCriarPontos_Click(object sender, RoutedEventArgs e)
        {
            // Parcels picked in the drawing come first by `Ordem`. Rows with `Ordem` 0 go last,
            // keeping grid order because `OrderBy` is stable. For example, A(2), B(0), C(1) gives
            // C, A, B.
            var selected = _parcelas.Where(p => p.Selecionada)
                .OrderBy(p => p.Ordem > 0 ? p.Ordem : int.MaxValue)
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show("Selecione pelo menos uma parcela.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string prefix = TxtPrefixo.Text.Trim();
            if (string.IsNullOrEmpty(prefix))
            {
                MessageBox.Show("Informe o prefixo do nome.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When north–south is checked, no point is asked for and `startPointChoice` stays
            // null. Any other state makes the user click near the first vertex.
            bool norteSul = RbNorte.IsChecked == true;
            Point3d? startPointChoice = null;

            if (!norteSul)
            {
                try
                {
                    var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                    var ppo = new PromptPointOptions("\nClique próximo ao vértice que será o primeiro: ")
                    {
                        AllowNone = true
                    };

                    this.Hide();
                    var ppr = ed.GetPoint(ppo);
                    this.Show();
                    this.Activate();

                    // Esc or Enter at the point prompt cancels the whole creation without a
                    // message.
                    if (ppr.Status != PromptStatus.OK) return;

                    startPointChoice = ppr.Value;
                }
                catch (System.Exception ex)
                {
                    this.Show();
                    MessageBox.Show("Erro ao capturar ponto: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            try
            {
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;

                // Passo 1: extrair vértices de todas as parcelas
                var grupos = new List<(ObjectId parcelId, List<Point3d> vertices)>();
                foreach (var p in selected)
                {
                    // Extraction runs parcel by parcel in the order chosen above. That order
                    // carries into the global numbering of the second step.
                    var vertices = CriarPontosParcelasService.ExtrairVerticesOrdenados(p.Id, norteSul, startPointChoice);
                    ed?.WriteMessage($"\n[TopoSuite] Parcela \"{p.Nome}\": {vertices.Count} vértice(s) detectado(s).");
                    // Parcels with no vertices are dropped here and are reported only in the
                    // editor message.
                    if (vertices.Count > 0)
                        grupos.Add((p.Id, vertices));
                }

                // Stops when no selected parcel returned any vertex.
                if (grupos.Count == 0)
                {
                    MessageBox.Show("Nenhuma parcela retornou vértices.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Passo 2: criar pontos com numeração global
                var (created, skipped, failed) = CriarPontosParcelasService.CriarPontos(grupos, prefix);

                // The parcel count is the number of groups with vertices, which can be smaller
                // than the number selected.
                var msg = $"{created} ponto(s) criado(s) em {grupos.Count} parcela(s).";
                if (skipped > 0) msg += $"\n{skipped} vértice(s) já tinham CogoPoint (ignorados).";
                if (failed > 0) msg += $"\n{failed} erro(s).";

                MessageBox.Show(msg, "Resultado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Erro ao criar pontos:\n\n{ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
