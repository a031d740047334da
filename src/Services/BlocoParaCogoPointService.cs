/*
 * Converts user-selected block references into Civil 3D COGO points. Executar drives the flow: it
 * selects INSERT entities, has ValidarUniformidade confirm that every block carries the same
 * ordered attribute tags, shows the mapping window, and passes the chosen tags to CriarCogoPoints.
 * That method reads all block data in one transaction first. It then creates the points, attaches
 * the SIGEF property set, writes its elevation field and builds a point group, each pass in its
 * own batched transactions keyed by the ObjectIds collected during creation. Every method works on
 * the active document and returns early when none is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.Geometry;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Views;

namespace TopoSuite.Services
{
    /// <summary>
    /// Stateless; every method reopens the active document and starts its own transactions, so each
    /// can be called on its own.
    /// </summary>
    public static class BlocoParaCogoPointService
    {
        /// <summary>
        /// Entry point for the command. It stops silently when there is no active document, the
        /// license check fails, the selection is cancelled or empty, or the mapping dialog is not
        /// confirmed with OK. Only validation failures and blocks without attributes are reported
        /// to the user.
        /// </summary>
        public static void Executar()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!LicenseGuard.ChecarEstado())
                return;

            Editor ed = doc.Editor;

            // Seleção de entidades: somente blocos (INSERT)
            TypedValue[] filter = { new TypedValue((int)DxfCode.Start, "INSERT") };
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelecione os blocos a converter em CogoPoints: "
            };
            // The INSERT start-code filter limits the selection to block references, but the later
            // methods still skip any id that does not open as a BlockReference.
            PromptSelectionResult psr = ed.GetSelection(pso, new SelectionFilter(filter));

            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
                return;

            var blockIds = psr.Value.GetObjectIds();

            // Validar uniformidade: todos os blocos devem ter as mesmas tags de atributo
            var (uniforme, tags, erroMsg) = ValidarUniformidade(blockIds);

            // On failure the message names the first block and the first mismatching block, each
            // with its tag list.
            if (!uniforme)
            {
                MessageBox.Show(erroMsg, "Bloco para CogoPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A uniform selection can still have zero tags, for example plain blocks without
            // attributes; there is then nothing to map, so the command stops.
            if (tags.Count == 0)
            {
                MessageBox.Show(
                    "Os blocos selecionados não possuem atributos.\n" +
                    "Este comando converte blocos com atributos em CogoPoints.\n\n" +
                    "Selecione blocos que contenham atributos (como número do ponto, cota, descrição, etc.).",
                    "Bloco para CogoPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Abrir janela de mapeamento
            var wnd = new MapeamentoAtributosWindow(tags, blockIds.Length);
            // The window receives the first block's tags and the selection count, and its
            // properties carry the mapping afterwards. In CriarCogoPoints a null north or east tag
            // falls back to the insertion point, UsarPosicaoZ takes elevation from the insertion
            // Z, a null name tag generates names and a null description tag leaves descriptions
            // empty.
            if (wnd.ShowDialog() != true)
                return;

            // Executar criação de CogoPoints
            var (criados, erros) = CriarCogoPoints(blockIds,
                wnd.TagNorte, wnd.TagEste, wnd.TagCota, wnd.UsarPosicaoZ,
                wnd.TagNome, wnd.TagDescricao);

            // Totals go to both the command line and a dialog; the dialog adds the error line only
            // when at least one point failed.
            ed.WriteMessage($"\n[TopoSuite] {criados} CogoPoint(s) criado(s), {erros} erro(s).\n");
            MessageBox.Show(
                $"{criados} CogoPoint(s) criado(s)." + (erros > 0 ? $"\n{erros} erro(s)." : ""),
                "Bloco para CogoPoint", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ─────────────────────────────────────────────
        //  1. VALIDAÇÃO DE UNIFORMIDADE
        // ─────────────────────────────────────────────

        public static (bool Uniforme, List<string> Tags, string ErrorMsg) ValidarUniformidade(ObjectId[] blockIds)
        {
            // Returns Uniforme=false with an empty list and a message when no document is open or
            // two blocks differ. Tags are compared upper-cased and in attribute order, so blocks
            // with tags A,B and B,A count as different, while cota and COTA match.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return (false, new List<string>(), "Documento não encontrado.");

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // primeirasTags holds the reference list from the first id that opens as a block
                // reference, and later blocks are compared against it. Ids that are not block
                // references, or that throw while being read, are skipped and take no part in the
                // comparison.
                List<string> primeirasTags = null;
                string nomeBlocoEsperado = "";

                foreach (ObjectId id in blockIds)
                {
                    try
                    {
                        BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null) continue;

                        var atributos = new List<string>();
                        foreach (ObjectId attId in blockRef.AttributeCollection)
                        {
                            try
                            {
                                AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                // Blank tags are dropped before the comparison, so they never
                                // affect uniformity.
                                if (att != null && !string.IsNullOrWhiteSpace(att.Tag))
                                    atributos.Add(att.Tag.ToUpperInvariant());
                            }
                            catch { }
                        }

                        if (primeirasTags == null)
                        {
                            primeirasTags = atributos;
                            try
                            {
                                var btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                nomeBlocoEsperado = btr?.Name ?? "";
                            }
                            catch { }
                            // The first block only sets the reference and is never compared with
                            // itself.
                            continue;
                        }

                        if (!atributos.SequenceEqual(primeirasTags))
                        {
                            string nomeBloco = "";
                            try
                            {
                                var btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                nomeBloco = btr?.Name ?? "desconhecido";
                            }
                            catch { }
                            tr.Commit();

                            string erro = $"Os blocos selecionados não são uniformes.\n\n" +
                                          $"Bloco esperado ({nomeBlocoEsperado}): {string.Join(", ", primeirasTags)}\n" +
                                          $"Bloco diferente ({nomeBloco}): {string.Join(", ", atributos)}\n\n" +
                                          $"Selecione apenas blocos do mesmo tipo.";
                            // Any mismatch stops the scan at once and returns no tags.
                            return (false, new List<string>(), erro);
                        }
                    }
                    catch { }
                }

                tr.Commit();
                // The returned tags come from the first selected id through LerTagsDoBloco, which
                // keeps their original case rather than the upper-cased copies used for
                // comparison. If that id is not a block reference, the list is empty and Executar
                // reports missing attributes.
                var tags = LerTagsDoBloco(blockIds[0]);
                return (true, tags, "");
            }
        }

        /// <summary>
        /// Lists the non-blank attribute tags of one block reference in collection order, exactly
        /// as written in the drawing. Returns an empty list when no document is open or the id is
        /// not a block reference; unreadable attributes are skipped.
        /// </summary>
        public static List<string> LerTagsDoBloco(ObjectId blockRefId)
        {
            var tags = new List<string>();

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return tags;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockReference blockRef = tr.GetObject(blockRefId, OpenMode.ForRead) as BlockReference;
                if (blockRef == null) { tr.Commit(); return tags; }

                foreach (ObjectId attId in blockRef.AttributeCollection)
                {
                    try
                    {
                        AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (att != null && !string.IsNullOrWhiteSpace(att.Tag))
                            tags.Add(att.Tag);
                    }
                    catch { }
                }

                tr.Commit();
                return tags;
            }
        }

        // ─────────────────────────────────────────────
        //  2. CRIAÇÃO DOS COGOPOINTS
        // ─────────────────────────────────────────────

        private const string LAYER_PONTOS = "_C-POINT-PADRÃO";
        /// <summary>
        /// Maximum number of points handled per transaction in the creation and property set
        /// passes. For 75 points, each pass runs three transactions of 30, 30 and 15.
        /// </summary>
        private const int LOTE = 30;

        /// <summary>
        /// Returns the number of created points and the number of points that failed during
        /// creation. Blocks that fail while being read are dropped without being counted, and
        /// failures in the property set and group passes are ignored. Returns (0, 0) when no
        /// document is open or no block yields data.
        /// </summary>
        public static (int Criados, int Erros) CriarCogoPoints(
            ObjectId[] blockIds,
            string tagNorte, string tagEste, string tagCota,
            bool usarPosicaoZ,
            string tagNome, string tagDescricao)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return (0, 0);

            using (DocumentLock docLock = doc.LockDocument())
            {
                Database db = doc.Database;
                CivilDocument civilDoc = CivilApplication.ActiveDocument;

                // Obter dicionário de conjuntos de propriedades SIGEF
                ObjectId sigefDefId = ObjectId.Null;
                try
                {
                    var aecDb = new Autodesk.Aec.PropertyData.DatabaseServices.DictionaryPropertySetDefinitions(db);
                    // GetAt throws when no SIGEF entry exists; the catch then leaves the id Null,
                    // which disables both property set passes below.
                    sigefDefId = ((Dictionary)aecDb).GetAt("SIGEF");
                }
                catch { }
                // An erased definition is treated the same as a missing one.
                if (!sigefDefId.IsNull && sigefDefId.IsErased)
                    sigefDefId = ObjectId.Null;

                // Nomes já existentes
                var nomesExistentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Existing point names are collected case-insensitively so new names can be made
                // unique. If the scan fails as a whole, the set stays empty and only duplicates
                // among the new points are resolved.
                try
                {
                    using (Transaction trScan = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId pid in civilDoc.CogoPoints)
                        {
                            try
                            {
                                CogoPoint p = trScan.GetObject(pid, OpenMode.ForRead) as CogoPoint;
                                if (p?.PointName != null) nomesExistentes.Add(p.PointName);
                            }
                            catch { }
                        }
                        trScan.Commit();
                    }
                }
                catch { }

                // Coletar dados de todos os blocos primeiro (leitura)
                var pontosParaCriar = new List<(string Nome, double X, double Y, double Z, string Desc)>();

                // All blocks are read in a single read-only pass before anything is written, so no
                // point exists yet if reading raises; a block that throws is dropped from the
                // list.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Counter for generated names. It increases only when a name is generated, so
                    // three nameless blocks get BLK-001, BLK-002 and BLK-003 however many named
                    // blocks sit between them. Past 999 the name simply grows, as in BLK-1000.
                    int geradorNome = 1;

                    foreach (ObjectId id in blockIds)
                    {
                        try
                        {
                            BlockReference blockRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (blockRef == null) continue;

                            // A null tag makes the insertion point supply the value (Y for
                            // north, X for east).
                            // Otherwise the attribute text is parsed, and a missing attribute or
                            // unparseable text yields 0.0.
                            double norte = tagNorte == null ? blockRef.Position.Y : ParseDouble(LerAtributo(blockRef, tagNorte, tr));
                            double este = tagEste == null ? blockRef.Position.X : ParseDouble(LerAtributo(blockRef, tagEste, tr));
                            double z = 0.0;

                            // UsarPosicaoZ takes priority over any elevation tag; with neither
                            // set, the elevation stays 0.0.
                            if (usarPosicaoZ)
                                z = blockRef.Position.Z;
                            else if (tagCota != null)
                                z = ParseDouble(LerAtributo(blockRef, tagCota, tr));

                            string nome;
                            if (tagNome != null)
                            {
                                nome = LerAtributo(blockRef, tagNome, tr);
                                // A blank name attribute also falls back to a generated name.
                                if (string.IsNullOrWhiteSpace(nome))
                                    nome = $"BLK-{geradorNome++:D3}";
                            }
                            else
                            {
                                nome = $"BLK-{geradorNome++:D3}";
                            }

                            string desc = tagDescricao != null ? LerAtributo(blockRef, tagDescricao, tr) : "";

                            // The tuple is filled as (easting, northing), so its X field is east
                            // and its Y field is north. For a block whose north tag reads 7500000
                            // and whose east tag reads 350000, the stored tuple is (name, 350000,
                            // 7500000, z, desc).
                            pontosParaCriar.Add((nome, este, norte, z, desc));
                        }
                        catch { }
                    }

                    tr.Commit();
                }

                // When nothing was readable, no layer is created and nothing is counted.
                if (pontosParaCriar.Count == 0) return (0, 0);

                // The layer must exist before the new points are assigned to it below.
                EnsureLayer(db, LAYER_PONTOS);

                int criados = 0, erros = 0;
                // criadosIds drives the two property set passes and criadosNumeros the group
                // query; both grow only for points that were fully configured.
                var criadosIds   = new List<ObjectId>();
                var criadosNumeros = new List<uint>();

                // Criar CogoPoints em lotes
                for (int lote = 0; lote < pontosParaCriar.Count; lote += LOTE)
                {
                    var pontosDoLote = pontosParaCriar.Skip(lote).Take(LOTE).ToList();

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The deconstruction names the fields in the order they were stored, so este
                        // is the easting and norte the northing, and the point is placed at (east,
                        // north, z). Continuing the example, the point lands at X=350000,
                        // Y=7500000.
                        foreach (var (nome, este, norte, z, desc) in pontosDoLote)
                        {
                            try
                            {
                                string nomeUsar = nome;
                                int sufixo = 1;
                                // Names are made unique case-insensitively by appending a counter:
                                // if P1 and P1 (1) already exist, the point becomes P1 (2). Each
                                // new name is added to the set below, so duplicates inside the
                                // selection are resolved too.
                                while (nomesExistentes.Contains(nomeUsar))
                                { nomeUsar = $"{nome} ({sufixo++})"; }

                                ObjectId cogoId = civilDoc.CogoPoints.Add(new Point3d(este, norte, z), true);
                                CogoPoint cp = tr.GetObject(cogoId, OpenMode.ForWrite) as CogoPoint;
                                // A point that was added but does not open as a CogoPoint counts
                                // as an error and is not tracked. Any exception also costs one
                                // error and moves on to the next point, and the batch still
                                // commits.
                                if (cp == null) { erros++; continue; }

                                cp.PointName       = nomeUsar;
                                cp.RawDescription  = desc;
                                // Point-level styles are cleared here; the group built at the end
                                // assigns the point and label styles.
                                cp.StyleId         = ObjectId.Null;
                                cp.LabelStyleId    = ObjectId.Null;
                                cp.Layer           = LAYER_PONTOS;

                                nomesExistentes.Add(nomeUsar);
                                criadosIds.Add(cogoId);
                                criadosNumeros.Add(cp.PointNumber);
                                criados++;
                            }
                            catch { erros++; }
                        }
                        tr.Commit();
                    }
                }

                // Adicionar conjunto SIGEF (em transações separadas)
                if (!sigefDefId.IsNull && criadosIds.Count > 0)
                {
                    // The SIGEF set is attached only after all points exist, in batches of LOTE.
                    // An exception in one batch's transaction skips only that batch.
                    for (int lote2 = 0; lote2 < criadosIds.Count; lote2 += LOTE)
                    {
                        var loteIds = criadosIds.Skip(lote2).Take(LOTE).ToList();
                        try
                        {
                            using (Transaction tr2 = db.TransactionManager.StartTransaction())
                            {
                                foreach (var cogoId in loteIds)
                                {
                                    // Ids of points erased since creation are skipped.
                                    if (!cogoId.IsValid || cogoId.IsErased) continue;
                                    try
                                    {
                                        CogoPoint cp = tr2.GetObject(cogoId, OpenMode.ForWrite) as CogoPoint;
                                        if (cp != null)
                                        {
                                            PropertyDataServices.AddPropertySet(cp, sigefDefId);
                                        }
                                    }
                                    catch { }
                                }
                                tr2.Commit();
                            }
                        }
                        catch { }
                    }
                }

                // Preencher 05-COTA no SIGEF com a cota do ponto
                if (criadosIds.Count > 0 && !sigefDefId.IsNull)
                {
                    // The elevation field is written in a further pass, which reads back the sets
                    // attached and committed by the previous pass.
                    for (int lote3 = 0; lote3 < criadosIds.Count; lote3 += LOTE)
                    {
                        var loteIds3 = criadosIds.Skip(lote3).Take(LOTE).ToList();
                        try
                        {
                            using (Transaction trCota = db.TransactionManager.StartTransaction())
                            {
                                foreach (var cogoId in loteIds3)
                                {
                                    if (!cogoId.IsValid || cogoId.IsErased) continue;
                                    try
                                    {
                                        var cp = trCota.GetObject(cogoId, OpenMode.ForWrite) as CogoPoint;
                                        if (cp == null) continue;

                                        ObjectIdCollection psIds;
                                        // If the property sets cannot be listed, the point is
                                        // skipped unchanged.
                                        try { psIds = PropertyDataServices.GetPropertySets(cp); }
                                        catch { continue; }

                                        foreach (ObjectId psId in psIds)
                                        {
                                            PropertySet psRead; try { psRead = trCota.GetObject(psId, OpenMode.ForRead) as PropertySet; } catch { continue; }
                                            // Only a set whose definition name is SIGEF, compared
                                            // case-insensitively, is updated; all other sets are
                                            // passed over.
                                            if (psRead == null || !string.Equals(psRead.PropertySetDefinitionName, "SIGEF", StringComparison.OrdinalIgnoreCase)) continue;

                                            // The set is reopened for write only once it is known
                                            // to be the SIGEF one. The loop then stops, so only
                                            // the first SIGEF set is touched.
                                            var psWrite = trCota.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                                            if (psWrite == null) break;

                                            // The elevation is written as text with three decimals
                                            // and a dot separator, so 12.3456 becomes 12.346. A
                                            // missing 05-COTA property is ignored.
                                            try { psWrite.SetAt(psWrite.PropertyNameToId("05-COTA"), cp.Elevation.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)); } catch { }
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                                trCota.Commit();
                            }
                        }
                        catch { }
                    }
                }

                // Criar grupo de pontos a partir de todos os IDs criados
                if (criadosNumeros.Count > 0)
                {
                    // One point group collects every created point by number. A failure here
                    // leaves the points in place without a group.
                    try
                    {
                        using (Transaction trg = db.TransactionManager.StartTransaction())
                        {
                            // The base name carries the current time to the minute, so two runs in
                            // the same minute collide and the second gets a suffix such as (1).
                            string nomeBase = $"Blocos {DateTime.Now:dd/MM/yyyy HH:mm}";
                            string nomeGrupo = nomeBase;
                            int sufixo = 1;
                            var nomesGrupos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (ObjectId gid in civilDoc.PointGroups)
                            {
                                try
                                {
                                    var pg = trg.GetObject(gid, OpenMode.ForRead) as PointGroup;
                                    if (pg?.Name != null) nomesGrupos.Add(pg.Name);
                                }
                                catch { }
                            }
                            while (nomesGrupos.Contains(nomeGrupo))
                                nomeGrupo = $"{nomeBase} ({sufixo++})";

                            ObjectId groupId = civilDoc.PointGroups.Add(nomeGrupo);
                            var group = trg.GetObject(groupId, OpenMode.ForWrite) as PointGroup;
                            if (group != null)
                            {
                                var query = new StandardPointGroupQuery();
                                // IncludeNumbers takes a comma-separated list; points 101, 102 and
                                // 105 give 101,102,105.
                                query.IncludeNumbers = string.Join(",", criadosNumeros);
                                group.SetQuery(query);

                                try
                                {
                                    // The style indexer throws when no PADRÃO style exists, and
                                    // this code then leaves the group's point style unset.
                                    group.PointStyleId = civilDoc.Styles.PointStyles["PADRÃO"];
                                }
                                catch { }

                                try
                                {
                                    // FindPointLabelStyle returns Null when nothing matches, and
                                    // the label style is then left as it is.
                                    var labelStyleId = FindPointLabelStyle(civilDoc, trg, "NOME E DESC");
                                    if (!labelStyleId.IsNull)
                                        group.PointLabelStyleId = labelStyleId;
                                }
                                catch { }

                                // Update applies the query so that the group picks up its points.
                                group.Update();
                            }
                            trg.Commit();
                        }
                    }
                    catch { }
                }

                // The counts cover creation only; the property set and group outcomes do not
                // affect them.
                return (criados, erros);
            }
        }

        // ─────────────────────────────────────────────
        //  HELPERS
        // ─────────────────────────────────────────────

        private static string LerAtributo(BlockReference blockRef, string tag, Transaction tr)
        {
            // Returns the text of the first attribute whose tag matches case-insensitively, or an
            // empty string when none matches, so callers never receive null.
            foreach (ObjectId attId in blockRef.AttributeCollection)
            {
                try
                {
                    AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                    if (att != null && string.Equals(att.Tag, tag, StringComparison.OrdinalIgnoreCase))
                        return att.TextString ?? "";
                }
                catch { }
            }
            return "";
        }

        private static double ParseDouble(string valor)
        {
            // NumberStyles.Float with the invariant culture is tried first (no thousands
            // separators, so "812,5" is not read as 8125). Failing that, commas are replaced by
            // dots and parsing is retried, and 0.0 is returned when both attempts fail, as for an
            // empty string from LerAtributo.
            if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (double.TryParse(valor.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;
            return 0.0;
        }

        private static void EnsureLayer(Database db, string name)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // The table is opened for read and upgraded only when the layer is missing. An
                // existing layer is left as it is, so its properties are never changed.
                if (lt == null || lt.Has(name)) { tr.Commit(); return; }

                lt.UpgradeOpen();
                Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = name };
                lt.Add(ltr);
                // Registering the new record with the transaction lets the commit persist it along
                // with the table change.
                tr.AddNewlyCreatedDBObject(ltr, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Searches point label styles by name, case-insensitively, skipping invalid, erased or
        /// unreadable entries. Returns the first match, or ObjectId.Null when there is none.
        /// </summary>
        private static ObjectId FindPointLabelStyle(
            Autodesk.Civil.ApplicationServices.CivilDocument civilDoc,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            string name)
        {
            var styles = civilDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in styles)
            {
                if (!id.IsValid || id.IsErased) continue;
                try
                {
                    var ls = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                             as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                    if (ls != null && string.Equals(ls.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
                catch { }
            }
            return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        }
    }
}
