/*
 * Imports survey points from a delimited text file into the active Civil 3D drawing in three
 * stages: parse every line into PontoImport records, create or reuse CogoPoints in short batched
 * transactions, then attach and fill the SIGEF property set and build a point group. Importar
 * reads the file and passes the valid records to ImportarPontos. ImportarPontos can also be called
 * directly with an in-memory list. The deduplication map is loaded once and then updated as points
 * are created, so later lines in the same file are checked against points created from earlier
 * lines. Point numbers tie the creation stage to the metadata stage, and the group stage uses both
 * created and reused numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Acap = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using CogoPoint = Autodesk.Civil.DatabaseServices.CogoPoint;
using Exception = System.Exception;
namespace TopoSuite.Services
{
    /// <summary>
    /// Importa pontos de um arquivo CSV/TXT para o projeto Civil 3D atual.
    /// Formato esperado: Nome;Este;Norte;Cota;Descrição (separador configurável).
    /// Cria CogoPoints na camada _C-POINT-PADRÃO (sem estilo, DWG do template define).
    /// Aplica automaticamente o property set SIGEF e cria PointGroup.
    /// </summary>
    public static class PontosImportService
    {
        /// <summary>
        /// One parsed line. Sigmas and Z are 0 when their column is absent or blank. Metodo is null
        /// when blank, so an empty method is never written to the property set.
        /// </summary>
        public record PontoImport(string Name, double E, double N, double Z, double SigE, double SigN, double SigZ, string Desc, string? Metodo = null);
        /// <summary>
        /// OrdemColunas maps position to meaning: the key at index i names the field found in split
        /// column i. Keys missing from the array leave their fields absent. SeparadorDecimal only
        /// chooses the parsing culture: ',' uses pt-BR and anything else uses the invariant
        /// culture.
        /// </summary>
        public record ImportConfig(char Separador, char SeparadorDecimal, string[] OrdemColunas, bool PularPrimeiraLinha);

        // Chaves de coluna reconhecidas pela UI de mapeamento — NÃO traduzir,
        // são a interface pública entre o seletor de formato e o parser.
        public const string ColNome = "Nome";
        public const string ColEste = "Este";
        public const string ColNorte = "Norte";
        public const string ColCota = "Cota";
        public const string ColDescricao = "Descricao";
        public const string ColSigmaE = "SigmaE";
        public const string ColSigmaN = "SigmaN";
        public const string ColSigmaZ = "SigmaZ";
        public const string ColMetodo = "Metodo";
        /// <summary>
        /// Placing Ignorar at a position in OrdemColunas keeps that column's index occupied so the
        /// following columns line up, and no field ever reads it.
        /// </summary>
        public const string ColIgnorar = "Ignorar";

        /// <summary>
        /// Importa pontos do arquivo. Retorna (criados, reutilizados, ignorados, conflitos).
        /// </summary>
        public static (int criados, int reutilizados, int ignorados, List<CogoPointDedupService.ConflitoVertice> conflitos) Importar(string filePath, ImportConfig cfg)
        {
            // Checked before any file access so a blank path fails with a clear argument error
            // instead of an IO exception.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Caminho do arquivo vazio.", nameof(filePath));
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));

            var listaPontos = new List<PontoImport>();
            int totalLinhasInvalidas = 0;

            // ReadLines streams lazily, so Skip(1) drops only the header line without loading the
            // whole file first.
            IEnumerable<string> linhas = File.ReadLines(filePath);
            if (cfg.PularPrimeiraLinha) linhas = linhas.Skip(1);

            foreach (var linha in linhas)
            {
                // Blank lines are skipped silently and, unlike unparsable lines, are not added to
                // the ignored count.
                if (string.IsNullOrWhiteSpace(linha)) continue;
                var ponto = ParseLinha(linha, cfg);
                if (ponto == null)
                {
                    totalLinhasInvalidas++;
                    continue;
                }
                listaPontos.Add(ponto);
            }

            // An empty result throws here instead of returning zeros. A file that holds only a
            // header or only bad lines therefore never locks the document or touches the drawing.
            if (listaPontos.Count == 0)
                throw new InvalidOperationException("Nenhum ponto válido encontrado no arquivo.");

            // The file name without extension becomes the point group name. For example,
            // C:\obra\Levantamento.csv gives a group called "Levantamento", made unique later if
            // that name exists.
            var result = ImportarPontos(listaPontos, Path.GetFileNameWithoutExtension(filePath));
            // Lines rejected by the parser are added to the points skipped during creation, so the
            // caller sees a single ignored total.
            return (result.criados, result.reutilizados, result.ignorados + totalLinhasInvalidas, result.conflitos);
        }

        /// <summary>
        /// Returns null for any rejected line and reports the reason through PluginLogger.Erro.
        /// Only the name and a parsable Este/Norte are mandatory. For example, with separator ';',
        /// decimal ',' and order Nome,Este,Norte,Cota, the line "P1;500000,12;7500000,5;10,3" gives
        /// E=500000.12, N=7500000.5, Z=10.3.
        /// </summary>
        internal static PontoImport? ParseLinha(string linha, ImportConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(linha)) return null;
            var partes = linha.Split(cfg.Separador);
            var culture = cfg.SeparadorDecimal == ','
                ? new System.Globalization.CultureInfo("pt-BR")
                : System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                // Looks up the column position by key each call. Lines with fewer parts than
                // OrdemColunas expects yield empty strings rather than index errors.
                string campo(string chave)
                {
                    int i = Array.IndexOf(cfg.OrdemColunas, chave);
                    return (i >= 0 && i < partes.Length) ? partes[i].Trim() : string.Empty;
                }
                // Returns true with valor 0 when the column is unmapped, beyond the end of the
                // line, or blank. Only a present, non-blank value that fails to parse returns
                // false.
                bool tryDouble(string chave, out double valor)
                {
                    valor = 0;
                    int i = Array.IndexOf(cfg.OrdemColunas, chave);
                    if (i < 0 || i >= partes.Length) return true; // campo opcional ausente
                    string s = partes[i].Trim();
                    if (string.IsNullOrWhiteSpace(s)) return true; // vazio tratado como ausente
                    return double.TryParse(s, System.Globalization.NumberStyles.Float, culture, out valor);
                }

                string name = campo(ColNome);
                if (string.IsNullOrWhiteSpace(name))
                {
                    PluginLogger.Erro($"PontosImport: nome ausente na linha '{linha}'");
                    return null;
                }
                // Short-circuit order matters: if Este fails, Norte is never parsed and n is never
                // read.
                if (string.IsNullOrWhiteSpace(campo(ColEste)) || string.IsNullOrWhiteSpace(campo(ColNorte))
                    || !tryDouble(ColEste, out double e) || !tryDouble(ColNorte, out double n))
                {
                    PluginLogger.Erro($"PontosImport: este/norte invalido na linha '{linha}'");
                    return null;
                }
                // Return values are ignored on purpose in this code path, so a bad Cota or sigma
                // silently becomes 0 instead of rejecting the line.
                tryDouble(ColCota, out double z);
                tryDouble(ColSigmaE, out double sigE);
                tryDouble(ColSigmaN, out double sigN);
                tryDouble(ColSigmaZ, out double sigZ);
                string desc = campo(ColDescricao);
                string metodoStr = campo(ColMetodo);
                string? metodo = string.IsNullOrWhiteSpace(metodoStr) ? null : metodoStr;
                return new PontoImport(name, e, n, z, sigE, sigN, sigZ, desc, metodo);
            }
            catch (Exception ex)
            {
                PluginLogger.Erro($"PontosImport: falha ao parsear linha '{linha}'", ex);
                return null;
            }
        }

        public static (int criados, int reutilizados, int ignorados, List<CogoPointDedupService.ConflitoVertice> conflitos) ImportarPontos(
            List<PontoImport> pontos, string? groupName = null)
        {
            // Returns before the document lock and the SIGEF check, so an empty list never throws
            // for a missing definition.
            if (pontos.Count == 0) return (0, 0, 0, new List<CogoPointDedupService.ConflitoVertice>());

            int criados = 0, reutilizados = 0, ignorados = 0;
            var conflitos = new List<CogoPointDedupService.ConflitoVertice>();
            var doc = Acap.Core.Application.DocumentManager.MdiActiveDocument;
            // The lock is held until the method returns, covering every transaction below, because
            // the document is modified from outside a command context.
            using var docLock = doc.LockDocument();

            var civilDoc = CivilApplication.ActiveDocument;
            var db = doc.Database;

            // Localizar definição do property set SIGEF
            ObjectId sigefDefId = ObjectId.Null;
            // Any failure while reading the AEC dictionary leaves sigefDefId null, which the next
            // check turns into the single user-facing error.
            try
            {
                var aecDict = new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(db);
                sigefDefId = aecDict.GetAt("SIGEF");
            }
            catch {}

            if (sigefDefId.IsNull || sigefDefId.IsErased)
                throw new InvalidOperationException(
                    "Definição 'SIGEF' não encontrada.\nExecute 'Aplicar Property Sets' antes.");

            // Garantir camada fixa dos pontos importados
            EnsureLayer(db, "_C-POINT-PADRÃO");

            // Criar pontos Cogo em lotes (_PointAdd via DB direto é inviável; usamos API CivilDocument
            // mas em transações curtas para evitar travamento)
            var numerosDoGrupo = new List<uint>();
            // ObjectIds paralelo para aplicar propset APENAS nos pontos criados.
            var createdObjIds = new List<ObjectId>();
            // Keyed by point number rather than ObjectId, so the metadata stage must first read
            // each point's number back from its ObjectId.
            var metadadosNovos = new Dictionary<uint, (double sigE, double sigN, double sigZ, double cota, string metodo)>();

            // Carrega mapeamento existente do modelo para deduplicação O(1)
            Dictionary<string, CogoPointDedupService.CogoPointExistente> mapaExistente;
            // The existing-point map is built once in its own committed transaction. Every later
            // Checar call is a dictionary lookup instead of a drawing scan.
            using (var trCarregar = db.TransactionManager.StartTransaction())
            {
                mapaExistente = CogoPointDedupService.CarregarMapa(civilDoc, trCarregar);
                trCarregar.Commit();
            }

            // Each transaction covers at most 30 points. With 75 points the batches are 0–29,
            // 30–59 and 60–74. A failure then loses only the uncommitted work of one batch.
            for (int batch = 0; batch < pontos.Count; batch += 30)
            {
                var slice = pontos.Skip(batch).Take(30).ToList();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var p in slice)
                    {
                        try
                        {
                            var checkResult = CogoPointDedupService.Checar(mapaExistente, p.Name, p.E, p.N, p.Z);
                            // A reused point contributes its number to the group list but not to
                            // createdObjIds. It therefore joins the point group, while its
                            // existing property set data is left untouched.
                            if (checkResult.Acao == CogoPointDedupService.Acao.Reusar && checkResult.Existente != null)
                            {
                                numerosDoGrupo.Add(checkResult.Existente.PointNumber);
                                reutilizados++;
                                continue;
                            }
                            // A conflict is collected for the caller and counts as neither created
                            // nor ignored.
                            if (checkResult.Acao == CogoPointDedupService.Acao.Conflito && checkResult.Conflito != null)
                            {
                                conflitos.Add(checkResult.Conflito);
                                continue;
                            }

                            var cpId = civilDoc.CogoPoints.Add(new Point3d(p.E, p.N, p.Z), true);
                            var cp = tr.GetObject(cpId, OpenMode.ForWrite) as CogoPoint;
                            // A point whose cast fails counts as ignored but has already been
                            // added to the drawing, and it is committed with the batch.
                            if (cp == null) { ignorados++; continue; }

                            // _PointAdd com RAWDESC + estilo '.' gera omission+marcador. Aqui:
                            // escrever RawDescription, zerar StyleId e LabelStyleId (SetNull):
                            // layer fixo + estilo "." puro, só número/descrição no C3D.
                            cp.PointName = p.Name;
                            cp.RawDescription = p.Desc;
                            cp.StyleId = ObjectId.Null;
                            cp.LabelStyleId = ObjectId.Null;
                            // The layer was ensured before the loop, so this assignment always
                            // targets an existing layer.
                            cp.Layer = "_C-POINT-PADRÃO";

                            // Registra no mapa de deduplicação local (evita duplicatas dentro do mesmo arquivo)
                            CogoPointDedupService.RegistrarCriado(mapaExistente, p.Name, cpId, cp.PointNumber, p.E, p.N, p.Z);

                            numerosDoGrupo.Add(cp.PointNumber);
                            createdObjIds.Add(cpId);
                            metadadosNovos[cp.PointNumber] = (p.SigE, p.SigN, p.SigZ, p.Z, p.Metodo ?? "");
                            criados++;
                        }
                        catch { ignorados++; }
                    }
                    // Commits even when some points in the batch threw. Each failure was caught
                    // per point and counted as ignored.
                    tr.Commit();
                }
            }

            // Aplicar property set SIGEF nos pontos recém-criados (apenas quando o def existe).
            if (!sigefDefId.IsNull && createdObjIds.Count > 0)
            {
                // Property sets are attached in a separate batched pass after all points are
                // committed, so a property-data failure cannot undo point creation.
                for (int batch = 0; batch < createdObjIds.Count; batch += 30)
                {
                    var slice = createdObjIds.Skip(batch).Take(30).ToList();
                    try
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (var oid in slice)
                            {
                                // Guards against points erased between passes. Opening an erased
                                // object would throw and skip the rest of the try block.
                                if (!oid.IsValid || oid.IsErased) continue;
                                try
                                {
                                    var cp = tr.GetObject(oid, OpenMode.ForWrite) as CogoPoint;
                                    if (cp == null) continue;
                                    Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices
                                        .AddPropertySet(cp, sigefDefId);
                                }
                                catch { /* pode já ter o PSet ou não suportar */ }
                            }
                            tr.Commit();
                        }
                    }
                    catch { /* ignora batch que falhar */ }
                }
            }

            // Preencher campos do PSet com dados do CSV.
            if (metadadosNovos.Count > 0 && createdObjIds.Count > 0)
            {
                // Filled in one read-only transaction so the write batches below can find each
                // point's metadata.
                var mapOidParaNumero = new Dictionary<ObjectId, uint>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var oid in createdObjIds)
                    {
                        if (!oid.IsValid || oid.IsErased) continue;
                        try
                        {
                            var cp = tr.GetObject(oid, OpenMode.ForRead) as CogoPoint;
                            if (cp != null) mapOidParaNumero[oid] = cp.PointNumber;
                        }
                        catch {}
                    }
                    tr.Commit();
                }

                // Only points that got a SIGEF set in the earlier pass are filled. Points without
                // one find no matching set and are left unchanged.
                for (int batch = 0; batch < createdObjIds.Count; batch += 30)
                {
                    var slice = createdObjIds.Skip(batch).Take(30).ToList();
                    try
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (var oid in slice)
                            {
                                if (!oid.IsValid || oid.IsErased) continue;
                                if (!mapOidParaNumero.TryGetValue(oid, out var num)) continue;
                                if (!metadadosNovos.TryGetValue(num, out var md)) continue;
                                try
                                {
                                    var cp = tr.GetObject(oid, OpenMode.ForWrite) as CogoPoint;
                                    if (cp == null) continue;

                                    ObjectIdCollection sets;
                                    try { sets = Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices.GetPropertySets(cp); }
                                    catch { continue; }
                                    foreach (ObjectId psId in sets)
                                    {
                                        Autodesk.Aec.PropertyData.DatabaseServices.PropertySet? psRead;
                                        try { psRead = tr.GetObject(psId, OpenMode.ForRead) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet; }
                                        catch { continue; }
                                        if (psRead == null) continue;
                                        // A point may carry several property sets. The definition
                                        // name is compared case-insensitively, and only the first
                                        // SIGEF set is filled.
                                        if (!string.Equals(psRead.PropertySetDefinitionName, "SIGEF", StringComparison.OrdinalIgnoreCase)) continue;

                                        var ps = tr.GetObject(psId, OpenMode.ForWrite) as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
                                        if (ps == null) break;

                                        // An empty method leaves any existing value in place,
                                        // while the sigmas and elevation are always written,
                                        // including their default 0.
                                        if (!string.IsNullOrEmpty(md.metodo))
                                        {
                                            try { ps.SetAt(ps.PropertyNameToId("01-MÉTODO_DE_POSICIONAMENTO"), md.metodo); }
                                            catch (Exception ex) { PluginLogger.Erro($"PontosImport: falha SetAt MÉTODO pt={num}", ex); }
                                        }
                                        // Each property is set in its own try, so a single missing
                                        // property name in the definition does not block the
                                        // others. Each failure is reported with the point number.
                                        try { ps.SetAt(ps.PropertyNameToId("02-SIGMA_E"), md.sigE.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                                        catch (Exception ex) { PluginLogger.Erro($"PontosImport: falha SetAt SIGMA_E pt={num}", ex); }
                                        try { ps.SetAt(ps.PropertyNameToId("03-SIGMA_N"), md.sigN.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                                        catch (Exception ex) { PluginLogger.Erro($"PontosImport: falha SetAt SIGMA_N pt={num}", ex); }
                                        try { ps.SetAt(ps.PropertyNameToId("04-SIGMA_Z"), md.sigZ.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                                        catch (Exception ex) { PluginLogger.Erro($"PontosImport: falha SetAt SIGMA_Z pt={num}", ex); }
                                        // Elevation is written with three decimals in invariant
                                        // culture. For example, Z = 10.5 becomes "10.500" whatever
                                        // the machine's locale.
                                        try { ps.SetAt(ps.PropertyNameToId("05-COTA"), md.cota.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)); }
                                        catch (Exception ex) { PluginLogger.Erro($"PontosImport: falha SetAt COTA pt={num}", ex); }
                                        // Stops after the first SIGEF set so a second set with the
                                        // same definition is not written.
                                        break;
                                    }
                                }
                                catch {}
                            }
                            tr.Commit();
                        }
                    }
                    catch {}
                }
            }

            // Criar PointGroup com os pontos (com nome único).
            if (numerosDoGrupo.Count > 0 && !string.IsNullOrEmpty(groupName))
            {
                try
                {
                    using var tr = db.TransactionManager.StartTransaction();
                    // Gerar nome único: "Nome" → "Nome (1)" → "Nome (2)" ...
                    var nomesExistentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId gid in civilDoc.PointGroups)
                    {
                        try
                        {
                            var g = tr.GetObject(gid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                            if (g != null && g.Name != null) nomesExistentes.Add(g.Name);
                        }
                        catch {}
                    }
                    string nomeUnico = groupName!;
                    int sufixo = 1;
                    while (nomesExistentes.Contains(nomeUnico)) nomeUnico = $"{groupName} ({sufixo++})";

                    var gId = civilDoc.PointGroups.Add(nomeUnico);
                    var pg = tr.GetObject(gId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.PointGroup;
                    if (pg != null)
                    {
                        var query = new Autodesk.Civil.DatabaseServices.StandardPointGroupQuery
                        { IncludeNumbers = string.Join(",", numerosDoGrupo) };
                        pg.SetQuery(query);
                        // Estilo "PADRÃO" do C3D (estilo ponto)
                        try
                        {
                            // The style lookup throws when "PADRÃO" is absent. The catch then
                            // leaves the group's default point style in place.
                            pg.PointStyleId = civilDoc.Styles.PointStyles["PADRÃO"];
                        } catch {}
                        // Label "NOME E DESC" do próprio projeto (PointLabelStyles vive em civilDoc.Styles.LabelStyles)
                        try
                        {
                            var labelStyleId = FindPointLabelStyle(civilDoc, tr, "NOME E DESC");
                            if (!labelStyleId.IsNull) pg.PointLabelStyleId = labelStyleId;
                        }
                        catch {}
                        // Update is called after the query and styles are set, so the group's
                        // membership is refreshed before commit.
                        pg.Update();
                    }
                    tr.Commit();
                }
                catch {}
            }

            return (criados, reutilizados, ignorados, conflitos);
        }

        /// <summary>
        /// Linear, case-insensitive search by name. Returns ObjectId.Null when nothing matches, and
        /// the caller treats that as leaving the label style unchanged.
        /// </summary>
        private static ObjectId FindPointLabelStyle(Autodesk.Civil.ApplicationServices.CivilDocument civilDoc,
            Transaction tr, string name)
        {
            foreach (ObjectId labelId in civilDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles)
            {
                if (!labelId.IsValid || labelId.IsErased) continue;
                try
                {
                    var ls = tr.GetObject(labelId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                    if (ls != null && string.Equals(ls.Name, name, StringComparison.OrdinalIgnoreCase))
                        return labelId;
                } catch {}
            }
            return ObjectId.Null;
        }

        private static void EnsureLayer(Database db, string name)
        {
            using var tr = db.TransactionManager.StartTransaction();
            // The commit-and-return path covers both an already existing layer and a layer table
            // that cannot be cast. Nothing is created in either case.
            if (tr.GetObject(db.LayerTableId, OpenMode.ForRead) is not LayerTable lt
                || lt.Has(name))
            {
                tr.Commit();
                return;
            }
            // The table is opened for read first and upgraded only when a layer must be added,
            // which avoids a write open in the common case.
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name };
            lt.Add(rec);
            // Registering the new record with the transaction is required for it to be committed
            // along with the table change. The layer gets default color and linetype.
            tr.AddNewlyCreatedDBObject(rec, true);
            tr.Commit();
        }
    }
}
