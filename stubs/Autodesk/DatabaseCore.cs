// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.DatabaseServices): an in-memory
// drawing database — objects with ObjectIds and Handles, transactions that open, add, erase and
// commit, the block table with model space, the layer table, the named-objects dictionary and
// system variables. Written from the plug-in's calls; not Autodesk code.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public bool Equals(Handle o) => o.Value == Value;
        public override bool Equals(object? o) => o is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj) { Obj = obj; }
        internal DBObject? Obj { get; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null;
        public bool IsErased => Obj?.IsErased ?? false;
        public Handle Handle => Obj?.Handle ?? default;
        public bool Equals(ObjectId o) => ReferenceEquals(o.Obj, Obj);
        public override bool Equals(object? o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({Handle})";
    }

    public partial class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public partial class DBObject : Runtime.DisposableWrapper
    {
        public ObjectId ObjectId { get; internal set; }
        public Handle Handle { get; internal set; }
        public Database? Database { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; internal set; }

        public void Erase()
        {
            IsErased = true;
            Database?.CurrentTransaction?.NoteErased(this, true);
        }
        /// <summary>
        /// This does nothing in the stub, since open modes are not tracked. In AutoCAD it changes
        /// an object opened for read so that it is open for write.
        /// </summary>
        public void UpgradeOpen() { }
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    /// <summary>The drawing: every object by handle, the symbol tables and system variables.</summary>
    public partial class Database
    {
        private readonly Dictionary<long, DBObject> _objetos = new();
        private long _proximoHandle = 0x10;
        internal Transaction? CurrentTransaction => TransactionManager.TopTransaction;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            var bt = new BlockTable();
            AddObject(bt, ObjectId.Null);
            BlockTableId = bt.ObjectId;
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(ms);
            var lt = new LayerTable();
            AddObject(lt, ObjectId.Null);
            LayerTableId = lt.ObjectId;
            var l0 = new LayerTableRecord { Name = "0" };
            lt.Add(l0);
            Clayer = l0.ObjectId;
            var nod = new DBDictionary();
            AddObject(nod, ObjectId.Null);
            NamedObjectsDictionaryId = nod.ObjectId;
            CurrentSpaceId = ms.ObjectId;
        }

        public string Filename { get; set; } = "";
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }

        /// <summary>Every live object of the drawing (not part of the host API; for the start program and tests).</summary>
        public IEnumerable<DBObject> Objects => _objetos.Values.Where(o => !o.IsErased);

        internal void AddObject(DBObject obj, ObjectId owner)
        {
            obj.Database = this;
            obj.Handle = new Handle(_proximoHandle++);
            obj.ObjectId = new ObjectId(obj);
            obj.OwnerId = owner;
            _objetos[obj.Handle.Value] = obj;
            CurrentTransaction?.NoteAdded(obj);
        }

        internal void RemoveObject(DBObject obj) => _objetos.Remove(obj.Handle.Value);

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = _objetos.TryGetValue(objHandle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }
    }

    public partial class TransactionManager
    {
        private readonly Database _db;
        private readonly Stack<Transaction> _pilha = new();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() { var t = new Transaction(_db, this); _pilha.Push(t); return t; }
        public Transaction? TopTransaction => _pilha.Count > 0 ? _pilha.Peek() : null;
        internal void End(Transaction t)
        {
            if (_pilha.Count > 0 && _pilha.Peek() == t) _pilha.Pop();
        }
    }

    /// <summary>
    /// Opens objects by id; objects added or erased inside it are undone when it ends without Commit.
    /// </summary>
    public partial class Transaction : Runtime.DisposableWrapper
    {
        private readonly Database _db;
        private readonly TransactionManager _tm;
        private readonly List<DBObject> _adicionados = new();
        private readonly List<(DBObject obj, bool apagado)> _apagados = new();
        private bool _fim;

        internal Transaction(Database db, TransactionManager tm) { _db = db; _tm = tm; }

        /// <summary>
        /// The open mode is neither checked nor recorded, so an object opened ForRead can still be
        /// changed. AutoCAD throws eNotOpenForWrite when code changes an object that was not opened
        /// for write.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (_fim) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Transação encerrada.");
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId, "eNullObjectId");
            var o = id.Obj!;
            if (o.IsErased) throw new Runtime.Exception(ErrorStatus.WasErased, "eWasErased");
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.IsNull && add) _db.AddObject(obj, ObjectId.Null);
        }

        internal void NoteAdded(DBObject o) => _adicionados.Add(o);
        internal void NoteErased(DBObject o, bool apagado) => _apagados.Add((o, apagado));

        public void Commit()
        {
            _fim = true;
            _tm.End(this);
            var pai = _tm.TopTransaction;
            if (pai != null) { foreach (var o in _adicionados) pai.NoteAdded(o); foreach (var e in _apagados) pai.NoteErased(e.obj, e.apagado); }
        }

        /// <summary>
        /// Only the additions and erasures noted by this transaction are rolled back, and property
        /// values changed inside it stay as they are. AutoCAD restores every object changed in an
        /// aborted transaction.
        /// </summary>
        public void Abort()
        {
            if (_fim) return;
            _fim = true;
            _tm.End(this);
            for (int i = _apagados.Count - 1; i >= 0; i--) _apagados[i].obj.IsErased = !_apagados[i].apagado;
            foreach (var o in _adicionados) { o.IsErased = true; _db.RemoveObject(o); }
        }

        public override void Dispose() { if (!_fim) Abort(); base.Dispose(); }
    }

    // ── Symbol tables ────────────────────────────────────────────────────
    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract partial class SymbolTable : DBObject
    {
        private readonly List<SymbolTableRecord> _registros = new();
        private IEnumerable<SymbolTableRecord> Vivos => _registros.Where(r => !r.IsErased);
        public bool Has(string name) => Vivos.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string name] => Vivos.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
        public ObjectId Add(SymbolTableRecord rec)
        {
            // Names are not checked for duplicates, so two records can share a name and the
            // indexer returns the first live one. AutoCAD rejects a duplicate record name.
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            Database.AddObject(rec, ObjectId);
            _registros.Add(rec);
            return rec.ObjectId;
        }
    }

    public partial class BlockTable : SymbolTable { }
    public partial class LayerTable : SymbolTable { }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
    }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<Entity> _entidades = new();
        public ObjectId AppendEntity(Entity ent)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            Database.AddObject(ent, ObjectId);
            ent.BlockId = ObjectId;
            _entidades.Add(ent);
            // A layer named before the entity joined the drawing is resolved now; otherwise it takes the current layer.
            ent.Layer = ent.CamadaDefinida ? ent.Layer : ((LayerTableRecord)Database.Clayer.Obj!).Name;
            return ent.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _entidades.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ── Dictionaries ─────────────────────────────────────────────────────
    public readonly struct DBDictionaryEntry
    {
        public DBDictionaryEntry(ObjectId value) { Value = value; }
        public ObjectId Value { get; }
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly Dictionary<string, ObjectId> _itens = new(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => _itens.TryGetValue(key, out var id) && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? _itens[key] : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.ObjectId.IsNull) Database!.AddObject(value, ObjectId);
            else value.OwnerId = ObjectId;
            _itens[key] = value.ObjectId;
            return value.ObjectId;
        }
        public string NameAt(ObjectId id) => _itens.FirstOrDefault(kv => kv.Value == id).Key;
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => _itens.Where(kv => !kv.Value.IsErased).Select(kv => new DBDictionaryEntry(kv.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DxfCode
    {
        Start = 0, Text = 1, BlockName = 2, LayerName = 8, XCoordinate = 10, Real = 40, Int16 = 70, Int32 = 90,
        ExtendedDataRegAppName = 1001, ExtendedDataAsciiString = 1000, ExtendedDataInteger32 = 1071, ExtendedDataReal = 1040,
        Operator = -4
    }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object? Value { get; }
    }

    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight013 = 13, LineWeight018 = 18, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight050 = 50, LineWeight070 = 70 }

    public readonly struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }
}
