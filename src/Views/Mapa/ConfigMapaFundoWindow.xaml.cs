/*
 * Lets the user choose the preferred and fallback background map providers and writes them into
 * the PluginSettings instance supplied by the caller. Both combos are filled from the same
 * key/label table. Each item's Tag carries the key, and the key is what gets stored; the label is
 * only displayed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Services;

namespace TopoSuite.Views.Mapa
{
    public partial class ConfigMapaFundoWindow : Window
    {
        private readonly PluginSettings _settings;

        /// <summary>
        /// Keys are what the settings hold; labels are only shown in the combos.
        /// </summary>
        private static readonly (string Chave, string Rotulo)[] _provedores =
        {
            ("google", "Google"),
            ("esri",   "ESRI"),
            ("osm",    "OpenStreetMap")
        };

        public ConfigMapaFundoWindow(PluginSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            PopularCombos();
        }

        private void PopularCombos()
        {
            foreach (var (chave, rotulo) in _provedores)
            {
                CmbPreferido.Items.Add(new ComboBoxItem { Content = rotulo, Tag = chave });
                CmbFallback.Items.Add(new ComboBoxItem { Content = rotulo, Tag = chave });
            }

            // Unset settings default to "google" for the preferred provider and "esri" for the
            // fallback.
            SelecionarPorChave(CmbPreferido, _settings.ProvedorMapaPreferido ?? "google");
            SelecionarPorChave(CmbFallback,  _settings.ProvedorMapaFallback  ?? "esri");
        }

        /// <summary>
        /// Matches the key case-insensitively, so "ESRI" selects ESRI. An unknown key such as
        /// "bing" selects the first item, Google.
        /// </summary>
        private static void SelecionarPorChave(ComboBox cb, string chave)
        {
            foreach (ComboBoxItem item in cb.Items)
            {
                if (string.Equals(item.Tag as string, chave, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
            if (cb.Items.Count > 0)
                cb.SelectedIndex = 0;
        }

        private string ObterChaveSelecionada(ComboBox cb)
        {
            if (cb.SelectedItem is ComboBoxItem item && item.Tag is string chave)
                return chave;
            return "google";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The caller's settings object is changed before saving, so it holds the new keys even
            // if Salvar fails.
            _settings.ProvedorMapaPreferido = ObterChaveSelecionada(CmbPreferido);
            _settings.ProvedorMapaFallback  = ObterChaveSelecionada(CmbFallback);

            // A failed save is swallowed, and the dialog still closes with a true result.
            try { _settings.Salvar(); }
            catch { /* best-effort */ }

            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
