/*
 * A sign-up dialog that formats the phone field as the user types, validates the form locally and
 * then calls LicenseService.CadastrarAsync. Validation stops at the first failing rule and shows
 * its message in red. On success, the form panel is swapped for a confirmation panel and
 * AguardandoConfirmacao becomes true, which a caller can read after the window closes.
 */
using System.Windows;
using System.Windows.Input;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class CadastroWindow : Window
    {
        public bool AguardandoConfirmacao { get; private set; }

        public CadastroWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtEmail.Focus();
        }

        private static readonly System.Text.RegularExpressions.Regex _soDigitos
            = new(@"^\d+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// This is set while the handler writes TxtTelefone.Text, because that write raises
        /// TextChanged again; the nested call sees the flag and returns.
        /// </summary>
        private bool _atualizandoTelefone;

        // Bloqueia caracteres não-dígitos na digitação
        private void TxtTelefone_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
            => e.Handled = !_soDigitos.IsMatch(e.Text);

        /// <summary>
        /// Rebuilds the text through Digitos and Formatar on every change, including pastes, which
        /// bypass PreviewTextInput. The equality check ends the cycle once the text is already
        /// formatted.
        /// </summary>
        private void TxtTelefone_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_atualizandoTelefone) return;
            var digits = Services.TelefoneHelper.Digitos(TxtTelefone.Text);
            var formatted = Services.TelefoneHelper.Formatar(digits);
            if (formatted == TxtTelefone.Text) return;
            _atualizandoTelefone = true;
            try
            {
                TxtTelefone.Text = formatted;
                // Replacing Text moves the caret, so it is placed back at the end, where typing
                // continues.
                TxtTelefone.CaretIndex = formatted.Length;
            }
            finally { _atualizandoTelefone = false; }
        }

        /// <summary>
        /// Checks run in order and the first failure wins: empty fields, invalid phone, password
        /// under 8 characters, missing upper case, lower case or digit, then a mismatch with the
        /// confirmation. For example, 'abcdefg1' passes the length test but fails on upper case.
        /// </summary>
        private async void BtnCriarConta_Click(object sender, RoutedEventArgs e)
        {
            var email = TxtEmail.Text.Trim();
            var tel   = TxtTelefone.Text.Trim();
            var senha = TxtSenha.Password;
            var conf  = TxtConfirmarSenha.Password;

            // Validações locais
            if (string.IsNullOrEmpty(email))
            { MostrarErro("Informe o email."); return; }
            if (string.IsNullOrEmpty(tel))
            { MostrarErro("Informe o telefone/WhatsApp."); return; }
            if (!Services.TelefoneHelper.EhValido(tel))
            { MostrarErro("Telefone inválido. Use formato (XX) XXXXX-XXXX."); return; }
            if (string.IsNullOrEmpty(senha))
            { MostrarErro("Informe a senha."); return; }
            if (senha.Length < 8)
            { MostrarErro("A senha deve ter pelo menos 8 caracteres."); return; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(senha, "[A-Z]") ||
                !System.Text.RegularExpressions.Regex.IsMatch(senha, "[a-z]") ||
                !System.Text.RegularExpressions.Regex.IsMatch(senha, @"\d"))
            { MostrarErro("A senha deve conter letras maiúsculas, minúsculas e números."); return; }
            if (senha != conf)
            { MostrarErro("As senhas não coincidem."); return; }

            // Inputs stay locked while the request is awaited and are unlocked afterwards,
            // whatever the result.
            DefinirCarregando(true);
            LimparMensagem();

            // Only the digits are sent, not the masked text shown in the box.
            var telDigits = Services.TelefoneHelper.Digitos(tel);
            var (ok, msg) = await LicenseService.CadastrarAsync(email, senha, telDigits);

            DefinirCarregando(false);

            if (!ok) { MostrarErro(msg); return; }

            AguardandoConfirmacao = true;
            PainelCadastro.Visibility    = Visibility.Collapsed;
            PainelConfirmacao.Visibility = Visibility.Visible;
            // Height shrinks from the form's 520 to suit the shorter confirmation panel.
            Height = 360;
        }

        private void BtnVoltar_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnFecharConfirmacao_Click(object sender, RoutedEventArgs e) => Close();

        private void DefinirCarregando(bool carregando)
        {
            BtnCriarConta.IsEnabled          = !carregando;
            TxtEmail.IsEnabled               = !carregando;
            TxtTelefone.IsEnabled            = !carregando;
            TxtSenha.IsEnabled               = !carregando;
            TxtConfirmarSenha.IsEnabled      = !carregando;
            BtnCriarConta.Content = carregando ? "Criando conta..." : "Criar conta";
        }

        private void MostrarErro(string mensagem)
        {
            TxtMensagem.Text       = mensagem;
            TxtMensagem.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(224, 82, 82));
            TxtMensagem.Visibility = Visibility.Visible;
        }

        private void LimparMensagem()
        {
            TxtMensagem.Text       = "";
            TxtMensagem.Visibility = Visibility.Collapsed;
        }
    }
}
