/*
 * Lets the user choose a parcel, load its corner vertices into an editable grid, fill new names
 * down from one row and then apply the renaming. All parcels are read once, in the constructor,
 * into _todasParcelas. The style combo narrows that list into _parcelas, which feeds the parcel
 * combo. Changing the parcel empties the grid, so vertices must be loaded again before filling or
 * confirming. Loading, sequential filling, name parsing and the renaming itself are handed to
 * RenomearService, and every step reports through Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class RenomearVerticesWindow : Window
    {
        /// <summary>
        /// Every parcel read at startup, sorted by name; it is never reread while the window is
        /// open, so filters and drawing picks all search this list.
        /// </summary>
        private List<ParcelItem> _todasParcelas = new List<ParcelItem>();
        private List<ParcelItem> _parcelas = new List<ParcelItem>();
        /// <summary>
        /// One instance, bound once in the constructor, so reloads clear and refill it instead of
        /// replacing it.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<VerticeRenomeado> _vertices
            = new System.Collections.ObjectModel.ObservableCollection<VerticeRenomeado>();

        public RenomearVerticesWindow()
        {
            InitializeComponent();
            GridVertices.ItemsSource = _vertices;
            CarregarParcelas();
        }

        private void CarregarParcelas()
        {
            try
            {
                _todasParcelas = CivilReader.ListarParcelsComEstilo()
                    .Select(p => new ParcelItem { Id = p.Id, Nome = p.Nome, Handle = p.Handle, Estilo = p.Estilo })
                    .OrderBy(p => p.Nome)
                    .ToList();

                var estilos = _todasParcelas
                    .Select(p => string.IsNullOrWhiteSpace(p.Estilo) ? "(sem estilo)" : p.Estilo)
                    .Distinct()
                    .OrderBy(e => e)
                    .ToList();
                estilos.Insert(0, "Todos");
                CmbFiltroEstilo.ItemsSource = estilos;
                // Selecting index 0 raises SelectionChanged, which already runs the filter; the
                // direct call below yields the same list, so running it twice does no harm.
                CmbFiltroEstilo.SelectedIndex = 0;

                AplicarFiltroParcelas();

                Log(_todasParcelas.Count > 0
                    ? $"{_todasParcelas.Count} parcela(s) encontrada(s)."
                    : "Nenhuma parcela encontrada no desenho.");
            }
            catch (Exception ex)
            {
                // A failed read leaves _todasParcelas empty, so the window stays open with nothing
                // to pick and only this log line.
                Log("ERRO ao carregar parcelas: " + ex.Message);
            }
        }

        private void AplicarFiltroParcelas()
        {
            var filtro = CmbFiltroEstilo?.SelectedItem as string;
            if (string.IsNullOrEmpty(filtro) || filtro == "Todos")
                _parcelas = _todasParcelas;
            else if (filtro == "(sem estilo)")
                _parcelas = _todasParcelas.Where(p => string.IsNullOrWhiteSpace(p.Estilo)).ToList();
            else
                _parcelas = _todasParcelas.Where(p => p.Estilo == filtro).ToList();

            // Rebinding can change the parcel selection, and any SelectionChanged this raises
            // clears the loaded vertices.
            CmbParcels.ItemsSource = _parcelas;
        }

        private void CmbFiltroEstilo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => AplicarFiltroParcelas();

        private void CmbParcels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing keeps the grid from showing, or later renaming, vertices of a parcel other
            // than the one now selected.
            _vertices.Clear();
            Log("Parcela alterada. Clique em 'Carregar Vértices'.");
        }

        private void BtnSelecionarParcela_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument.Editor;

                // The window is hidden so the drawing can take the click; it is shown and
                // activated again as soon as GetEntity returns, whatever the result.
                Hide();
                var peo = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    "\nClique na parcela (ESC para cancelar): ");
                // AutoCAD requires the reject message to be set before AddAllowedClass; passing
                // true accepts only the exact Parcel class.
                peo.SetRejectMessage("\nObjeto não é uma parcela.");
                peo.AddAllowedClass(typeof(Parcel), true);

                var res = ed.GetEntity(peo);
                Show(); Activate();

                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    return;

                // The pick is matched by ObjectId against the full startup list, not the filtered
                // one, so a parcel hidden by the style filter is still found.
                var selecionada = _todasParcelas.FirstOrDefault(p => p.Id == res.ObjectId);
                if (selecionada == null)
                {
                    System.Windows.MessageBox.Show("Parcela não encontrada na lista.", "SIGEF",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                if (!_parcelas.Contains(selecionada))
                    CmbFiltroEstilo.SelectedIndex = 0;
                CmbParcels.SelectedItem = selecionada;
            }
            catch (Exception ex)
            {
                // The window may already be hidden when the exception is thrown, so it is restored
                // before the error is shown.
                Show(); Activate();
                System.Windows.MessageBox.Show("Erro: " + ex.Message, "SIGEF",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnCarregar_Click(object sender, RoutedEventArgs e)
        {
            var parcela = CmbParcels.SelectedItem as ParcelItem;
            if (parcela == null)
            {
                Log("Selecione uma parcela primeiro.");
                return;
            }

            try
            {
                // Log is passed as the service's progress callback. The grid is cleared only after
                // loading returns, so a thrown error leaves the previous rows in place.
                var vertices = RenomearService.CarregarVerticesDaParcel(parcela.Id, Log);
                _vertices.Clear();
                foreach (var v in vertices)
                    _vertices.Add(v);

                // On an empty result FirstOrDefault yields null, and the message then shows a
                // blank name.
                Log($"{_vertices.Count} vértice(s) carregado(s). " +
                    $"1º vértice: {_vertices.FirstOrDefault()?.NomeAtual} " +
                    $"(mais ao Norte).");
            }
            catch (Exception ex)
            {
                Log("ERRO ao carregar vértices: " + ex.Message);
            }
        }

        // ── Checkbox linked — aplica o estado do clicado a todos os selecionados ──
        private void ChkRenomear_Click(object sender, RoutedEventArgs e)
        {
            var chk = sender as CheckBox;
            if (chk == null) return;
            var vert = chk.DataContext as VerticeRenomeado;
            if (vert == null) return;

            // Click fires after the box has toggled and the binding has written Renomear, so this
            // already holds the new state. For example, with three rows selected, ticking one of
            // them ticks all three.
            bool novoEstado = vert.Renomear;
            foreach (var item in GridVertices.SelectedItems.OfType<VerticeRenomeado>())
                item.Renomear = novoEstado;
        }

        // ── Preencher Abaixo ──────────────────────────────────────────────────
        private void BtnPreencherAbaixo_Click(object sender, RoutedEventArgs e)
        {
            // Ends any cell edit in progress so that a name just typed reaches the bound row
            // before it is read.
            GridVertices.CommitEdit(DataGridEditingUnit.Cell, true);

            var sel = GridVertices.SelectedItem as VerticeRenomeado;
            if (sel == null)
            {
                Log("Selecione uma linha para iniciar o preenchimento.");
                return;
            }
            if (string.IsNullOrWhiteSpace(sel.NomeNovo))
            {
                Log("Digite o Nome Novo na linha selecionada antes de preencher.");
                return;
            }

            // The parse only rejects malformed text before any row changes; a null credential
            // marks failure.
            var (cred, tipo, num) = RenomearService.ParsearNome(sel.NomeNovo);
            if (cred == null)
            {
                Log("Nome inválido. Use o formato: CREDENCIAL-TIPO-NÚMERO (ex: ABCD-P-0001).");
                return;
            }

            // The service gets the whole collection and the starting row; the count it returns is
            // only reported.
            int alterados = RenomearService.PreencherAbaixo(_vertices, sel);
            Log($"{alterados} linha(s) preenchida(s) a partir de '{sel.NomeNovo}'.");
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            GridVertices.CommitEdit(DataGridEditingUnit.Cell, true);

            var selecionados = _vertices.Where(v => v.Renomear).ToList();
            if (selecionados.Count == 0)
            {
                Log("Nenhum vértice marcado para renomear.");
                return;
            }

            // One marked row without a new name blocks the whole operation, so no partial rename
            // starts.
            var invalidos = selecionados.Where(v => string.IsNullOrWhiteSpace(v.NomeNovo)).ToList();
            if (invalidos.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    $"{invalidos.Count} vértice(s) marcado(s) sem Nome Novo preenchido.\n" +
                    "Preencha todos os nomes antes de confirmar.",
                    "SIGEF", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(
                $"Renomear {selecionados.Count} CogoPoint(s) no Civil 3D?\n\n" +
                $"Essa ação não pode ser desfeita.",
                "Confirmar Renomeação",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            try
            {
                // The whole collection is passed, not just the marked rows; the result holds
                // success and failure counts plus the first failure's text.
                var (ok, erro, primeiroErro) = RenomearService.AplicarRenomeacao(_vertices);
                Log($"Concluído: {ok} renomeado(s), {erro} falha(s).");
                if (!string.IsNullOrEmpty(primeiroErro))
                    Log($"Primeiro erro: {primeiroErro}");

                System.Windows.MessageBox.Show(
                    erro == 0
                        ? $"{ok} ponto(s) renomeado(s) com sucesso!"
                        : $"{ok} renomeado(s), {erro} falha(s).\n\nPrimeiro erro: {primeiroErro}\n\nVerifique o log.",
                    "SIGEF", System.Windows.MessageBoxButton.OK,
                    erro == 0 ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // An exception here is only logged; no message box is shown.
                Log("ERRO na renomeação: " + ex.Message);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();

        private void Log(string msg)
        {
            // Each entry is stamped with local time as HH:mm:ss; the service also writes here
            // through the callback passed when vertices are loaded.
            TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            TxtLog.ScrollToEnd();
        }
    }
}
