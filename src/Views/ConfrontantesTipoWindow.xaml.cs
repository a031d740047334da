/*
 * Asks whether each neighbour is a person (PF) or a company (PJ) and which descriptive content to
 * use. Rows are keyed by their position in the input list, and Importar turns them into an
 * index-to-type map plus the chosen combo index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TopoSuite.Models;

namespace TopoSuite.Views
{
    public partial class ConfrontantesTipoWindow : Window
    {
        private readonly List<ConfrontanteItem> _itens;

        public int DescritivoConteudo { get; private set; }
        public Dictionary<int, string> Resultado { get; private set; } // índice da linha → tipo

        public ConfrontantesTipoWindow(List<Confrontante> confrontantes)
        {
            InitializeComponent();

            // Every row starts as PF; a blank property name shows as "Confrontante" plus the
            // 1-based position, so index 0 shows "Confrontante 1".
            _itens = confrontantes.Select((c, i) => new ConfrontanteItem
            {
                Indice = i,
                Nome   = !string.IsNullOrWhiteSpace(c.NomeImovel) ? c.NomeImovel : $"Confrontante {i + 1}",
                Tipo   = "PF"
            }).ToList();

            DgConfrontantes.ItemsSource = _itens;
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            // Keys are the original list indices, which are unique, so ToDictionary meets no
            // duplicate. Resultado stays null on cancel.
            Resultado         = _itens.ToDictionary(it => it.Indice, it => it.Tipo);
            // 0 means coordinates only and 1 means with descriptions, following the combo box
            // order.
            DescritivoConteudo = CmbDescritivo.SelectedIndex;
            DialogResult      = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    public class ConfrontanteItem : System.ComponentModel.INotifyPropertyChanged
    {
        public int    Indice { get; set; }
        public string Nome   { get; set; } = "";
        /// <summary>
        /// Each row owns its own PF/PJ list, which feeds the combo box in the Tipo column.
        /// </summary>
        public List<string> TiposDisponiveis { get; } = new() { "PF", "PJ" };

        private string _tipo = "PF";
        public string Tipo
        {
            get => _tipo;
            set { _tipo = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Tipo))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
