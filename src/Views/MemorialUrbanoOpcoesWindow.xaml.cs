/*
 * Code-behind for the urban-lot description options dialog. The mode radio buttons show or hide
 * the azimuth and altitude controls, and the renumbering checkbox shows or hides the prefix field.
 * Gerar reads every control into one OpcoesMemorialUrbano, stores it in Opcoes and closes with
 * DialogResult true. Callers should read Opcoes only after a true result, because Cancelar leaves
 * it null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;

namespace TopoSuite.Views
{
    public partial class MemorialUrbanoOpcoesWindow : Window
    {
        /// <summary>
        /// Set only by BtnGerar_Click, so it stays null when the dialog is cancelled or closed
        /// another way.
        /// </summary>
        public OpcoesMemorialUrbano Opcoes { get; private set; }

        public MemorialUrbanoOpcoesWindow()
        {
            InitializeComponent();
            // Applies the starting mode's visibility once all named controls exist; since Completo
            // is checked by default, azimuth and altitude start visible.
            AtualizarVisibilidadePorModo();
        }

        private int ModoIndex
        {
            get
            {
                // The null-conditional checks let this run before the radio buttons exist; with
                // none checked the result falls back to 2, Completo.
                if (RbModoEnxuto   ?.IsChecked == true) return 0;
                if (RbModoIntermediario?.IsChecked == true) return 1;
                return 2; // Completo
            }
        }

        private void RbModo_Checked(object sender, RoutedEventArgs e) =>
            AtualizarVisibilidadePorModo();

        private void ChkRenumerarLocal_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early if the panel has not been created yet, since it comes after the
            // checkbox in the markup.
            if (PanelPrefixo == null) return;
            PanelPrefixo.Visibility = ChkRenumerarLocal.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AtualizarVisibilidadePorModo()
        {
            // If a Checked event arrives before CmbAzimute is created, nothing changes here; the
            // constructor's call applies the state afterwards.
            if (CmbAzimute == null) return;
            int m = ModoIndex;
            bool mostrarAzimute     = m >= 1; // Intermediário e Completo
            bool mostrarAltitude    = m == 2; // só Completo

            LblAzimute.Visibility     = mostrarAzimute    ? Visibility.Visible : Visibility.Collapsed;
            CmbAzimute.Visibility     = mostrarAzimute    ? Visibility.Visible : Visibility.Collapsed;
            ChkAltitude.Visibility    = mostrarAltitude   ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            // Maps list index to decimal places: index 0 gives 1, index 2 gives 3, and index 1 or
            // no selection (-1) gives 2.
            int decDist = CmbCasasDist.SelectedIndex switch { 0 => 1, 2 => 3, _ => 2 };
            int decArea = CmbCasasAreaPerim?.SelectedIndex == 1 ? 3 : 2;
            int m = ModoIndex;
            bool modoEnxuto    = m == 0;
            bool mostrarTexto  = m == 2;
            bool incluirCoors  = mostrarTexto;
            // Altitude needs both Completo mode and a ticked box, so a box left ticked and then
            // hidden by another mode is ignored.
            bool incluirAlt    = mostrarTexto && ChkAltitude.IsChecked == true;
            bool incluirRefGeo = mostrarTexto;

            string prefixo = (TxtPrefixoRenum?.Text ?? "").Trim();
            // A blank or whitespace-only prefix falls back to the default V-.
            if (string.IsNullOrEmpty(prefixo)) prefixo = "V-";

            Opcoes = new OpcoesMemorialUrbano
            {
                ModoEnxuto                  = modoEnxuto,
                AzimutComSegundos           = CmbAzimute.SelectedIndex == 1,
                CasasDecimaisDistancia      = decDist,
                CasasDecimaisCoordenadas    = 2,       // coordenadas sempre 2 casas decimais
                CasasDecimaisAreaPerimetro  = decArea,
                IncluirCoordenadas          = incluirCoors,
                IncluirAltitude             = incluirAlt,
                IncluirReferenciaGeodesica  = incluirRefGeo,
                IncluirAssinaturas          = ChkAssinaturas.IsChecked == true,
                IncluirConfrontantesNaAssinatura = ChkConfAssinatura.IsChecked == true,
                IncluirConjugesAssinatura   = ChkConjugesAssinatura.IsChecked == true,
                RenumerarVerticesLocal      = ChkRenumerarLocal.IsChecked == true,
                PrefixoRenumeracao          = prefixo,
            };

            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) =>
            DialogResult = false;
    }
}
