/*
 * Fills in lot addresses by taking the midpoint of each lot's FRENTE segments and measuring its
 * lateral distance to every alignment in the active Civil 3D document. The names of alignments
 * within the tolerance are merged into the template. All alignments are opened read-only once,
 * inside one document lock and transaction, and reused for every lot. Segments come from
 * DatabaseService.ListarSegmentosLoteUrbano, and each resolved lot is written back through
 * DatabaseService.SalvarImovelUrbano. Lots lacking data or nearby alignments are collected as
 * pending items with a reason and returned with the processed and updated counts.
 */
using Autodesk.Aec.DatabaseServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Microsoft.Data.Sqlite;

namespace TopoSuite.Services;

public static class DetectorEnderecoService
{
    /// <summary>
    /// Detecta o endereço de cada imóvel comparando o vértice central do segmento FRENTE
    /// com os alinhamentos do DWG. Usa offset lateral do alinhamento (distância em metros
    /// entre o ponto da frente e o eixo do alinhamento).
    /// </summary>
    /// <param name="imoveis">Imóveis do projeto.</param>
    /// <param name="sobrescrever">Se true, sobrescreve o endereço de imóveis que já têm.</param>
    /// <param name="offsetAlinhamento">
    /// Distância máxima (m) entre o vértice FRENTE e o eixo do alinhamento para considerá-lo
    /// dono do lote.
    /// </param>
    /// <param name="template">Template com placeholders {rua}, {quadra}, {lote}.</param>
    public static ResultadoEndereco Detectar(
        IEnumerable<Models.ImovelUrbano> imoveis,
        bool sobrescrever,
        double offsetAlinhamento,
        string template)
    {
        var doc = CoreApp.DocumentManager.MdiActiveDocument;
        var civilDoc = CivilApplication.ActiveDocument;
        var db = doc.Database;
        int processados = 0;
        int atualizados = 0;
        var pendencias = new List<PendenciaEndereco>();

        // The transaction stays open for the whole loop because the alignments opened through it
        // are only usable until it is disposed.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Carregar todos os alinhamentos do site
            var alinhamentos = new List<Alignment>();
            foreach (ObjectId alId in civilDoc.GetAlignmentIds())
            {
                Alignment? al;
                // Ids that fail to open or are not an Alignment are skipped silently.
                try { al = tr.GetObject(alId, OpenMode.ForRead) as Alignment; }
                catch { continue; }
                if (al != null) alinhamentos.Add(al);
            }

            // With no alignments, every lot is reported as pending, including lots that already
            // have an address, and both counts are returned as zero.
            if (alinhamentos.Count == 0)
            {
                // Sem alinhamentos no DWG — todos os imóveis ficam em pendência
                foreach (var imovel in imoveis)
                    pendencias.Add(new(imovel.Id, imovel.DisplayNome,
                        "Nenhum alinhamento encontrado no DWG."));
                tr.Commit();
                return new ResultadoEndereco(0, 0, pendencias);
            }

            foreach (var imovel in imoveis)
            {
                // Counted before the skip check, so TotalProcessados includes lots left untouched
                // because they already had an address.
                processados++;
                // A whitespace-only address counts as empty, so such lots are always refilled.
                if (!sobrescrever && !string.IsNullOrWhiteSpace(imovel.Endereco))
                    continue;

                // Usa o segmento FRENTE (não a linha de frente geométrica, que pode ser
                // um planimétrico de espera que não pertence ao lote).
                var segmentos = DatabaseService.ListarSegmentosLoteUrbano(imovel.Id);
                if (segmentos.Count == 0)
                {
                    pendencias.Add(new(imovel.Id, imovel.DisplayNome,
                        "Sem vértices lidos — não é possível detectar a frente."));
                    continue;
                }

                // The match is exact and case-sensitive, and a lot may have several FRENTE
                // segments, each tested from its own midpoint.
                var frente = segmentos.Where(s => s.Tipo == "FRENTE").ToList();
                if (frente.Count == 0)
                {
                    pendencias.Add(new(imovel.Id, imovel.DisplayNome,
                        "Sem segmento FRENTE atribuído — execute 'Preencher lados' primeiro."));
                    continue;
                }

                // Ponto de comparação = ponto central do segmento FRENTE.
                // Coleta todos os alinhamentos com offset dentro de offsetAlinhamento; com mais
                // de um, o endereço recebe todos concatenados (rua1 / rua2).
                var nomesRuas = new List<string>();
                foreach (var seg in frente)
                {
                    // A segment from (100, 200) to (110, 220) is tested at (105, 210).
                    double pontoEste  = (seg.EsteInicio  + seg.EsteFim)  / 2.0;
                    double pontoNorte = (seg.NorteInicio + seg.NorteFim) / 2.0;

                    foreach (var al in alinhamentos)
                    {
                        double dist = DistanciaAlinhamento(al, pontoEste, pontoNorte);
                        // A distance equal to the tolerance is accepted, while the double.MaxValue
                        // returned on failure always exceeds it.
                        if (dist > offsetAlinhamento) continue;
                        string nomeAl = "";
                        // Names that cannot be read become empty, and empty or repeated names are
                        // ignored, so the list keeps first-seen order.
                        try { nomeAl = ((Autodesk.Civil.DatabaseServices.Entity)al).Name ?? ""; } catch { /* sem nome */ }
                        if (!string.IsNullOrWhiteSpace(nomeAl) && !nomesRuas.Contains(nomeAl))
                            nomesRuas.Add(nomeAl);
                    }
                }

                if (nomesRuas.Count == 0)
                {
                    pendencias.Add(new(imovel.Id, imovel.DisplayNome,
                        $"Nenhum alinhamento dentro de {offsetAlinhamento:F1}m da frente."));
                }
                else
                {
                    // For example, names "Rua A" and "Rua B", template "{rua}, Q{quadra} L{lote}",
                    // SiteName "3" and NomeParcela "12" give "Rua A / Rua B, Q3 L12".
                    string ruasStr = string.Join(" / ", nomesRuas);
                    string quadra  = imovel.SiteName ?? "";
                    string lote    = imovel.NomeParcela ?? "";

                    string novoEndereco = template
                        .Replace("{rua}",    ruasStr)
                        .Replace("{quadra}", quadra)
                        .Replace("{lote}",   lote);

                    // Null quadra or lote values become empty text, and Trim removes the edge
                    // spaces this can leave.
                    imovel.Endereco = novoEndereco.Trim();
                    DatabaseService.SalvarImovelUrbano(imovel);
                    atualizados++;
                }
            }

            // Only read-only opens happen here, so the commit changes nothing in the drawing.
            tr.Commit();
        }

