// The features not covered elsewhere: profile, new property from parcels, CPF, neighbour
// divergence, drawing → database sync, SIGEF download checks, templates.
using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class FluxosTests
{
    /// <summary>
    /// Every parcel is a 100 × 100 square placed at an offset from this origin.
    /// </summary>
    const double E = 500000, N = 7000000;

    /// <summary>Parcels A and B side by side, with the rural property sets; B is named and owned in its sets.</summary>
    private static (Desenho d, ObjectId a, ObjectId b) DuasParcelas()
    {
        // The caller owns the returned drawing and must dispose it. A spans E to E+100 and B spans
        // E+100 to E+200, so the two share the edge x = E+100. AplicarAoDesenho runs before
        // GravarCampo so the sets exist on the parcels when fields are written by handle.
        var d = new Desenho();
        DatabaseService.Inicializar(d.Doc.Name);
        var site = d.Site();
        var a = d.Parcela(site, "A", (E, N), (E + 100, N), (E + 100, N + 100), (E, N + 100));
        var b = d.Parcela(site, "B", (E + 100, N), (E + 200, N), (E + 200, N + 100), (E + 100, N + 100));
        PropertySetService.AplicarAoDesenho();
        var hb = b.Handle.ToString();
        PropertySetService.GravarCampo(hb, "DADOS DO IMOVEL", "01-NOME_DO_IMOVEL", "Fazenda Vizinha");
        PropertySetService.GravarCampo(hb, "PROPRIETÁRIO_PF", "01-NOME", "Ana Souza");
        PropertySetService.GravarCampo(hb, "PROPRIETÁRIO_PF", "02-CPF", "111.444.777-35");
        return (d, a, b);
    }

    /// <summary>Runs f with an XDG folder variable pointing at a fresh temp folder (%APPDATA% / Documents here).</summary>
    private static void ComPasta(string variavel, Action<string> f)
    {
        // The previous value may be null. The finally block restores it and deletes the folder
        // even when f throws; setting the variable back to null removes it.
        var antes = Environment.GetEnvironmentVariable(variavel);
        var pasta = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable(variavel, pasta);
        try { f(pasta); }
        finally { Environment.SetEnvironmentVariable(variavel, antes); Directory.Delete(pasta, true); }
    }

    [Fact]
    public void Perfil_SemDpapiSalvarRecusaECarregarDevolvePerfilVazio() => ComPasta("XDG_CONFIG_HOME", pasta =>
    {
        var dir = Path.Combine(pasta, "TopoSuite");
        // DPAPI is Windows-only: Salvar makes its folder (here the temp one) and then refuses.
        Assert.Throws<PlatformNotSupportedException>(() => PerfilService.Salvar(new PerfilProfissional { Nome = "X" }));
        Assert.True(Directory.Exists(dir));
        Assert.False(File.Exists(Path.Combine(dir, "perfil.dat")));
        // A plain perfil.json is migrated through Salvar; here that fails, the load yields an empty
        // profile, and the plain copy is kept (it is deleted only after perfil.dat is written).
        File.WriteAllText(Path.Combine(dir, "perfil.json"), "{\"Nome\":\"Eng. Carlos\"}");
        Assert.Equal("", PerfilService.Carregar().Nome);
        Assert.True(File.Exists(Path.Combine(dir, "perfil.json")));
    });

    [Fact]
    public void NovoImovel_GlebaDaParcelaAchaOVizinhoComSeusDonos()
    {
        // CarregarVerticesService.Executar names ConflictResolutionWindow (WPF) in its body, so it
        // cannot be compiled here; this follows the "Novo" flow up to the neighbour detection it runs.
        var (d, a, b) = DuasParcelas();
        using (d)
        {
            // The property is saved with an empty name only to get an Id that the gleba can point
            // to.
            var stub = new Imovel { NomeImovel = "" };
            DatabaseService.SalvarImovel(stub);
            var gleba = new Gleba { ImovelId = stub.Id, NomeGleba = "A", DwgHandle = a.Handle.ToString(), TipoLado = "Externo" };
            // A's vertices are passed as (Este, Norte) pairs together with A's id; B, which shares
            // A's east edge, is the neighbour expected.
            var pontos = CivilReader.LerVerticesParcel(a).Select(v => (v.Este, v.Norte)).ToList();
            // Suppression lasts only for this using block; the detection result is compared as a
            // three-number record, which becomes (0,1,1) on the second run.
            using (PsetSyncService.Suprimir())
            {
                DatabaseService.SalvarGleba(gleba);
                Assert.Equal(new(1, 0, 1), ConfrontanteSigefService.DetectarEPopular(stub.Id, a, pontos));
            }
            var conf = Assert.Single(DatabaseService.ListarConfrontantes(stub.Id));
            Assert.Equal(("Fazenda Vizinha", b.Handle.ToString(), "Matrícula"), (conf.NomeImovel, conf.DwgHandle, conf.TipoRegistro));
            var dono = Assert.Single(DatabaseService.ListarConfrontanteProprietarios(conf.Id));
            Assert.Equal(("Ana Souza", "111.444.777-35"), (dono.Nome, dono.Cpf));
            // A second detection updates the same record instead of adding one.
            Assert.Equal(new(0, 1, 1), ConfrontanteSigefService.DetectarEPopular(stub.Id, a, pontos));
            Assert.Single(DatabaseService.ListarConfrontantes(stub.Id));
        }
    }

    [Fact]
    public void Cpf_FormataEValida()
    {
        // A short input is formatted only as far as its digits go (seven digits give "123.456.7"),
        // and a longer one is cut to eleven digits before the dash.
        Assert.Equal(("123.456.7", "111.444.777-35", "111.444.777-35"),
            (CpfHelper.Formatar("1234567"), CpfHelper.Formatar("11144477735"), CpfHelper.Formatar("111.444.777-3599")));
        Assert.True(CpfHelper.EhValido("111.444.777-35"));
        Assert.False(CpfHelper.EhValido("111.444.777-36"));  // second check digit wrong
        Assert.False(CpfHelper.EhValido("111.111.111-11"));  // repeated digits
        Assert.False(CpfHelper.EhValido("11.222.333/0001-81")); // a CNPJ is not a CPF
        // A blank or whitespace-only value passes, but a short non-empty one fails.
        Assert.True(CpfHelper.EhValidoOuVazio("   "));
        Assert.False(CpfHelper.EhValidoOuVazio("123"));
    }

    [Fact]
    public void Confrontante_DivergenciaComPSetELeituraDaParcela()
    {
        var (d, _, b) = DuasParcelas();
        using (d)
        {
            int imovelId = DatabaseService.SalvarImovel(new Imovel { NomeImovel = "Fazenda Alfa" });
            var conf = new Confrontante { ImovelId = imovelId, NomeImovel = "Fazenda Vizinha", DwgHandle = b.Handle.ToString() };
            using (PsetSyncService.Suprimir())
            {
                DatabaseService.SalvarConfrontante(conf);
                DatabaseService.SalvarConfrontanteProprietario(new ConfrontanteProprietario { ConfrontanteId = conf.Id, Nome = "Maria Lima", Cpf = "529.982.247-25", Responsavel = true });
            }

            // Compares the owner stored in the database with the one in B's sets. Name and CPF
            // both differ, giving two divergences in order, each as field, database value and set
            // value.
            var r = ConflictResolutionConfrontanteService.Analisar(conf.Id)!;
            Assert.Equal("Ana Souza", r.PropPSet.Nome);
            Assert.Equal(new[] { ("Nome", "Maria Lima", "Ana Souza"), ("CPF", "529.982.247-25", "111.444.777-35") },
                r.Divergencias.Select(x => (x.Campo, x.ValorBanco, x.ValorPSet)));

            var dados = CivilReader.LerDadosConfrontantePorId(b);
            // Reads B's owner sets: the CPF, the PF type and the owner's name.
            Assert.Equal(("111.444.777-35", "PF", "Ana Souza"), (dados.CpfCnpj, dados.TipoProprietario, dados.Proprietario?.Nome));
            // A parcel without the DADOS DO IMOVEL set is known by its name alone.
            var c = d.Parcela(d.Site("Site 2"), "C", (E, N - 100), (E + 100, N - 100), (E + 100, N), (E, N));
            // Record equality compares every positional field, so all six empty strings and the
            // parcel name in the seventh position must match.
            Assert.Equal(new DadosConfrontante("", "", "", "", "", "", "C", DwgHandle: c.Handle.ToString()), CivilReader.LerDadosConfrontantePorId(c));
        }
    }

    [Fact]
    public void PsetSync_DoCivilTrazOsCamposPreenchidosParaOBanco()
    {
        var (d, a, b) = DuasParcelas();
        using (d)
        {
            PropertySetService.GravarCampo(a.Handle.ToString(), "DADOS DO IMOVEL", "01-NOME_DO_IMOVEL", "Fazenda Alfa");
            PropertySetService.GravarCampo(a.Handle.ToString(), "DADOS DO IMOVEL", "07-CODIGO_SIGEF", "abc-123");
            var im = new Imovel { NomeImovel = "Nome Antigo", NumeroDocumento = "55" };
            var gleba = new Gleba { NomeGleba = "A", DwgHandle = a.Handle.ToString() };
            var conf = new Confrontante { NomeImovel = "Antigo", DwgHandle = b.Handle.ToString() };
            using (PsetSyncService.Suprimir())
            {
                // The chained assignment gives both the gleba and the neighbour the id returned
                // for the saved property.
                gleba.ImovelId = conf.ImovelId = DatabaseService.SalvarImovel(im);
                DatabaseService.SalvarGleba(gleba);
                DatabaseService.SalvarConfrontante(conf);
            }

            // These calls run outside Suprimir and read the filled-in set fields of A and B back
            // into the database rows.
            PsetSyncService.SincronizarImovelDoCivil(im.Id);
            PsetSyncService.SincronizarConfrontanteDoCivil(conf.Id);

            var im2 = DatabaseService.ObterImovel(im.Id)!;
            Assert.Equal(("Fazenda Alfa", "55"), (im2.NomeImovel, im2.NumeroDocumento)); // blank PSet fields keep the database value
            Assert.Equal("abc-123", Assert.Single(DatabaseService.ListarGlebas(im.Id)).CodigoSigef);
            Assert.Equal("Fazenda Vizinha", DatabaseService.ObterConfrontante(conf.Id)!.NomeImovel);
            var dono = Assert.Single(DatabaseService.ListarConfrontanteProprietarios(conf.Id));
            // The owner row is created from B's PF set and is marked as the responsible owner.
            Assert.Equal(("Ana Souza", true), (dono.Nome, dono.Responsavel));
        }
    }

    [Fact]
    public void SigefDownload_CsvValidoOuPaginaDeLogin()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        string csv = Path.Combine(pasta, "VERTICE.csv"), html = Path.Combine(pasta, "LIMITE.csv");
        File.WriteAllText(csv, "parcela;codigo;metodo;x;sigma_x\nP;AAA-M-0001;PG1;;0,05\n");
        // This file has a .csv name but HTML content, so the checks must look at the content, not
        // the extension.
        File.WriteAllText(html, "<!DOCTYPE html><html><title>Consulta de Parcelas</title></html>");
        Assert.True(SigefDownloadService.ValidarArquivo(csv));
        Assert.False(SigefDownloadService.ArquivoEhHtml(csv));
        Assert.False(SigefDownloadService.ValidarArquivo(html));
        Assert.True(SigefDownloadService.ArquivoEhHtml(html));
        // A missing file is reported as invalid instead of throwing.
        Assert.False(SigefDownloadService.ValidarArquivo(Path.Combine(pasta, "falta.csv")));
        Directory.Delete(pasta, true);
    }

    [Fact]
    public void ListarTemplates_CriaAPastaELeONomeDoCabecalho() => ComPasta("XDG_DOCUMENTS_DIR", pasta =>
    {
        var dir = Path.Combine(pasta, "TopoSuite", "Templates");
        // The first call makes the folder and seeds it with the template shipped beside the plug-in.
        Assert.Equal(new[] { ("Memorial Descritivo", Path.Combine(dir, "Memorial_Descritivo.tmpl")) }, TemplateRenderer.ListarTemplates());
        // Once the folder exists, the deleted seed file is not restored by the next call.
        File.Delete(Path.Combine(dir, "Memorial_Descritivo.tmpl"));
        // Only .tmpl files are listed; the name comes from a "// Nome:" first line, otherwise from
        // the file name without its extension.
        File.WriteAllText(Path.Combine(dir, "b.tmpl"), "// Nome: Memorial Padrão\n{{imovel.nome}}");
        File.WriteAllText(Path.Combine(dir, "a.tmpl"), "sem cabeçalho");
        File.WriteAllText(Path.Combine(dir, "c.txt"), "// Nome: ignorado");
        Assert.Equal(new[] { ("a", Path.Combine(dir, "a.tmpl")), ("Memorial Padrão", Path.Combine(dir, "b.tmpl")) },
            TemplateRenderer.ListarTemplates());
    });

    [Fact]
    public void TemplateDistribuido_DuasGlebasComDadosDaParcela()
    {
        var (d, a, b) = DuasParcelas();
        using var _ = d;
        // Two glebas on parcels A and B, as MainWindow hands them to the renderer.
        var glebas = new[] { (1, a, E), (2, b, E + 100) }.Select(g =>
            (new Gleba { Id = g.Item1, NomeGleba = "Gleba " + g.Item1, MeridianoCentral = "-45", Hemisferio = "Sul", DwgHandle = g.Item2.Handle.ToString() },
             new[] { (g.Item3, N), (g.Item3 + 100, N), (g.Item3 + 100, N + 100), (g.Item3, N + 100) }
                 .Select((v, i) => new VerticeGleba { Ordem = i + 1, Codigo = $"V{g.Item1}-{i + 1}", Este = v.Item1, Norte = v.Item2 }).ToList())).ToList();
        // Parcel data is read from the glebas' handles, so the template can print each parcel's
        // name and site.
        var dados = new TemplateRenderer.RenderData
        {
            Imovel = new Imovel { NomeImovel = "Fazenda Alfa", NumeroDocumento = "1234", Municipio = "Campinas", UF = "SP" },
            Proprietarios = { new Proprietario { Nome = "João Silva", Cpf = "123.456.789-09" } },
            Glebas = glebas, FonteUtm = true,
            DadosParcelas = CivilReader.LerDadosParcelas(glebas.Select(g => g.Item1)),
        };
        // Renders the template shipped in the Templates folder next to the plug-in assembly.
        var tmpl = Path.Combine(Path.GetDirectoryName(typeof(TemplateRenderer).Assembly.Location)!, "Templates", "Memorial_Descritivo.tmpl");
        // Joins each paragraph's runs and separates paragraphs with newlines, so the assertions
        // match text however it is split into runs.
        var texto = string.Join("\n", TemplateRenderer.RenderFile(tmpl, dados).Select(p => string.Concat(p.Runs.Select(r => r.Text))));

        Assert.DoesNotContain("{{", texto);
        Assert.Contains("Parcela: A (Site 1)", texto);
        Assert.Contains("Parcela: B (Site 1)", texto);
        // A 100 × 100 square is 10,000 m², or 1 ha, written with a decimal comma and a dot for
        // thousands.
        Assert.Contains("Área UTM: 1,0000 ha (10.000,00 m²)", texto);
        Assert.Contains("Área SGL: 1,0008 ha", texto);
        Assert.Contains("Proprietários: João Silva, CPF: 123.456.789-09", texto);
    }
}
