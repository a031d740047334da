/*
 * Edits one land tract in a window. It links the tract to a Civil 3D parcel, shows and edits its
 * boundary vertices in a grid, imports property data, the SIGEF code and owners from the parcel's
 * property sets, and records which owners belong to the tract. The constructor fills the header
 * and restores display settings from PluginSettings. It then loads parcels, owners, stored
 * vertices and column formats in that order. Vertex edits stay in memory until Save, which
 * rewrites all stored vertices of the tract, while settings changes and imports are written to
 * storage at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Civil = Autodesk.Civil.DatabaseServices;
using TopoSuite.Services;
using System.Linq;
using WpfColor = System.Windows.Media.Color;
using System.Collections.Generic;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using TopoSuite.Models;


namespace TopoSuite.Views;

public partial class GlebaDetalheWindow : Window
{
    /// <summary>
    /// The tract being edited. Its fields (CodigoSigef) are changed on this same object and saved
    /// through DatabaseService, so whoever passed it in holds the changed values.
    /// </summary>
    private readonly Gleba _gleba;
    /// <summary>
    /// Bound once to GridVertices in the constructor. Loaders clear and refill it but never replace
    /// it, so the grid binding stays valid.
    /// </summary>
    private readonly ObservableCollection<VerticeGleba> _vertices = new();
    /// <summary>
    /// Plugin settings shared with other windows. Each display change here calls Salvar right away,
    /// so the choice persists even if the window is closed without saving.
    /// </summary>
    private PluginSettings _settings = new();
    /// <summary>
    /// True while the code sets combos and radio buttons itself (in the constructor and inside
    /// RbModo_Checked). This makes the change handlers return before they write half-set values to
    /// the settings.
    /// </summary>
    private bool _inicializando = true;
    /// <summary>
    /// Full, unfiltered parcel list. The style filter takes subsets of it with Where, which keeps
    /// the same ParcelItem objects. Because of that, an item found here by handle or ObjectId can
    /// be checked against the combo's current list.
    /// </summary>
    private List<ParcelItem> _todasParcelas = new();
    /// <summary>
    /// One checkbox row per owner of the property. CarregarProprietarios rebuilds it, and
    /// BtnSalvar_Click reads Selecionado from it to store the tract's owner links.
    /// </summary>
    private List<ProprietarioCheck> _proprietariosCheck = new();
    private bool _falhaLeituraVertices;

    /// <summary>Disparado quando a detecção automática atualiza/cria confrontantes a partir do Civil 3D.</summary>
    public event System.Action? ConfrontantesAtualizados;

    public GlebaDetalheWindow(Gleba gleba)
    {
        InitializeComponent();
        _gleba = gleba;
        // The collection is bound before anything fills it, so later Add calls appear in the grid
        // directly.
        GridVertices.ItemsSource = _vertices;

        TxtNomeGleba.Text = gleba.NomeGleba;
        TxtInfoGleba.Text =
            $"Handle: {gleba.DwgHandle}   |   MC: {gleba.MeridianoCentral}   |   " +
            $"Hemisfério: {gleba.Hemisferio}   |   Lado: {gleba.TipoLado}";

        _settings = PluginSettings.Carregar();
        // The combo index equals the number of decimal places, and Clamp keeps a stored value
        // inside the combo's range. For example, a stored DecCoordenadas of 7 selects index 3, and
        // a negative value selects index 0.
        CmbDecCoord.SelectedIndex = System.Math.Clamp(_settings.DecCoordenadas, 0, 3);
        CmbDecCota.SelectedIndex = System.Math.Clamp(_settings.DecCota, 0, 3);
        CmbDecSigma.SelectedIndex = System.Math.Clamp(_settings.DecSigma, 0, 4);
        CmbDescritivo.SelectedIndex = System.Math.Clamp(_settings.DescritivoTemplate, 0, 4);
        // Both radio buttons are set explicitly. Any Checked event this raises is ignored because
        // _inicializando is still true.
        RbGeo.IsChecked = _settings.ModoGeografico;
        RbUTM.IsChecked = !_settings.ModoGeografico;
        TxtCodigoSigef.Text = gleba.CodigoSigef ?? "";

        _inicializando = false;

        // Parcels load first so the tract's stored handle can be matched and preselected. Vertices
        // load before AtualizarFormatoColunas so the GMS strings exist when geographic columns
        // bind to them.
        CarregarParcelas();
        CarregarProprietarios();
        CarregarVerticesDoDb();
        AtualizarFormatoColunas();
    }

    private void CarregarParcelas()
    {
        try
        {
            // Parcels from the drawing are copied into ParcelItem rows and sorted by name for the
            // combo.
            _todasParcelas = CivilReader.ListarParcelsComEstilo()
                .Select(p => new ParcelItem { Id = p.Id, Nome = p.Nome, Handle = p.Handle, Estilo = p.Estilo })
                .OrderBy(p => p.Nome).ToList();

            var estilos = _todasParcelas.Select(p => string.IsNullOrWhiteSpace(p.Estilo) ? "(sem estilo)" : p.Estilo)
                .Distinct().OrderBy(e => e).ToList();
            estilos.Insert(0, "Todos");
            CmbFiltroEstilo.ItemsSource = estilos;
            CmbFiltroEstilo.SelectedIndex = 0;
            // Called directly so the parcel combo is filled even if setting SelectedIndex raised
            // no selection event.
            AplicarFiltroParcelas();

            // Auto-selecionar pelo handle
            if (!string.IsNullOrEmpty(_gleba.DwgHandle))
            {
                // The link is matched only by exact handle string equality against the drawing's
                // current parcels.
                var existente = _todasParcelas.FirstOrDefault(p => p.Handle == _gleba.DwgHandle);
                if (existente != null)
                {
                    // Se está filtrado, resetar pra "Todos" pra garantir que aparece
                    if (CmbParcelas.ItemsSource is List<ParcelItem> itens && !itens.Contains(existente))
                        CmbFiltroEstilo.SelectedIndex = 0;
                    // Setting SelectedItem only marks the linked parcel as chosen. Nothing is
                    // reloaded until the user presses the load or import buttons.
                    CmbParcelas.SelectedItem = existente;
                    TxtStatusParcela.Text = $"Vinculada: {existente.Nome}";
                }
                else
                    TxtStatusParcela.Text = $"Handle '{_gleba.DwgHandle}' não encontrado no DWG";
            }
        }
        catch { /* DWG não aberto */ }
    }

    private void CmbFiltroEstilo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => AplicarFiltroParcelas();

    private void AplicarFiltroParcelas()
    {
        string? filtro = CmbFiltroEstilo?.SelectedItem as string;
        List<ParcelItem> filtradas;
        if (string.IsNullOrEmpty(filtro) || filtro == "Todos")
            filtradas = _todasParcelas;
        else if (filtro == "(sem estilo)")
            filtradas = _todasParcelas.Where(p => string.IsNullOrWhiteSpace(p.Estilo)).ToList();
        else
            filtradas = _todasParcelas.Where(p => p.Estilo == filtro).ToList();
        // Reassigning ItemsSource drops the current parcel selection if the new list no longer
        // holds it.
        CmbParcelas.ItemsSource = filtradas;
    }

    private void BtnSelecionarParcela_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reading the active document throws when no drawing is open, which the catch below
            // turns into an error message.
            var ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;

            // Esconde a janela pra liberar o Editor pra interação do clique
            Hide();
            // AddAllowedClass with true accepts only objects whose class is exactly Civil Parcel,
            // and the reject message is shown for anything else.
            var peo = new PromptEntityOptions("\nClique na parcela (ESC para cancelar): ");
            peo.SetRejectMessage("\nObjeto não é uma parcela.");
            peo.AddAllowedClass(typeof(Civil.Parcel), true);
            // Blocks until the user picks an object or cancels. The window is hidden meanwhile so
            // the drawing can receive the click.
            var res = ed.GetEntity(peo);

            // Re-mostra IMEDIATAMENTE — mesmo com ESC/cancelado, restaura a janela pra usuário ver o ComboBox
            Show();
            Activate();

            if (res.Status != PromptStatus.OK) return;
            // The pick is matched by ObjectId against the list loaded when the window opened, so a
            // parcel the list does not contain produces the warning below.
            var parcela = _todasParcelas.FirstOrDefault(p => p.Id == res.ObjectId);
            if (parcela == null)
            {
                MessageBox.Show("Parcela não encontrada na lista.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Se a parcela selecionada no DWG não está na lista FILTRADA atual,
            // resetar pra "Todos" pra que a seleção apareça no ComboBox
            if (CmbParcelas.ItemsSource is List<ParcelItem> itensAtuais && !itensAtuais.Contains(parcela))
            {
                // Changing the style filter raises its SelectionChanged, which rebinds the full
                // list before the parcel is selected.
                CmbFiltroEstilo.SelectedIndex = 0; // "Todos"
            }
            CmbParcelas.SelectedItem = parcela;
            TxtStatusParcela.Text = $"Selecionada: {parcela.Nome}";
        }
        catch (System.Exception ex)
        {
            // Em caso de exceção, garante que janela volta a aparecer
            Show();
            Activate();
            MessageBox.Show($"Erro: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---- Carrega vértices salvos no DB (ao abrir) ----
    private void CarregarVerticesDoDb()
    {
        // Cleared before reading, so if storage cannot be read the grid is left empty rather than
        // holding stale rows.
        _vertices.Clear();
        try
        {
            var itens = DatabaseService.ListarVerticesGleba(_gleba.Id);
            foreach (var v in itens) _vertices.Add(v);
        }
        catch { /* DB não disponível */ _falhaLeituraVertices = true; }
        // Runs even when loading failed, so the GMS columns always match the current rows.
        RegenerarGMS();
    }

    // ---- Carrega vértices do Civil 3D via parcela selecionada ----
    private void BtnCarregarVertices_Click(object sender, RoutedEventArgs e)
    {
        var parcela = CmbParcelas.SelectedItem as ParcelItem;

        if (parcela == null)
        {
            MessageBox.Show("Selecione uma Parcela no ComboBox antes de carregar.",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CarregarVerticesService.Resultado resultado;
        try
        {
            // The service gets the tract, the chosen parcel's ObjectId, handle and name, and the
            // current settings. It returns the vertices, a cancel flag and a summary of neighbour
            // detection.
            resultado = CarregarVerticesService.Executar(_gleba, parcela.Id, parcela.Handle, parcela.Nome, _settings, false);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Erro ao ler vértices do Civil 3D:\n{ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // If the user cancelled in the service, the grid keeps its current vertices.
        if (resultado.CanceladoNoConflictResolution) return;

        // An empty result is rejected without touching the grid, so existing rows are not lost.
        if (resultado.Vertices.Count == 0)
        {
            MessageBox.Show("Nenhum vértice encontrado para esta parcela no Civil 3D.",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Replaces the grid contents in memory only. Storage is rewritten later by
        // BtnSalvar_Click.
        _vertices.Clear();
        foreach (var v in resultado.Vertices)
            _vertices.Add(v);
        _falhaLeituraVertices = false;

        TxtStatusParcela.Text = $"Vinculada: {parcela.Nome}";
        // The header is rebuilt from _gleba after the service call, so it shows whatever values
        // the tract holds now.
        TxtInfoGleba.Text =
            $"Handle: {_gleba.DwgHandle}   |   MC: {_gleba.MeridianoCentral}   |   " +
            $"Hemisfério: {_gleba.Hemisferio}   |   Lado: {_gleba.TipoLado}";

        RegenerarGMS();

        // Auto-população de confrontantes
        var deteccao = resultado.ResumoDeteccao;
        // The parent is notified and a summary shown only when at least one neighbour was created
        // or updated.
        if (deteccao != null && (deteccao.Criados > 0 || deteccao.Atualizados > 0))
        {
            ConfrontantesAtualizados?.Invoke(); // notifica janela pai para atualizar lista
            // The message names updates only when there were any. Otherwise it reports just the
            // count of new records.
            string msg = deteccao.Atualizados > 0
                ? $"Confrontantes detectados automaticamente do Civil 3D:\n" +
                  $"• {deteccao.Criados} novo(s)\n" +
                  $"• {deteccao.Atualizados} atualizado(s) (dados sobrescritos com PropertySet atual)"
                : $"{deteccao.Criados} novo(s) confrontante(s) cadastrado(s) automaticamente do Civil 3D.";
            MessageBox.Show(msg, "SIGEF — Auto-população de confrontantes",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // ---- Regenerar GMS a partir de E/N/UTM ----
    private void RegenerarGMS()
    {
        // Rebuilds LatGMS/LonGMS for every row from its UTM easting and northing. The zone comes
        // from the tract's central meridian, and the southern hemisphere is chosen when Hemisferio
        // equals "Sul" in any letter case.
        int decCoord = _settings.DecCoordenadas;
        int zona = CoordConverter.ZonaDeMeridianoCentral(_gleba.MeridianoCentral);
        bool sul = _gleba.Hemisferio.Equals("Sul", System.StringComparison.OrdinalIgnoreCase);

        foreach (var v in _vertices)
        {
            // A row with a zero or negative easting or northing gets blank GMS strings instead of
            // a conversion.
            if (v.Este <= 0 || v.Norte <= 0) { v.LatGMS = ""; v.LonGMS = ""; continue; }
            double lat, lon;
            // If the conversion throws, the row gets blank GMS strings rather than stopping the loop.
            try { (lat, lon) = CoordConverter.UtmParaLatLon(v.Este, v.Norte, zona, sul); }
            catch { v.LatGMS = ""; v.LonGMS = ""; continue; }

            // Results outside ±90 latitude or ±180 longitude are blanked rather than shown.
            if (lat < -90 || lat > 90 || lon < -180 || lon > 180) { v.LatGMS = ""; v.LonGMS = ""; continue; }

            // The seconds use the coordinate decimal setting. For example, DecCoordenadas 3 gives
            // seconds with three decimal places.
            v.LatGMS = CoordConverter.ParaGMS(lat, isLatitude: true, decimaisSegundos: decCoord);
            v.LonGMS = CoordConverter.ParaGMS(lon, isLatitude: false, decimaisSegundos: decCoord);
        }
    }

    // ---- Atualizar headers e formatação das colunas ----
    private void AtualizarFormatoColunas()
    {
        // Rebinds grid columns by fixed index: 1 and 3 hold the coordinates, 2, 4 and 6 the
        // sigmas, and 5 the altitude. Column order in the XAML has to match these indexes.
        bool geo = _settings.ModoGeografico;
        int dc = _settings.DecCoordenadas;
        int dh = _settings.DecCota;
        int ds = _settings.DecSigma;

        // Colunas dependem do modo
        if (geo)
        {
            // Geographic mode binds the text fields LatGMS/LonGMS, which already carry their
            // decimals, so no StringFormat is set.
            SetCol(1, "Longitude", "LonGMS", null);
            SetCol(3, "Latitude", "LatGMS", null);
        }
        else
        {
            // UTM mode formats numbers with the decimal setting. For example, dc 2 turns 1234.5
            // into "1234.50".
            SetCol(1, "E (m)", "Este", $"F{dc}");
            SetCol(3, "N (m)", "Norte", $"F{dc}");
        }
        SetCol(5, "h (m)", "Altitude", $"F{dh}");
        SetCol(2, "Sigma E", "SigmaE", $"F{ds}");
        SetCol(4, "Sigma N", "SigmaN", $"F{ds}");
        SetCol(6, "Sigma h", "SigmaH", $"F{ds}");
    }

    private void SetCol(int idx, string header, string path, string? fmt)
    {
        // Indexes past the column count, or columns that are not text columns, are skipped without
        // error.
        if (idx >= GridVertices.Columns.Count) return;
        if (GridVertices.Columns[idx] is not DataGridTextColumn col) return;
        col.Header = header;
        // A new Binding replaces the old one, because a binding's StringFormat cannot be changed
        // after the binding is in use.
        col.Binding = fmt == null ? new Binding(path) : new Binding(path) { StringFormat = fmt };
    }

    private void CmbDescritivo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_inicializando) return;
        // Stored as the combo index and saved immediately.
        _settings.DescritivoTemplate = CmbDescritivo.SelectedIndex;
        _settings.Salvar();
    }

    private void CmbDec_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_inicializando) return;
        // All three combos are read together, because any one of them raises this handler.
        _settings.DecCoordenadas = CmbDecCoord.SelectedIndex;
        _settings.DecCota = CmbDecCota.SelectedIndex;
        _settings.DecSigma = CmbDecSigma.SelectedIndex;
        _settings.Salvar();
        // Only geographic mode needs fresh GMS strings. UTM columns get their decimals from the
        // StringFormat set by AtualizarFormatoColunas.
        if (_settings.ModoGeografico) RegenerarGMS();
        AtualizarFormatoColunas();
    }

    private void RbModo_Checked(object sender, RoutedEventArgs e)
    {
        if (_inicializando) return;
        // RbGeo alone decides the mode, so this handler gives the same result whichever radio
        // raised it.
        _settings.ModoGeografico = RbGeo.IsChecked == true;

        // SIGEF: UTM usa 2 decimais (cm), GMS usa 3 decimais (mm)
        int dec = _settings.ModoGeografico ? 3 : 2;
        // The guard is raised while the combos are set, so CmbDec_Changed does not save values
        // before all three are in place.
        _inicializando = true;
        CmbDecCoord.SelectedIndex = dec; // 2 ou 3
        CmbDecCota.SelectedIndex = 2;     // 2 decimais
        CmbDecSigma.SelectedIndex = 2;    // 2 decimais
        _inicializando = false;
        // The settings are written here because the combo handler was suppressed. For example,
        // switching to geographic mode stores 3 coordinate decimals and 2 for altitude and sigma.
        _settings.DecCoordenadas = dec;
        _settings.DecCota = 2;
        _settings.DecSigma = 2;
        _settings.Salvar();

        if (_settings.ModoGeografico) RegenerarGMS();
        AtualizarFormatoColunas();
    }

    // ---- Importar PropertySets da parcela selecionada ----
    private void BtnImportarCivil_Click(object sender, RoutedEventArgs e)
    {
        var parcela = CmbParcelas.SelectedItem as ParcelItem;

        if (parcela == null)
        {
            MessageBox.Show("Selecione uma Parcela no ComboBox antes de importar.",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        (Imovel ImovelPs, List<Proprietario> Proprietarios, string CodigoSigef, string)? dados;
        try
        {
            // A null result means the parcel's property sets held no data, which the next check
            // reports as a warning.
            dados = PropertySetService.ImportarDoCivil(parcela.Id);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Erro ao ler PropertySets da parcela:\n{ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (dados == null)
        {
            MessageBox.Show("Nenhum dado encontrado nos PropertySets da parcela.",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The fourth tuple element is not used here.
        var (imovelPs, props, codigoSigef, _) = dados.Value;

        // Atualiza o imóvel
        var imovel = DatabaseService.ObterImovel(_gleba.ImovelId);
        if (imovel != null)
        {
            imovel.NomeImovel = imovelPs.NomeImovel;
            imovel.TipoDocumento = imovelPs.TipoDocumento;
            imovel.NumeroDocumento = imovelPs.NumeroDocumento;
            imovel.CnsCartorio = imovelPs.CnsCartorio;
            imovel.ComarcaCartorio = imovelPs.ComarcaCartorio;
            imovel.NumeroCcir = imovelPs.NumeroCcir;
            DatabaseService.SalvarImovel(imovel);
        }

        // Atualiza código SIGEF na gleba
        if (!string.IsNullOrWhiteSpace(codigoSigef))
        {
            _gleba.CodigoSigef = codigoSigef;
            TxtCodigoSigef.Text = _gleba.CodigoSigef;
            DatabaseService.SalvarGleba(_gleba);
        }

        // Salva proprietários e vincula à gleba (checa duplicata por CPF ou CNPJ)
        var todosProps = DatabaseService.ListarProprietarios(_gleba.ImovelId);
        var idsNovos = new System.Collections.Generic.List<int>();
        foreach (var pImp in props)
        {
            Proprietario? existente = null;
            // Legal entities (PJ) match on name and CNPJ, and everyone else on name and CPF. The
            // comparison trims both values and ignores letter case, and the stored owner must have
            // that document filled in. For example, a stored name with a trailing space still
            // matches the imported one.
            if (pImp.Tipo == "PJ")
            {
                existente = todosProps.FirstOrDefault(p =>
                    p.Tipo == "PJ" && !string.IsNullOrWhiteSpace(p.Cnpj) &&
                    string.Equals(p.Nome?.Trim(), pImp.Nome?.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(p.Cnpj?.Trim(), pImp.Cnpj?.Trim(), System.StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                existente = todosProps.FirstOrDefault(p =>
                    p.Tipo != "PJ" && !string.IsNullOrWhiteSpace(p.Cpf) &&
                    string.Equals(p.Nome?.Trim(), pImp.Nome?.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(p.Cpf?.Trim(), pImp.Cpf?.Trim(), System.StringComparison.OrdinalIgnoreCase));
            }

            // An existing owner is reused by Id instead of being inserted again.
            if (existente != null)
            {
                idsNovos.Add(existente.Id);
            }
            else
            {
                // A new owner is attached to the tract's property and saved, and its Id is read
                // after saving.
                pImp.ImovelId = _gleba.ImovelId;
                DatabaseService.SalvarProprietario(pImp);
                idsNovos.Add(pImp.Id);
                // Adding the new owner to the list lets a repeated owner later in the same import
                // match it instead of being saved twice.
                todosProps.Add(pImp);
            }
        }
        // Links are written only when the import produced owners, so an empty import leaves the
        // tract's links untouched.
        if (idsNovos.Count > 0)
            DatabaseService.SalvarProprietariosGleba(_gleba.Id, idsNovos);

        // Reloads the checklist so the owners just linked appear checked.
        CarregarProprietarios();

        var msg = $"Importação concluída.\n" +
                  $"• Imóvel atualizado\n" +
                  $"• {idsNovos.Count} proprietário(s) vinculado(s) à gleba";
        if (!string.IsNullOrWhiteSpace(codigoSigef)) msg += $"\n• Código SIGEF: {codigoSigef}";
        MessageBox.Show(msg, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CarregarProprietarios()
    {
        // Lists all owners of the property. Those already linked to this tract start checked.
        var todos = DatabaseService.ListarProprietarios(_gleba.ImovelId);
        if (todos.Count == 0)
        {
            // With no owners, a placeholder text replaces the list. _proprietariosCheck then keeps
            // its previous contents.
            TxtSemProprietarios.Visibility = Visibility.Visible;
            ListaProprietarios.Visibility = Visibility.Collapsed;
            return;
        }
        TxtSemProprietarios.Visibility = Visibility.Collapsed;
        ListaProprietarios.Visibility = Visibility.Visible;

        // Carrega seleção existente (apenas os proprietários vinculados a esta gleba)
        var selecionados = new HashSet<int>(DatabaseService.ListarProprietariosGleba(_gleba.Id));
        _proprietariosCheck = todos.Select(p => new ProprietarioCheck
        {
            Id = p.Id,
            Nome = p.Resumo,
            Selecionado = selecionados.Contains(p.Id)
        }).ToList();

        ListaProprietarios.ItemsSource = _proprietariosCheck;
    }

    private void BtnSelecionarTodos_Click(object sender, RoutedEventArgs e)
    {
        // Clearing and resetting ItemsSource makes the list rebuild its items, so the changed
        // Selecionado values show.
        foreach (var p in _proprietariosCheck) p.Selecionado = true;
        ListaProprietarios.ItemsSource = null;
        ListaProprietarios.ItemsSource = _proprietariosCheck;
    }

    private void BtnLimparTodos_Click(object sender, RoutedEventArgs e)
    {
        // Unchecks every row. Clearing and resetting ItemsSource makes the list rebuild so the
        // cleared boxes show.
        foreach (var p in _proprietariosCheck) p.Selecionado = false;
        ListaProprietarios.ItemsSource = null;
        ListaProprietarios.ItemsSource = _proprietariosCheck;
    }

    private void BtnSalvar_Click(object sender, RoutedEventArgs e)
    {
        // Commits a row still being edited, so the last typed cell reaches its vertex object
        // before saving.
        GridVertices.CommitEdit(DataGridEditingUnit.Row, true);
        // The trimmed code is saved even when empty, replacing any earlier value.
        _gleba.CodigoSigef = TxtCodigoSigef.Text.Trim();
        DatabaseService.SalvarGleba(_gleba);

        // Salva vínculos com proprietários marcados
        var idsSel = _proprietariosCheck.Where(p => p.Selecionado).Select(p => p.Id).ToList();
        DatabaseService.SalvarProprietariosGleba(_gleba.Id, idsSel);

        // Persistir no banco
        if (_falhaLeituraVertices)
        {
            MessageBox.Show("Os vértices salvos não puderam ser lidos; eles não foram regravados.",
                "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Replaces the stored set: every stored vertex of the tract is deleted, then each grid
            // row is inserted.
            DatabaseService.DeletarVerticesGleba(_gleba.Id);
            foreach (var v in _vertices)
                DatabaseService.SalvarVerticeGleba(v);
            MessageBox.Show("Vértices salvos com sucesso.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
            // Closes only when all writes succeeded. After an error the window stays open with its
            // edits.
            Close();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Erro ao salvar: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes without writing the vertex grid or the owner checkboxes.
    /// </summary>
    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
}
