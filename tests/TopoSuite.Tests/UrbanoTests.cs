// Urban lots: DatabaseService rows with PsetSyncService on the parcel, the neighbour reader,
// neighbour detection, address detection and the memorial adapter, on two lots beside a street.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

/// <summary>
/// The Host collection makes xUnit run these tests one after another alongside the other tests in
/// that collection, since DatabaseService and the property-set service are driven through static
/// calls.
/// </summary>
[Collection("Host")]
public class UrbanoTests
{
    // Quadra 1: Lote 1 (0..10 x 0..30) and Lote 2 (10..20 x 0..30) share x = 10; "Rua A" runs along y = -5.
    private static readonly (double X, double Y)[] Anel1 = { (0, 0), (10, 0), (10, 30), (0, 30) };

    /// <summary>
    /// Builds a fresh drawing for each test, with one site, two parcels and one street alignment,
    /// and opens the service layer on it. Disposing the scenario disposes the drawing.
    /// </summary>
    private sealed class Cenario : IDisposable
    {
        public Desenho D = new();
        public ObjectId Lote1, Lote2, Rua;
        public Cenario()
        {
            var site = D.Site("Quadra 1");
            // Lote 1 is built from Anel1, so the ring used in the assertions is the one the parcel
            // was built from.
            Lote1 = D.Parcela(site, "Lote 1", Anel1);
            Lote2 = D.Parcela(site, "Lote 2", (10, 0), (20, 0), (20, 30), (10, 30));
            var eixo = new Polyline();
            eixo.AddVertexAt(0, new Point2d(-10, -5), 0, 0, 0);
            eixo.AddVertexAt(1, new Point2d(30, -5), 0, 0, 0);
            // The street is an alignment built from a two-vertex polyline along y = -5, from x =
            // -10 to x = 30, so it passes 5 m in front of both lots.
            Rua = Alignment.CriarDePolyline(D.Civil, eixo, "Rua A");
            // DatabaseService is initialised with the document name only after the geometry
            // exists, and before any save call in the tests.
            DatabaseService.Inicializar(D.Doc.Name);
            PropertySetUrbanoService.AplicarAoDesenho();
        }
        /// <summary>
        /// Reads the object's handle inside a transaction. Rows and confrontantes are matched to
        /// drawing objects through this string.
        /// </summary>
        public string H(ObjectId id) => D.Em(tr => tr.GetObject(id, OpenMode.ForRead).Handle.ToString());
        /// <summary>
        /// Saves a lot row keyed by the parcel's handle. Callers then rely on the saved object's Id
        /// to attach owners, segments and neighbours.
        /// </summary>
        public ImovelUrbano Lote(ObjectId id, string parcela, string nome = "")
        {
            var im = new ImovelUrbano { DwgHandle = H(id), SiteName = "Quadra 1", NomeParcela = parcela, NomeImovel = nome };
            DatabaseService.SalvarImovelUrbano(im);
            return im;
        }
        public void Dispose() => D.Dispose();
    }

    /// <summary>
    /// Vertex codes wrap modulo 4, so the closing side of the ring ends at V0. For example, ordem 3
    /// gives V3 to V0.
    /// </summary>
    private static SegmentoLoteUrbano Seg(int ordem, string tipo, (double X, double Y) a, (double X, double Y) b) => new()
    {
        Ordem = ordem, Tipo = tipo, VerticeInicio = "V" + ordem, VerticeFim = "V" + (ordem + 1) % 4,
        EsteInicio = a.X, NorteInicio = a.Y, EsteFim = b.X, NorteFim = b.Y,
    };

