// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.EditorInput): the command line.
// Every prompt writes its message to standard output and reads its answer from standard input,
// one line each: a keyword, a number, a point as "x,y[,z]", an entity by its handle (hex), a
// selection as handles separated by spaces or commas (or ALL). An empty line is Enter
// (PromptStatus.None, or the default where one is set); end of input is Cancel. Not Autodesk code.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Keyword
    {
        public Keyword(string globalName, string localName) { GlobalName = globalName; LocalName = localName; }
        public string GlobalName { get; }
        public string LocalName { get; }
    }

    public partial class KeywordCollection : List<Keyword>
    {
        public string? Default { get; set; }
        public void Add(string name) => Add(new Keyword(name, name));
        /// <summary>
        /// An answer counts as a keyword when it equals a local or global name in any letter case.
        /// Failing that, it counts when it is the start of a local name, and the first keyword in
        /// list order wins, so with Left before Line the answer "L" gives Left. AutoCAD decides
        /// abbreviations from the capital letters in each keyword instead.
        /// </summary>
        internal string? Achar(string texto) =>
            this.FirstOrDefault(k => k.LocalName.Equals(texto, StringComparison.OrdinalIgnoreCase) || k.GlobalName.Equals(texto, StringComparison.OrdinalIgnoreCase))?.GlobalName
            ?? this.FirstOrDefault(k => k.LocalName.StartsWith(texto, StringComparison.OrdinalIgnoreCase))?.GlobalName;
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new();
        /// <summary>
        /// The keywords are added with each global name also used as its local name, and the
        /// message is kept whole. AutoCAD pairs the global names with the local names written in
        /// the message's brackets.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var k in globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
    }

    public partial class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public partial class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type t, bool exact)> _permitidas = new();
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public string RejectMessage { get; private set; } = "";
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => _permitidas.Add((type, exactMatch));
        internal bool Permite(Type t) => _permitidas.Count == 0 || _permitidas.Any(p => p.exact ? p.t == t : p.t.IsAssignableFrom(t));
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus s, string str) { Status = s; StringResult = str; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, Point3d p, string kw = "") : base(s, kw) { Value = p; }
        public Point3d Value { get; }
    }

    public partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus s, double v, string kw = "") : base(s, kw) { Value = v; }
        public double Value { get; }
    }

    public partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus s, int v, string kw = "") : base(s, kw) { Value = v; }
        public int Value { get; }
    }

    public partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, ObjectId id, string kw = "") : base(s, kw) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public partial class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(List<ObjectId> ids) { _ids = ids; }
        public int Count => _ids.Count;
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet? v) { Status = s; Value = v!; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        public TypedValue[] Values { get; }
        internal bool Aceita(DBObject o)
        {
            foreach (var tv in Values)
            {
                var padrao = tv.Value?.ToString() ?? "";
                bool Casa(string v) => padrao.Split(',').Any(p => p.Trim() == "*" || string.Equals(p.Trim(), v, StringComparison.OrdinalIgnoreCase));
                // Only group codes 0 (object type) and 8 (layer) are tested, each as a comma list
                // of exact names or a bare *. Every other code, operators included, is passed
                // over, and patterns such as LINE* match nothing here, while AutoCAD applies all
                // codes and wildcard patterns.
                if (tv.TypeCode == (int)DxfCode.Start && !Casa(o.GetRXClass().DxfName)) return false;
                if (tv.TypeCode == (int)DxfCode.LayerName && !(o is Entity e && Casa(e.Layer))) return false;
            }
            return true;
        }
    }

    public partial class Editor
    {
        private readonly Document _doc;
        internal Editor(Document doc) { _doc = doc; }

        public void WriteMessage(string message) => Console.Write(message);
        /// <summary>
        /// This does nothing in the stub, since there is no screen to redraw, whereas in AutoCAD it
        /// refreshes the display.
        /// </summary>
        public void UpdateScreen() { }

        /// <summary>Writes the prompt and reads one answer line; null is end of input (Cancel).</summary>
        private static string? Ler(string mensagem)
        {
            Console.Write(mensagem);
            var l = Console.In.ReadLine();
            if (l != null) Console.WriteLine(l);
            return l?.Trim();
        }

        private static bool TentarNumero(string s, out double v)
            => double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        internal static bool TentarPonto(string s, out Point3d p)
        {
            p = default;
            var partes = s.Split(',');
            if (partes.Length < 2 || partes.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < partes.Length; i++)
                if (!double.TryParse(partes[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            var l = Ler(o.Message);
            if (l == null) return new(PromptStatus.Cancel, "");
            if (l.Length == 0)
                return o.Keywords.Default != null ? new(PromptStatus.OK, o.Keywords.Default) : new(o.AllowNone ? PromptStatus.None : PromptStatus.Error, "");
            var kw = o.Keywords.Achar(l);
            if (kw != null) return new(PromptStatus.OK, kw);
            // An unknown answer returns Error at once, while AutoCAD repeats the prompt until it
            // gets a valid keyword or a cancel. GetPoint, GetDouble and GetInteger likewise return
            // Error on input they cannot read.
            return new(PromptStatus.Error, "");
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            var l = Ler(o.Message);
            if (l == null) return new(PromptStatus.Cancel, default);
            if (l.Length == 0) return new(PromptStatus.None, default);
            if (TentarPonto(l, out var p)) return new(PromptStatus.OK, p);
            var kw = o.Keywords.Achar(l);
            return kw != null ? new(PromptStatus.Keyword, default, kw) : new(PromptStatus.Error, default);
        }

        public PromptPointResult GetCorner(PromptCornerOptions o) => GetPoint(o);

        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            var l = Ler(o.Message);
            if (l == null) return new(PromptStatus.Cancel, 0);
            if (l.Length == 0) return o.UseDefaultValue ? new(PromptStatus.OK, o.DefaultValue) : new(PromptStatus.None, 0);
            if (TentarNumero(l, out var v))
            {
                // A negative or zero value that the options forbid returns Error together with
                // that value, instead of the repeated prompt that AutoCAD gives.
                if ((!o.AllowNegative && v < 0) || (!o.AllowZero && v == 0)) return new(PromptStatus.Error, v);
                return new(PromptStatus.OK, v);
            }
            var kw = o.Keywords.Achar(l);
            return kw != null ? new(PromptStatus.Keyword, 0, kw) : new(PromptStatus.Error, 0);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            var l = Ler(o.Message);
            if (l == null) return new(PromptStatus.Cancel, 0);
            if (l.Length == 0) return new(PromptStatus.None, 0);
            if (int.TryParse(l, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            {
                if ((!o.AllowNegative && v < 0) || (!o.AllowZero && v == 0)) return new(PromptStatus.Error, v);
                return new(PromptStatus.OK, v);
            }
            var kw = o.Keywords.Achar(l);
            return kw != null ? new(PromptStatus.Keyword, 0, kw) : new(PromptStatus.Error, 0);
        }

        private ObjectId? PorHandle(string texto)
        {
            if (!long.TryParse(texto, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) return null;
            return _doc.Database.TryGetObjectId(new Handle(h), out var id) ? id : null;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var l = Ler(o.Message);
                if (l == null) return new(PromptStatus.Cancel, ObjectId.Null);
                if (l.Length == 0) return new(o.AllowNone ? PromptStatus.None : PromptStatus.Error, ObjectId.Null);
                var kw = o.Keywords.Achar(l);
                if (kw != null && PorHandle(l) == null) return new(PromptStatus.Keyword, ObjectId.Null, kw);
                var id = PorHandle(l);
                if (id == null || id.Value.IsErased) return new(PromptStatus.Error, ObjectId.Null);
                var obj = id.Value.Obj!;
                if (!o.Permite(obj.GetType())) { WriteMessage(o.RejectMessage); continue; }
                return new(PromptStatus.OK, id.Value);
            }
        }

        public PromptSelectionResult GetSelection(SelectionFilter? filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter? filter)
        {
            var l = Ler(string.IsNullOrEmpty(o.MessageForAdding) ? "\nSelecione objetos: " : o.MessageForAdding);
            if (l == null) return new(PromptStatus.Cancel, null);
            if (l.Length == 0) return new(PromptStatus.Error, null);
            IEnumerable<DBObject> candidatos;
            if (l.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                candidatos = EntidadesDoModelo();
            else
                candidatos = l.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(PorHandle).Where(i => i != null && !i.Value.IsErased).Select(i => i!.Value.Obj!);
            var ids = candidatos.Where(c => filter == null || filter.Aceita(c)).Select(c => c.ObjectId).Distinct().ToList();
            return ids.Count == 0 ? new(PromptStatus.Error, null) : new(PromptStatus.OK, new SelectionSet(ids));
        }

        private IEnumerable<DBObject> EntidadesDoModelo()
        {
            var db = _doc.Database;
            var bt = (BlockTable)db.BlockTableId.Obj!;
            var ms = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].Obj!;
            return ms.Select(i => i.Obj!).ToList();
        }
    }
}
