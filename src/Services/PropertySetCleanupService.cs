/*
 * Strips named property data sets from Civil 3D parcels and COGO points in the active drawing, can
 * erase their definitions, and returns counts of what changed. Two public entry points choose the
 * target name lists and call one shared routine. That routine locks the document and does all work
 * in a single transaction: parcels of every site first, then COGO points, then definitions. A
 * per-entity helper gathers matching set ids before erasing any, and a second helper erases one
 * definition by name. Objects that cannot be opened or erased are skipped, so the counts reflect
 * only successful erasures.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace TopoSuite.Services
{
    /// <summary>
    /// Limpeza de property sets específicos de urbanos (Site) e rurais (Parcel)
    /// no DWG ativo.
    /// </summary>
    public static class PropertySetCleanupService
    {
        // Lista de property sets a desanexar nos objetos urbanos (Site/Parcel)
        private static readonly string[] GruposUrbanos =
        {
            "DADOS DO IMOVEL URBANO",
            "PROPRIETÁRIO_PF_URBANO",
            "PROPRIETÁRIO_PJ_URBANO",
        };

        // Lista de property sets a desanexar nos objetos rurais (Parcel + CogoPoint)
        private static readonly string[] GruposRuraisParcela =
        {
            "DADOS DO IMOVEL",
            "PROPRIETÁRIO_PF",
            "PROPRIETÁRIO_PJ",
        };

        /// <summary>
        /// Only the rural path uses this list; the urban path passes an empty array, so COGO points
        /// are never touched there.
        /// </summary>
        private static readonly string[] GruposRuraisCogo =
        {
            "SIGEF",
        };

        /// <summary>
        /// Parcels are matched against the three urban names and no COGO names. Only the parcel
        /// step runs, plus removal of those three definitions if requested.
        /// </summary>
        public static ResultadoLimpeza LimparUrbanos(bool removerDefinicoes) =>
            Limpar(GruposUrbanos, Array.Empty<string>(), removerDefinicoes);

        public static ResultadoLimpeza LimparRurais(bool removerDefinicoes) =>
            Limpar(GruposRuraisParcela, GruposRuraisCogo, removerDefinicoes);

        /// <summary>
        /// Names from both lists are matched ignoring case. An entity adds one to its count when at
        /// least one of its sets was erased, however many matched.
        /// </summary>
        private static ResultadoLimpeza Limpar(string[] gruposParcela, string[] gruposCogo,
                                               bool removerDefinicoes)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var cdoc = CivilApplication.ActiveDocument;
            var db = doc.Database;

            int parcelasAfetadas = 0, cogoAfetados = 0, definicoesRemovidas = 0;

            // The lock is taken because the work changes the active document's database. Disposing
            // the transaction without reaching Commit discards every change made so far.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The sets also collapse duplicate names within a list, so step 3 tries each
                    // definition name only once.
                    var grupsParcelaSet = new HashSet<string>(gruposParcela, StringComparer.OrdinalIgnoreCase);
                    var grupsCogoSet    = new HashSet<string>(gruposCogo,    StringComparer.OrdinalIgnoreCase);

                    // 1) Desanexar nas Parcelas (urbanos — Site/Parcels; rurais — Parcels)
                    if (grupsParcelaSet.Count > 0)
                    {
                        foreach (ObjectId siteId in cdoc.GetSiteIds())
                        {
                            Site? site;
                            try { site = tr.GetObject(siteId, OpenMode.ForRead) as Site; }
                            catch { continue; }
                            if (site == null) continue;

                            foreach (ObjectId pid in site.GetParcelIds())
                            {
                                Entity? pEnt;
                                try { pEnt = tr.GetObject(pid, OpenMode.ForWrite) as Entity; }
                                catch { continue; }
                                if (pEnt == null) continue;

                                // Example: on the rural path, a parcel carrying DADOS DO IMOVEL
                                // and PROPRIETÁRIO_PF has both sets erased, but parcelasAfetadas
                                // grows by one.
                                if (DesanexarGrupos(tr, pEnt, grupsParcelaSet))
                                    parcelasAfetadas++;
                            }
                        }
                    }

                    // 2) Desanexar nos CogoPoints (rurais)
                    if (grupsCogoSet.Count > 0)
                    {
                        foreach (ObjectId oid in cdoc.CogoPoints)
                        {
                            // Stale ids are skipped before any attempt to open them.
                            if (!oid.IsValid || oid.IsErased) continue;
                            Entity? ent;
                            try { ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity; }
                            catch { continue; }
                            if (ent == null) continue;

                            if (DesanexarGrupos(tr, ent, grupsCogoSet))
                                cogoAfetados++;
                        }
                    }

                    // 3) Remover definições (opcional)
                    if (removerDefinicoes)
                    {
                        // Definitions are erased only after steps 1 and 2 have detached the sets,
                        // all within the same transaction. The count rises only for names actually
                        // found and erased.
                        var dictPSD = new DictionaryPropertySetDefinitions(db);
                        foreach (var nomeGrupo in grupsParcelaSet)
                            if (TentarRemoverDefinicao(tr, dictPSD, nomeGrupo))
                                definicoesRemovidas++;
                        foreach (var nomeGrupo in grupsCogoSet)
                            if (TentarRemoverDefinicao(tr, dictPSD, nomeGrupo))
                                definicoesRemovidas++;
                    }

                    // Commit is the single point where detached sets and erased definitions become
                    // permanent.
                    tr.Commit();
                    return new ResultadoLimpeza(parcelasAfetadas, cogoAfetados, definicoesRemovidas);
                }
            }
        }

        /// <summary>Desanexa os grupos alvo (por nome de definição) de uma entidade.
        /// Verifica cada grupo ANTES de chamar Erase.</summary>
        private static bool DesanexarGrupos(Transaction tr, Entity ent, HashSet<string> alvos)
        {
            ObjectIdCollection pss;
            // If the entity's property sets cannot be read, the entity is treated as unchanged.
            try { pss = PropertyDataServices.GetPropertySets(ent); }
            catch { return false; }

            // Coleta primeiro os IDs para evitar enumeração + erase simultâneos
            var paraRemover = new List<ObjectId>();
            foreach (ObjectId psId in pss)
            {
                if (!psId.IsValid || psId.IsErased) continue;

                try
                {
                    var ps = tr.GetObject(psId, OpenMode.ForRead) as PropertySet;
                    if (ps == null) continue;

                    // The definition name is trimmed before lookup, so a name stored with
                    // surrounding spaces still matches a target, and a null name cannot throw
                    // here.
                    string nomeDefinicao = ps.PropertySetDefinitionName?.Trim() ?? "";
                    if (alvos.Contains(nomeDefinicao))
                        paraRemover.Add(psId);
                }
                catch { /* grupo inesperado — skip */ }
            }

            bool removeu = false;
            foreach (var psId in paraRemover)
            {
                try
                {
                    // A set is opened for write only here, so sets that do not match are only ever
                    // opened for read.
                    var ps = tr.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                    if (ps == null) continue;
                    ps.Erase();
                    removeu = true;
                }
                catch { /* falha ao remover — skip */ }
            }
            // True means at least one erase succeeded, even if other matching sets failed to open
            // or erase.
            return removeu;
        }

        /// <summary>Tenta remover a definição do dicionário de property sets.
        /// Retorna false se não existe, se o id é inválido ou apagado, ou se a remoção falha.</summary>
        private static bool TentarRemoverDefinicao(Transaction tr,
                                                    DictionaryPropertySetDefinitions dictPSD,
                                                    string nomeGrupo)
        {
            ObjectId psdId;
            try { psdId = dictPSD.GetAt(nomeGrupo); }
            catch { return false; }

            if (!psdId.IsValid || psdId.IsErased) return false;

            try
            {
                var psd = tr.GetObject(psdId, OpenMode.ForWrite) as PropertySetDefinition;
                if (psd == null) return false;
                psd.Erase();
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Counts of parcels changed, COGO points changed and definitions erased in one run; all are
    /// zero when nothing matched.
    /// </summary>
    public record ResultadoLimpeza(int ParcelasAfetadas, int CogoPointsAfetados, int DefinicoesRemovidas);
}
