/*
 * Edits one urban property record: the record in _imovel fills the form on open, is overwritten
 * from the trimmed form fields on Save, and is passed to DatabaseService.SalvarImovelUrbano. The
 * id it returns is exposed through ImovelIdSalvo. Setting DialogResult requires the window to be
 * shown with ShowDialog, and the caller should read the id only after a true result.
 */
using System;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ImovelUrbanoWindow : Window
    {
        /// <summary>
        /// For edits this is the caller's own object, so ColetarFormulario changes it before the
        /// save is attempted, even if the save then fails.
        /// </summary>
        private ImovelUrbano _imovel;
        public int ImovelIdSalvo { get; private set; }

        // Construtor para edição (imóvel existente)
        public ImovelUrbanoWindow(ImovelUrbano imovel)
        {
            InitializeComponent();
            _imovel = imovel;
            PreencherFormulario();
        }

        // Construtor para novo (sem imóvel)
        public ImovelUrbanoWindow()
        {
            InitializeComponent();
            // Without PreencherFormulario the text boxes stay empty and the combo shows its first
            // option.
            _imovel     = new ImovelUrbano();
            InicializarCombos();
        }

        void InicializarCombos()
        {
            // The combo is editable, so typed values other than these two are also kept.
            CmbTipoDocumento.ItemsSource = new[] { "Matrícula", "Transcrição" };
            CmbTipoDocumento.SelectedIndex = 0;
        }

        void PreencherFormulario()
        {
            InicializarCombos();
            TxtNomeImovel.Text        = _imovel.NomeImovel;
            TxtNumeroArt.Text         = _imovel.NumeroArt;
            TxtNumeroDocumento.Text   = _imovel.NumeroDocumento;
            TxtCns.Text               = _imovel.CnsCartorio;
            TxtComarca.Text           = _imovel.ComarcaCartorio;
            TxtMunicipio.Text         = _imovel.Municipio;
            TxtUF.Text                = _imovel.UF;
            TxtEndereco.Text          = _imovel.Endereco;
            TxtInscricaoMunicipal.Text= _imovel.InscricaoMunicipal;
            TxtObservacoes.Text       = _imovel.Observacoes;

            // A record with no document type keeps the default selection; other values show as
            // free text.
            if (!string.IsNullOrEmpty(_imovel.TipoDocumento))
                CmbTipoDocumento.Text = _imovel.TipoDocumento;
        }

        void ColetarFormulario()
        {
            _imovel.NomeImovel          = TxtNomeImovel.Text.Trim();
            _imovel.NumeroArt           = TxtNumeroArt.Text.Trim();
            // A cleared combo is saved as "Matrícula", the same default a new record starts with.
            _imovel.TipoDocumento       = !string.IsNullOrWhiteSpace(CmbTipoDocumento.Text)
                                          ? CmbTipoDocumento.Text.Trim() : "Matrícula";
            _imovel.NumeroDocumento     = TxtNumeroDocumento.Text.Trim();
            _imovel.CnsCartorio         = TxtCns.Text.Trim();
            _imovel.ComarcaCartorio     = TxtComarca.Text.Trim();
            _imovel.Municipio           = TxtMunicipio.Text.Trim();
            // The XAML caps this field at two characters; it is upper-cased here, so "sp" is saved
            // as "SP".
            _imovel.UF                  = TxtUF.Text.Trim().ToUpper();
            _imovel.Endereco            = TxtEndereco.Text.Trim();
            _imovel.InscricaoMunicipal  = TxtInscricaoMunicipal.Text.Trim();
            _imovel.Observacoes         = TxtObservacoes.Text.Trim();
        }

        void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only names count as missing, matching the Trim applied when saving.
            if (string.IsNullOrWhiteSpace(TxtNomeImovel.Text))
            {
                MessageBox.Show("Informe o nome do imóvel.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ColetarFormulario();

            try
            {
                ImovelIdSalvo = DatabaseService.SalvarImovelUrbano(_imovel);
                DialogResult  = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar: {ex.Message}",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
