/*
 * Lets the user pick SIGEF vertex/boundary CSV pairs and a PDF memorial, turns them into one
 * parsed OdsImportData with a live preview, and hands that data to OdsImportCivilService as either
 * a new property or a neighbour of an existing one. The flow always runs selection, then
 * TentarParsear, then import. The fields _pares, _caminhoPdf and _dados carry state between these
 * steps, and the import button is enabled only after a successful parse. A static helper draws
 * each parcel as a closed polyline on its own layer. ConfrontanteWindow is a separate modal dialog
 * that builds an edited copy of a neighbour record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using TopoSuite.Models;
using TopoSuite.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Views
{
    public partial class CsvSigefImportWindow : Window
    {
        #region Campos
        /// <summary>
        /// May be null; it is used only to preselect the destination property in the combo.
        /// </summary>
        private readonly Imovel _imovelAtual;
        /// <summary>
        /// Replaced wholesale on every file selection; an empty list keeps the import button
        /// disabled.
        /// </summary>
        private List<CsvSigefImportService.ParCsv> _pares = new List<CsvSigefImportService.ParCsv>();
        private string? _caminhoPdf;
        /// <summary>
        /// Holds the result of the last successful parse, which is what both import paths read and
        /// enrich.
        /// </summary>
        private OdsImportData? _dados;
        #endregion

        #region Construtor e Init
        /// <summary>
        /// Loads every stored property into the destination combo. The preselection matches by Id
        /// rather than by reference, so another instance of the same record is found; no match
        /// leaves the combo unselected.
        /// </summary>
        public CsvSigefImportWindow(Imovel imovelAtual)
        {
            InitializeComponent();
            _imovelAtual = imovelAtual;
            var imoveis = DatabaseService.ListarImoveis();
            CmbImovelDestino.ItemsSource = imoveis;
            if (_imovelAtual != null)
                CmbImovelDestino.SelectedItem = imoveis.FirstOrDefault(i => i.Id == _imovelAtual.Id);
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Each selection discards the previous one. Classification splits the chosen paths into
        /// vertex/boundary pairs, at most one PDF and a list of warnings. The warnings are shown
        /// before parsing so the user sees them even if parsing then fails.
        /// </summary>
        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar arquivos SIGEF (CSVs + PDF)",
                Filter = "Arquivos SIGEF (*.csv;*.pdf)|*.csv;*.pdf|Todos (*.*)|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true) return;

            var (pares, caminhoPdf, avisos) = CsvSigefImportService.ClassificarArquivos(dlg.FileNames);

            _pares = pares;
            _caminhoPdf = caminhoPdf;

            // Two lines per pair (vertex file, then boundary file), plus one line for the PDF when
            // present.
            var lista = new List<string>();
            foreach (var par in pares)
            {
                lista.Add($"Vértice: {System.IO.Path.GetFileName(par.CaminhoVertice)}");
                lista.Add($"Limite:  {System.IO.Path.GetFileName(par.CaminhoLimite)}");
            }
            if (caminhoPdf != null) lista.Add($"PDF: {System.IO.Path.GetFileName(caminhoPdf)}");
            ListaArquivos.ItemsSource = lista;

            // E.g. two pairs and no PDF give "2 parcela(s) detectada(s) (sem PDF)".
            var resumo = $"{pares.Count} parcela(s) detectada(s)";
            if (caminhoPdf != null) resumo += " + 1 memorial PDF";
            else resumo += " (sem PDF)";
            TxtArquivosInfo.Text = resumo;

            if (avisos.Count > 0)
                MessageBox.Show(string.Join("\n", avisos), "Avisos", MessageBoxButton.OK, MessageBoxImage.Warning);

            // Parsing immediately keeps the preview and the import button in step with the new
            // selection.
            TentarParsear();
        }

        /// <summary>
        /// Needs at least one CSV pair and a PDF path; without both the preview is hidden and
        /// import disabled. Any exception from Ler is caught and leads to the same disabled state.
        /// </summary>
        private void TentarParsear()
        {
            if (_pares.Count == 0 || string.IsNullOrEmpty(_caminhoPdf))
            {
                BtnImportar.IsEnabled = false;
                GrpPreview.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                _dados = CsvSigefImportService.Ler(_pares, _caminhoPdf);

                // Sums vertices across all parcels, e.g. parcels with 12 and 8 vertices preview as
                // "20 vértice(s)".
                int totalVertices = _dados.Glebas.Sum(g => g.Vertices.Count);

                TxtPreviewImovel.Text        = string.IsNullOrEmpty(_dados.Imovel.NomeImovel) ? "(não extraído — preencher manualmente)" : _dados.Imovel.NomeImovel;
                // Only the first owner is previewed, even when several were parsed.
                TxtPreviewProprietario.Text   = _dados.Proprietarios.Count > 0
                    ? $"{_dados.Proprietarios[0].Nome} — CPF: {_dados.Proprietarios[0].Cpf}"
                    : "(não disponível)";
                TxtPreviewParcelas.Text       = $"{_dados.Glebas.Count} gleba(s)";
                if (_dados.Glebas.Count > 0)
                    TxtPreviewParcelas.Text += $" ({string.Join(", ", _dados.Glebas.Select(g => g.Gleba.NomeGleba))})";

                TxtPreviewVertices.Text       = $"{totalVertices} vértice(s)";
                TxtPreviewConfrontantes.Text  = $"{_dados.Confrontantes.Count} confrontante(s)";

                GrpPreview.Visibility = Visibility.Visible;
                BtnImportar.IsEnabled = true;

                // A PDF warning does not block import; it is shown after the preview is already
                // enabled.
                if (!string.IsNullOrEmpty(_dados.AvisoPdf))
                    MessageBox.Show(_dados.AvisoPdf, "Memorial PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao ler arquivos:\n{ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnImportar.IsEnabled = false;
                GrpPreview.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checked fires while InitializeComponent applies IsChecked="True" from XAML, before the
        /// combo field is assigned, hence the null check. The combo is usable only in neighbour
        /// mode.
        /// </summary>
        private void RbModo_Changed(object sender, RoutedEventArgs e)
        {
            if (CmbImovelDestino != null)
                CmbImovelDestino.IsEnabled = RbConfrontante?.IsChecked == true;
        }

        /// <summary>
        /// The null guard covers a click while _dados has never been set, since the button is bound
        /// only to the enabled state.
        /// </summary>
        private async void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (_dados == null)
            {
                MessageBox.Show("Selecione os arquivos primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (RbNovoImovel?.IsChecked == true)
                await ImportarComoNovoImovel();
            else
                await ImportarComoConfrontante();
        }

        /// <summary>
        /// A non-empty parsed name is compared case-insensitively with the stored properties. Yes
        /// reuses the existing Id and passes the overwrite flag. No keeps the parsed Id, so a
        /// second property with the same name is created. Cancel aborts. An empty name skips the
        /// check.
        /// </summary>
        private async Task ImportarComoNovoImovel()
        {
            if (_dados == null) return;

            // Aviso de sobrescrita por nome de imóvel
            bool modoSobrescrita = false;
            if (!string.IsNullOrEmpty(_dados.Imovel.NomeImovel))
            {
                var imovelExistente = DatabaseService.ListarImoveis()
                    .FirstOrDefault(i => string.Equals(i.NomeImovel, _dados.Imovel.NomeImovel, StringComparison.OrdinalIgnoreCase));

                if (imovelExistente != null)
                {
                    var dlgSobrescrita = MessageBox.Show(
                        $"Já existe um imóvel com o nome \"{_dados.Imovel.NomeImovel}\".\n\nDeseja sobrescrever os dados existentes?",
                        "Imóvel já existe",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (dlgSobrescrita == MessageBoxResult.Cancel) return;
                    if (dlgSobrescrita == MessageBoxResult.Yes)
                    {
                        // Sobrescrever: usar o Id do imóvel existente
                        _dados.Imovel.Id = imovelExistente.Id;
                        modoSobrescrita = true;
                    }
                    // No = importar com novo Id (permite nomes duplicados)
                }
            }

            // Exibir seletor de tipo de confrontante se houver confrontantes lindeiros
            if (_dados.Confrontantes.Count > 0)
            {
                // Cancelling the neighbour-type dialog aborts the whole import. Its choices and
                // descriptive text are stored on _dados so the import service receives them.
                var dlgTipo = new ConfrontantesTipoWindow(_dados.Confrontantes);
                if (dlgTipo.ShowDialog() != true) return;
                _dados.TiposConfrontantes = dlgTipo.Resultado;
                _dados.DescritivoConteudo = dlgTipo.DescritivoConteudo;
            }

            // Importar is called directly on this thread, so the modeless wait window stays up
            // until it returns.
            var aguarde = new AguardeWindow("Importando CSV SIGEF...\nCriando CogoPoints e Parcelas no Civil 3D.");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);
            OdsImportResult? resultado = null;
            Exception? erro = null;
            // The error is captured instead of thrown so that the finally block first releases and
            // closes the wait window in every outcome.
            try
            {
                resultado = OdsImportCivilService.Importar(_dados, modoSobrescrita);
            }
            catch (Exception ex) { erro = ex; }
            finally { aguarde.PermitirFechar(); aguarde.Close(); }

            // On error this window stays open for another attempt; on success the summary and then
            // any coordinate conflicts are shown before it closes.
            if (erro != null)
                MessageBox.Show($"Erro na importação:\n{erro.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            else if (resultado != null)
            {
                MessageBox.Show($"Importação concluída!\n\n{resultado.Resumo}", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                if (resultado.Conflitos.Count > 0)
                    MessageBox.Show(CogoPointDedupService.FormatarConflitos(resultado.Conflitos),
                        "Conflitos de coordenada — SIGEF",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        /// <summary>
        /// Requires a destination property from the combo. Unlike the new-property path, there is
        /// no name check and no neighbour-type dialog here.
        /// </summary>
        private async Task ImportarComoConfrontante()
        {
            if (_dados == null) return;
            if (CmbImovelDestino.SelectedItem is not Imovel imovelDestino)
            {
                MessageBox.Show("Selecione o imóvel destino.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var aguarde = new AguardeWindow("Importando confrontante SIGEF...\nCriando CogoPoints e Polyline.");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);
            OdsImportResult? resultado = null;
            Exception? erro = null;
            try
            {
                resultado = OdsImportCivilService.ImportarComoConfrontante(_dados, imovelDestino);
            }
            catch (Exception ex) { erro = ex; }
            finally { aguarde.PermitirFechar(); aguarde.Close(); }

            if (erro != null)
                MessageBox.Show($"Erro:\n{erro.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            else
            {
                // resultado is read with ?. here, so a null result prints an empty summary and the
                // window still closes.
                MessageBox.Show($"Confrontante importado!\n\n{resultado?.Resumo}", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                if (resultado != null && resultado.Conflitos.Count > 0)
                    MessageBox.Show(CogoPointDedupService.FormatarConflitos(resultado.Conflitos),
                        "Conflitos de coordenada — SIGEF",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        /// <summary>
        /// Static, so it can be called without this window. With no active document it returns
        /// silently. The document lock and single transaction mean nothing is committed if any step
        /// throws; it draws into the current space, not necessarily model space.
        /// </summary>
        public static void CriarPolylinesSigefStatic(OdsImportData dados)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The outlines (3+ vertices, layer SIGEF_VIZINHOS) are drawn by the import service,
            // which the neighbour import of the same data also uses.
            using (doc.LockDocument())
                OdsImportCivilService.DesenharContornos(doc.Database, dados);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
        #endregion
    }

    #region ConfrontanteWindow
    /// <summary>
    /// Janela modal para adicionar ou editar um registro de confrontante SIGEF.
    /// </summary>
    public partial class ConfrontanteWindow : Window
    {
        /// <summary>
        /// Source of the identity fields (Id, ImovelId, DwgHandle) that the edited copy keeps; null
        /// when adding a new record.
        /// </summary>
        private readonly Confrontante? _original;

        /// <summary>Objeto preenchido ao confirmar. Nulo se cancelado.</summary>
        public Confrontante? Resultado { get; private set; }

        /// <summary>
        /// Without an existing record the type defaults to index 0, "Matrícula".
        /// </summary>
        public ConfrontanteWindow(Confrontante? existente = null)
        {
            InitializeComponent();
            _original = existente;

            // Popula ComboBox de tipo de registro
            CmbTipoRegistro.ItemsSource = new[] { "Matrícula", "Transcrição" };

            if (existente != null)
                PreencherCampos(existente);
            else
                CmbTipoRegistro.SelectedIndex = 0;
        }

        /// <summary>
        /// The type combo is editable, so assigning Text keeps a stored value even if it is not one
        /// of the two listed options.
        /// </summary>
        private void PreencherCampos(Confrontante c)
        {
            TxtNomeImovel.Text          = c.NomeImovel;
            TxtNumeroRegistro.Text      = c.NumeroRegistro;
            TxtCns.Text                 = c.CnsCartorio;
            TxtComarca.Text             = c.Comarca;
            TxtCcir.Text                = c.NumeroCcir;
            TxtCodigoSigef.Text         = c.CodigoSigef;
            TxtAreaSgl.Text             = c.AreaSgl;
            TxtLocalidade.Text          = c.Localidade;
            TxtDescricaoAreaManual.Text = c.DescricaoAreaManual;
            ChkNaoAssina.IsChecked      = c.NaoAssina;

            // Tipo de registro: usa o valor existente ou Matrícula como padrão
            if (!string.IsNullOrEmpty(c.TipoRegistro))
                CmbTipoRegistro.Text = c.TipoRegistro;
            else
                CmbTipoRegistro.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a new object instead of mutating the original. A new record gets Id 0, ImovelId 0
        /// and an empty handle. All text is trimmed, and a blank type falls back to "Matrícula".
        /// Setting DialogResult closes the modal dialog.
        /// </summary>
        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = new Confrontante
            {
                Id                  = _original?.Id ?? 0,
                ImovelId            = _original?.ImovelId ?? 0,
                DwgHandle           = _original?.DwgHandle ?? "",
                NomeImovel          = TxtNomeImovel.Text.Trim(),
                NumeroRegistro      = TxtNumeroRegistro.Text.Trim(),
                TipoRegistro        = string.IsNullOrWhiteSpace(CmbTipoRegistro.Text) ? "Matrícula" : CmbTipoRegistro.Text.Trim(),
                CnsCartorio         = TxtCns.Text.Trim(),
                Comarca             = TxtComarca.Text.Trim(),
                NumeroCcir          = TxtCcir.Text.Trim(),
                CodigoSigef         = TxtCodigoSigef.Text.Trim(),
                AreaSgl             = TxtAreaSgl.Text.Trim(),
                Localidade          = TxtLocalidade.Text.Trim(),
                DescricaoAreaManual = TxtDescricaoAreaManual.Text.Trim(),
                NaoAssina           = ChkNaoAssina.IsChecked == true
            };
            DialogResult = true;
        }

        /// <summary>
        /// Resultado stays null, which is how callers tell a cancel from a save.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
    #endregion
}
