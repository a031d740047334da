/*
 * Reads a parcel's corner points from the drawing and builds one vertex per point. Each vertex
 * gets precision data matched by rounded coordinates, plus a boundary type and neighbour looked up
 * by its index, and is linked to neighbours stored in the database by drawing handle. Before the
 * list is built, stored property fields are reconciled with the PSet data, and the user is asked
 * only when a real conflict exists. Most reads are wrapped so that a failure leaves that lookup
 * empty while the vertices are still produced. Last, the parcel handle is saved and, on request,
 * the stored vertices are replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopoSuite.Models;

namespace TopoSuite.Services;

public static class CarregarVerticesService
{
    /// <summary>
    /// CanceladoNoConflictResolution is true only when the conflict dialog was left unconfirmed; in
    /// that case Vertices is empty and ResumoDeteccao is null.
    /// </summary>
    public sealed record Resultado(
        List<VerticeGleba> Vertices,
        ConfrontanteSigefService.ResumoDeteccao? ResumoDeteccao,
        bool CanceladoNoConflictResolution);

    public static Resultado Executar(
        Gleba gleba,
        Autodesk.AutoCAD.DatabaseServices.ObjectId parcelId,
        string parcelHandle,
        string parcelName,
        PluginSettings settings,
        bool salvarVerticesNoBanco = false)
    {
        var vertices = new List<VerticeGleba>();

        var rawVertices = CivilReader.LerVerticesParcel(parcelId);
        // An empty parcel returns at once, so no conflict check, detection or database write
        // happens.
        if (rawVertices.Count == 0)
            return new Resultado(vertices, null, false);

        var list = rawVertices;

        var sigefProps = new Dictionary<(long,long), (double SigmaE, double SigmaN, double SigmaH, string Metodo, double Altitude)>();
        // If reading fails, the dictionary stays empty and no vertex receives sigma or method
        // values.
        try { sigefProps = CivilReader.LerPropriedadesSIGEFPorVertice(parcelId); }
        catch { }

        var tipoPorSeg = new Dictionary<int, string>();
        try
        {
            // The result is keyed by vertex index, so entry i applies to the vertex at position i
            // in the list.
            tipoPorSeg = CivilReader.LerTipoLimitePorSegmento(
                list.Select(v => (v.Este, v.Norte)).ToList());
        }
        catch { }

        var confPorSeg = new Dictionary<int, DadosConfrontante>();
        try
        {
            var pontos = list.Select(v => (v.Este, v.Norte)).ToList();
            confPorSeg = CivilReader.LerConfrontantesPorSegmento(parcelId, pontos);
        }
        catch { }

        try
        {
            // Any exception in this block is logged, and vertex building continues with whatever
            // was already imported.
            var analise = ConflictResolutionService.Analisar(gleba.ImovelId, gleba.Id, parcelId);
            if (analise != null && analise.Divergencias.Count > 0)
            {
                // With no real conflict, every PSet field is imported, and an owner is added when
                // at least one PSet owner has a non-blank name.
                if (!analise.TemConflitoReal)
                {
                    ConflictResolutionService.ImportarCamposDoPSet(gleba.ImovelId, gleba.Id, analise);
                    if (analise.ProprietariosDoPSet?.Any(p => !string.IsNullOrWhiteSpace(p.Nome)) == true)
                    {
                        ConflictResolutionService.ResolverProprietarioDoPSet(
                            gleba.ImovelId, gleba.Id, analise,
                            ConflictResolutionService.ResolucaoProprietario.Adicionar);
                    }
                }
                else
                {
                    // With a real conflict, empty fields are filled first, and the current
                    // responsible owner is shown in the dialog for comparison.
                    ConflictResolutionService.ImportarSomenteCamposVaziosDoPSet(gleba.ImovelId, gleba.Id, analise);
                    var proprietarioExistente = DatabaseService.ListarProprietarios(gleba.ImovelId)
                        .FirstOrDefault(p => p.Responsavel);

                    var crWindow = new Views.Sigef.ConflictResolutionWindow(
                        analise.Divergencias,
                        analise.ProprietarioNovoNoPSet,
                        proprietarioExistente);
                    // ShowDialog returns a nullable bool, so both a cancel and a plain close abort
                    // the run here.
                    if (crWindow.ShowDialog() != true)
                        return new Resultado(vertices, null, true);

                    if (crWindow.Resultado == ConflictResolutionService.ResolucaoConflito.ImportarPSet)
                        ConflictResolutionService.ImportarCamposDoPSet(gleba.ImovelId, gleba.Id, analise);

                    if (analise.ProprietarioNovoNoPSet != null)
                        ConflictResolutionService.ResolverProprietarioDoPSet(
                            gleba.ImovelId, gleba.Id, analise, crWindow.ResolucaoProp);
                }
            }
        }
        catch (Exception exCR)
        {
            PluginLogger.Erro("ConflictResolution falhou", exCR);
        }

        ConfrontanteSigefService.ResumoDeteccao? resumoDeteccao = null;
        try
        {
            var pontos = list.Select(v => (v.Este, v.Norte)).ToList();
            // Detection runs before the neighbour map below is built, so the map reflects what is
            // stored at that point.
            resumoDeteccao = ConfrontanteSigefService.DetectarEPopular(gleba.ImovelId, parcelId, pontos);
        }
        catch { }

        // Handles match case-insensitively, and when two neighbours share a handle, the later one
        // wins.
        var confMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var c in DatabaseService.ListarConfrontantes(gleba.ImovelId))
                if (!string.IsNullOrWhiteSpace(c.DwgHandle))
                    confMap[c.DwgHandle!] = c.Id;
        }
        catch { }

        for (int i = 0; i < list.Count; i++)
        {
            var src = list[i];
            var v = new VerticeGleba
            {
                GlebaId = gleba.Id,
                Ordem = i,
                Codigo = src.Codigo,
                Este = src.Este,
                Norte = src.Norte,
                Altitude = src.Altitude,
                Latitude = src.Latitude,
                Longitude = src.Longitude
            };

            // Coordinates are scaled to thousandths and rounded to form the lookup key. For
            // example, Este 512345.67849 becomes 512345678.49 and rounds to 512345678.
            long keyE = (long)Math.Round(src.Este * 1000.0);
            long keyN = (long)Math.Round(src.Norte * 1000.0);
            if (sigefProps.TryGetValue((keyE, keyN), out var sigef))
            {
                v.SigmaE = sigef.SigmaE;
                v.SigmaN = sigef.SigmaN;
                v.SigmaH = sigef.SigmaH;
                v.Metodo = sigef.Metodo;
                // A zero altitude is treated as absent, so the altitude read from the drawing is
                // kept.
                if (sigef.Altitude != 0) v.Altitude = sigef.Altitude;
            }

            if (tipoPorSeg.TryGetValue(i, out var tipo))
                v.TipoLimite = tipo;

            if (confPorSeg.TryGetValue(i, out var conf))
            {
                v.CnsConf = conf.Cns;
                v.MatriculaConf = conf.Matricula;
                v.DescritivoConf = CivilReader.FormatarDescritivo(conf, settings.DescritivoTemplate);
                // The stored neighbour id is set only when the segment's handle appears in the
                // map.
                if (!string.IsNullOrWhiteSpace(conf.DwgHandle) && confMap.TryGetValue(conf.DwgHandle!, out var cid))
                    v.ConfrontanteId = cid;
            }

            vertices.Add(v);
        }

        // The handle is saved even when vertices are not stored, and a failure here is ignored.
        gleba.DwgHandle = parcelHandle;
        try { DatabaseService.SalvarGleba(gleba); }
        catch { }

        if (salvarVerticesNoBanco)
        {
            try
            {
                // Deleting before inserting makes repeated loads replace the stored vertices
                // rather than add to them.
                DatabaseService.DeletarVerticesGleba(gleba.Id);
                foreach (var v in vertices)
                    DatabaseService.SalvarVerticeGleba(v);
            }
            catch (Exception exVerts) { PluginLogger.Erro("Falha ao salvar vértices no banco", exVerts); }
        }

        return new Resultado(vertices, resumoDeteccao, false);
    }
}
