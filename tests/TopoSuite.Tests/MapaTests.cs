// Map viewer: the services VisualizadorMapaWindow calls.
using System.Text.Json;
using TopoSuite.Services;
using TopoSuite.Services.Mapa;

namespace TopoSuite.Tests;

[Collection("Host")]
public class MapaTests
{
    [Fact]
    public void BboxCalculator_EnquadraPontosEParcelasComMargem()
    {
        // Easting 499000 and northing 7999000 sit 1 km below and left of the parcel's lower
        // corner, so P1 sets the south-west extreme of the box and the parcel's corner
        // 501000/8001000 sets the north-east one.
        var s = new PluginSettings(); // MC -45 (zona 23), Sul
        using var d = new Desenho();
        // A drawing with no points or parcels yields null instead of an empty or zero-size box.
        Assert.Null(BboxCalculator.CalcularDoDwgAtivo(s));

        d.Ponto(499000, 7999000, 0, "P1");
        d.Ponto(1e8, 1e8, 0, "FORA"); // fora dos limites: ignorado
        d.Parcela(d.Site(), "G1", (500000, 8000000), (501000, 8000000), (501000, 8001000), (500000, 8001000));
        var b = BboxCalculator.CalcularDoDwgAtivo(s)!;

        var (lat0, lon0) = CoordConverter.UtmParaLatLon(499000, 7999000, 23, true);
        var (lat1, lon1) = CoordConverter.UtmParaLatLon(501000, 8001000, 23, true);
        // The margin is 20% of the degree span on each side, so the box is 1.4 times the content
        // span in each direction; it is compared to 4 decimal places.
        Assert.Equal(lon0 - 0.2 * (lon1 - lon0), b.MinLon, 4);
        Assert.Equal(lon1 + 0.2 * (lon1 - lon0), b.MaxLon, 4);
        Assert.Equal(lat0 - 0.2 * (lat1 - lat0), b.MinLat, 4);
        Assert.Equal(lat1 + 0.2 * (lat1 - lat0), b.MaxLat, 4);
    }

    [Fact]
    public void FallbackPolicy_TrocaUmaVezAposFalhasSeguidas()
    {
        // Threshold 2, starting provider Google, fallback Esri: the first failure returns false,
        // the success resets the count, then two failures in a row return true once and switch to
        // Esri.
        var p = new FallbackPolicy(2, Provedor.Google, Provedor.Esri);
        Assert.False(p.RegistrarFalha());
        p.RegistrarSucesso();
        Assert.False(p.RegistrarFalha());
        Assert.True(p.RegistrarFalha());
        Assert.Equal(Provedor.Esri, p.Atual);
        // The first call returns false, so `||` also runs the second call; both return false, so
        // the policy never switches again or back after its one switch.
        Assert.False(p.RegistrarFalha() || p.RegistrarFalha());
        Assert.Equal(Provedor.Esri, p.Atual);

        // With a null fallback, reaching the threshold of 1 returns false and the provider stays
        // Osm.
        var sem = new FallbackPolicy(1, Provedor.Osm, null);
        Assert.False(sem.RegistrarFalha());
        Assert.Equal(Provedor.Osm, sem.Atual);
    }

    [Fact]
    public void UfDetector_DuasUfs()
    {
        Assert.Equal("sp", UfDetector.DetectarPorLatLon(-23.55, -46.63));
        Assert.Equal("rs", UfDetector.DetectarPorLatLon(-30.03, -51.23));
        // A point near the Federal District touches three states, and all three are expected in
        // alphabetical order, while DetectarPorLatLon returns a single code.
        Assert.Equal(new[] { "df", "go", "mg" }, UfDetector.DetectarTodasPorLatLon(-15.8, -47.9));
        Assert.Null(UfDetector.DetectarPorLatLon(-20, -30)); // oceano
    }

