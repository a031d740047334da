// Rural .docx documents below the licence check: consent letters (GerarCartas), SGL and UTM memorial bodies.
// The rectangle is 50 × 100 m in UTM 23S (MC -45°), its sides at grid azimuths 36°52'12" + k·90°.
// Expected SGL figures were computed apart (PROJ for UTM → SIRGAS 2000, GeographicLib for the
// geodesic azimuths, ECEF chords and the local-plane area at the centroid): convergence turns the
// azimuths to about 37°15'38", the scale factor makes the sides 50,0139 and 100,0278 m, the area 5002,78 m².
using System.IO.Compression;
using System.Xml.Linq;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

/// <summary>
/// Tests in the "Host" collection run one after another, never in parallel with each other.
/// </summary>
[Collection("Host")]
public class MemorialTests
{
    /// <summary>
    /// The WordprocessingML namespace is needed to find body, tbl, tr, tc, t and br elements in
    /// document.xml.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly Gleba Gleba23S = new() { NomeGleba = "Gleba 1", MeridianoCentral = "-45", Hemisferio = "Sul" };

    /// <summary>
    /// The sides are (30,40), (80,−60), (−30,−40) and (−80,−60) m, so their lengths are 50, 100, 50
    /// and 100 m and the first grid azimuth is atan2(30, 40) = 36°52'12". ElementAtOrDefault leaves
    /// ConfrontanteId null for vertices with no argument.
    /// </summary>
    private static List<VerticeGleba> Retangulo(params int?[] confrontantes) =>
        new (string c, double e, double n)[] { ("v-01", 400000, 7400000), ("v-02", 400030, 7400040), ("v-03", 400110, 7399980), ("v-04", 400080, 7399940) }
            .Select((v, i) => new VerticeGleba { Ordem = i + 1, Codigo = v.c, Este = v.e, Norte = v.n, Altitude = 10, ConfrontanteId = confrontantes.ElementAtOrDefault(i) })
            .ToList();

    /// <summary>
    /// A paragraph's text is the concatenation of all its runs, so a phrase split across runs can
    /// still be matched.
    /// </summary>
    private static string Texto(DocxParagraph p) => string.Concat(p.Runs.Select(r => r.Text));

    [Fact]
    public void GerarCartas_UmaCartaPorConfrontanteComDadosDoImovel()
    {
        using var d = new Desenho();
        // The database is tied to the drawing's name and must be set up before any row is saved.
        DatabaseService.Inicializar(d.Doc.Name);
        int id = DatabaseService.SalvarImovel(new Imovel { NomeImovel = "Fazenda Alfa", NumeroDocumento = "1234", ComarcaCartorio = "Campinas", NumeroCcir = "950.111.222.333-4", Municipio = "Campinas", UF = "SP" });
        DatabaseService.SalvarProprietario(new Proprietario { ImovelId = id, Nome = "João Silva", Cpf = "123.456.789-09", Responsavel = true });
        var gleba = new Gleba { ImovelId = id, NomeGleba = "Gleba 1" };
        DatabaseService.SalvarGleba(gleba);
        // Each neighbour is saved first so that its Id exists for its single responsible owner;
        // the Ids are collected in order.
        var confs = new[] { ("Sítio Beta", "77", "Ana Souza"), ("Sítio Gama", "88", "Carlos Lima") }.Select(c =>
        {
            var conf = new Confrontante { ImovelId = id, NomeImovel = c.Item1, NumeroRegistro = c.Item2 };
            DatabaseService.SalvarConfrontante(conf);
            DatabaseService.SalvarConfrontanteProprietario(new ConfrontanteProprietario { ConfrontanteId = conf.Id, Nome = c.Item3, Responsavel = true });
            return conf.Id;
        }).ToList();
        // Vertices v-01 and v-02 point to Beta and v-03 and v-04 point to Gama, so Beta owns the
        // sides that start at v-01 and v-02.
        foreach (var v in Retangulo(confs[0], confs[0], confs[1], confs[1])) { v.GlebaId = gleba.Id; DatabaseService.SalvarVerticeGleba(v); }

        // As MainWindow builds the inputs, with the options the letters dialog and the batch use.
        var glebas = DatabaseService.ListarGlebas(id).Select(g => (g, DatabaseService.ListarVerticesGleba(g.Id))).ToList();
        var opcoes = new CartaAnuenciaService.Opcoes { DecCoordenadas = 2, DecCota = 2, FonteUtm = true, Data = new DateTime(2025, 3, 5), IncluirConjuges = false };
        string caminho = Path.Combine(d.Pasta, "anuencias.docx");
        var res = CartaAnuenciaService.GerarCartas(DatabaseService.ObterImovel(id)!, DatabaseService.ListarProprietarios(id), glebas,
            DatabaseService.ListarConfrontantes(id), new PerfilProfissional { Nome = "Maria Souto" }, caminho, opcoes);

        // Both letters go into one file, and that file is the path that was asked for.
        Assert.Equal((2, caminho), (res.Geradas, Assert.Single(res.Arquivos)));
        Assert.Empty(res.Avisos);
        XElement body;
        using (var zip = ZipFile.OpenRead(caminho))
        using (var s = zip.GetEntry("word/document.xml")!.Open())
            body = XDocument.Load(s).Root!.Element(W + "body")!;
        var blocos = body.Elements().ToList();
        // The letters are split at the first block that holds a page-type break, which assumes
        // exactly two letters.
        int quebra = blocos.FindIndex(e => e.Descendants(W + "br").Any(b => (string?)b.Attribute(W + "type") == "page"));
        var cartas = new[] { blocos.Take(quebra), blocos.Skip(quebra + 1) };
        foreach (var (carta, outro) in new[] { (0, "Carlos Lima"), (1, "Ana Souza") })
        {
            string texto = string.Concat(cartas[carta].SelectMany(e => e.Descendants(W + "t")).Select(t => t.Value));
            Assert.Contains(carta == 0 ? "Ana Souza" : "Carlos Lima", texto);
            Assert.Contains(carta == 0 ? "Sítio Beta, Matrícula nº 77" : "Sítio Gama, Matrícula nº 88", texto);
            // Each letter names only its own neighbour's owner and never the other neighbour's
            // owner.
            Assert.DoesNotContain(outro, texto);
            Assert.Contains("João Silva, CPF nº 123.456.789-09, proprietário(a) do imóvel rural denominado Fazenda Alfa, Matrícula nº 1234, da comarca de Campinas, cadastrado no INCRA sob o código nº 950.111.222.333-4", texto);
            Assert.Contains("Campinas - SP, 5 de março de 2025.", texto);
        }
        // The first letter's table: the start vertex row, then Beta's two sides as the SGL memorial prints them.
        var linhas = cartas[0].First(e => e.Name == W + "tbl").Elements(W + "tr")
            .Select(tr => tr.Elements(W + "tc").Select(tc => string.Concat(tc.Descendants(W + "t").Select(t => t.Value))).ToList()).ToList();
        // Row 0 holds the headers; row 1 is the start vertex, whose latitude ends in S and
        // longitude in W.
        Assert.EndsWith("S", linhas[1][linhas[0].IndexOf("Latitude")]);
        Assert.EndsWith("W", linhas[1][linhas[0].IndexOf("Longitude")]);
        // Codes are upper-cased and written with a non-breaking hyphen (U+2011). The azimuth is
        // cut to minutes, and 50,0139 m is rounded to 50,01.
        Assert.Equal(["V\u201101", "V\u201102", "37°15'", "50,01"], linhas[2].Take(4));
        Assert.Equal(["V\u201102", "V\u201103", "127°15'", "100,03"], linhas[3].Take(4));
        // 50,0139 + 100,0278 = 150,0417, which prints as 150,04.
        Assert.Equal("Somatória: 150,04 m", linhas[4][3]);
    }

