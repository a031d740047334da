// Tests of the drawing commands, each through the service code its TP_ command runs
// after the licence check, on the host stand-in with prompts fed on standard input.
using System.Globalization;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;
using static TopoSuite.Services.TabelaPerimetroService;

namespace TopoSuite.Tests;

[Collection("Host")]
public class ComandosDesenhoTests
{
    /// <summary>
    /// Handles as text are how the tests answer object-selection prompts through Respostas.
    /// </summary>
    private static string H(ObjectId id) => id.Handle.ToString();

    private static List<CogoPoint> Pontos(Desenho d) => d.Db.Objects.OfType<CogoPoint>().ToList();

    /// <summary>
    /// Single throws when no point or more than one has that name, so each lookup also checks that
    /// the name is unique.
    /// </summary>
    private static CogoPoint Ponto(Desenho d, string nome) => Pontos(d).Single(p => p.PointName == nome);

    /// <summary>Value of one field of the object's property set of that definition (null when absent).</summary>
    private static string? Campo(Desenho d, ObjectId obj, string grupo, string campo, string? novo = null) => d.Em(tr =>
    {
        // Each set is opened for write even when only read; the first whose definition name
        // matches is used, novo is written first when given, and a field with no value reads as
        // null.
        foreach (ObjectId psId in PropertyDataServices.GetPropertySets(tr.GetObject(obj, OpenMode.ForRead)))
        {
            var ps = (PropertySet)tr.GetObject(psId, OpenMode.ForWrite);
            if (ps.PropertySetDefinitionName != grupo) continue;
            if (novo != null) ps.SetAt(ps.PropertyNameToId(campo), novo);
            return ps.GetAt(ps.PropertyNameToId(campo))?.ToString();
        }
        return null;
    });