    [Fact]
    public void DatabaseService_LoteProprietariosSegmentosEConfrontantes_GravamEPsetSegueParaParcela()
    {
        // Stores a lot with two owners, two segments and one neighbour that has its own owner,
        // then reads each of them back.
        using var c = new Cenario();
        var im = c.Lote(c.Lote1, "Lote 1", "Casa Azul");
        DatabaseService.SalvarProprietariosUrbanos(im.Id, new List<ProprietarioUrbano>
        {
            new() { Tipo = "PF", Nome = "Ana", Cpf = "111" },
            new() { Tipo = "PF", Nome = "Bruno", Cpf = "222", Responsavel = true },
        });
        DatabaseService.SalvarSegmentosLoteUrbano(im.Id, new List<SegmentoLoteUrbano>
            { Seg(0, "FRENTE", Anel1[0], Anel1[1]), Seg(1, "DIREITO", Anel1[1], Anel1[2]) });
        var conf = new ConfrontanteUrbano { ImovelUrbanoId = im.Id, NomeImovel = "Casa Verde", DwgHandle = c.H(c.Lote2) };
        DatabaseService.SalvarConfrontanteUrbano(conf);
        DatabaseService.SalvarConfrontanteProprietarioUrbano(new ConfrontanteProprietarioUrbano
            { ConfrontanteUrbanoId = conf.Id, Tipo = "PF", Nome = "Carla", Responsavel = true });

        Assert.Equal("Casa Azul", DatabaseService.ObterImovelUrbanoPorHandle(c.H(c.Lote1)).NomeImovel);
        Assert.Equal(new[] { "Ana", "Bruno" }, DatabaseService.ListarProprietariosUrbanos(im.Id).Select(p => p.Nome));
        // A replacement whose second insert fails leaves the stored owners as they were.
        Assert.ThrowsAny<Exception>(() => DatabaseService.SalvarProprietariosUrbanos(im.Id,
            new List<ProprietarioUrbano> { new() { Tipo = "PF", Nome = "Caio" }, new() { Tipo = "PF", Nome = null! } }));
        Assert.Equal(new[] { "Ana", "Bruno" }, DatabaseService.ListarProprietariosUrbanos(im.Id).Select(p => p.Nome));
        Assert.Equal(new[] { "FRENTE", "DIREITO" }, DatabaseService.ListarSegmentosLoteUrbano(im.Id).Select(s => s.Tipo));
        Assert.Equal("Carla", DatabaseService.ListarConfrontanteProprietariosUrbanos(
            Assert.Single(DatabaseService.ListarConfrontantesUrbanos(im.Id)).Id).Single().Nome);

        // The parcels' urban property sets carry the lot and its responsible owner, and the neighbour and its owner.
        var (imovel, props) = PropertySetUrbanoService.ImportarDoCivil(c.Lote1)!.Value;
        Assert.Equal(("Casa Azul", "Bruno", "222"), (imovel.NomeImovel, props.Single().Nome, props.Single().Cpf));
        // The neighbour row holds Lote 2's handle, so its name and owner Carla show up in Lote 2's
        // property set.
        var (vizinho, donos) = PropertySetUrbanoService.ImportarDoCivil(c.Lote2)!.Value;
        Assert.Equal(("Casa Verde", "Carla"), (vizinho.NomeImovel, donos.Single().Nome));
    }

    [Fact]
    public void CivilReaderUrbano_LerConfrontantes_AchaParcelaVizinhaERuaDeCadaLado()
    {
        using var c = new Cenario();
        // The keys are indexes of the sides of Anel1: 0 is the front (0,0)-(10,0) and 1 is the
        // shared side (10,0)-(10,30). With a 15 m search, no other side gets an entry.
        var r = CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(c.Lote1, Anel1.ToList(), 15);

        Assert.Equal(new[] { 0, 1 }, r.Keys.OrderBy(k => k));
        Assert.Equal(new CivilReaderUrbano.DadosConfrontanteUrbano("alinhamento", c.H(c.Rua), "Rua A", "", false), r[0]);
        // A parcel hit carries the parcel name in the fourth field and true in the last field. The
        // street hit carries the alignment name in the third field and false in the last.
        Assert.Equal(new CivilReaderUrbano.DadosConfrontanteUrbano("parcela", c.H(c.Lote2), "", "Lote 2", true), r[1]);
        // The street lies 5 m from the front: with a 4 m search it is not taken.
        Assert.False(CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(c.Lote1, Anel1.ToList(), 4).ContainsKey(0));
    }

