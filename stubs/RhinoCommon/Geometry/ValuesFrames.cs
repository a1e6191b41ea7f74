// Stand-in for RhinoCommon (a CAD system's SDK; not served): Interval, Plane, Transform, BoundingBox.
// Only the members src/ calls, written from its callers. Exact math; Plane(origin, normal) picks its X axis as the
// world X (or, for normals near X, world Y) projected onto the plane — same results as Rhino for world planes.
namespace Rhino.Geometry
{
    public partial struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        /// <summary>
        /// T0 and T1 are internal in this stub, while RhinoCommon's Interval exposes both as public
        /// settable properties.
        /// </summary>
        internal double T0 { get; set; }
        internal double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) / 2.0;
        public double Length => T1 - T0;
        public double ParameterAt(double normalized) => (1 - normalized) * T0 + normalized * T1;
        internal double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    public partial struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal; z.Unitize();
            var seed = Math.Abs(z.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
            var x = seed - z * (seed * z); x.Unitize();
            Origin = origin; ZAxis = z; XAxis = x; YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public double OriginX { get => Origin.X; set => Origin = new Point3d(value, Origin.Y, Origin.Z); }
        public double OriginY { get => Origin.Y; set => Origin = new Point3d(Origin.X, value, Origin.Z); }
        public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }
        public static Plane WorldXY => new() { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                const double t = 1e-8;
                return Math.Abs(XAxis.Length - 1) < t && Math.Abs(YAxis.Length - 1) < t && Math.Abs(ZAxis.Length - 1) < t
                    && Math.Abs(XAxis * YAxis) < t && Math.Abs(YAxis * ZAxis) < t && Math.Abs(XAxis * ZAxis) < t;
            }
        }
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        internal Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        internal Point3d ClosestPoint(Point3d p) { var d = p - Origin; return PointAt(d * XAxis, d * YAxis); }
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    public partial struct Transform
    {
        public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
        public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
        public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
        public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }

        /// <summary>
        /// This diagonal constructor, the row-column indexer below and ChangeBasis are internal in
        /// this stub, whereas RhinoCommon's Transform makes all three public.
        /// </summary>
        internal Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }
        public static Transform Identity => new(1.0);

        internal double this[int r, int c]
        {
            get => r switch
            {
                0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
                1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
                2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
                _ => c switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
            };
            set
            {
                switch (r * 4 + c)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        public static Transform Translation(Vector3d v) { var x = Identity; x.M03 = v.X; x.M13 = v.Y; x.M23 = v.Z; return x; }
        internal static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));

        /// <summary>Rotation by angle (radians, right hand) about the axis through center.</summary>
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }

        public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.ZAxis), factor, factor, factor);

        public static Transform Scale(Plane plane, double x, double y, double z)
        {
            var s = Identity; s.M00 = x; s.M11 = y; s.M22 = z;
            return ChangeBasis(plane, Plane.WorldXY) * s * ChangeBasis(Plane.WorldXY, plane);
        }

        public static Transform Mirror(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z;
            var o = (Vector3d)plane.Origin;
            return Translation(o) * m * Translation(-o);
        }

        /// <summary>Maps coordinates taken in plane0 to coordinates in plane1 (ordinary change of basis).</summary>
        internal static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // world <- plane0 coordinates, then plane1 coordinates <- world
            var toWorld = Identity;
            toWorld.M00 = plane0.XAxis.X; toWorld.M01 = plane0.YAxis.X; toWorld.M02 = plane0.ZAxis.X; toWorld.M03 = plane0.Origin.X;
            toWorld.M10 = plane0.XAxis.Y; toWorld.M11 = plane0.YAxis.Y; toWorld.M12 = plane0.ZAxis.Y; toWorld.M13 = plane0.Origin.Y;
            toWorld.M20 = plane0.XAxis.Z; toWorld.M21 = plane0.YAxis.Z; toWorld.M22 = plane0.ZAxis.Z; toWorld.M23 = plane0.Origin.Z;
            var fromWorld = Identity;
            var o = plane1.Origin;
            fromWorld.M00 = plane1.XAxis.X; fromWorld.M01 = plane1.XAxis.Y; fromWorld.M02 = plane1.XAxis.Z; fromWorld.M03 = -(plane1.XAxis * (Vector3d)o);
            fromWorld.M10 = plane1.YAxis.X; fromWorld.M11 = plane1.YAxis.Y; fromWorld.M12 = plane1.YAxis.Z; fromWorld.M13 = -(plane1.YAxis * (Vector3d)o);
            fromWorld.M20 = plane1.ZAxis.X; fromWorld.M21 = plane1.ZAxis.Y; fromWorld.M22 = plane1.ZAxis.Z; fromWorld.M23 = -(plane1.ZAxis * (Vector3d)o);
            return fromWorld * toWorld;
        }

        /// <summary>Moves geometry so that what sat on plane0 sits the same way on plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        public static Vector3d operator *(Transform m, Vector3d v)
            => new(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
    }

    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        internal BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new(1, 0, 0, -1, 0, 0);
        internal static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        internal Vector3d Diagonal => Max - Min;
        internal double Volume => IsValid ? (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z) : 0;
        /// <summary>
        /// Contains, Diagonal, Volume, Union(Point3d), the static Union and Intersection are
        /// internal in this stub, though RhinoCommon's BoundingBox exposes them publicly.
        /// </summary>
        internal bool Contains(Point3d p) => Contains(p, false);
        internal bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        internal bool Contains(BoundingBox b) => b.IsValid && Contains(b.Min) && Contains(b.Max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        internal void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z); Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }
        public void Union(BoundingBox b)
        {
            if (!b.IsValid) return;
            if (!IsValid) { this = b; return; }
            Min = new Point3d(Math.Min(Min.X, b.Min.X), Math.Min(Min.Y, b.Min.Y), Math.Min(Min.Z, b.Min.Z));
            Max = new Point3d(Math.Max(Max.X, b.Max.X), Math.Max(Max.Y, b.Max.Y), Math.Max(Max.Z, b.Max.Z));
        }
        internal void Union(Point3d p) => Union(new BoundingBox(p, p));
        internal static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        internal static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z),
                                    Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            return r.IsValid ? r : Empty;
        }
        /// <summary>Bottom face counter-clockwise from Min, then the top face.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            Point3d a = Min, b = Max;
            return new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                           new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z) };
        }
        public override string ToString() => $"{Min} - {Max}";
    }
}