    [Fact]
    public void WfsFeatureService_GmlDeAssentamentosViraGeoJson()
    {
        // {0} takes the outer ring's coordinates; {1} takes an optional inner boundary, which
        // becomes a hole.
        const string poly = "<gml:Polygon><gml:outerBoundaryIs><gml:LinearRing><gml:coordinates>{0}</gml:coordinates></gml:LinearRing></gml:outerBoundaryIs>{1}</gml:Polygon>";
        string furo = "<gml:innerBoundaryIs><gml:LinearRing><gml:coordinates>-47.8,-15.8 -47.7,-15.8 -47.7,-15.7</gml:coordinates></gml:LinearRing></gml:innerBoundaryIs>";
        // The first feature is a MultiPolygon whose first polygon has a hole and whose second ring
        // is left open; its name holds double quotes and its area uses a decimal comma. The second
        // feature has no geometry and is expected to be dropped.
        string gml = "<wfs:FeatureCollection xmlns:wfs=\"http://www.opengis.net/wfs\" xmlns:gml=\"http://www.opengis.net/gml\" xmlns:ms=\"http://www.omsug.ca/osgis2004\">"
            + "<gml:featureMember><ms:assentamentos_df><ms:msGeometry><gml:MultiPolygon><gml:polygonMember>"
            + string.Format(poly, "-48,-16 -47,-16 -47,-15 -48,-16", furo) + "</gml:polygonMember><gml:polygonMember>"
            + string.Format(poly, "-46,-16 -45,-16 -45,-15", "") + "</gml:polygonMember></gml:MultiPolygon></ms:msGeometry>"
            + "<ms:nome_projeto>PA \"Boa\" Vista</ms:nome_projeto><ms:area_hectare_declarada>1234,5</ms:area_hectare_declarada>"
            + "</ms:assentamentos_df></gml:featureMember>"
            + "<gml:featureMember><ms:assentamentos_df><ms:nome_projeto>Sem geometria</ms:nome_projeto></ms:assentamentos_df></gml:featureMember>"
            + "</wfs:FeatureCollection>";

        var gj = WfsFeatureService.AssentamentosGmlParaGeoJson(gml);
        // MesclarGeoJson gets the "lixo" input, which is not GeoJSON, and is expected to skip it
        // and return only the one good feature.
        using var doc = JsonDocument.Parse(WfsFeatureService.MesclarGeoJson(new[] { gj, "lixo" }));
        var f = Assert.Single(doc.RootElement.GetProperty("features").EnumerateArray());
        Assert.Equal("PA \"Boa\" Vista", f.GetProperty("properties").GetProperty("nome").GetString());
        // The area stays as the source text "1234,5" and is not parsed as a number.
        Assert.Equal("1234,5", f.GetProperty("properties").GetProperty("area_ha").GetString());
        var geom = f.GetProperty("geometry");
        Assert.Equal("MultiPolygon", geom.GetProperty("type").GetString());
        var c = geom.GetProperty("coordinates");
        Assert.Equal(2, c[0].GetArrayLength()); // anel externo + furo
        // The three-point ring comes out with its first point repeated at the end.
        Assert.Equal("[[-46,-16],[-45,-16],[-45,-15],[-46,-16]]", c[1][0].GetRawText()); // anel fechado
        // Malformed XML returns an empty FeatureCollection instead of throwing.
        Assert.Equal("{\"type\":\"FeatureCollection\",\"features\":[]}", WfsFeatureService.AssentamentosGmlParaGeoJson("<nao xml"));
    }

    [Fact]
    public void WmsCacheService_GravaLeEExpira()
    {
        // The old value is kept so the finally block can restore it for tests that run later.
        var antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var pasta = Path.Combine(Path.GetTempPath(), "toposuite-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta); // GetFolderPath só devolve pasta que existe
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta); // %APPDATA% neste Linux
        try
        {
            const string url = "https://geoserver.car.gov.br/wms?x=1&y=2";
            WmsCacheService.Gravar(url, new byte[] { 1, 2, 3 });
            var arq = WmsCacheService.MontarCaminho(url);
            // The URL's host becomes a subfolder of TopoSuite/wms_cache under the configuration
            // folder.
            Assert.StartsWith(Path.Combine(pasta, "TopoSuite", "wms_cache", "geoserver.car.gov.br"), arq);
            // The second argument is the maximum age in days; a file written just now is returned.
            Assert.Equal(new byte[] { 1, 2, 3 }, WmsCacheService.TentarLer(url, 7));

            // Setting the write time 8 days back makes the file older than the 7-day limit, so the
            // read returns null and deletes the file.
            File.SetLastWriteTimeUtc(arq, DateTime.UtcNow.AddDays(-8));
            Assert.Null(WmsCacheService.TentarLer(url, 7));
            Assert.False(File.Exists(arq));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
            // Cleanup errors are swallowed so they cannot hide the result of the assertions.
            try { Directory.Delete(pasta, true); } catch { }
        }
    }
}
