/*
 * Lets the user pick a direction (export or import), a format (KML, KMZ or shapefile) and a UTM
 * zone and hemisphere, then hands the work to ShapeKmlService. The Executar button reads every
 * choice once into locals and routes to Exportar or Importar, so an exception from either path
 * ends in a single error box. Export hides the window while parcels and COGO points are picked,
 * asks for a save path and writes the file. Import asks for an open path, builds the geometry in
 * the drawing and reports how many objects were created.
 */
using System;
using System.IO;
using System.Windows;
using TopoSuite.Services;

namespace TopoSuite.Views;

public partial class ShapeKmlWindow : Window
{
    public ShapeKmlWindow()
    {
        InitializeComponent();
        // Both radio buttons refresh the hint text, so it always matches the selected direction.
        RbExportar.Checked += (_, _) => AtualizarInfo();
        RbImportar.Checked += (_, _) => AtualizarInfo();
    }

    private void AtualizarInfo()
    {
        if (TxtInfo == null) return;
        TxtInfo.Text = RbExportar.IsChecked == true
            ? "Exportar: selecione Parcelas e/ou CogoPoints no Model após clicar Executar."
            : "Importar: selecione o arquivo para importar. Pontos viram CogoPoints, polígonos viram Polylines.";
    }

    private int ObterZona()
    {
        // Reads the text of the selected meridian item, falling back to "-45" when nothing is
        // selected, and converts it to a zone number.
        var sel = (CmbMeridiano.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "-45";
        return CoordConverter.ZonaDeMeridianoCentral(sel);
    }

    private bool ObterHemisfSul()
    {
        var sel = (CmbHemisferio.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Sul";
        // Only the exact text "Sul" means south; no selection also counts as south through the
        // fallback.
        return sel == "Sul";
    }

    private void BtnExecutar_Click(object sender, RoutedEventArgs e)
    {
        bool exportar = RbExportar.IsChecked == true;
        bool kml = RbKml.IsChecked == true;
        bool kmz = RbKmz.IsChecked == true;
        bool shp = RbShp.IsChecked == true;
        int zona = ObterZona();
        bool hemisfSul = ObterHemisfSul();

        try
        {
            if (exportar)
                Exportar(kml, kmz, shp, zona, hemisfSul);
            else
                Importar(kml, kmz, shp, zona, hemisfSul);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show("Erro: " + ex.Message, "Shape/KML", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Exportar(bool kml, bool kmz, bool shp, int zona, bool hemisfSul)
    {
        // The window is hidden so the user can select objects in the model; the finally block
        // shows it again even after an early return or an exception, which then reaches the
        // caller's error box.
        Hide();
        try
        {
            var parcelas = ShapeKmlService.SelecionarParcelas(zona, hemisfSul);
            var pontos = ShapeKmlService.SelecionarCogoPoints(zona, hemisfSul);

            bool temParcelas = parcelas != null && parcelas.Count > 0;
            bool temPontos = pontos != null && pontos.Count > 0;

            // Export needs at least one parcel or point; either list may be null or empty on its
            // own.
            if (!temParcelas && !temPontos)
            {
                MessageBox.Show("Nenhum elemento selecionado.", "Shape/KML", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (kml || kmz)
            {
                string ext = kmz ? "kmz" : "kml";
                string filtro = kmz ? "KMZ (*.kmz)|*.kmz" : "KML (*.kml)|*.kml";
                var dialogo = new Microsoft.Win32.SaveFileDialog { Title = "Salvar " + ext.ToUpper(), Filter = filtro, DefaultExt = ext };
                if (dialogo.ShowDialog() != true) return;
                // Both KML and KMZ go through ExportarKml, with only the chosen file name
                // differing.
                ShapeKmlService.ExportarKml(dialogo.FileName, pontos, parcelas);
                ArquivoHelper.AbrirPastaSelecionandoArquivo(dialogo.FileName);
            }
            else
            {
                var dialogo = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Salvar Shapefile (nome base)",
                    Filter = "Shapefile (*.shp)|*.shp",
                    DefaultExt = "shp"
                };
                if (dialogo.ShowDialog() != true) return;
                // The chosen name only supplies a folder and a base name: picking "lote.shp"
                // writes "lote_parcelas" and "lote_pontos" beside it, each one only when its list
                // has items.
                string dir = Path.GetDirectoryName(dialogo.FileName) ?? "";
                string baseName = Path.GetFileNameWithoutExtension(dialogo.FileName);

                int exportados = 0;
                if (temParcelas)
                {
                    ShapeKmlService.ExportarShpPoligonos(Path.Combine(dir, baseName + "_parcelas"), parcelas!);
                    exportados += parcelas!.Count;
                }
                if (temPontos)
                {
                    ShapeKmlService.ExportarShpPontos(Path.Combine(dir, baseName + "_pontos"), pontos!);
                    exportados += pontos!.Count;
                }
                ArquivoHelper.AbrirPasta(dir);
            }
        }
        finally
        {
            Show();
        }
    }

    private void Importar(bool kml, bool kmz, bool shp, int zona, bool hemisfSul)
    {
        if (kml || kmz)
        {
            var dialogo = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar arquivo KML/KMZ",
                Filter = "KML/KMZ (*.kml;*.kmz)|*.kml;*.kmz|KML (*.kml)|*.kml|KMZ (*.kmz)|*.kmz"
            };
            if (dialogo.ShowDialog() != true) return;
            var (cp, pl) = ShapeKmlService.CriarNoDrawing(ShapeKmlService.ImportarKml(dialogo.FileName), zona, hemisfSul);
            MessageBox.Show($"Importação concluída!\n{cp} CogoPoint(s) criado(s)\n{pl} Polyline(s) criada(s)", "Shape/KML", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            var dialogo = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar arquivo Shapefile",
                Filter = "Shapefile (*.shp)|*.shp"
            };
            if (dialogo.ShowDialog() != true) return;
            // Unlike the KML branch, shapefile import passes no zone or hemisphere.
            var (cp, pl) = ShapeKmlService.CriarNoDrawingShp(ShapeKmlService.ImportarShp(dialogo.FileName));
            MessageBox.Show($"Importação concluída!\n{cp} CogoPoint(s) criado(s)\n{pl} Polyline(s) criada(s)", "Shape/KML", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
}