    private static ObjectId Bloco(Desenho d, string nome, Point3d pos, params (string tag, string valor)[] atts) => d.Em(tr =>
    {
        var bt = (BlockTable)tr.GetObject(d.Db.BlockTableId, OpenMode.ForWrite);
        // References of one name share one block definition, created on first use; the attributes
        // live only on the reference, in the order given.
        var def = bt.Has(nome) ? bt[nome] : bt.Add(new BlockTableRecord { Name = nome });
        var br = new BlockReference(pos, def);
        var id = d.ModelSpace(tr).AppendEntity(br);
        foreach (var (tag, valor) in atts) br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = tag, TextString = valor });
        return id;
    });

    [Fact]
    public void BlocoParaCogoPoint_CriaPontosDosAtributos()
    {
        using var d = new Desenho();
        var b1 = Bloco(d, "MARCO", new Point3d(1, 2, 3), ("NOME", "M-01"), ("N", "7500000.5"), ("E", "350000.25"), ("Z", "812.4"), ("DESC", "marco"));
        var b2 = Bloco(d, "MARCO", new Point3d(5, 6, 7), ("NOME", ""), ("N", "7500010"), ("E", "350010"), ("Z", "813,5"), ("DESC", ""));
        var ids = new[] { b1, b2 };

        var (uniforme, tags, _) = BlocoParaCogoPointService.ValidarUniformidade(ids);
        Assert.True(uniforme);
        Assert.Equal(new[] { "NOME", "N", "E", "Z", "DESC" }, tags);
        // The tag arguments name the attributes holding north, east, elevation, point name and
        // description, so coordinates come from attribute text, not from the insertion points
        // (1,2,3) and (5,6,7).
        Assert.Equal((2, 0), BlocoParaCogoPointService.CriarCogoPoints(ids, "N", "E", "Z", false, "NOME", "DESC"));

        var m = Ponto(d, "M-01");
        Assert.Equal((350000.25, 7500000.5, 812.4, "marco", "_C-POINT-PADRÃO"), (m.Easting, m.Northing, m.Elevation, m.RawDescription, m.Layer));
        // The second block has an empty NOME, so its point is named BLK-001, and its Z "813,5"
        // with a decimal comma is read as 813.5.
        Assert.Equal(new Point3d(350010, 7500010, 813.5), Ponto(d, "BLK-001").Location);
        var grupo = d.Db.Objects.OfType<PointGroup>().Single();
        Assert.Equal(2, grupo.GetPointNumbers().Length);

        // A block of another kind stops the command, and the message names both blocks.
        var outro = Bloco(d, "RN", Point3d.Origin, ("COD", "X"));
        var (ok, _, erro) = BlocoParaCogoPointService.ValidarUniformidade(new[] { b1, outro });
        Assert.False(ok);
        Assert.Contains("Bloco esperado (MARCO)", erro);
        Assert.Contains("Bloco diferente (RN): COD", erro);
    }

    [Fact]
    public void CogoPointParaTxt_ExportaGrupoESelecao()
    {
        using var d = new Desenho();
        var p1 = d.Ponto(500.1, 7000.25, 10, "P1", "marco");
        var p2 = d.Ponto(501, 7001, 11, "P2");
        d.Ponto(900, 900, 0, "FORA");
        d.Em(tr =>
        {
            var g = (PointGroup)tr.GetObject(d.Civil.PointGroups.Add("Divisa"), OpenMode.ForWrite);
            g.SetQuery(new StandardPointGroupQuery { IncludeNames = "P*" });
            return g;
        });
        Assert.Equal(new[] { "Divisa" }, ExportarPontosTxtService.LerPointGroups());

        var arq = Path.Combine(d.Pasta, "pontos.txt");
        // The group is asked for as "divisa" and still found; its query "P*" takes P1 and P2 and
        // leaves FORA out.
        var doGrupo = ExportarPontosTxtService.LerCogoPointsDoGroup("divisa");
        ExportarPontosTxtService.ExportarTxt(arq, doGrupo, new() { "Nome", "Este", "Norte", "Cota", "Descricao" }, ";", ",");
        // Numbers come out with three decimals and the chosen decimal mark, and P2's empty
        // description still leaves a trailing separator.
        Assert.Equal(new[] { "P1;500,100;7000,250;10,000;marco", "P2;501,000;7001,000;11,000;" }, File.ReadAllLines(arq));

        // A selection keeps its given order, P2 before P1, and the columns follow the list, here
        // north before east.
        var selecao = ExportarPontosTxtService.LerCogoPoints(new[] { p2, p1 });
        ExportarPontosTxtService.ExportarTxt(arq, selecao, new() { "Nome", "Norte", "Este" }, "\t", ".");
        Assert.Equal(new[] { "P2\t7001.000\t501.000", "P1\t7000.250\t500.100" }, File.ReadAllLines(arq));
    }

    [Fact]
    public void RotacionarLabel_EsquadroGiraAsLabels()
    {
        using var d = new Desenho();
        var a = d.Ponto(0, 0, 0, "A");
        var b = d.Ponto(5, 5, 0, "B");
        // The answers choose Esquadro, select both points by handle and pick the line from (0,0)
        // to (1,1), at π/4; each label ends at 3π/4, a quarter turn from that line.
        d.Respostas("Esquadro", $"{H(a)} {H(b)}", "0,0", "1,1", "");

        Assert.Equal((2, 0), RotacionarLabelService.Executar());
        Assert.All(Pontos(d), p => Assert.Equal(3 * Math.PI / 4, p.LabelRotation, 9));
    }

    [Fact]
    public void LigarPontos_2dFechadaE3dAberta()
    {
        using var d = new Desenho();
        var a = d.Ponto(0, 0, 5, "A");
        var b = d.Ponto(10, 0, 6, "B");
        var c = d.Ponto(10, 10, 7, "C");

        d.Respostas("2D", "", $"{H(c)} {H(a)} {H(b)}", "");
        Assert.Equal((1, 3), LigarPontosService.Executar());
        var pl = d.Db.Objects.OfType<Polyline>().Single();
        Assert.True(pl.Closed);
        // The vertices come out as A, B, C although the selection listed C, A, B; in 3D below the
        // open polyline likewise starts at A and ends at C, with the points' elevations.
        Assert.Equal(new[] { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10, 10) }, Enumerable.Range(0, 3).Select(pl.GetPoint2dAt));

        d.Respostas("3D", "Aberta", $"{H(b)} {H(c)} {H(a)}", "");
        Assert.Equal((1, 3), LigarPontosService.Executar());
        var p3 = d.Db.Objects.OfType<Polyline3d>().Single();
        Assert.False(p3.Closed);
        Assert.Equal((new Point3d(0, 0, 5), new Point3d(10, 10, 7)), (p3.StartPoint, p3.EndPoint));
    }

    [Fact]
    public void CriarPonto_MeioIntersecaoEOffset_LemCotaSigefInvariante()
    {
        using var d = new Desenho();
        var a = d.Ponto(0, 0, 0, "A");
        var b = d.Ponto(10, 0, 0, "B");
        var c = d.Ponto(5, -5, 0, "C");
        var e = d.Ponto(5, 5, 0, "D");
        PropertySetService.AplicarAoDesenho();
        // Elevations below come from the SIGEF 05-COTA field (100 at A, 110 at B), not from the
        // points, which all lie at 0.
        Campo(d, a, "SIGEF", "05-COTA", "100.000"); Campo(d, a, "SIGEF", "02-SIGMA_E", "0.020");
        Campo(d, b, "SIGEF", "05-COTA", "110.000"); Campo(d, b, "SIGEF", "02-SIGMA_E", "0.040");
        var eixo = d.Adicionar(Desenho.Poligono((0, 0), (10, 0)));
        // The polygon is reopened so the offset axis is only the segment from (0,0) to (10,0).
        d.Em(tr => ((Polyline)tr.GetObject(eixo, OpenMode.ForWrite)).Closed = false);

        var cultura = CultureInfo.CurrentCulture;
        // Under pt-BR the message shows "103,00" while the stored field stays "103.000"; the
        // finally block restores the culture for the other tests.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            d.Respostas(H(a), H(b), "3,4");
            // The pick (3,4) projects onto A-B at (3,0), three tenths along, so the elevation is
            // 100 + 0.3 × (110 − 100) = 103; sigma E is 0.030, midway between 0.020 and 0.040
            // rather than taken at three tenths.
            Assert.Equal((true, "Ponto \"V1\" criado (cota 103,00)."), CriarPontoService.RunIntermediario(d.Doc.Editor));
            var v1 = Ponto(d, "V1");
            Assert.Equal((new Point3d(3, 0, 103), "_C-POINT-TIPO_V"), (v1.Location, v1.Layer));
            Assert.Equal(("103.000", "0.030", "PA1"), (Campo(d, v1.ObjectId, "SIGEF", "05-COTA"), Campo(d, v1.ObjectId, "SIGEF", "02-SIGMA_E"),
                Campo(d, v1.ObjectId, "SIGEF", "01-MÉTODO_DE_POSICIONAMENTO")));

            // A-B and C-D cross at (5,0), halfway along A-B, which gives elevation 105.
            d.Respostas(H(a), H(b), H(c), H(e), H(a), H(b));
            Assert.True(CriarPontoService.RunIntersecao(d.Doc.Editor).ok);
            Assert.Equal(new Point3d(5, 0, 105), Ponto(d, "V2").Location);

            // The axis, a pick at (5,3) above it and distance 2 give one point per vertex moved 2
            // towards the pick, each with the elevation of the point at that vertex: (0,2,100) and
            // (10,2,110).
            d.Respostas(H(eixo), "5,3", "2");
            Assert.Equal((true, "Offset criado: 2 ponto(s)."), CriarPontoService.RunOffset(d.Doc.Editor));
            Assert.Equal((new Point3d(0, 2, 100), new Point3d(10, 2, 110)), (Ponto(d, "V3").Location, Ponto(d, "V4").Location));
        }
        finally { CultureInfo.CurrentCulture = cultura; }
    }

    /// <summary>
    /// The caller owns the returned drawing and disposes it.
    /// </summary>
    private static (Desenho d, ObjectId parcela, ObjectId[] pontos) DesenhoComParcela()
    {
        var d = new Desenho();
        var site = d.Site("Quadra 1");
        var parcela = d.Parcela(site, "Lote 7", (0, 0), (10, 0), (10, 10), (0, 10));
        var pontos = new[] { d.Ponto(0, 0, 1, "A"), d.Ponto(10, 0, 1, "B") };
        return (d, parcela, pontos);
    }

    [Fact]
    public void AplicarPropertySets_AnexaSigefEDadosRurais()
    {
        var (d, parcela, pontos) = DesenhoComParcela();
        using (d)
        {
            // The counts are points and parcels that received sets; a second run finds every
            // object done and counts 0 of each, while a new SIGEF field holds an empty string, not
            // null.
            var (cogo, parcelas, _) = PropertySetService.AplicarAoDesenho();
            Assert.Equal((2, 1), (cogo, parcelas));
            Assert.Equal("", Campo(d, pontos[0], "SIGEF", "05-COTA"));
            Assert.NotNull(Campo(d, parcela, "DADOS DO IMOVEL", "01-NOME_DO_IMOVEL"));
            var (cogo2, parcelas2, _) = PropertySetService.AplicarAoDesenho();
            Assert.Equal((0, 0), (cogo2, parcelas2));
        }
    }

    [Fact]
    public void AplicarPropertySetsUrbano_AnexaENomeiaParcelas()
    {
        var (d, parcela, _) = DesenhoComParcela();
        using (d)
        {
            // The parcel's own name, Lote 7, is copied into the urban property name field, and
            // that counts it as named.
            var (aplicadas, nomeadas, _) = PropertySetUrbanoService.AplicarAoDesenho();
            Assert.Equal((1, 1), (aplicadas, nomeadas));
            Assert.Equal("Lote 7", Campo(d, parcela, PropertySetUrbanoService.GRP_IMOVEL_URBANO, PropertySetUrbanoService.F_U_NOME_IMOVEL));
            var (aplicadas2, nomeadas2, _) = PropertySetUrbanoService.AplicarAoDesenho();
            Assert.Equal((0, 0), (aplicadas2, nomeadas2));
        }
    }

    [Fact]
    public void LimparPropertySets_RuraisEUrbanos()
    {
        var (d, parcela, pontos) = DesenhoComParcela();
        using (d)
        {
            PropertySetService.AplicarAoDesenho();
            PropertySetUrbanoService.AplicarAoDesenho();

            // Clearing the rural sets removes the points' SIGEF sets but leaves the urban set on
            // the parcel.
            Assert.Equal(new ResultadoLimpeza(1, 2, 4), PropertySetCleanupService.LimparRurais(true));
            Assert.Null(Campo(d, pontos[1], "SIGEF", "05-COTA"));
            Assert.NotNull(Campo(d, parcela, PropertySetUrbanoService.GRP_IMOVEL_URBANO, PropertySetUrbanoService.F_U_NOME_IMOVEL));

            // With false the urban set leaves the parcel while its definition stays in the
            // drawing, as the last assertion checks.
            Assert.Equal(new ResultadoLimpeza(1, 0, 0), PropertySetCleanupService.LimparUrbanos(false));
            Assert.Null(Campo(d, parcela, PropertySetUrbanoService.GRP_IMOVEL_URBANO, PropertySetUrbanoService.F_U_NOME_IMOVEL));
            Assert.True(d.Em(_ => new DictionaryPropertySetDefinitions(d.Db).Has(PropertySetUrbanoService.GRP_IMOVEL_URBANO, null!)));
        }
    }

    [Fact]
    public void TabelaCoord_SegmentosEBlocoDaTabela()
    {
        using var d = new Desenho();
        const double E = 500000, N = 7500000;
        var parcela = d.Parcela(d.Site(), "Gleba 1", (E, N), (E + 100, N), (E + 100, N + 50), (E, N + 50));
        d.Ponto(E, N, 10, "V1"); d.Ponto(E + 100, N, 11, "V2"); d.Ponto(E + 100, N + 50, 12, "V3"); d.Ponto(E, N + 50, 13, "V4");

        var op = new OpcoesTabelaPerimetro { ModoSgl = false, CoordGeografica = false };
        // A 100 by 50 rectangle gives area 5000 and perimeter 300; segment names come from the
        // CogoPoints at the corners, and the azimuths are 90° east, 00° north, 270° west and 180°
        // south.
        var (segs, area, perimetro, nome) = MontarSegmentos(parcela, op);
        Assert.Equal(("Gleba 1", 5000.0, 300.0), (nome, area, perimetro));
        Assert.Equal(new[] { "V1-V2 100,00 90°00'", "V2-V3 50,00 00°00'", "V3-V4 100,00 270°00'", "V4-V1 50,00 180°00'" },
            segs.Select(s => $"{s.De}-{s.Para} {s.DistStr} {s.AzStr}"));

        var headers = MontarHeaders(op);
        double h = op.AlturaTextoModel;
        var colW = CalcularLarguras(headers, segs, h * 0.7, h * 2, op);
        InserirBlocos(ReparteSegmentos(segs, 4), new Point3d(0, 0, 0), Orientacao.Vertical, op, headers, colW,
            h, h * 2, h * 3.5, h * 2.5, h * 2.5, h * 2.5, nome, area, perimetro);
        // Single also checks that the four rows went into one table block.
        var refTabela = d.Db.Objects.OfType<BlockReference>().Single();
        Assert.Equal("TABELA_COORDENADAS", refTabela.Layer);
        Assert.StartsWith("TABELA_PERIMETRO_", d.Em(tr => ((BlockTableRecord)tr.GetObject(refTabela.BlockTableRecord, OpenMode.ForRead)).Name));
        var textos = d.Db.Objects.OfType<MText>().Where(t => t.BlockId == refTabela.BlockTableRecord).Select(t => t.Contents).ToList();
        Assert.Contains(textos, t => t.Contains("Gleba 1 — UTM"));
        Assert.Contains(textos, t => t.Contains("Perímetro: 300,00 m     |     Área: 5.000,00 m²"));
        // V1's easting 500000 appears with a dot for thousands and a comma for decimals.
        Assert.Contains("500.000,00", textos);

        // SGL: geodetic segments from MemorialDescritivoService, area on the local plane.
        var (sgl, areaSgl, _, _) = MontarSegmentos(parcela, new OpcoesTabelaPerimetro { ModoSgl = true, CoordGeografica = true });
        // Geodetic segments leave the area only within 0.5% of 5000, and the latitude text ends
        // with the seconds mark and S.
        Assert.Equal(4, sgl.Count);
        Assert.InRange(areaSgl, 5000 * 0.995, 5000 * 1.005);
        Assert.EndsWith("\"S", sgl[0].LatStr);
    }

    [Fact]
    public void AplicarEstilos_PorTipoNoNome()
    {
        using var d = new Desenho();
        var estilos = d.Civil.Styles;
        var m = estilos.PointStyles.Add("SIGEF - TIPO M");
        estilos.PointStyles.Add("SIGEF - TIPO V");
        var nome = estilos.LabelStyles.PointLabelStyles.LabelStyles.Add("NOME");
        // Only -M- and -V- names find a style, in any case; FAZ-P-0003 has no "TIPO P" style and
        // stays on layer 0, so two points are styled and a rerun changes none.
        d.Ponto(0, 0, 0, "FAZ-M-0001"); d.Ponto(1, 0, 0, "faz-v-0002"); d.Ponto(2, 0, 0, "FAZ-P-0003"); d.Ponto(3, 0, 0, "X1");

        Assert.Equal((2, 0), AplicarEstilosSigefService.Aplicar());
        var pm = Ponto(d, "FAZ-M-0001");
        Assert.Equal((m, nome, "_C-POINT-TIPO_M"), (pm.StyleId, pm.LabelStyleId, pm.Layer));
        Assert.Equal("_C-POINT-TIPO_V", Ponto(d, "faz-v-0002").Layer);
        Assert.Equal("0", Ponto(d, "FAZ-P-0003").Layer);
        Assert.Equal((0, 0), AplicarEstilosSigefService.Aplicar());
    }

    [Fact]
    public void Malha_LinhasERotulosDentroDoContorno()
    {
        using var d = new Desenho();
        // An L-shaped outline: the grid must stop at its re-entrant corner.
        var contorno = d.Adicionar(Desenho.Poligono((0, 0), (40, 0), (40, 20), (20, 20), (20, 40), (0, 40)));
        var vertices = d.Em(tr => MalhaCoordenadaService.ExtrairVertices2D(tr, contorno));
        // Repeating the first point closes the list, so ConstruirSegmentos also yields the edge
        // from (0,40) back to (0,0).
        vertices.Add(vertices[0]);
        var segs = MalhaCoordenadaService.ConstruirSegmentos(vertices);

        // x = 10 crosses the full height 0 to 40, but x = 30 lies in the short arm and stops at
        // 20; y = 30 likewise stops at x = 20.
        Assert.Equal(new[] { 0.0, 40 }, MalhaCoordenadaService.InterseccoesVerticais(segs, 10));
        Assert.Equal(new[] { 0.0, 20 }, MalhaCoordenadaService.InterseccoesVerticais(segs, 30));
        Assert.Equal(new[] { 0.0, 20 }, MalhaCoordenadaService.InterseccoesHorizontais(segs, 30));
        // A notch whose tip lies on a grid value: the line passes it and keeps both spans.
        var entalhe = MalhaCoordenadaService.ConstruirSegmentos(new List<Point2d>
            { new(0, 0), new(10, 0), new(10, 10), new(5, 5), new(0, 10), new(0, 0) });
        Assert.Equal(new[] { 0.0, 5, 5, 10 }, MalhaCoordenadaService.InterseccoesHorizontais(entalhe, 5));
        // Here the tip at (5,5) only touches x = 5 from the left, so it adds no crossing and the
        // line keeps the single span 0 to 10.
        var ponta = MalhaCoordenadaService.ConstruirSegmentos(new List<Point2d>
            { new(0, 0), new(10, 0), new(10, 10), new(0, 10), new(5, 5), new(0, 0) });
        Assert.Equal(new[] { 0.0, 10 }, MalhaCoordenadaService.InterseccoesVerticais(ponta, 5));

        // Labels sit just inside the outline at each end of a line, whatever the view twist.
        foreach (var twist in new[] { 0.0, 0.3 })
        {
            // r1 is the vertical line x = 30 and r2 the horizontal y = 30; each label lands 0.5 to
            // 1 inside the outline at the line's start and within 0.2 across.
            var r1 = MalhaCoordenadaService.CalcularPosicaoTexto(new Point2d(30, 0), new Point2d(30, 20), segs, 100, true, twist);
            var r2 = MalhaCoordenadaService.CalcularPosicaoTexto(new Point2d(0, 30), new Point2d(20, 30), segs, 100, false, twist);
            Assert.InRange(r1.Y, 0.5, 1); Assert.InRange(r1.X, 29.8, 30.2);
            Assert.InRange(r2.X, 0.5, 1); Assert.InRange(r2.Y, 29.8, 30.2);
        }
    }

    [Fact]
    public void ImportarPontos_TxtComCabecalhoDuplicataEConflito()
    {
        using var d = new Desenho();
        d.Ponto(500020, 7500000, 12, "E1");
        d.Ponto(1, 1, 1, "C1");
        PropertySetService.AplicarAoDesenho();
        var arq = Path.Combine(d.Pasta, "levantamento.txt");
        File.WriteAllLines(arq, new[]
        {
            "Nome;Este;Norte;Cota;SigmaE;SigmaN;SigmaZ;Metodo",
            "P1;500000,10;7500000,20;10,5;0,012;0,02;0,03;PG1",
            "P2;500010;7500000;11;;;;",
            "E1;500020,000;7500000,000;12",
            "X;abc;1;1",
            "",
            "P1;500000,10;7500000,20;10,5",
            "C1;2;2;2",
        });
        var cfg = new PontosImportService.ImportConfig(';', ',', new[] { "Nome", "Este", "Norte", "Cota", "SigmaE", "SigmaN", "SigmaZ", "Metodo" }, true);

        // The header is skipped, X is ignored for its easting "abc", the blank line is not
        // counted, E1 and the second P1 match existing points and are reused, and C1 differs from
        // the point at (1,1,1): 2 created, 2 reused, 1 ignored, 1 conflict.
        var (criados, reutilizados, ignorados, conflitos) = PontosImportService.Importar(arq, cfg);
        Assert.Equal((2, 2, 1), (criados, reutilizados, ignorados));
        Assert.Equal("C1", Assert.Single(conflitos).Codigo);

        var p1 = Ponto(d, "P1");
        // Elevation and sigma are stored with three decimals and a dot, and the method PG1 is
        // kept.
        Assert.Equal((new Point3d(500000.10, 7500000.20, 10.5), "_C-POINT-PADRÃO"), (p1.Location, p1.Layer));
        Assert.Equal(("10.500", "0.012", "PG1"), (Campo(d, p1.ObjectId, "SIGEF", "05-COTA"), Campo(d, p1.ObjectId, "SIGEF", "02-SIGMA_E"),
            Campo(d, p1.ObjectId, "SIGEF", "01-MÉTODO_DE_POSICIONAMENTO")));
        // The new group takes the file name without extension and holds three point numbers.
        var grupo = d.Db.Objects.OfType<PointGroup>().Single(g => g.Name == "levantamento");
        Assert.Equal(3, grupo.GetPointNumbers().Length);
        Assert.Single(Pontos(d), p => p.PointName == "P1");
    }

    [Fact]
    public void RenomearVertices_CarregaEmSentidoHorarioEPreencheAbaixo()
    {
        using var d = new Desenho();
        var parcela = d.Parcela(d.Site(), "Lote 1", (0, 0), (10, 0), (10, 10), (0, 10));
        d.Ponto(0, 0, 0, "A"); d.Ponto(10, 0, 0, "B"); d.Ponto(10, 10, 0, "C"); d.Ponto(0, 10, 0, ""); d.Ponto(50, 50, 0, "FORA");

        // The vertices load clockwise from (10,10): C, B, A, then the unnamed point at (0,10)
        // shown as "4"; FORA, off the parcel, is left out.
        var lista = RenomearService.CarregarVerticesDaParcel(parcela);
        Assert.Equal(new[] { "C", "B", "A", "4" }, lista.Select(v => v.NomeAtual));

        lista[0].NomeNovo = "V0009";
        lista[2].Renomear = false;
        // Filling down from V0009 increments the number and keeps four digits; the row with
        // Renomear false stays blank and uses no number, so two rows are filled, V0010 and V0011.
        Assert.Equal(2, RenomearService.PreencherAbaixo(lista, lista[0]));
        Assert.Equal(new[] { "V0009", "V0010", "", "V0011" }, lista.Select(v => v.NomeNovo));
    }

    [Fact]
    public void CriarPontosParcelas_VerticesOrdenadosSemDuplicar()
    {
        using var d = new Desenho();
        var site = d.Site();
        var l1 = d.Parcela(site, "L1", (0, 0), (10, 0), (10, 10), (0, 10));
        var l2 = d.Parcela(site, "L2", (10, 0), (20, 0), (20, 10), (10, 10));
        d.Ponto(0, 0, 0, "P-001");

        // The vertices run clockwise from (10,10); given a start point (11,1), the list begins at
        // the nearest corner, (10,0).
        var v1 = CriarPontosParcelasService.ExtrairVerticesOrdenados(l1, true);
        Assert.Equal(new[] { new Point3d(10, 10, 0), new Point3d(10, 0, 0), new Point3d(0, 0, 0), new Point3d(0, 10, 0) }, v1);
        var v2 = CriarPontosParcelasService.ExtrairVerticesOrdenados(l2, false, new Point3d(11, 1, 0));
        Assert.Equal(new Point3d(10, 0, 0), v2[0]);

        // The two lots have eight corners: P-001 already sits at (0,0), and (10,0) and (10,10) are
        // shared, so five points are created and three corners reuse a point; new names continue
        // after P-001, from P-002 at (10,10).
        Assert.Equal((5, 3, 0), CriarPontosParcelasService.CriarPontos(new() { (l1, v1), (l2, v2) }, "P"));
        Assert.Equal(new[] { "P-001", "P-002", "P-003", "P-004", "P-005", "P-006" }, Pontos(d).Select(p => p.PointName));
        Assert.Equal(new Point3d(10, 10, 0), Ponto(d, "P-002").Location);
    }

    [Fact]
    public void TesteBulge_ListaOLoopDaParcela()
    {
        using var d = new Desenho();
        var pl = new Polyline { Closed = true };
        pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        // Bulge 0.5 on the second vertex turns the edge from (10,0) to (10,10) into an arc.
        pl.AddVertexAt(1, new Point2d(10, 0), 0.5, 0, 0);
        pl.AddVertexAt(2, new Point2d(10, 10), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
        var site = d.Site();
        var parcela = d.Em(tr => ((Site)tr.GetObject(site, OpenMode.ForWrite)).CriarParcela(pl, "Lote 3"));

        d.Respostas(H(parcela));
        TesteBulgeService.Executar();
        var saida = d.Saida.ToString();
        Assert.Contains("Teste Bulge: Parcela \"Lote 3\"", saida);
        Assert.Contains("0.5000000000 | Arco AH", saida);
        Assert.Contains("Total: 4 vértice(s).", saida);
        Assert.DoesNotContain("[ERRO]", saida);
    }
}

