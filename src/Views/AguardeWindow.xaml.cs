/*
 * A waiting dialog that binds a changeable message above an indeterminate progress bar and refuses
 * to close until PermitirFechar has been called, so callers must call it before Close.
 */
using System.ComponentModel;
using System.Windows;

namespace TopoSuite.Views
{
    public partial class AguardeWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private bool _podeFechar;

        public string Mensagem
        {
            get => _mensagem;
            set { _mensagem = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mensagem))); }
        }
        private string _mensagem = "";

        public AguardeWindow(string mensagem)
        {
            InitializeComponent();
            DataContext = this;
            Mensagem = mensagem;
        }

        /// <summary>
        /// Any close, whether from code or the title bar, is cancelled while the flag is false.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_podeFechar) e.Cancel = true;
            base.OnClosing(e);
        }

        public void PermitirFechar() => _podeFechar = true;
    }
}
