/*
 * Gives Civil 3D COGO points the SIGEF point style, the "NOME" label style and a layer chosen by a
 * type letter read from each point's name. Aplicar first collects what it needs inside one
 * transaction: the existing styles for each letter, the label style and the per-letter layers. It
 * then visits every point and writes only to those whose style, label style or layer differ. The
 * document stays locked for the whole run. FindPointLabelStyle and EnsureLayer are helpers that
 * run inside Aplicar's open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CivilApp = Autodesk.Civil.ApplicationServices.CivilApplication;

namespace TopoSuite.Services {

    public static class AplicarEstilosSigefService {

        /// <summary>
        /// Each letter builds both the style name "SIGEF - TIPO X" and the layer "_C-POINT-TIPO_X";
        /// a point whose type segment is not one of these letters is left alone.
        /// </summary>
        private static readonly string[] LetrasTipo = { "M", "P", "V" };

        /// <summary>
        /// Aplicados counts points that were changed and Ignorados counts points whose processing
        /// threw. Points skipped for a bad name, an unknown type or because they already match are
        /// counted in neither, and with no active document the result is (0, 0).
        /// </summary>
        public static (int Aplicados, int Ignorados) Aplicar()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return (0, 0);

            using (doc.LockDocument())
            {
                Database db = doc.Database;
                var civilDoc = CivilApp.ActiveDocument;

                int aplicados = 0;
                int ignorados = 0;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Estilos de ponto ja existentes por letra do tipo
                    var styleByType = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                    foreach (var letra in LetrasTipo)
                    {
                        string nome = "SIGEF - TIPO " + letra;
                        // The style lookup by name throws when the style is absent. The letter
                        // then stays out of styleByType, so its points are dropped later at
                        // TryGetValue.
                        try
                        {
                            var sid = civilDoc.Styles.PointStyles[nome];
                            if (!sid.IsNull) styleByType[letra] = sid;
                        }
                        catch { /* nao existe este estilo */ }
                    }

                    // Estilo de etiqueta NOME (pode nao existir; ignora se nao achar)
                    ObjectId labelStyleId = FindPointLabelStyle(civilDoc, tr, "NOME");

                    // Garante que as layers _C-POINT-TIPO_* existam
                    foreach (var letra in LetrasTipo)
                        EnsureLayer(db, "_C-POINT-TIPO_" + letra);

                    // Itera todos os pontos e aplica estilo/layer conforme o tipo no nome
                    foreach (ObjectId ptId in civilDoc.CogoPoints)
                    {
                        // Erased or invalid IDs are skipped before GetObject, so they never reach
                        // the catch and are not counted as ignored.
                        if (!ptId.IsValid || ptId.IsErased) continue;
                        try
                        {
                            var pt = tr.GetObject(ptId, OpenMode.ForRead) as
                                     Autodesk.Civil.DatabaseServices.CogoPoint;
                            if (pt == null) continue;

                            string name = pt.PointName;
                            if (string.IsNullOrEmpty(name)) continue;

                            // The type is the second-to-last hyphen segment: "A-12-m-7" splits
                            // into four parts and gives "M". "A-M" has only two parts and is
                            // skipped.
                            var partes = name.Split('-');
                            if (partes.Length < 3) continue;
                            string tipo = partes[partes.Length - 2].ToUpperInvariant();
                            if (!LetrasTipo.Contains(tipo)) continue;
                            if (!styleByType.TryGetValue(tipo, out var styleId)) continue;

                            // Verifica se ja esta correto para nao re-aplicar
                            string targetLayer = "_C-POINT-TIPO_" + tipo;
                            // An already-correct point is never opened for write and does not
                            // count as applied, so a second run over unchanged points reports 0
                            // applied.
                            if (pt.StyleId == styleId &&
                                (labelStyleId.IsNull || pt.LabelStyleId == labelStyleId) &&
                                string.Equals(pt.Layer, targetLayer,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            pt.UpgradeOpen();
                            pt.StyleId = styleId;
                            if (!labelStyleId.IsNull)
                                pt.LabelStyleId = labelStyleId;
                            // Layer debe ser definida depois de StyleId/LabelStyleId
                            // para nao ser sobrescrita pelo Civil
                            pt.Layer = targetLayer;

                            aplicados++;
                        }
                        catch { ignorados++; }
                    }

                    // One commit writes every point change at once; an exception outside the
                    // per-point try discards them all.
                    tr.Commit();
                    return (aplicados, ignorados);
                }
            }
        }


        /// <summary>
        /// Scans the point label styles and returns the first one whose name matches
        /// case-insensitively, or ObjectId.Null when none does. Entries that fail to open are
        /// passed over silently.
        /// </summary>
        private static ObjectId FindPointLabelStyle(
            Autodesk.Civil.ApplicationServices.CivilDocument civilDoc,
            Transaction tr,
            string name)
        {
            foreach (ObjectId sid in civilDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles)
            {
                if (!sid.IsValid || sid.IsErased) continue;
                try
                {
                    var st = tr.GetObject(sid, OpenMode.ForRead) as
                             Autodesk.Civil.DatabaseServices.Styles.LabelStyle;
                    if (st != null &&
                        string.Equals(st.Name, name, StringComparison.OrdinalIgnoreCase))
                        return sid;
                }
                catch { }
            }
            return ObjectId.Null;
        }


        /// <summary>
        /// Runs its own transaction nested in the caller's and commits it even when nothing is
        /// added. A new layer gets only a name, so it takes default properties, and an existing
        /// layer is never modified.
        /// </summary>
        private static void EnsureLayer(Database db, string name)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (table == null || table.Has(name)) { tr.Commit(); return; }

                table.UpgradeOpen();
                var rec = new LayerTableRecord { Name = name };
                table.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, add: true);
                tr.Commit();
            }
        }
    }
}
