/*
 * Registers the plugin with AutoCAD and exposes its TP_ commands. On load, Initialize hooks an
 * assembly resolver that searches the plugin's own folder, preloads the native SQLite library,
 * prints the command list and starts the ribbon; Terminate stops the ribbon and unhooks the
 * resolver. Almost every command first asks LicenseGuard through VerificarLicenca and returns when
 * refused. It then either calls a service entry point, prompts on the command line, or opens a WPF
 * window through ShowModelessWindow. Four modeless windows are kept in static fields so that
 * repeating their command re-activates the open instance instead of creating another.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using TopoSuite.Services;
using TopoSuite.Views;

[assembly: ExtensionApplication(typeof(TopoSuite.PluginEntry))]
namespace TopoSuite
{
    public class PluginEntry : IExtensionApplication
    {
        public void Initialize()
        {
            // registra handler ANTES de tudo
            string pasta = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location)!;
            // From here until Terminate removes it, ResolverAssembly looks in the plugin folder
            // for any assembly the runtime cannot find by default.
            AppDomain.CurrentDomain.AssemblyResolve += ResolverAssembly;

            // e_sqlite3.dll é nativo — AssemblyResolve não funciona; LoadLibrary no startup
            // garante registro em _loadedModules antes do Microsoft.Data.Sqlite inicializar
            string[] caminhosSqlite = [
                Path.Combine(pasta, "e_sqlite3.dll"),
                Path.Combine(pasta, "runtimes", "win-x64",  "native", "e_sqlite3.dll"),
                Path.Combine(pasta, "runtimes", "win",      "native", "e_sqlite3.dll"),
            ];
            // Paths are tried in order and the loop stops at the first file that exists, so a copy
            // next to the DLL wins over the runtimes folders. If none exists, nothing is loaded
            // here. A file that exists but cannot be loaded makes NativeLibrary.Load throw out of
            // Initialize.
            foreach (string sqlitePath in caminhosSqlite)
            {
                if (File.Exists(sqlitePath)) { NativeLibrary.Load(sqlitePath); break; }
            }

            // MdiActiveDocument is null when no drawing is open at load time; the message is then
            // skipped, but the ribbon is still started.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage(
                $"\n[TopoSuite] Plugin carregado — versão {VersionInfo.Atual}.\n" +
                "  Aba 'TopoSuite' disponível no ribbon.\n" +
                "  Se a aba não aparecer, digite TP_MENU para recarregar.\n" +
                "  Comandos: TP_SIGEF, TP_LOTEURBANO, TP_BLOCOPARACOGOPOINT, TP_COGOPOINTPARATXT\n" +
                "            TP_ROTACIONARLABEL, TP_LIGARPONTOS, TP_CRIARPONTO, TP_CRIARPONTOSPARCELAS,\n" +
                "            TP_APLICARPROPERTYSETS, TP_APLICARESTILOS, TP_IMPORTARPONTOS, TP_RENOMEARVERTICES,\n" +
                "            TP_TABELACOORD, TP_MALHA, TP_SHAPEKML, TP_ESCALAGRAFICA, TP_SOBRE, TP_MENU\n");
            RibbonLifecycle.Iniciar();
        }

        public void Terminate()
        {
            // The ribbon is torn down before the resolver is removed, so a dependency loaded
            // during Parar can still be found in the plugin folder.
            RibbonLifecycle.Parar();
            AppDomain.CurrentDomain.AssemblyResolve -= ResolverAssembly;
        }

        /// <summary>
        /// Keeps only the simple name and ignores version, culture and key, so 'Foo, Version=…,
        /// Culture=neutral' becomes Foo.dll in the plugin folder. Returning null when that file is
        /// absent lets the normal load failure or another handler take over.
        /// </summary>
        private static Assembly? ResolverAssembly(object? sender, ResolveEventArgs args)
        {
            var nome = new AssemblyName(args.Name).Name;
            var pasta = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location)!;
            var caminho = Path.Combine(pasta, nome + ".dll");
            return File.Exists(caminho) ? Assembly.LoadFrom(caminho) : null;
        }

        // ── Estado das janelas não-modais ─────────────────────────
        private static MainWindow? _janela;
        /// <summary>
        /// These static references keep one instance per window across command calls, independent
        /// of which instance of this class runs the command.
        /// </summary>
        private static LoteUrbanoWindow? _janelaLoteUrbano;
        private static LoteamentoWindow? _janelaLoteamento;
        private static Views.Mapa.VisualizadorMapaWindow? _janelaVisualizador;

        [CommandMethod("TP_SIGEF")]
        public void TpSigef()
        {
            if (!VerificarLicenca()) return;
            // IsLoaded turns false once a window has closed, so a closed MainWindow is replaced by
            // a new one rather than activated; this field is not cleared on Closed, unlike the
            // three below.
            if (_janela != null && _janela.IsLoaded) { _janela.Activate(); return; }
            _janela = new MainWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_janela);
            _janela.Activate();
        }

        [CommandMethod("TP_LOTEURBANO")]
        public void TpLoteUrbano()
        {
            if (!VerificarLicenca()) return;
            if (_janelaLoteUrbano != null && _janelaLoteUrbano.IsLoaded) { _janelaLoteUrbano.Activate(); return; }
            _janelaLoteUrbano = new LoteUrbanoWindow();
            // Clearing the field on Closed releases the closed window and makes the next call
            // build a new one.
            _janelaLoteUrbano.Closed += (_, _) => _janelaLoteUrbano = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_janelaLoteUrbano);
            _janelaLoteUrbano.Activate();
        }

        [CommandMethod("TP_LOTEAMENTO")]
        public void TpLoteamento()
        {
            if (!VerificarLicenca()) return;
            if (_janelaLoteamento != null && _janelaLoteamento.IsLoaded) { _janelaLoteamento.Activate(); return; }
            _janelaLoteamento = new LoteamentoWindow();
            _janelaLoteamento.Closed += (_, _) => _janelaLoteamento = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_janelaLoteamento);
            _janelaLoteamento.Activate();
        }

        [CommandMethod("TP_VISUALIZADOR")]
        public void TpVisualizador()
        {
            if (!VerificarLicenca()) return;
            if (_janelaVisualizador != null && _janelaVisualizador.IsLoaded) { _janelaVisualizador.Activate(); return; }
            _janelaVisualizador = new Views.Mapa.VisualizadorMapaWindow();
            _janelaVisualizador.Closed += (_, _) => _janelaVisualizador = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_janelaVisualizador);
            _janelaVisualizador.Activate();
        }

        [CommandMethod("TP_BLOCOPARACOGOPOINT")]
        public void TpBlocoParaCogoPoint()
        {
            if (!VerificarLicenca()) return;
            BlocoParaCogoPointService.Executar();
        }

        [CommandMethod("TP_COGOPOINTPARATXT")]
        public void TpCogoPointParaTxt()
        {
            if (!VerificarLicenca()) return;
            ExportarPontosTxtService.Executar();
        }

        [CommandMethod("TP_ROTACIONARLABEL")]
        public void TpRotacionarLabel()
        {
            if (!VerificarLicenca()) return;
            RotacionarLabelService.Executar();
        }

        [CommandMethod("TP_LIGARPONTOS")]
        public void TpLigarPontos()
        {
            if (!VerificarLicenca()) return;
            LigarPontosService.Executar();
        }

        [CommandMethod("TP_CRIARPONTO")]
        public void TpCriarPonto()
        {
            if (!VerificarLicenca()) return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var menuOpts = new PromptKeywordOptions(
                "\nMétodo de criação [Meio/Intersecao/Offset]: ",
                "Meio Intersecao Offset") { AllowNone = false };
            var menu = ed.GetKeywords(menuOpts);
            if (menu.Status != PromptStatus.OK) return;

            // Each of the three routines prompts on ed and returns (ok, msg); any other keyword
            // falls to a failed tuple. When ok is true the message is printed as a result,
            // otherwise as the reason for cancelling.
            var (ok, msg) = menu.StringResult switch
            {
                "Meio"      => CriarPontoService.RunIntermediario(ed),
                "Intersecao"=> CriarPontoService.RunIntersecao(ed),
                "Offset"    => CriarPontoService.RunOffset(ed),
                _           => (false, "Método inválido.")
            };
            ed.WriteMessage(ok ? $"\nCriar Ponto — {msg}" : $"\nCriar Ponto cancelado: {msg}");
        }

        [CommandMethod("TP_APLICARPROPERTYSETS")]
        public void TpAplicarPropertySets()
        {
            if (!VerificarLicenca()) return;
            // The property sets are applied before the document check, so only the report is
            // skipped when there is no active document. migrados maps each obsolete field to a
            // removal count. The list is printed only when the total is above zero; for example
            // {A: 0, B: 3} sums to 3 and prints both lines.
            var (cogoPoints, parcelas, migrados) = PropertySetService.AplicarAoDesenho();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.Editor.WriteMessage($"\nPropertySets aplicados — CogoPoints: {cogoPoints}, Parcelas: {parcelas}.");
            if (migrados.Values.Sum() > 0)
            {
                doc.Editor.WriteMessage("\nCampos obsoletos removidos:");
                foreach (var (campo, total) in migrados)
                    doc.Editor.WriteMessage($"\n  {campo}: {total}");
            }
        }

        [CommandMethod("TP_APLICARPROPERTYSETSURBANO")]
        public void TpAplicarPropertySetsUrbano()
        {
            if (!VerificarLicenca()) return;
            var (parcelas, nomeados, migrados) = PropertySetUrbanoService.AplicarAoDesenho();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.Editor.WriteMessage($"\nPropertySets Urbanos aplicados — Parcelas: {parcelas}; Nomes preenchidos: {nomeados}.");
            if (migrados.Values.Sum() > 0)
            {
                doc.Editor.WriteMessage("\nCampos obsoletos removidos:");
                foreach (var (campo, total) in migrados)
                    doc.Editor.WriteMessage($"\n  {campo}: {total}");
            }
        }

        [CommandMethod("TP_LIMPARPROPERTYSETS")]
        public void TpLimparPropertySets()
        {
            if (!VerificarLicenca()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            // Q1: tipo
            var optTipo = new PromptKeywordOptions("\nQual PropertySet limpar? [Rurais/Urbanos/Ambos]",
                                                   "Rurais Urbanos Ambos") { AllowNone = false };
            var resTipo = ed.GetKeywords(optTipo);
            if (resTipo.Status != PromptStatus.OK) return;

            // Ambos sets both flags, so both cleanups run below and their counts are added
            // together.
            bool rurais  = resTipo.StringResult is "Rurais" or "Ambos";
            bool urbanos = resTipo.StringResult is "Urbanos" or "Ambos";

            // Q2: apagar definições
            var optDefs = new PromptKeywordOptions(
                "\nRemover também as definições do DWG (Style Manager)? [Sim/Nao] <Nao>",
                "Sim Nao") { AllowNone = true };
            var resDefs = ed.GetKeywords(optDefs);
            // Because AllowNone is set, Enter accepts the default; anything but an explicit Sim,
            // including Enter or Esc, keeps the definitions.
            bool apagarDefs = resDefs.Status == PromptStatus.OK && resDefs.StringResult == "Sim";

            // Confirmação
            var optConf = new PromptKeywordOptions(
                "\n⚠ Dados preenchidos serão PERDIDOS. Continuar? [Sim/Nao] <Nao>",
                "Sim Nao") { AllowNone = true };
            var resConf = ed.GetKeywords(optConf);
            // Only an explicit Sim proceeds; Enter, Nao or Esc all cancel before any data is
            // touched, since filled values are discarded.
            if (resConf.Status != PromptStatus.OK || resConf.StringResult != "Sim")
            {
                ed.WriteMessage("\nOperação cancelada.");
                return;
            }

            // Each selected cleanup adds to these totals; for example, Ambos with 4 rural and 2
            // urban parcels reports Parcelas: 6.
            int totalParcelas = 0, totalCogo = 0, totalDefs = 0;

            if (rurais)
            {
                var r = PropertySetCleanupService.LimparRurais(apagarDefs);
                totalParcelas += r.ParcelasAfetadas;
                totalCogo     += r.CogoPointsAfetados;
                totalDefs     += r.DefinicoesRemovidas;
            }
            if (urbanos)
            {
                var r = PropertySetCleanupService.LimparUrbanos(apagarDefs);
                totalParcelas += r.ParcelasAfetadas;
                totalCogo     += r.CogoPointsAfetados;
                totalDefs     += r.DefinicoesRemovidas;
            }

            // The definitions count is appended only when their removal was requested.
            ed.WriteMessage($"\nLimpeza concluída — Parcelas: {totalParcelas}, CogoPoints: {totalCogo}" +
                            (apagarDefs ? $", Definições removidas: {totalDefs}" : ""));
        }

        [CommandMethod("TP_TABELACOORD")]
        public void TpTabelaCoord()
        {
            if (!VerificarLicenca()) return;
            TabelaPerimetroService.Executar();
        }

        [CommandMethod("TP_APLICARESTILOS")]
        public void TpAplicarEstilos()
        {
            if (!VerificarLicenca()) return;
            var (ok, erros) = AplicarEstilosSigefService.Aplicar();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\nEstilos SIGEF aplicados — {ok} ponto(s), {erros} erro(s).");
        }

        [CommandMethod("TP_MALHA")]
        public void TpMalha()
        {
            if (!VerificarLicenca()) return;
            MalhaCoordenadaService.Executar();
        }

        [CommandMethod("TP_IMPORTARPONTOS")]
        public void TpImportarPontos()
        {
            if (!VerificarLicenca()) return;

            // ShowDialog blocks until the dialog closes and yields bool?. Only true continues, so
            // cancelling or closing the window (false or null) does nothing.
            var janela = new ImportarPontosTxtWindow();
            var ok = janela.ShowDialog();
            if (ok != true) return;

            try
            {
                // The path and settings are read from the dialog after it has closed. Any
                // exception from the import is shown in an error box instead of propagating out of
                // the command.
                var (criados, reusados, erros, conflitos) =
                    PontosImportService.Importar(janela.CaminhoArquivo, janela.Config);

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\nImportar Pontos — {criados} criado(s), {reusados} reusado(s), {erros} erro(s).");

                // Coordinate conflicts are reported apart from the error count, in a warning box
                // shown only when the list is not empty.
                if (conflitos.Count > 0)
                {
                    System.Windows.MessageBox.Show(
                        CogoPointDedupService.FormatarConflitos(conflitos),
                        "Conflitos de coordenadas",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Falha ao importar pontos:\n\n{ex.Message}",
                    "Importar Pontos", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [CommandMethod("TP_SHAPEKML")]
        public void TpShapeKml()
        {
            if (!VerificarLicenca()) return;
            // Unlike the four tracked windows, this one is not stored, so each run opens another
            // instance; the same holds for the windows below.
            var w = new Views.ShapeKmlWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(w);
            w.Activate();
        }

        [CommandMethod("TP_ESCALAGRAFICA")]
        public void TpEscalaGrafica()
        {
            if (!VerificarLicenca()) return;
            EscalaGraficaService.Executar();
        }

        [CommandMethod("TP_SOBRE")]
        public void TpSobre()
        {
            // This is the only command with no licence check, so the about window opens even when
            // the licence is refused.
            var w = new SobreWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(w);
            w.Activate();
        }

        [CommandMethod("TP_RENOMEARVERTICES")]
        public void TpRenomearVertices()
        {
            if (!VerificarLicenca()) return;
            var w = new RenomearVerticesWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(w);
            w.Activate();
        }

        [CommandMethod("TP_CRIARPONTOSPARCELAS")]
        public void TpCriarPontosParcelas()
        {
            if (!VerificarLicenca()) return;
            var w = new CriarPontosParcelasWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(w);
            w.Activate();
        }

        [CommandMethod("TP_TESTEBULGE")]
        public void TpTesteBulge()
        {
            if (!VerificarLicenca()) return;
            TesteBulgeService.Executar();
        }

        [CommandMethod("TP_MENU")]
        public void TpMenu()
        {
            if (!VerificarLicenca()) return;
            try
            {
                // The tab is removed first and then rebuilt. A failure in either step is written
                // to the command line rather than thrown out of the command.
                RibbonBuilder.RemoverAba();
                RibbonBuilder.CriarAba();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n[TopoSuite] Aba recarregada com sucesso.\n");
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[TopoSuite] Erro ao recarregar aba: {ex.Message}\n");
            }
        }

        /// <summary>
        /// This is the single gate for every command except TP_SOBRE; a false result makes the
        /// caller return before doing anything.
        /// </summary>
        private bool VerificarLicenca() => LicenseGuard.Verificar();
    }
}
