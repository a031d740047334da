// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.ApplicationServices[.Core]): the
// application, its documents and system variables. One document is active at a time; the start
// program (stubs/AcadHost) and tests open it with DocumentCollection.Abrir. Not Autodesk code.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class DocumentLock : IDisposable
    {
        private readonly Document _doc;
        internal DocumentLock(Document doc) { _doc = doc; _doc.Travas++; }
        public void Dispose() { _doc.Travas--; }
    }

    public partial class Document
    {
        internal int Travas;
        internal Document(string name) { Name = name; Database = new Database { Filename = name }; Editor = new Editor(this); }
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public DocumentLock LockDocument() => new(this);
        /// <summary>Commands sent here are queued; the start program runs them after the current one.</summary>
        public List<string> ComandosEnviados { get; } = new();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => ComandosEnviados.Add(command);
    }

    public partial class DocumentCollection
    {
        private readonly List<Document> _docs = new();
        public Document? MdiActiveDocument { get; set; }

        /// <summary>Opens (in memory) the drawing with this name and makes it active. Not part of the host API.</summary>
        public Document Abrir(string name)
        {
            var d = new Document(name);
            _docs.Add(d);
            MdiActiveDocument = d;
            return d;
        }

        /// <summary>Closes the drawing. Not part of the host API.</summary>
        public void Fechar(Document d)
        {
            _docs.Remove(d);
            if (MdiActiveDocument == d) MdiActiveDocument = _docs.LastOrDefault();
        }
    }

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    /// <summary>The acmgd entry point: forwards to Core.Application.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void ShowModelessWindow(System.Windows.Window w) => Core.Application.ShowModelessWindow(w);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> _vars = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DWGPREFIX"] = "", ["DWGNAME"] = "Drawing1.dwg", ["INSUNITS"] = (short)6, ["LUNITS"] = (short)2,
            ["LUPREC"] = (short)4, ["CANNOSCALEVALUE"] = 1.0, ["ACADVER"] = "25.0s", ["WSCURRENT"] = "Civil 3D",
            ["VIEWTWIST"] = 0.0, // plan view, no twist
        };

        public static DocumentCollection DocumentManager { get; } = new();
        public static event EventHandler? Idle;
        public static event SystemVariableChangedEventHandler? SystemVariableChanged;

        /// <summary>Raises Idle once (the start program calls it after loading). Not part of the host API.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name)
        {
            var doc = DocumentManager.MdiActiveDocument;
            if (doc != null && name.Equals("DWGNAME", StringComparison.OrdinalIgnoreCase)) return System.IO.Path.GetFileName(doc.Name);
            if (doc != null && name.Equals("DWGPREFIX", StringComparison.OrdinalIgnoreCase))
            {
                var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(doc.Name)) ?? "";
                return dir.EndsWith(System.IO.Path.DirectorySeparatorChar) ? dir : dir + System.IO.Path.DirectorySeparatorChar;
            }
            return _vars.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name);
        }

        public static void ShowModelessWindow(System.Windows.Window w) => w.Show();
    }
}