/// <summary>The rules the drawing commands rest on.</summary>
public class RegrasDesenhoTests
{
    [Fact]
    public void NaturalComparer_OrdenaNumerosPeloValor()
    {
        // Digit runs compare by value and letters ignore case, so lote 2 sorts before Lote 10 and
        // Lote, with no number, comes first; 07 and 7 tie as numbers, yet Q2 L07 still precedes Q2
        // L7b; null and "" compare equal.
        var nomes = new List<string> { "Lote 10", "lote 2", "Lote", "Lote 1a", "Q2 L07", "Q2 L7b" };
        nomes.Sort(NaturalComparer.Instance);
        Assert.Equal(new[] { "Lote", "Lote 1a", "lote 2", "Lote 10", "Q2 L07", "Q2 L7b" }, nomes);
        Assert.Equal(0, NaturalComparer.Instance.Compare(null, ""));
    }

    [Fact]
    public void StringDistance_DamerauLevenshtein()
    {
        // null counts as an empty string; swapping adjacent letters, Goias to Goisa, costs 1; "ca"
        // to "abc" costs 3, as in the restricted form that edits no substring twice, where the
        // unrestricted form gives 2.
        Assert.Equal(3, StringDistance.DamerauLevenshtein("", "abc"));
        Assert.Equal(1, StringDistance.DamerauLevenshtein(null!, "x"));
        Assert.Equal(1, StringDistance.DamerauLevenshtein("Goias", "Goisa"));
        Assert.Equal(3, StringDistance.DamerauLevenshtein("kitten", "sitting"));
        Assert.Equal(3, StringDistance.DamerauLevenshtein("ca", "abc"));
    }

