/*
 * Signs the user in: BtnEntrar_Click checks that email and password are filled, locks the inputs,
 * awaits LicenseService.LoginAsync with the stay-signed-in choice, then either closes or shows the
 * returned message. The single TxtErro block carries both red errors and green notices, written by
 * MostrarErro and hidden by LimparErro. Side links open the sign-in page in the browser for
 * password recovery and a CadastroWindow for new accounts. LoginRealizado is the only result the
 * window exposes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set to true only after a successful LoginAsync, just before closing; any other way out
        /// of the window leaves it false.
        /// </summary>
        public bool LoginRealizado { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            Loaded += (_, _) => TxtEmail.Focus();
        }

        private async void BtnEntrar_Click(object sender, RoutedEventArgs e)
        {
            // Only the email is trimmed; the password is passed exactly as typed.
            var email = TxtEmail.Text.Trim();
            var senha = TxtSenha.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha))
            {
                MostrarErro("Preencha o email e a senha.");
                return;
            }

            // Inputs stay disabled for the whole await, so a second click or Enter cannot start a
            // parallel login; the previous message is hidden before the attempt.
            DefinirCarregando(true);
            LimparErro();

            bool manterConectado = ChkManterConectado.IsChecked == true;
            var (ok, msg) = await LicenseService.LoginAsync(email, senha, manterConectado);

            // Re-enabled before branching, so the fields are usable again when a failure message
            // is shown.
            DefinirCarregando(false);

            if (ok)
            {
                LoginRealizado = true;
                Close();
            }
            else
            {
                MostrarErro(msg);
            }
        }

        private void BtnEsqueciSenha_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://portal.example/toposuite/login",
                    UseShellExecute = true
                });
                // Shown in green through the same message block because it is guidance, not an
                // error.
                MostrarErro("Abrimos o site no seu navegador. Clique em \"Esqueci a senha\" lá para receber um código por email e definir uma nova senha. Depois volte aqui e faça login.", corVerde: true);
            }
            catch
            {
                MostrarErro("Não foi possível abrir o navegador. Acesse manualmente: https://portal.example/toposuite/login");
            }
        }

        private void BtnAbrirCadastro_Click(object sender, RoutedEventArgs e)
        {
            var janelaCadastro = new CadastroWindow { Owner = this };
            janelaCadastro.ShowDialog();

            // The child dialog's AguardandoConfirmacao flag decides whether the notice appears;
            // closing it any other way leaves the form as it was.
            if (janelaCadastro.AguardandoConfirmacao)
                MostrarErro("Conta criada! Confirme seu email para continuar.", corVerde: true);
        }

        private void Campo_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in either field reuses the button handler; disabled fields get no key events,
            // so this cannot fire while a login is pending.
            if (e.Key == Key.Enter) BtnEntrar_Click(sender, new RoutedEventArgs());
        }

        private void DefinirCarregando(bool carregando)
        {
            BtnEntrar.IsEnabled = !carregando;
            TxtEmail.IsEnabled = !carregando;
            TxtSenha.IsEnabled = !carregando;
            BtnEntrar.Content = carregando ? "Entrando..." : "Entrar";
        }

        private void MostrarErro(string mensagem, bool corVerde = false)
        {
            TxtErro.Text = mensagem;
            // Green for notices, otherwise a fixed red brush created on each call.
            TxtErro.Foreground = corVerde
                ? System.Windows.Media.Brushes.LightGreen
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x52, 0x52));
            TxtErro.Visibility = System.Windows.Visibility.Visible;
        }

        private void LimparErro()
        {
            TxtErro.Text = "";
            TxtErro.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
