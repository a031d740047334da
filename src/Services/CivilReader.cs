/*
 * Reads the active drawing's Civil 3D Sites, Parcels and CogoPoints for the rural jobs, each call
 * under a document lock and a single read transaction. It lists parcels (with handle, style and
 * Site) and the figures of each gleba's parcel for the templates, reads a parcel's corners with
 * the CogoPoint standing on each one and that point's "SIGEF" property set, reads the boundary
 * type drawn along each segment, and maps each perimeter segment to the neighbour parcel that
 * shares both its ends (the matching is CivilReaderUrbano's; the neighbour's registry and owner
 * fields come from PropertySetService.ImportarDoCivil). It also computes UTM grid distance and
 * azimuth and formats a neighbour's description text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Leitura de parcelas, vértices, CogoPoints e PropertySets do Civil 3D para o imóvel rural.
/// </summary>
public static class CivilReader
{
    /// <summary>Tolerância (m) para casar um CogoPoint com um vértice da parcela.</summary>
    private const double TolPonto = 0.001;

    /// <summary>Tolerância (m) para uma linha de limite passar sobre um segmento.</summary>
    private const double TolLimite = 0.01;

    // ── Listagens ─────────────────────────────────────────────

    /// <summary>Todas as parcelas de todos os Sites: (Id, Nome, Handle).</summary>
    public static List<(ObjectId Id, string Nome, string Handle)> ListarParcelsComHandle()
        => ListarParcelasPorSite().Select(p => (p.prId, p.parcelName, p.handle)).ToList();

    /// <summary>Todas as parcelas de todos os Sites: (Id, Nome, Handle, Estilo = nome do estilo).</summary>
    public static List<(ObjectId Id, string Nome, string Handle, string Estilo)> ListarParcelsComEstilo()
        => ListarParcelasPorSite().Select(p => (p.prId, p.parcelName, p.handle, p.estilo)).ToList();

    /// <summary>
    /// Todas as parcelas com o nome do seu Site, na ordem dos Sites e das parcelas de cada um.
    /// </summary>
    public static List<(ObjectId prId, string siteName, string parcelName, string handle, string estilo)> ListarParcelasPorSite()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var resultado = ParcelasPorSite(tr).Select(p => (p.Id, p.Site, p.Nome, p.Handle, p.Estilo)).ToList();
            tr.Commit();
            return resultado;
        }
    }

    /// <summary>
    /// Dados da parcela de cada gleba (achada pelo DwgHandle) para os tokens {{c3d.*}} dos
    /// templates, chaveados pelo Id da gleba; gleba sem parcela no desenho fica de fora.
    /// </summary>
    public static Dictionary<int, CivilParcelData> LerDadosParcelas(IEnumerable<Gleba> glebas)
    {
        var dados = new Dictionary<int, CivilParcelData>();
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var parcelas = ParcelasPorSite(tr);
            foreach (var g in glebas)
            {
                var p = parcelas.FirstOrDefault(x => !string.IsNullOrEmpty(g.DwgHandle)
                    && string.Equals(x.Handle, g.DwgHandle, StringComparison.OrdinalIgnoreCase));
                if (p.Parcela == null) continue;
                dados[g.Id] = new CivilParcelData
                {
                    ParcelName = p.Nome, ParcelStyle = p.Estilo, SiteName = p.Site,
                    ParcelNumber = p.Parcela.Number, ParcelArea = p.Parcela.Area,
                    ParcelAreaHa = p.Parcela.Area / 10_000.0, ParcelPerimeter = p.Parcela.Perimeter,
                };
            }
            tr.Commit();
        }
        return dados;
    }

    /// <summary>Todos os CogoPoints do desenho (Nome, Este, Norte, Cota, Descrição).</summary>
    public static List<ExportarPontosTxtService.DadosPonto> LerCogoPoints()
        => ExportarPontosTxtService.LerCogoPoints(CivilApplication.ActiveDocument.CogoPoints.ToArray());

    // ── Vértices ──────────────────────────────────────────────

    /// <summary>Vértices (E, N) da BaseCurve da parcela, na ordem da curva, sem repetir o primeiro.</summary>
    public static List<(double X, double Y)> LerVerticesXY(ObjectId parcelId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var vs = VerticesDaParcela(tr, parcelId);
            tr.Commit();
            return vs;
        }
    }

    /// <summary>
    /// Vértices da parcela na ordem da BaseCurve. Codigo, Altitude, Latitude e Longitude vêm do
    /// CogoPoint que está sobre o vértice; sem ponto, o código fica vazio e a altitude zero.
    /// </summary>
    public static List<Vertice> LerVerticesParcel(ObjectId parcelId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var pontos = LerPontos(tr);
            var lista = VerticesDaParcela(tr, parcelId).Select(v =>
            {
                var cp = PontoNoVertice(pontos, v.X, v.Y);
                return new Vertice
                {
                    Codigo = cp?.PointName ?? "",
                    Este = v.X,
                    Norte = v.Y,
                    Altitude = cp?.Elevation ?? 0,
                    Latitude = cp?.Latitude ?? 0,
                    Longitude = cp?.Longitude ?? 0,
                };
            }).ToList();
            tr.Commit();
            return lista;
        }
    }

    /// <summary>
    /// Vértices do primeiro loop da parcela (objeto COM) com o bulge do lado que sai de cada um;
    /// o anel não repete o primeiro vértice. Devolve também a área (m²) e o perímetro (m).
    /// </summary>
    public static (List<(string Codigo, double X, double Y, double Altitude, double Bulge)> vertices, double area, double perimetro)
        LerVerticesLoteUrbanoComBulge(ObjectId parcelId)
    {
        var vertices = new List<(string Codigo, double X, double Y, double Altitude, double Bulge)>();
        double area = 0, perimetro = 0;
        var doc = Application.DocumentManager.MdiActiveDocument;

        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(parcelId, OpenMode.ForRead) is Parcel parcela)
            {
                var pontos = LerPontos(tr);
                // Same late-bound walk as TesteBulgeService: StartX/StartY/Bulge of each vertex.
                dynamic loop = ((dynamic)parcela.AcadObject).ParcelLoops[0];
                foreach (dynamic vtx in loop)
                {
                    double x = (double)vtx.StartX, y = (double)vtx.StartY, b = 0.0;
                    try { b = (double)vtx.Bulge; } catch { }
                    var cp = PontoNoVertice(pontos, x, y);
                    vertices.Add((cp?.PointName ?? "", x, y, cp?.Elevation ?? 0, b));
                }
                area = parcela.Area;
                perimetro = parcela.Perimeter;
            }
            tr.Commit();
        }
        return (vertices, area, perimetro);
    }

    /// <summary>Área (m²) e perímetro (m) da parcela, como o Civil 3D os calcula.</summary>
    public static (double areaM2, double perimetroM) LerAreaPerimetroParcela(ObjectId parcelId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var parcela = (Parcel)tr.GetObject(parcelId, OpenMode.ForRead);
            var r = (parcela.Area, parcela.Perimeter);
            tr.Commit();
            return r;
        }
    }

    // ── PropertySets SIGEF e tipo de limite ───────────────────

    /// <summary>
    /// Sigmas, método e cota do PropertySet "SIGEF" dos CogoPoints nos vértices da parcela,
    /// chaveados pelo vértice (E, N) em milímetros arredondados.
    /// </summary>
    public static Dictionary<(long, long), (double SigmaE, double SigmaN, double SigmaH, string Metodo, double Altitude)>
        LerPropriedadesSIGEFPorVertice(ObjectId parcelId)
    {
        var resultado = new Dictionary<(long, long), (double, double, double, string, double)>();
        var doc = Application.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var pontos = LerPontos(tr);
            foreach (var v in VerticesDaParcela(tr, parcelId))
            {
                var cp = PontoNoVertice(pontos, v.X, v.Y);
                var ps = cp == null ? null : PropertySetService.BuscarPropertySet(tr, cp, "SIGEF");
                if (ps == null) continue;
                var chave = ((long)Math.Round(v.X * 1000.0), (long)Math.Round(v.Y * 1000.0));
                resultado[chave] = (
                    CsvSigefImportService.ParseDecimalVirgula(PropertySetService.TentarLer(ps, "02-SIGMA_E")),
                    CsvSigefImportService.ParseDecimalVirgula(PropertySetService.TentarLer(ps, "03-SIGMA_N")),
                    CsvSigefImportService.ParseDecimalVirgula(PropertySetService.TentarLer(ps, "04-SIGMA_Z")),
                    PropertySetService.TentarLer(ps, "01-MÉTODO_DE_POSICIONAMENTO").Trim(),
                    CsvSigefImportService.ParseDecimalVirgula(PropertySetService.TentarLer(ps, "05-COTA")));
            }
            tr.Commit();
        }
        return resultado;
    }

    /// <summary>
    /// Tipo de limite ("LA1".."LN6") de cada segmento (vértice i → i+1), lido da camada da linha
    /// do espaço do modelo desenhada sobre o segmento (camada "LA1", "LA-1 CERCA" etc.). Segmento
    /// sem linha de limite fica sem chave.
    /// </summary>
    public static Dictionary<int, string> LerTipoLimitePorSegmento(List<(double, double)> vertices)
    {
        var resultado = new Dictionary<int, string>();
        if (vertices.Count < 2) return resultado;
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(
                ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var linhas = new List<(Curve Curva, string Tipo)>();
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve c) continue;
                var m = Regex.Match(c.Layer.Trim().ToUpperInvariant(), @"^(LA|LN)\s*[-_:]?\s*(\d+)");
                if (m.Success) linhas.Add((c, m.Groups[1].Value + m.Groups[2].Value));
            }

            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var (x1, y1) = vertices[i];
                var (x2, y2) = vertices[(i + 1) % n];
                // Both ends and the midpoint must lie on the line, so a line that only touches the
                // corners of the segment does not count.
                var pts = new[] { new Point3d(x1, y1, 0), new Point3d((x1 + x2) / 2, (y1 + y2) / 2, 0), new Point3d(x2, y2, 0) };
                foreach (var (curva, tipo) in linhas)
                {
                    if (pts.All(p => SobreCurva(curva, p))) { resultado[i] = tipo; break; }
                }
            }
            tr.Commit();
        }
        return resultado;
    }

    // ── Confrontantes ─────────────────────────────────────────

    /// <summary>
    /// Confrontante de cada segmento (vértice i → i+1): a parcela de algum Site que tem os dois
    /// extremos do segmento como vértices (1 cm). Segmento sem parcela vizinha fica sem chave.
    /// </summary>
    public static Dictionary<int, DadosConfrontante> LerConfrontantesPorSegmento(
        ObjectId parcelId, List<(double X, double Y)> vertices)
    {
        var resultado = new Dictionary<int, DadosConfrontante>();
        // Offset 0 turns off the street-alignment fallback, so only parcel matches come back.
        var vizinhos = CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(parcelId, vertices, 0);
        if (vizinhos.Count == 0) return resultado;

        var db = Application.DocumentManager.MdiActiveDocument.Database;
        // Each neighbour parcel is read once, however many segments it borders.
        var lidos = new Dictionary<string, DadosConfrontante>();
        foreach (var (seg, viz) in vizinhos)
        {
            if (!lidos.TryGetValue(viz.DwgHandle, out var dados))
            {
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(viz.DwgHandle, 16)), out var vizId)) continue;
                dados = LerDadosConfrontantePorId(vizId);
                lidos[viz.DwgHandle] = dados;
            }
            resultado[seg] = dados;
        }
        return resultado;
    }

    /// <summary>
    /// Dados do imóvel, do registro e do proprietário (PF ou PJ, com espólio) dos PropertySets da
    /// parcela, mais o nome e o handle da parcela. Sem o grupo DADOS DO IMOVEL, só nome e handle.
    /// </summary>
    public static DadosConfrontante LerDadosConfrontantePorId(ObjectId parcelId)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        string nomeParcela = "", handle = "";
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var parcela = (Parcel)tr.GetObject(parcelId, OpenMode.ForRead);
            nomeParcela = parcela.Name ?? "";
            handle = parcela.Handle.ToString();
            tr.Commit();
        }

        (Imovel imovel, List<Proprietario> proprietarios, string certSigef, string areaSgl)? lido = null;
        // ImportarDoCivil throws when the parcel lacks DADOS DO IMOVEL; that parcel is a neighbour
        // known only by its name.
        try { lido = PropertySetService.ImportarDoCivil(parcelId); }
        catch (InvalidOperationException) { }
        if (lido == null)
            return new DadosConfrontante("", "", "", "", "", "", nomeParcela, DwgHandle: handle);

        var im = lido.Value.imovel;
        var p = lido.Value.proprietarios.FirstOrDefault(x => x.Responsavel) ?? lido.Value.proprietarios.FirstOrDefault();
        return new DadosConfrontante(
            Cns: im.CnsCartorio ?? "",
            Matricula: im.NumeroDocumento ?? "",
            NomeImovel: im.NomeImovel ?? "",
            NomeProprietario: p?.Nome ?? "",
            CpfCnpj: p == null ? "" : (p.Tipo == "PJ" ? p.Cnpj : p.Cpf) ?? "",
            TipoProprietario: p?.Tipo ?? "",
            NomeParcela: nomeParcela,
            Comarca: im.ComarcaCartorio ?? "",
            TipoRegistro: im.TipoDocumento ?? "",
            Ccir: im.NumeroCcir ?? "",
            CodigoSigef: lido.Value.certSigef ?? "",
            AreaSgl: lido.Value.areaSgl ?? "",
            Proprietario: p == null ? null : ConfrontanteSigefService.MapearProprietarioParaConfrontante(0, p),
            DwgHandle: handle);
    }

    /// <summary>
    /// Proprietário dos PropertySets PF/PJ da parcela (o responsável, senão o primeiro); null
    /// quando nenhum grupo de proprietário tem nome.
    /// </summary>
    public static Proprietario? LerProprietarioParcel(ObjectId parcelId)
    {
        var lido = PropertySetService.ImportarDoCivil(parcelId);
        if (lido == null) return null;
        var props = lido.Value.proprietarios;
        return props.FirstOrDefault(p => p.Responsavel) ?? props.FirstOrDefault();
    }

    /// <summary>
    /// Texto descritivo do confrontante na ordem de PluginSettings.DescritivoTemplate (a mesma do
    /// lote urbano): 0 proprietário, 1 imóvel (senão proprietário), 2 proprietário - CPF/CNPJ,
    /// 3 imóvel - proprietário, 4 personalizado (parte do nome da parcela, para editar). Parte
    /// vazia cai para o que houver; sem nada, o nome da parcela.
    /// </summary>
    public static string FormatarDescritivo(DadosConfrontante conf, int template)
    {
        string prop = conf.NomeProprietario ?? "", imovel = conf.NomeImovel ?? "",
               documento = conf.CpfCnpj ?? "", fallback = conf.NomeParcela ?? "";

        static string Juntar(string a, string b)
            => string.IsNullOrWhiteSpace(a) ? (string.IsNullOrWhiteSpace(b) ? "" : b)
             : (string.IsNullOrWhiteSpace(b) ? a : a + " - " + b);

        string texto = template switch
        {
            1 => string.IsNullOrWhiteSpace(imovel) ? prop : imovel,
            2 => Juntar(prop, documento),
            3 => Juntar(imovel, prop),
            4 => fallback,
            _ => string.IsNullOrWhiteSpace(prop) ? imovel : prop,
        };
        return string.IsNullOrWhiteSpace(texto) ? fallback : texto;
    }

    // ── Cálculo ───────────────────────────────────────────────

    /// <summary>
    /// Distância plana UTM e azimute de quadrícula em graus (0–360, horário a partir do norte)
    /// do ponto 1 para o ponto 2.
    /// </summary>
    public static (double dist, double az) CalcularSegmentoUtm(double e1, double n1, double e2, double n2)
    {
        double de = e2 - e1, dn = n2 - n1;
        double az = Math.Atan2(de, dn) * 180.0 / Math.PI;
        if (az < 0) az += 360.0;
        return (Math.Sqrt(de * de + dn * dn), az);
    }

    // ── Auxiliares (dentro da transação do chamador) ──────────

    /// <summary>
    /// Parcelas de todos os Sites, na ordem dos Sites e das parcelas de cada um. Site ou parcela
    /// que não abre fica de fora; nome, handle ou estilo ilegível fica vazio.
    /// </summary>
    private static List<(ObjectId Id, Parcel Parcela, string Site, string Nome, string Handle, string Estilo)> ParcelasPorSite(Transaction tr)
    {
        var resultado = new List<(ObjectId, Parcel, string, string, string, string)>();
        foreach (ObjectId siteId in CivilApplication.ActiveDocument.GetSiteIds())
        {
            Site? site;
            try { site = tr.GetObject(siteId, OpenMode.ForRead) as Site; }
            catch { continue; }
            if (site == null) continue;
            string siteName = "";
            try { siteName = site.Name ?? ""; } catch { }

            foreach (ObjectId pid in site.GetParcelIds())
            {
                Parcel? parcela;
                try { parcela = tr.GetObject(pid, OpenMode.ForRead) as Parcel; }
                catch { continue; }
                if (parcela == null) continue;

                string handle = "", nome = "", estilo = "";
                try { handle = parcela.Handle.ToString(); } catch { }
                try { nome = parcela.Name ?? ""; } catch { }
                // A parcel without a style, or whose style cannot be read, lists an empty style.
                try { estilo = parcela.StyleName ?? ""; } catch { }
                resultado.Add((pid, parcela, siteName, nome, handle, estilo));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Vértices da BaseCurve amostrada nos parâmetros inteiros, como em CivilReaderUrbano; o
    /// último ponto que repete o primeiro é descartado (1 mm).
    /// </summary>
    internal static List<(double X, double Y)> VerticesDaParcela(Transaction tr, ObjectId parcelId)
    {
        var vs = new List<(double X, double Y)>();
        if (tr.GetObject(parcelId, OpenMode.ForRead) is not Parcel parcela) return vs;
        var curve = parcela.BaseCurve;
        for (int u = 0; u <= (int)curve.EndParam; u++)
        {
            var pt = curve.GetPointAtParameter(u);
            if (!vs.Any(c => Math.Abs(c.X - pt.X) < 0.001 && Math.Abs(c.Y - pt.Y) < 0.001))
                vs.Add((pt.X, pt.Y));
        }
        return vs;
    }

    private static List<CogoPoint> LerPontos(Transaction tr)
    {
        var lista = new List<CogoPoint>();
        foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints)
        {
            if (!id.IsValid || id.IsErased) continue;
            try { if (tr.GetObject(id, OpenMode.ForRead) is CogoPoint cp) lista.Add(cp); }
            catch { }
        }
        return lista;
    }

    /// <summary>O primeiro CogoPoint a até 1 mm do vértice, ou null.</summary>
    private static CogoPoint? PontoNoVertice(List<CogoPoint> pontos, double e, double n)
        => pontos.FirstOrDefault(p => Math.Abs(p.Easting - e) < TolPonto && Math.Abs(p.Northing - n) < TolPonto);

    private static bool SobreCurva(Curve c, Point3d p)
    {
        try { return c.GetClosestPointTo(p, false).DistanceTo(p) <= TolLimite; }
        catch { return false; }
    }
}
