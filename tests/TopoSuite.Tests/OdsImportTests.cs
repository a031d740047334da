// ODS import and the SIGEF imports that end in OdsImportCivilService: data → project rows,
// CogoPoints with the SIGEF property set, parcels; replacement; import as neighbour; an .ods read.
using System.IO.Compression;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class OdsImportTests
{
    /// <summary>
    /// The database must be set up and the SIGEF property set definition applied before an import,
    /// because the imported CogoPoints receive that property set.
    /// </summary>
    private static Desenho Novo()
    {
        var d = new Desenho();
        DatabaseService.Inicializar(d.Doc.Name);
        PropertySetService.AplicarAoDesenho();   // the SIGEF definition the points need
        return d;
    }

    /// <summary>
    /// The neighbour CNS and matrícula are filled in only when a neighbour description is given, so
    /// vertices without a description carry no neighbour link.
    /// </summary>
    private static VerticeGleba V(string cod, double e, double n, string desc = "", string tipo = "LA1") => new()
    {
        Codigo = cod, Este = e, Norte = n, Altitude = 10, SigmaE = 0.05, SigmaN = 0.06, SigmaH = 0.2, Metodo = "PG1",
        TipoLimite = tipo, CnsConf = desc == "" ? "" : "12345", MatriculaConf = desc == "" ? "" : "77", DescritivoConf = desc,
    };

    /// <summary>
    /// The gleba is a 100 × 100 m square that starts at E x0. Its first two vertices face Sitio
    /// Beta, whose CNS and registration match the vertex fields, and its third vertex is of type
    /// LN1. TiposConfrontantes gives neighbour 0 the type PJ.
    /// </summary>
    private static OdsImportData Dados(string nome = "Fazenda Alfa", double x0 = 500000) => new()
    {
        Imovel = new Imovel { NomeImovel = nome, NumeroDocumento = "123", CnsCartorio = "999" },
        Proprietarios = { new Proprietario { Nome = "Ana Souza", Cpf = "111.444.777-35", Responsavel = true } },
        Glebas = { (new Gleba { NomeGleba = "Gleba 1" }, new List<VerticeGleba> {
            V("AAA-M-1", x0, 7500000, "Sitio Beta"), V("AAA-M-2", x0 + 100, 7500000, "Sitio Beta"),
            V("AAA-M-3", x0 + 100, 7500100, tipo: "LN1"), V("AAA-M-4", x0, 7500100) }) },
        Confrontantes = { new Confrontante { NomeImovel = "Sitio Beta", CnsCartorio = "12345", NumeroRegistro = "77" } },
        TiposConfrontantes = { [0] = "PJ" },
    };

    /// <summary>
    /// The value is read from the first property set on the object; a null value becomes an empty
    /// string.
    /// </summary>
    private static string Sigma(Desenho d, ObjectId id, string campo) => d.Em(tr =>
    {
        var ps = (PropertySet)tr.GetObject(PropertyDataServices.GetPropertySets(tr.GetObject(id, OpenMode.ForRead))[0], OpenMode.ForRead);
        return ps.GetAt(ps.PropertyNameToId(campo))?.ToString() ?? "";
    });

    [Fact]
    public void Importar_grava_imovel_pontos_e_parcela_e_substitui_sem_duplicar()
    {
        using var d = Novo();
        // With false, a new property row is created and no existing one is reused.
        var r = OdsImportCivilService.Importar(Dados(), false);

        // The segment types are LA1, LA1, LN1 and LA1. The closing LA1 segment 4→1 joins the 1→2→3
        // run, which leaves one LA1 polyline and one LN1 polyline, so two in all.
        Assert.Equal((4, 0, 1, 1, false, 2), (r.CogoPointsCriados, r.CogoPointsReusados, r.GlebasSalvas, r.ParcelasCriadas, r.ParcelaCriadaComFallback, r.PolylinesTipoLimite));
        Assert.Contains("Fazenda Alfa", r.Resumo);
        var imovel = Assert.Single(DatabaseService.ListarImoveis());
        Assert.Equal("Ana Souza", Assert.Single(DatabaseService.ListarProprietarios(imovel.Id)).Nome);
        var conf = Assert.Single(DatabaseService.ListarConfrontantes(imovel.Id));
        var dono = Assert.Single(DatabaseService.ListarConfrontanteProprietarios(conf.Id));
        // The neighbour's owner row is created from the neighbour itself: it takes the neighbour's
        // name and the PJ type from TiposConfrontantes.
        Assert.Equal(("PJ", "Sitio Beta"), (dono.Tipo, dono.Nome));
        var gleba = Assert.Single(DatabaseService.ListarGlebas(imovel.Id));
        var vs = DatabaseService.ListarVerticesGleba(gleba.Id);
        // Only the two vertices that carry Beta's CNS and matrícula are linked to the neighbour
        // row.
        Assert.Equal(new int?[] { conf.Id, conf.Id, null, null }, vs.Select(v => v.ConfrontanteId));
        // The boundary-type lines read back per segment (the LA1 run passes the first vertex).
        Assert.Equal(new[] { "LA1", "LA1", "LN1", "LA1" },
            CivilReader.LerTipoLimitePorSegmento(vs.Select(v => (v.Este, v.Norte)).ToList()).OrderBy(k => k.Key).Select(k => k.Value));

        var parcel = d.Em(tr => (Parcel)tr.GetObject(Assert.Single(d.Civil.GetSiteIds().Cast<ObjectId>().SelectMany(s =>
            ((Site)tr.GetObject(s, OpenMode.ForRead)).GetParcelIds().Cast<ObjectId>())), OpenMode.ForRead));
        // The parcel takes the gleba's name, the gleba stores the parcel's handle, and the area is
        // 100 × 100 = 10000 m².
        Assert.Equal(("Gleba 1", parcel.Handle.ToString(), 10000.0), (parcel.Name, gleba.DwgHandle, Math.Round(parcel.Area, 3)));
        var pt = d.Civil.CogoPoints.Cast<ObjectId>().First(id => d.Em(tr => ((CogoPoint)tr.GetObject(id, OpenMode.ForRead)).PointName) == "AAA-M-3");
        // The sigmas and method on the point's property set are read back as text, so 0.05 is
        // compared as "0.05".
        Assert.Equal(("0.05", "0.06", "PG1"), (Sigma(d, pt, "02-SIGMA_E"), Sigma(d, pt, "03-SIGMA_N"), Sigma(d, pt, "01-MÉTODO_DE_POSICIONAMENTO")));

        // Replacing the same property: rows replaced, not doubled; the points are reused.
        var dados2 = Dados();
        // Giving the data the existing Id makes the second import target that property row instead
        // of adding a new one.
        dados2.Imovel.Id = imovel.Id;
        var r2 = OdsImportCivilService.Importar(dados2, usarImovelExistente: true);
        // All four point names already exist, so every point is reused and none is created.
        Assert.Equal((0, 4), (r2.CogoPointsCriados, r2.CogoPointsReusados));
        Assert.Equal(4, d.Civil.CogoPoints.Count);
        Assert.Single(DatabaseService.ListarImoveis());
        Assert.Single(DatabaseService.ListarProprietarios(imovel.Id));
        Assert.Single(DatabaseService.ListarConfrontantes(imovel.Id));
        Assert.Equal(4, DatabaseService.ListarVerticesGleba(Assert.Single(DatabaseService.ListarGlebas(imovel.Id)).Id).Count);
    }

    [Fact]
    public void ImportarComoConfrontante_acrescenta_vizinho_ao_imovel()
    {
        using var d = Novo();
        var destino = new Imovel { NomeImovel = "Fazenda Alfa" };
        DatabaseService.SalvarImovel(destino);

        // Empty import data returns null and adds no neighbour.
        Assert.Null(OdsImportCivilService.ImportarComoConfrontante(new OdsImportData(), destino));
        // The neighbour square is shifted to E 500100 so its vertices lie beside the target's
        // area.
        var r = OdsImportCivilService.ImportarComoConfrontante(Dados("Sitio Gama", 500100), destino);

        var conf = Assert.Single(DatabaseService.ListarConfrontantes(destino.Id));
        // The imported property's name, document number and registry CNS become the neighbour's
        // name, registration number and CNS.
        Assert.Equal(("Sitio Gama", "123", "999"), (conf.NomeImovel, conf.NumeroRegistro, conf.CnsCartorio));
        Assert.Equal("Ana Souza", Assert.Single(DatabaseService.ListarConfrontanteProprietarios(conf.Id)).Nome);
        Assert.Equal(4, r!.CogoPointsCriados);
        // The neighbour's outline is drawn as a closed polyline on layer SIGEF_VIZINHOS.
        Assert.Single(d.Db.Objects.OfType<Polyline>(), p => p.Layer == "SIGEF_VIZINHOS" && p.Closed);
    }

    [Fact]
    public void Ods_lido_e_importado()
    {
        using var d = Novo();
        var ods = Path.Combine(d.Pasta, "imovel.ods");
        // The minimal .ods built here is a zip that holds only content.xml.
        using (var zip = ZipFile.Open(ods, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            w.Write(ContentXml());

        var dados = OdsImportService.Ler(ods);
        var r = OdsImportCivilService.Importar(dados, false);

        var imovel = Assert.Single(DatabaseService.ListarImoveis());
        Assert.Equal(("Fazenda Delta", "4321"), (imovel.NomeImovel, imovel.NumeroDocumento));
        Assert.Equal(("PJ", "Agro Ltda"), (DatabaseService.ListarProprietarios(imovel.Id)[0].Tipo, DatabaseService.ListarProprietarios(imovel.Id)[0].Nome));
        Assert.Equal("Sitio Beta", Assert.Single(DatabaseService.ListarConfrontantes(imovel.Id)).NomeImovel);
        // The four vertex rows give four points, one gleba and one parcel.
        Assert.Equal((4, 1, 1), (r.CogoPointsCriados, r.GlebasSalvas, r.ParcelasCriadas));
        // A negative degree with no hemisphere letter makes the whole angle negative.
        Assert.Equal(-8.114695, OdsImportService.ParseGms("-8 6 52.9013"), 6);
        // The Portuguese west letter O negates a longitude, as W does.
        Assert.Equal(-47.5, OdsImportService.ParseGms("47 30 0 O"), 6);
    }

    private static string ContentXml()
    {
        // Each value becomes one cell holding one text paragraph.
        static string Linha(params string[] c) => "<table:table-row>" + string.Concat(c.Select(x =>
            $"<table:table-cell><text:p>{x}</text:p></table:table-cell>")) + "</table:table-row>";
        // The identificacao sheet has 16 two-column rows; only rows 4, 5, 6, 9 and 14 hold a label
        // and value, and the others are blank.
        var id = new string[16][];
        for (int i = 0; i < 16; i++) id[i] = new[] { "", "" };
        id[4] = new[] { "Tipo", "PJ" }; id[5] = new[] { "Nome", "Agro Ltda" }; id[6] = new[] { "CNPJ", "11.222.333/0001-81" };
        id[9] = new[] { "Denominação", "Fazenda Delta" }; id[14] = new[] { "Matrícula", "4321" };
        // The perimetro_1 sheet starts with 11 leading rows, with the gleba name in the second
        // column of row 2. The vertex rows of a 200 × 200 m square follow, giving code,
        // coordinates with their sigmas, method, limit type and, on the first two rows, the
        // neighbour's CNS, matrícula and name.
        var per = Enumerable.Range(0, 11).Select(i => new[] { "", i == 2 ? "Gleba Única" : "" }).ToList();
        per.Add(new[] { "DLT-M-1", "600000", "0,05", "8000000", "0,05", "50", "0,1", "PG1", "LA1", "12345", "77", "Sitio Beta" });
        per.Add(new[] { "DLT-M-2", "600200", "0,05", "8000000", "0,05", "50", "0,1", "PG1", "LA1", "12345", "77", "Sitio Beta" });
        per.Add(new[] { "DLT-M-3", "600200", "0,05", "8000200", "0,05", "50", "0,1", "PG1", "LA1" });
        per.Add(new[] { "DLT-M-4", "600000", "0,05", "8000200", "0,05", "50", "0,1", "PG1", "LA1" });
        // The sheets are found by the names identificacao and perimetro_1, inside the standard ODF
        // office, table and text namespaces.
        return "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
               "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\">" +
               "<office:body><office:spreadsheet>" +
               "<table:table table:name=\"identificacao\">" + string.Concat(id.Select(c => Linha(c))) + "</table:table>" +
               "<table:table table:name=\"perimetro_1\">" + string.Concat(per.Select(c => Linha(c))) + "</table:table>" +
               "</office:spreadsheet></office:body></office:document-content>";
    }
}
