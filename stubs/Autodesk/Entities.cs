// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.DatabaseServices): the entities the
// plug-in makes or reads, with the curve geometry it calls (lightweight polylines with bulges,
// 2D/3D polylines, lines, texts, block references with attributes). Not Autodesk code.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        private string _layer = "0";
        public ObjectId BlockId { get; internal set; }
        public string Layer
        {
            get => _layer;
            set
            {
                _layer = value;
                CamadaDefinida = true;
                if (Database != null)
                {
                    var lt = (LayerTable)Database.LayerTableId.Obj!;
                    if (!lt.Has(value)) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, $"Layer {value} não existe.");
                }
            }
        }
        internal bool CamadaDefinida { get; private set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentsPoints().ToList();
                if (pts.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidExtents");
                return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                                     new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }
        protected virtual IEnumerable<Point3d> ExtentsPoints() => Enumerable.Empty<Point3d>();
    }

    public abstract partial class Curve : Entity
    {
        public virtual Point3d StartPoint => GetPointAtParameter(StartParam);
        public virtual Point3d EndPoint => GetPointAtParameter(EndParam);
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual bool Closed { get; set; }
        public virtual double Area => 0;
        public abstract Point3d GetPointAtParameter(double param);
        /// <summary>
        /// Returns the parameter of the nearest of 2001 evenly spaced samples, so any point gets an
        /// approximate answer. AutoCAD instead computes the exact parameter and throws when the
        /// point is not on the curve.
        /// </summary>
        public virtual double GetParameterAtPoint(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            int n = 2000;
            for (int i = 0; i <= n; i++)
            {
                double t = StartParam + (EndParam - StartParam) * i / n;
                double d = GetPointAtParameter(t).GetDistanceTo(p);
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }
        /// <summary>
        /// Sums the chords of about 200 steps per unit of parameter. This is an approximation,
        /// where AutoCAD gives the exact length along the curve.
        /// </summary>
        public virtual double GetDistanceAtParameter(double param)
        {
            double s = 0; var prev = GetPointAtParameter(StartParam);
            int n = Math.Max(1, (int)Math.Ceiling((param - StartParam) * 200));
            for (int i = 1; i <= n; i++)
            {
                var p = GetPointAtParameter(StartParam + (param - StartParam) * i / n);
                s += prev.GetDistanceTo(p); prev = p;
            }
            return s;
        }
        /// <summary>
        /// The extend argument is ignored and the result is the nearest sampled point. AutoCAD can
        /// extend the curve when extend is true.
        /// </summary>
        public virtual Point3d GetClosestPointTo(Point3d p, bool extend) => GetPointAtParameter(GetParameterAtPoint(p));
        public Vector3d GetFirstDerivative(double param)
        {
            double h = 1e-6;
            double a = Math.Max(StartParam, param - h), b = Math.Min(EndParam, param + h);
            return (GetPointAtParameter(b) - GetPointAtParameter(a)) / (b - a);
        }
        protected override IEnumerable<Point3d> ExtentsPoints()
        {
            int n = 64;
            for (int i = 0; i <= n; i++) yield return GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n);
        }
    }

    public partial class Line : Curve
    {
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public new Point3d StartPoint { get; set; }
        public new Point3d EndPoint { get; set; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double t)
            => Length == 0 ? StartPoint : StartPoint + (EndPoint - StartPoint) * (t / Length);
        /// <summary>
        /// Points off the segment are clamped to its nearest end, where AutoCAD throws for points
        /// that are not on the curve.
        /// </summary>
        public override double GetParameterAtPoint(Point3d p)
        {
            var v = EndPoint - StartPoint; var l2 = v.DotProduct(v);
            return l2 == 0 ? 0 : Math.Clamp((p - StartPoint).DotProduct(v) / l2, 0, 1) * Length;
        }
        public override Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            var v = EndPoint - StartPoint; var l2 = v.DotProduct(v);
            if (l2 == 0) return StartPoint;
            var t = (p - StartPoint).DotProduct(v) / l2;
            if (!extend) t = Math.Clamp(t, 0, 1);
            return StartPoint + v * t;
        }
    }

    /// <summary>Lightweight polyline: 2D vertices with bulges at an elevation.</summary>
    public partial class Polyline : Curve
    {
        private readonly List<(Point2d pt, double bulge, double sw, double ew)> _v = new();
        public int NumberOfVertices => _v.Count;
        public double Elevation { get; set; }
        public override bool Closed { get; set; }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
            => _v.Insert(index, (pt, bulge, startWidth, endWidth));
        public Point2d GetPoint2dAt(int i) => _v[i].pt;
        public Point3d GetPoint3dAt(int i) => new(_v[i].pt.X, _v[i].pt.Y, Elevation);
        public double GetBulgeAt(int i) => _v[i].bulge;
        public override double EndParam => _v.Count == 0 ? 0 : Closed ? _v.Count : _v.Count - 1;

        private int Segmentos => _v.Count < 2 ? 0 : Closed ? _v.Count : _v.Count - 1;

        public override Point3d GetPointAtParameter(double t)
        {
            if (_v.Count == 0) return Point3d.Origin;
            if (t <= 0 || Segmentos == 0) return GetPoint3dAt(0);
            if (t >= Segmentos) return GetPoint3dAt(Segmentos % _v.Count);
            int i = (int)Math.Floor(t); double f = t - i;
            var a = _v[i].pt; var b = _v[(i + 1) % _v.Count].pt; var bulge = _v[i].bulge;
            if (bulge == 0) return new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, Elevation);
            var (c, r, a0, sweep) = Arco(a, b, bulge);
            double ang = a0 + sweep * f;
            return new(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), Elevation);
        }

        /// <summary>Centre, radius, start angle and signed sweep of the arc from a to b with this bulge.</summary>
        internal static (Point2d c, double r, double a0, double sweep) Arco(Point2d a, Point2d b, double bulge)
        {
            double sweep = 4 * Math.Atan(bulge);
            double chord = a.GetDistanceTo(b);
            double r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double ux = (b.X - a.X) / chord, uy = (b.Y - a.Y) / chord;
            // the centre lies off the chord's midpoint along its left normal (-uy, ux) for a
            // counter-clockwise arc (positive bulge), to the right for a clockwise one
            double h = r * Math.Cos(sweep / 2) * Math.Sign(bulge);
            var c = new Point2d(mx - uy * h, my + ux * h);
            double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
            return (c, r, a0, sweep);
        }

        public double Length => GetDistanceAtParameter(EndParam);

        public override double GetDistanceAtParameter(double param)
        {
            double s = 0;
            for (int i = 0; i < Segmentos && i < param; i++)
            {
                double f = Math.Min(1, param - i);
                var a = _v[i].pt; var b = _v[(i + 1) % _v.Count].pt; var bulge = _v[i].bulge;
                if (bulge == 0) s += a.GetDistanceTo(b) * f;
                else { var (_, r, _, sweep) = Arco(a, b, bulge); s += Math.Abs(sweep) * r * f; }
            }
            return s;
        }

        public override double GetParameterAtPoint(Point3d p)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i < Segmentos; i++)
            {
                var a = _v[i].pt; var b = _v[(i + 1) % _v.Count].pt;
                double t;
                if (_v[i].bulge == 0)
                {
                    double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                    t = l2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2, 0, 1);
                }
                else
                {
                    var (c, _, a0, sweep) = Arco(a, b, _v[i].bulge);
                    double ang = Math.Atan2(p.Y - c.Y, p.X - c.X) - a0;
                    if (sweep > 0) { while (ang < 0) ang += 2 * Math.PI; while (ang >= 2 * Math.PI) ang -= 2 * Math.PI; }
                    else { while (ang > 0) ang -= 2 * Math.PI; while (ang <= -2 * Math.PI) ang += 2 * Math.PI; }
                    t = Math.Clamp(ang / sweep, 0, 1);
                }
                double d = GetPointAtParameter(i + t).GetDistanceTo(new Point3d(p.X, p.Y, Elevation));
                if (d < bestD) { bestD = d; best = i + t; }
            }
            return best;
        }

        public override double Area
        {
            get
            {
                if (_v.Count < 3 && _v.All(v => v.bulge == 0)) return 0;
                double s = 0;
                for (int i = 0; i < _v.Count; i++)
                {
                    var a = _v[i].pt; var b = _v[(i + 1) % _v.Count].pt;
                    s += a.X * b.Y - b.X * a.Y;
                }
                double area = s / 2;
                for (int i = 0; i < _v.Count; i++)
                {
                    var bulge = _v[i].bulge;
                    if (bulge == 0 || (!Closed && i == _v.Count - 1)) continue;
                    var (_, r, _, sweep) = Arco(_v[i].pt, _v[(i + 1) % _v.Count].pt, bulge);
                    double seg = r * r / 2 * (Math.Abs(sweep) - Math.Sin(Math.Abs(sweep)));
                    area += Math.Sign(bulge) * seg;
                }
                return Math.Abs(area);
            }
        }

        /// <summary>
        /// The polyline offset by a distance (positive to the right of its direction): each straight
        /// segment moved along its normal, consecutive segments joined at their intersection.
        /// </summary>
        public DBObjectCollection GetOffsetCurves(double offset)
        {
            // Arc segments are offset as their chords, and the result has only straight,
            // zero-width segments. AutoCAD offsets arcs as concentric arcs.
            var res = new DBObjectCollection();
            int nSeg = Segmentos;
            if (nSeg == 0) return res;
            var linhas = new List<(Point2d a, Point2d b)>();
            for (int i = 0; i < nSeg; i++)
            {
                var a = _v[i].pt; var b = _v[(i + 1) % _v.Count].pt;
                double l = a.GetDistanceTo(b);
                if (l == 0) continue;
                double nx = (b.Y - a.Y) / l * offset, ny = -(b.X - a.X) / l * offset;
                linhas.Add((new Point2d(a.X + nx, a.Y + ny), new Point2d(b.X + nx, b.Y + ny)));
            }
            if (linhas.Count == 0) return res;
            static Point2d Cruzar((Point2d a, Point2d b) p, (Point2d a, Point2d b) q)
            {
                double d1x = p.b.X - p.a.X, d1y = p.b.Y - p.a.Y, d2x = q.b.X - q.a.X, d2y = q.b.Y - q.a.Y;
                double den = d1x * d2y - d1y * d2x;
                if (Math.Abs(den) < 1e-12) return p.b;
                double t = ((q.a.X - p.a.X) * d2y - (q.a.Y - p.a.Y) * d2x) / den;
                return new Point2d(p.a.X + d1x * t, p.a.Y + d1y * t);
            }
            var nova = new Polyline { Closed = Closed, Elevation = Elevation, Layer = Layer };
            int n = linhas.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d p = !Closed && i == 0 ? linhas[0].a : Cruzar(linhas[(i - 1 + n) % n], linhas[i]);
                nova.AddVertexAt(nova.NumberOfVertices, p, 0, 0, 0);
            }
            if (!Closed) nova.AddVertexAt(nova.NumberOfVertices, linhas[n - 1].b, 0, 0, 0);
            res.Add(nova);
            return res;
        }
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    /// <summary>Base of the heavy polylines whose vertices are sub-objects.</summary>
    public abstract partial class PolylineWithVertices<TV> : Curve, IEnumerable where TV : Entity
    {
        protected readonly List<TV> Vertices = new();
        protected abstract Point3d Pos(TV v);
        public override bool Closed { get; set; }
        private int Segmentos => Vertices.Count < 2 ? 0 : Closed ? Vertices.Count : Vertices.Count - 1;
        public override double EndParam => Segmentos;
        public override Point3d GetPointAtParameter(double t)
        {
            if (Vertices.Count == 0) return Point3d.Origin;
            if (t <= 0 || Segmentos == 0) return Pos(Vertices[0]);
            if (t >= Segmentos) return Pos(Vertices[Segmentos % Vertices.Count]);
            int i = (int)Math.Floor(t); double f = t - i;
            var a = Pos(Vertices[i]); var b = Pos(Vertices[(i + 1) % Vertices.Count]);
            return a + (b - a) * f;
        }
        internal void Ligar()
        {
            if (Database == null) return;
            foreach (var v in Vertices.Where(v => v.ObjectId.IsNull)) Database.AddObject(v, ObjectId);
        }
        public IEnumerator GetEnumerator() { Ligar(); return Vertices.Select(v => (object)v.ObjectId).ToList().GetEnumerator(); }
    }

    public partial class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d p) { Position = p; }
        public Point3d Position { get; set; }
    }

    public partial class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
    }

    public partial class Polyline3d : PolylineWithVertices<PolylineVertex3d>
    {
        /// <summary>
        /// The type argument is ignored, so the polyline always runs straight between its vertices.
        /// In AutoCAD a spline type gives a fitted curve.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (var p in vertices) Vertices.Add(new PolylineVertex3d(p));
            Closed = closed;
        }
        protected override Point3d Pos(PolylineVertex3d v) => v.Position;
    }

    public partial class Polyline2d : PolylineWithVertices<Vertex2d>
    {
        protected override Point3d Pos(Vertex2d v) => v.Position;
    }

    public partial class DBObjectCollection : List<DBObject> { }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12
    }

    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        /// <summary>
        /// Extents are estimated with each character 0.8 × height wide, ignoring rotation,
        /// alignment and font. AutoCAD measures the drawn text.
        /// </summary>
        protected override IEnumerable<Point3d> ExtentsPoints()
        {
            yield return Position;
            yield return new Point3d(Position.X + Height * 0.8 * TextString.Length, Position.Y + Height, Position.Z);
        }
    }

    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    public partial class AttributeCollection : IEnumerable<ObjectId>
    {
        internal readonly List<AttributeReference> Itens = new();
        private readonly BlockReference _dono;
        internal AttributeCollection(BlockReference dono) { _dono = dono; }
        public ObjectId AppendAttribute(AttributeReference att)
        {
            if (_dono.Database != null && att.ObjectId.IsNull) _dono.Database.AddObject(att, _dono.ObjectId);
            Itens.Add(att);
            return att.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Itens.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position; BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }
        public AttributeCollection AttributeCollection { get; }
        /// <summary>
        /// Built from position and rotation only, with no scale factors, normal or block base
        /// point. AutoCAD's block transform also applies those.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
        protected override IEnumerable<Point3d> ExtentsPoints()
        {
            yield return Position;
            if (BlockTableRecord.Obj is BlockTableRecord btr)
                foreach (var id in btr)
                    if (id.Obj is Entity e)
                    {
                        Extents3d ext;
                        try { ext = e.GeometricExtents; } catch { continue; }
                        yield return ext.MinPoint.TransformBy(BlockTransform);
                        yield return ext.MaxPoint.TransformBy(BlockTransform);
                    }
        }
    }

    public partial class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        /// <summary>Height of the laid-out text: its paragraphs, wrapped at Width (character width taken as 0.8 × height).</summary>
        public double ActualHeight
        {
            // An estimate from character count and a fixed line spacing, not the height AutoCAD
            // gets by laying out the text with its font.
            get
            {
                int linhas = 0;
                foreach (var par in Contents.Split("\\P"))
                {
                    double larg = par.Length * TextHeight * 0.8;
                    linhas += Width > 0 ? Math.Max(1, (int)Math.Ceiling(larg / Width)) : 1;
                }
                return TextHeight + (linhas - 1) * TextHeight * 5.0 / 3.0;
            }
        }
        /// <summary>
        /// Extents are just the insertion point, where AutoCAD gives the box around the laid-out
        /// text.
        /// </summary>
        protected override IEnumerable<Point3d> ExtentsPoints() { yield return Location; }
    }

    public partial class Solid : Entity
    {
        private readonly Point3d[] _p = new Point3d[4];
        public Solid(Point3d a, Point3d b, Point3d c, Point3d d) { _p[0] = a; _p[1] = b; _p[2] = c; _p[3] = d; }
        public Point3d GetPointAt(short i) => _p[i];
        protected override IEnumerable<Point3d> ExtentsPoints() => _p;
    }
}
