/*
 * Collects table-generation options in a modal dialog. The combo boxes are read only when Gerar is
 * pressed, where they are mapped to typed properties. DialogResult becomes true only after the
 * text height parses, so callers should read the properties only on a true result. Changing the
 * calculation mode resets the coordinate type and area unit to matching defaults.
 */
using System.Windows;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class TabelaOpcoesWindow : Window
    {
        /// <summary>
        /// 0 = Gerar tabela no Model
        /// 1 = Gerar tabela para o Word
        /// 2 = Gerar tabela em ambos
        /// </summary>
        public int  Destino         { get; private set; } = 0;
        /// <summary>
        /// Destino 2 turns on both outputs; GerarModel and GerarDocx are computed from it and not
        /// stored.
        /// </summary>
        public bool GerarModel      => Destino == 0 || Destino == 2;
        public bool GerarDocx       => Destino == 1 || Destino == 2;
        public bool ModoSgl         { get; private set; }
        public bool AzimutComSegundos { get; private set; } = true;
        public int  CasasDecimaisDist  { get; private set; } = 2;
        public int  CasasDecimaisCoord { get; private set; } = 2;
        public bool UsarUtm          { get; private set; } = true;
        public bool AreaEmHectares   { get; private set; }
        public double AlturaTexto    { get; private set; } = 2.0;

        public TabelaOpcoesWindow()
        {
            InitializeComponent();
        }

        private void CmbModoCalculo_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent applies SelectedIndex="0" to
            // CmbModoCalculo, before the later combo boxes exist, so the handler returns while
            // they are still null.
            if (CmbTipoCoord == null || CmbUnidadeArea == null) return;
            if (CmbModoCalculo.SelectedIndex == 0)
            {
                CmbTipoCoord.SelectedIndex    = 0; // UTM
                CmbUnidadeArea.SelectedIndex  = 0; // m²
            }
            else
            {
                CmbTipoCoord.SelectedIndex    = 1; // SGL
                CmbUnidadeArea.SelectedIndex  = 1; // ha
            }
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            Destino          = CmbDestino.SelectedIndex;
            ModoSgl          = CmbModoCalculo.SelectedIndex == 1;
            AzimutComSegundos= CmbAzimute.SelectedIndex == 1;

            // Maps list position to a digit count: index 0 gives 1, index 2 gives 3, and index 1
            // or no selection gives 2.
            CasasDecimaisDist = CmbCasasDist.SelectedIndex switch
            {
                0 => 1,
                2 => 3,
                _ => 2
            };

            CasasDecimaisCoord = CmbCasasCoord.SelectedIndex == 1 ? 3 : 2;
            UsarUtm            = CmbTipoCoord.SelectedIndex == 0;
            AreaEmHectares     = CmbUnidadeArea.SelectedIndex == 1;

            // Accepts a comma or a dot as the decimal mark, so "2,5" parses as 2.5. Zero, negative
            // or unparsable text shows a warning and returns without closing the dialog.
            if (!double.TryParse(TxtAlturaTexto.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double alt) || alt <= 0)
            {
                MessageBox.Show("Informe uma altura de texto válida (ex: 2.0).", "Aviso",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AlturaTexto = alt;

            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
