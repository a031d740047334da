/*
 * Asks which parts of a spreadsheet to import through three check boxes, which the caller reads
 * through the boolean properties after ShowDialog. Import will not close the dialog until at least
 * one box is checked.
 */
using System.Windows;

namespace TopoSuite.Views
{
    public partial class ImportarExcelWindow : Window
    {
        public bool ImportarImovel      => ChkImovel.IsChecked == true;
        public bool ImportarProprietarios => ChkProprietarios.IsChecked == true;
        public bool ImportarConfrontantes => ChkConfrontantes.IsChecked == true;

        public ImportarExcelWindow() { InitializeComponent(); }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            if (!ImportarImovel && !ImportarProprietarios && !ImportarConfrontantes)
            {
                MessageBox.Show("Selecione ao menos uma opção.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult on a modal window closes it, so no Close call is needed.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) =>
            DialogResult = false;
    }
}
