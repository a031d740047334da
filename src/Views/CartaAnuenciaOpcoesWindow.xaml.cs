/*
 * Lets the user choose which neighbours receive consent letters and how the letters are built. The
 * constructor counts, across all glebas, how many vertices point at each neighbour id. It builds
 * one grid row per neighbour with that count, pre-ticks the rows that sign and have vertices, and
 * suggests the last letterhead path from the plugin settings. Gerar checks the selection and warns
 * about ticked rows that have no vertices. It then packs the remaining neighbours and the chosen
 * options into Resultado and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class CartaAnuenciaOpcoesWindow : Window
    {
        /// <summary>
        /// Grid row wrapping a Confrontante. Only Selecionado changes after construction, and it
        /// raises PropertyChanged only on a real change, so the check-box column follows the mark
        /// and unmark buttons.
        /// </summary>
        public sealed class ConfrontanteItem : INotifyPropertyChanged
        {
            public Confrontante Ref { get; init; } = new();
            public string NomeImovel { get; init; } = "";
            public string Proprietarios { get; init; } = "";
            public string Matricula { get; init; } = "";
            public int NumVertices { get; init; }

            private bool _selecionado;
            public bool Selecionado
            {
                get => _selecionado;
                set { if (_selecionado != value) { _selecionado = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selecionado))); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        public sealed class ResultadoDialogo
        {
            public List<Confrontante> ConfrontantesSelecionados { get; set; } = new();
            public CartaAnuenciaService.Opcoes Opcoes { get; set; } = new();
        }

        public ObservableCollection<ConfrontanteItem> Itens { get; } = new();
        /// <summary>
        /// Null until Gerar completes, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        public ResultadoDialogo? Resultado { get; private set; }

        public CartaAnuenciaOpcoesWindow(
            Imovel imovel,
            List<Confrontante> confrontantes,
            List<(Gleba gleba, List<VerticeGleba> vertices)> glebasComVertices)
        {
            InitializeComponent();

            // Vertex count per neighbour id, summed across glebas: two glebas each with three
            // vertices tied to id 7 give a count of 6 for id 7. Null vertex lists and vertices
            // without a ConfrontanteId are skipped.
            var contagemPorConf = new Dictionary<int, int>();
            foreach (var (gleba, vertices) in glebasComVertices)
            {
                if (vertices == null) continue;
                foreach (var v in vertices.Where(v => v.ConfrontanteId.HasValue))
                {
                    // TryGetValue leaves n at 0 for a new id, so the first vertex stores 1.
                    contagemPorConf.TryGetValue(v.ConfrontanteId!.Value, out var n);
                    contagemPorConf[v.ConfrontanteId!.Value] = n + 1;
                }
            }

            foreach (var conf in confrontantes)
            {
                contagemPorConf.TryGetValue(conf.Id, out var numVerts);
                // Rows are pre-ticked only when NaoAssina is not set and the neighbour has at
                // least one vertex. Neighbours with no linked vertex show 0, and a blank property
                // name shows as "(sem nome)".
                var item = new ConfrontanteItem
                {
                    Ref = conf,
                    NomeImovel = string.IsNullOrWhiteSpace(conf.NomeImovel) ? "(sem nome)" : conf.NomeImovel,
                    Proprietarios = conf.ProprietariosResumo,
                    Matricula = conf.NumeroRegistro,
                    NumVertices = numVerts,
                    Selecionado = !conf.NaoAssina && numVerts > 0
                };
                Itens.Add(item);
            }

            DgConfrontantes.ItemsSource = Itens;

            // Sugere o último papel timbrado usado como valor inicial — o usuário pode
            // trocar pra qualquer outro se quiser.
            try
            {
                // Only a file that still exists is suggested; any exception while loading settings
                // is swallowed so the dialog still opens.
                var cfg = TopoSuite.Services.PluginSettings.Carregar();
                if (!string.IsNullOrWhiteSpace(cfg.CaminhoPapelTimbrado) && System.IO.File.Exists(cfg.CaminhoPapelTimbrado))
                    TbTimbrado.Text = cfg.CaminhoPapelTimbrado;
            }
            catch { }
        }

        private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in Itens) item.Selecionado = true;
        }

        private void BtnDesmarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in Itens) item.Selecionado = false;
        }

        private void BtnEscolherTimbrado_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecione o papel timbrado (DOCX)",
                Filter = "Documentos Word (*.docx)|*.docx|Todos os arquivos (*.*)|*.*"
            };
            // Opens the picker in the folder of the current letterhead when that file still
            // exists.
            if (!string.IsNullOrWhiteSpace(TbTimbrado.Text) && File.Exists(TbTimbrado.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(TbTimbrado.Text);

            if (dlg.ShowDialog(this) == true)
            {
                TbTimbrado.Text = dlg.FileName;
                // Persiste como último timbrado usado, pra sugerir novamente da próxima vez.
                try
                {
                    // The new choice is written to plugin settings at once, even if the dialog is
                    // later cancelled, and a failed save is ignored.
                    var cfg = TopoSuite.Services.PluginSettings.Carregar();
                    cfg.CaminhoPapelTimbrado = dlg.FileName;
                    cfg.Salvar();
                }
                catch { }
            }
        }

        private void BtnLimparTimbrado_Click(object sender, RoutedEventArgs e)
        {
            // Clearing only empties the box for this run; the saved path in settings stays, and an
            // empty box sends a null letterhead.
            TbTimbrado.Text = "";
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            var selecionados = Itens.Where(i => i.Selecionado).ToList();
            if (selecionados.Count == 0)
            {
                MessageBox.Show(this, "Selecione pelo menos um confrontante.",
                    "Cartas de Anuência", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confrontantes sem nenhum vértice vinculado não geram carta.
            var semVertices = selecionados.Where(i => i.NumVertices == 0).ToList();
            // Ticked rows with zero vertices are listed as bullets: the first "• " comes from the
            // message text and the rest from the join separator. Answering No keeps the dialog
            // open.
            if (semVertices.Count > 0)
            {
                var nomes = string.Join("\n• ", semVertices.Select(i => i.NomeImovel));
                var resp = MessageBox.Show(
                    this,
                    "Os seguintes confrontantes não têm vértices vinculados "
                    + $"(carta não será gerada para eles):\n\n• {nomes}\n\nContinuar com os demais?",
                    "Cartas de Anuência",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (resp != MessageBoxResult.Yes) return;
            }

            // Settings are reloaded here so the coordinate and elevation decimals and the UTM
            // source follow the current plugin values. UTM use and azimuth seconds are fixed to
            // false, and distance decimals are fixed to 2.
            var p = PluginSettings.Carregar();
            Resultado = new ResultadoDialogo
            {
                ConfrontantesSelecionados = selecionados
                    .Where(i => i.NumVertices > 0)
                    .Select(i => i.Ref)
                    .ToList(),
                Opcoes = new CartaAnuenciaService.Opcoes
                {
                    UsarUtm = false,
                    AzimuteComSegundos = false,
                    CasasDecimaisDistancia = 2,
                    // Casas decimais de coordenadas e de cota seguem as configurações do plugin.
                    DecCoordenadas = p.DecCoordenadas,
                    DecCota = p.DecCota,
                    FonteUtm = !p.ModoGeografico,
                    Data = DateTime.Today,
                    PapelTimbrado = string.IsNullOrWhiteSpace(TbTimbrado.Text) ? null : TbTimbrado.Text,
                    IncluirProprietarioRetificando = ChkPropRetificando.IsChecked == true,
                    IncluirResponsavelTecnico = ChkRT.IsChecked == true,
                    IncluirConjuges = ChkConjuges.IsChecked == true,
                    TrechoResumido = RbTrechoResumido.IsChecked == true,
                    IncluirNomeImovelConfrontante = ChkNomeImovelConfrontante.IsChecked == true,
                }
            };
            // Closing with a true result tells the caller that Resultado is filled.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
