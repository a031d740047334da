/*
 * Reads the active drawing's Civil 3D Sites, Parcels and Alignments under a document lock and a
 * single transaction, and maps each segment of one lot's perimeter to what it borders.
 * LerConfrontantesPorSegmentoUrbano first snapshots the vertices and urban property-set flag of
 * every other parcel, and collects every alignment. It then walks the perimeter segments,
 * preferring a neighbour parcel that shares both segment ends and otherwise taking the one
 * alignment close to the segment. ParcelaTemPropertySetUrbano runs during that snapshot inside the
 * caller's transaction. ListarParcelasComSite separately lists every parcel with the name of its
 * Site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;  

namespace TopoSuite.Services;

/// <summary>
/// Leitura de confrontantes do Civil 3D para o contexto de imovel urbano.
/// Le Sites, Parcels e Alignments para classificar cada segmento do perimetro
/// como confrontando com outra parcela (via Site) ou com alinhamento via.
/// Com deteccao de PropertySet urbano nas parcelas vizinhas.
/// </summary>
public static class CivilReaderUrbano
{
    /// <summary>
    /// Confrontantes por segmento do perimetro, com deteccao de PropertySet urbano.
    /// Um segmento confronta com uma parcela de algum Site quando seus dois vertices
    /// coincidem (tolerancia de 1cm) com vertices dessa parcela; caso contrario, com o
    /// unico alinhamento que esteja dentro de offsetAlinhamento do ponto medio.
    /// </summary>
    public static Dictionary<int, DadosConfrontanteUrbano> LerConfrontantesPorSegmentoUrbano(
        ObjectId parcelId,
        List<(double X, double Y)> vertices,
        double offsetAlinhamento)
    {
        // Keys are segment indices, and a segment that resolves to nothing gets no entry, so
        // callers must treat a missing key as unresolved.
        var resultado = new Dictionary<int, DadosConfrontanteUrbano>();
        if (vertices.Count == 0) return resultado;

        // Coletar parcelas candidatas com PropertySet urbano e vertices em coordenada de mundo
        var candidatasComVertices = new List<(ObjectId Id, string Handle, string Name,
                                              List<(double X, double Y)> Vertices,
                                              bool TemPropertySet)>();
        var alinhamentosCandidatos = new List<(string Name, string Handle, Autodesk.Civil.DatabaseServices.Alignment Align)>();

        var doc = Application.DocumentManager.MdiActiveDocument;
        var civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

        // The Alignment objects collected in step 2 are queried again in step 3, so all three
        // steps must run inside this one transaction.
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Etapa 1: parcelas dos Sites (exceto a propria) com seus vertices
            foreach (ObjectId siteId in civilDoc.GetSiteIds())
            {
                Autodesk.Civil.DatabaseServices.Site? site;
                try { site = tr.GetObject(siteId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Site; }
                catch { continue; }
                if (site == null) continue;

                foreach (ObjectId pid in site.GetParcelIds())
                {
                    // Skipping the lot being analysed keeps its own vertices from matching its own
                    // segments.
                    if (pid == parcelId) continue;
                    Autodesk.Civil.DatabaseServices.Parcel? parcela;
                    try { parcela = tr.GetObject(pid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Parcel; }
                    catch { continue; }
                    if (parcela == null) continue;

                    var vs = new List<(double X, double Y)>();
                    try
                    {
                        var curve = parcela.BaseCurve;
                        // Points are sampled at each whole parameter from 0 to the truncated
                        // EndParam, so EndParam 4.0 gives five samples. When the last point
                        // repeats the first, the 1 mm check below drops it.
                        for (int u = 0; u <= (int)curve.EndParam; u++)
                        {
                            var pt = curve.GetPointAtParameter(u);
                            if (!vs.Any(c => Math.Abs(c.X - pt.X) < 0.001 && Math.Abs(c.Y - pt.Y) < 0.001))
                                vs.Add((pt.X, pt.Y));
                        }
                    }
                    catch { }

                    // If reading the curve failed before any point was added, the parcel takes no
                    // part in matching.
                    if (vs.Count == 0) continue;

                    string handle = "";
                    // A failure reading the handle or name leaves an empty string instead of
                    // dropping the parcel.
                    try { handle = parcela.Handle.ToString(); } catch { }
                    string name = "";
                    try { name = parcela.Name ?? ""; } catch { }

                    // Verifica se a parcela tem o PropertySet urbano
                    bool temPsu = ParcelaTemPropertySetUrbano(tr, pid);

                    candidatasComVertices.Add((pid, handle, name, vs, temPsu));
                }
            }

            // Etapa 2: alinhamentos
            foreach (ObjectId alId in civilDoc.GetAlignmentIds())
            {
                Autodesk.Civil.DatabaseServices.Alignment? al;
                try { al = tr.GetObject(alId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment; }
                catch { continue; }
                if (al == null) continue;

                string name = "";
                try { name = al.Name ?? ""; } catch { }
                string handle = "";
                try { handle = al.Handle.ToString(); } catch { }

                // The opened object is kept, not just its id, so step 3 can call StationOffset
                // without reopening it.
                alinhamentosCandidatos.Add((name, handle, al));
            }

            // Etapa 3: correspondencia de segmentos -> confrontantes
            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = vertices[i];
                // The modulo closes the ring: with 4 vertices, i = 3 pairs vertices[3] with
                // vertices[0]. A repeated closing vertex in the input would therefore produce a
                // zero-length last segment.
                var p2 = vertices[(i + 1) % n];

                // Buscar por vertice correspondente com tolerancia de 1cm
                (ObjectId Id, string Handle, string Name,
                 List<(double X, double Y)> Vertices,
                 bool TemPropertySet)? match = null;
                foreach (var cp in candidatasComVertices)
                {
                    // Each end is tested on its own against any neighbour vertex, using a 1 cm box
                    // per axis. For example, (100.000, 50.000) matches (100.008, 49.995). The two
                    // hits need not be adjacent vertices of the neighbour.
                    bool p1Match = cp.Vertices.Any(c =>
                        Math.Abs(c.X - p1.X) < 0.01 && Math.Abs(c.Y - p1.Y) < 0.01);
                    bool p2Match = cp.Vertices.Any(c =>
                        Math.Abs(c.X - p2.X) < 0.01 && Math.Abs(c.Y - p2.Y) < 0.01);
                    if (p1Match && p2Match)
                    {
                        match = cp;
                        // The first parcel in Site and parcel enumeration order wins, and later
                        // parcels sharing both ends are ignored.
                        break;
                    }
                }

                if (match != null)
                {
                    resultado[i] = new DadosConfrontanteUrbano(
                        "parcela", match.Value.Handle, "", match.Value.Name,
                        match.Value.TemPropertySet);
                    // Skipping to the next segment ensures a parcel match is never overridden by
                    // an alignment.
                    continue;
                }

                // Fallback: alinhamento dentro do offset
                if (offsetAlinhamento > 0 && alinhamentosCandidatos.Count > 0)
                {
                    // The alignment test uses only the segment midpoint, placed at Z = 0.
                    double midX = (p1.X + p2.X) / 2.0;
                    double midY = (p1.Y + p2.Y) / 2.0;
                    var midPt = new Autodesk.AutoCAD.Geometry.Point3d(midX, midY, 0);

                    var candidatos = new List<(string Name, string Handle)>();
                    foreach (var cal in alinhamentosCandidatos)
                    {
                        var (calName, calHandle, calAl) = cal;
                        try
                        {
                            double station = 0.0;
                            double off = 0.0;
                            // The offset is signed by side, so its absolute value is compared.
                            // With offsetAlinhamento 15, an offset of -12.3 qualifies.
                            calAl.StationOffset(midX, midY, ref station, ref off);
                            if (Math.Abs(off) <= offsetAlinhamento)
                                candidatos.Add((calName, calHandle));
                        }
                        catch
                        {
                            try
                            {
                                // When StationOffset throws, the straight distance to the nearest
                                // point on the base curve, without extension, is used instead.
                                var closest = calAl.BaseCurve.GetClosestPointTo(midPt, false);
                                if (closest.DistanceTo(midPt) <= offsetAlinhamento)
                                    candidatos.Add((calName, calHandle));
                            }
                            catch { }
                        }
                    }

                    // Exactly one qualifying alignment is required. At a corner where two streets
                    // are both within the offset, the segment stays unassigned.
                    if (candidatos.Count == 1)
                    {
                        var (calName, calHandle) = candidatos[0];
                        resultado[i] = new DadosConfrontanteUrbano(
                            "alinhamento", calHandle, calName, "", false);
                    }
                }
            }

            // Nothing was modified, so committing just ends the read transaction.
            tr.Commit();
        }

        return resultado;
    }

    /// <summary>
    /// Verifica se a parcela tem o PropertySet "DADOS DO IMOVEL URBANO" anexado.
    /// </summary>
    private static bool ParcelaTemPropertySetUrbano(Transaction tr, ObjectId parcelId)
    {
        try
        {
            // The parcel is reopened through the caller's transaction as an Entity, which
            // GetPropertySets takes.
            var entity = tr.GetObject(parcelId, OpenMode.ForRead) as Entity;
            if (entity == null) return false;
            var psIds = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices
                .GetPropertySets(entity);
            foreach (ObjectId psId in psIds)
            {
                // Invalid or erased property-set ids are skipped before any attempt to open them.
                if (!psId.IsValid || psId.IsErased) continue;
                var ps = tr.GetObject(psId, OpenMode.ForRead)
                    as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
                if (ps == null) continue;
                // The definition name is trimmed and compared case-insensitively. A null name
                // becomes empty and never matches.
                if (string.Equals(ps.PropertySetDefinitionName?.Trim() ?? "",
                                  "DADOS DO IMOVEL URBANO",
                                  StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch { }
        // Any exception while reading property data counts as having no urban set, so the
        // neighbour is reported as non-urban.
        return false;
    }

    /// <summary>
    /// Lista parcelas do drawing que estão dentro de sites (quadras) com seus dados.
    /// </summary>
    public static List<(ObjectId Id, string Handle, string SiteName, string Name)> ListarParcelasComSite()
        // Unlike the segment reader, no parcel is excluded here. Order follows the Sites, then the
        // parcels within each Site; parcels that fail to open are left out, while handle or name
        // failures only produce empty strings (CivilReader's listing, without the style).
        => CivilReader.ListarParcelasPorSite().Select(p => (p.prId, p.handle, p.siteName, p.parcelName)).ToList();

    /// <summary>
    /// Tipo is either "parcela" or "alinhamento". Parcel results fill DwgHandle, ParcelName and the
    /// flag, leaving NomeAlinhamento empty. Alignment results fill DwgHandle and NomeAlinhamento,
    /// leave ParcelName empty and set the flag to false.
    /// </summary>
    public record DadosConfrontanteUrbano(
        string Tipo,
        string DwgHandle,
        string NomeAlinhamento,
        string ParcelName,
        bool TemPropertySetUrbano);  // true se a parcela vizinha é urbana (tem o PropertySet urbano)
}
