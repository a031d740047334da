/*
 * Shows PropertySet-versus-database divergences for a parcel and collects two separate answers:
 * what to do with the property and parcel data (Resultado) and, when the PropertySet names an
 * owner, what to do with that owner (ResolucaoProp). The constructor decides which panels are
 * visible. ConfigurarPainelProprietario relabels the second owner option depending on whether the
 * property already has an owner, and ResolucaoProp reads that same state back to interpret the
 * radio buttons.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using TopoSuite.Services;
using TopoSuite.Models;

namespace TopoSuite.Views.Sigef
{
    public partial class ConflictResolutionWindow : Window
    {
        /// <summary>
        /// True when the property has no current responsible person, which turns the second owner
        /// option into "don't import". It stays false if the owner panel was never configured.
        /// </summary>
        private bool _bancoSemProprietarios;

        public ConflictResolutionService.ResolucaoConflito Resultado { get; private set; }
            = ConflictResolutionService.ResolucaoConflito.Cancelar;

        /// <summary>
        /// The second radio button means different things. With Adicionar unchecked and an existing
        /// owner, the answer is VincularExistente; with no owner, it is NaoImportar. If no owner
        /// was passed to the constructor, the panel stays hidden and this returns
        /// VincularExistente.
        /// </summary>
        public ConflictResolutionService.ResolucaoProprietario ResolucaoProp
        {
            get
            {
                if (OptPropAdicionar.IsChecked == true)
                    return ConflictResolutionService.ResolucaoProprietario.Adicionar;
                if (!_bancoSemProprietarios)
                    return ConflictResolutionService.ResolucaoProprietario.VincularExistente;
                return ConflictResolutionService.ResolucaoProprietario.NaoImportar;
            }
        }

        public ConflictResolutionWindow(
            IEnumerable<ConflictResolutionService.Divergencia> divergencias,
            Proprietario? proprietarioNovoNoPSet = null,
            Proprietario? responsavelAtual = null)
        {
            InitializeComponent();

            // Materialised once so the same list feeds both the grid and the category check below.
            var listaDivergencias = divergencias.ToList();
            GridDivergencias.ItemsSource = listaDivergencias;

            // The data panel appears only if some property or parcel divergence has a non-empty
            // database side. If every such row has BancoVazio set, the panel is collapsed, and
            // OptManter stays checked, so Apply yields Manter.
            bool temDivergenciaImovel = listaDivergencias
                .Any(d => !d.BancoVazio && (d.Categoria == "Imóvel" || d.Categoria == "Gleba"));
            PainelImovel.Visibility = temDivergenciaImovel ? Visibility.Visible : Visibility.Collapsed;

            if (proprietarioNovoNoPSet != null)
                ConfigurarPainelProprietario(proprietarioNovoNoPSet, responsavelAtual);
        }

        private void ConfigurarPainelProprietario(Proprietario propNovo, Proprietario? respAtual)
        {
            string tipoPropNovo = propNovo.Tipo == "PJ" ? "[PJ]" : "[PF]";
            string nomePropNovo = propNovo.Nome;

            // A null owner, or one whose name is blank, counts as no owner.
            _bancoSemProprietarios = respAtual == null || string.IsNullOrWhiteSpace(respAtual.Nome);

            if (_bancoSemProprietarios)
            {
                TxtDescricaoProprietario.Text =
                    $"O PropertySet desta parcela indica {tipoPropNovo} {nomePropNovo}. " +
                    "O imóvel ainda não tem nenhum proprietário cadastrado. O que fazer?";
                OptPropAdicionar.Content = $"Adicionar {nomePropNovo} como proprietário do imóvel e vincular esta gleba a ele(a)";
                OptPropVincularExistente.Content = "Não importar este proprietário (manter imóvel sem proprietário)";
            }
            else
            {
                // respAtual is non-null here because the null case took the branch above.
                string nomeRespAtual = respAtual!.Nome;

                TxtDescricaoProprietario.Text =
                    $"O PropertySet desta parcela indica {tipoPropNovo} {nomePropNovo}. " +
                    $"O imóvel já tem {nomeRespAtual} cadastrado. O que fazer?";
                OptPropAdicionar.Content = $"Adicionar {nomePropNovo} como proprietário do imóvel e vincular esta gleba a ele(a)";
                OptPropVincularExistente.Content = $"Manter {nomeRespAtual} — vincular esta gleba a ele(a) também";
            }

            PainelProprietario.Visibility = Visibility.Visible;
        }

        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = OptImportar.IsChecked == true
                ? ConflictResolutionService.ResolucaoConflito.ImportarPSet
                : ConflictResolutionService.ResolucaoConflito.ManterBanco;
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Resultado = ConflictResolutionService.ResolucaoConflito.Cancelar;
            DialogResult = false;
            Close();
        }
    }
}
