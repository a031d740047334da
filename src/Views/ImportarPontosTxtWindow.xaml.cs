/*
 * Collects the settings for reading survey points from a delimited text file: the path, column and
 * decimal separators, whether to skip a header line and which field each of nine columns holds.
 * The constructor restores the last saved choices; each later change rechecks the separator
 * conflict, requires Nome, Este and Norte exactly once, and rebuilds a preview from the file's
 * first non-blank line or, without a readable file, from example values. Clicking Importar packs
 * the choices into an ImportConfig for the caller and writes them back to the plugin settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ImportarPontosTxtWindow : Window
    {
        // Chave interna ↔ rótulo exibido, na ordem em que aparecem no ComboBox.
        private static readonly (string Chave, string Rotulo)[] OPCOES_COLUNA =
        {
            ("Ignorar",  "(ignorar)"),
            ("Nome",     "Nome"),
            ("Este",     "Este"),
            ("Norte",    "Norte"),
            ("Cota",     "Cota"),
            ("Descricao","Descrição"),
            ("SigmaE",   "Sigma E"),
            ("SigmaN",   "Sigma N"),
            ("SigmaZ",   "Sigma Z"),
            ("Metodo",   "Método")
        };

        /// <summary>
        /// Nine boxes, one per file column by position; every box lists all OPCOES_COLUNA labels in
        /// the same order, so a box's SelectedIndex is also an index into OPCOES_COLUNA.
        /// </summary>
        private readonly ComboBox[] _colunas;
        /// <summary>
        /// Suppresses Formato_Changed while the constructor restores saved values, since each
        /// assignment would otherwise rerun validation and preview on a partly restored form.
        /// </summary>
        private bool _atualizando = false;

        // ── Propriedades públicas lidas pelo chamador ───────────────────────

        /// <summary>Caminho do arquivo TXT selecionado.</summary>
        public string CaminhoArquivo { get; private set; } = "";

        /// <summary>Configuração completa de leitura do arquivo.</summary>
        public PontosImportService.ImportConfig Config { get; private set; } =
            new PontosImportService.ImportConfig('\0', '.', new string[0], false);

        // ── Construtor ──────────────────────────────────────────────────────

        public ImportarPontosTxtWindow()
        {
            InitializeComponent();

            _colunas = new[] { CmbCol1, CmbCol2, CmbCol3, CmbCol4, CmbCol5,
                               CmbCol6, CmbCol7, CmbCol8, CmbCol9 };

            var settings = PluginSettings.Carregar();

            _atualizando = true;

            // Popula os ComboBoxes com os rótulos na ordem de OPCOES_COLUNA
            foreach (var cb in _colunas)
            {
                foreach (var op in OPCOES_COLUNA)
                    cb.Items.Add(op.Rotulo);
            }

            // Restaura ordem salva (ou usa default)
            var savedOrdem = settings.ImportTxtOrdemColunas ?? new string[0];
            for (int i = 0; i < _colunas.Length; i++)
            {
                // Saved keys beyond the ninth are dropped and missing positions become "Ignorar";
                // a key that no longer exists maps to index 0 through IdxDaChave.
                string chave = i < savedOrdem.Length ? savedOrdem[i] : "Ignorar";
                _colunas[i].SelectedIndex = IdxDaChave(chave);
            }

            // Stored indices are clamped so a corrupted or out-of-range value selects the first
            // option instead of leaving the box empty.
            CmbSepColuna.SelectedIndex       = ClampSepColuna(settings.ImportTxtSepColunaIdx);
            CmbSepDecimal.SelectedIndex      = ClampSepDecimal(settings.ImportTxtSepDecimalIdx);
            ChkCabecalho.IsChecked           = settings.ImportTxtPularCabecalho;

            _atualizando = false;

            // Run explicitly because the restore above was done with events suppressed.
            VerificarConflito();
            AtualizarPreview();
            ValidarObrigatorios();
        }

        // ── Helpers de mapeamento ────────────────────────────────────────────

        private static int IdxDaChave(string chave)
        {
            // Matches keys case-insensitively, so a saved "cota" still selects index 4 (Cota).
            for (int i = 0; i < OPCOES_COLUNA.Length; i++)
                if (string.Equals(OPCOES_COLUNA[i].Chave, chave, StringComparison.OrdinalIgnoreCase))
                    return i;
            return 0; // Ignorar
        }

        /// <summary>
        /// Example: a saved column index of 4 or -1 becomes 0, which is ";".
        /// </summary>
        private static int ClampSepColuna(int v) => v < 0 || v > 3 ? 0 : v;
        private static int ClampSepDecimal(int v) => v < 0 || v > 1 ? 0 : v;

        private string ChaveDaColuna(ComboBox cmb)
        {
            int i = cmb.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, which counts as an ignored column.
            if (i < 0 || i >= OPCOES_COLUNA.Length) return "Ignorar";
            return OPCOES_COLUNA[i].Chave;
        }

        /// <summary>
        /// A null box gives a null index and so the default ";".
        /// </summary>
        private char ObterSeparadorColuna() => CmbSepColuna?.SelectedIndex switch
        {
            0 => ';',
            1 => ',',
            2 => '\t',
            3 => ' ',
            _ => ';'
        };

        private char ObterSeparadorDecimal() =>
            CmbSepDecimal?.SelectedIndex == 1 ? ',' : '.';

        // ── Eventos ─────────────────────────────────────────────────────────

        private void BtnSelecionarArquivo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Importar Pontos",
                Filter = "Arquivos de texto (*.txt;*.csv;*.asc)|*.txt;*.csv;*.asc|Todos (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true) return;

            CaminhoArquivo  = dlg.FileName;
            TxtArquivo.Text = dlg.FileName;

            // Only the preview depends on the file; validation looks at the column mapping alone,
            // so it is not rerun here.
            AtualizarPreview();
        }

        /// <summary>
        /// Takes RoutedEventArgs because it handles both the CheckBox Checked/Unchecked events and
        /// ComboBox SelectionChanged, whose args derive from it.
        /// </summary>
        private void Formato_Changed(object sender, RoutedEventArgs e)
        {
            if (_atualizando) return;
            VerificarConflito();
            ValidarObrigatorios();
            AtualizarPreview();
        }

        // ── Aviso de separadores iguais ───────────────────────────────────────

        private void VerificarConflito()
        {
            if (TxtAviso == null) return;

            bool iguais = CmbSepDecimal.SelectedIndex == 1 && CmbSepColuna.SelectedIndex == 1;
            TxtAviso.Text = iguais
                ? "Atenção: separador decimal e de coluna são ambos vírgula. O resultado pode ficar ambíguo."
                : "";
            TxtAviso.Visibility = iguais ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Validação ─────────────────────────────────────────────────────────

        private void ValidarObrigatorios()
        {
            // Guards against calls made before the controls and _colunas exist during
            // construction.
            if (TxtErro == null || BtnImportar == null || _colunas == null) return;

            var chaves = _colunas.Select(ChaveDaColuna).ToList();

            var faltando = new List<string>();
            // Only Nome, Este and Norte are required; Cota and the other fields are optional.
            if (!chaves.Contains("Nome"))  faltando.Add("Nome");
            if (!chaves.Contains("Este"))  faltando.Add("Este");
            if (!chaves.Contains("Norte")) faltando.Add("Norte");

            // Detecta colunas repetidas (ignorando "Ignorar")
            var repetidas = chaves
                .Where(c => c != "Ignorar")
                .GroupBy(c => c)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            // Missing fields are reported before repeats, so only one message shows at a time and
            // Importar stays disabled until both checks pass. Example: Nome, Este, Este, Norte
            // passes the first check and fails the second with "Este". Repeats are listed by key,
            // not by label.
            if (faltando.Count > 0)
            {
                TxtErro.Text       = "Faltam colunas obrigatórias: " + string.Join(", ", faltando) + ".";
                TxtErro.Visibility = Visibility.Visible;
                BtnImportar.IsEnabled = false;
                return;
            }

            if (repetidas.Count > 0)
            {
                TxtErro.Text       = "Coluna(s) selecionada(s) mais de uma vez: " + string.Join(", ", repetidas) + ".";
                TxtErro.Visibility = Visibility.Visible;
                BtnImportar.IsEnabled = false;
                return;
            }

            TxtErro.Text          = "";
            TxtErro.Visibility    = Visibility.Collapsed;
            BtnImportar.IsEnabled = true;
        }

        // ── Preview ───────────────────────────────────────────────────────────

        private void AtualizarPreview()
        {
            if (TxtPreview == null) return;

            char     sep  = ObterSeparadorColuna();
            char     dec  = ObterSeparadorDecimal();
            bool     cab  = ChkCabecalho.IsChecked == true;

            // Tenta ler a 1ª linha válida do arquivo
            string? primeiraLinha = LerPrimeiraLinhaValida(cab);

            if (primeiraLinha != null)
            {
                // Preview com dados reais do arquivo
                string[] partes = primeiraLinha.Split(sep);
                var ordemAtiva  = new List<string>();

                for (int i = 0; i < _colunas.Length && i < partes.Length; i++)
                {
                    string chave = ChaveDaColuna(_colunas[i]);
                    if (chave != "Ignorar")
                        ordemAtiva.Add($"{Rotulo(chave)}={partes[i].Trim()}");
                }

                TxtPreview.Text = ordemAtiva.Count > 0
                    ? string.Join("  |  ", ordemAtiva)
                    : "(nenhuma coluna mapeada)";
            }
            else
            {
                // Preview genérico com exemplos
                var exEste = dec == ',' ? "622926,180"  : "622926.180";
                var exNor = dec == ',' ? "6755473,529" : "6755473.529";
                var exCot = dec == ',' ? "845,320"     : "845.320";

                var exemplos = new Dictionary<string, string>
                {
                    ["Nome"]      = "P-001",
                    ["Este"]      = exEste,
                    ["Norte"]     = exNor,
                    ["Cota"]      = exCot,
                    ["Descricao"] = "MARCO",
                    ["SigmaE"]    = dec == ',' ? "0,010" : "0.010",
                    ["SigmaN"]    = dec == ',' ? "0,010" : "0.010",
                    ["SigmaZ"]    = dec == ',' ? "0,020" : "0.020",
                    ["Metodo"]    = "RTK"
                };

                var partes = new List<string>();
                foreach (var cb in _colunas)
                {
                    string chave = ChaveDaColuna(cb);
                    if (chave != "Ignorar" && exemplos.TryGetValue(chave, out var ex))
                        partes.Add(ex);
                }

                // A tab separator is drawn as an arrow so the sample stays readable.
                TxtPreview.Text = partes.Count > 0
                    ? string.Join(sep == '\t' ? "→" : sep.ToString(), partes)
                    : "(nenhuma coluna mapeada)";
            }
        }

        private string? LerPrimeiraLinhaValida(bool pularCab)
        {
            // No chosen file or a vanished file gives the example-based preview instead.
            if (string.IsNullOrWhiteSpace(CaminhoArquivo) || !System.IO.File.Exists(CaminhoArquivo))
                return null;

            try
            {
                var linhas = System.IO.File.ReadLines(CaminhoArquivo);
                // Skip(1) drops the first physical line even if it is blank; blank lines after it
                // are then passed over.
                if (pularCab)
                    linhas = linhas.Skip(1);

                return linhas.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
            }
            catch
            {
                return null;
            }
        }

        private static string Rotulo(string chave)
        {
            foreach (var op in OPCOES_COLUNA)
                if (op.Chave == chave)
                    return op.Rotulo;
            // An unknown key is shown as itself.
            return chave;
        }

        // ── OK / Cancelar ─────────────────────────────────────────────────────

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            // Rechecked here because no file may have been chosen, or it may have been removed
            // after selection.
            if (string.IsNullOrWhiteSpace(CaminhoArquivo)
                || !System.IO.File.Exists(CaminhoArquivo))
            {
                System.Windows.MessageBox.Show(
                    "Selecione um arquivo TXT antes de importar.",
                    "Importar Pontos",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Monta Config
            char sep  = ObterSeparadorColuna();
            char dec  = ObterSeparadorDecimal();
            bool pulCab = ChkCabecalho.IsChecked == true;

            // Always nine entries, with "Ignorar" kept in place so that each key's position still
            // matches its column in the file.
            string[] ordem = _colunas.Select(ChaveDaColuna).ToArray();

            Config = new PontosImportService.ImportConfig(sep, dec, ordem, pulCab);

            // Persiste as opções
            try
            {
                // Loads the current settings and overwrites only the four import fields before
                // saving; a failure to save is swallowed so the import still proceeds with Config
                // already set.
                var s = PluginSettings.Carregar();
                s.ImportTxtSepColunaIdx    = CmbSepColuna.SelectedIndex;
                s.ImportTxtSepDecimalIdx   = CmbSepDecimal.SelectedIndex;
                s.ImportTxtPularCabecalho  = ChkCabecalho.IsChecked == true;
                s.ImportTxtOrdemColunas    = ordem;
                s.Salvar();
            }
            catch { }

            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
