// Stand-in for the host's API (Civil 3D .NET: Autodesk.Civil.*): the Civil document of a drawing
// with its CogoPoints (names, numbers, descriptions, elevation, styles, label rotation), point
// groups and their queries, sites and parcels (a parcel is built from a closed polyline: name,
// number, area, perimeter, style, BaseCurve), alignments, and point/label styles by name.
// Not Autodesk code.
using System.Collections;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.ApplicationServices
{
    public static partial class CivilApplication
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Database, CivilDocument> _docs = new();
        public static CivilDocument ActiveDocument
        {
            get
            {
                var db = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
                         ?? throw new AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "Nenhum desenho ativo.");
                return GetCivilDocument(db);
            }
        }
        public static CivilDocument GetCivilDocument(Database db) => _docs.GetValue(db, d => new CivilDocument(d));
    }

    public partial class CivilDocument
    {
        private readonly Database _db;
        internal readonly List<ObjectId> Sites = new();
        internal readonly List<ObjectId> Alinhamentos = new();
        internal CivilDocument(Database db)
        {
            _db = db;
            CogoPoints = new CogoPointCollection(db);
            PointGroups = new PointGroupCollection(db);
            Styles = new StylesRoot(db);
        }
        public Database Database => _db;
        public CogoPointCollection CogoPoints { get; }
        public PointGroupCollection PointGroups { get; }
        public StylesRoot Styles { get; }
        public ObjectIdCollection GetSiteIds() => new(Sites.Where(s => !s.IsErased).ToArray());
        public ObjectIdCollection GetAlignmentIds() => new(Alinhamentos.Where(s => !s.IsErased).ToArray());
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>Civil entity base.</summary>
    public abstract partial class Entity : Autodesk.Aec.DatabaseServices.Entity
    {
        public virtual string Name { get; set; } = "";
        public ObjectId StyleId { get; set; }
        public string StyleName => StyleId.IsNull ? "" : ((StyleBase)Internos.GetObjectInterno(StyleId)).Name;
        public ObjectId LabelStyleId { get; set; }
    }

    internal static class Internos
    {
        internal static DBObject GetObjectInterno(this ObjectId id) => id.Obj!;
        internal static BlockTableRecord ModelSpace(Database db)
            => (BlockTableRecord)((BlockTable)db.BlockTableId.GetObjectInterno())[BlockTableRecord.ModelSpace].GetObjectInterno();
    }

    public partial class CogoPoint : Entity
    {
        private string _nome = "";
        public uint PointNumber { get; set; }
        public string PointName { get => _nome; set => _nome = value ?? ""; }
        public override string Name { get => PointName; set => PointName = value; }
        public string RawDescription { get; set; } = "";
        public double Easting { get; set; }
        public double Northing { get; set; }
        public double Elevation { get; set; }
        public Point3d Location => new(Easting, Northing, Elevation);
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double LabelRotation { get; set; }
        protected override IEnumerable<Point3d> ExtentsPoints() { yield return Location; }
    }

    public partial class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        private readonly List<CogoPoint> _pontos = new();
        internal CogoPointCollection(Database db) { _db = db; }
        private IEnumerable<CogoPoint> Vivos => _pontos.Where(p => !p.IsErased);
        public int Count => Vivos.Count();

        private uint ProximoNumero() => Vivos.Any() ? Vivos.Max(p => p.PointNumber) + 1 : 1;

        public ObjectId Add(Point3d location, bool useNextPointNumber) => Add(location, "", useNextPointNumber);
        /// <summary>
        /// useNextPointNumber is ignored here, and every point takes one more than the highest live
        /// point number, or 1 when there is none (live points 3 and 7 give 8). The host's API uses
        /// that flag when it chooses the number.
        /// </summary>
        public ObjectId Add(Point3d location, string description, bool useNextPointNumber)
        {
            var cp = new CogoPoint
            {
                Easting = location.X, Northing = location.Y, Elevation = location.Z,
                RawDescription = description ?? "", PointNumber = ProximoNumero(),
            };
            Internos.ModelSpace(_db).AppendEntity(cp);
            _pontos.Add(cp);
            return cp.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Vivos.Select(p => p.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class PointGroupQuery { }

    public partial class StandardPointGroupQuery : PointGroupQuery
    {
        public string IncludeNumbers { get; set; } = "";
        public string IncludeNames { get; set; } = "";

        private static bool CasaNumero(string lista, uint n)
        {
            foreach (var parte in lista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var f = parte.Split('-');
                if (f.Length == 2 && uint.TryParse(f[0], out var a) && uint.TryParse(f[1], out var b)) { if (n >= a && n <= b) return true; }
                else if (uint.TryParse(parte, out var u) && u == n) return true;
            }
            return false;
        }

        private static bool CasaTexto(string lista, string v)
            => lista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(p =>
                System.Text.RegularExpressions.Regex.IsMatch(v, "^" + System.Text.RegularExpressions.Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase));

        /// <summary>
        /// Only IncludeNumbers and IncludeNames are tested, and a point joins the group when it
        /// matches either one. Civil 3D's standard query also has include lists for other fields
        /// and exclude lists, which have no counterpart in this stub.
        /// </summary>
        internal bool Inclui(CogoPoint p) => CasaNumero(IncludeNumbers, p.PointNumber) || CasaTexto(IncludeNames, p.PointName);
    }

    public partial class PointGroup : DBObject
    {
        private StandardPointGroupQuery? _query;
        private uint[] _numeros = Array.Empty<uint>();
        public string Name { get; set; } = "";
        public ObjectId PointStyleId { get; set; }
        public ObjectId PointLabelStyleId { get; set; }
        /// <summary>
        /// Only a StandardPointGroupQuery is kept. Any other query, such as a custom one, becomes
        /// null and the group then holds no points, whereas Civil 3D evaluates custom queries as
        /// well.
        /// </summary>
        public void SetQuery(PointGroupQuery q) { _query = q as StandardPointGroupQuery; Update(); }
        public void Update()
        {
            var civ = ApplicationServices.CivilApplication.GetCivilDocument(Database!);
            _numeros = civ.CogoPoints.Select(i => (CogoPoint)i.GetObjectInterno())
                .Where(p => _query != null && _query.Inclui(p)).Select(p => p.PointNumber).ToArray();
        }
        public uint[] GetPointNumbers() { Update(); return _numeros; }
    }

    public partial class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        private readonly List<PointGroup> _grupos = new();
        internal PointGroupCollection(Database db) { _db = db; }
        private IEnumerable<PointGroup> Vivos => _grupos.Where(g => !g.IsErased);
        public bool Contains(string name) => Vivos.Any(g => g.Name == name);
        public ObjectId Add(string name)
        {
            if (Contains(name)) throw new AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey, name);
            var g = new PointGroup { Name = name };
            _db.AddObject(g, _db.NamedObjectsDictionaryId);
            _grupos.Add(g);
            return g.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Vivos.Select(g => g.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Site : DBObject
    {
        internal readonly List<ObjectId> Parcelas = new();
        public string Name { get; set; } = "";
        public ObjectIdCollection GetParcelIds() => new(Parcelas.Where(p => !p.IsErased).ToArray());

        public static ObjectId Create(ApplicationServices.CivilDocument civilDoc, string siteName)
        {
            var s = new Site { Name = siteName };
            civilDoc.Database.AddObject(s, civilDoc.Database.NamedObjectsDictionaryId);
            civilDoc.Sites.Add(s.ObjectId);
            return s.ObjectId;
        }

        /// <summary>
        /// Builds a parcel of this site from a closed polyline (the host does this when a closed
        /// polyline is added to a site). Not part of the host API: for the start program and tests.
        /// </summary>
        public ObjectId CriarParcela(Polyline contorno, string nome, ObjectId styleId = default)
        {
            var p = new Parcel(contorno) { Name = nome, Number = Parcelas.Count + 1, StyleId = styleId };
            Internos.ModelSpace(Database!).AppendEntity(p);
            Parcelas.Add(p.ObjectId);
            return p.ObjectId;
        }
    }

    public partial class Parcel : Entity
    {
        private readonly Polyline _contorno;
        /// <summary>
        /// The parcel keeps the given polyline object itself, so Area, Perimeter, BaseCurve and the
        /// loops follow any later edit to that polyline. A Civil 3D parcel holds its own geometry.
        /// </summary>
        internal Parcel(Polyline contorno) { _contorno = contorno; }
        public int Number { get; set; }
        public double Area => _contorno.Area;
        public double Perimeter => _contorno.Length;
        public override Curve BaseCurve => _contorno;
        protected override IEnumerable<Point3d> ExtentsPoints()
        {
            var x = _contorno.GeometricExtents; yield return x.MinPoint; yield return x.MaxPoint;
        }

        /// <summary>The COM object (used through dynamic): ParcelLoops, each a list of vertices with StartX, StartY, Bulge.</summary>
        public object AcadObject => new AcadParcel(this);

        public sealed partial class AcadParcel
        {
            private readonly Parcel _p;
            internal AcadParcel(Parcel p) { _p = p; }
            public AcadParcelLoops ParcelLoops => new(_p);
        }

        public sealed partial class AcadParcelLoops
        {
            private readonly List<AcadParcelLoop> _loops;
            internal AcadParcelLoops(Parcel p) { _loops = new() { new AcadParcelLoop(p._contorno) }; }
            [System.Runtime.CompilerServices.IndexerName("Indice")] public AcadParcelLoop this[int i] => _loops[i];
            public AcadParcelLoop Item(int i) => _loops[i];
        }

        public sealed partial class AcadParcelLoop : IEnumerable
        {
            private readonly List<AcadParcelVertex> _v = new();
            internal AcadParcelLoop(Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var a = pl.GetPoint2dAt(i);
                    _v.Add(new AcadParcelVertex(a.X, a.Y, pl.GetBulgeAt(i)));
                }
            }
            public IEnumerator GetEnumerator() => _v.GetEnumerator();
        }

        public sealed record AcadParcelVertex(double StartX, double StartY, double Bulge);
    }

    public partial class Alignment : Entity
    {
        private readonly Polyline _eixo;
        internal Alignment(Polyline eixo) { _eixo = eixo; }
        public override Curve BaseCurve => _eixo;

        /// <summary>Station along the path and signed offset (positive to the right).</summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var p = new Point3d(easting, northing, _eixo.Elevation);
            double t = _eixo.GetParameterAtPoint(p);
            var q = _eixo.GetPointAtParameter(t);
            if (t <= _eixo.StartParam + 1e-9 || t >= _eixo.EndParam - 1e-9)
            {
                var d = _eixo.GetFirstDerivative(t);
                var w = p - q;
                if (Math.Abs(w.DotProduct(d.GetNormal())) > 1e-6) throw new AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "Ponto fora do alinhamento.");
            }
            station = _eixo.GetDistanceAtParameter(t);
            var dir = _eixo.GetFirstDerivative(t);
            var v = p - q;
            double cross = dir.X * v.Y - dir.Y * v.X;
            offset = -Math.Sign(cross) * v.Length;
        }

        /// <summary>Creates an alignment along a polyline. Not part of the host API: for the start program and tests.</summary>
        public static ObjectId CriarDePolyline(ApplicationServices.CivilDocument civ, Polyline eixo, string nome)
        {
            var a = new Alignment(eixo) { Name = nome };
            Internos.ModelSpace(civ.Database).AppendEntity(a);
            civ.Alinhamentos.Add(a.ObjectId);
            return a.ObjectId;
        }

        protected override IEnumerable<Point3d> ExtentsPoints()
        {
            var x = _eixo.GeometricExtents; yield return x.MinPoint; yield return x.MaxPoint;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public abstract partial class StyleBase : DBObject
    {
        public string Name { get; set; } = "";
    }

    public partial class PointStyle : StyleBase { }
    public partial class LabelStyle : StyleBase { }

    public partial class StyleCollectionBase : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        private readonly Func<StyleBase> _fabrica;
        private readonly List<StyleBase> _estilos = new();
        internal StyleCollectionBase(Database db, Func<StyleBase> fabrica) { _db = db; _fabrica = fabrica; }
        private IEnumerable<StyleBase> Vivos => _estilos.Where(s => !s.IsErased);
        public ObjectId this[string name] => Vivos.FirstOrDefault(s => s.Name == name)?.ObjectId
            ?? throw new ArgumentException($"Estilo '{name}' não existe.");
        public ObjectId Add(string name)
        {
            var s = _fabrica(); s.Name = name;
            _db.AddObject(s, _db.NamedObjectsDictionaryId);
            _estilos.Add(s);
            return s.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Vivos.Select(s => s.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PointStyleCollection : StyleCollectionBase { internal PointStyleCollection(Database db) : base(db, () => new PointStyle()) { } }
    public partial class LabelStyleCollection : StyleCollectionBase { internal LabelStyleCollection(Database db) : base(db, () => new LabelStyle()) { } }

    public partial class LabelStylesPointLabelStylesRoot
    {
        internal LabelStylesPointLabelStylesRoot(Database db) { LabelStyles = new LabelStyleCollection(db); }
        public LabelStyleCollection LabelStyles { get; }
    }

    public partial class LabelStylesRoot
    {
        internal LabelStylesRoot(Database db) { PointLabelStyles = new LabelStylesPointLabelStylesRoot(db); }
        public LabelStylesPointLabelStylesRoot PointLabelStyles { get; }
    }

    public partial class StylesRoot
    {
        internal StylesRoot(Database db)
        {
            PointStyles = new PointStyleCollection(db); LabelStyles = new LabelStylesRoot(db);
        }
        public PointStyleCollection PointStyles { get; }
        public LabelStylesRoot LabelStyles { get; }
    }
}
