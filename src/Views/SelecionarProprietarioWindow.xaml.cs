/*
 * Shows each owner as a text line in input order, so a list index matches the same position in the
 * owner list. The constructor picks which line starts selected. Confirm records the remember
 * checkbox and closes with true; cancel closes with false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;

namespace TopoSuite.Views
{
    [SuppressMessage("Style", "CC0091",
        Justification = "WPF event handlers follow WPF convention, not Framework Design Guidelines (sender, EventArgs).")]
    public partial class SelecionarProprietarioWindow : System.Windows.Window
    {
        public Proprietario? ProprietarioSelecionado { get; private set; }
        public bool Lembrar { get; private set; }
        private readonly System.Collections.Generic.List<Proprietario> _proprietarios;

        public SelecionarProprietarioWindow(
            System.Collections.Generic.List<Proprietario> proprietarios,
            int? proprietarioIdPreSelecionado)
        {
            InitializeComponent();
            _proprietarios = proprietarios;

            // Each line has the name, then the CNPJ for type "PJ" or the CPF for any other type,
            // then a responsible tag if set. For example, a responsible PJ owner reads "Name —
            // CNPJ: x (Responsável)".
            var itens = proprietarios
                .Select(p => string.Format("{0} — {1}{2}",
                    p.Nome,
                    p.Tipo == "PJ" ? "CNPJ: " + p.Cnpj : "CPF: " + p.Cpf,
                    p.Responsavel ? " (Responsável)" : ""))
                .ToList();

            ListaProprietarios.ItemsSource = itens;

            // Pré-seleciona por ID salvo, senão pelo responsável, senão o primeiro
            int indice = -1;
            if (proprietarioIdPreSelecionado.HasValue)
            {
                indice = proprietarios.FindIndex(p => p.Id == proprietarioIdPreSelecionado.Value);
            }
            // FindIndex returns -1 when nothing matches, so each fallback runs only after the
            // previous lookup failed.
            if (indice < 0)
            {
                indice = proprietarios.FindIndex(p => p.Responsavel);
            }
            if (indice < 0)
            {
                indice = 0;
            }

            ListaProprietarios.SelectedIndex = indice;
        }

        private void BtnConfirmar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so confirming is refused and the
            // dialog stays open.
            if (ListaProprietarios.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um proprietário.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProprietarioSelecionado = _proprietarios[ListaProprietarios.SelectedIndex];
            Lembrar = ChkLembrar.IsChecked == true;
            // Setting DialogResult closes a window opened with ShowDialog, and that call returns
            // this value.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