    [Theory]
    [InlineData(-15.7801, -47.9292, 23, true)]
    [InlineData(-3.1190, -60.0217, 20, true)]
    [InlineData(2.8235, -60.6758, 20, false)]
    public void CoordConverter_IdaEVoltaUtm(double lat, double lon, int zona, bool sul)
    {
        // The round trip must hold to 8 decimals; southern points get northings above 5,000,000
        // from the 10,000,000 m false northing, while the point at 2.8° north lies far below it.
        var (e, n) = CoordConverter.LatLonParaUtm(lat, lon, zona, sul);
        var (lat2, lon2) = CoordConverter.UtmParaLatLon(e, n, zona, sul);
        Assert.Equal(lat, lat2, 8);
        Assert.Equal(lon, lon2, 8);
        Assert.Equal(sul, n > 5_000_000);
    }

    [Fact]
    public void CoordConverter_ZonaMeridianoEGms()
    {
        // As with zone = (meridian + 183) / 6, −45 gives 23 and −51 gives 22; text that is not a
        // number gives 23.
        Assert.Equal((23, 22, 23), (CoordConverter.ZonaDeMeridianoCentral("-45"), CoordConverter.ZonaDeMeridianoCentral("-51"), CoordConverter.ZonaDeMeridianoCentral("x")));
        Assert.Equal(500000, CoordConverter.LatLonParaUtm(-15, -45, 23, true).Easting, 6);
        // For −14.8765, 0.8765 × 60 = 52.59′ and 0.59 × 60 = 35.4″, giving 14 52 35,40 S; −47.9292
        // with no decimals rounds 45.12″ to 45.
        Assert.Equal("14 52 35,40 S", CoordConverter.ParaGMS(-14.8765, true, 2));
        Assert.Equal("47 55 45 W", CoordConverter.ParaGMS(-47.9292, false, 0));
        // Seconds that round to 60 carry into the minutes and degrees.
        Assert.Equal("11 00 00,00 N", CoordConverter.ParaGMS(10.9999999, true, 2));
        // This formatter writes the seconds unpadded, with three decimals, and puts the hemisphere
        // letter after the seconds mark.
        Assert.Equal("11°00'0,000\"N", MemorialDescritivoService.DecimalParaGms(10.99999999, true));
    }

