// TP_ESCALAGRAFICA: the checkerboard scale bar drawn by EscalaGraficaService below its licence check.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class EscalaGraficaTests
{
    private static List<Entity> Entidades(Desenho d)
        => d.Em(tr => d.ModelSpace(tr).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList());

    [Theory]
    // denominador, ponto, divisao, altura da faixa, altura do texto, y das distancias, x da escala
    [InlineData(500, 100.0, 200.0, 5.0, 0.75, 1.0, 202.0, 126.0, new[] { "0", "5", "10", "15", "20", "25" })]
    [InlineData(2000, 0.0, 0.0, 20.0, 3.0, 4.0, 8.0, 104.0, new[] { "0", "20", "40", "60", "80", "100" })]
    public void Inserir_DesenhaXadrezComDistanciasEEscala(int den, double x, double y, double div, double faixa,
        double altTexto, double yDist, double xEscala, string[] distancias)
    {
        using var d = new Desenho();
        d.Respostas(den.ToString(), $"{x},{y}");
        EscalaGraficaService.Inserir(d.Doc);

        var ents = Entidades(d);
        Assert.All(ents, e => Assert.Equal("00_EscalaGrafica", e.Layer));
        Assert.True(d.Em(tr => ((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForRead)).Has("00_EscalaGrafica")));

        // Cells: 5 divisions × 2 rows; the upper row is filled on even divisions, the lower on odd ones.
        var celulas = ents.OfType<Polyline>().ToList();
        var solidos = ents.OfType<Solid>().ToList();
        Assert.Equal(10, celulas.Count);
        Assert.Equal(5, solidos.Count);
        for (int i = 0; i < 5; i++)
            for (int linha = 0; linha < 2; linha++)
            {
                double x0 = x + i * div, y0 = y + linha * faixa;
                var cel = Assert.Single(celulas, c => c.Closed && c.NumberOfVertices == 4
                    && c.GetPoint2dAt(0).IsEqualTo(new Point2d(x0, y0)) && c.GetPoint2dAt(2).IsEqualTo(new Point2d(x0 + div, y0 + faixa)));
                bool cheia = solidos.Any(s => s.GetPointAt(0).IsEqualTo(new Point3d(x0, y0, 0))
                    && s.GetPointAt(3).IsEqualTo(new Point3d(x0 + div, y0 + faixa, 0)));
                Assert.Equal(linha == 1 ? i % 2 == 0 : i % 2 == 1, cheia);
            }

        // Distances centred above each division, then "1:N" to the right of the bar's middle.
        var textos = ents.OfType<DBText>().ToList();
        Assert.Equal(7, textos.Count);
        for (int i = 0; i <= 5; i++)
        {
            var t = textos[i];
            Assert.Equal(distancias[i], t.TextString);
            Assert.True(t.AlignmentPoint.IsEqualTo(new Point3d(x + i * div, yDist, 0)), t.AlignmentPoint.ToString());
            Assert.Equal(TextHorizontalMode.TextCenter, t.HorizontalMode);
            Assert.Equal(altTexto, t.Height, 9);
        }
        Assert.Equal($"1:{den}", textos[6].TextString);
        Assert.True(textos[6].AlignmentPoint.IsEqualTo(new Point3d(xEscala, y + faixa, 0)));
        Assert.Equal(altTexto, textos[6].Height, 9);
    }

    [Fact]
    public void Inserir_EscNoPonto_NaoDesenhaNada()
    {
        using var d = new Desenho();
        d.Respostas("500"); // end of input at the point prompt is Esc
        EscalaGraficaService.Inserir(d.Doc);

        Assert.Empty(Entidades(d));
        Assert.False(d.Em(tr => ((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForRead)).Has("00_EscalaGrafica")));
    }
}
