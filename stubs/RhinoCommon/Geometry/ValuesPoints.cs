// Stand-in for RhinoCommon (a CAD system's SDK; not served): points, vectors, RhinoMath, Color4f.
// Only the members src/ calls, written from its callers. Exact double-precision math.
namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        internal const double UnsetValue = -1.23432101234321e+308;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}

namespace Rhino.Display
{
    public partial struct Color4f
    {
        public Color4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        internal float R { get; set; }
        internal float G { get; set; }
        internal float B { get; set; }
        internal float A { get; set; }
    }
}

namespace Rhino.Geometry
{
    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new(0, 0, 0);
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        internal bool IsValid => X != RhinoMath.UnsetValue && Y != RhinoMath.UnsetValue && Z != RhinoMath.UnsetValue
                               && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public void Transform(Transform xf) => this = xf * this;
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator *(Point3d p, double s) => new(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(double s, Point3d p) => new(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => new(p.X / s, p.Y / s, p.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
        public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");

        /// <summary>Keeps each point not within tolerance of an earlier kept one (input order); null for no input.</summary>
        public static Point3d[] CullDuplicates(IEnumerable<Point3d> points, double tolerance)
        {
            if (points == null) return null;
            var kept = new List<Point3d>();
            foreach (var p in points)
                if (!kept.Any(k => k.DistanceTo(p) <= tolerance)) kept.Add(p);
            return kept.ToArray();
        }
    }

    public partial struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        internal double X { get; set; }
        internal double Y { get; set; }
    }

    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        internal static Vector3d Zero => new(0, 0, 0);
        internal static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// Only X is compared with RhinoMath.UnsetValue here, so a vector whose Y or Z alone is
        /// unset counts as valid. RhinoCommon checks all three components.
        /// </summary>
        internal bool IsValid => X != RhinoMath.UnsetValue && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
        public bool Unitize()
        {
            var l = Length;
            if (!(l > 0) || !double.IsFinite(l)) return false;
            X /= l; Y /= l; Z /= l; return true;
        }
        /// <summary>Rodrigues rotation about the axis through the origin.</summary>
        public bool Rotate(double angleRadians, Vector3d axis)
        {
            if (!axis.Unitize()) return false;
            this = Geometry.Transform.Rotation(angleRadians, axis, Point3d.Origin) * this;
            return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Atan2(CrossProduct(a, b).Length, a * b);
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }
}
