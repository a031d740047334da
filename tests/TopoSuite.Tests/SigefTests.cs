// Rural property (SIGEF) features: database rows synced to parcel property sets, municipalities,
// SIGEF CSV import, SGL area, parcel naming, signatures block, WFS GML2 parsing, conflict analysis.
using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class SigefTests
{
    private static readonly (double, double)[] Quadrado = { (0, 0), (100, 0), (100, 100), (0, 100) };

    /// <summary>A drawing with the rural property sets, its .db, and a property whose gleba is parcel P1.</summary>
    private static (Desenho d, int imovelId, Gleba gleba, ObjectId p1, ObjectId p2) Imovel()
    {
        var d = new Desenho();
        DatabaseService.Inicializar(d.Doc.Name);
        var site = d.Site();
        // P2 shares the edge x = 100 with P1, and only P1 is linked to the gleba.
        var p1 = d.Parcela(site, "P1", Quadrado);
        var p2 = d.Parcela(site, "P2", (100, 0), (200, 0), (200, 100), (100, 100));
        // The property set definitions are applied before any rows are saved, so later saves have
        // property sets to write into.
        PropertySetService.AplicarAoDesenho();
        int id = DatabaseService.SalvarImovel(new Imovel { NomeImovel = "Fazenda Alfa", NumeroDocumento = "123", MunicipioUf = "Campinas/SP" });
        var gleba = new Gleba { ImovelId = id, NomeGleba = "Gleba 1", DwgHandle = p1.Handle.ToString() };
        DatabaseService.SalvarGleba(gleba);
        return (d, id, gleba, p1, p2);
    }

    [Fact]
    public void ImovelGlebaProprietarioConfrontante_GravamPropertySetsDasParcelas()
    {
        var (d, id, _, p1, p2) = Imovel();
        using (d)
        {
            DatabaseService.SalvarProprietario(new Proprietario { ImovelId = id, Nome = "João Silva", Cpf = "123.456.789-09", Responsavel = true });
            // The neighbour is linked to P2 by its handle, which is why P2's property set later
            // shows the neighbour's name and registration.
            DatabaseService.SalvarConfrontante(new Confrontante { ImovelId = id, NomeImovel = "Sítio Beta", NumeroRegistro = "77", DwgHandle = p2.Handle.ToString() });

            Assert.Single(DatabaseService.ListarGlebas(id));
            Assert.Equal("João Silva", Assert.Single(DatabaseService.ListarProprietarios(id)).Nome);
            Assert.Single(DatabaseService.ListarConfrontantes(id));
            var ps1 = PropertySetService.ImportarDoCivil(p1)!.Value;
            Assert.Equal("Fazenda Alfa", ps1.imovel.NomeImovel);
            // The property set stores the municipality as "Campinas-SP", while the row holds
            // "Campinas/SP".
            Assert.Equal("Campinas-SP", ps1.imovel.MunicipioUf);
            Assert.Equal("João Silva", Assert.Single(ps1.proprietarios).Nome);
            var ps2 = PropertySetService.ImportarDoCivil(p2)!.Value;
            Assert.Equal(("Sítio Beta", "77"), (ps2.imovel.NomeImovel, ps2.imovel.NumeroDocumento));
        }
    }

    [Fact]
    public void ConflictResolution_Analisar_AchaCampoDiferenteEntreBancoEPSet()
    {
        var (d, id, gleba, p1, _) = Imovel();
        using (d)
        {
            var imovel = DatabaseService.ObterImovel(id)!;
            imovel.NomeImovel = "Fazenda Nova";
            // Inside the using block the save does not reach the property set, so the database and
            // P1 now differ; disposing the scope ends the suppression.
            using (PsetSyncService.Suprimir()) DatabaseService.SalvarImovel(imovel);

            var r = ConflictResolutionService.Analisar(id, gleba.Id, p1)!;
            var div = Assert.Single(r.Divergencias);
            // The divergence is reported under a readable field label, with the database value
            // first and the property set value second.
            Assert.Equal(("Nome do imóvel", "Fazenda Nova", "Fazenda Alfa"), (div.Campo, div.ValorBanco, div.ValorPSet));
            Assert.True(r.TemConflitoReal);
        }
    }

    [Fact]
    public void Municipios_AchaECorrige()
    {
        // The match ignores case and returns the spelling stored in the list.
        Assert.Equal("Campinas/SP", MunicipiosBrasilService.MatchExato("campinas/sp"));
        // One missing letter gives an edit distance of 1, which is close enough to be corrected.
        Assert.True(MunicipiosBrasilService.TryCorrigir("Jaboticabl/SP", out var corrigido, out var dist));
        Assert.Equal(("Jaboticabal/SP", 1), (corrigido, dist));
        // A hyphenated name with no state stays whole in the property's municipality.
        var semUf = new Imovel { MunicipioUf = "Xangri-Lá" };
        Assert.Equal(("Xangri-Lá", ""), (semUf.Municipio, semUf.UF));
    }

    [Fact]
    public void CamposPadrao_RegimeAmbiguoFicaComoDigitado()
    {
        // An unaccented partial name expands to the full regime.
        Assert.Equal("Comunhão Universal de Bens", CamposPadrao.NormalizarRegimeBens("comunhao universal"));
        // "Comunhão de Bens" only loses its outer spaces, because it does not point to a single
        // regime.
        Assert.Equal("Comunhão de Bens", CamposPadrao.NormalizarRegimeBens(" Comunhão de Bens "));
    }

    [Fact]
    public void CsvSigef_ClassificaPareiaELe()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        string v = Path.Combine(pasta, "v.csv"), l = Path.Combine(pasta, "l.csv");
        // The vertex CSV uses semicolons and decimal commas, and only the first row carries a WKT
        // point, at longitude −45, which agrees with E 500000 lying on the −45 meridian.
        File.WriteAllLines(v, new[]
        {
            "parcela;codigo;metodo;x;sigma_x;sigma_y;sigma_z;y;indice;este;norte;altitude;wkt_geometry",
            "P;AAA-M-0001;PG1;;0,05;0,06;0,10;;1;500000,00;8340000,00;812,30;POINT (-45 -15)",
            "P;AAA-M-0002;PG1;;0,05;0,06;0,10;;2;500100,00;8340000,00;813,00;",
            "P;AAA-M-0003;PG1;;0,05;0,06;0,10;;3;500100,00;8340100,00;814,00;",
        });
        // The limit CSV labels its type as "Cerca: LA1" and packs the neighbour's CNS, matrícula
        // and name into one field separated by pipes.
        File.WriteAllLines(l, new[]
        {
            "parcela;do_vertice;ao_vertice;tipo;azimute;comprimento;confrontante;indice",
            "P;AAA-M-0001;AAA-M-0002;Cerca: LA1;90;100;CNS: 111 | Mat. 222 | Sitio A;1",
            "P;AAA-M-0002;AAA-M-0003;LN1;0;100;Estrada;2",
        });
        // The vertex and limit files are paired whatever order they are passed in.
        var (pares, pdf, erros) = CsvSigefImportService.ClassificarArquivos(new[] { l, v, Path.Combine(pasta, "x.txt") });
        Assert.Equal(new CsvSigefImportService.ParCsv(v, l), Assert.Single(pares));
        Assert.Null(pdf);
        Assert.Equal(2, erros.Count); // extensão ignorada + PDF ausente

        // The null third argument means no PDF is read.
        var dados = CsvSigefImportService.Ler(v, l, null);
        var (gleba, verts) = Assert.Single(dados.Glebas);
        Assert.Equal(("-45", "Sul"), (gleba.MeridianoCentral, gleba.Hemisferio));
        Assert.Equal(3, verts.Count);
        // The "Cerca: " prefix is stripped, and the pipe-separated neighbour field is split into
        // CNS, matrícula and description.
        Assert.Equal(("LA1", "111", "222", "Sitio A"), (verts[0].TipoLimite, verts[0].CnsConf, verts[0].MatriculaConf, verts[0].DescritivoConf));
        // The second vertex takes LN1 from the second limit row.
        Assert.Equal(("LN1", 0.06, 814.0), (verts[1].TipoLimite, verts[1].SigmaN, verts[2].Altitude));
        Assert.Equal(-45, verts[0].Longitude, 6);
        // "Sitio A" and "Estrada" each become a neighbour.
        Assert.Equal(2, dados.Confrontantes.Count);
        Directory.Delete(pasta, true);
    }

    [Fact]
    public void CalcularAreaSgl_QuadradoUtmDe100m()
    {
        var verts = new List<VerticeGleba>
        {
            new() { Este = 500000, Norte = 8340000 }, new() { Este = 500100, Norte = 8340000 },
            new() { Este = 500100, Norte = 8340100 }, new() { Este = 500000, Norte = 8340100 },
        };
        // On the central meridian the UTM scale is 0.9996, so 100 m of grid is 100.04 m on the ground
        // (fonteUtm: E/N rounded to mm, not lat/lon to 0.001").
        Assert.InRange(MemorialDescritivoService.CalcularAreaSgl(verts, zona: 23, fonteUtm: true), 10007.9, 10008.1);
    }

    [Fact]
    public void AplicarNomeImovelEmParcelas_GravaONomeDeCadaParcela()
    {
        using var d = new Desenho();
        var site = d.Site();
        var a = d.Parcela(site, "Fazenda Norte", Quadrado);
        var b = d.Parcela(site, "Fazenda Sul", (0, 100), (100, 100), (100, 200), (0, 200));
        PropertySetService.AplicarAoDesenho();

        // Both parcels are counted in the first value and none in the second; each one gets its
        // own parcel name as the property name.
        Assert.Equal((2, 0), PropertySetService.AplicarNomeImovelEmParcelas(new ObjectIdCollection { a, b }));
        Assert.Equal("Fazenda Sul", PropertySetService.ImportarDoCivil(b)!.Value.imovel.NomeImovel);
    }

    [Fact]
    public void Assinaturas_InsereBlocoNoPontoComARotacao()
    {
        using var d = new Desenho();
        DatabaseService.Inicializar(d.Doc.Name);
        int id = DatabaseService.SalvarImovel(new Imovel { NomeImovel = "Fazenda Alfa" });
        DatabaseService.SalvarConfrontante(new Confrontante { ImovelId = id, NomeImovel = "Sítio Beta", NumeroRegistro = "77" });
        DatabaseService.SalvarConfrontante(new Confrontante { ImovelId = id, NomeImovel = "Sítio Gama", NaoAssina = true });
        // The answers are the insertion point and then a second point; with these two answers the
        // block is expected at (100, 200) rotated by π/2.
        d.Respostas("100,200", "150,200");

        AssinaturasPlantaService.Executar(DatabaseService.ObterImovel(id)!, new AssinaturasPlantaService.Opcoes());

        var br = Assert.Single(d.Db.Objects.OfType<BlockReference>());
        Assert.Equal((100.0, 200.0), (br.Position.X, br.Position.Y));
        Assert.Equal(Math.PI / 2, br.Rotation, 9);
        var texto = d.Em(tr => ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
            .Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<MText>().Single().Contents);
        Assert.Contains("CONFRONTANTES:", texto);
        Assert.Contains("Matrícula: 77", texto);
        // Sítio Gama is marked NaoAssina, so it is left out of the signature text in any letter
        // case.
        Assert.DoesNotContain("Gama", texto, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void SigefSearch_ParseGml2()
    {
        // The second member has no parcel code and no geometry and is expected to be dropped.
        const string gml = """
            <wfs:FeatureCollection xmlns:wfs="http://www.opengis.net/wfs" xmlns:gml="http://www.opengis.net/gml" xmlns:ms="http://www.omsug.ca/osgis2004">
              <gml:featureMember><ms:certificada_sigef_particular_go>
                <ms:parcela_codigo>abc-123</ms:parcela_codigo><ms:nome_area>FAZENDA BOA VISTA</ms:nome_area>
                <ms:msGeometry><gml:Polygon><gml:outerBoundaryIs><gml:LinearRing>
                  <gml:coordinates>-49.1,-16.2 -49.0,-16.2 -49.0,-16.1 -49.1,-16.2</gml:coordinates>
                </gml:LinearRing></gml:outerBoundaryIs></gml:Polygon></ms:msGeometry>
              </ms:certificada_sigef_particular_go></gml:featureMember>
              <gml:featureMember><ms:x><ms:nome_area>sem código nem geometria</ms:nome_area></ms:x></gml:featureMember>
            </wfs:FeatureCollection>
            """;
        var p = Assert.Single(SigefSearchService.ParseGml2(gml, "go"));
        // The state code passed in lowercase comes back in uppercase.
        Assert.Equal(("abc-123", "FAZENDA BOA VISTA", "GO"), (p.ParcelaCodigo, p.NomeArea, p.Uf));
        Assert.Equal(4, p.Vertices.Count);
        // The vertices come back as (lat, lon), swapped from the GML's lon,lat order, and the
        // repeated closing point is kept, making four vertices.
        Assert.Equal((-16.2, -49.0), p.Vertices[1]);
        // Malformed XML gives an empty result instead of throwing.
        Assert.Empty(SigefSearchService.ParseGml2("<não é xml", "go"));
    }
}
