/*
 * Turns parcel boundaries into Civil 3D COGO points at their corners. ExtrairVerticesOrdenados
 * reads a parcel's vertices and flattens them to Z 0. It then forces clockwise order and rotates
 * the list to start at the northernmost vertex or at the one nearest a picked point. CriarPontos
 * takes those lists for several parcels and drops any corner whose millimetre-truncated position
 * matches an existing point or an earlier corner. It creates the rest in batches, with the next
 * free names and the "_C-POINT-PADRÃO" layer. When a "SIGEF" property set definition exists, later
 * passes attach it to each new point and copy the point's elevation into its "05-COTA" field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace TopoSuite.Services
{
    public static class CriarPontosParcelasService
    {
        // ── Extração dos vértices ordenados de uma parcela ──
        public static List<Point3d> ExtrairVerticesOrdenados(
            ObjectId parcelId,
            bool iniciarPeloNorte,
            Point3d? startPt = null)
        {
            // Only the first item of the reader's result is used; an empty vertex list gives an
            // empty result, so CriarPontos has nothing to create for that parcel.
            var vertices = CivilReader.LerVerticesLoteUrbanoComBulge(parcelId).Item1;
            if (vertices.Count == 0) return new List<Point3d>();

            // Z is dropped so the orientation test and the start-vertex search work in plan only.
            var pts = vertices
                .Select(v => new Point3d(v.X, v.Y, 0))
                .ToList();

            // Garantir sentido HORÁRIO (shoelace formula)
            double area2 = 0;
            // Sums the cross products of consecutive vertices, wrapping from the last back to the
            // first, which gives twice the signed area. For the square (0,0),(1,0),(1,1),(0,1) the
            // terms are 0,1,1,0, so area2 = 2, which is positive and means counterclockwise.
            for (int i = 0; i < pts.Count; i++)
            {
                int j = (i + 1) % pts.Count;
                area2 += pts[i].X * pts[j].Y - pts[j].X * pts[i].Y;
            }
            // After reversing, the square above runs (0,1),(1,1),(1,0),(0,0). A zero area, as from
            // collinear points or fewer than three, leaves the order unchanged.
            if (area2 > 0) pts.Reverse(); // positivo = anti-horário → inverter

            // startIdx is where the final rotation begins: with four vertices and startIdx 2 the
            // result is p2,p3,p0,p1, still clockwise. It stays 0 when iniciarPeloNorte is false
            // and no startPt is given.
            int startIdx = 0;

            if (iniciarPeloNorte)
            {
                // Vértice mais ao norte (maior Y). Desempata pelo mais ao leste.
                double bestY = double.MinValue;
                for (int i = 0; i < pts.Count; i++)
                {
                    // A higher Y always wins. Y values within 0.001 of the current best count as
                    // equal, and then the larger X wins, so of (5,10) and (8,10.0005) the latter
                    // becomes the start. The first vertex always passes because bestY starts at
                    // double.MinValue.
                    if (pts[i].Y > bestY || (Math.Abs(pts[i].Y - bestY) < 0.001 && pts[i].X > pts[startIdx].X))
                    {
                        bestY = pts[i].Y;
                        startIdx = i;
                    }
                }
            }
            else if (startPt.HasValue)
            {
                double minDist = double.MaxValue;
                for (int i = 0; i < pts.Count; i++)
                {
                    double dx = pts[i].X - startPt.Value.X;
                    double dy = pts[i].Y - startPt.Value.Y;
                    // Squared distance is enough because only the ordering matters; on equal
                    // distances the earlier vertex is kept.
                    double d = dx * dx + dy * dy;
                    if (d < minDist) { minDist = d; startIdx = i; }
                }
            }

            // Rotacionar para começar no vértice inicial, mantendo HORÁRIO
            return pts.Skip(startIdx).Concat(pts.Take(startIdx)).ToList();
        }

        // ── Criação dos pontos ──
        public static (int criados, int duplicados, int erros) CriarPontos(
            List<(ObjectId ParcelId, List<Point3d> Vertices)> parcelasComVertices,
            string prefixo)
        {
            // An empty input returns zeros before the document is locked or read.
            if (parcelasComVertices.Count == 0) return (0, 0, 0);

            
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Locks the active document for the database writes below. Leaving the using block,
            // including through the early return when there are no new points, releases the lock.
            using (doc.LockDocument())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var db = doc.Database;

                // 1. Obter o PropertySet Definition ID do "SIGEF"
                ObjectId sigefDefId = ObjectId.Null;
                // Any exception during the lookup leaves sigefDefId null, and a null id makes
                // steps 7 and 8 skip entirely.
                try { sigefDefId = new DictionaryPropertySetDefinitions(db).GetAt("SIGEF"); }
                catch { /* SIGEF definition não encontrado */ }

                // 3. Coletar pontos existentes (CogoPoints) para verificar duplicados
                var existentes = new HashSet<(long X, long Y)>();
                var existentesNomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Read-only pass over every existing COGO point; points that are invalid, erased,
                // not CogoPoints or throw on open are skipped without being counted.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId ptId in civilDoc.CogoPoints)
                    {
                        if (!ptId.IsValid || ptId.IsErased) continue;
                        try
                        {
                            var pt = tr.GetObject(ptId, OpenMode.ForRead) as CogoPoint;
                            if (pt == null) continue;

                            // Easting and Northing are scaled to millimetres and truncated by the
                            // cast, so 1234.5678 becomes 1234567; two positions in the same
                            // millimetre cell count as the same point.
                            long x = (long)(pt.Easting * 1000);
                            long y = (long)(pt.Northing * 1000);
                            existentes.Add((x, y));

                            // Names are kept case-insensitively, so generated names never clash
                            // with existing ones that differ only in case.
                            if (!string.IsNullOrWhiteSpace(pt.PointName))
                                existentesNomes.Add(pt.PointName);
                        }
                        catch { /* ponto inválido */ }
                    }
                    tr.Commit();
                }

                // 4. Filtrar: apenas pontos que não existem
                var novos = new List<Point3d>();
                int duplicados = 0;

                // Parcel ids are ignored here; only the vertex coordinates matter.
                foreach (var (_, vertices) in parcelasComVertices)
                {
                    foreach (var v in vertices)
                    {
                        // Vertex X and Y are keyed the same way as Easting and Northing above, so
                        // matching is done in plan and ignores elevation.
                        long vx = (long)(v.X * 1000);
                        long vy = (long)(v.Y * 1000);
                        // A matched key counts as a duplicate. Otherwise the key is added to the
                        // set, so a corner shared by two adjacent parcels is created once and
                        // counted as a duplicate the second time.
                        if (existentes.Contains((vx, vy)))
                        {
                            duplicados++;
                        }
                        else if (!existentes.Add((vx, vy)))
                        {
                            duplicados++;
                        }
                        else
                        {
                            novos.Add(v);
                        }
                    }
                }

                // When every corner is a duplicate nothing is written, not even the layer.
                if (novos.Count == 0)
                    return (0, duplicados, 0);

            // 5. Garantir layer do estilo
            EnsureLayer(db, "_C-POINT-PADRÃO");

                // 6. Criar CogoPoints em lotes de 30
                int criados = 0, erros = 0, startNum = 1;
                // Only successfully created ids are kept; steps 7 and 8 work from this list alone.
                var criadosIds = new List<ObjectId>();
                // Each batch of up to 30 points has its own transaction, so points committed in
                // earlier batches stay even if a later batch fails. startNum carries over between
                // batches, so numbering continues.
                for (int batchStart = 0; batchStart < novos.Count; batchStart += 30)
                {
                    var lote = novos.Skip(batchStart).Take(30).ToList();
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var v in lote)
                        {
                            try
                            {
                                string nome = $"{prefixo}-{startNum:D3}";
                                // Skips forward past taken names: with prefix "P" and existing
                                // "P-001" and "P-002", the first new point is "P-003". The D3
                                // format pads to three digits and simply grows beyond 999, as in
                                // "P-1000".
                                while (existentesNomes.Contains(nome))
                                {
                                    startNum++;
                                    nome = $"{prefixo}-{startNum:D3}";
                                }

                                // An exception in this try, or a result that is not a CogoPoint,
                                // counts an error. startNum is not advanced in that case, so the
                                // next point reuses the number.
                                var ptId = civilDoc.CogoPoints.Add(new Point3d(v.X, v.Y, v.Z), true);
                                var pt = tr.GetObject(ptId, OpenMode.ForWrite) as CogoPoint;
                                if (pt == null) { erros++; continue; }

                                pt.PointName = nome;
                                pt.RawDescription = "TopoSuite";
                                pt.StyleId = ObjectId.Null;
                                pt.LabelStyleId = ObjectId.Null;
                                pt.Layer = "_C-POINT-PADRÃO";

                                // Recording the new name keeps later points in this call from
                                // reusing it.
                                existentesNomes.Add(nome);
                                criadosIds.Add(ptId);
                                criados++;
                                startNum++;
                            }
                            catch { erros++; }
                        }
                        tr.Commit();
                    }
                }

                // 7. Adicionar PropertySet SIGEF em cada ponto criado
                if (!sigefDefId.IsNull && criadosIds.Count > 0)
                {
                    // Property sets are attached in a separate pass over the committed points,
                    // again 30 per transaction; failures here are swallowed and never reach the
                    // returned error count.
                    for (int bs = 0; bs < criadosIds.Count; bs += 30)
                    {
                        var ptsLote = criadosIds.Skip(bs).Take(30).ToList();
                        try
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                foreach (var ptId in ptsLote)
                                {
                                    if (!ptId.IsValid || ptId.IsErased) continue;
                                    try
                                    {
                                        var pt = tr.GetObject(ptId, OpenMode.ForWrite) as CogoPoint;
                                        if (pt != null)
                                            PropertyDataServices.AddPropertySet(pt, sigefDefId);
                                    }
                                    catch { /* SIGEF property set já existe ou erro menor */ }
                                }
                                tr.Commit();
                            }
                        }
                        catch { /* erro na transação de propriedades */ }
                    }
                }

                // 8. Sincronizar campo "Cota" do PropertySet SIGEF com Elevation do CogoPoint
                if (criadosIds.Count > 0 && !sigefDefId.IsNull)
                {
                    // Runs only after the attach pass has committed, so the sets added there are
                    // already on the points when GetPropertySets is called.
                    for (int bs = 0; bs < criadosIds.Count; bs += 30)
                    {
                        var ptsLote = criadosIds.Skip(bs).Take(30).ToList();
                        try
                        {
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                foreach (var ptId in ptsLote)
                                {
                                    if (!ptId.IsValid || ptId.IsErased) continue;
                                    try
                                    {
                                        var pt = tr.GetObject(ptId, OpenMode.ForWrite) as CogoPoint;
                                        if (pt == null) continue;

                                        ObjectIdCollection psColl;
                                        try { psColl = PropertyDataServices.GetPropertySets(pt); }
                                        catch { continue; }

                                        foreach (ObjectId psId in psColl)
                                        {
                                            PropertySet? ps;
                                            try { ps = tr.GetObject(psId, OpenMode.ForRead) as PropertySet; }
                                            catch { continue; }
                                            if (ps == null) continue;

                                            // Only a set whose definition name is "SIGEF",
                                            // ignoring case, is written; it is reopened for write
                                            // after the read-only check.
                                            if (!string.Equals(ps.PropertySetDefinitionName, "SIGEF", StringComparison.OrdinalIgnoreCase))
                                                continue;

                                            var psW = tr.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                                            if (psW == null) break;
                                            try
                                            {
                                                int idCota = psW.PropertyNameToId("05-COTA");
                                                // The elevation is written as text with three
                                                // decimals and invariant culture, so 12.3456 becomes
                                                // "12.346" with a dot whatever the system locale.
                                                psW.SetAt(idCota, pt.Elevation.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                            catch { /* Campo Cota não disponível neste SIGEF */ }
                                            // Only the first SIGEF set on a point is updated,
                                            // whether or not the write succeeded.
                                            break;
                                        }
                                    }
                                    catch { /* erro no ponto */ }
                                }
                                tr.Commit();
                            }
                        }
                        catch { /* erro na transação de cota */ }
                    }
                }

                // criados and erros cover only the creation pass; duplicados includes both matches
                // with existing points and repeats within the input.
                return (criados, duplicados, erros);
            }
        }

        // ── Helper: garantir layer existe ──
        private static void EnsureLayer(Database db, string name)
        {
            // Creates the named layer with default properties if it is missing; CriarPontos calls
            // it before assigning that layer to new points. When the layer table can't be read or
            // already has the name, the transaction is committed unchanged.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null || lt.Has(name)) { tr.Commit(); return; }

                // The table is opened for read first and upgraded to write only when a record must
                // be added.
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = name };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                tr.Commit();
            }
        }
    }
}
