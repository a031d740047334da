/*
 * Imports a property spreadsheet either as a new property or as a neighbour of an existing one.
 * Choosing a file parses it with OdsImportService into _dados and shows a summary, and only a
 * successful parse enables Importar. The import then branches on the radio buttons. The
 * new-property path may ask for neighbour types and how to handle a same-named property before
 * calling OdsImportCivilService, while the neighbour path needs a target property from the combo.
 * Both show a modeless waiting window during the drawing work, report the summary and any
 * coordinate conflicts, and close this window once the import finishes.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;
using TopoSuite.Services;
using TopoSuite.Models;

namespace TopoSuite.Views
{
    public partial class OdsImportWindow : Window
    {
        /// <summary>
        /// The property open in the caller; when null, no target property is preselected in the
        /// combo.
        /// </summary>
        private readonly Imovel _imovelAtual;
        private OdsImportData _dados;
        private string _caminhoOds;

        public OdsImportWindow(Imovel imovelAtual)
        {
            InitializeComponent();
            _imovelAtual = imovelAtual;

            // Carrega imóveis para destino do confrontante
            var imoveis = DatabaseService.ListarImoveis();
            // The combo lists every stored property so a neighbour can be attached to any of them,
            // with the current one preselected by Id.
            CmbImovelDestino.ItemsSource = imoveis;
            if (_imovelAtual != null)
                CmbImovelDestino.SelectedItem = imoveis.FirstOrDefault(i => i.Id == _imovelAtual.Id);
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar planilha ODS",
                Filter = "Planilha ODS (*.ods)|*.ods"
            };
            if (dlg.ShowDialog() != true) return;

            // The path and file name are updated before parsing, so they stay on screen even when
            // reading fails.
            _caminhoOds = dlg.FileName;
            TxtArquivoInfo.Text = Path.GetFileName(_caminhoOds);

            try
            {
                _dados = OdsImportService.Ler(_caminhoOds);

                // Preview — vértices totais somados de todas as glebas
                int totalVertices = _dados.Glebas.Sum(g => g.Vertices.Count);
                // The owner line uses only the first owner and prefers CPF over CNPJ; an owner
                // with both shows "Name — CPF: ...", and one with neither shows just the name.
                TxtPreviewImovel.Text        = string.IsNullOrEmpty(_dados.Imovel.NomeImovel) ? "(não detectado)" : _dados.Imovel.NomeImovel;
                TxtPreviewProprietario.Text  = _dados.Proprietarios.Count > 0
                    ? _dados.Proprietarios[0].Nome +
                      (string.IsNullOrEmpty(_dados.Proprietarios[0].Cpf)
                        ? (string.IsNullOrEmpty(_dados.Proprietarios[0].Cnpj) ? "" : $" — CNPJ: {_dados.Proprietarios[0].Cnpj}")
                        : $" — CPF: {_dados.Proprietarios[0].Cpf}")
                    : "(não disponível)";
                TxtPreviewParcelas.Text      = $"{_dados.Glebas.Count} gleba(s)";
                if (_dados.Glebas.Count > 0)
                {
                    var nomes = _dados.Glebas.Select(g => g.Gleba.NomeGleba);
                    TxtPreviewParcelas.Text += $" ({string.Join(", ", nomes)})";
                }
                TxtPreviewVertices.Text      = $"{totalVertices} vértice(s)";
                TxtPreviewConfrontantes.Text = $"{_dados.Confrontantes.Count} confrontante(s)";
                GrpPreview.Visibility = Visibility.Visible;
                BtnImportar.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // A failed parse discards earlier data, so a previously loaded file cannot still
                // be imported after a later file fails.
                MessageBox.Show("Erro ao ler o arquivo ODS:\n" + ex.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                _dados = null;
                BtnImportar.IsEnabled = false;
                GrpPreview.Visibility = Visibility.Collapsed;
            }
        }

        private void RbModo_Changed(object sender, RoutedEventArgs e)
        {
            // Checked on RbNovoImovel fires while InitializeComponent is still building the XAML,
            // before the combo and the second radio button exist, hence the null checks.
            if (CmbImovelDestino != null)
                CmbImovelDestino.IsEnabled = RbConfrontante?.IsChecked == true;
        }

        private async void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (_dados == null)
            {
                MessageBox.Show("Selecione o arquivo ODS primeiro.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When RbNovoImovel is not checked, the neighbour path runs.
            if (RbNovoImovel.IsChecked == true)
                await ImportarComoNovoImovel();
            else
                await ImportarComoConfrontante();
        }

        private async System.Threading.Tasks.Task ImportarComoNovoImovel()
        {
            if (_dados == null) return;

            // Valida se o nome do imóvel foi detectado
            if (string.IsNullOrWhiteSpace(_dados.Imovel.NomeImovel))
            {
                MessageBox.Show(
                    "A planilha ODS não contém um nome de imóvel na célula B10 da aba 'identificacao'.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Diálogo de confrontantes — só aparece se houver confrontantes detectados
            if (_dados.Confrontantes.Count > 0)
            {
                // Cancelling the neighbour-type dialog abandons the whole import; a null result is
                // stored as an empty collection.
                var diag = new ConfrontantesTipoWindow(_dados.Confrontantes);
                if (diag.ShowDialog() != true) return;
                _dados.TiposConfrontantes  = diag.Resultado          ?? new();
                _dados.DescritivoConteudo  = diag.DescritivoConteudo;
            }

            // Detectar se já existe um imóvel com o mesmo nome no banco
            bool substituir = false;
            // The name match ignores case, so "Fazenda X" and "FAZENDA X" count as the same
            // property.
            var imovelExistente = DatabaseService.ListarImoveis()
                .FirstOrDefault(i => string.Equals(i.NomeImovel, _dados.Imovel.NomeImovel, StringComparison.OrdinalIgnoreCase));

            if (imovelExistente != null)
            {
                var resposta = MessageBox.Show(
                    $"Já existe um imóvel com o nome:\n\"{_dados.Imovel.NomeImovel}\"\n\n" +
                    $"Deseja substituir os dados existentes?\n\n" +
                    $"  Sim    → substitui glebas, vértices e proprietários existentes\n" +
                    $"  Não    → cria um novo imóvel com o mesmo nome\n" +
                    $"  Cancelar → abandona a importação",
                    "Imóvel já existe", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (resposta == MessageBoxResult.Cancel) return;
                substituir = resposta == MessageBoxResult.Yes;

                // Replacing reuses the stored Id so the service writes over that property's data,
                // whereas "No" keeps the parsed Id and creates a second property with the same
                // name.
                if (substituir)
                    _dados.Imovel.Id = imovelExistente.Id;
            }

            // The waiting window is shown modeless through AutoCAD, so the import continues while
            // it stays visible.
            var aguarde = new AguardeWindow("Importando ODS...\nCriando CogoPoints e Parcelas no Civil 3D.");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);

            OdsImportResult resultado = null;
            Exception excErro = null;
            // The exception is held rather than shown inside the try, so the waiting window is
            // gone before any message appears.
            try
            {
                resultado = OdsImportCivilService.Importar(_dados, usarImovelExistente: substituir);
            }
            catch (Exception ex) { excErro = ex; }
            finally { aguarde.PermitirFechar(); aguarde.Close(); }

            // On error this window stays open with _dados intact, so the user can retry the
            // import.
            if (excErro != null)
                MessageBox.Show("Erro na importação:\n" + excErro.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            else if (resultado != null)
            {
                MessageBox.Show("Importação concluída!\n\n" + resultado.Resumo, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                // Coordinate conflicts found while creating points are listed in a second message
                // after the summary.
                if (resultado.Conflitos.Count > 0)
                    MessageBox.Show(CogoPointDedupService.FormatarConflitos(resultado.Conflitos),
                        "Conflitos de coordenada — SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        private async System.Threading.Tasks.Task ImportarComoConfrontante()
        {
            if (_dados == null) return;

            var imovelDestino = CmbImovelDestino.SelectedItem as Imovel;
            // A null selection, such as when no properties are stored, stops here before any
            // drawing work.
            if (imovelDestino == null)
            {
                MessageBox.Show("Selecione o imóvel destino.", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var aguarde = new AguardeWindow("Importando confrontante...\nCriando CogoPoints e Polyline.");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(aguarde);

            OdsImportResult resultado = null;
            Exception excErro = null;
            try
            {
                resultado = OdsImportCivilService.ImportarComoConfrontante(_dados, imovelDestino);
            }
            catch (Exception ex) { excErro = ex; }
            finally { aguarde.PermitirFechar(); aguarde.Close(); }

            if (excErro != null)
            {
                MessageBox.Show("Erro:\n" + excErro.Message, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Unlike the new-property path, this one reports and closes even when the service
            // returns null, in which case the summary is blank.
            MessageBox.Show("Confrontante importado!\n\n" + resultado?.Resumo, "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
            if (resultado != null && resultado.Conflitos.Count > 0)
                MessageBox.Show(CogoPointDedupService.FormatarConflitos(resultado.Conflitos),
                    "Conflitos de coordenada — SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
