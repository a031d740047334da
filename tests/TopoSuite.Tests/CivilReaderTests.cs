// CivilReader on the stand-in: two adjoining parcels with SIGEF CogoPoints at their corners.
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Services;

namespace TopoSuite.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another; the service calls below take no
/// drawing argument and work through the shared host, so these tests must not overlap.
/// </summary>
[Collection("Host")]
public class CivilReaderTests
{
    const double E = 500000, N = 7000000;

    [Fact]
    public void LeVerticesSigmasConfrontanteAreaELimite()
    {
        using var d = new Desenho();
        var site = d.Site();
        var a = d.Parcela(site, "A", (E, N), (E + 100, N), (E + 100, N + 100), (E, N + 100));
        var b = d.Parcela(site, "B", (E + 100, N), (E + 200, N), (E + 200, N + 100), (E + 100, N + 100));
        var cantos = new[] { (E, N), (E + 100, N), (E + 100, N + 100), (E, N + 100), (E + 200, N), (E + 200, N + 100) };
        // Points get elevation 10 + i and codes M-0001 to M-0006, so corner index 2, (E + 100, N +
        // 100), has elevation 12 and code M-0003.
        var ids = cantos.Select((c, i) => d.Ponto(c.Item1, c.Item2, 10 + i, $"M-{i + 1:0000}")).ToList();
        PropertySetService.AplicarAoDesenho();
        // "0,0" + i gives "0,00", "0,01" and so on, so the point at (E + 100, N) gets sigma E 0.01
        // only if the reader accepts a decimal comma; Em needs a result, hence the return 0.
        d.Em(tr =>
        {
            for (int i = 0; i < ids.Count; i++)
                foreach (ObjectId psId in PropertyDataServices.GetPropertySets(tr.GetObject(ids[i], OpenMode.ForRead)))
                {
                    var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
                    ps.SetAt(ps.PropertyNameToId("01-MÉTODO_DE_POSICIONAMENTO"), "PG6");
                    ps.SetAt(ps.PropertyNameToId("02-SIGMA_E"), "0,0" + i);
                    ps.SetAt(ps.PropertyNameToId("04-SIGMA_Z"), "0.05");
                }
            return 0;
        });
        // The neighbour data goes on parcel B by handle; segment 1 of A, from (E + 100, N) to (E +
        // 100, N + 100), is the edge shared with B and the only one with a confrontante below.
        var handleB = b.Handle.ToString();
        PropertySetService.GravarCampo(handleB, "DADOS DO IMOVEL", "01-NOME_DO_IMOVEL", "Fazenda Vizinha");
        PropertySetService.GravarCampo(handleB, "DADOS DO IMOVEL", "04-CNS_CARTORIO", "01.234-5");
        PropertySetService.GravarCampo(handleB, "PROPRIETÁRIO_PF", "01-NOME", "Ana Souza");
        PropertySetService.GravarCampo(handleB, "PROPRIETÁRIO_PF", "02-CPF", "111.222.333-44");
        foreach (var (camada, de, ate) in new[] { ("LA-1 CERCA", new Point3d(E, N + 100, 0), new Point3d(E, N, 0)),
                                                 ("LN2", new Point3d(E + 100, N, 0), new Point3d(E + 150, N, 0)) })
        {
            var linha = new Line(de, ate);
            d.Em(tr => ((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = camada }));
            d.Adicionar(linha);
            linha.Layer = camada;
        }

        var vs = CivilReader.LerVerticesParcel(a);
        Assert.Equal(new[] { "M-0001", "M-0002", "M-0003", "M-0004" }, vs.Select(v => v.Codigo));
        Assert.Equal((E + 100, N + 100, 12.0), (vs[2].Este, vs[2].Norte, vs[2].Altitude));

        var sigef = CivilReader.LerPropriedadesSIGEFPorVertice(a);
        Assert.Equal(4, sigef.Count);
        // Vertex keys are coordinates in whole millimetres: (E + 100) · 1000 = 500100000 and N ·
        // 1000 = 7000000000.
        Assert.Equal((0.01, 0.0, 0.05, "PG6", 0.0), sigef[((long)(E + 100) * 1000, (long)N * 1000)]);

        var pts = vs.Select(v => (v.Este, v.Norte)).ToList();
        var conf = CivilReader.LerConfrontantesPorSegmento(a, pts);
        Assert.Equal(new[] { 1 }, conf.Keys);
        Assert.Equal(("Fazenda Vizinha", "01.234-5", "Ana Souza", "B", handleB),
            (conf[1].NomeImovel, conf[1].Cns, conf[1].NomeProprietario, conf[1].NomeParcela, conf[1].DwgHandle));
        // The second argument picks the layout: 2 gives owner and CPF, 3 gives property name and
        // owner.
        Assert.Equal("Ana Souza - 111.222.333-44", CivilReader.FormatarDescritivo(conf[1], 2));
        Assert.Equal("Fazenda Vizinha - Ana Souza", CivilReader.FormatarDescritivo(conf[1], 3));

        // Only the fully covered segment 3 (vertex 3 → 0) gets a type; the half line on segment 0 does not.
        Assert.Equal(new Dictionary<int, string> { [3] = "LA1" }, CivilReader.LerTipoLimitePorSegmento(pts));

        var (areaM2, perimetroM) = CivilReader.LerAreaPerimetroParcela(a);
        // A 100 m square: area 100 × 100 = 10000 m² and perimeter 4 × 100 = 400 m, compared after
        // rounding to six decimals.
        Assert.Equal((10000, 400), (Math.Round(areaM2, 6), Math.Round(perimetroM, 6)));
    }

    [Theory]
    [InlineData(3, 4, 36.869898)]
    [InlineData(3, -4, 143.130102)]
    [InlineData(-3, -4, 216.869898)]
    [InlineData(-3, 4, 323.130102)]
    public void CalcularSegmentoUtm_AzimuteEmCadaQuadrante(double de, double dn, double az)
    {
        // A 3-4-5 triangle, so the distance is 5 in every quadrant; the azimuth is clockwise from
        // north, atan2(dE, dN): (3, 4) gives 36.87°, (3, −4) 180 − 36.87, (−3, −4) 180 + 36.87 and
        // (−3, 4) 360 − 36.87.
        var (dist, azDeg) = CivilReader.CalcularSegmentoUtm(E, N, E + de, N + dn);
        Assert.Equal(5, dist, 9);
        Assert.Equal(az, azDeg, 6);
    }
}
