/*
 * Collects the options for a perimeter coordinate table and returns them in Resultado when the
 * user confirms. The constructor seeds the last meridian and hemisphere plus default list
 * selections while the _inicializando flag keeps the change handlers from reacting, and then shows
 * the computed text height. The mode, coordinate and altitude handlers keep dependent controls
 * consistent. BtnGerar validates the inputs before building a new Resultado and closing with a
 * true dialog result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;

namespace TopoSuite.Views;

public partial class TabelaPerimetroOpcoesWindow : Window
{
    /// <summary>
    /// Starts as a default instance, so a caller reading it after Cancel gets defaults rather than
    /// null; it is replaced only when every check in BtnGerar passes.
    /// </summary>
    public OpcoesTabelaPerimetro Resultado { get; private set; } = new OpcoesTabelaPerimetro();

    /// <summary>
    /// True until the constructor has set its default selections, because assigning SelectedIndex
    /// or Text raises the change events, and the handlers would otherwise overwrite those defaults.
    /// </summary>
    private bool _inicializando = true;

    public TabelaPerimetroOpcoesWindow(string mcUltimo, string hemisferioUltimo)
    {
        InitializeComponent();

        TxtMc.Text = mcUltimo;
        // Only "Norte", in any letter case, selects index 1; any other value falls back to Sul at
        // index 0.
        CmbHemisferio.SelectedIndex = hemisferioUltimo.Equals("Norte", System.StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        CmbCoord.SelectedIndex = 0;
        CmbCasasDist.SelectedIndex = 1;
        CmbCasasCoord.SelectedIndex = 3;
        CmbCasasAltitude.SelectedIndex = 2;
        CmbAzimute.SelectedIndex = 1;
        CmbUnidadeArea.SelectedIndex = 0;

        _inicializando = false;
        AtualizarAlturaCalc();
    }

    // --- Handlers de mudança ---------------------------------------

    private void Coord_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_inicializando) return;
        bool graus = CmbCoord.SelectedIndex == 0;
        // The decimal-places list index is the number of places itself: geographic coordinates get
        // 3, other coordinates get 2.
        CmbCasasCoord.SelectedIndex = graus ? 3 : 2;
        CmbCasasAltitude.SelectedIndex = 2;
    }

    private void Modo_Changed(object sender, RoutedEventArgs e)
    {
        if (_inicializando) return;
        bool sgl = RbSgl.IsChecked == true;

        // SGL mode hides the distance, azimuth and area controls and forces their values, so
        // Resultado still carries those fixed choices.
        var visibilidade = sgl ? Visibility.Collapsed : Visibility.Visible;
        LblCasasDist.Visibility = visibilidade;
        CmbCasasDist.Visibility = visibilidade;
        LblAzimute.Visibility = visibilidade;
        CmbAzimute.Visibility = visibilidade;
        LblArea.Visibility = visibilidade;
        CmbUnidadeArea.Visibility = visibilidade;

        if (sgl)
        {
            CmbCasasDist.SelectedIndex = 1; // 2 casas
            CmbAzimute.SelectedIndex = 0;   // sem segundos
            CmbUnidadeArea.SelectedIndex = 1; // hectare
            CmbCoord.SelectedIndex = 0;
            ChkIncluirAltitude.IsChecked = true;
        }
        else
        {
            CmbCasasDist.SelectedIndex = 1; // 2 casas
            CmbAzimute.SelectedIndex = 1;   // com segundos
            CmbUnidadeArea.SelectedIndex = 0; // m2
            CmbCoord.SelectedIndex = 1;
            ChkIncluirAltitude.IsChecked = false;
        }
    }

    private void IncluirAltitude_Changed(object sender, RoutedEventArgs e)
    {
        if (_inicializando) return;
        var vis = ChkIncluirAltitude.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (LblCasasAltitude != null) LblCasasAltitude.Visibility = vis;
        if (CmbCasasAltitude != null) CmbCasasAltitude.Visibility = vis;
    }

    private void CoordOuFormato_Changed(object? sender, SelectionChangedEventArgs e) { }

    private void EscalaTexto_Changed(object sender, TextChangedEventArgs e)
    {
        if (_inicializando) return;
        AtualizarAlturaCalc();
    }

    private void AtualizarAlturaCalc()
    {
        if (TxtAlturaCalc == null) return;

        // Converts the text size in millimetres at the drawing scale to metres: 2.5 mm at scale
        // 1000 gives 2.5 * 1000 / 1000 = 2.50, shown as "2,50 m" with a comma as the decimal
        // separator.
        if (TryParseTamanho(out double tam) && TryParseEscala(out int escala))
        {
            double alturaM = (tam * escala) / 1000.0;
            TxtAlturaCalc.Text = alturaM.ToString("F2", CultureInfo.InvariantCulture)
                .Replace('.', ',') + " m";
            TxtAlturaCalc.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
        else
        {
            TxtAlturaCalc.Text = "(valores inválidos)";
            TxtAlturaCalc.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
    }

    /// <summary>
    /// A comma or a dot both work as the decimal separator, so "2,5" and "2.5" both parse to 2.5;
    /// zero and negative values are rejected.
    /// </summary>
    private bool TryParseTamanho(out double tam)
        => double.TryParse(
               (TxtTamanho?.Text ?? "").Replace(',', '.'),
               NumberStyles.Float, CultureInfo.InvariantCulture, out tam)
           && tam > 0;

    private bool TryParseEscala(out int escala)
        => int.TryParse(TxtEscala?.Text ?? "", out escala) && escala > 0;

    // --- Botões ----------------------------------------------------

    private void BtnGerar_Click(object sender, RoutedEventArgs e)
    {
        if (RbSgl.IsChecked != true && RbUtm.IsChecked != true)
        {
            MessageBox.Show(
                "Escolha o modo de cálculo (SGL ou UTM) antes de continuar.",
                "Tabela do Perímetro", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryParseTamanho(out double tam))
        {
            MessageBox.Show(
                "Tamanho do texto inválido. Digite um número maior que zero.",
                "Tabela do Perímetro", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtTamanho.Focus();
            return;
        }
        if (!TryParseEscala(out int escala))
        {
            MessageBox.Show(
                "Escala inválida. Digite um número inteiro maior que zero.",
                "Tabela do Perímetro", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtEscala.Focus();
            return;
        }

        string mcTexto = (TxtMc.Text ?? "").Trim();
        // The meridian is checked only as an integer but is stored as the trimmed text.
        if (string.IsNullOrEmpty(mcTexto) || !int.TryParse(mcTexto, out _))
        {
            MessageBox.Show(
                "Meridiano Central inválido. Digite um número inteiro (ex: -45).",
                "Tabela do Perímetro", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtMc.Focus();
            return;
        }

        // Maps list index to decimal places: 0 gives 1, 2 gives 3, and index 1 or anything else
        // gives 2.
        var casasDist = CmbCasasDist.SelectedIndex switch
        {
            0 => 1,
            2 => 3,
            _ => 2
        };

        Resultado = new OpcoesTabelaPerimetro
        {
            ModoSgl = RbSgl.IsChecked == true,
            CoordGeografica = CmbCoord.SelectedIndex == 0,
            MeridianoCentral = mcTexto,
            Hemisferio = CmbHemisferio.SelectedIndex == 1 ? "Norte" : "Sul",
            TamanhoTextoMm = tam,
            EscalaDenominador = escala,

            AzimutComSegundos = CmbAzimute.SelectedIndex == 1,
            CasasDecimaisDistancia = casasDist,
            CasasDecimaisCoord = CmbCasasCoord.SelectedIndex,
            CasasDecimaisAltitude = CmbCasasAltitude.SelectedIndex,
            AreaEmHectares = CmbUnidadeArea.SelectedIndex == 1,

            QuebrarEmBlocos = ChkQuebrar.IsChecked == true,
            IncluirAltitude = ChkIncluirAltitude.IsChecked == true
        };

        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
