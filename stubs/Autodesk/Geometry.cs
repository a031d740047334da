// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.Geometry): plain 2D/3D points,
// vectors and matrices with the arithmetic the plug-in calls. Not Autodesk code.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; } = new(1e-12, 1e-10);
    }

    public readonly struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object? o) => o is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
    }

    public readonly struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new(0, 0, 0);
        public double GetDistanceTo(Point3d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
        public double DistanceTo(Point3d p) => GetDistanceTo(p);
        public bool IsEqualTo(Point3d p) => GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object? o) => o is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d ZAxis => new(0, 0, 1);
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator /(Vector3d v, double s) => new(v.X / s, v.Y / s, v.Z / s);
    }

    /// <summary>Affine transform in the XY plane with a Z offset (rotation about Z, translation).</summary>
    public readonly struct Matrix3d
    {
        /// <summary>
        /// Holds only a 2×2 XY block, a translation and a Z offset. It cannot represent scaling in
        /// Z or tilt out of the plane, as AutoCAD's full 4×4 matrix can.
        /// </summary>
        private readonly double a, b, c, d, tx, ty, tz;
        private Matrix3d(double a, double b, double c, double d, double tx, double ty, double tz)
        { this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty; this.tz = tz; }
        public static Matrix3d Displacement(Vector3d v) => new(1, 0, 0, 1, v.X, v.Y, v.Z);
        /// <summary>
        /// The axis argument is ignored and the rotation is always about Z, where AutoCAD rotates
        /// about the given axis.
        /// </summary>
        public static Matrix3d Rotation(double ang, Vector3d axis, Point3d center)
        {
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            return new(cs, -sn, sn, cs, center.X - cs * center.X + sn * center.Y, center.Y - sn * center.X - cs * center.Y, 0);
        }
        internal Point3d Apply(Point3d p) => new(a * p.X + b * p.Y + tx, c * p.X + d * p.Y + ty, p.Z + tz);
        public static Matrix3d operator *(Matrix3d m, Matrix3d n) =>
            new(m.a * n.a + m.b * n.c, m.a * n.b + m.b * n.d, m.c * n.a + m.d * n.c, m.c * n.b + m.d * n.d,
                m.a * n.tx + m.b * n.ty + m.tx, m.c * n.tx + m.d * n.ty + m.ty, n.tz + m.tz);
    }

    public partial class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
    }
}