    [Fact]
    public void MemorialSgl_CorpoTemVerticesAzimutesGeodesicosDistanciasEArea()
    {
        // As GerarDocx calls it from MainWindow: SGL layout, 2 decimals, no seconds, UTM source (default settings).
        var (corpo, _, _) = MemorialDescritivoService.BuildMemorialGleba(Gleba23S, Retangulo(), false, 2, false, decCoordenadas: 2, decCota: 2, fonteUtm: true);
        string t = Texto(corpo);
        // The start vertex is given in geographic coordinates with three decimals on the seconds,
        // not in E/N.
        Assert.StartsWith("Inicia-se a descrição deste perímetro no vértice V-01, de coordenadas Lat 23°30'25,614\"S, Lon 45°58'46,020\"W e altitude 10,00m. ", t);
        // Each SGL azimuth is the grid azimuth plus about 23'26" of convergence, and opposite
        // sides differ by exactly 180°.
        foreach (var (az, dist, para) in new[] { ("37°15'", "50,01", "V-02"), ("127°15'", "100,03", "V-03"), ("217°15'", "50,01", "V-04"), ("307°15'", "100,03", "V-01") })
            Assert.Contains($"segue com azimute de {az} e distância de {dist} m até o vértice {para}", t);
        // 5002,78 m² is 0,500278 ha, shown as 0,5003. The perimeter is 2 × (50,0139 + 100,0278) =
        // 300,0834, shown as 300,08.
        Assert.Contains("totalizando a área de 0,5003 ha calculada no SGL e perímetro de 300,08 m.", t);
    }

    [Fact]
    public void MemorialUtm_CorpoTemVerticesAzimutesPlanosDistanciasEArea()
    {
        var (segs, areaM2, perim) = MemorialDescritivoUtmService.MontarSegmentosUtmDoCivil(Gleba23S, Retangulo(), true, 2, 2, 2);
        // The area comes back in m² and is divided by 10000 to give hectares before the body text
        // is built.
        string t = Texto(MemorialDescritivoUtmService.BuildCorpoUtm(segs, areaM2 / 10000.0, perim, "UTM (SIRGAS 2000) — Fuso 23S — MC 45°W"));
        // UTM coordinates use a dot for thousands and a comma for decimals.
        Assert.StartsWith("Inicia-se a descrição deste perímetro no vértice V-01, de coordenadas E 400.000,00 m e N 7.400.000,00 m e altitude 10,00 m. ", t);
        // Plane azimuths keep their seconds, and distances are the exact grid lengths with no
        // scale factor.
        foreach (var (az, dist, para) in new[] { ("36°52'12\"", "50,00", "V-02"), ("126°52'12\"", "100,00", "V-03"), ("216°52'12\"", "50,00", "V-04"), ("306°52'12\"", "100,00", "V-01") })
            Assert.Contains($"segue com azimute de {az} e distância de {dist} m até o vértice {para}", t);
        // 50 × 100 = 5000 m², which is 0,5000 ha; the perimeter is 300,00 m.
        Assert.Contains("totalizando a área de 0,5000 ha calculada no plano UTM e perímetro de 300,00 m.", t);
    }
}
