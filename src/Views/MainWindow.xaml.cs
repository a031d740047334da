/*
 * Runs the plugin's main window: the selected property lives in _imovelSelecionado, and three
 * observable collections bound to the grids hold its plots, owners and neighbours, refilled from
 * the drawing's database by AtualizarPainelDireito. Before the panel refreshes, selection changes,
 * window activation and the generators pull property-set data from Civil 3D into the database
 * through PsetSyncService. The action buttons check the selection and the stored vertices, gather
 * options in dialogs that are mostly built in code, call the generator services and open the
 * result. Database work starts only once the drawing exists on disk. Child windows are kept one
 * per subject and brought forward rather than opened twice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using TopoSuite.Models;
using TopoSuite.Services;
using TopoSuite.Views.Sigef;

namespace TopoSuite.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The property shown in the right panel. Handlers replace it with a freshly loaded copy
        /// after each sync, so its fields reflect the last database read rather than the object
        /// first taken from the list.
        /// </summary>
        private Imovel?                    _imovelSelecionado;
        /// <summary>
        /// Open plot-detail windows keyed by plot Id, so double-clicking a plot that already has a
        /// window reuses it. An entry is removed when its window raises Closed.
        /// </summary>
        private readonly Dictionary<int, GlebaDetalheWindow> _glebaDetalheWindows = new();
        /// <summary>
        /// Single owners window; a new one is created only when this is null or no longer loaded.
        /// </summary>
        private ProprietariosWindow?       _proprietariosWindow;
        private ConfrontantesWindow?       _confrontantesWindow;
        /// <summary>
        /// Static, so one profile window is shared by every MainWindow instance; its Closed handler
        /// resets it to null.
        /// </summary>
        private static PerfilProfissionalWindow? _perfilWindow;

        /// <summary>
        /// Sources of the three grids, emptied and refilled by AtualizarPainelDireito. _glebas is
        /// also the in-memory plot list that the generators and the parcel-picking loop read, so it
        /// has to match the selected property.
        /// </summary>
        private readonly ObservableCollection<Gleba>         _glebas        = new();
        private readonly ObservableCollection<Proprietario>  _proprietarios = new();
        private readonly ObservableCollection<Confrontante>  _confrontantes = new();

        /// <summary>
        /// Time of the last accepted activation sync; starting at MinValue guarantees the first
        /// activation syncs.
        /// </summary>
        private DateTime _ultimoSync = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();
            OwnerRestore.Anexar(this);
            // The grids get their sources before any data loads, so items added to the collections
            // appear in the grids as they arrive.
            GridGlebas.ItemsSource         = _glebas;
            GridProprietarios.ItemsSource  = _proprietarios;
            GridConfrontantes.ItemsSource  = _confrontantes;
            // InicializarBanco opens the database next to the drawing, or disables the UI for an
            // unsaved drawing. It has to run before CarregarListaImoveis queries that database.
            InicializarBanco();
            CarregarListaImoveis();
            // A missing login e-mail shows an empty label instead of null text.
            TxtEmailLogado.Text = LicenseService.ObterEmailLogado() ?? "";

            // Re-sincroniza quando o usuário volta ao AutoCAD (ex: edita DHH no Properties)
            Activated += MainWindow_Activated;
        }

        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            // Activated can fire many times in a row, so syncs are throttled to one every two
            // seconds; two activations 0.8 s apart run the sync only once.
            if ((DateTime.Now - _ultimoSync).TotalSeconds < 2) return;
            // The timestamp is renewed before the selection check, so even an activation with no
            // property selected restarts the two-second window.
            _ultimoSync = DateTime.Now;
            if (_imovelSelecionado == null) return;
            // Any failure is ignored, so a focus change never raises an error box; the panel keeps
            // its previous content.
            try
            {
                SincronizarImovelDoCivilSilencioso(_imovelSelecionado.Id);
                AtualizarPainelDireito();
            }
            catch { }
        }

        /// <summary>
        /// Pulls the property's property-set values from Civil 3D into the database, reloads the
        /// property so _imovelSelecionado carries them, then pulls each neighbour of that property.
        /// It has no error handling of its own, which is why every caller wraps it in try/catch.
        /// </summary>
        private void SincronizarImovelDoCivilSilencioso(int imovelId)
        {
            PsetSyncService.SincronizarImovelDoCivil(imovelId);
            var atualizado = DatabaseService.ObterImovel(imovelId);
            // A null reload keeps the current instance instead of clearing the selection.
            if (atualizado != null) _imovelSelecionado = atualizado;
            foreach (var c in DatabaseService.ListarConfrontantes(imovelId))
                PsetSyncService.SincronizarConfrontanteDoCivil(c.Id);
        }

        // ── Inicialização ──────────────────────────────────────────────────────

        private void InicializarBanco()
        {
            // The whole startup is guarded: an exception is logged and leaves the controls in
            // whatever enabled state was set before it.
            try
            {
                var doc         = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var dwgPath     = doc?.Database?.Filename;
                // The drawing counts as saved only when Filename is non-empty and the file exists
                // on disk, because the database is placed beside that file.
                var dwgSalvo    = !string.IsNullOrEmpty(dwgPath) && System.IO.File.Exists(dwgPath);

                if (!dwgSalvo)
                {
                    // Without a saved file the details panel, the property buttons and the action
                    // tabs are disabled and the banner explains why. The property list stays
                    // enabled, and no database is initialised.
                    BannerDwgNaoSalvo.Visibility = Visibility.Visible;
                    PainelDetalhes.IsEnabled     = false;
                    PainelBotoesImovel.IsEnabled = false;
                    TabAcoes.IsEnabled           = false;
                    Log("DWG ainda não salvo — banco de dados será criado ao salvar o arquivo.");
                    return;
                }

                // Enabled explicitly so a later call on a saved drawing undoes the disabled state
                // set by the branch above.
                BannerDwgNaoSalvo.Visibility = Visibility.Collapsed;
                PainelDetalhes.IsEnabled     = true;
                PainelBotoesImovel.IsEnabled = true;
                TabAcoes.IsEnabled           = true;

                // dwgPath is non-empty here because of the check above, which is what the
                // null-forgiving operator relies on.
                DatabaseService.Inicializar(dwgPath!);
                // The log shows the database path derived with ChangeExtension, so lote.dwg maps
                // to lote.db in the same folder; this line only builds text for the log.
                Log($"Banco: {System.IO.Path.ChangeExtension(dwgPath!, ".db")}");

                // Copia o checklist HTML para a pasta do DWG se ainda não existir
                try
                {
                    // The checklist is copied from the plugin assembly's folder into the drawing's
                    // folder only when the drawing folder lacks one, so a copy the user edited is
                    // never overwritten. Copy errors are ignored so they cannot block startup.
                    var dwgDir   = System.IO.Path.GetDirectoryName(dwgPath!) ?? "";
                    var destHtml = System.IO.Path.Combine(dwgDir, "CHECKLIST_PROJETO.html");
                    if (!System.IO.File.Exists(destHtml))
                    {
                        var srcHtml = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(typeof(MainWindow).Assembly.Location) ?? "",
                            "CHECKLIST_PROJETO.html");
                        if (System.IO.File.Exists(srcHtml))
                            System.IO.File.Copy(srcHtml, destHtml);
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log($"ERRO ao inicializar banco: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the list source with a fresh query. Load errors go only to the log.
        /// </summary>
        private void CarregarListaImoveis()
        {
            try
            {
                var imoveis = DatabaseService.ListarImoveis();
                LstImoveis.ItemsSource = imoveis;

                // Manter seleção se possível
                if (_imovelSelecionado != null)
                {
                    // Matched by Id rather than by reference, because each query returns new
                    // Imovel instances; a null match leaves nothing selected.
                    var encontrado = imoveis.FirstOrDefault(i => i.Id == _imovelSelecionado.Id);
                    LstImoveis.SelectedItem = encontrado;
                }
            }
            catch (Exception ex)
            {
                Log("ERRO ao carregar imóveis: " + ex.Message);
            }
        }

        // ── Seleção de imóvel ──────────────────────────────────────────────────

        private void LstImoveis_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast gives null when the selection is cleared, and AtualizarPainelDireito then
            // shows the empty header.
            _imovelSelecionado = LstImoveis.SelectedItem as Imovel;

            // Sincroniza do Civil apenas ao selecionar (não em loop constante)
            if (_imovelSelecionado != null)
            {
                // The same sequence as SincronizarImovelDoCivilSilencioso, run inline: pull the
                // property, reload it, then pull each neighbour. Errors are ignored and the panel
                // shows the database as it stood.
                try
                {
                    PsetSyncService.SincronizarImovelDoCivil(_imovelSelecionado.Id);
                    var atualizado = DatabaseService.ObterImovel(_imovelSelecionado.Id);
                    if (atualizado != null) _imovelSelecionado = atualizado;
                    foreach (var c in DatabaseService.ListarConfrontantes(_imovelSelecionado.Id))
                        PsetSyncService.SincronizarConfrontanteDoCivil(c.Id);
                }
                catch { }
            }

            // Runs for a null selection too, which empties the grids and counters.
            AtualizarPainelDireito();
        }

        /// <summary>
        /// Rebuilds the right panel from the database. The three collections are emptied first, so
        /// an error while loading leaves them partly filled with this property's rows, never with
        /// another property's.
        /// </summary>
        private void AtualizarPainelDireito()
        {
            _glebas.Clear();
            _proprietarios.Clear();
            _confrontantes.Clear();

            if (_imovelSelecionado == null)
            {
                TxtHeaderNome.Text  = "Selecione um imóvel";
                TxtHeaderInfo.Text  = "";
                TxtContadorProps.Text = "";
                TxtContadorConfs.Text = "";
                return;
            }

            var imovel = _imovelSelecionado;
            TxtHeaderNome.Text = imovel.NomeImovel;

            // Header parts are added only when present and joined with a spaced bar. The document
            // part needs both type and number; for example type "Matrícula", number "123", no CNS
            // and municipality "Itu" with UF "SP" give "Matrícula 123 | Itu/SP".
            var infos = new List<string>();
            if (!string.IsNullOrEmpty(imovel.TipoDocumento) && !string.IsNullOrEmpty(imovel.NumeroDocumento))
                infos.Add($"{imovel.TipoDocumento} {imovel.NumeroDocumento}");
            if (!string.IsNullOrEmpty(imovel.CnsCartorio))
                infos.Add($"CNS {imovel.CnsCartorio}");
            // With no UF the municipality stands alone, with no trailing slash.
            if (!string.IsNullOrEmpty(imovel.Municipio))
                infos.Add($"{imovel.Municipio}{(string.IsNullOrEmpty(imovel.UF) ? "" : $"/{imovel.UF}")}");
            TxtHeaderInfo.Text = string.Join("   |   ", infos);

            try
            {
                foreach (var g in DatabaseService.ListarGlebas(imovel.Id))
                    _glebas.Add(g);

                var props = DatabaseService.ListarProprietarios(imovel.Id);
                foreach (var p in props)
                    _proprietarios.Add(p);
                // A zero count leaves the counter blank instead of showing "(0)"; the same applies
                // to the neighbour counter.
                TxtContadorProps.Text = props.Count > 0 ? $"({props.Count})" : "";

                var confs = DatabaseService.ListarConfrontantes(imovel.Id);
                foreach (var c in confs)
                {
                    // ProprietariosResumo is computed here for the grid column, not read from
                    // storage. Each owner of the neighbour is written as the name plus "(CPF:
                    // ...)" when a CPF exists, and owners are separated by semicolons.
                    var propsConf = DatabaseService.ListarConfrontanteProprietarios(c.Id);
                    c.ProprietariosResumo = string.Join("; ", propsConf.Select(cp =>
                        string.IsNullOrWhiteSpace(cp.Cpf) ? cp.Nome : $"{cp.Nome} (CPF: {cp.Cpf})"));
                    _confrontantes.Add(c);
                }
                TxtContadorConfs.Text = confs.Count > 0 ? $"({confs.Count})" : "";
            }
            catch (Exception ex)
            {
                Log("ERRO ao carregar dados do imóvel: " + ex.Message);
            }
        }

        // ── Checkbox Não Assina (dentro do card Confrontantes) ────────────────
        private void ChkConfrontanteNaoAssina_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox is bound TwoWay with a PropertyChanged trigger, so by the time Click
            // fires the Confrontante already holds the new NaoAssina value and can be saved as it
            // is.
            if (sender is not CheckBox chk) return;
            if (chk.DataContext is not Confrontante c) return;
            try
            {
                // Only the database is written; unlike the owner checkbox, no property-set push
                // follows.
                DatabaseService.SalvarConfrontante(c);
                Log($"Confrontante \"{c.NomeImovel}\" — Não Assina = {c.NaoAssina}.");
            }
            catch (Exception ex)
            {
                Log("ERRO ao salvar Não Assina: " + ex.Message);
            }
        }

        // ── Checkbox Responsável ───────────────────────────────────────────────

        private void ChkProprietarioResp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox chk) return;
            if (chk.DataContext is not Proprietario p) return;

            try
            {
                // Sync is suppressed while one or more owners are saved, so the property set is
                // not pushed once per save; a single push follows the block.
                using (PsetSyncService.Suprimir())
                {
                    // Keeps at most one responsible owner. Ticking one clears and saves every
                    // other ticked owner in the grid before saving the clicked one; unticking
                    // saves it alone and leaves the property with no responsible owner.
                    if (p.Responsavel)
                    {
                        foreach (var outro in _proprietarios)
                        {
                            if (outro.Id != p.Id && outro.Responsavel)
                            {
                                outro.Responsavel = false;
                                DatabaseService.SalvarProprietario(outro);
                            }
                        }
                    }
                    DatabaseService.SalvarProprietario(p);
                }
                // One push to Civil 3D after all saves, carrying the final choice.
                if (_imovelSelecionado != null)
                    PsetSyncService.SincronizarImovelParaCivil(_imovelSelecionado.Id);

                Log($"Responsável alterado para: {(p.Responsavel ? p.Nome : "(nenhum)")}.");
            }
            catch (Exception ex)
            {
                Log("ERRO ao alterar responsável: " + ex.Message);
            }
        }

        // ── CRUD Imóvel ────────────────────────────────────────────────────────

        private void BtnNovoImovel_Click(object sender, RoutedEventArgs e)
        {
            // Caminho rápido: seleciona-se parcelas uma por uma no Civil; cada seleção cria
            // uma gleba já vinculada à parcela.
            // Caminho tradicional: mantém o comportamento antigo.
            var resp = MessageBox.Show(
                "Deseja já selecionar as parcelas das glebas no Civil 3D primeiro?\n\n" +
                "• Sim → você clica nas parcelas em ordem (Gleba 01, 02, 03...). Os dados do PropertySet (nome do imóvel, matrícula, CNS, comarca, CCIR...) são importados automaticamente, e a janela de Dados do Imóvel abrirá pré-preenchida pra você ajustar o que faltar.\n\n" +
                "• Não → abre direto a janela de Dados do Imóvel para preenchimento manual.",
                "SIGEF — Novo Imóvel",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Yes starts the parcel-first flow; No opens the manual data dialog.
            if (resp == MessageBoxResult.Yes)
            {
                CriarImovelComGlebasPrimeiro();
                return;
            }

            CriarImovelFluxoTradicional();
        }

        private void CriarImovelFluxoTradicional()
        {
            var win = new ImovelWindow { Owner = this };
            // Cancelling the dialog creates nothing and leaves the list untouched.
            if (win.ShowDialog() != true) return;

            Log($"Imóvel criado (id={win.ImovelIdSalvo}).");
            CarregarListaImoveis();
            // After the reload the new property is found by the Id the dialog saved. The as-cast
            // gives null if the list source is not a List, and then nothing is selected.
            var novoImovel = (LstImoveis.ItemsSource as List<Imovel>)
                ?.FirstOrDefault(i => i.Id == win.ImovelIdSalvo);
            if (novoImovel != null)
                LstImoveis.SelectedItem = novoImovel;
        }

        private void CriarImovelComGlebasPrimeiro()
        {
            // 1. Cria um imóvel vazio (precisa do Id para vincular as glebas)
            var stub = new Imovel { NomeImovel = "" };
            try
            {
                // A blank property is saved first because glebas need an ImovelId. From here on
                // stub.Id links the glebas, finds the list entry and, if nothing is picked,
                // deletes the record.
                DatabaseService.SalvarImovel(stub);
            }
            catch (Exception ex)
            {
                Log("ERRO ao criar imóvel: " + ex.Message);
                return;
            }
            CarregarListaImoveis();

            var stubRecarregado = (LstImoveis.ItemsSource as List<Imovel>)
                ?.FirstOrDefault(i => i.Id == stub.Id);
            // Selecting the stub raises SelectionChanged, whose AtualizarPainelDireito clears
            // _glebas, so the picking loop numbers the plots from 01.
            if (stubRecarregado != null)
                LstImoveis.SelectedItem = stubRecarregado;

            // 2. Loop de seleção de parcelas — cada uma vira uma gleba já vinculada
            int criadas = AdicionarGlebasEmLote(stub);

            // 3. Se nenhuma gleba foi criada, remove o stub e cancela
            if (criadas == 0)
            {
                // A property that received no glebas is deleted, so pressing ESC at the first
                // prompt leaves no blank entry behind; a failed delete is only logged.
                try { DatabaseService.DeletarImovel(stub.Id); }
                catch (Exception ex) { Log("Aviso: falha ao remover imóvel não usado: " + ex.Message); }
                CarregarListaImoveis();
                return;
            }

            // 4. Recarrega o imóvel com os dados já preenchidos do Civil (PSet) e abre a janela
            var imovelAtualizado = DatabaseService.ObterImovel(stub.Id);
            // If the reload finds nothing the method ends quietly; any glebas already created stay
            // in the database.
            if (imovelAtualizado == null) return;

            var janela = new ImovelWindow(imovelAtualizado) { Owner = this };
            janela.ShowDialog();   // null e true ambos OK aqui — o imóvel já existe

            CarregarListaImoveis();
            var selecionado = (LstImoveis.ItemsSource as List<Imovel>)
                ?.FirstOrDefault(i => i.Id == stub.Id);
            if (selecionado != null)
                LstImoveis.SelectedItem = selecionado;

            Log($"Imóvel \"{imovelAtualizado.NomeImovel}\" criado com {criadas} gleba(s).");
        }

        /// <summary>
        /// Prompts for parcels one after another until ESC or any other non-OK prompt result,
        /// creating one linked gleba per accepted parcel and returning how many were created. With
        /// no active document it returns 0 without prompting.
        /// </summary>
        private int AdicionarGlebasEmLote(Imovel imovel)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var ed = doc.Editor;
            // Central meridian and hemisphere of every new gleba come from the last values stored
            // in plugin settings.
            var stg = PluginSettings.Carregar();

            int criadas = 0;
            // ordemNaLista is the one-based number shown in the prompt and in the default name,
            // while Ordem is zero-based: with two glebas already listed the prompt asks for "Gleba
            // 03" and the new gleba gets Ordem 2.
            int ordemNaLista = _glebas.Count + 1;

            while (true)
            {
                var pePrompt = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    $"\nClique na parcela da Gleba {ordemNaLista:D2} (ESC para finalizar): ");
                pePrompt.SetRejectMessage("\nObjeto selecionado não é uma parcela.");
                // With exact match on, only Parcel itself is accepted; picking any other object
                // shows the reject message and GetEntity asks again.
                pePrompt.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);

                var per = ed.GetEntity(pePrompt);
                // ESC, an empty pick or any other non-OK status ends the loop.
                if (per.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;

                string? parcelName;
                string  parcelHandle;
                try
                {
                    // The document is locked because the code runs from a window rather than a
                    // command; the transaction only reads the parcel's name and handle and is
                    // committed on every path.
                    using (doc.LockDocument())
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var parcel = tr.GetObject(per.ObjectId,
                            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Parcel;
                        if (parcel == null)
                        {
                            // Commit happens before continue, and the prompt number does not
                            // advance for the skipped pick.
                            tr.Commit();
                            Log("Objeto não é parcela — ignorado.");
                            continue;
                        }
                        parcelName   = parcel.Name ?? "";
                        // The handle is kept as its hexadecimal string, the same form compared
                        // below and later parsed back with base 16.
                        parcelHandle = parcel.Handle.ToString();
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Log("Erro ao ler parcela: " + ex.Message);
                    continue;
                }

                // A parcel already linked to a gleba in _glebas is skipped, comparing handles
                // without regard to case. Only the selected property's listed glebas are checked.
                if (_glebas.Any(g => string.Equals(g.DwgHandle, parcelHandle, StringComparison.OrdinalIgnoreCase)))
                {
                    Log($"Parcela já vinculada a outra gleba — pulando.");
                    continue;
                }

                // The parcel name becomes the gleba name; a blank name falls back to the numbered
                // default, such as "Gleba 04".
                var nomeGleba = !string.IsNullOrWhiteSpace(parcelName) ? parcelName : $"Gleba {ordemNaLista:D2}";

                var gleba = new Gleba
                {
                    ImovelId         = imovel.Id,
                    Ordem            = _glebas.Count,
                    NomeGleba        = nomeGleba,
                    DwgHandle        = parcelHandle,
                    MeridianoCentral = stg.MeridianoCentralUltimo,
                    Hemisferio       = stg.HemisferioUltimo,
                    TipoLado         = "Externo",
                };

                try
                {
                    // Inside the suppressed block the gleba is saved first so it has an Id, then
                    // CarregarVerticesService loads its vertices from the parcel (with conflict
                    // resolution) and saves them.
                    bool cancelado = false;
                    using (PsetSyncService.Suprimir())
                    {
                        DatabaseService.SalvarGleba(gleba);
                        var carga = CarregarVerticesService.Executar(
                            gleba, per.ObjectId, parcelHandle, parcelName, stg, salvarVerticesNoBanco: true);

                        // Cancelling the conflict dialog deletes the gleba just saved and ends the
                        // whole batch, not just this parcel.
                        if (carga.CanceladoNoConflictResolution)
                        {
                            DatabaseService.DeletarGleba(gleba.Id);
                            cancelado = true;
                        }
                    }

                    // The break sits outside the using block, so sync suppression is already
                    // released when the loop ends.
                    if (cancelado)
                    {
                        Log($"Gleba {nomeGleba} cancelada (ConflictResolution). Lote interrompido.");
                        break;
                    }

                    // Sincroniza os dados do imóvel com o Civil.
                    PsetSyncService.SincronizarImovelParaCivil(gleba.ImovelId);

                    // The gleba is added to the grid and the counters advance only after success,
                    // so a skip or failure reuses the same prompt number.
                    _glebas.Add(gleba);
                    criadas++;
                    ordemNaLista++;
                    Log($"Gleba \"{nomeGleba}\" criada e vértices carregados.");
                }
                catch (Exception ex)
                {
                    // An error on one parcel is logged and the loop moves on to the next prompt.
                    Log($"ERRO ao criar gleba para {parcelName}: " + ex.Message);
                }
            }

            // List and panel are reloaded so they show everything written during the loop, even
            // when the loop ended early.
            CarregarListaImoveis();
            AtualizarPainelDireito();
            return criadas;
        }

        private void BtnEditarImovel_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel para editar.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var win = new ImovelWindow(_imovelSelecionado) { Owner = this };
            // A cancelled edit reloads nothing.
            if (win.ShowDialog() != true) return;

            Log($"Imóvel atualizado (id={_imovelSelecionado.Id}).");
            CarregarListaImoveis();
        }

        private void BtnExcluirImovel_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel para excluir.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var res = MessageBox.Show(
                "Excluir \"" + _imovelSelecionado.NomeImovel + "\" e todos os seus dados (glebas, proprietários e confrontantes)?",
                "Confirmar exclusão", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                // The name is logged while _imovelSelecionado still holds it; only then is the
                // selection cleared and both views reloaded.
                DatabaseService.DeletarImovel(_imovelSelecionado.Id);
                Log($"Imóvel \"{_imovelSelecionado.NomeImovel}\" excluído.");
                _imovelSelecionado = null;
                CarregarListaImoveis();
                AtualizarPainelDireito();
            }
            catch (Exception ex)
            {
                Log("ERRO ao excluir imóvel: " + ex.Message);
            }
        }

        // ── CRUD Gleba ─────────────────────────────────────────────────────────

        private void BtnAdicionarGleba_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var win = new GlebaWindow { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var gleba = win.Resultado;
            // The dialog's gleba gets the selected property's Id and the next zero-based Ordem,
            // such as 3 when three glebas are listed.
            gleba.ImovelId = _imovelSelecionado.Id;
            gleba.Ordem    = _glebas.Count;

            try
            {
                // When the gleba has a parcel handle, its property set is compared with the
                // database while sync is suppressed; a gleba without handle skips that step. The
                // push to Civil 3D waits until after the block.
                using (PsetSyncService.Suprimir())
                {
                    DatabaseService.SalvarGleba(gleba);
                    if (!string.IsNullOrWhiteSpace(gleba.DwgHandle))
                        ResolverConflitoPSetDaGleba(gleba);
                }
                PsetSyncService.SincronizarImovelParaCivil(gleba.ImovelId);
                _glebas.Add(gleba);
                // The item just added is immediately replaced by a full panel reload, which
                // refills _glebas from the database.
                AtualizarPainelDireito();
                Log($"Gleba \"{gleba.NomeGleba}\" adicionada.");
            }
            catch (Exception ex)
            {
                Log("ERRO ao salvar gleba: " + ex.Message);
            }
        }

        /// <summary>
        /// Compara o PropertySet da parcela com o banco. Divergências apenas em campos vazios
        /// são importadas silenciosamente; havendo conflito real, abre a janela de resolução
        /// para o usuário escolher.
        /// </summary>
        private void ResolverConflitoPSetDaGleba(Gleba g)
        {
            try
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
                if (db == null) return;

                // The stored handle is hexadecimal text, so "1A3F" parses to 6719. A handle that
                // this drawing does not contain ends the method silently; text that is not
                // hexadecimal throws and is logged by the catch below.
                long h = Convert.ToInt64(g.DwgHandle, 16);
                var handle = new Autodesk.AutoCAD.DatabaseServices.Handle(h);
                if (!db.TryGetObjectId(handle, out var pid) || pid.IsNull) return;

                var analise = ConflictResolutionService.Analisar(g.ImovelId, g.Id, pid);
                // No analysis or no differences means there is nothing to import.
                if (analise == null || analise.Divergencias.Count == 0) return;

                if (!analise.TemConflitoReal)
                {
                    // Só diferem em vazios — preenche silenciosamente.
                    ConflictResolutionService.ImportarCamposDoPSet(g.ImovelId, g.Id, analise);
                    // In the no-conflict branch, owners from the property set are added only when
                    // at least one has a non-blank name.
                    if (analise.ProprietariosDoPSet?.Any(p => !string.IsNullOrWhiteSpace(p.Nome)) == true)
                    {
                        ConflictResolutionService.ResolverProprietarioDoPSet(
                            g.ImovelId, g.Id, analise, ConflictResolutionService.ResolucaoProprietario.Adicionar);
                    }
                    return;
                }

                // Existe conflito real → preenche os vazios silenciosamente e abre a janela
                // focando apenas nos campos realmente divergentes.
                ConflictResolutionService.ImportarSomenteCamposVaziosDoPSet(g.ImovelId, g.Id, analise);

                // The current responsible owner is passed to the resolution window together with
                // the new owner found in the property set.
                var responsavelAtual = DatabaseService
                    .ListarProprietarios(g.ImovelId)
                    .FirstOrDefault(p => p.Responsavel);

                var win = new Views.Sigef.ConflictResolutionWindow(
                    analise.Divergencias, analise.ProprietarioNovoNoPSet, responsavelAtual)
                { Owner = this };

                // Closing the window without confirming keeps only the empty-field fill done
                // above.
                if (win.ShowDialog() != true) return;

                // Property fields are overwritten from the property set only when the user chose
                // ImportarPSet; the owner decision is applied separately whenever the property set
                // brought a new owner.
                if (win.Resultado == ConflictResolutionService.ResolucaoConflito.ImportarPSet)
                    ConflictResolutionService.ImportarCamposDoPSet(g.ImovelId, g.Id, analise);

                if (analise.ProprietarioNovoNoPSet != null)
                    ConflictResolutionService.ResolverProprietarioDoPSet(
                        g.ImovelId, g.Id, analise, win.ResolucaoProp);

                // The selected property is reloaded so later reads use the imported values.
                var refresh = DatabaseService.ObterImovel(g.ImovelId);
                if (refresh != null) _imovelSelecionado = refresh;
            }
            catch (Exception ex)
            {
                Log("Aviso: ConflictResolution falhou: " + ex.Message);
            }
        }

        private void GridGlebas_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A window stays in the dictionary until its Closed handler runs; the IsLoaded test
            // also rejects an entry whose window is no longer loaded, which is then replaced by a
            // new one.
            if (GridGlebas.SelectedItem is not Gleba gleba) return;

            // Janela já aberta para essa gleba → traz ao topo e atualiza
            if (_glebaDetalheWindows.TryGetValue(gleba.Id, out var existente)
                && existente.IsLoaded)
            {
                TrazerAoTopo(existente);
                return;
            }

            var win = new GlebaDetalheWindow(gleba);
            _glebaDetalheWindows[gleba.Id] = win;
            // Neighbour changes inside the detail window refresh this panel at once; closing
            // refreshes again and frees the dictionary slot for that plot Id.
            win.ConfrontantesAtualizados += () =>
            {
                AtualizarPainelDireito();
            };
            win.Closed += (_, _) =>
            {
                _glebaDetalheWindows.Remove(gleba.Id);
                AtualizarPainelDireito();
            };
            // Shown modeless through AutoCAD so the drawing stays usable; TrazerAoTopo then lifts
            // it above the other windows.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(win);
            TrazerAoTopo(win);
        }

        private void BtnRemoverGleba_Click(object sender, RoutedEventArgs e)
        {
            var gleba = GridGlebas.SelectedItem as Gleba;
            if (gleba == null) return;

            var res = MessageBox.Show(
                $"Remover gleba \"{gleba.NomeGleba}\"?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                // Deletes the row and drops the item from the grid without a full reload; no
                // property-set push follows.
                DatabaseService.DeletarGleba(gleba.Id);
                _glebas.Remove(gleba);
                Log($"Gleba \"{gleba.NomeGleba}\" removida.");
            }
            catch (Exception ex)
            {
                Log("ERRO ao remover gleba: " + ex.Message);
            }
        }

        // ── Duplo clique nos cards ─────────────────────────────────────────────

        private void CardProprietarios_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The same handler serves the GroupBox MouseLeftButtonDown and the DataGrid
            // MouseDoubleClick; the click-count test turns single clicks into no-ops, so only
            // double clicks open the window.
            if (e.ClickCount < 2) return;
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Only one owners window exists at a time; a loaded one is brought forward and keeps
            // the property it was opened with.
            if (_proprietariosWindow != null && _proprietariosWindow.IsLoaded)
            {
                TrazerAoTopo(_proprietariosWindow);
                return;
            }
            _proprietariosWindow = new ProprietariosWindow(_imovelSelecionado);
            // Closing refreshes the panel so owner edits appear. The field keeps the closed
            // instance, which the IsLoaded test above then treats as absent.
            _proprietariosWindow.Closed += (_, _) => AtualizarPainelDireito();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_proprietariosWindow);
            TrazerAoTopo(_proprietariosWindow);
        }

        private void CardConfrontantes_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount < 2) return;
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (_confrontantesWindow != null && _confrontantesWindow.IsLoaded)
            {
                TrazerAoTopo(_confrontantesWindow);
                return;
            }
            // Same single-instance pattern as the owners window, for neighbours.
            _confrontantesWindow = new ConfrontantesWindow(_imovelSelecionado);
            _confrontantesWindow.Closed += (_, _) => AtualizarPainelDireito();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_confrontantesWindow);
            TrazerAoTopo(_confrontantesWindow);
        }

        // ── Gerar Memorial ────────────────────────────────────────────────────

        private void BtnGerarMemorialSgl_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel antes de gerar.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Sincroniza imóvel e confrontantes com o Civil ANTES de ler do banco para o memorial
            try { SincronizarImovelDoCivilSilencioso(_imovelSelecionado.Id); } catch { }

            // Checked after the sync; _glebas is the in-memory grid list, which the sync itself
            // does not reload.
            if (_glebas.Count == 0)
            { MessageBox.Show("Nenhuma gleba cadastrada para este imóvel.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var glebasComVertices = new List<(Gleba gleba, List<VerticeGleba> vertices)>();
            foreach (var g in _glebas)
            {
                // Every gleba needs at least three stored vertices, the smallest closed polygon;
                // the first one short stops the whole generation with a message naming it.
                var verts = DatabaseService.ListarVerticesGleba(g.Id);
                if (verts.Count < 3)
                { MessageBox.Show($"A gleba \"{g.NomeGleba}\" precisa de pelo menos 3 vértices salvos.\nAbra a gleba, carregue os vértices e salve antes de gerar o memorial.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                glebasComVertices.Add((g, verts));
            }

            bool    usarTextoManual = false;
            bool    incluirConj     = false;
            string? papelTimbrado   = null;
            // The area-identification choice appears only when the property has a manual
            // description; otherwise the dialog is 300 high instead of 560 and the automatic
            // identification is used.
            bool    temAreaManual   = !string.IsNullOrWhiteSpace(_imovelSelecionado.DescricaoAreaManual);

            // Carrega configurações do plugin para inicializar controles
            var stgTimbrado = PluginSettings.Carregar();

            // — Janela de opções (identificação da área + cônjuges + papel timbrado) —
            var dlgOpcoes = new Window
            {
                Title = "Opções do Memorial",
                Width = 560, Height = temAreaManual ? 560 : 300,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            };
            var panelOpcoes = new StackPanel { Margin = new Thickness(20) };

            RadioButton? rbManual = null;
            if (temAreaManual)
            {
                panelOpcoes.Children.Add(new TextBlock
                {
                    Text = "Identificação da Área",
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontSize = 14, Margin = new Thickness(0, 0, 0, 8)
                });

                var rbAuto = new RadioButton
                {
                    Content    = "Automático (dados do banco de dados)",
                    GroupName  = "TipoArea",
                    IsChecked  = true,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    Margin     = new Thickness(0, 0, 0, 4),
                };
                rbManual = new RadioButton
                {
                    Content    = "Manual (texto personalizado)",
                    GroupName  = "TipoArea",
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    Margin     = new Thickness(0, 0, 0, 10),
                };
                panelOpcoes.Children.Add(rbAuto);
                panelOpcoes.Children.Add(rbManual);

                panelOpcoes.Children.Add(new TextBlock
                {
                    Text       = "Preview:",
                    FontSize   = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                    Margin     = new Thickness(0, 0, 0, 4),
                });
                var txtPreview = new TextBox
                {
                    IsReadOnly                    = true,
                    TextWrapping                  = TextWrapping.Wrap,
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    Height                        = 100,
                    FontSize                      = 11,
                    Background                    = (System.Windows.Media.Brush)FindResource("PanelBrush"),
                    Foreground                    = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    BorderBrush                   = (System.Windows.Media.Brush)FindResource("BorderBrush"),
                };
                // The place name falls back to the property name for the preview text.
                var local = !string.IsNullOrWhiteSpace(_imovelSelecionado.Localidade)
                    ? _imovelSelecionado.Localidade
                    : _imovelSelecionado.NomeImovel;
                // Builds the automatic preview: optional place, registry district with document
                // type and number, optional CCIR code, then the registered area on a new line when
                // present. It is only displayed; the generator receives the manual text or null,
                // never this string.
                var textoAuto = $"Imóvel denominado {_imovelSelecionado.NomeImovel}" +
                    (!string.IsNullOrWhiteSpace(local) ? $", situado no local denominado {local}" : "") +
                    $", registrado no cartório de registro de imóveis da comarca de {_imovelSelecionado.ComarcaCartorio}, sob {_imovelSelecionado.TipoDocumento} nº {_imovelSelecionado.NumeroDocumento}" +
                    (!string.IsNullOrWhiteSpace(_imovelSelecionado.NumeroCcir) ? $", cadastrado no INCRA sob o código {_imovelSelecionado.NumeroCcir}" : "") + "." +
                    (!string.IsNullOrWhiteSpace(_imovelSelecionado.AreaRegistro) ? $"\nÁrea registrada em cartório: {_imovelSelecionado.AreaRegistro}" : "");
                var textoManualStr = _imovelSelecionado.DescricaoAreaManual;
                txtPreview.Text = textoAuto;
                panelOpcoes.Children.Add(txtPreview);

                // Each radio button swaps the preview text; rbManual stays null when there is no
                // manual text.
                rbAuto.Checked   += (_, _) => txtPreview.Text = textoAuto;
                rbManual.Checked += (_, _) => txtPreview.Text = textoManualStr;

                panelOpcoes.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 10) });
            }

            var chkConj = new CheckBox
            {
                Content = "Incluir cônjuges nos campos de assinatura",
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            panelOpcoes.Children.Add(chkConj);

            panelOpcoes.Children.Add(new TextBlock
            {
                Text       = "Papel Timbrado (opcional):",
                FontSize   = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin     = new Thickness(0, 0, 0, 4),
            });
            var stgTimbradoPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 0, 14),
            };
            // The stored letterhead path is shown only if that file still exists; otherwise the
            // box starts empty.
            var txtTimbrado = new TextBox
            {
                IsReadOnly        = true,
                Width             = 350,
                Text              = !string.IsNullOrEmpty(stgTimbrado.CaminhoPapelTimbrado)
                                        && System.IO.File.Exists(stgTimbrado.CaminhoPapelTimbrado)
                                        ? stgTimbrado.CaminhoPapelTimbrado : "",
                FontSize          = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            stgTimbradoPanel.Children.Add(txtTimbrado);

            var btnBrowseTimbrado = new Button
            {
                Content = "Selecionar",
                Padding = new Thickness(8, 4, 8, 4),
                Margin  = new Thickness(6, 0, 0, 0),
            };
            // Choosing or clearing a letterhead saves plugin settings at once, so the change
            // persists even if this dialog is then cancelled.
            btnBrowseTimbrado.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title  = "Selecionar Papel Timbrado",
                    Filter = "Documento Word (*.docx)|*.docx"
                };
                if (dlg.ShowDialog() == true)
                {
                    txtTimbrado.Text = dlg.FileName;
                    stgTimbrado.CaminhoPapelTimbrado = dlg.FileName;
                    stgTimbrado.Salvar();
                }
            };
            stgTimbradoPanel.Children.Add(btnBrowseTimbrado);

            var btnRemoverTimbrado = new Button
            {
                Content = "Limpar",
                Padding = new Thickness(10, 4, 10, 4),
                Margin  = new Thickness(4, 0, 0, 0),
                Style   = (Style)FindResource("SecondaryButton"),
            };
            btnRemoverTimbrado.Click += (_, _) =>
            {
                txtTimbrado.Text = "";
                stgTimbrado.CaminhoPapelTimbrado = "";
                stgTimbrado.Salvar();
            };
            stgTimbradoPanel.Children.Add(btnRemoverTimbrado);
            panelOpcoes.Children.Add(stgTimbradoPanel);

            var panelBtnsOpcoes = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnOkOpcoes = new Button { Content = "Gerar Memorial", Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 8, 0) };
            // Setting DialogResult closes the modal window and becomes the value ShowDialog
            // returns.
            btnOkOpcoes.Click += (_, _) => { dlgOpcoes.DialogResult = true; };
            panelBtnsOpcoes.Children.Add(btnOkOpcoes);

            var btnCancelOpcoes = new Button { Content = "Cancelar", Padding = new Thickness(10, 7, 10, 7) };
            btnCancelOpcoes.Click += (_, _) => { dlgOpcoes.DialogResult = false; };
            panelBtnsOpcoes.Children.Add(btnCancelOpcoes);

            panelOpcoes.Children.Add(panelBtnsOpcoes);
            dlgOpcoes.Content = panelOpcoes;

            if (dlgOpcoes.ShowDialog() != true) return;
            // rbManual is null when there is no manual description, so the null-conditional read
            // makes the choice false.
            usarTextoManual = rbManual?.IsChecked == true;
            incluirConj     = chkConj.IsChecked == true;
            // The path is checked again after the dialog, so a file that vanished in the meantime
            // is passed as null.
            papelTimbrado   = !string.IsNullOrEmpty(txtTimbrado.Text) && System.IO.File.Exists(txtTimbrado.Text)
                              ? txtTimbrado.Text : null;

            // The default name joins drawing name, property name and, if present, the document
            // number, each through SanitizarNome: drawing "Lote 5", property "Fazenda Alta" and
            // document "12.345" give "lote_5_fazenda_alta_matricula_12.345.docx".
            var dlgSaveMem = new Microsoft.Win32.SaveFileDialog
            {
                Title      = "Salvar Memorial Descritivo",
                Filter     = "Documento Word (*.docx)|*.docx",
                FileName   = $"{SanitizarNome(ObterNomeDwg())}_{SanitizarNome(_imovelSelecionado.NomeImovel)}" +
                             $"{(string.IsNullOrWhiteSpace(_imovelSelecionado.NumeroDocumento) ? "" : "_matricula_" + SanitizarNome(_imovelSelecionado.NumeroDocumento))}.docx",
                DefaultExt = "docx"
            };
            if (dlgSaveMem.ShowDialog() != true) return;

            // ── Motivo das glebas para o memorial ─────────────────────────────
            string? motivos = null;
            // The reason window appears only with more than one gleba; cancelling it aborts after
            // the save path was chosen, and nothing is written.
            if (glebasComVertices.Count > 1)
            {
                var dlgMotivo = new MotivoGlebasWindow { Owner = this };
                if (dlgMotivo.ShowDialog() != true) return;
                motivos = dlgMotivo.MotivoSelecionado;
            }

            try
            {
                var props       = DatabaseService.ListarProprietarios(_imovelSelecionado.Id);
                var perfil      = PerfilService.Carregar();
                // Each neighbour is paired with its own owner list for the signature and
                // description sections.
                var confrontantesComProprietarios = DatabaseService.ListarConfrontantes(_imovelSelecionado.Id)
                    .Select(c => (c, DatabaseService.ListarConfrontanteProprietarios(c.Id)))
                    .ToList();
                // Settings are read again rather than reusing stgTimbrado, so decimals and
                // coordinate source reflect the latest saved values; fonteUtm is the negation of
                // ModoGeografico.
                var stgMem      = PluginSettings.Carregar();
                // The SGL table uses fixed formats: no UTM in the table, two decimals for
                // distances and azimuths without seconds. The manual description goes only when
                // chosen, otherwise null.
                MemorialDescritivoService.GerarDocx(_imovelSelecionado, props, glebasComVertices,
                    usarUtm: false, casasDecimaisDistancia: 2,
                    azimutComSegundos: false, caminhoDestino: dlgSaveMem.FileName,
                    decCoordenadas: stgMem.DecCoordenadas, decCota: stgMem.DecCota, fonteUtm: !stgMem.ModoGeografico,
                    perfil: perfil,
                    confrontantes: confrontantesComProprietarios,
                    descricaoAreaManual: usarTextoManual ? _imovelSelecionado.DescricaoAreaManual : null,
                    incluirConjugesAssinatura: incluirConj,
                    papelTimbrado: papelTimbrado,
                    motivoGlebas: motivos);
                Log($"Memorial DOCX salvo: {dlgSaveMem.FileName}");
                ArquivoHelper.AbrirArquivo(dlgSaveMem.FileName);
            }
            catch (Exception ex)
            {
                Log("ERRO ao gerar memorial DOCX: " + ex.Message);
                MessageBox.Show("Erro ao gerar memorial:\n" + ex.Message, "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnGerarMemorialUtm_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel antes de gerar.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Sincroniza imóvel e confrontantes com o Civil ANTES de ler do banco para o memorial
            try { SincronizarImovelDoCivilSilencioso(_imovelSelecionado.Id); } catch { }

            if (_glebas.Count == 0)
            { MessageBox.Show("Nenhuma gleba cadastrada para este imóvel.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var glebasComVertices = new List<(Gleba gleba, List<VerticeGleba> vertices)>();
            foreach (var g in _glebas)
            {
                var verts = DatabaseService.ListarVerticesGleba(g.Id);
                if (verts.Count < 3)
                { MessageBox.Show($"A gleba \"{g.NomeGleba}\" precisa de pelo menos 3 vértices salvos.\nAbra a gleba, carregue os vértices e salve antes de gerar o memorial.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                glebasComVertices.Add((g, verts));
            }

            // The UTM path takes its options from MemorialUtmOpcoesWindow instead of an inline
            // dialog: azimuth format, decimals, manual text, spouses and letterhead. A missing
            // ResultadoFinal counts as cancelled.
            var dlg = new Views.Sigef.MemorialUtmOpcoesWindow(_imovelSelecionado) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.ResultadoFinal == null) return;
            var res = dlg.ResultadoFinal;

            // Same naming as the SGL memorial, with "_UTM" before the extension.
            var dlgSaveUtm = new Microsoft.Win32.SaveFileDialog
            {
                Title      = "Salvar Memorial Descritivo UTM",
                Filter     = "Documento Word (*.docx)|*.docx",
                FileName   = $"{SanitizarNome(ObterNomeDwg())}_{SanitizarNome(_imovelSelecionado.NomeImovel)}" +
                             $"{(string.IsNullOrWhiteSpace(_imovelSelecionado.NumeroDocumento) ? "" : "_matricula_" + SanitizarNome(_imovelSelecionado.NumeroDocumento))}_UTM.docx",
                DefaultExt = "docx"
            };
            if (dlgSaveUtm.ShowDialog() != true) return;

            // ── Motivo das glebas para o memorial ─────────────────────────────
            string? motivos = null;
            if (glebasComVertices.Count > 1)
            {
                var dlgMotivo = new MotivoGlebasWindow { Owner = this };
                if (dlgMotivo.ShowDialog() != true) return;
                motivos = dlgMotivo.MotivoSelecionado;
            }

            try
            {
                var propsUtm        = DatabaseService.ListarProprietarios(_imovelSelecionado.Id);
                var perfilUtm       = PerfilService.Carregar();
                var confrontantesUtm = DatabaseService.ListarConfrontantes(_imovelSelecionado.Id)
                    .Select(c => (c, DatabaseService.ListarConfrontanteProprietarios(c.Id)))
                    .ToList();
                var stgUtm = PluginSettings.Carregar();
                // Distance and coordinate decimals come from the dialog, elevation decimals from
                // plugin settings.
                MemorialDescritivoUtmService.GerarDocxUtm(_imovelSelecionado, propsUtm, glebasComVertices,
                    res.AzimuteComSegundos, res.CasasDecimaisDistancia, res.CasasDecimaisCoordenadas,
                    decCota: stgUtm.DecCota, dlgSaveUtm.FileName,
                    perfil: perfilUtm,
                    confrontantes: confrontantesUtm,
                    descricaoAreaManual: res.UsarTextoManual ? _imovelSelecionado.DescricaoAreaManual : null,
                    incluirConjugesAssinatura: res.IncluirConjugesAssinatura,
                    papelTimbrado: res.PapelTimbrado,
                    motivoGlebas: motivos);
                Log($"Memorial UTM DOCX salvo: {dlgSaveUtm.FileName}");
                ArquivoHelper.AbrirArquivo(dlgSaveUtm.FileName);
            }
            catch (Exception ex)
            {
                Log("ERRO ao gerar memorial UTM: " + ex.Message);
                MessageBox.Show("Erro ao gerar memorial UTM:\n" + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Gerar Cartas de Anuência ───────────────────────────────────────────

        private void BtnGerarCartasAnuencia_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel antes de gerar.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (_glebas.Count == 0)
            { MessageBox.Show("Nenhuma gleba cadastrada para este imóvel.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var glebasComVertices = new List<(Gleba gleba, List<VerticeGleba> vertices)>();
            foreach (var g in _glebas)
            {
                var verts = DatabaseService.ListarVerticesGleba(g.Id);
                if (verts.Count < 3)
                {
                    MessageBox.Show(
                        $"A gleba \"{g.NomeGleba}\" precisa de pelo menos 3 vértices salvos.\nAbra a gleba, carregue os vértices e salve antes de gerar as cartas.",
                        "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                glebasComVertices.Add((g, verts));
            }

            // Neighbours are read from the database rather than from the grid collection, and at
            // least one is required before the options window opens.
            var confrontantes = DatabaseService.ListarConfrontantes(_imovelSelecionado.Id);
            if (confrontantes.Count == 0)
            {
                MessageBox.Show(
                    "Este imóvel não tem confrontantes cadastrados.\nCadastre os confrontantes na seção \"Confrontantes\" antes de gerar cartas de anuência.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Para cada confrontante, monta o resumo com os nomes dos proprietários.
            foreach (var c in confrontantes)
            {
                var propsConf = DatabaseService.ListarConfrontanteProprietarios(c.Id);
                c.ProprietariosResumo = string.Join("; ", propsConf.Select(cp =>
                    string.IsNullOrWhiteSpace(cp.Cpf) ? cp.Nome : $"{cp.Nome} (CPF: {cp.Cpf})"));
            }

            // The options window receives the neighbours with their owner summaries already set,
            // plus the glebas with vertices; its Resultado supplies both the chosen neighbours and
            // the letter options.
            var dlgOpcoes = new CartaAnuenciaOpcoesWindow(_imovelSelecionado, confrontantes, glebasComVertices)
            {
                Owner = this
            };
            if (dlgOpcoes.ShowDialog() != true || dlgOpcoes.Resultado == null) return;

            var dlgSave = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Salvar Cartas de Anuência",
                Filter = "Documento Word (*.docx)|*.docx",
                FileName = $"{SanitizarNome(ObterNomeDwg())}_{SanitizarNome(_imovelSelecionado.NomeImovel)}_anuencias.docx",
                DefaultExt = "docx"
            };
            if (dlgSave.ShowDialog() != true) return;

            try
            {
                var props = DatabaseService.ListarProprietarios(_imovelSelecionado.Id);
                var perfil = PerfilService.Carregar();
                // GerarCartas returns a count of letters and a list of warnings; every warning is
                // logged before the outcome decides what the user sees.
                var resultado = CartaAnuenciaService.GerarCartas(
                    _imovelSelecionado,
                    props,
                    glebasComVertices,
                    dlgOpcoes.Resultado.ConfrontantesSelecionados,
                    perfil,
                    dlgSave.FileName,
                    dlgOpcoes.Resultado.Opcoes);

                Log($"Cartas de anuência: {resultado.Geradas} gerada(s) em {dlgSave.FileName}");
                foreach (var aviso in resultado.Avisos)
                    Log($"[CartaAnuencia] {aviso}");

                // With zero letters, a warning box lists the reasons and the file is not opened.
                if (resultado.Geradas == 0)
                {
                    var msgVazio = new System.Text.StringBuilder();
                    msgVazio.AppendLine("Nenhuma carta foi gerada.");
                    if (resultado.Avisos.Count > 0)
                    {
                        msgVazio.AppendLine();
                        foreach (var aviso in resultado.Avisos)
                            msgVazio.AppendLine($"• {aviso}");
                    }
                    MessageBox.Show(msgVazio.ToString(), "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // With letters and warnings, the box lists the warnings and the file is opened
                // anyway.
                if (resultado.Avisos.Count > 0)
                {
                    var msgAvisos = new System.Text.StringBuilder();
                    msgAvisos.AppendLine($"{resultado.Geradas} carta(s) gerada(s), com avisos:");
                    foreach (var aviso in resultado.Avisos)
                        msgAvisos.AppendLine($"• {aviso}");
                    MessageBox.Show(msgAvisos.ToString(), "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                ArquivoHelper.AbrirArquivo(dlgSave.FileName);
            }
            catch (Exception ex)
            {
                Log("ERRO ao gerar cartas de anuência: " + ex.Message);
                MessageBox.Show("Erro ao gerar cartas de anuência:\n" + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Gerar Lote ─────────────────────────────────────────────────────────

        private async void BtnGerarLote_Click(object sender, RoutedEventArgs e)
        {
            // Works on a list of properties rather than the current selection; with exactly one
            // property in the drawing that one is used without asking.
            var imoveisSelecionados = SelecionarImoveisParaLote();
            if (imoveisSelecionados == null || imoveisSelecionados.Count == 0) return;

            // Only the selection dialog runs before this options window; no file is touched until
            // the destination folder is chosen.
            var winOpcoes = new Window
            {
                Title = "Geração em Lote",
                Width = 420, Height = 290,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            };
            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = $"{imoveisSelecionados.Count} imóvel(is) selecionado(s). O que deseja gerar?",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var chkSgl = new CheckBox
            {
                Content = "Memorial Descritivo SGL (.docx)",
                IsChecked = true,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(chkSgl);

            var chkUtm = new CheckBox
            {
                Content = "Memorial Descritivo UTM (.docx)",
                IsChecked = false,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(chkUtm);

            var chkOds = new CheckBox
            {
                Content = "Planilha ODS (.ods)",
                IsChecked = true,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(chkOds);

            var chkCartas = new CheckBox
            {
                Content = "Cartas de Anuência (.docx — todos os confrontantes que assinam e têm vértices)",
                IsChecked = false,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(chkCartas);

            var panelBtns = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnOk = new Button { Content = "Gerar", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 0) };
            btnOk.Click += (_, _) => { winOpcoes.DialogResult = true; };
            panelBtns.Children.Add(btnOk);

            var btnCancel = new Button { Content = "Cancelar", Padding = new Thickness(12, 7, 12, 7) };
            btnCancel.Click += (_, _) => { winOpcoes.DialogResult = false; };
            panelBtns.Children.Add(btnCancel);

            panel.Children.Add(panelBtns);
            winOpcoes.Content = panel;

            if (winOpcoes.ShowDialog() != true) return;

            // Nothing ticked ends silently before any file dialog.
            bool gerarSgl   = chkSgl.IsChecked == true;
            bool gerarUtm   = chkUtm.IsChecked == true;
            bool gerarOds   = chkOds.IsChecked == true;
            bool gerarCartas = chkCartas.IsChecked == true;
            if (!gerarSgl && !gerarUtm && !gerarOds && !gerarCartas) return;

            // A save dialog doubles as a folder picker: only the directory of the chosen name is
            // kept, and each document gets its own name inside it.
            var dlgSave = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Selecione a pasta de destino (o nome do arquivo será ignorado)",
                Filter = "Pasta|*.*",
                FileName = "selecione_pasta",
            };
            if (dlgSave.ShowDialog() != true) return;
            var pasta = System.IO.Path.GetDirectoryName(dlgSave.FileName) ?? "";

            var dwgNome = ObterNomeDwg();
            // Settings and professional profile are read once for the whole batch.
            var stgMem = PluginSettings.Carregar();
            var perfil = PerfilService.Carregar();

            string templateOds = "";
            if (gerarOds)
            {
                // Template lookup order: the plugin assembly's folder, then the drawing's folder,
                // then a fixed path; if none exists the batch stops before generating anything.
                var pastaDoPlugin = System.IO.Path.GetDirectoryName(
                    typeof(Services.OdsGenerator).Assembly.Location) ?? "";
                templateOds = System.IO.Path.Combine(pastaDoPlugin, "sigef_planilha_modelo_1.4_rc5.ods");
                var dwgPathOds = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Database?.Filename;
                if (!System.IO.File.Exists(templateOds) && !string.IsNullOrEmpty(dwgPathOds))
                    templateOds = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(dwgPathOds)!,
                        "sigef_planilha_modelo_1.4_rc5.ods");
                if (!System.IO.File.Exists(templateOds))
                    templateOds = @"C:\PLUGIN_C3D_TOPOGRAFIA\sigef_planilha_modelo_1.4_rc5.ods";
                if (!System.IO.File.Exists(templateOds))
                {
                    MessageBox.Show("Template ODS não encontrado.", "SIGEF",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // The reason is asked once, only when memorials are wanted and at least one selected
            // property has more than one gleba; it is later passed only to properties with several
            // glebas.
            string? motivos = null;
            if (gerarSgl || gerarUtm)
            {
                // Pergunta uma vez qualquer com mais de 1 gleba
                bool qualquerMultiGlebas = imoveisSelecionados.Any(im =>
                    DatabaseService.ListarGlebas(im.Id).Count > 1);
                if (qualquerMultiGlebas)
                {
                    var dlgMotivo = new MotivoGlebasWindow { Owner = this };
                    if (dlgMotivo.ShowDialog() != true) return;
                    motivos = dlgMotivo.MotivoSelecionado;
                }
            }

            // The wait window is modeless; the finally below calls PermitirFechar and then Close
            // on it whatever happens in the loop.
            var aguarde = new AguardeWindow($"Gerando documentos em lote...\n{imoveisSelecionados.Count} imóvel(is)");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);

            int totalGerados = 0;
            var erros = new System.Collections.Generic.List<string>();

            try
            {
                foreach (var imovel in imoveisSelecionados)
                {
                    // Every property uses the same naming pattern as the single-document handlers,
                    // with a suffix per document type.
                    var nomeBase = $"{SanitizarNome(dwgNome)}_{SanitizarNome(imovel.NomeImovel)}" +
                                   (string.IsNullOrWhiteSpace(imovel.NumeroDocumento)
                                       ? "" : $"_matricula_{SanitizarNome(imovel.NumeroDocumento)}");

                    var glebas = DatabaseService.ListarGlebas(imovel.Id);
                    var props  = DatabaseService.ListarProprietarios(imovel.Id);
                    var confs  = DatabaseService.ListarConfrontantes(imovel.Id);
                    var confrontantesComProprietarios = confs
                        .Select(c => (c, DatabaseService.ListarConfrontanteProprietarios(c.Id)))
                        .ToList();

                    var glebasComVertices = new System.Collections.Generic.List<(Gleba gleba, List<VerticeGleba> vertices)>();
                    bool todasValidas = true;
                    // One gleba with fewer than three vertices, or no glebas at all, skips every
                    // document of that property and records a single error line.
                    foreach (var g in glebas)
                    {
                        var verts = DatabaseService.ListarVerticesGleba(g.Id);
                        if (verts.Count < 3) { todasValidas = false; break; }
                        glebasComVertices.Add((g, verts));
                    }
                    if (!todasValidas || glebasComVertices.Count == 0)
                    {
                        erros.Add($"{imovel.NomeImovel}: sem vértices suficientes");
                        continue;
                    }

                    // Each output has its own try, so a failing memorial does not stop the
                    // spreadsheet or letters of the same property; totalGerados counts files, not
                    // properties.
                    if (gerarSgl)
                    {
                        try
                        {
                            var caminhoDocx = System.IO.Path.Combine(pasta, $"{nomeBase}.docx");
                            // In batch mode the manual description is used whenever it exists,
                            // spouses are never included, and the letterhead comes from settings
                            // only if its file exists.
                            var manualSgl   = !string.IsNullOrWhiteSpace(imovel.DescricaoAreaManual)
                                              ? imovel.DescricaoAreaManual : null;
                            MemorialDescritivoService.GerarDocx(
                                imovel, props, glebasComVertices, usarUtm: false,
                                casasDecimaisDistancia: 2, azimutComSegundos: false,
                                caminhoDestino: caminhoDocx, decCoordenadas: stgMem.DecCoordenadas, decCota: stgMem.DecCota, fonteUtm: !stgMem.ModoGeografico,
                                perfil: perfil, confrontantes: confrontantesComProprietarios,
                                descricaoAreaManual: manualSgl, incluirConjugesAssinatura: false,
                                papelTimbrado: !string.IsNullOrEmpty(stgMem.CaminhoPapelTimbrado)
                                                     && System.IO.File.Exists(stgMem.CaminhoPapelTimbrado)
                                                     ? stgMem.CaminhoPapelTimbrado : null,
                                motivoGlebas: glebasComVertices.Count > 1 ? motivos : null);
                            totalGerados++;
                        }
                        catch (Exception ex) { erros.Add($"{imovel.NomeImovel} (DOCX): {ex.Message}"); }
                    }

                    if (gerarUtm)
                    {
                        try
                        {
                            var caminhoDocx = System.IO.Path.Combine(pasta, $"{nomeBase}_UTM.docx");
                            var manualUtm   = !string.IsNullOrWhiteSpace(imovel.DescricaoAreaManual)
                                              ? imovel.DescricaoAreaManual : null;
                            // Batch UTM memorials use fixed formats: azimuths without seconds and
                            // two decimals for distances and coordinates.
                            MemorialDescritivoUtmService.GerarDocxUtm(
                                imovel, props, glebasComVertices,
                                azimuteComSegundos: false,
                                casasDecimaisDistancia: 2,
                                casasDecimaisCoordenadas: 2,
                                decCota: stgMem.DecCota,
                                caminhoDocx,
                                perfil: perfil,
                                confrontantes: confrontantesComProprietarios,
                                descricaoAreaManual: manualUtm,
                                incluirConjugesAssinatura: false,
                                papelTimbrado: !string.IsNullOrEmpty(stgMem.CaminhoPapelTimbrado)
                                                     && System.IO.File.Exists(stgMem.CaminhoPapelTimbrado)
                                                     ? stgMem.CaminhoPapelTimbrado : null,
                                motivoGlebas: glebasComVertices.Count > 1 ? motivos : null);
                            totalGerados++;
                        }
                        catch (Exception ex) { erros.Add($"{imovel.NomeImovel} (DOCX UTM): {ex.Message}"); }
                    }

                    if (gerarOds)
                    {
                        try
                        {
                            var caminhoOds   = System.IO.Path.Combine(pasta, $"{nomeBase}.ods");
                            // Values are copied into locals so the background task works only on
                            // these references and not on fields that could change while awaiting.
                            var imovelRef    = imovel;
                            var glebasRef    = glebasComVertices;
                            var propsRef     = props;
                            var tmplRef      = templateOds;
                            var outPath      = caminhoOds;
                            var usarUtmOds   = !stgMem.ModoGeografico;
                            var decCoordOds  = stgMem.DecCoordenadas;
                            var decCotaOds   = stgMem.DecCota;
                            var decSigmaOds  = stgMem.DecSigma;

                            // Only the spreadsheet leaves the UI thread; the await lets the UI
                            // process messages while it runs, and memorials and letters run
                            // synchronously in between.
                            await System.Threading.Tasks.Task.Run(() =>
                                Services.OdsGenerator.Gerar(imovelRef, propsRef, glebasRef,
                                    tmplRef, outPath,
                                    usarUtm: usarUtmOds,
                                    decCoordenadas: decCoordOds,
                                    decCota: decCotaOds,
                                    decSigma: decSigmaOds));
                            totalGerados++;
                        }
                        catch (Exception ex) { erros.Add($"{imovel.NomeImovel} (ODS): {ex.Message}"); }
                    }

                    // ── Cartas de Anuência ────────────────────────────────────
                    if (gerarCartas)
                    {
                        try
                        {
                            // Only the neighbour objects are needed here; their owners are looked
                            // up again by the letter service's inputs.
                            var confrontantes = confrontantesComProprietarios.Select(c => c.c).ToList();

                            // Filtro: apenas confrontantes que NÃO marcaram "não assina" E que
                            // estão realmente referenciados em pelo menos um vértice de alguma gleba
                            // do imóvel.
                            var elegiveis = confrontantes
                                .Where(c => !c.NaoAssina)
                                .Where(c => glebasComVertices.Any(gv =>
                                    gv.vertices.Any(v => v.ConfrontanteId == c.Id)))
                                .ToList();

                            // With no eligible neighbour the property gets an error entry and no
                            // letters file.
                            if (elegiveis.Count == 0)
                            {
                                erros.Add(
                                    $"{imovel.NomeImovel} (Carta): nenhum confrontante elegível " +
                                    "(sem vértices vinculados ou todos marcados como 'não assina')");
                            }
                            else
                            {
                                var caminhoCartas = System.IO.Path.Combine(pasta, $"{nomeBase}_anuencias.docx");
                                // Batch letters use fixed options: SGL coordinates, azimuths
                                // without seconds, two decimals for distances, today's date,
                                // IncluirProprietarioRetificando, IncluirResponsavelTecnico and
                                // IncluirNomeImovelConfrontante on, spouses off and the full
                                // excerpt.
                                var opcoes = new CartaAnuenciaService.Opcoes
                                {
                                    UsarUtm = false,
                                    AzimuteComSegundos = false,
                                    CasasDecimaisDistancia = 2,
                                    DecCoordenadas = stgMem.DecCoordenadas,
                                    DecCota = stgMem.DecCota,
                                    FonteUtm = !stgMem.ModoGeografico,
                                    Data = DateTime.Today,
                                    PapelTimbrado = !string.IsNullOrEmpty(stgMem.CaminhoPapelTimbrado)
                                                     && System.IO.File.Exists(stgMem.CaminhoPapelTimbrado)
                                                     ? stgMem.CaminhoPapelTimbrado : null,
                                    IncluirProprietarioRetificando = true,
                                    IncluirResponsavelTecnico = true,
                                    IncluirConjuges = false,
                                    TrechoResumido = false,
                                    IncluirNomeImovelConfrontante = true,
                                };
                                var res = CartaAnuenciaService.GerarCartas(
                                    imovel, props, glebasComVertices, elegiveis, perfil,
                                    caminhoCartas, opcoes);

                                // One letters file counts once however many letters it holds; a
                                // file with none becomes an error carrying the service's warnings.
                                if (res.Geradas > 0)
                                    totalGerados++;
                                else
                                    erros.Add($"{imovel.NomeImovel} (Carta): nenhuma carta gerada — " +
                                              string.Join("; ", res.Avisos));
                            }
                        }
                        catch (Exception ex) { erros.Add($"{imovel.NomeImovel} (Carta): {ex.Message}"); }
                    }
                }
            }
            finally
            {
                // Runs even when an exception escapes the loop, so the wait window never stays
                // open.
                aguarde.PermitirFechar();
                aguarde.Close();
            }

            // The summary appears only when errors occurred; a clean batch just opens the folder.
            if (erros.Count > 0)
            {
                var msg = new System.Text.StringBuilder();
                msg.AppendLine($"{totalGerados} documento(s) gerado(s) em:\n{pasta}");
                msg.AppendLine($"\n{erros.Count} erro(s):");
                foreach (var err in erros) msg.AppendLine($"  • {err}");
                MessageBox.Show(msg.ToString(), "Geração em Lote", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The folder opens whenever at least one file was produced, even alongside errors.
            if (totalGerados > 0) ArquivoHelper.AbrirPasta(pasta);
        }

        // ── Buscar Imóvel Vizinho ──────────────────────────────────────────────

        private void BtnBuscarVizinhos_Click(object sender, RoutedEventArgs e)
        {
            var gleba = GridGlebas.SelectedItem as Gleba;
            var vertices = gleba != null
                ? DatabaseService.ListarVerticesGleba(gleba.Id)
                : null;
            var win = new SigefBuscaWindow(_imovelSelecionado, gleba, vertices);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(win);
            win.Activate();
        }

        // ── Editor de templates (.tmpl) ─────────────────────────────────────────
        // "Gerar" in the editor renders the chosen template for the selected property to a .docx.
        private void BtnEditorTemplates_Click(object sender, RoutedEventArgs e)
        {
            var win = new TemplateEditorV2Window { Owner = this };
            if (win.ShowDialog() != true || !win.GerarSolicitado || _imovelSelecionado == null) return;
            var dlgSave = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Documento Word (*.docx)|*.docx", DefaultExt = "docx",
                FileName = $"{SanitizarNome(ObterNomeDwg())}_{SanitizarNome(_imovelSelecionado.NomeImovel)}.docx"
            };
            if (dlgSave.ShowDialog() != true) return;
            try
            {
                var stg = PluginSettings.Carregar();
                var dados = new TemplateRenderer.RenderData
                {
                    Imovel         = _imovelSelecionado,
                    Proprietarios  = DatabaseService.ListarProprietarios(_imovelSelecionado.Id),
                    Confrontantes  = DatabaseService.ListarConfrontantes(_imovelSelecionado.Id)
                        .Select(c => (c, DatabaseService.ListarConfrontanteProprietarios(c.Id))).ToList(),
                    Perfil         = PerfilService.Carregar(),
                    Glebas         = _glebas.Select(g => (g, DatabaseService.ListarVerticesGleba(g.Id))).ToList(),
                    DecCoordenadas = stg.DecCoordenadas, DecCota = stg.DecCota, FonteUtm = !stg.ModoGeografico,
                    DadosParcelas  = CivilReader.LerDadosParcelas(_glebas),
                };
                DocxWriter.Save(TemplateRenderer.RenderFile(win.TemplateSelecionadoCaminho!, dados), dlgSave.FileName);
                Log($"Documento do template salvo: {dlgSave.FileName}");
                ArquivoHelper.AbrirArquivo(dlgSave.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao gerar pelo template:\n" + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Inserir Assinaturas na Planta ──────────────────────────────────────

        private void BtnInserirAssinaturas_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // A dialog built in code collects what to insert and the plotting parameters before
            // the service runs.
            var win = new Window
            {
                Title = "Inserir Assinaturas na Planta",
                Width = 420, Height = 340,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            };
            var panel = new StackPanel { Margin = new Thickness(16) };

            // Checkbox Confrontantes
            var chkConf = new CheckBox
            {
                Content = "Confrontantes",
                IsChecked = true,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 4),
            };
            panel.Children.Add(chkConf);

            // Checkbox Proprietários
            var chkProp = new CheckBox
            {
                Content = "Proprietários",
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 4),
            };
            panel.Children.Add(chkProp);

            // Checkbox Cônjuges
            var chkConj = new CheckBox
            {
                Content = "Incluir cônjuges",
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 10),
            };
            panel.Children.Add(chkConj);

            // Tamanho do texto (mm no papel)
            var painelTxtSize = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            painelTxtSize.Children.Add(new TextBlock { Text = "Tamanho do texto (mm):", VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"), Margin = new Thickness(0,0,8,0) });
            // Defaults are 2.0 mm text, scale 1:1000 and four blank lines for signing.
            var txtAltura = new TextBox { Text = "2.0", Width = 50, VerticalAlignment = VerticalAlignment.Center };
            painelTxtSize.Children.Add(txtAltura);
            panel.Children.Add(painelTxtSize);

            // Escala de plotagem
            var painelEscala = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            painelEscala.Children.Add(new TextBlock { Text = "Escala de plotagem:  1:", VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"), Margin = new Thickness(0,0,4,0) });
            var txtEscala = new TextBox { Text = "1000", Width = 70, VerticalAlignment = VerticalAlignment.Center };
            painelEscala.Children.Add(txtEscala);
            panel.Children.Add(painelEscala);

            // Linhas de espaço para assinatura
            var painelLinhas = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            painelLinhas.Children.Add(new TextBlock { Text = "Linhas de espaço para assinatura:", VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"), Margin = new Thickness(0,0,8,0) });
            var txtLinhas = new TextBox { Text = "4", Width = 40, VerticalAlignment = VerticalAlignment.Center };
            painelLinhas.Children.Add(txtLinhas);
            panel.Children.Add(painelLinhas);

            // Botões OK / Cancelar
            var panelBtns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnOk = new Button { Content = "Inserir", Padding = new Thickness(12,7,12,7), Margin = new Thickness(0,0,8,0) };
            btnOk.Click += (_, _) => { win.DialogResult = true; };
            panelBtns.Children.Add(btnOk);
            var btnCancel = new Button { Content = "Cancelar", Padding = new Thickness(12,7,12,7) };
            btnCancel.Click += (_, _) => { win.DialogResult = false; };
            panelBtns.Children.Add(btnCancel);
            panel.Children.Add(panelBtns);

            win.Content = panel;

            if (win.ShowDialog() != true) return;

            var inserirConf = chkConf.IsChecked == true;
            var inserirProp = chkProp.IsChecked == true;

            // At least one of neighbours or owners is required; the spouse option alone inserts
            // nothing.
            if (!inserirConf && !inserirProp)
            {
                MessageBox.Show("Selecione ao menos uma opção.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The height accepts a comma or a dot, so "2,5" becomes 2.5. Unparsable or
            // non-positive entries leave 0 and fall back to the defaults below: "abc" gives 2.0
            // mm, and a scale of "-3" gives 1000.
            double.TryParse(txtAltura.Text.Trim().Replace(",", "."),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double altura);
                int.TryParse(txtEscala.Text.Trim(), out int escala);
                int.TryParse(txtLinhas.Text.Trim(), out int linhas);

            var opcoes = new Services.AssinaturasPlantaService.Opcoes
            {
                InserirConfrontantes       = chkConf.IsChecked == true,
                InserirProprietarios       = chkProp.IsChecked == true,
                IncluirConjuges            = chkConj.IsChecked == true,
                AlturaTextoPapel           = altura > 0 ? altura : 2.0,
                EscalaPlotagem             = escala > 0 ? escala : 1000,
                LinhasEspacoAssinatura     = linhas > 0 ? linhas : 4,
            };

            // The window hides while the service runs so the drawing can be used, and is shown and
            // activated again in finally even after an error.
            this.Hide();
            try
            {
                Services.AssinaturasPlantaService.Executar(_imovelSelecionado, opcoes);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Show(); this.Activate();
            }
        }

        // ── Importar Pontos ────────────────────────────────────────────────────

        private void BtnImportarPontos_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ImportarPontosTxtWindow();
            if (dlg.ShowDialog() != true) return;

            try
            {
                Log($"Importando pontos de: {System.IO.Path.GetFileName(dlg.CaminhoArquivo)}...");

                // Returns counts of created points, reused points and error lines plus a list of
                // coordinate conflicts; the conflicts get a second box only when there are any.
                var (criados, reusados, erros, conflitos) = PontosImportService.Importar(
                    dlg.CaminhoArquivo, dlg.Config);

                var msg =
                    $"Importação concluída!\n\n" +
                    $"Pontos criados:  {criados}\n" +
                    $"Pontos reusados: {reusados}\n" +
                    $"Linhas com erro: {erros}";

                Log($"Importação concluída — criados: {criados}, reusados: {reusados}, erros: {erros}.");
                MessageBox.Show(msg, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);

                if (conflitos.Count > 0)
                    MessageBox.Show(
                        CogoPointDedupService.FormatarConflitos(conflitos),
                        "Conflitos de coordenadas",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Log("ERRO na importação: " + ex.Message);
                MessageBox.Show("Erro:\n" + ex.Message, "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Importar ODS ───────────────────────────────────────────────────────

        private void BtnImportarOds_Click(object sender, RoutedEventArgs e)
        {
            // Receives the selected property or null, runs modeless, and reloads the property list
            // when it closes.
            var win = new OdsImportWindow(LstImoveis.SelectedItem as Imovel);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(win);
            win.Activate();
            win.Closed += (_, _) => CarregarListaImoveis();
        }

        private void BtnCalcularAreaSgl_Click(object sender, RoutedEventArgs e)
        {
            // Targets come from the ListBox source, so they match the properties the user sees.
            var imoveis = (LstImoveis.ItemsSource as IEnumerable<Imovel>)?.ToList()
                          ?? new List<Imovel>();
            if (imoveis.Count == 0)
            {
                MessageBox.Show("Nenhum imóvel cadastrado.", "TopoSuite",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Se há um imóvel selecionado e mais de um cadastrado, pergunta o escopo
            List<Imovel> imoveisAlvo;
            // Only with a selected property and more than one registered does it ask for scope;
            // otherwise all listed properties are processed.
            if (_imovelSelecionado != null && imoveis.Count > 1)
            {
                var resp = MessageBox.Show(
                    $"Calcular a área SGL apenas do imóvel selecionado (\"{_imovelSelecionado.NomeImovel}\") ou de TODOS os {imoveis.Count} imóveis cadastrados?\n\n" +
                    "• Sim → apenas o selecionado\n• Não → todos os imóveis\n• Cancelar → não fazer nada",
                    "Calcular Área SGL",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (resp == MessageBoxResult.Cancel) return;
                imoveisAlvo = (resp == MessageBoxResult.Yes) ? new List<Imovel> { _imovelSelecionado } : imoveis;
            }
            else
            {
                imoveisAlvo = imoveis;
            }

            var stg     = PluginSettings.Carregar();
            int calculadas   = 0;
            int glebasPuladas = 0;
            int imoveisSemGlebas = 0;
            var nomesImoveisSemGlebas = new List<string>();

            foreach (var imovel in imoveisAlvo)
            {
                // Totals accumulate per property; properties without glebas are named in the
                // report and left out of the property count, so three targets with one empty
                // report "... em 2 imóvel(is)" and log 2/3.
                var (c, p, semGlebas) = CalcularAreaSglDoImovel(imovel, stg);
                calculadas     += c;
                glebasPuladas  += p;
                if (semGlebas)
                {
                    nomesImoveisSemGlebas.Add(imovel.NomeImovel);
                    imoveisSemGlebas++;
                }
            }

            // Recarrega o painel da direita se o imóvel atualmente selecionado pertence ao lote
            AtualizarPainelDireito();

            var msgSb = new System.Text.StringBuilder();
            msgSb.AppendLine($"{calculadas} gleba(s) calculada(s) em {imoveisAlvo.Count - imoveisSemGlebas} imóvel(is).");
            if (glebasPuladas > 0)
                msgSb.AppendLine($"{glebasPuladas} gleba(s) pulada(s) (sem vértices UTM válidos).");
            if (nomesImoveisSemGlebas.Count > 0)
            {
                msgSb.AppendLine();
                msgSb.AppendLine($"{nomesImoveisSemGlebas.Count} imóvel(is) sem glebas cadastradas:");
                foreach (var n in nomesImoveisSemGlebas)
                    msgSb.AppendLine($"  • {n}");
            }

            Log($"Área SGL: {calculadas} gleba(s) calculada(s) em {imoveisAlvo.Count - imoveisSemGlebas}/{imoveisAlvo.Count} imóvel(is).");
            MessageBox.Show(msgSb.ToString(), "TopoSuite — Calcular Área SGL",
                MessageBoxButton.OK,
                calculadas > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>Calcula área SGL de todas as glebas de um imóvel, salva no banco e no PSet.</summary>
        private static (int calculadas, int puladas, bool semGlebas) CalcularAreaSglDoImovel(Imovel imovel, PluginSettings stg)
        {
            var glebas = DatabaseService.ListarGlebas(imovel.Id);
            // Zero glebas reports semGlebas with nothing counted.
            if (glebas.Count == 0) return (0, 0, true);

            int calculadas = 0, puladas = 0;
            // The last argument of CalcularAreaSgl receives the negation of ModoGeografico, the
            // same value passed as fonteUtm and usarUtmCoordenadas elsewhere.
            bool fonteUtm = !stg.ModoGeografico;
            foreach (var gleba in glebas)
            {
                var vertices = DatabaseService.ListarVerticesGleba(gleba.Id);
                // Fewer than three vertices counts as skipped, like an all-zero gleba below.
                if (vertices.Count < 3) { puladas++; continue; }

                // Pula glebas cujo CoordGeom não foi carregado ainda (todos os vértices em zero).
                bool temDados = vertices.Any(v => v.Este != 0 || v.Norte != 0);
                if (!temDados) { puladas++; continue; }

                // The UTM zone is derived from the gleba's central meridian; the hemisphere is
                // compared with "Sul" ignoring case.
                int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
                bool sul = gleba.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase);
                // The service returns square metres and dividing by 10000 gives hectares: 123456.7
                // m² becomes 12.34567 ha, stored as "12,3457" with four decimals and a decimal
                // comma.
                double haFinal = MemorialDescritivoService.CalcularAreaSgl(
                    vertices, zona, sul,
                    stg.DecCoordenadas, stg.DecCota,
                    fonteUtm) / 10000.0;

                gleba.AreaSgl = haFinal.ToString("F4", new System.Globalization.CultureInfo("pt-BR"));
                DatabaseService.SalvarGleba(gleba);
                // The area is written to the linked parcel's property-set field; a failure there
                // is ignored, so the database value stands.
                if (!string.IsNullOrWhiteSpace(gleba.DwgHandle))
                    try { PropertySetService.GravarCampo(gleba.DwgHandle, "DADOS DO IMOVEL", "08-AREA_SGL", gleba.AreaSgl); }
                    catch { }

                calculadas++;
            }
            return (calculadas, puladas, false);
        }

        private void BtnImportarCsvSigef_Click(object sender, RoutedEventArgs e)
        {
            var win = new CsvSigefImportWindow(LstImoveis.SelectedItem as Imovel);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(win);
            win.Activate();
            win.Closed += (_, _) => CarregarListaImoveis();
        }

        // ── Gerar ODS ──────────────────────────────────────────────────────────

        private async void BtnGerarOds_Click(object sender, RoutedEventArgs e)
        {
            if (_imovelSelecionado == null)
            { MessageBox.Show("Selecione um imóvel antes de gerar.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Sincroniza imóvel e confrontantes com o Civil ANTES de ler do banco para o ODS
            try { SincronizarImovelDoCivilSilencioso(_imovelSelecionado.Id); } catch { }

            if (_glebas.Count == 0)
            { MessageBox.Show("Nenhuma gleba cadastrada para este imóvel.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var glebasComVertices = new List<(Gleba gleba, List<VerticeGleba> vertices)>();
            foreach (var g in _glebas)
            {
                var verts = DatabaseService.ListarVerticesGleba(g.Id);
                // One stored vertex per gleba is enough here, unlike the memorials and letters.
                if (verts.Count == 0)
                { MessageBox.Show($"A gleba \"{g.NomeGleba}\" não possui vértices salvos.\nAbra a gleba, carregue os vértices e salve antes de gerar a planilha.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                glebasComVertices.Add((g, verts));
            }

            var dwgPath         = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database?.Filename;
            var pastaDoPlugin   = System.IO.Path.GetDirectoryName(typeof(Services.OdsGenerator).Assembly.Location) ?? "";
            var templatePath    = System.IO.Path.Combine(pastaDoPlugin, "sigef_planilha_modelo_1.4_rc5.ods");
            // Same template lookup order as the batch: plugin folder, drawing folder, fixed path,
            // with a message saying where to place the file.
            if (!System.IO.File.Exists(templatePath) && !string.IsNullOrEmpty(dwgPath))
                templatePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dwgPath)!, "sigef_planilha_modelo_1.4_rc5.ods");
            if (!System.IO.File.Exists(templatePath))
                templatePath = @"C:\PLUGIN_C3D_TOPOGRAFIA\sigef_planilha_modelo_1.4_rc5.ods";
            if (!System.IO.File.Exists(templatePath))
            { MessageBox.Show("Template 'sigef_planilha_modelo_1.4_rc5.ods' não encontrado.\nColoque-o na pasta do plugin ou na pasta do DWG.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title      = "Salvar Planilha SIGEF",
                Filter     = "Planilha ODS (*.ods)|*.ods",
                FileName   = $"{SanitizarNome(ObterNomeDwg())}_{SanitizarNome(_imovelSelecionado.NomeImovel)}" +
                             $"{(string.IsNullOrWhiteSpace(_imovelSelecionado.NumeroDocumento) ? "" : "_matricula_" + SanitizarNome(_imovelSelecionado.NumeroDocumento))}.ods",
                DefaultExt = "ods"
            };
            if (dlg.ShowDialog() != true) return;

            // Locals are captured for the background task so it never reads _imovelSelecionado,
            // which can change while awaiting.
            var imovelRef    = _imovelSelecionado;
            var propsRef     = DatabaseService.ListarProprietarios(imovelRef.Id);
            var glebasRef    = glebasComVertices;
            var outputPath   = dlg.FileName;
            var tmpl         = templatePath;

            // Leitura das configurações em tempo real (evita usar estado cacheado da MainWindow)
            var stg          = PluginSettings.Carregar();
            bool usarUtm     = !stg.ModoGeografico;
            int  decCoord    = stg.DecCoordenadas;
            int  decCota     = stg.DecCota;
            int  decSigma    = stg.DecSigma;
            Log($"Gerando ODS com coordenadas {(usarUtm ? "UTM (Este/Norte)" : "Geográficas (Lat/Lon)")} — {decCoord} casas decimais.");

            // The wait window opens before the background work; the exception is held and reported
            // only after the wait window has been closed.
            var aguarde = new AguardeWindow("Gerando planilha ODS...\nAguarde enquanto o LibreOffice processa.");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);

            Exception? erroOds = null;
            try
            {
                // Generation runs on the thread pool so the UI stays responsive while the
                // spreadsheet is built.
                await System.Threading.Tasks.Task.Run(() =>
                    OdsGenerator.Gerar(imovelRef, propsRef, glebasRef, tmpl, outputPath,
                        usarUtm: usarUtm, decCoordenadas: decCoord,
                        decCota: decCota, decSigma: decSigma));
            }
            catch (Exception ex)
            {
                erroOds = ex;
            }
            finally
            {
                aguarde.PermitirFechar();
                aguarde.Close();
            }

            if (erroOds != null)
            {
                Log("ERRO ao gerar ODS: " + erroOds.Message);
                MessageBox.Show("Erro: " + erroOds.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                Log("Planilha ODS salva: " + outputPath);
                ArquivoHelper.AbrirArquivo(outputPath);
            }
        }

        // ── Abrir template DWT ─────────────────────────────────────────────────

        private void BtnAbrirTemplate_Click(object sender, RoutedEventArgs e)
        {
            // O template fica na mesma pasta do plugin (DLL)
            var pluginDir    = System.IO.Path.GetDirectoryName(typeof(MainWindow).Assembly.Location) ?? "";
            var templatePath = System.IO.Path.Combine(pluginDir, "TEMPLATE_GEO_V1.1.dwt");

            if (!System.IO.File.Exists(templatePath))
            {
                MessageBox.Show(
                    $"Template não encontrado em:\n{templatePath}",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SendStringToExecute queues NEW with the quoted template path and a trailing space
            // that ends the path input; the command runs after this handler returns, so the log
            // line comes before the new drawing exists.
            try
            {
                // Envia o comando NEW para o AutoCAD (abre um novo desenho baseado no DWT)
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument.SendStringToExecute(
                        $"_.NEW \"{templatePath}\" ", true, false, false);
                Log($"Novo DWG criado a partir do template: {templatePath}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir template:\n" + ex.Message,
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Perfil Profissional ────────────────────────────────────────────────

        private void BtnPerfil_Click(object sender, RoutedEventArgs e)
        {
            // A loaded profile window is brought forward instead of opening a second one.
            if (_perfilWindow != null && _perfilWindow.IsLoaded)
            {
                TrazerAoTopo(_perfilWindow);
                return;
            }
            _perfilWindow = new PerfilProfissionalWindow();
            // Clearing the static field lets the next click build a new window.
            _perfilWindow.Closed += (_, _) => _perfilWindow = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_perfilWindow);
            TrazerAoTopo(_perfilWindow);
        }

        // ── Logout ─────────────────────────────────────────────────────────────

        private async void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Deseja sair da sua conta?\n\nVocê precisará fazer login novamente para usar o plugin.",
                "Sair da conta",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // LogoutAsync runs on the thread pool and reports whether the server accepted; false
            // only adds a warning.
            bool remotoOk = await System.Threading.Tasks.Task.Run(() => LicenseService.LogoutAsync());
            if (!remotoOk)
                MessageBox.Show(
                    "Sessão encerrada localmente, mas não foi possível encerrar no servidor.\n" +
                    "Se necessário, faça logout pelo site.",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            // The window closes after either outcome of the remote logout.
            Close();
        }

        // ── Fechar ─────────────────────────────────────────────────────────────

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        // ── Trazer janela ao topo (resolve problema de ShowModelessWindow) ──────

        private static void TrazerAoTopo(System.Windows.Window win)
        {
            // Topmost together with Activate raises the window; resetting Topmost at Background
            // priority, after pending layout and render work, leaves it as an ordinary window that
            // other windows can cover again.
            win.Topmost = true;
            win.Activate();
            win.Dispatcher.BeginInvoke(
                new System.Action(() => win.Topmost = false),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── Utilitários ────────────────────────────────────────────────────────

        private void Log(string mensagem)
        {
            // Each entry gets an HH:mm:ss prefix, and ScrollToEnd keeps the newest line visible.
            TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {mensagem}\n");
            TxtLog.ScrollToEnd();
        }


        /// <summary>
        /// Characters not allowed in file names and spaces become underscores, then the text is
        /// lowercased with accents kept: "Sítio São José/2" becomes "sítio_são_josé_2".
        /// </summary>
        private static string SanitizarNome(string nome)
        {
            var invalidos = System.IO.Path.GetInvalidFileNameChars();
            return new string(nome.Select(c => invalidos.Contains(c) ? '_' : c).ToArray())
                   .Replace(' ', '_')
                   .ToLower();
        }

        private static string ObterNomeDwg()
        {
            var dwgPath = Autodesk.AutoCAD.ApplicationServices.Core.Application
                          .DocumentManager.MdiActiveDocument?.Database?.Filename;
            // "desenho" is used when there is no document or no file name.
            if (string.IsNullOrEmpty(dwgPath)) return "desenho";
            return System.IO.Path.GetFileNameWithoutExtension(dwgPath);
        }

        /// <summary>
        /// Returns null when no property exists, when the dialog is cancelled or when nothing is
        /// ticked; the caller treats null and an empty list alike.
        /// </summary>
        private List<Imovel>? SelecionarImoveisParaLote()
        {
            var todos = DatabaseService.ListarImoveis();
            if (todos.Count == 0)
            {
                MessageBox.Show("Nenhum imóvel cadastrado.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // A single property skips the dialog entirely.
            if (todos.Count == 1) return todos;

            var win = new Window
            {
                Title = "Geração em Lote — Selecione os Imóveis",
                Width = 460, Height = 380,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = $"Este DWG possui {todos.Count} imóveis cadastrados.\nSelecione quais deseja gerar:",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            var listBox = new ListBox
            {
                Height = 200,
                Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            };
            foreach (var im in todos)
            {
                var cb = new CheckBox
                {
                    Content = im.NomeImovel,
                    Tag = im,
                    IsChecked = true,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                    Margin = new Thickness(4, 3, 4, 3),
                };
                listBox.Items.Add(cb);
            }
            panel.Children.Add(listBox);

            var panelBtns = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var btnOk = new Button { Content = "Gerar", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 0) };
            btnOk.Click += (_, _) => { win.DialogResult = true; };
            panelBtns.Children.Add(btnOk);
            var btnCancel = new Button { Content = "Cancelar", Padding = new Thickness(12, 7, 12, 7) };
            btnCancel.Click += (_, _) => { win.DialogResult = false; };
            panelBtns.Children.Add(btnCancel);
            panel.Children.Add(panelBtns);

            win.Content = panel;
            // Each checkbox carries its Imovel in Tag, so the result is read back from the ticked
            // boxes; all start ticked.
            if (win.ShowDialog() != true) return null;

            var selecionados = new List<Imovel>();
            foreach (var item in listBox.Items)
                if (item is CheckBox cb && cb.IsChecked == true && cb.Tag is Imovel im)
                    selecionados.Add(im);

            return selecionados.Count > 0 ? selecionados : null;
        }

        /// <summary>Atualiza o PropertySet "DADOS DO IMOVEL" das parcelas selecionadas com o nome do imóvel correspondente.</summary>
        private void BtnNomearImovelPelaParcel_Click(object sender, RoutedEventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // The window hides so parcels can be picked in the drawing; the finally shows it again
            // even after the early return for an empty selection.
            Hide();
            try
            {
                // Seleciona parcelas no desenho (filtro por tipo AECC_PARCEL)
                var filtro = new Autodesk.AutoCAD.EditorInput.SelectionFilter(
                    new[] { new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "AECC_PARCEL") });
                ed.WriteMessage("\nSelecione as parcelas para nomear: ");
                // The filter on group code 0, the entity type, with "AECC_PARCEL" restricts the
                // window selection to parcels.
                var psResult = ed.GetSelection(filtro);
                if (psResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                    || psResult.Value.Count == 0)
                {
                    ed.WriteMessage("\nNenhuma parcela selecionada.");
                    return;
                }

                var ids = new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection();
                foreach (Autodesk.AutoCAD.EditorInput.SelectedObject obj in psResult.Value)
                    ids.Add(obj.ObjectId);

                // The service returns the number of parcels named and of errors; the warning text
                // points to the property-set definition having to exist in the drawing.
                var (nomeados, erros) = Services.PropertySetService.AplicarNomeImovelEmParcelas(ids);
                ed.WriteMessage($"\n[Nomear Imóvel] {nomeados} parcela(s) com nome aplicado, {erros} erro(s).");

                if (erros > 0)
                    MessageBox.Show(
                        $"Nome aplicado em {nomeados} parcela(s). {erros} erro(s).\n\n" +
                        "Se houver erros, verifique se o PropertySet 'DADOS DO IMOVEL' já existe no DWG (rode TP_APLICARPROPERTYSETS primeiro).",
                        "Nomear Imóvel pelo Parcel",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show(
                        $"Nome aplicado em {nomeados} parcela(s).",
                        "Nomear Imóvel pelo Parcel",
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                Show();
                Activate();
            }
        }
    }
}
