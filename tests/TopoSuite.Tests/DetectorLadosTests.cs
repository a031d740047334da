// Loteamento "Preencher Lados": DetectorLadosService.Detectar on a stand-in drawing and a temp .db.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

/// <summary>
/// Joins the non-parallel Host collection because every test here opens a document and swaps the
/// console.
/// </summary>
[Collection("Host")]
public class DetectorLadosTests
{
    // Lote 20 × 30: frente em y = 0 (rua de x -10 a 30), fundos em y = 30; o lado leste tem dois segmentos.
    private static readonly (double x, double y)[] AntiHorario = { (0, 0), (20, 0), (20, 15), (20, 30), (0, 30) };

    /// <summary>
    /// The first transaction makes the layer when it is absent, so it exists before the line is
    /// assigned to it; the lambda returns 0 only because Em needs a result.
    /// </summary>
    private static void Linha(Desenho d, string layer, double x0, double y0, double x1, double y1)
    {
        d.Em(tr =>
        {
            var lt = (LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForWrite);
            if (!lt.Has(layer)) { var r = new LayerTableRecord { Name = layer }; lt.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
            return 0;
        });
        d.Adicionar(new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)) { Layer = layer });
    }

    /// <summary>
    /// The lot is saved first so im.Id is set. Segment i runs from vertex i to vertex (i+1) mod
    /// length, which closes the ring: with five points, segment 4 goes from (0,30) back to (0,0).
    /// Tipo takes tipos[i] where one is given and is empty otherwise, meaning no side yet.
    /// </summary>
    private static ImovelUrbano Lote(string nome, (double x, double y)[] anel, params string[] tipos)
    {
        var im = new ImovelUrbano { NomeImovel = nome, DwgHandle = nome };
        DatabaseService.SalvarImovelUrbano(im);
        var segs = anel.Select((p, i) => new SegmentoLoteUrbano
        {
            Ordem = i, VerticeInicio = $"V{i}", VerticeFim = $"V{(i + 1) % anel.Length}",
            EsteInicio = p.x, NorteInicio = p.y, EsteFim = anel[(i + 1) % anel.Length].x, NorteFim = anel[(i + 1) % anel.Length].y,
            Tipo = i < tipos.Length ? tipos[i] : ""
        }).ToList();
        DatabaseService.SalvarSegmentosLoteUrbano(im.Id, segs);
        return im;
    }

    /// <summary>Side of each stored segment, keyed by its middle point.</summary>
    private static Dictionary<(double, double), string> Lados(ImovelUrbano im)
        => DatabaseService.ListarSegmentosLoteUrbano(im.Id)
            .ToDictionary(s => ((s.EsteInicio + s.EsteFim) / 2, (s.NorteInicio + s.NorteFim) / 2), s => s.Tipo);

    /// <summary>
    /// The drawing's own name is passed to Inicializar, so each test works with its own database.
    /// FRENTE runs along y = 0 past both ends of the lot, and FUNDOS lies over its back edge at y =
    /// 30.
    /// </summary>
    private static Desenho DesenhoComRua()
    {
        var d = new Desenho();
        DatabaseService.Inicializar(d.Doc.Name);
        Linha(d, "FRENTE", -10, 0, 30, 0);
        Linha(d, "FUNDOS", 0, 30, 20, 30);
        return d;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Detectar_FrenteFundosELateraisPeloLadoDoAnel(bool horario)
    {
        using var d = DesenhoComRua();
        // Reversing the counter-clockwise ring gives the clockwise one, and the expected sides
        // stay the same, so the result must not depend on winding.
        var anel = horario ? AntiHorario.Reverse().ToArray() : AntiHorario;
        var im = Lote("Lote 1", anel);

        var res = DetectorLadosService.Detectar(new List<ImovelUrbano> { im }, false, "FRENTE", "FUNDOS");

        // Whoever looks at the lot from the street (south) has the east side on the right.
        var lados = Lados(im);
        Assert.Equal("FRENTE", lados[(10, 0)]);
        Assert.Equal("DIREITO", lados[(20, 7.5)]);
        Assert.Equal("DIREITO", lados[(20, 22.5)]);
        Assert.Equal("FUNDO", lados[(10, 30)]);
        Assert.Equal("ESQUERDO", lados[(0, 15)]);
        // One lot, one front, two right segments from the split east side, one back, one left and
        // none left empty.
        Assert.Equal((1, 1, 2, 1, 1, 0), (res.ImoveisProcessados, res.SegmentosFrente, res.SegmentosDireito,
            res.SegmentosFundo, res.SegmentosEsquerdo, res.SegmentosVazios));
        Assert.Empty(res.Pendencias);
    }

    [Fact]
    public void Detectar_LadoJaAtribuidoSoMudaComSobrescrever()
    {
        using var d = DesenhoComRua();
        // Pre-sets segment 1, from (20,0) to (20,15), to ESQUERDO. The run without overwrite keeps
        // it and fills only the blank segments; the run with overwrite set replaces it.
        var im = Lote("Lote 2", AntiHorario, "", "ESQUERDO");
        var lotes = new List<ImovelUrbano> { im };

        DetectorLadosService.Detectar(lotes, false, "FRENTE", "FUNDOS");
        Assert.Equal("ESQUERDO", Lados(im)[(20, 7.5)]);
        Assert.Equal("DIREITO", Lados(im)[(20, 22.5)]);

        DetectorLadosService.Detectar(lotes, true, "FRENTE", "FUNDOS");
        Assert.Equal("DIREITO", Lados(im)[(20, 7.5)]);
    }

    [Fact]
    public void Detectar_SemFrenteOuSemSegmentos_FicaPendente()
    {
        using var d = DesenhoComRua();
        // Moving every vertex 100 along both axes puts the lot away from the FRENTE line, so no
        // front can be found.
        var longe = AntiHorario.Select(p => (p.x + 100, p.y + 100)).ToArray();
        var semFrente = Lote("Lote sem frente", longe);
        var semSegmentos = new ImovelUrbano { NomeImovel = "Lote vazio", DwgHandle = "vazio" };
        DatabaseService.SalvarImovelUrbano(semSegmentos);

        var res = DetectorLadosService.Detectar(new List<ImovelUrbano> { semFrente, semSegmentos }, true, "FRENTE", "FUNDOS");

        Assert.Equal(new[] { "Lote sem frente", "Lote vazio" }, res.Pendencias.Select(p => p.NomeExibicao));
        Assert.Contains("frente", res.Pendencias[0].Motivo);
        Assert.All(Lados(semFrente).Values, t => Assert.Equal("", t));
        // The five empty segments all belong to the moved lot; the lot with no segments adds none
        // but still counts as processed.
        Assert.Equal((2, 5), (res.ImoveisProcessados, res.SegmentosVazios));
    }
}