    [Fact]
    public void CogoPointDedup_CriarReusarOuConflito()
    {
        var mapa = new Dictionary<string, CogoPointDedupService.CogoPointExistente>(StringComparer.OrdinalIgnoreCase)
        { ["P1"] = new(ObjectId.Null, 7, 100, 200, 10) };
        // The map ignores case; 0.0008 off the stored E is reused and 0.0012 off is a conflict, so
        // the tolerance lies between them; a blank name gets Criar.
        Assert.Equal(CogoPointDedupService.Acao.Reusar, CogoPointDedupService.Checar(mapa, "p1", 100.0008, 200, 10).Acao);
        var conflito = CogoPointDedupService.Checar(mapa, "P1", 100.0012, 200, 10);
        Assert.Equal((CogoPointDedupService.Acao.Conflito, 100.0012), (conflito.Acao, conflito.Conflito!.NovoE));
        Assert.Equal(CogoPointDedupService.Acao.Criar, CogoPointDedupService.Checar(mapa, "P9", 0, 0, 0).Acao);
        Assert.Equal(CogoPointDedupService.Acao.Criar, CogoPointDedupService.Checar(mapa, " ", 100, 200, 10).Acao);

        // RegistrarCriado adds the new point to the map, so a later check on N1 finds it with
        // point number 8.
        CogoPointDedupService.RegistrarCriado(mapa, "N1", ObjectId.Null, 8, 1, 2, 3);
        Assert.Equal(8u, CogoPointDedupService.Checar(mapa, "N1", 1, 2, 3).Existente!.PointNumber);
        Assert.Equal("", CogoPointDedupService.FormatarConflitos(Array.Empty<CogoPointDedupService.ConflitoVertice>()));
        Assert.Contains("dE=0.0012", CogoPointDedupService.FormatarConflitos(new[] { conflito.Conflito }));
    }

