/*
 * Edits the professional and company profile: the constructor loads it from PerfilService into the
 * fields and attaches the CPF text box behavior, and Salvar builds a new PerfilProfissional from
 * the trimmed fields and passes it to PerfilService.Salvar. Fechar closes without saving, so
 * unsaved edits are lost.
 */
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class PerfilProfissionalWindow : Window
    {
        public PerfilProfissionalWindow()
        {
            InitializeComponent();
            CarregarPerfil();
            TopoSuite.Services.CpfTextBoxBehavior.Anexar(TxtCpf);
        }

        private void CarregarPerfil()
        {
            var p = PerfilService.Carregar();

            TxtEmpresaRazaoSocial.Text = p.EmpresaRazaoSocial;
            TxtEmpresaCnpj.Text = p.EmpresaCnpj;
            TxtEmpresaEndereco.Text = p.EmpresaEndereco;
            TxtEmpresaTelefone.Text = p.EmpresaTelefone;

            TxtNome.Text = p.Nome;
            TxtCpf.Text = p.Cpf;
            TxtRg.Text = p.Rg;

            TxtConselhoNumero.Text = p.ConselhoNumero;

            TxtCredencialSigef.Text = p.CredencialSigef;

            // Seleciona o conselho correto no combo
            foreach (ComboBoxItem item in CmbConselho.Items)
            {
                // The council is matched by the item's text, so a stored value that is neither
                // CREA nor CFT leaves no item selected.
                if (item.Content?.ToString() == p.ConselhoTipo)
                {
                    CmbConselho.SelectedItem = item;
                    break;
                }
            }
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Called on TxtCpf before its Text is read into the profile.
            TopoSuite.Services.CpfTextBoxBehavior.MarcarTodos(TxtCpf);
            // Every field is trimmed, and with no council selected the profile falls back to CREA;
            // nothing is checked before saving.
            var perfil = new PerfilProfissional
            {
                EmpresaRazaoSocial = TxtEmpresaRazaoSocial.Text.Trim(),
                EmpresaCnpj = TxtEmpresaCnpj.Text.Trim(),
                EmpresaEndereco = TxtEmpresaEndereco.Text.Trim(),
                EmpresaTelefone = TxtEmpresaTelefone.Text.Trim(),

                Nome = TxtNome.Text.Trim(),
                Cpf = TxtCpf.Text.Trim(),
                Rg = TxtRg.Text.Trim(),

                ConselhoTipo = (CmbConselho.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "CREA",
                ConselhoNumero = TxtConselhoNumero.Text.Trim(),

                CredencialSigef = TxtCredencialSigef.Text.Trim()
            };

            PerfilService.Salvar(perfil);

            // The success message follows as soon as Salvar returns, and the window stays open for
            // more edits.
            MessageBox.Show("Perfil salvo com sucesso!", "TopoSuite",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
