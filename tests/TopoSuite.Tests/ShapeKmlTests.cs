/*
 * Parcels and COGO points are selected from a drawing, exported to KML, KMZ and shapefile, read
 * back, and recreated in the drawing to check that names, descriptions and coordinates survive
 * each format. A second test builds polygon and point shapefiles directly and walks the binary
 * .shp and .shx files to check that the headers, record offsets and lengths agree. In the
 * round-trip test, the entities each format creates are erased at the end of every pass so the
 * next format starts from the original drawing.
 */
using System.Buffers.Binary;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Services;
using static TopoSuite.Services.ShapeKmlService;

namespace TopoSuite.Tests;

[Collection("Host")]
public class ShapeKmlTests
{
    [Fact]
    public void Exportar_e_importar_KML_KMZ_SHP_mantem_nomes_e_coordenadas()
    {
        using var d = new Desenho();
        var lote = d.Parcela(d.Site(), "Lote Área 1", (498210.5, 7401300.25), (498420.75, 7401310.5), (498400, 7401520.125), (498190.25, 7401500));
        var p1 = d.Ponto(498210.5, 7401300.25, 812.345, "M-01", "MARCO");
        var p2 = d.Ponto(501234.567, 7398765.432, 799.5, "V-02", "VÉRTICE");
        // The handles are queued as answers to the selection prompts: first the parcel, then both
        // points.
        d.Respostas(lote.Handle.ToString(), p1.Handle + " " + p2.Handle);
        var parcelas = SelecionarParcelas(23, true);
        var pontos = SelecionarCogoPoints(23, true);
        Assert.Single(parcelas);
        Assert.Equal(2, pontos.Count);
        // This snapshot of the original points lets each pass check and erase only the points it
        // imported.
        var originais = d.Em(tr => d.Civil.CogoPoints.ToList());

        foreach (var formato in new[] { "kml", "kmz", "shp" })
        {
            string arq = Path.Combine(d.Pasta, "saida." + formato), baseShp = Path.Combine(d.Pasta, "saida");
            List<Feicao> lidas;
            (int, int) criados;
            if (formato == "shp")
            {
                // Shapefiles hold one geometry type per file, so parcels and points go to separate
                // _parcelas and _pontos files and are concatenated when read back.
                ExportarShpPoligonos(baseShp + "_parcelas", parcelas);
                ExportarShpPontos(baseShp + "_pontos", pontos);
                lidas = ImportarShp(baseShp + "_parcelas.shp").Concat(ImportarShp(baseShp + "_pontos.shp")).ToList();
                criados = CriarNoDrawingShp(lidas);
            }
            else
            {
                ExportarKml(arq, pontos, parcelas);
                lidas = ImportarKml(arq);
                criados = CriarNoDrawing(lidas, 23, true);
            }
            Assert.Equal(new[] { "Lote Área 1", "M-01", "V-02" }, lidas.Select(f => f.Nome).OrderBy(n => n));
            // Each format recreates the two points and the one polygon.
            Assert.Equal((2, 1), criados);

            d.Em(tr =>
            {
                foreach (var id in d.Civil.CogoPoints.Except(originais).ToList())
                {
                    var cp = (CogoPoint)tr.GetObject(id, OpenMode.ForWrite);
                    var orig = pontos.Single(p => p.Nome == cp.PointName);
                    Assert.Equal(orig.Descricao, cp.RawDescription);
                    // Coordinates must survive to the millimetre.
                    Assert.Equal(orig.E, cp.Easting, 0.001);
                    Assert.Equal(orig.N, cp.Northing, 0.001);
                    Assert.Equal(orig.Z, cp.Elevation, 0.001);
                    cp.Erase();
                }
                // Exactly one polyline must be in model space, because the previous pass erased
                // its own.
                var pl = d.ModelSpace(tr).Select(i => tr.GetObject(i, OpenMode.ForWrite)).OfType<Polyline>().Single();
                Assert.True(pl.Closed);
                Assert.Equal(4, pl.NumberOfVertices);
                // Each parcel vertex only has to match some polyline vertex, so the start index
                // and direction may differ.
                foreach (var v in parcelas[0].Vertices)
                    Assert.Contains(Enumerable.Range(0, 4).Select(pl.GetPoint2dAt),
                        q => Math.Abs(q.X - v.E) < 0.001 && Math.Abs(q.Y - v.N) < 0.001);
                pl.Erase();
                return 0;
            });
        }
    }

    [Fact]
    public void Shapefile_cabecalho_e_registros_conferem_com_shx()
    {
        var pasta = Directory.CreateTempSubdirectory("toposuite-shp").FullName;
        // Builds a triangle and a pentagon with radius 100 m around E 600000, N 7500000.
        var parcelas = new[] { 3, 5 }.Select(n => new ParcelaGeo("L" + n, 22, true,
            Enumerable.Range(0, n).Select(i => (600000 + 100 * Math.Cos(i * 2 * Math.PI / n), 7500000 + 100 * Math.Sin(i * 2 * Math.PI / n), 0.0, 0.0)).ToList())).ToList();
        ExportarShpPoligonos(Path.Combine(pasta, "p"), parcelas);
        ExportarShpPontos(Path.Combine(pasta, "q"), new() { new PontoGeo("A", "", 22, true, 1, 2, 3, 0, 0) });
        // Type 5 is Polygon and type 11 is PointZ; the polygon file holds 2 records and the point
        // file holds 1.
        foreach (var (nome, tipo, n) in new[] { ("p", 5, 2), ("q", 11, 1) })
        {
            var shp = File.ReadAllBytes(Path.Combine(pasta, nome + ".shp"));
            var shx = File.ReadAllBytes(Path.Combine(pasta, nome + ".shx"));
            int BE(byte[] b, int i) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i));
            // 9994 is the shapefile file code, stored big-endian at the start of the header.
            Assert.Equal(9994, BE(shx, 0));
            // The file length at byte 24 counts 16-bit words, so it is doubled to get bytes.
            Assert.Equal(shp.Length, BE(shp, 24) * 2);
            // The index is a 100-byte header plus 8 bytes per record; for 2 records that is 116
            // bytes.
            Assert.Equal(100 + 8 * n, BE(shx, 24) * 2);
            Assert.Equal(shx.Length, BE(shx, 24) * 2);
            // The shape type at byte 32 is little-endian, unlike the big-endian fields before it.
            Assert.Equal(tipo, BitConverter.ToInt32(shx, 32));
            // Bytes 32 to 99 (shape type and bounding box) must be the same in both headers.
            Assert.Equal(shp.AsSpan(32, 68).ToArray(), shx.AsSpan(32, 68).ToArray());
            int fim = 100;
            for (int r = 0; r < n; r++)
            {
                // Each index entry holds a record's offset and content length, both in words.
                int offset = BE(shx, 100 + 8 * r) * 2, tam = BE(shx, 104 + 8 * r);
                Assert.Equal(fim, offset);
                // Record numbers start at 1, and each record header repeats its content length and
                // its shape type.
                Assert.Equal(r + 1, BE(shp, offset));
                Assert.Equal(tam, BE(shp, offset + 4));
                Assert.Equal(tipo, BitConverter.ToInt32(shp, offset + 8));
                // The next record starts after this record's 8-byte header and its content; after
                // the last record this must equal the file length.
                fim = offset + 8 + tam * 2;
            }
            Assert.Equal(shp.Length, fim);
        }
        Directory.Delete(pasta, true);
    }
}
