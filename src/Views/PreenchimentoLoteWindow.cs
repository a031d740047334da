using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public class PreenchimentoLoteWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        internal System.Windows.Controls.TextBlock TxtContador;
        internal System.Windows.Controls.DataGrid GridImoveis;
        internal System.Windows.Controls.ComboBox CmbModelo;
        internal System.Windows.Controls.CheckBox ChkAplicarDoc;
        internal System.Windows.Controls.ComboBox CmbTipoDoc;
        internal System.Windows.Controls.TextBox TxtNumeroDoc;
        internal System.Windows.Controls.CheckBox ChkAplicarCns;
        internal System.Windows.Controls.TextBox TxtCns;
        internal System.Windows.Controls.CheckBox ChkAplicarComarca;
        internal System.Windows.Controls.TextBox TxtComarca;
        internal System.Windows.Controls.CheckBox ChkAplicarMunUf;
        internal System.Windows.Controls.TextBox TxtMunicipio;
        internal System.Windows.Controls.TextBox TxtUF;
        internal System.Windows.Controls.CheckBox ChkAplicarInscMun;
        internal System.Windows.Controls.TextBox TxtInscMun;
        internal System.Windows.Controls.CheckBox ChkAplicarArt;
        internal System.Windows.Controls.TextBox TxtArt;
        internal System.Windows.Controls.CheckBox ChkAplicarObs;
        internal System.Windows.Controls.TextBox TxtObs;
        internal System.Windows.Controls.RadioButton RbModoSoVazios;
        internal System.Windows.Controls.RadioButton RbModoSobrescrever;
        private bool _contentLoaded;

        private readonly System.Collections.ObjectModel.ObservableCollection<ItemImovel> _itens =
            new System.Collections.ObjectModel.ObservableCollection<ItemImovel>();

        public PreenchimentoLoteWindow(IEnumerable<ImovelUrbano> candidatos)
        {
            InitializeComponent();
            GridImoveis.ItemsSource = _itens;

            CmbTipoDoc.ItemsSource = new[] { "Matrícula", "Transcrição" };

            foreach (var im in candidatos.OrderBy(NaturalKey))
            {
                _itens.Add(new ItemImovel
                {
                    Imovel = im,
                    Selecionado = true,
                    Quadra = im.SiteName,
                    Lote = im.NomeParcela,
                });
            }

            CmbModelo.ItemsSource = DatabaseService.ListarImoveisUrbanos(false);

            AtualizarContador();
        }

        private static string NaturalKey(ImovelUrbano im)
            => PadDigitos(im.SiteName) + "|" + PadDigitos(im.NomeParcela);

        internal static string PadDigitos(string s)
        {
            var sb = new System.Text.StringBuilder();
            var digitos = new System.Text.StringBuilder();
            foreach (var ch in s ?? "")
            {
                if (char.IsDigit(ch)) { digitos.Append(ch); continue; }
                if (digitos.Length > 0) { sb.Append(digitos.ToString().PadLeft(6, '0')); digitos.Clear(); }
                sb.Append(ch);
            }
            if (digitos.Length > 0) sb.Append(digitos.ToString().PadLeft(6, '0'));
            return sb.ToString();
        }

        private void ChkImovel_Changed(object sender, RoutedEventArgs e) => AtualizarContador();

        private void AtualizarContador()
        {
            int total = _itens.Count;
            int marcados = _itens.Count(i => i.Selecionado);
            TxtContador.Text = $"{marcados} de {total} selecionados";
        }

        private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = true;
            GridImoveis.Items.Refresh();
            AtualizarContador();
        }

        private void BtnDesmarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = false;
            GridImoveis.Items.Refresh();
            AtualizarContador();
        }

        private void BtnCopiarModelo_Click(object sender, RoutedEventArgs e)
        {
            if (CmbModelo.SelectedItem is not ImovelUrbano modelo)
            {
                MessageBox.Show("Selecione um imóvel-modelo.", "Preenchimento em Lote",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Preenche os campos de entrada com os valores do modelo; o usuário
            // pode ajustar antes de aplicar. Os checkboxes são marcados para
            // ativar os campos copiados.
            CmbTipoDoc.Text = modelo.TipoDocumento;
            TxtNumeroDoc.Text = modelo.NumeroDocumento;
            TxtCns.Text = modelo.CnsCartorio;
            TxtComarca.Text = modelo.ComarcaCartorio;
            TxtMunicipio.Text = modelo.Municipio;
            TxtUF.Text = modelo.UF;
            TxtInscMun.Text = modelo.InscricaoMunicipal;
            TxtArt.Text = modelo.NumeroArt;
            TxtObs.Text = modelo.Observacoes;

            ChkAplicarDoc.IsChecked = true;
            ChkAplicarCns.IsChecked = true;
            ChkAplicarComarca.IsChecked = true;
            ChkAplicarMunUf.IsChecked = true;
            ChkAplicarInscMun.IsChecked = true;
            ChkAplicarArt.IsChecked = true;
            ChkAplicarObs.IsChecked = true;
        }

        private void BtnPrevia_Click(object sender, RoutedEventArgs e)
        {
            var (alvos, campos, _) = PrepararOperacao();
            if (alvos.Count == 0 || campos.Count == 0) return;

            bool sobrescrever = RbModoSobrescrever.IsChecked == true;
            int computados = 0, preservados = 0, sobrescritos = 0;
            foreach (var im in alvos)
            {
                bool afeta = false;
                foreach (var (campo, valor) in campos)
                {
                    string atual = Ler(im, campo);
                    bool vazio = string.IsNullOrWhiteSpace(atual);
                    if (vazio)
                    {
                        if (!string.IsNullOrWhiteSpace(valor)) afeta = true;
                    }
                    else
                    {
                        if (sobrescrever) { afeta = true; sobrescritos++; }
                        else preservados++;
                    }
                }
                if (afeta) computados++;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{alvos.Count} imóvel(is) serão processados.");
            sb.AppendLine($"  • Afetados: {computados}");
            sb.AppendLine($"  • Campos preservados (não vazios, modo 'só vazios'): {preservados}");
            sb.AppendLine($"  • Campos sobrescritos (modo 'sobrescrever'): {sobrescritos}");
            MessageBox.Show(sb.ToString(), "Pré-visualização",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            var (alvos, campos, _) = PrepararOperacao();
            if (alvos.Count == 0 || campos.Count == 0)
            {
                MessageBox.Show("Selecione imóveis e marque ao menos um campo.",
                    "Preenchimento em Lote", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"Aplicar {campos.Count} campo(s) em {alvos.Count} imóvel(is)?\n\n" +
                "Esta operação é irreversível.",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            bool sobrescrever = RbModoSobrescrever.IsChecked == true;
            int atualizados = 0;
            foreach (var im in alvos)
            {
                bool teveMudanca = false;
                foreach (var (campo, valor) in campos)
                {
                    string atual = Ler(im, campo);
                    bool podeSobrescrever = string.IsNullOrWhiteSpace(atual) ? !string.IsNullOrWhiteSpace(valor) : sobrescrever;
                    if (podeSobrescrever)
                    {
                        Escrever(im, campo, valor);
                        teveMudanca = true;
                    }
                }
                if (teveMudanca)
                {
                    DatabaseService.SalvarImovelUrbano(im);
                    atualizados++;
                }
            }

            MessageBox.Show($"✓ {atualizados} imóvel(is) atualizado(s).", "Preenchimento em Lote",
                MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }

        private (List<ImovelUrbano> alvos, List<(string campo, string valor)> campos, string modo)
            PrepararOperacao()
        {
            var alvos = _itens.Where(i => i.Selecionado).Select(i => i.Imovel).ToList();
            var campos = new List<(string, string)>();

            if (ChkAplicarDoc.IsChecked == true)
            {
                campos.Add(("TipoDocumento", string.IsNullOrWhiteSpace(CmbTipoDoc.Text) ? "Matrícula" : CmbTipoDoc.Text.Trim()));
                campos.Add(("NumeroDocumento", TxtNumeroDoc.Text.Trim()));
            }
            if (ChkAplicarCns.IsChecked == true)
                campos.Add(("CnsCartorio", TxtCns.Text.Trim()));
            if (ChkAplicarComarca.IsChecked == true)
                campos.Add(("ComarcaCartorio", TxtComarca.Text.Trim()));
            if (ChkAplicarMunUf.IsChecked == true)
            {
                campos.Add(("Municipio", TxtMunicipio.Text.Trim()));
                campos.Add(("UF", TxtUF.Text.Trim().ToUpper()));
            }
            if (ChkAplicarInscMun.IsChecked == true)
                campos.Add(("InscricaoMunicipal", TxtInscMun.Text.Trim()));
            if (ChkAplicarArt.IsChecked == true)
                campos.Add(("NumeroArt", TxtArt.Text.Trim()));
            if (ChkAplicarObs.IsChecked == true)
                campos.Add(("Observacoes", TxtObs.Text.Trim()));

            return (alvos, campos, "");
        }

        private static string Ler(ImovelUrbano im, string campo) => campo switch
        {
            "TipoDocumento" => im.TipoDocumento,
            "NumeroDocumento" => im.NumeroDocumento,
            "CnsCartorio" => im.CnsCartorio,
            "ComarcaCartorio" => im.ComarcaCartorio,
            "Municipio" => im.Municipio,
            "UF" => im.UF,
            "InscricaoMunicipal" => im.InscricaoMunicipal,
            "NumeroArt" => im.NumeroArt,
            "Observacoes" => im.Observacoes,
            _ => "",
        };

        private static void Escrever(ImovelUrbano im, string campo, string valor)
        {
            switch (campo)
            {
                case "TipoDocumento": im.TipoDocumento = valor; break;
                case "NumeroDocumento": im.NumeroDocumento = valor; break;
                case "CnsCartorio": im.CnsCartorio = valor; break;
                case "ComarcaCartorio": im.ComarcaCartorio = valor; break;
                case "Municipio": im.Municipio = valor; break;
                case "UF": im.UF = valor; break;
                case "InscricaoMunicipal": im.InscricaoMunicipal = valor; break;
                case "NumeroArt": im.NumeroArt = valor; break;
                case "Observacoes": im.Observacoes = valor; break;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            var uri = new System.Uri(
                "/TopoSuite;component/views/loteurbano/preenchimentolotewindow.xaml",
                System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, uri);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1: ((System.Windows.Controls.Button)target).Click += BtnPrevia_Click; break;
                case 2: ((System.Windows.Controls.Button)target).Click += BtnAplicar_Click; break;
                case 3: ((System.Windows.Controls.Button)target).Click += BtnCancelar_Click; break;
                case 4: ((System.Windows.Controls.Button)target).Click += BtnMarcarTodos_Click; break;
                case 5: ((System.Windows.Controls.Button)target).Click += BtnDesmarcarTodos_Click; break;
                case 6: this.TxtContador = (System.Windows.Controls.TextBlock)target; break;
                case 7: this.GridImoveis = (System.Windows.Controls.DataGrid)target; break;
                case 9: this.CmbModelo = (System.Windows.Controls.ComboBox)target; break;
                case 10: ((System.Windows.Controls.Button)target).Click += BtnCopiarModelo_Click; break;
                case 11: this.ChkAplicarDoc = (System.Windows.Controls.CheckBox)target; break;
                case 12: this.CmbTipoDoc = (System.Windows.Controls.ComboBox)target; break;
                case 13: this.TxtNumeroDoc = (System.Windows.Controls.TextBox)target; break;
                case 14: this.ChkAplicarCns = (System.Windows.Controls.CheckBox)target; break;
                case 15: this.TxtCns = (System.Windows.Controls.TextBox)target; break;
                case 16: this.ChkAplicarComarca = (System.Windows.Controls.CheckBox)target; break;
                case 17: this.TxtComarca = (System.Windows.Controls.TextBox)target; break;
                case 18: this.ChkAplicarMunUf = (System.Windows.Controls.CheckBox)target; break;
                case 19: this.TxtMunicipio = (System.Windows.Controls.TextBox)target; break;
                case 20: this.TxtUF = (System.Windows.Controls.TextBox)target; break;
                case 21: this.ChkAplicarInscMun = (System.Windows.Controls.CheckBox)target; break;
                case 22: this.TxtInscMun = (System.Windows.Controls.TextBox)target; break;
                case 23: this.ChkAplicarArt = (System.Windows.Controls.CheckBox)target; break;
                case 24: this.TxtArt = (System.Windows.Controls.TextBox)target; break;
                case 25: this.ChkAplicarObs = (System.Windows.Controls.CheckBox)target; break;
                case 26: this.TxtObs = (System.Windows.Controls.TextBox)target; break;
                case 27: this.RbModoSoVazios = (System.Windows.Controls.RadioButton)target; break;
                case 28: this.RbModoSobrescrever = (System.Windows.Controls.RadioButton)target; break;
                default: _contentLoaded = true; break;
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 8)
            {
                ((System.Windows.Controls.CheckBox)target).Checked += ChkImovel_Changed;
                ((System.Windows.Controls.CheckBox)target).Unchecked += ChkImovel_Changed;
            }
        }

        /// <summary>
        /// Item da grid — quadra/lote/e flag Selecionado. Bind com o imóvel
        /// completo da classe de negócio.
        /// </summary>
        public class ItemImovel : System.ComponentModel.INotifyPropertyChanged
        {
            public ImovelUrbano Imovel { get; set; } = null!;
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

            public bool Selecionado { get => _selecionado; set { _selecionado = value; Notify(nameof(Selecionado)); } }
            public string Quadra { get; set; } = "";
            public string Lote { get; set; } = "";

            private bool _selecionado = true;
        }
    }
}
