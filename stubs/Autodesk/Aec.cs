// Stand-in for the host's API (AutoCAD Architecture / Civil 3D AEC base: Autodesk.Aec.*): the AEC
// entity base with its BaseCurve, the AEC dictionary and property data — property-set definitions
// stored in the drawing's dictionary, property sets attached to objects, values read and written
// by property id. Not Autodesk code.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>AEC entity: an AutoCAD entity whose shape is a curve (parcel outline, alignment path).</summary>
    public abstract partial class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public virtual Curve BaseCurve => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable);
    }

    /// <summary>A named record of an AEC dictionary: its name is its key there.</summary>
    public abstract partial class DictionaryRecord : DBObject
    {
        public string Name => Database == null ? "" : ((DBDictionary)OwnerId.Obj!).NameAt(ObjectId) ?? "";
    }

    /// <summary>AEC named dictionary of records (property-set definitions).</summary>
    public abstract partial class Dictionary
    {
        protected Dictionary(Database db, string nome) { Db = db; Nome = nome; }
        protected Database Db { get; }
        private string Nome { get; }
        private DBDictionary Raiz(bool criar)
        {
            // The AEC dictionary opens its records itself: no transaction of the caller is needed.
            var nod = (DBDictionary)Db.NamedObjectsDictionaryId.Obj!;
            if (nod.Contains(Nome)) return (DBDictionary)nod.GetAt(Nome).Obj!;
            if (!criar) return new DBDictionary();
            var d = new DBDictionary();
            nod.SetAt(Nome, d);
            return d;
        }
        /// <summary>
        /// The transaction argument is ignored in this stub: the name is looked up straight in the
        /// drawing's named-object dictionary, and a missing AEC dictionary gives false.
        /// </summary>
        public bool Has(string name, Transaction tr) => Raiz(false).Contains(name);
        public ObjectId GetAt(string name) => Raiz(false).GetAt(name);
        public void AddNewRecord(string name, DBObject record) => Raiz(true).SetAt(name, record);
    }
}



namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Integer = 0, Real = 1, Text = 2, TrueFalse = 3, AutoIncrement = 4, List = 5, Graphic = 6 }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    using Autodesk.Aec.PropertyData;

    public partial class PropertyDefinition
    {
        public string Name { get; set; } = "";
        public DataType DataType { get; set; } = DataType.Text;
        public object? DefaultData { get; set; } = "";
        public int Id { get; internal set; }
        /// <summary>
        /// Empty in this stub, so a property definition keeps the values set on it; in the Autodesk
        /// API this call applies the standard defaults for the database.
        /// </summary>
        public void SetToStandard(Database db) { }
        public void SubSetDatabaseDefaults(Database db) { }
    }

    public partial class PropertyDefinitionCollection : IEnumerable<PropertyDefinition>
    {
        private readonly List<PropertyDefinition> _defs = new();
        private int _proximoId = 1;
        public int Count => _defs.Count;
        public PropertyDefinition this[int i] => _defs[i];
        public void Add(PropertyDefinition d) { d.Id = _proximoId++; _defs.Add(d); }
        public void RemoveAt(int i) => _defs.RemoveAt(i);
        public IEnumerator<PropertyDefinition> GetEnumerator() => _defs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PropertySetDefinition : Autodesk.Aec.DatabaseServices.DictionaryRecord
    {
        public bool AppliesToAll { get; private set; }
        public System.Collections.Specialized.StringCollection AppliesToFilter { get; private set; } = new();
        public PropertyDefinitionCollection Definitions { get; } = new();
        /// <summary>
        /// Empty in this stub, as with PropertyDefinition; in the Autodesk API this call applies
        /// the standard defaults for the database to the set definition.
        /// </summary>
        public void SetToStandard(Database db) { }
        public void SubSetDatabaseDefaults(Database db) { }
        public void SetAppliesToFilter(System.Collections.Specialized.StringCollection filter, bool appliesToAll)
        {
            AppliesToFilter = filter; AppliesToAll = appliesToAll;
        }
        /// <summary>True when this definition may be attached to an object of that class.</summary>
        internal bool AplicaA(DBObject o) => AppliesToAll || AppliesToFilter.Cast<string>().Any(f => f == o.GetType().FullName || f == o.GetType().Name);
    }

    public partial class DictionaryPropertySetDefinitions : Autodesk.Aec.DatabaseServices.Dictionary
    {
        public const string NomeDicionario = "AEC_PROPERTY_SET_DEFS";
        public DictionaryPropertySetDefinitions(Database db) : base(db, NomeDicionario) { }
    }

    public partial class PropertySet : DBObject
    {
        private readonly Dictionary<int, object?> _valores = new();
        public ObjectId PropertySetDefinition { get; internal set; }
        private PropertySetDefinition Def => (PropertySetDefinition)PropertySetDefinition.Obj!;
        public string PropertySetDefinitionName => Def.Name;
        public int PropertyNameToId(string name)
        {
            var d = Def.Definitions.FirstOrDefault(x => x.Name == name)
                ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, $"Propriedade {name} não existe.");
            return d.Id;
        }
        public object? GetAt(int id)
        {
            var d = Def.Definitions.FirstOrDefault(x => x.Id == id) ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex);
            return _valores.TryGetValue(id, out var v) ? v : d.DefaultData;
        }
        public void SetAt(int id, object? value)
        {
            if (!Def.Definitions.Any(x => x.Id == id)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex);
            _valores[id] = value;
        }
    }

    public static partial class PropertyDataServices
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DBObject, List<PropertySet>> _anexos = new();

        private static List<PropertySet> Lista(DBObject o) => _anexos.GetOrCreateValue(o);

        public static ObjectIdCollection GetPropertySets(DBObject obj)
            => new(Lista(obj).Where(p => !p.IsErased && !p.PropertySetDefinition.IsErased).Select(p => p.ObjectId).ToArray());

        public static void AddPropertySet(DBObject obj, ObjectId propertySetDefinitionId)
        {
            var def = (PropertySetDefinition)propertySetDefinitionId.Obj!;
            if (!def.AplicaA(obj)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable");
            if (Lista(obj).Any(p => !p.IsErased && p.PropertySetDefinition == propertySetDefinitionId))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey, "eAlreadyInDb");
            var ps = new PropertySet { PropertySetDefinition = propertySetDefinitionId };
            obj.Database!.AddObject(ps, obj.ObjectId);
            Lista(obj).Add(ps);
        }
    }
}

namespace Autodesk.Aec.Geometry
{
    /// <summary>AEC 2D profile vertex (kept so the namespace the plug-in imports exists).</summary>
    public readonly struct Profile2dVertex { }
}
