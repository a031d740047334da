/*
 * Hosts an embedded Edge browser on the land-registration portal so the user can sign in, then
 * either just confirms the login or downloads a parcel's files in that same signed-in session.
 * Loaded sets up the browser, each finished navigation refreshes the status line, and the "already
 * logged in" button passes the browser core to SigefDownloadService before closing or downloading.
 * DialogResult true means the login was confirmed, and when a parcel id was given, that the
 * download also succeeded; ResultadoDownload holds the download outcome. The browser is disposed
 * on close only when no login was confirmed.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class SigefLoginWindow : Window
    {
#pragma warning disable S1075 // URIs should not be hardcoded
        private const string SigefUrl = "https://sigef.incra.gov.br/";
#pragma warning restore S1075
        /// <summary>
        /// Set to true only on a confirmed success path; OnClosed reads it to decide whether to
        /// dispose the browser.
        /// </summary>
        private bool _logado;
        private bool _baixando;
        private readonly string _uuidBaixar; // se preenchido, baixa os arquivos logo após o login

        /// <summary>Resultado do download pós-login (preenchido apenas quando a janela foi aberta pra baixar).</summary>
        public SigefDownloadResult ResultadoDownload { get; private set; }

        public SigefLoginWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the component is initialized and Loaded is
        /// hooked; a null or empty id keeps login-only mode.
        /// </summary>
        public SigefLoginWindow(string uuidBaixar) : this()
        {
            _uuidBaixar = uuidBaixar;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A fixed per-user profile folder keeps cookies between openings, so an earlier
                // portal session may still be active.
                string userDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TopoSuite", "WebView2");

                // A null browser folder means the installed runtime is used; a missing runtime
                // makes this or the next await throw into the catch below.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await WebView.EnsureCoreWebView2Async(env);

                var settings = WebView.CoreWebView2.Settings;
                // With script dialogs, host objects, web messages, autofill and password saving
                // turned off, the page cannot reach plugin objects and the browser stores no
                // credentials.
                settings.AreDefaultScriptDialogsEnabled = false;
                settings.AreHostObjectsAllowed = false;
                settings.IsWebMessageEnabled = false;
                settings.IsGeneralAutofillEnabled = false;
                settings.IsPasswordAutosaveEnabled = false;

                // Subscribed before Navigate so the completion of the first navigation is not
                // missed.
                WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                WebView.CoreWebView2.Navigate(SigefUrl);
                TxtStatus.Text = "Navegando para o SIGEF...";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao iniciar o WebView2:\n\n" + ex.Message +
                    "\n\nVerifique se o Microsoft Edge WebView2 Runtime está instalado.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
                Close();
            }
        }

        private void OnNavigationCompleted(object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs after every completed navigation, including the redirects during login, so the
            // status text is rewritten each time.
            if (!e.IsSuccess)
            {
                TxtStatus.Text = $"Não foi possível conectar ao SIGEF ({e.WebErrorStatus}). " +
                                 "O servidor do INCRA pode estar fora do ar ou lento — tente novamente em instantes.";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Tomato;
                return;
            }
            TxtStatus.Text = string.IsNullOrEmpty(_uuidBaixar)
                ? "Faça login no gov.br (botão Entrar). Depois clique em \"Já estou logado\"."
                : "1) Clique em Entrar e faça login no gov.br.  2) Quando seu nome aparecer no topo, clique em \"Já estou logado\" para baixar.";
            TxtStatus.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        }

        private async void BtnLogado_Click(object sender, RoutedEventArgs e)
        {
            // The core stays null until EnsureCoreWebView2Async in OnLoaded has finished.
            if (WebView.CoreWebView2 == null)
            {
                MessageBox.Show("Aguarde o carregamento da página.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Registra o CoreWebView2 no serviço
            SigefDownloadService.SetWebView(WebView.CoreWebView2);

            // Se foi aberta só pra fazer login (sem UUID), apenas fecha sinalizando sucesso.
            if (string.IsNullOrEmpty(_uuidBaixar))
            {
                _logado = true;
                DialogResult = true;
                Close();
                return;
            }

            // Modo "login + baixar": dispara o download dentro da própria sessão (que acabou de se autenticar)
            BtnLogado.IsEnabled       = false;
            // Both buttons stay disabled while the download is awaited, so a second click cannot
            // start another download or close the window mid-run.
            BtnCancelar.IsEnabled     = false;
            TxtStatus.Text            = "Baixando arquivos do SIGEF (vértices, limites e memorial)…";
            TxtStatus.Foreground      = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            _baixando = true;
            try
            {
                ResultadoDownload = await SigefDownloadService.BaixarArquivos(_uuidBaixar);
            }
            catch (Exception ex)
            {
                // An exception is treated like a failed result; with null, the else branch below
                // shows "Erro desconhecido.".
                PluginLogger.Erro("SigefLoginWindow: download falhou", ex);
                ResultadoDownload = null;
            }
            finally
            {
                _baixando = false;
            }

            // The null-conditional check makes a null result count as failure.
            if (ResultadoDownload?.Sucesso == true)
            {
                _logado = true;
                DialogResult = true;
                Close();
                return;
            }

            // Falhou: se ainda precisa fazer login (usuário não logou de verdade), incentiva logar
            if (ResultadoDownload?.PrecisaLogin == true)
            {
                TxtStatus.Text       =
                    "Você ainda não está logado no gov.br. Clique em Entrar, conclua o login " +
                    "(seu nome aparece no topo) e clique em \"Já estou logado\" de novo.";
            }
            else
            {
                TxtStatus.Text       =
                    "Não consegui baixar todos os arquivos. " +
                    (ResultadoDownload?.Resumo ?? "Erro desconhecido.") +
                    "  Tente de novo ou clique em Cancelar.";
            }
            TxtStatus.Foreground = System.Windows.Media.Brushes.Tomato;
            // Re-enabled so the user can log in properly and retry in the same window.
            BtnLogado.IsEnabled      = true;
            BtnCancelar.IsEnabled    = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The window stays open while the download is awaited.
            if (_baixando)
                e.Cancel = true;
            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // After a confirmed login the browser is left undisposed, so the core passed to
            // SigefDownloadService stays usable.
            if (!_logado)
            {
                // Libera o WebView2 caso a janela seja fechada sem login
                try { WebView?.Dispose(); } catch { }
            }
            base.OnClosed(e);
        }
    }
}
