/*
 * Announces a newer version and records the user's choice in Resultado. The constructor shows both
 * versions; for a mandatory update it hides Ignorar and Lembrar depois and shows Sair next to
 * Baixar agora, otherwise Sair stays hidden. Each button handler sets Resultado before closing,
 * and only the download path sets DialogResult to true.
 */
using System.Diagnostics;
using System.Windows;

namespace TopoSuite.Views
{
    public partial class NovaVersaoWindow : Window
    {
        private readonly string _urlDownload;

        /// <summary>Resultado do anúncio: o que o usuário escolheu.</summary>
        public ResultadoNovaVersao Resultado { get; private set; } = ResultadoNovaVersao.LembrarDepois;

        public NovaVersaoWindow(string versaoAtual, string versaoNova, string urlDownload, bool obrigatorio)
        {
            InitializeComponent();
            _urlDownload = urlDownload;

            TxtVersaoAtual.Text = "v" + versaoAtual;
            TxtVersaoNova.Text = "v" + versaoNova;

            // The mandatory flag changes only the notice text and which buttons are visible;
            // Baixar agora is shown in both cases.
            if (obrigatorio)
            {
                TxtAviso.Text = "Esta atualização é obrigatória. Para continuar usando o TopoSuite, baixe e instale a nova versão.";
                BtnIgnorar.Visibility = Visibility.Collapsed;
                BtnLembrarDepois.Visibility = Visibility.Collapsed;
                BtnSair.Visibility = Visibility.Visible;
            }
            else
            {
                TxtAviso.Text = "Recomendamos atualizar para a versão mais recente. Você pode baixar agora ou continuar usando a versão atual.";
                BtnIgnorar.Visibility = Visibility.Visible;
                BtnLembrarDepois.Visibility = Visibility.Visible;
                BtnSair.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the download link through the shell; if that throws, the link is copied to the
        /// clipboard, with any clipboard failure ignored, and shown in a message so it can still be
        /// reached by hand.
        /// </summary>
        private void BtnBaixar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _urlDownload,
                    UseShellExecute = true
                });
            }
            catch
            {
                try { System.Windows.Clipboard.SetText(_urlDownload); } catch { }
                System.Windows.MessageBox.Show(
                    "Não foi possível abrir o navegador.\n\nO link de download foi copiado para a área de transferência:\n" + _urlDownload,
                    "TopoSuite — Atualização", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Resultado becomes Baixar even when the browser could not be opened, since the link
            // was still given to the user.
            Resultado = ResultadoNovaVersao.Baixar;
            DialogResult = true;
            Close();
        }

        private void BtnLembrarDepois_Click(object sender, RoutedEventArgs e)
        {
            Resultado = ResultadoNovaVersao.LembrarDepois;
            DialogResult = false;
            Close();
        }

        private void BtnIgnorar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = ResultadoNovaVersao.IgnorarVersao;
            DialogResult = false;
            Close();
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e)
        {
            Resultado = ResultadoNovaVersao.Sair;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// LembrarDepois is also the property's initial value, so closing the window from its title
        /// bar reports LembrarDepois.
        /// </summary>
        public enum ResultadoNovaVersao { LembrarDepois, Baixar, IgnorarVersao, Sair }
    }
}
