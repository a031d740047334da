/*
 * Collects output options for the UTM boundary description and hands them back in ResultadoFinal.
 * The constructor loads PluginSettings and prepares two optional parts: an identification preview,
 * shown only when the property has manual text, and the saved letterhead path. The letterhead
 * choice is saved to settings as soon as it is picked or cleared, independently of OK or Cancel.
 * The other options exist only in ResultadoFinal, which is set only by OK.
 */
using System.IO;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;
using Microsoft.Win32;

namespace TopoSuite.Views.Sigef
{
    public partial class MemorialUtmOpcoesWindow : Window
    {
        /// <summary>
        /// Immutable snapshot of the chosen options. Decimal places default to 2, the same value
        /// preselected in the combos.
        /// </summary>
        public sealed class Resultado
        {
            public bool UsarTextoManual { get; init; }
            public int CasasDecimaisDistancia { get; init; } = 2;
            public int CasasDecimaisCoordenadas { get; init; } = 2;
            public bool IncluirConjugesAssinatura { get; init; }
            public string? PapelTimbrado { get; init; }
            public bool AzimuteComSegundos { get; init; }
        }

        /// <summary>
        /// Remains null when the dialog is cancelled or closed any other way, so callers must check
        /// for null.
        /// </summary>
        public Resultado? ResultadoFinal { get; private set; }

        private readonly Imovel _imovel;
        private readonly PluginSettings _settings;

        public MemorialUtmOpcoesWindow(Imovel imovel)
        {
            InitializeComponent();
            _imovel = imovel;
            _settings = PluginSettings.Carregar();
            InicializarPreviewIdentificacao();
            InicializarPapelTimbrado();
        }

        private void InicializarPreviewIdentificacao()
        {
            // Without manual text, the panel stays collapsed and RbAuto stays checked, so
            // UsarTextoManual comes out false.
            if (string.IsNullOrWhiteSpace(_imovel.DescricaoAreaManual))
                return;

            PainelIdentificacao.Visibility = Visibility.Visible;

            // Falls back to the property name when Localidade is blank.
            string localidade = !string.IsNullOrWhiteSpace(_imovel.Localidade)
                ? _imovel.Localidade
                : _imovel.NomeImovel;

            // Each optional clause is dropped when its field is blank. For example, an empty
            // NumeroCcir omits the INCRA clause, and a filled AreaRegistro adds a second line
            // after the final period.
            string textoAuto =
                $"Imóvel denominado {_imovel.NomeImovel}" +
                (string.IsNullOrWhiteSpace(localidade) ? "" : $", situado no local denominado {localidade}") +
                $", registrado no cartório de registro de imóveis da comarca de {_imovel.ComarcaCartorio}, " +
                $"sob {_imovel.TipoDocumento} nº {_imovel.NumeroDocumento}" +
                (string.IsNullOrWhiteSpace(_imovel.NumeroCcir) ? "" : $", cadastrado no INCRA sob o código {_imovel.NumeroCcir}") +
                "." +
                (string.IsNullOrWhiteSpace(_imovel.AreaRegistro) ? "" : $"\nÁrea registrada em cartório: {_imovel.AreaRegistro}");

            TxtPreview.Text = textoAuto;

            // The automatic text is built once and captured here. The manual text is read from
            // _imovel each time RbManual is checked.
            RbAuto.Checked += (_, _) => TxtPreview.Text = textoAuto;
            RbManual.Checked += (_, _) => TxtPreview.Text = _imovel.DescricaoAreaManual;
        }

        private void InicializarPapelTimbrado()
        {
            // A saved path is shown only if the file still exists, so a moved letterhead appears
            // empty.
            if (!string.IsNullOrEmpty(_settings.CaminhoPapelTimbrado) &&
                File.Exists(_settings.CaminhoPapelTimbrado))
            {
                TxtTimbrado.Text = _settings.CaminhoPapelTimbrado;
            }
        }

        private void BtnSelecionarTimbrado_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Selecionar Papel Timbrado",
                Filter = "Documento Word (*.docx)|*.docx"
            };

            if (dialog.ShowDialog() == true)
            {
                TxtTimbrado.Text = dialog.FileName;
                // Persisted immediately, so the choice survives even if the dialog is then
                // cancelled.
                _settings.CaminhoPapelTimbrado = dialog.FileName;
                _settings.Salvar();
            }
        }

        private void BtnLimparTimbrado_Click(object sender, RoutedEventArgs e)
        {
            TxtTimbrado.Text = "";
            _settings.CaminhoPapelTimbrado = "";
            _settings.Salvar();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            ResultadoFinal = new Resultado
            {
                UsarTextoManual = RbManual.IsChecked == true,
                IncluirConjugesAssinatura = ChkConjuges.IsChecked == true,
                PapelTimbrado = string.IsNullOrEmpty(TxtTimbrado.Text) || !File.Exists(TxtTimbrado.Text)
                    ? null
                    : TxtTimbrado.Text,
                CasasDecimaisDistancia = LerCasas(CmbCasasDist, padrao: 2),
                CasasDecimaisCoordenadas = LerCasas(CmbCasasCoord, padrao: 2),
                AzimuteComSegundos = ChkAzimuteSegundos.IsChecked == true
            };

            // Setting DialogResult closes the modal window with a true result.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Parses the selected item's text, for example "3" gives 3. No selection or non-numeric
        /// content gives padrao.
        /// </summary>
        private static int LerCasas(System.Windows.Controls.ComboBox cb, int padrao)
        {
            if (cb.SelectedItem is System.Windows.Controls.ComboBoxItem cbi
                && int.TryParse(cbi.Content?.ToString(), out int v))
                return v;
            return padrao;
        }
    }
}