    [Fact]
    public void PontosImport_ParseLinha()
    {
        var br = new PontosImportService.ImportConfig(';', ',', new[] { "Nome", "Este", "Norte", "Cota", "Descricao" }, false);
        // The name is trimmed, commas are read as decimals and absent sigmas are 0; a line with no
        // name or a bad or empty easting gives null, while a bad elevation only becomes 0.
        Assert.Equal(new PontosImportService.PontoImport("P1", 500000.12, 7500000.5, 10.3, 0, 0, 0, "marco"),
            PontosImportService.ParseLinha(" P1 ;500000,12;7500000,5;10,3;marco", br));
        Assert.Null(PontosImportService.ParseLinha(";1;2;3", br));
        Assert.Null(PontosImportService.ParseLinha("P2;x;2;3", br));
        Assert.Equal(0, PontosImportService.ParseLinha("P3;1;2;abc", br)!.Z);
        Assert.Null(PontosImportService.ParseLinha("P5;;7500000,5;10", br));

        var ponto = new PontosImportService.ImportConfig(',', '.', new[] { "Nome", "Ignorar", "Este", "Norte", "Metodo" }, false);
        // The Ignorar column is skipped, Metodo is trimmed, and Desc is empty when the layout has
        // no Descricao column.
        var p = PontosImportService.ParseLinha("P4,lixo,1.5,2.5, PG2 ", ponto)!;
        Assert.Equal((1.5, 2.5, "PG2", ""), (p.E, p.N, p.Metodo, p.Desc));
    }
}
