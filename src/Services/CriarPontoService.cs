/*
 * Creates Civil 3D CogoPoints in three interactive modes: projected onto a segment, at the
 * crossing of two lines, or at the vertices of an offset copy of a polyline. Each mode first
 * collects all picks from the editor. It then locks the document and reads coordinates, elevation
 * and sigmas from the SIGEF property set of the picked points in a read-only transaction. After
 * computing the new position, it asks GetNextVName for a name and calls CreateCogoPointWithCota
 * once per point. Names must be generated one at a time, each after the previous point is
 * committed, because every call rescans the drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System.Linq;

using Acap = Autodesk.AutoCAD.ApplicationServices;

namespace TopoSuite.Services
{
    /// <summary>
    /// Criar Ponto de Interseção / Intermediário / Offset
    ///
    /// Gera pontos V{n} do tipo V diretamente no Civil 3D,
    /// preenchendo os campos do PropertySet SIGEF.
    /// </summary>
    public static class CriarPontoService
    {
        /// <summary>
        /// Every created point is moved to this layer; EnsureLayer creates it at the start of each
        /// mode, so the later Layer assignment always refers to an existing layer.
        /// </summary>
        private const string LAYER_PONTOS = "_C-POINT-TIPO_V";
        /// <summary>
        /// Point style looked up by name; if the drawing has no style of this name, the point keeps
        /// the default style.
        /// </summary>
        private const string STYLE_NAME = "SIGEF - TIPO V";

        // ══════════════════════════════════════════════════════════════
        // MODO 1: Ponto Intermediário
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Cria ponto projetado sobre o segmento P1→P2, com cota interpolada.
        /// </summary>
        public static (bool ok, string msg) RunIntermediario(Editor ed)
        {
            // 1. Selecionar P1
            var r1 = PromptCogoPoint(ed, "\nClique no ponto P1: ");
            // Cancel, or Enter (AllowNone), ends the command with an empty message and creates
            // nothing.
            if (r1.Status != PromptStatus.OK) return (false, "");

            // 2. Selecionar P2
            var r2 = PromptCogoPoint(ed, "\nClique no ponto P2: ");
            if (r2.Status != PromptStatus.OK) return (false, "");

            // 3. Selecionar posição na reta (clique de verificação de reta)
            var ptOptions = new PromptPointOptions(
                "\nClique na posição do novo ponto (sobre o segmento): ");
            ptOptions.AllowNone = true;
            var ptResult = ed.GetPoint(ptOptions);
            if (ptResult.Status != PromptStatus.OK) return (false, "");

            // The lock is held across every read and write below, including the separate
            // transactions opened by the helpers.
            var mdiDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (mdiDoc.LockDocument())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var db = mdiDoc.Database;

                EnsureLayer(db, LAYER_PONTOS);

                double e1, n1, e2, n2;
                double cota1, cota2;
                (double sigmaE1, double sigmaN1, double sigmaZ1) sig1, sig2;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var cp1 = tr.GetObject(r1.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cp2 = tr.GetObject(r2.ObjectId, OpenMode.ForRead) as CogoPoint;

                    // A pick that does not resolve to a CogoPoint aborts before anything is
                    // written; committing here only ends a read-only transaction.
                    if (cp1 == null || cp2 == null)
                    {
                        tr.Commit();
                        return (false, "Erro ao ler CogoPoints.");
                    }

                    e1 = cp1.Easting;
                    n1 = cp1.Northing;
                    e2 = cp2.Easting;
                    n2 = cp2.Northing;

                    // Elevation comes from the SIGEF "05-COTA" field, not from the point's own Z;
                    // a point without that set reads as 0.
                    cota1 = ReadCota(cp1, tr);
                    cota2 = ReadCota(cp2, tr);

                    sig1 = ReadSigmas(cp1, tr);
                    sig2 = ReadSigmas(cp2, tr);

                    tr.Commit();
                }

                // Projetar o clique no segmento
                double dx = e2 - e1, dy = n2 - n1;
                double lenSq = dx * dx + dy * dy;
                // A zero-length segment would divide by zero in the projection below, so
                // coincident P1 and P2 are rejected.
                if (lenSq < 1e-10)
                    return (false, "P1 e P2 são o mesmo ponto.");

                double cx = ptResult.Value.X, cy = ptResult.Value.Y;
                // Parameter of the click's perpendicular foot along P1→P2. Example: P1 (0,0), P2
                // (10,0), click (3,4) gives t = (3·10 + 4·0) / 100 = 0.3.
                double t = ((cx - e1) * dx + (cy - n1) * dy) / lenSq;
                // A click beyond either end snaps to that end, e.g. t = 1.5 becomes 1, so the new
                // point never leaves the segment.
                t = Math.Clamp(t, 0.0, 1.0);

                double eNew = e1 + t * dx;
                double nNew = n1 + t * dy;
                // The same t interpolates elevation: with cotas 100 and 110 and t = 0.3 the new
                // point is at (3,0) with cota 103.
                double cotaNew = cota1 + t * (cota2 - cota1);

                // Sigmas are the plain mean of both endpoints, e.g. 0.02 and 0.04 give 0.03,
                // whatever the value of t.
                var sigmaE = (sig1.sigmaE1 + sig2.sigmaE1) / 2;
                var sigmaN = (sig1.sigmaN1 + sig2.sigmaN1) / 2;
                var sigmaZ = (sig1.sigmaZ1 + sig2.sigmaZ1) / 2;

                // The name is taken just before creation, so it is one above the highest existing
                // V number at this moment.
                string nome = GetNextVName(civilDoc, db);
                CreateCogoPointWithCota(db, civilDoc, eNew, nNew, cotaNew, nome, "PA1",
                    sigmaE, sigmaN, sigmaZ);

                return (true, $"Ponto \"{nome}\" criado (cota {cotaNew:F2}).");
            }
        }

        // ══════════════════════════════════════════════════════════════
        // MODO 2: Ponto de Interseção
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Cria ponto na interseção de P1-P2 com P3-P4, com cota interpolada
        /// extrapolada ao longo da reta de referência A-B.
        /// </summary>
        public static (bool ok, string msg) RunIntersecao(Editor ed)
        {
            // Selecionar os 4 pontos da interseção
            var r1 = PromptCogoPoint(ed, "\nSegmento 1 — clique no ponto P1: ");
            if (r1.Status != PromptStatus.OK) return (false, "");

            var r2 = PromptCogoPoint(ed, "\nSegmento 1 — clique no ponto P2: ");
            if (r2.Status != PromptStatus.OK) return (false, "");

            var r3 = PromptCogoPoint(ed, "\nSegmento 2 — clique no ponto P3: ");
            if (r3.Status != PromptStatus.OK) return (false, "");

            var r4 = PromptCogoPoint(ed, "\nSegmento 2 — clique no ponto P4: ");
            if (r4.Status != PromptStatus.OK) return (false, "");

            // The elevation reference is a separate pair A-B, independent of the two lines that
            // fix the position.
            ed.WriteMessage("\n\nAgora selecione os 2 pontos de referência para a cota:");

            var ra = PromptCogoPoint(ed, "\nReferência cota — clique no ponto A: ");
            if (ra.Status != PromptStatus.OK) return (false, "");

            var rb = PromptCogoPoint(ed, "\nReferência cota — clique no ponto B: ");
            if (rb.Status != PromptStatus.OK) return (false, "");

            var mdiDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (mdiDoc.LockDocument())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var db = mdiDoc.Database;
                EnsureLayer(db, LAYER_PONTOS);

                double p1e, p1n, p2e, p2n, p3e, p3n, p4e, p4n;
                double ax, ay, bx, by;
                double cota_a, cota_b;
                (double sigmaEa, double sigmaNa, double sigmaZa) sig_a, sig_b;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var cp1 = tr.GetObject(r1.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cp2 = tr.GetObject(r2.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cp3 = tr.GetObject(r3.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cp4 = tr.GetObject(r4.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cpa = tr.GetObject(ra.ObjectId, OpenMode.ForRead) as CogoPoint;
                    var cpb = tr.GetObject(rb.ObjectId, OpenMode.ForRead) as CogoPoint;

                    if (cp1 == null || cp2 == null || cp3 == null || cp4 == null
                        || cpa == null || cpb == null)
                    {
                        tr.Commit();
                        return (false, "Erro ao ler CogoPoints.");
                    }

                    p1e = cp1.Easting; p1n = cp1.Northing;
                    p2e = cp2.Easting; p2n = cp2.Northing;
                    p3e = cp3.Easting; p3n = cp3.Northing;
                    p4e = cp4.Easting; p4n = cp4.Northing;
                    ax = cpa.Easting; ay = cpa.Northing;
                    bx = cpb.Easting; by = cpb.Northing;

                    cota_a = ReadCota(cpa, tr);
                    cota_b = ReadCota(cpb, tr);

                    sig_a = ReadSigmas(cpa, tr);
                    sig_b = ReadSigmas(cpb, tr);

                    tr.Commit();
                }

                // Interseção de retas
                double dDx1 = p2e - p1e, dDy1 = p2n - p1n;
                double dDx3 = p4e - p3e, dDy3 = p4n - p3n;
                // 2D cross product of both directions; near zero means parallel or degenerate
                // lines, for which no single crossing exists.
                double den = dDx1 * dDy3 - dDy1 * dDx3;
                if (Math.Abs(den) < 1e-10)
                    return (false, "Retas paralelas — sem interseção.");

                // Solves P1 + t·d1 = P3 + s·d3 for t. Example: P1 (0,0), P2 (10,0), P3 (5,-5), P4
                // (5,5) give den = 100, t = (5·10 − (−5)·0) / 100 = 0.5, crossing at (5,0).
                double t = ((p3e - p1e) * dDy3 - (p3n - p1n) * dDx3) / den;
                // t is not limited to 0..1, so the crossing may lie on the extension of either
                // segment.
                double iE = p1e + t * dDx1;
                double iN = p1n + t * dDy1;

                // Cota usando referência A-B
                double dABx = bx - ax, dABy = by - ay;
                double lenSq = dABx * dABx + dABy * dABy;
                double cotaNew;
                // When A and B coincide there is no direction to project on, so A's elevation is
                // used as is.
                if (lenSq < 1e-10)
                {
                    cotaNew = cota_a;
                }
                else
                {
                    // Projection of the crossing onto line A→B; tRef is not clamped, so a crossing
                    // beyond A or B extrapolates the slope. Example: A cota 100, B cota 104, tRef
                    // = 1.5 gives 106.
                    double tRef = ((iE - ax) * dABx + (iN - ay) * dABy) / lenSq;
                    cotaNew = cota_a + tRef * (cota_b - cota_a);
                }

                // Sigmas average the reference points A and B, not the four line points.
                var sigmaE = (sig_a.sigmaEa + sig_b.sigmaEa) / 2;
                var sigmaN = (sig_a.sigmaNa + sig_b.sigmaNa) / 2;
                var sigmaZ = (sig_a.sigmaZa + sig_b.sigmaZa) / 2;

                string nome = GetNextVName(civilDoc, db);
                CreateCogoPointWithCota(db, civilDoc, iE, iN, cotaNew, nome, "PA1",
                    sigmaE, sigmaN, sigmaZ);

                return (true, $"Ponto \"{nome}\" criado na interseção (cota {cotaNew:F2}).");
            }
        }

        // ══════════════════════════════════════════════════════════════
        // MODO 3: Ponto Offset
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Cria pontos offset a partir de uma Polyline, paralelos ao alinhamento.
        /// Cada vértice vira um ponto V{n} tipo V, com cota herdada.
        /// </summary>
        public static (bool ok, string msg) RunOffset(Editor ed)
        {
            // Selecionar Polyline
            var selOpts = new PromptEntityOptions("\nSelecione a Polyline de referência: ");
            selOpts.SetRejectMessage("\nObjeto não é uma Polyline.");
            // Only Polyline entities are accepted by the pick, so the vertex and offset calls
            // below operate on that type.
            selOpts.AddAllowedClass(typeof(Polyline), true);
            selOpts.AllowNone = true;

            var selResult = ed.GetEntity(selOpts);
            if (selResult.Status != PromptStatus.OK) return (false, "");

            // Selecionar lado e distância
            var ptOptions = new PromptPointOptions(
                "\nClique no lado desejado do offset: ");
            ptOptions.AllowNone = true;
            var ptResult = ed.GetPoint(ptOptions);
            if (ptResult.Status != PromptStatus.OK) return (false, "");

            var distOptions = new PromptDoubleOptions(
                "\nDistância do offset (metros): ");
            // The distance is always positive; the side is decided later from the click, and Enter
            // takes 5 m.
            distOptions.AllowNegative = false;
            distOptions.AllowZero = false;
            distOptions.DefaultValue = 5.0;
            distOptions.UseDefaultValue = true;

            var distResult = ed.GetDouble(distOptions);
            if (distResult.Status != PromptStatus.OK) return (false, "");
            double distancia = distResult.Value;

            var mdiDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (mdiDoc.LockDocument())
            {
                var civilDoc = CivilApplication.ActiveDocument;
                var db = mdiDoc.Database;

                EnsureLayer(db, LAYER_PONTOS);

                // Guardar dados originais da Polyline ANTES do offset
                var polyVertices = new List<(double X, double Y)>();
                var cotasOriginais = new List<double>();
                var sigmasOriginais = new List<(double sigmaE, double sigmaN, double sigmaZ)>();

                Polyline originalPoly = null;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    originalPoly = tr.GetObject(selResult.ObjectId, OpenMode.ForRead) as Polyline;
                    // Fewer than two vertices gives no segment to offset, so the command stops
                    // before any entity is added.
                    if (originalPoly == null || originalPoly.NumberOfVertices < 2)
                    {
                        tr.Commit();
                        return (false, "Polyline inválida ou sem vértices suficientes.");
                    }

                    // Vertices are stored by index in drawing X/Y; Z is dropped, and elevation is
                    // taken from matching CogoPoints instead.
                    for (int ix = 0; ix < originalPoly.NumberOfVertices; ix++)
                    {
                        var pt = originalPoly.GetPoint3dAt(ix);
                        polyVertices.Add((pt.X, pt.Y));
                    }

                    // Procurar cota de cada vértice no desenho
                    foreach (var (vx, vy) in polyVertices)
                    {
                        double cota = 0;
                        var sigs = (sigmaE: 0.0, sigmaN: 0.0, sigmaZ: 0.0);
                        bool found = false;

                        // Linear scan over every CogoPoint for each vertex, so the cost grows as
                        // vertices × points; erased or unreadable entries are skipped.
                        foreach (ObjectId oid in civilDoc.CogoPoints)
                        {
                            if (!oid.IsValid || oid.IsErased) continue;
                            try
                            {
                                var cp = tr.GetObject(oid, OpenMode.ForRead) as CogoPoint;
                                if (cp == null) continue;
                                // Match tolerance is 1 mm on each axis separately; the first
                                // matching point wins and ends the scan.
                                if (Math.Abs(cp.Easting - vx) < 0.001 &&
                                    Math.Abs(cp.Northing - vy) < 0.001)
                                {
                                    cota = ReadCota(cp, tr);
                                    sigs = ReadSigmas(cp, tr);
                                    found = true;
                                    break;
                                }
                            }
                            catch { }
                        }

                        // An unmatched vertex keeps cota 0 and zero sigmas, and the user is warned
                        // with its coordinates.
                        if (!found)
                        {
                            ed.WriteMessage(
                                $"\nAviso: Vértice ({vx:F2}, {vy:F2}) sem CogoPoint — cota = 0.");
                        }

                        cotasOriginais.Add(cota);
                        sigmasOriginais.Add(sigs);
                    }

                    // Calcular offset da polyline
                    var ptForSide = originalPoly.GetClosestPointTo(ptResult.Value, false);
                    var derivSide = originalPoly.GetFirstDerivative(
                        originalPoly.GetParameterAtPoint(ptForSide));
                    var vecPt = ptResult.Value - ptForSide;
                    // 2D cross product of tangent and click vector. Example: tangent (1,0), click
                    // 2 units up, vector (0,2), gives 1·2 − 0·0 = 2.
                    double side = derivSide.X * vecPt.Y - derivSide.Y * vecPt.X;
                    // A click on the left of the direction, or exactly on the line (side ≥ 0),
                    // maps to a negative distance; a click on the right maps to a positive one.
                    double dist = (side >= 0) ? -distancia : distancia;

                    // An empty result means the offset could not be built at this distance;
                    // nothing has been written yet at this point.
                    var offsets = originalPoly.GetOffsetCurves(dist);
                    if (offsets.Count == 0)
                    {
                        tr.Commit();
                        return (false, "Offset impossível (polyline com auto-interseção?).");
                    }

                    // Only the first curve of the result is used and appended, even if the offset
                    // yields several pieces.
                    var objCurva = offsets[0] as Polyline;
                    if (objCurva == null)
                    {
                        tr.Commit();
                        return (false, "Resultado do offset não é uma Polyline.");
                    }

                    // The offset polyline is added to the current space and kept in the drawing
                    // together with the points created later.
                    var curSpace = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)
                        as BlockTableRecord;
                    curSpace!.AppendEntity(objCurva);
                    tr.AddNewlyCreatedDBObject(objCurva, true);
                    tr.Commit();
                }

                // Ler vértices da polyline de offset
                var offsetVertices = new List<(double X, double Y)>();

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    tr.Commit(); // flush anterior
                }

                // Reler a polyline original e recalcular o offset em nova transação
                int numVerts = 0;
                // The offset is rebuilt from the same polyline, click and distance, so it has the
                // same side and vertices as the curve just added; this copy is only read.
                using (var tr2 = db.TransactionManager.StartTransaction())
                {
                    var polyNova = tr2.GetObject(selResult.ObjectId, OpenMode.ForRead) as Polyline;
                    if (polyNova == null)
                    {
                        tr2.Commit();
                        return (false, "Erro ao reler polyline.");
                    }

                    var ptForSide2 = polyNova.GetClosestPointTo(ptResult.Value, false);
                    var derivSide2 = polyNova.GetFirstDerivative(
                        polyNova.GetParameterAtPoint(ptForSide2));
                    var vecPt2 = ptResult.Value - ptForSide2;
                    double side2 = derivSide2.X * vecPt2.Y - derivSide2.Y * vecPt2.X;
                    double dist2 = (side2 >= 0) ? -distancia : distancia;

                    var offsets2 = polyNova.GetOffsetCurves(dist2);
                    if (offsets2.Count == 0)
                    {
                        tr2.Commit();
                        return (false, "Erro no offset.");
                    }

                    var objCurva2 = offsets2[0] as Polyline;
                    if (objCurva2 == null)
                    {
                        tr2.Commit();
                        return (false, "Erro no offset.");
                    }

                    numVerts = objCurva2.NumberOfVertices;
                    for (int ix = 0; ix < numVerts; ix++)
                    {
                        var pt3 = objCurva2.GetPoint3dAt(ix);
                        offsetVertices.Add((pt3.X, pt3.Y));
                    }

                    // This copy was never added to the database, so it is disposed here rather
                    // than owned by a transaction.
                    objCurva2.Dispose();
                    tr2.Commit();
                }

                // ── Criar um CogoPoint para cada vértice offset ──
                int criados = 0;
                // Offset vertices pair with original vertices by index; if the counts differ, the
                // extra vertices on the longer list get no point.
                int numVertsToUse = Math.Min(offsetVertices.Count, cotasOriginais.Count);

                // A polyline de offset pode ter vértices em ordem diferente mas
                // na prática OffsetCurves preserva a ordem.

                for (int ix = 0; ix < numVertsToUse; ix++)
                {
                    var (ox, oy) = offsetVertices[ix];
                    double cota = ix < cotasOriginais.Count ? cotasOriginais[ix] : 0.0;
                    var sigs = ix < sigmasOriginais.Count
                        ? sigmasOriginais[ix]
                        : (sigmaE: 0.0, sigmaN: 0.0, sigmaZ: 0.0);

                    // Called once per vertex; each point is committed before the next call, so the
                    // rescan returns V{n+1}, V{n+2} and so on in turn.
                    string nome = GetNextVName(civilDoc, db);
                    // Cota and sigmas are copied unchanged from the original vertex with the same
                    // index, with method code "PA2".
                    CreateCogoPointWithCota(db, civilDoc, ox, oy, cota, nome, "PA2",
                        sigs.sigmaE, sigs.sigmaN, sigs.sigmaZ);
                    criados++;
                }

                // Counts every zero elevation, whether the vertex had no matching point or its
                // SIGEF cota read as 0.
                int semCota = cotasOriginais.Count(c => c == 0.0);
                string avisoCota = semCota > 0 ? $" ({semCota} sem cota original)" : "";
                return (true, $"Offset criado: {criados} ponto(s){avisoCota}.");
            }
        }

        // ══════════════════════════════════════════════════════════════
        // Helpers
        // ══════════════════════════════════════════════════════════════

        private static PromptEntityResult PromptCogoPoint(Editor ed, string message)
        {
            // Shared pick prompt: only CogoPoints (exact class) are accepted, and Enter returns a
            // non-OK status that the callers treat as cancel.
            var opts = new PromptEntityOptions(message);
            opts.SetRejectMessage("\nObjeto não é um CogoPoint.");
            opts.AddAllowedClass(typeof(CogoPoint), true);
            opts.AllowNone = true;
            return ed.GetEntity(opts);
        }

        /// <summary>
        /// Lê os sigmas (E, N, Z) de um CogoPoint, do PropertySet SIGEF.
        /// </summary>
        private static (double sigmaE, double sigmaN, double sigmaZ) ReadSigmas(
            CogoPoint cp, Transaction tr)
        {
            try
            {
                // The loop looks at the property sets on the point and reads from the first whose
                // definition name is SIGEF, ignoring case.
                var propSetIds = PropertyDataServices.GetPropertySets(cp);
                foreach (ObjectId psId in propSetIds)
                {
                    PropertySet? psSigef;
                    try { psSigef = tr.GetObject(psId, OpenMode.ForRead) as PropertySet; }
                    catch { continue; }
                    if (psSigef == null) continue;
                    if (!string.Equals(psSigef.PropertySetDefinitionName, "SIGEF",
                        StringComparison.OrdinalIgnoreCase))
                        continue;

                    double sigmaE = 0, sigmaN = 0, sigmaZ = 0;
                    // Each sigma is read independently; a missing field or a value that cannot
                    // convert leaves that sigma at 0 without affecting the others.
                    try { sigmaE = Convert.ToDouble(psSigef.GetAt(
                        psSigef.PropertyNameToId("02-SIGMA_E")), CultureInfo.InvariantCulture); } catch { }
                    try { sigmaN = Convert.ToDouble(psSigef.GetAt(
                        psSigef.PropertyNameToId("03-SIGMA_N")), CultureInfo.InvariantCulture); } catch { }
                    try { sigmaZ = Convert.ToDouble(psSigef.GetAt(
                        psSigef.PropertyNameToId("04-SIGMA_Z")), CultureInfo.InvariantCulture); } catch { }
                    return (sigmaE, sigmaN, sigmaZ);
                }
            }
            catch { }
            // No SIGEF set, or any failure while listing sets, yields (0,0,0), which the callers
            // average like real values.
            return (0, 0, 0);
        }

        /// <summary>
        /// Lê a cota do PropertySet SIGEF de um CogoPoint.
        /// </summary>
        private static double ReadCota(CogoPoint cp, Transaction tr)
        {
            try
            {
                // Same lookup as ReadSigmas: the first SIGEF set found decides the result.
                var propSetIds = PropertyDataServices.GetPropertySets(cp);
                foreach (ObjectId psId in propSetIds)
                {
                    PropertySet? psSigef;
                    try { psSigef = tr.GetObject(psId, OpenMode.ForRead) as PropertySet; }
                    catch { continue; }
                    if (psSigef == null) continue;
                    if (!string.Equals(psSigef.PropertySetDefinitionName, "SIGEF",
                        StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        // A missing or unconvertible "05-COTA" leaves the loop and returns 0
                        // rather than trying a later set.
                        return Convert.ToDouble(
                            psSigef.GetAt(psSigef.PropertyNameToId("05-COTA")), CultureInfo.InvariantCulture);
                    }
                    catch { break; }
                }
            }
            catch { }
            // 0.0 doubles as "no elevation", so callers cannot tell a missing cota from a real
            // zero.
            return 0.0;
        }

        /// <summary>
        /// Gera o próximo nome V sequencial, buscando entre os CogoPoints.
        /// </summary>
        private static string GetNextVName(CivilDocument civilDoc, Database db)
        {
            // Starts at 0, so a drawing with no V-named points yields V1.
            int maxNum = 0;
            // Names like "v7" count too; names such as "V7a" or "PV3" do not match.
            var regex = new Regex(@"^V(\d+)$", RegexOptions.IgnoreCase);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oid in civilDoc.CogoPoints)
                {
                    if (!oid.IsValid || oid.IsErased) continue;
                    try
                    {
                        var cp = tr.GetObject(oid, OpenMode.ForRead) as CogoPoint;
                        // Points without a name are ignored.
                        if (cp?.PointName == null) continue;
                        var m = regex.Match(cp.PointName);
                        if (m.Success)
                        {
                            // A digit run too long for int throws, and the catch skips that point
                            // without stopping the scan.
                            int n = int.Parse(m.Groups[1].Value);
                            if (n > maxNum) maxNum = n;
                        }
                    }
                    catch { }
                }
                tr.Commit();
            }

            // Example: existing V3, v10 and V2 give maxNum = 10 and the name "V11"; gaps are never
            // reused.
            return $"V{maxNum + 1}";
        }

        /// <summary>
        /// Cria um CogoPoint com cota arredondada a 3 casas e grava o PropertySet SIGEF.
        /// Tenta criar o PropertySet antes de ler — garantindo que existe.
        /// </summary>
        private static void CreateCogoPointWithCota(
            Database db,
            CivilDocument civilDoc,
            double x, double y, double cota,
            string nome,
            string metodo = "",
            double sigmaE = 0.0, double sigmaN = 0.0, double sigmaZ = 0.0)
        {
            // Arredondar cota e sigmas a 3 casas
            cota = Math.Round(cota, 3);
            // Values are rounded before storage, e.g. 103.45678 becomes 103.457; the point's Z
            // below uses the rounded cota.
            sigmaE = Math.Round(sigmaE, 3);
            sigmaN = Math.Round(sigmaN, 3);
            sigmaZ = Math.Round(sigmaZ, 3);

            // Obter PropertySetDefinition SIGEF
            ObjectId psDef = ObjectId.Null;
            try
            {
                // If the drawing has no SIGEF definition, psDef stays null and the point is
                // created without any property set.
                psDef = new DictionaryPropertySetDefinitions(db).GetAt("SIGEF");
            }
            catch { }

            // Obter estilo do ponto
            ObjectId pointStyleId = ObjectId.Null;
            // A missing style leaves pointStyleId null and the style assignment below is skipped.
            try { pointStyleId = civilDoc.Styles.PointStyles[STYLE_NAME]; }
            catch { }

            // ── Criar CogoPoint ──
            ObjectId objId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The point is placed at the rounded elevation, so its Z matches the value later
                // written to "05-COTA".
                objId = civilDoc.CogoPoints.Add(
                    new Point3d(x, y, cota),
                    true);

                var cp = tr.GetObject(objId, OpenMode.ForWrite) as CogoPoint;
                if (cp != null)
                {
                    // The name from GetNextVName replaces whatever name the point received on
                    // creation.
                    cp.PointName = nome;
                    if (!pointStyleId.IsNull)
                        cp.StyleId = pointStyleId;
                    // Requires the layer to exist, which each mode ensures through EnsureLayer
                    // before calling this.
                    cp.Layer = LAYER_PONTOS;
                }

                tr.Commit();
            }

            // ── Criar PropertySet (FORA da transação principal) ──
            if (!psDef.IsNull)
            {
                try
                {
                    // The property set is attached in its own committed transaction after the
                    // point exists, before a third transaction fills its fields.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var cp = tr.GetObject(objId, OpenMode.ForWrite) as CogoPoint;
                        if (cp != null)
                            PropertyDataServices.AddPropertySet(cp, psDef);
                        tr.Commit();
                    }
                }
                catch { }
            }

            // ── Preencher campos do PropertySet ──
            if (!psDef.IsNull)
            {
                try
                {
                    // Failures here are swallowed, so the point remains even if no field could be
                    // written.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var cp = tr.GetObject(objId, OpenMode.ForWrite) as CogoPoint;
                        if (cp == null) { tr.Commit(); return; }

                        var propSetIds = PropertyDataServices.GetPropertySets(cp);
                        foreach (ObjectId psId in propSetIds)
                        {
                            PropertySet? psSigef;
                            try { psSigef = tr.GetObject(psId, OpenMode.ForRead) as PropertySet; }
                            catch { continue; }
                            if (psSigef == null) continue;
                            if (!string.Equals(psSigef.PropertySetDefinitionName, "SIGEF",
                                StringComparison.OrdinalIgnoreCase)) continue;

                            // The set is reopened for write only after it is confirmed to be
                            // SIGEF.
                            var psWrite = tr.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                            if (psWrite == null) break;

                            // Cota
                            try { psWrite.SetAt(
                                psWrite.PropertyNameToId("05-COTA"),
                                cota.ToString("F3", CultureInfo.InvariantCulture)); }
                            catch { }

                            // Método (só se informado)
                            if (string.IsNullOrEmpty(metodo)) break;
                            // Sigmas are written only when a method code is given; with an empty
                            // metodo only the cota is stored.
                            try { psWrite.SetAt(
                                psWrite.PropertyNameToId("01-MÉTODO_DE_POSICIONAMENTO"), metodo); }
                            catch { }

                            // Sigmas
                            try { psWrite.SetAt(
                                psWrite.PropertyNameToId("02-SIGMA_E"),
                                sigmaE.ToString("F3", CultureInfo.InvariantCulture)); }
                            catch { }
                            // All numbers are stored as invariant-culture text with three
                            // decimals, e.g. "0.030".
                            try { psWrite.SetAt(
                                psWrite.PropertyNameToId("03-SIGMA_N"),
                                sigmaN.ToString("F3", CultureInfo.InvariantCulture)); }
                            catch { }
                            try { psWrite.SetAt(
                                psWrite.PropertyNameToId("04-SIGMA_Z"),
                                sigmaZ.ToString("F3", CultureInfo.InvariantCulture)); }
                            catch { }
                            // Only the first SIGEF set on the point is filled.
                            break;
                        }

                        tr.Commit();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates a layer with default properties when the name is absent; an existing layer is
        /// left untouched.
        /// </summary>
        private static void EnsureLayer(Database db, string name)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // An existing layer ends here without reopening the table for write.
                if (lt == null || lt.Has(name)) { tr.Commit(); return; }

                // The table is upgraded to write only when a new record has to be added.
                lt.UpgradeOpen();
                // The new layer record receives only a name, so all other layer properties keep
                // their defaults.
                var ltr = new LayerTableRecord { Name = name };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
                tr.Commit();
            }
        }
    }
}
