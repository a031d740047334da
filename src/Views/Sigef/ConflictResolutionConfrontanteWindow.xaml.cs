/*
 * Shows a modal dialog that lists the differences between a neighbouring parcel's PropertySet
 * owner and the database's responsible person, and records the user's choice in Resultado. The
 * caller reads Resultado after ShowDialog returns.
 */
using System.Windows;
using TopoSuite.Services;

namespace TopoSuite.Views.Sigef
{
    public partial class ConflictResolutionConfrontanteWindow : Window
    {
        /// <summary>
        /// Starts as Cancelar, so closing the window from its title bar, without either button,
        /// also reports Cancelar.
        /// </summary>
        public ConflictResolutionConfrontanteService.Resolucao Resultado { get; private set; }
            = ConflictResolutionConfrontanteService.Resolucao.Cancelar;

        public ConflictResolutionConfrontanteWindow(ConflictResolutionConfrontanteService.ResultadoConfrontante r)
        {
            InitializeComponent();

            // Any Tipo other than "PJ", including null, is shown as [PF].
            string tipoLabel = r.PropPSet.Tipo == "PJ" ? "[PJ]" : "[PF]";
            TxtSubtitulo.Text =
                $"O PropertySet da parcela vizinha indica {tipoLabel} {r.PropPSet.Nome}. " +
                $"O banco tem {r.PropBancoResponsavel.Nome} como responsável. Escolha qual versão prevalece.";

            GridDivergencias.ItemsSource = r.Divergencias;
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            // OptManter is checked in the XAML, so the result is Importar only when the user
            // explicitly picks the import option.
            Resultado = OptImportar.IsChecked == true
                ? ConflictResolutionConfrontanteService.Resolucao.ImportarPSet
                : ConflictResolutionConfrontanteService.Resolucao.ManterBanco;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// IsCancel in the XAML makes Escape raise this handler.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = ConflictResolutionConfrontanteService.Resolucao.Cancelar;
            DialogResult = false;
            Close();
        }
    }
}
