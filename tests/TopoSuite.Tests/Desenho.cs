// Test helper: a drawing on the host stand-in, in a temp folder, with the objects the commands read.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Tests;

/// <summary>Tests that share the static host (active document, stdin/stdout) run one at a time.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public class HostCollection { }

/// <summary>
/// Owns a fresh temp folder, one opened document and the redirected console; tests hold it in a
/// using block so Dispose restores the console and removes the folder even when an assertion
/// throws.
/// </summary>
internal sealed class Desenho : IDisposable
{
    public string Pasta { get; }
    public Document Doc { get; }
    public Database Db => Doc.Database;
    public CivilDocument Civil => CivilApplication.GetCivilDocument(Db);
    /// <summary>
    /// Field initialisers run before the constructor body swaps the streams, so these keep the
    /// original reader and writer for Dispose.
    /// </summary>
    private readonly TextReader _in = Console.In;
    private readonly TextWriter _out = Console.Out;
    public StringWriter Saida { get; } = new();

    public Desenho(string nome = "teste.dwg")
    {
        // The "N" format gives 32 hex digits with no dashes, so each instance gets its own folder
        // and nothing written beside the drawing is shared between tests.
        Pasta = Path.Combine(Path.GetTempPath(), "toposuite-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Pasta);
        Doc = CoreApp.DocumentManager.Abrir(Path.Combine(Pasta, nome));
        // Anything a command writes through the console lands in Saida, which tests read back with
        // ToString.
        Console.SetOut(Saida);
    }

    /// <summary>Feeds the command-line answers, one per line.</summary>
    public void Respostas(params string[] linhas) => Console.SetIn(new StringReader(string.Join("\n", linhas) + "\n"));

    /// <summary>
    /// Commits only after f returns; if f throws, the using disposes the transaction without
    /// Commit, so nothing f changed is kept.
    /// </summary>
    public T Em<T>(Func<Transaction, T> f)
    {
        using var tr = Db.TransactionManager.StartTransaction();
        var r = f(tr);
        tr.Commit();
        return r;
    }

    /// <summary>
    /// The block table is only read to find model space, and the record is opened for write so
    /// callers can append to it in the same transaction.
    /// </summary>
    public BlockTableRecord ModelSpace(Transaction tr)
        => (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

    /// <summary>
    /// AppendEntity and AddNewlyCreatedDBObject run in the same transaction, so the new entity is
    /// committed together with it.
    /// </summary>
    public ObjectId Adicionar(Entity e) => Em(tr => { var id = ModelSpace(tr).AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; });

    /// <summary>
    /// Zero bulge and widths give straight sides; inserting at the current count keeps the given
    /// order, so four corners make a closed four-sided ring.
    /// </summary>
    public static Polyline Poligono(params (double x, double y)[] pts)
    {
        var pl = new Polyline { Closed = true };
        foreach (var (x, y) in pts) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        return pl;
    }

    public ObjectId Ponto(double e, double n, double z, string nome, string desc = "")
        => Em(tr =>
        {
            // The name is set on the created point afterwards, in the same transaction, so it is
            // committed along with the point.
            var id = Civil.CogoPoints.Add(new Point3d(e, n, z), desc, true);
            ((CogoPoint)tr.GetObject(id, OpenMode.ForWrite)).PointName = nome;
            return id;
        });

    public ObjectId Site(string nome = "Site 1") => Em(_ => Autodesk.Civil.DatabaseServices.Site.Create(Civil, nome));

    public ObjectId Parcela(ObjectId siteId, string nome, params (double x, double y)[] pts)
        => Em(tr => ((Site)tr.GetObject(siteId, OpenMode.ForWrite)).CriarParcela(Poligono(pts), nome));

    public void Dispose()
    {
        Console.SetIn(_in);
        Console.SetOut(_out);
        CoreApp.DocumentManager.Fechar(Doc);
        // Clears every pooled SQLite connection so no open handle is left on a file inside the
        // folder when it is deleted; delete errors are swallowed, so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pasta, true); } catch { }
    }
}
