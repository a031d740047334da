/*
 * Modal list dialog that shows the given parcels by name. On the Selecionar button or a
 * double-click, it stores the chosen parcel in ParcelaSelecionada and closes with a true result;
 * Cancelar closes with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;

namespace TopoSuite.Views
{
    public partial class SelecionarParcelaWindow : Window
    {
        public (ObjectId Id, string Nome, string Handle) ParcelaSelecionada { get; private set; }

        private readonly List<(ObjectId Id, string Nome, string Handle)> _parcelas;

        public SelecionarParcelaWindow(List<(ObjectId Id, string Nome, string Handle)> parcelas)
        {
            InitializeComponent();
            _parcelas = parcelas;
            // The tuples are wrapped in a record because WPF binding reads properties while tuple
            // elements are fields, so DisplayMemberPath 'Nome' needs ParcelaItem.
            LstParcelas.ItemsSource = parcelas
                .Select(p => new ParcelaItem(p.Id, p.Nome, p.Handle))
                .ToList();
        }

        private void BtnSelecionar_Click(object sender, RoutedEventArgs e)
            => Confirmar();

        private void LstParcelas_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => Confirmar();

        /// <summary>
        /// With nothing selected, only a warning is shown and the dialog stays open, leaving
        /// ParcelaSelecionada at its default value.
        /// </summary>
        private void Confirmar()
        {
            if (LstParcelas.SelectedItem is ParcelaItem item)
            {
                ParcelaSelecionada = (item.Id, item.Nome, item.Handle);
                DialogResult = true;
            }
            else
                System.Windows.MessageBox.Show("Selecione uma parcela.", "SIGEF",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        private record ParcelaItem(ObjectId Id, string Nome, string Handle);
    }
}
