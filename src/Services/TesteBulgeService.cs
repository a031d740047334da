/*
 * Lists the boundary vertices of one user-picked parcel on the command line. After a filtered
 * entity prompt, it opens the parcel read-only inside a document lock and a transaction. It then
 * walks the first loop of the parcel's COM object through late binding, printing each vertex's
 * index, start coordinates, bulge and segment kind as one row, followed by the vertex count and
 * the area. Any failure during that walk is reported as a message instead of being thrown, and the
 * transaction is committed on every path that reaches it.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Civil.DatabaseServices;

namespace TopoSuite.Services
{
    public static class TesteBulgeService
    {
        public static void Executar()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            var opts = new PromptEntityOptions("\nSelecione uma Parcela (lote urbano): ");
            opts.SetRejectMessage("\nPrecisa ser uma Parcela do Civil 3D.");
            // Passing false for exact match also admits classes derived from Parcel.
            opts.AddAllowedClass(typeof(Parcel), false);
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) return;

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
            var parcel = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Parcel;
            if (parcel == null) { ed.WriteMessage("\nEntidade não é uma Parcela."); tr.Commit(); return; }

            ed.WriteMessage($"\n== Teste Bulge: Parcela \"{parcel.Name}\" ==");
            try
            {
                // Members are resolved through dynamic only at runtime, so a wrong member name
                // surfaces as an exception in the catch below.
                dynamic acad = parcel.AcadObject;
                if (acad == null) { ed.WriteMessage("\n[ERRO] parcel.AcadObject retornou null."); tr.Commit(); return; }
                dynamic loops = acad.ParcelLoops;
                dynamic loop  = loops[0];

                int i = 0;
                ed.WriteMessage("\n  #  | X                 | Y                 | Bulge             | Tipo");
                ed.WriteMessage("\n -----+-------------------+-------------------+-------------------+-------");
                foreach (dynamic vtx in loop)
                {
                    double x = (double)vtx.StartX;
                    double y = (double)vtx.StartY;
                    double b = 0.0;
                    // A vertex without a readable bulge keeps 0 and is listed as a straight
                    // segment.
                    try { b = (double)vtx.Bulge; } catch { }
                    // Example: bulge 0.5 gives "Arco AH", -0.5 gives "Arco H ", and 1e-10 gives
                    // "Reta". The trailing space keeps the column width equal.
                    string tipo = Math.Abs(b) < 1e-9 ? "Reta" : (b > 0 ? "Arco AH" : "Arco H ");
                    ed.WriteMessage($"\n {i,3} | {x,17:F4} | {y,17:F4} | {b,17:F10} | {tipo}");
                    i++;
                }
                ed.WriteMessage($"\n Total: {i} vértice(s).");
                // Invariant culture forces a dot as the decimal separator whatever the user's
                // locale.
                ed.WriteMessage("\n Parcel.Area: " + parcel.Area.ToString("F4", CultureInfo.InvariantCulture) + " m²");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[ERRO] " + ex.GetType().Name + ": " + ex.Message);
                if (ex.InnerException != null) ed.WriteMessage("\n  Inner: " + ex.InnerException.Message);
            }
            tr.Commit();
            } // using tr
        }
    }
}