        return new ResultadoEndereco(processados, atualizados, pendencias);
    }

    /// <summary>
    /// Returns the absolute StationOffset offset. If that throws, it falls back to the distance to
    /// the closest point of the base curve without extension. If that fails too, it returns
    /// double.MaxValue so the alignment is treated as out of range.
    /// </summary>
    private static double DistanciaAlinhamento(Alignment al, double e, double n)
    {
        double station = 0, offset = 0;
        try
        {
            al.StationOffset(e, n, ref station, ref offset);
            return Math.Abs(offset);
        }
        catch
        {
            // Fallback: distância entre o vértice e o ponto mais próximo da centerline
            try
            {
                var curve  = ((Autodesk.Aec.DatabaseServices.Entity)al).BaseCurve;
                var pto    = new Point3d(e, n, 0);
                var closest = curve.GetClosestPointTo(pto, false);
                return closest.DistanceTo(pto);
            }
            catch { return double.MaxValue; }
        }
    }

    /// <summary>
    /// Pendencias holds the skipped lots in processing order, while lots skipped for an existing
    /// address appear in neither list.
    /// </summary>
    public record ResultadoEndereco(
        int TotalProcessados,
        int EnderecosAtualizados,
        List<PendenciaEndereco> Pendencias);

    public record PendenciaEndereco(
        int ImovelUrbanoId,
        string NomeExibicao,
        string Motivo);
}
