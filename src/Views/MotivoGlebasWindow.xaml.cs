/*
 * Asks why a property is split into parcels and, after OK, exposes the chosen reason as lowercase
 * text in MotivoSelecionado; Cancel leaves it null.
 */
using System.Windows;

namespace TopoSuite.Views
{
    public partial class MotivoGlebasWindow : Window
    {
        public string MotivoSelecionado { get; private set; }

        public MotivoGlebasWindow()
        {
            InitializeComponent();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than the road option, including neither button being checked, yields
            // "desmembramento".
            MotivoSelecionado = RbEstrada.IsChecked == true
                ? "estrada que divide a propriedade"
                : "desmembramento";
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