    [Fact]
    public void ConfrontanteUrbanoService_DetectarEPopular_CriaVizinhoERuaEAtualizaNaSegundaVez()
    {
        using var c = new Cenario();
        var im = c.Lote(c.Lote1, "Lote 1");
        var viz = c.Lote(c.Lote2, "Lote 2", "Casa Verde");
        // Lote 2's owner is saved before detection, so detection can copy Carla onto the neighbour
        // row.
        DatabaseService.SalvarProprietariosUrbanos(viz.Id, new List<ProprietarioUrbano> { new() { Tipo = "PF", Nome = "Carla" } });

        // The first run yields a summary of (2, 0, 2), for two confrontantes found: Lote 2 and Rua
        // A.
        Assert.Equal(new ConfrontanteUrbanoService.ResumoDeteccao(2, 0, 2),
            ConfrontanteUrbanoService.DetectarEPopular(im.Id, c.Lote1, Anel1.ToList()));
        var confs = DatabaseService.ListarConfrontantesUrbanos(im.Id);
        var lote2 = confs.Single(x => x.DwgHandle == c.H(c.Lote2));
        // The street row stores the alignment handle with an AL: prefix, while the parcel row
        // stores the bare handle.
        var rua = confs.Single(x => x.DwgHandle == "AL:" + c.H(c.Rua));
        Assert.Equal(("Casa Verde", false, "Rua A", true), (lote2.NomeImovel, lote2.NaoAssina, rua.NomeImovel, rua.NaoAssina));
        Assert.Equal("Carla", DatabaseService.ListarConfrontanteProprietariosUrbanos(lote2.Id).Single().Nome);

        Assert.Equal(new ConfrontanteUrbanoService.ResumoDeteccao(0, 2, 2),
            ConfrontanteUrbanoService.DetectarEPopular(im.Id, c.Lote1, Anel1.ToList()));
        Assert.Single(DatabaseService.ListarConfrontanteProprietariosUrbanos(lote2.Id));
    }

    [Fact]
    public void DetectorEnderecoService_Detectar_PreencheEnderecoPelaFrenteEListaPendencias()
    {
        using var c = new Cenario();
        var im = c.Lote(c.Lote1, "Lote 1", "Casa Azul");
        var semFrente = c.Lote(c.Lote2, "Lote 2");
        DatabaseService.SalvarSegmentosLoteUrbano(im.Id, new List<SegmentoLoteUrbano> { Seg(0, "FRENTE", Anel1[0], Anel1[1]) });
        // Lote 2 has only a FUNDO side, so detection finds no front for it.
        DatabaseService.SalvarSegmentosLoteUrbano(semFrente.Id, new List<SegmentoLoteUrbano> { Seg(0, "FUNDO", (20, 30), (10, 30)) });

        // Uses a 15 m search. The template's placeholders take the street name, the site name and
        // the parcel name, which gives "Rua A, Quadra 1, Lote 1".
        var r = DetectorEnderecoService.Detectar(new[] { im, semFrente }, false, 15, "{rua}, {quadra}, {lote}");

        // Both lots are processed, but only Lote 1 gets an address. Lote 2 becomes the single
        // pendência.
        Assert.Equal((2, 1), (r.TotalProcessados, r.EnderecosAtualizados));
        Assert.Equal("Rua A, Quadra 1, Lote 1", DatabaseService.ObterImovelUrbano(im.Id).Endereco);
        Assert.Equal(semFrente.Id, Assert.Single(r.Pendencias).ImovelUrbanoId);
        // The address also reaches the parcel's property set.
        Assert.Equal("Rua A, Quadra 1, Lote 1", PropertySetUrbanoService.ImportarDoCivil(c.Lote1)!.Value.imovel.Endereco);
    }

