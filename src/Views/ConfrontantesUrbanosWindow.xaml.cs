/*
 * Lists the neighbouring lots of one urban property in a read-only grid, loading them from
 * DatabaseService when the window loads and again after every confirmed add, edit or delete.
 * Recarregar rebuilds the bound _itens collection and gives each entry a one-line summary of its
 * main owner. Adding and editing open ConfrontanteUrbanoEditWindow as a child dialog, and the list
 * refreshes only when that dialog returns true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ConfrontantesUrbanosWindow : Window
    {
        private readonly int _imovelUrbanoId;
        /// <summary>
        /// The grid is bound to this collection once, in the constructor, and Recarregar clears and
        /// refills it in place, so the grid never needs rebinding.
        /// </summary>
        private readonly ObservableCollection<ConfrontanteUrbano> _itens = new ObservableCollection<ConfrontanteUrbano>();

        public ConfrontantesUrbanosWindow(int imovelUrbanoId)
        {
            InitializeComponent();
            _imovelUrbanoId = imovelUrbanoId;
            GridConfrontantes.ItemsSource = _itens;
            Loaded += (_, _) => Recarregar();
        }

        private void Recarregar()
        {
            try
            {
                // Because the list is cleared first, a failure in the listing call leaves the grid
                // empty or partly filled, and the error box is shown.
                _itens.Clear();
                foreach (var c in DatabaseService.ListarConfrontantesUrbanos(_imovelUrbanoId))
                {
                    try
                    {
                        var props = DatabaseService.ListarConfrontanteProprietariosUrbanos(c.Id);
                        // The owner flagged Responsavel wins, otherwise the first one listed. With
                        // no owners the summary is left as loaded. Example: three owners, the
                        // second flagged, gives that owner's name followed by " (+2)".
                        var responsavel = props.FirstOrDefault(p => p.Responsavel) ?? props.FirstOrDefault();
                        if (responsavel != null)
                        {
                            // Only "PJ" shows the CNPJ; every other type shows the CPF. A blank
                            // number adds no suffix.
                            string doc = responsavel.Tipo == "PJ"
                                ? (!string.IsNullOrWhiteSpace(responsavel.Cnpj) ? " - CNPJ: " + responsavel.Cnpj : "")
                                : (!string.IsNullOrWhiteSpace(responsavel.Cpf) ? " - CPF: " + responsavel.Cpf : "");
                            string esp = responsavel.Falecido ? "Espólio de " : "";
                            c.ProprietariosResumo = esp + responsavel.Nome + doc;
                            if (props.Count > 1) c.ProprietariosResumo += $" (+{props.Count - 1})";
                        }
                    }
                    catch { }
                    // The entry is added even when loading its owners failed, in which case it
                    // just has no summary.
                    _itens.Add(c);
                }
                LblContador.Text = $"({_itens.Count})";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao listar confrontantes: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            // The new entry carries only the parent lot's id.
            var novo = new ConfrontanteUrbano { ImovelUrbanoId = _imovelUrbanoId };
            var win = new ConfrontanteUrbanoEditWindow(novo) { Owner = this };
            if (win.ShowDialog() == true) Recarregar();
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            AbrirEdicao();
        }

        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AbrirEdicao();
        }

        /// <summary>
        /// Shared by the Edit button and double-click. With nothing selected it warns and stops.
        /// </summary>
        private void AbrirEdicao()
        {
            try
            {
                var c = GridConfrontantes.SelectedItem as ConfrontanteUrbano;
                if (c == null)
                {
                    MessageBox.Show("Selecione um confrontante.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var win = new ConfrontanteUrbanoEditWindow(c) { Owner = this };
                if (win.ShowDialog() == true) Recarregar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir edição:\n\n" + ex.Message + "\n\n" + ex.StackTrace, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            var c = GridConfrontantes.SelectedItem as ConfrontanteUrbano;
            // With nothing selected, deleting returns silently, with no warning.
            if (c == null) return;
            if (MessageBox.Show("Excluir o confrontante \"" + c.NomeImovel + "\"? Isso remove também os proprietários vinculados a ele.",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                DatabaseService.DeletarConfrontanteUrbano(c.Id);
                Recarregar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao excluir: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closing always reports true to the caller.
        /// </summary>
        private void BtnFechar_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    }
}
