/*
 * Builds a case-insensitive index of the drawing's CogoPoints keyed by point name, then classifies
 * each incoming vertex against it as create, reuse or conflict by comparing E, N and Z to within
 * one millimetre. The map has to be loaded inside an open transaction before any check runs. After
 * creating a point, the caller has to register it so that later vertices in the same pass find it.
 * The caller collects the conflicts and turns them into one report text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace TopoSuite.Services;

/// <summary>
/// Resolve reaproveitamento/conflito de CogoPoints entre um job de importação
/// e o desenho Civil 3D já aberto. Regra do produto: código (nome do ponto no .pdt)
/// seguido de coordenadas (E, N, Z) idênticas dentro de <see cref="TOL_COORDENADA"/>
/// → reusa o CogoPoint existente; código seguido de coordenada diferente → CONFLITO
/// (nada é criado nem reusado), para o usuário conferir o .pdt e decidir.
/// Criar sempre um ponto “igual” ao anterior polui o desenho — é o que isso evita.
/// Índice por código via <c>CivilDocument.CogoPoints</c> (enumerável) + leitura
/// das propriedades Easting/Northing/Elevation de cada candidata.
/// </summary>
public static class CogoPointDedupService
{
    /// <summary>
    /// Tolerância para tratar duas coordenadas como o mesmo CogoPoint (m).
    /// </summary>
    public const double TOL_COORDENADA = 0.001;

    /// <summary>
    /// Holds copies of the coordinates read at load time, so later edits to the drawing are not
    /// reflected in the map.
    /// </summary>
    public record CogoPointExistente(ObjectId Id, uint PointNumber, double E, double N, double Z);
    public record ConflitoVertice(string Codigo,
                                  double ExistenteE, double ExistenteN, double ExistenteZ,
                                  double NovoE, double NovoN, double NovoZ);
    /// <summary>
    /// Existente is set only for Reusar and Conflito only for Conflito; both are null for Criar.
    /// </summary>
    public record CheckResult(Acao Acao, CogoPointExistente? Existente, ConflitoVertice? Conflito);

    public enum Acao
    {
        /// <summary>Código inédito no desenho — criar um novo CogoPoint.</summary>
        Criar,
        /// <summary>Código já existe com coordenadas idênticas dentro de
        /// <see cref="TOL_COORDENADA"/> — reusar, não criar ponto novo.</summary>
        Reusar,
        /// <summary>Código já existe com coordenadas diferentes — NÃO criar nem
        /// reusar; deixar o usuário resolver o conflito (geralmente renomear o
        /// código no .pdt ou conferir o levantamento).</summary>
        Conflito,
    }

    /// <summary>Indexa os CogoPoints existentes do documento Civil 3D por código (PointName).</summary>
    public static Dictionary<string, CogoPointExistente> CarregarMapa(CivilDocument civilDoc, Transaction tr)
    {
        // OrdinalIgnoreCase makes "P1" and "p1" the same code, both here and in the lookups done
        // by Checar.
        var mapa = new Dictionary<string, CogoPointExistente>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in civilDoc.CogoPoints)
        {
            if (!id.IsValid || id.IsErased) continue;
            // Any exception while reading a point drops it from the index, so its code will later
            // be treated as new.
            try
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not CogoPoint cp) continue;
                if (cp.PointName is null) continue;
                // If several points share a name, the first one enumerated wins and the others are
                // ignored, so checks compare only against that first point.
                if (mapa.ContainsKey(cp.PointName)) continue;
                mapa[cp.PointName] = new CogoPointExistente(id, cp.PointNumber, cp.Easting, cp.Northing, cp.Elevation);
            }
            catch
            {
                // CogoPoint corrompido/inacessível -> ignorado.
            }
        }
        return mapa;
    }

    /// <summary>Decide se <paramref name="codigo"/> cria um ponto novo, reusa o existente ou é conflito.</summary>
    public static CheckResult Checar(
        Dictionary<string, CogoPointExistente> mapa,
        string codigo, double E, double N, double Z)
    {
        // A blank code always yields Criar and is never deduplicated; an unknown code also yields
        // Criar.
        if (string.IsNullOrWhiteSpace(codigo) || !mapa.TryGetValue(codigo, out var existente))
            return new CheckResult(Acao.Criar, null, null);

        // Each axis is tested on its own with a strict less-than. Existing E=100.0000 against new
        // E=100.0008 differs by 0.0008 and matches, while 100.0012 differs by 0.0012 and becomes a
        // conflict even if N and Z agree.
        if (Math.Abs(existente.E - E) < TOL_COORDENADA
            && Math.Abs(existente.N - N) < TOL_COORDENADA
            && Math.Abs(existente.Z - Z) < TOL_COORDENADA)
        {
            return new CheckResult(Acao.Reusar, existente, null);
        }

        // Both coordinate sets are kept so the report can show them side by side; Existente stays
        // null.
        var conflito = new ConflitoVertice(codigo,
            existente.E, existente.N, existente.Z,
            E, N, Z);
        return new CheckResult(Acao.Conflito, null, conflito);
    }

    /// <summary>
    /// Registra um CogoPoint recém-criado no mapa, para os próximos vértices da mesma
    /// passada verem o novo ponto (e não marcar o mesmo código como conflito/criar
    /// em duplicidade na mesma execução).
    /// </summary>
    public static void RegistrarCriado(Dictionary<string, CogoPointExistente> mapa,
                                       string codigo, ObjectId id, uint pointNumber,
                                       double E, double N, double Z)
    {
        // Blank codes are not registered, which matches Checar always sending them to Criar.
        if (string.IsNullOrWhiteSpace(codigo)) return;
        // The indexer overwrites any entry already stored for this code, unlike CarregarMapa,
        // which keeps the first one.
        mapa[codigo] = new CogoPointExistente(id, pointNumber, E, N, Z);
    }

    /// <summary>
    /// Monta um relatório textual dos vértices que entraram em conflito, pronto para
    /// exibir numa única <c>MessageBox</c> ao final do import.
    /// </summary>
    public static string FormatarConflitos(IReadOnlyList<ConflitoVertice> conflitos)
    {
        // An empty list returns an empty string, which the caller can use to skip the message
        // entirely.
        if (conflitos.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine($"{conflitos.Count} vértice(s) com código já existente no desenho, mas com coordenadas divergentes (> 1 mm). Esses vértices NÃO foram criados nem reusados:");
        sb.AppendLine();
        foreach (var c in conflitos)
        {
            // Deltas are new minus existing, so positive values mean the new vertex lies east,
            // north or higher. F4 shows tenths of a millimetre, so a 1.2 mm shift prints as
            // dE=0.0012.
            var dE = c.NovoE - c.ExistenteE;
            var dN = c.NovoN - c.ExistenteN;
            var dZ = c.NovoZ - c.ExistenteZ;
            sb.AppendLine($"• {c.Codigo}");
            sb.AppendLine($"    Existente: E={c.ExistenteE:F3}  N={c.ExistenteN:F3}  Z={c.ExistenteZ:F3}");
            sb.AppendLine($"    Novo:      E={c.NovoE:F3}  N={c.NovoN:F3}  Z={c.NovoZ:F3}");
            sb.AppendLine($"    Δ:         dE={dE:F4}  dN={dN:F4}  dZ={dZ:F4}");
        }
        return sb.ToString();
    }
}