    [Fact]
    public void MemorialUrbanoAdapter_ConverteLoteProprietariosESegmentosNaEntradaDoMemorial()
    {
        using var c = new Cenario();
        var im = c.Lote(c.Lote1, "Lote 1", "Casa Azul");
        // CnsCartorio is set only on the object in memory, after the save. The converter is
        // expected to read it from the object it is given.
        im.CnsCartorio = "12345";
        var viz = c.Lote(c.Lote2, "Lote 2", "Casa Verde");
        DatabaseService.SalvarProprietariosUrbanos(viz.Id, new List<ProprietarioUrbano> { new() { Tipo = "PF", Nome = "Carla" } });
        // The segments are listed out of order. The converted sides are expected in ordem order:
        // FRENTE, DIREITO, FUNDO, ESQUERDO.
        var segs = new List<SegmentoLoteUrbano>
        {
            Seg(2, "FUNDO", Anel1[2], Anel1[3]),
            Seg(0, "FRENTE", Anel1[0], Anel1[1]),
            Seg(1, "DIREITO", Anel1[1], Anel1[2]),
            Seg(3, "ESQUERDO", Anel1[3], Anel1[0]),
        };
        // segs[1] is the FRENTE side (ordem 0), bounded by free text. segs[2] is DIREITO, linked
        // to Lote 2's row.
        segs[1].ConfrontanteTipo = "alinhamento"; segs[1].ConfrontanteTextoLivre = "Rua A";
        segs[2].ConfrontanteTipo = "parcela"; segs[2].ConfrontanteImovelUrbanoId = viz.Id; segs[2].DescritivoModo = 3;
        // segs[3] is ESQUERDO, from (0,30) to (0,0). With a bulge of 1 the arc is a half circle
        // over the 30 m chord, so the radius is 15 and the length is 15π.
        segs[3].Bulge = 1;

        var imovel = MemorialUrbanoAdapter.ConverterImovel(im);
        var dono = MemorialUrbanoAdapter.ConverterProprietario(new ProprietarioUrbano { Tipo = "PF", Nome = "Bruno", NomeConjuge = "Dora" });
        var (gleba, vertices, lados) = MemorialUrbanoAdapter.ConverterSegmentos(im, segs, new OpcoesMemorialUrbano());

        Assert.Equal(("Casa Azul", "12345", "Bruno", "Dora", "Lote 1"), (imovel.NomeImovel, imovel.CnsCartorio, dono.Nome, dono.NomeConjuge, gleba.NomeGleba));
        Assert.Equal(new[] { "V0", "V1", "V2", "V3" }, vertices.Select(v => v.Codigo));
        Assert.Equal(new[] { "FRENTE", "DIREITO", "FUNDO", "ESQUERDO" }, lados.Select(l => l.Tipo));
        // A parcel neighbour is named as lot name, " - " and owner name. FUNDO has no
        // confrontante, so its name is empty.
        Assert.Equal(new[] { "Rua A", "Casa Verde - Carla", "" }, lados.Take(3).Select(l => l.GruposConfrontante.Single().NomeConfrontante));
        var frente = lados[0].GruposConfrontante[0].Segmentos.Single();
        // The front runs from (0,0) to (10,0): 10 m due east, which is an azimuth of 90°.
        Assert.Equal((10.0, 90.0), (Math.Round(frente.Distancia, 9), Math.Round(frente.AzimuteDeg, 9)));
        var arco = lados[3].GruposConfrontante[0].Segmentos.Single();
        Assert.True(arco.IsArco);
        // The arc's azimuth is 180°, the direction of its chord from (0,30) to (0,0), which runs
        // due south.
        Assert.Equal((15.0, Math.Round(15 * Math.PI, 9), 180.0), (Math.Round(arco.Raio, 9), Math.Round(arco.Distancia, 9), Math.Round(arco.AzimuteDeg, 9)));
        // The arc ends on the very same vertex object that opens the list, which closes the ring
        // at V0.
        Assert.Same(vertices[0], arco.VerticeFim);
    }
}
