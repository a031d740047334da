/*
 * Collects export options for survey points: the source (a drawing selection or one point group
 * from the list the caller passes in), the field in each of five columns, and the column and
 * decimal separators. Any format change rebuilds a one-line sample from fixed example values, so
 * the user sees the output shape before confirming. The choices are copied into the public
 * properties only when Exportar is clicked, so the caller should read them only after ShowDialog
 * returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TopoSuite.Views
{
    public partial class ExportarPontosTxtWindow : Window
    {
        /// <summary>
        /// Item index equals position in this array, so the constructor's SelectedIndex = i gives
        /// the default order Nome, Este, Norte, Cota, Descricao.
        /// </summary>
        private static readonly string[] CAMPOS = { "Nome", "Este", "Norte", "Cota", "Descricao" };

        private readonly ComboBox[] _colunas;
        /// <summary>
        /// True while the constructor fills the column boxes, so the SelectionChanged raised by
        /// each SelectedIndex assignment does not rebuild the preview from half-filled boxes.
        /// </summary>
        private bool _atualizando = false;

        // ── Propriedades públicas lidas pelo chamador ───────────────────────

        /// <summary>True se o usuário optou por exportar os pontos selecionados no model (sem campos editáveis no dialog).</summary>
        public bool SelecionarNoModel { get; private set; }

        /// <summary>PointGroup selecionado para exportar (null se SelecionarNoModel == true).</summary>
        public string? PointGroupSelecionado { get; private set; }

        /// <summary>Ordem dos campos nas colunas, na ordem que o usuário escolheu (ex: ["Nome","Este","Norte","Cota"]).</summary>
        public List<string> OrdemColunas { get; private set; } = new List<string>();

        /// <summary>Separador de coluna: ";" "," "\t" " "</summary>
        public string SeparadorColuna { get; private set; } = ";";

        /// <summary>Separador decimal: "." ou ","</summary>
        public string SeparadorDecimal { get; private set; } = ".";

        // ── Construtor ──────────────────────────────────────────────────────

        public ExportarPontosTxtWindow(List<string> pointGroups)
        {
            InitializeComponent();

            _colunas = new[] { CmbCol1, CmbCol2, CmbCol3, CmbCol4, CmbCol5 };

            // Popula PointGroups
            foreach (var nome in pointGroups)
            {
                CmbPointGroups.Items.Add(nome);
            }
            if (pointGroups.Count > 0)
                CmbPointGroups.SelectedIndex = 0;

            // Popula ComboBoxes de coluna
            _atualizando = true;
            for (int i = 0; i < _colunas.Length; i++)
            {
                foreach (var campo in CAMPOS)
                    _colunas[i].Items.Add(campo);

                // Default: Nome, Este, Norte, Cota, Descricao
                _colunas[i].SelectedIndex = i;
            }
            _atualizando = false;

            // Built once here because Formato_Changed was suppressed during the fill.
            AtualizarPreview();
        }

        // ── Eventos ─────────────────────────────────────────────────────────

        private void Origem_Changed(object sender, RoutedEventArgs e)
        {
            // The XAML sets IsChecked on RbPointGroup, which raises Checked inside
            // InitializeComponent before CmbPointGroups exists; this guard covers that call. Both
            // radio buttons share this handler, so checking either one re-evaluates the enabled
            // state.
            if (CmbPointGroups == null) return;
            CmbPointGroups.IsEnabled = RbPointGroup.IsChecked == true;
        }

        private void Formato_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_atualizando) return;
            VerificarConflito();
            AtualizarPreview();
        }

        // ── Aviso de separadores iguais ─────────────────────────────────────

        private void VerificarConflito()
        {
            // CmbSepColuna's XAML SelectedIndex raises SelectionChanged during
            // InitializeComponent, before TxtAviso is created.
            if (TxtAviso == null) return;

            // Index 1 means comma in both boxes.
            bool iguais = CmbSepDecimal.SelectedIndex == 1 && CmbSepColuna.SelectedIndex == 1;
            TxtAviso.Text = iguais
                ? "Atencao: separador decimal e de coluna sao ambos virgula. O resultado pode ficar ambiguo."
                : "";
            TxtAviso.Visibility = iguais ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Preview ──────────────────────────────────────────────────────────

        private void AtualizarPreview()
        {
            // Same early-call case: the separator boxes fire before TxtPreview exists and before
            // _colunas is assigned in the constructor.
            if (TxtPreview == null || _colunas == null) return;

            string sep = ObterSeparadorColuna();
            string dec = CmbSepDecimal?.SelectedIndex == 1 ? "," : ".";

            var exemplos = new Dictionary<string, string>
            {
                ["Nome"]     = "P-001",
                ["Este"]     = dec == "," ? "622926,180"  : "622926.180",
                ["Norte"]    = dec == "," ? "6755473,529" : "6755473.529",
                ["Cota"]     = dec == "," ? "845,320"     : "845.320",
                ["Descricao"] = "MARCO"
            };

            // With the defaults (";" and ".") the result is
            // P-001;622926.180;6755473.529;845.320;MARCO. A field picked in two columns appears
            // twice.
            var partes = new List<string>();
            foreach (var cb in _colunas)
            {
                var campo = cb.SelectedItem as string;
                if (campo != null && exemplos.ContainsKey(campo))
                    partes.Add(exemplos[campo]);
            }

            TxtPreview.Text = string.Join(sep, partes);
        }

        /// <summary>
        /// A null box yields a null index, which falls to the default arm, so ";" is used.
        /// </summary>
        private string ObterSeparadorColuna() => CmbSepColuna?.SelectedIndex switch
        {
            0 => ";",
            1 => ",",
            2 => "\t",
            3 => " ",
            _ => ";"
        };

        // ── OK / Cancelar ────────────────────────────────────────────────────

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            SelecionarNoModel = RbSelecionar.IsChecked == true;

            if (!SelecionarNoModel)
            {
                if (CmbPointGroups.SelectedItem == null)
                {
                    MessageBox.Show("Selecione um PointGroup para exportar.", "Exportar CogoPoints",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Set only on this path, so it stays null when the drawing-selection source is
                // chosen.
                PointGroupSelecionado = CmbPointGroups.SelectedItem.ToString();
            }

            // Captura ordem de colunas
            OrdemColunas.Clear();
            // The list is cleared first so it holds exactly the boxes that have a selection, in
            // column order, duplicates included.
            foreach (var cb in _colunas)
            {
                var campo = cb.SelectedItem as string;
                if (campo != null)
                    OrdemColunas.Add(campo);
            }

            SeparadorColuna = ObterSeparadorColuna();
            SeparadorDecimal = CmbSepDecimal.SelectedIndex == 1 ? "," : ".";

            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
