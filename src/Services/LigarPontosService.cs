/*
 * Joins Civil 3D COGO points into polylines. It asks once for 2D or 3D and for open or closed,
 * then loops over point selections, making one polyline in the current space from each selection.
 * Each pass reads the points in one transaction (LerPontos), sorts them by point number and builds
 * the entity in a second transaction (CriarPolyline2d or CriarPolyline3d). The 3D choice decides
 * whether elevation is kept. The loop ends on Escape or an empty selection, and the method returns
 * the number of polylines and the total number of vertices.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services;

public static class LigarPontosService
{
    public static (int QtPolylines, int QtPontosTotal) Executar()
    {
        var acDoc = Application.DocumentManager.MdiActiveDocument;
        // With no active document there is no editor to prompt, so zero counts are returned.
        if (acDoc == null) return (0, 0);

        var ed = acDoc.Editor;

        // Pergunta tipo 2D ou 3D
        var pko = new PromptKeywordOptions("\nTipo de polyline [2D/3D] <2D>: ");
        pko.Keywords.Add("2D");
        pko.Keywords.Add("3D");
        pko.Keywords.Default = "2D";
        pko.AllowNone = true;
        var pr = ed.GetKeywords(pko);
        // Only Cancel aborts here; any other status goes on and is read through StringResult
        // below.
        if (pr.Status == PromptStatus.Cancel) return (0, 0);
        // Only an exact "3D" result selects 3D mode; any other result falls back to 2D.
        bool modo3d = pr.StringResult == "3D";

        // Pergunta Aberta ou Fechada
        var pko2 = new PromptKeywordOptions("\nTipo de polyline [Fechada/Aberta] <Fechada>: ");
        pko2.Keywords.Add("Fechada");
        pko2.Keywords.Add("Aberta");
        pko2.Keywords.Default = "Fechada";
        pko2.AllowNone = true;
        var pr2 = ed.GetKeywords(pko2);
        if (pr2.Status == PromptStatus.Cancel) return (0, 0);
        // The polyline is closed unless "Aberta" comes back, so the Fechada default holds even
        // when the result string is empty.
        bool fechar = pr2.StringResult != "Aberta";

        // Filtro para selecionar apenas CogoPoints
        var filtro = new SelectionFilter(new[] { new TypedValue(0, "AECC_COGO_POINT") });

        // These are running totals across every pass of the loop, reported at the end and
        // returned.
        int qtPolylines   = 0;
        int qtPontosTotal = 0;

        // Repete seleção até cancelar
        string msg = "\nSelecione os CogoPoints (ESC para sair, janela/crossing + Enter para criar): ";

        while (true)
        {
            var opts = new PromptSelectionOptions { MessageForAdding = msg };
            var psr  = ed.GetSelection(opts, filtro);

            // Any non-OK status, such as Escape or Enter with nothing picked, ends the loop.
            // Polylines already created stay in the drawing.
            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
                break;

            // A single point cannot form a segment, so the user is prompted again without leaving
            // the loop.
            if (psr.Value.Count < 2)
            {
                ed.WriteMessage("\nMínimo 2 pontos necessários. Selecione novamente ou ESC para sair.");
                continue;
            }

            var ids    = psr.Value.GetObjectIds();
            var pontos = LerPontos(acDoc, ids, modo3d);

            // LerPontos can drop ids that are erased or not COGO points. For example, if 3 are
            // picked and 2 are dropped, only 1 remains and the user is prompted again.
            if (pontos.Count < 2)
            {
                ed.WriteMessage("\nMínimo 2 pontos válidos. Selecione novamente ou ESC para sair.");
                continue;
            }

            // Ordena por PointNumber crescente
            pontos.Sort((a, b) => a.Number.CompareTo(b.Number));

            // n is the number of vertices written, which is the count of points read.
            int n = modo3d
                ? CriarPolyline3d(acDoc, pontos, fechar)
                : CriarPolyline2d(acDoc, pontos, fechar);

            if (n > 0)
            {
                qtPolylines++;
                qtPontosTotal += n;
                string tipo   = modo3d ? "3D" : "2D";
                string tipoAb = fechar ? "fechada" : "aberta";
                ed.WriteMessage($"\nPolyline {tipo} {tipoAb} criada com {n} pontos " +
                                $"(PointNumber {pontos[0].Number} a {pontos[^1].Number}). " +
                                $"Total: {qtPolylines}. Selecione mais pontos ou ESC para sair.");
            }
        }

        if (qtPolylines > 0)
        {
            string tipo = modo3d ? "3D" : "2D";
            ed.WriteMessage($"\nLigar Pontos finalizado — {qtPolylines} polyline(s) {tipo} criada(s) " +
                            $"com {qtPontosTotal} ponto(s) total.\n");
        }

        return (qtPolylines, qtPontosTotal);
    }

    // ── Leitura ───────────────────────────────────────────────────────────────

    private static List<PontoLido> LerPontos(Document acDoc, ObjectId[] objectIds, bool modo3d)
    {
        var lista = new List<PontoLido>();
        var db   = acDoc.Database;

        // The document is locked and read inside a transaction; the commit only ends the read-only
        // transaction.
        using (acDoc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var objId in objectIds)
            {
                // Ids that no longer refer to a live object are skipped instead of failing
                // GetObject.
                if (!objId.IsValid || objId.IsErased) continue;

                // The pattern match skips anything that is not a CogoPoint, so the list can be
                // shorter than the id array.
                if (tr.GetObject(objId, OpenMode.ForRead) is not CogoPoint pt) continue;

                // In 2D mode the elevation is dropped, so every point lies at Z 0.
                double z = modo3d ? pt.Elevation : 0.0;
                lista.Add(new PontoLido(pt.PointNumber, pt.Easting, pt.Northing, z));
            }
            tr.Commit();
        }

        return lista;
    }

    // ── Polyline 2D no model space ────────────────────────────────────────────

    private static int CriarPolyline2d(Document acDoc, List<PontoLido> pontos, bool fechar)
    {
        var db = acDoc.Database;

        using (acDoc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The current space (model or paper) is opened for write so the new entity can be
            // appended to it.
            var ms = (BlockTableRecord)tr.GetObject(
                db.CurrentSpaceId, OpenMode.ForWrite);

            var pline = new Polyline();

            for (int i = 0; i < pontos.Count; i++)
            {
                var p = pontos[i];
                // Index i appends the vertices in sorted order; bulge 0 and widths 0 give
                // straight, thin segments.
                pline.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
            }

            // Closing adds a segment from the last vertex back to the first.
            pline.Closed = fechar;
            ms.AppendEntity(pline);
            // Registering the entity with the transaction is what makes the commit store it in the
            // database.
            tr.AddNewlyCreatedDBObject(pline, true);
            tr.Commit();

            return pontos.Count;
        }
    }

    // ── Polyline 3D (Polyline3d) no model space ───────────────────────────────

    private static int CriarPolyline3d(Document acDoc, List<PontoLido> pontos, bool fechar)
    {
        var db = acDoc.Database;

        using (acDoc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(
                db.CurrentSpaceId, OpenMode.ForWrite);

            var vertices = new Point3dCollection();
            foreach (var p in pontos)
                vertices.Add(new Point3d(p.X, p.Y, p.Z));

            // SimplePoly draws straight segments through the vertices in collection order, and the
            // closed flag is passed to the constructor.
            var pline3d = new Polyline3d(Poly3dType.SimplePoly, vertices, fechar);

            ms.AppendEntity(pline3d);
            tr.AddNewlyCreatedDBObject(pline3d, true);
            tr.Commit();

            return pontos.Count;
        }
    }

    // ── Struct auxiliar ───────────────────────────────────────────────────────

    private record struct PontoLido(uint Number, double X, double Y, double Z);
}
