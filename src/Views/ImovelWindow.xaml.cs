/*
 * Edits one rural property record in a dialog. The loading constructor calls
 * PsetSyncService.SincronizarImovelDoCivil and reloads the record through DatabaseService.
 * PreencherFormulario copies the record into the controls and wires up the municipality search. On
 * save, ColetarFormulario copies the controls back, applying defaults and corrections, before
 * DatabaseService.SalvarImovel stores the record. The municipality combo shows at most 200 entries
 * from MunicipiosBrasilService and is refiltered by a debounce timer once typing stops.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    /// <summary>
    /// Holds an Id and a Nome with a Selecionado flag, the shape of a checkable list row.
    /// </summary>
    public class ProprietarioCheck
    {
        public int    Id          { get; set; }
        public string Nome        { get; set; } = "";
        public bool   Selecionado { get; set; }
    }

    public partial class ImovelWindow : Window
    {
        /// <summary>
        /// Replaced by the reloaded instance in the loading constructor and changed in place by
        /// ColetarFormulario, so after a failed save it already holds the form values.
        /// </summary>
        private Imovel _imovel;
        /// <summary>
        /// Set only when SalvarImovel returns without throwing, so it stays 0 after a cancel or an
        /// error.
        /// </summary>
        public int ImovelIdSalvo { get; private set; }

        // Lista de municípios visível no combo — limitada para performance.
        // O usuário refina digitando.
        private readonly ObservableCollection<string> _municipiosVisiveis
            = new ObservableCollection<string>();

        // Debouncer: aguarda 80ms depois do último keystroke antes de refiltrar
        private readonly System.Windows.Threading.DispatcherTimer _filtroDebounce
            = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(80)
            };

        public ImovelWindow(Imovel imovel)
        {
            InitializeComponent();
            _imovel = imovel;
            // Only records with a positive Id are synced and reloaded, and a new record with Id 0
            // is shown as it was passed.
            if (_imovel.Id > 0)
            {
                // Any failure in the sync or the reload is swallowed so the dialog still opens,
                // and if ObterImovel returns null or throws, the instance passed in is kept.
                try
                {
                    PsetSyncService.SincronizarImovelDoCivil(_imovel.Id);
                    var fresco = DatabaseService.ObterImovel(_imovel.Id);
                    if (fresco != null) _imovel = fresco;
                }
                catch { /* ignora erro no load */ }
            }
            PreencherFormulario();
        }

        public ImovelWindow()
        {
            // Starts from a blank Imovel without syncing.
            InitializeComponent();
            _imovel = new Imovel();
            PreencherFormulario();
        }

        private void PreencherFormulario()
        {
            CmbTipoDocumento.ItemsSource = new[] { "Matrícula", "Transcrição" };

            // Carrega a lista pré-filtrada (top 200)
            foreach (var m in MunicipiosBrasilService.Filtrar(null, 200))
                _municipiosVisiveis.Add(m);
            CmbMunicipioUf.ItemsSource = _municipiosVisiveis;

            // Debounce para reduzir re-filtros durante digitação rápida
            _filtroDebounce.Tick += FiltroDebounce_Tick;
            // ComboBox has no TextChanged event of its own, so this catches the routed
            // TextBoxBase.TextChangedEvent bubbling up from the editable combo's inner text box.
            // It is attached before the stored municipality is written below, so loading that
            // value also starts the debounce once.
            CmbMunicipioUf.AddHandler(
                System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new System.Windows.Controls.TextChangedEventHandler(CmbMunicipioUf_TextChanged));

            TxtNomeImovel.Text            = _imovel.NomeImovel;
            TxtNumeroDocumento.Text       = _imovel.NumeroDocumento;
            TxtCns.Text                   = _imovel.CnsCartorio;
            TxtComarca.Text               = _imovel.ComarcaCartorio;
            TxtNumeroCcir.Text            = _imovel.NumeroCcir;
            CmbMunicipioUf.Text           = _imovel.MunicipioUf;
            TxtLocalidade.Text            = _imovel.Localidade;
            TxtAreaRegistro.Text          = _imovel.AreaRegistro;
            TxtNumeroArt.Text             = _imovel.NumeroArt;
            TxtDescricaoAreaManual.Text   = _imovel.DescricaoAreaManual;

            // These combos hold ComboBoxItem entries, so selection goes through
            // SelecionarComboItem, which compares each item's Content as text.
            SelecionarComboItem(CmbNaturezaServico, _imovel.NaturezaServico);
            SelecionarComboItem(CmbSituacao,        _imovel.Situacao);
            SelecionarComboItem(CmbNaturezaArea,    _imovel.NaturezaArea);

            // An empty stored type falls back to the first entry, Matrícula.
            if (!string.IsNullOrEmpty(_imovel.TipoDocumento))
                CmbTipoDocumento.Text = _imovel.TipoDocumento;
            else
                CmbTipoDocumento.SelectedIndex = 0;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Content text exactly equals valor, with case
        /// counting. With no match, an editable combo takes valor as free text, otherwise the first
        /// item is selected, and an empty combo is left untouched. Every item must be a
        /// ComboBoxItem or the foreach cast throws.
        /// </summary>
        private static void SelecionarComboItem(System.Windows.Controls.ComboBox cmb, string valor)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
            {
                if (item.Content?.ToString() == valor)
                { cmb.SelectedItem = item; return; }
            }

            if (cmb.IsEditable && !string.IsNullOrEmpty(valor))
                cmb.Text = valor;
            else if (cmb.Items.Count > 0)
                cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// If nothing is selected in the three nature and situation combos, they yield the defaults
        /// Particular, Imóvel Registrado and Particular.
        /// </summary>
        private void ColetarFormulario()
        {
            _imovel.NomeImovel = TxtNomeImovel.Text.Trim();
            _imovel.NaturezaServico =
                (CmbNaturezaServico.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                ?? "Particular";
            _imovel.Situacao =
                (CmbSituacao.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                ?? "Imóvel Registrado";
            _imovel.NaturezaArea =
                (CmbNaturezaArea.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                ?? "Particular";

            // Normaliza o tipo de documento digitado
            string tipoDocNormalizado = string.IsNullOrWhiteSpace(CmbTipoDocumento.Text)
                ? "Matrícula"
                : CamposPadrao.NormalizarTipoDocumento(CmbTipoDocumento.Text.Trim()) ?? "Matrícula";
            // Blank input, a null from NormalizarTipoDocumento or a whitespace result all end up
            // as Matrícula.
            _imovel.TipoDocumento    = string.IsNullOrWhiteSpace(tipoDocNormalizado) ? "Matrícula" : tipoDocNormalizado;
            _imovel.NumeroDocumento  = TxtNumeroDocumento.Text.Trim();
            _imovel.CnsCartorio      = TxtCns.Text.Trim();
            _imovel.ComarcaCartorio  = TxtComarca.Text.Trim();
            _imovel.NumeroCcir       = TxtNumeroCcir.Text.Trim();

            // Auto-correção do município/UF digitado
            string mun = (CmbMunicipioUf.Text ?? "").Trim();
            // Stores the corrected name when TryCorrigir succeeds and otherwise the trimmed text
            // as typed, and the second out value is discarded.
            _imovel.MunicipioUf = MunicipiosBrasilService.TryCorrigir(mun, out string corrigido, out _)
                ? corrigido : mun;

            _imovel.Localidade           = TxtLocalidade.Text.Trim();
            _imovel.AreaRegistro         = TxtAreaRegistro.Text.Trim();
            _imovel.NumeroArt            = TxtNumeroArt.Text.Trim();
            _imovel.DescricaoAreaManual  = TxtDescricaoAreaManual.Text.Trim();
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is required, and it is checked before ColetarFormulario so _imovel is
            // not touched when the name is missing.
            if (string.IsNullOrWhiteSpace(TxtNomeImovel.Text))
            {
                MessageBox.Show("Informe o nome do imóvel.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ColetarFormulario();
            try
            {
                // If this throws, the dialog stays open with the error message so the user can
                // retry.
                ImovelIdSalvo = DatabaseService.SalvarImovel(_imovel);
                DialogResult  = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao salvar: " + ex.Message,
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ══ Autocompletar Município/UF ═════════════════════════════════════════

        private void CmbMunicipioUf_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Restarting on every keystroke moves the tick to 80 ms after the last keystroke:
            // three letters typed 30 ms apart give a single refilter, about 80 ms after the third.
            _filtroDebounce.Stop();
            _filtroDebounce.Start();
        }

        private void FiltroDebounce_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per pause instead of every 80 ms.
            _filtroDebounce.Stop();
            string filtro = CmbMunicipioUf.Text ?? "";

            // Se já é match EXATO de algum município, nem mexe na lista
            if (MunicipiosBrasilService.MatchExato(filtro) != null) return;

            var filtrados = MunicipiosBrasilService.Filtrar(filtro, 200);
            // Refills the bound ObservableCollection in place, so the combo updates without a new
            // ItemsSource.
            _municipiosVisiveis.Clear();
            foreach (var m in filtrados) _municipiosVisiveis.Add(m);

            // Mostra o dropdown apenas se houver filtro e não estiver já aberto
            if (!CmbMunicipioUf.IsDropDownOpen && filtro.Length >= 2
                && _municipiosVisiveis.Count > 0)
            {
                // Opens only for a filter of two or more characters that has at least one result,
                // so a single typed letter refilters the list but never pops it open.
                CmbMunicipioUf.IsDropDownOpen = true;
            }
        }
    }
}
