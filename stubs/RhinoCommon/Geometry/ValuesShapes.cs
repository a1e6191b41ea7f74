// Stand-in for RhinoCommon (a CAD system's SDK; not served): Line, Circle, Arc, Ellipse, Polyline, Rectangle3d,
// Sphere, Box, Cylinder, Cone, Ray3d. Only the members src/ calls (and what the other stand-ins read), written from
// the callers. Evaluation is exact. Conversions hand on to the curve/brep stand-ins: Ellipse.ToNurbsCurve is a
// closed 256-point polyline through exact ellipse points; Sphere/Cylinder/Cone.ToBrep revolve their exact profile
// (half circle / rim polyline) about the axis; Box.ToBrep is the axis box moved onto the box plane.
namespace Rhino.Geometry
{
    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        internal Point3d From { get; set; }
        internal Point3d To { get; set; }
        internal double Length => From.DistanceTo(To);
        internal Vector3d Direction => To - From;
        internal Point3d PointAt(double t) => From + (To - From) * t;
    }

    public partial struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        internal Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        internal Vector3d Normal => Plane.ZAxis;
        internal bool IsValid => Radius > 0 && Plane.IsValid;
        internal Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        internal Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public NurbsCurve ToNurbsCurve() => Shapes.Nurbs(this);
    }

    public partial struct Arc
    {
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        /// <summary>Arc from start through an interior point to end.</summary>
        public Arc(Point3d start, Point3d interior, Point3d end) : this()
        {
            Vector3d ab = interior - start, ac = end - start;
            var n = Vector3d.CrossProduct(ab, ac);
            double nn = n * n;
            if (nn == 0) { Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0); return; }
            var toCenter = (Vector3d.CrossProduct(n, ab) * (ac * ac) + Vector3d.CrossProduct(ac, n) * (ab * ab)) / (2 * nn);
            var center = start + toCenter;
            Plane = new Plane(center, start - center, Vector3d.CrossProduct(n, start - center));
            Radius = toCenter.Length;
            var e = end - center;
            double ang = Math.Atan2(e * Plane.YAxis, e * Plane.XAxis);
            if (ang <= 0) ang += 2 * Math.PI;
            AngleDomain = new Interval(0, ang);
        }
        internal Plane Plane { get; set; }
        internal double Radius { get; set; }
        internal Interval AngleDomain { get; set; }
        internal Point3d Center => Plane.Origin;
        internal double Angle => AngleDomain.Length;
        internal bool IsValid => Radius > 0 && Plane.IsValid && Angle > 0 && Angle <= 2 * Math.PI + RhinoMath.ZeroTolerance;
        internal bool IsCircle => Math.Abs(Angle - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        internal double Length => Math.Abs(Angle * Radius);
        internal Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        internal Point3d StartPoint => PointAt(AngleDomain.T0);
        internal Point3d MidPoint => PointAt(AngleDomain.Mid);
        internal Point3d EndPoint => PointAt(AngleDomain.T1);
        public NurbsCurve ToNurbsCurve() => Shapes.Nurbs(this);
    }

    public partial struct Ellipse
    {
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
        internal Plane Plane { get; set; }
        internal double Radius1 { get; set; }
        internal double Radius2 { get; set; }
        public NurbsCurve ToNurbsCurve()
        {
            var pl = new Polyline();
            for (int i = 0; i <= 256; i++)
            {
                // Unlike Rhino, which turns an ellipse into an exact rational curve, this stub
                // returns 256 straight spans. The last sample reuses angle 0 rather than 2π, so
                // the final point equals the first exactly and the curve closes.
                double t = i == 256 ? 0 : 2 * Math.PI * i / 256;
                pl.Add(Plane.PointAt(Radius1 * Math.Cos(t), Radius2 * Math.Sin(t)));
            }
            return pl.ToNurbsCurve();
        }
    }

    public partial class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        internal bool IsValid => Count >= 2;
        internal bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        internal double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public PolylineCurve ToPolylineCurve() => Shapes.Curve(this);
        public NurbsCurve ToNurbsCurve() => Shapes.Nurbs(this);
    }

    public partial struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) { Plane = plane; X = new Interval(0, width); Y = new Interval(0, height); }
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }
        internal double Width => Math.Abs(X.Length);
        internal double Height => Math.Abs(Y.Length);
        internal Point3d Corner(int index) => index switch
        {
            0 => Plane.PointAt(X.T0, Y.T0), 1 => Plane.PointAt(X.T1, Y.T0), 2 => Plane.PointAt(X.T1, Y.T1), _ => Plane.PointAt(X.T0, Y.T1),
        };
        public Polyline ToPolyline() => new(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    }

    public partial struct Sphere
    {
        public Sphere(Point3d center, double radius) { EquatorialPlane = new Plane(center, Vector3d.ZAxis); Radius = radius; }
        internal Plane EquatorialPlane { get; set; }
        internal double Radius { get; set; }
        internal Point3d Center => EquatorialPlane.Origin;
        internal bool IsValid => Radius > 0 && EquatorialPlane.IsValid;
        public Brep ToBrep()
        {
            var p = EquatorialPlane;
            var meridian = new Arc(new Circle(new Plane(p.Origin, p.XAxis, p.ZAxis), Radius), new Interval(-Math.PI / 2, Math.PI / 2));
            return Shapes.Revolve(meridian, p.Origin, p.ZAxis);
        }
    }

    public partial struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }
        internal Interval Z { get; set; }
        internal Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        internal double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        internal bool IsValid => Plane.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;
        internal Point3d[] GetCorners() { var pl = Plane; return new BoundingBox(X.Min, Y.Min, Z.Min, X.Max, Y.Max, Z.Max).GetCorners().Select(c => pl.PointAt(c.X, c.Y, c.Z)).ToArray(); }
        public Brep ToBrep()
        {
            var b = Shapes.Box(new BoundingBox(X.Min, Y.Min, Z.Min, X.Max, Y.Max, Z.Max));
            b?.Transform(Transform.PlaneToPlane(Plane.WorldXY, Plane));
            return b;
        }
    }

    public partial struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; Height1 = 0; Height2 = height; }
        internal Plane BasePlane { get; set; }
        internal double Radius { get; set; }
        internal double Height1 { get; set; }
        internal double Height2 { get; set; }
        internal double TotalHeight => Height2 - Height1;
        internal bool IsValid => Radius > 0 && BasePlane.IsValid && TotalHeight != 0;
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            var p = BasePlane;
            var prof = new Polyline();
            if (capBottom) prof.Add(p.PointAt(0, 0, Height1));
            prof.Add(p.PointAt(Radius, 0, Height1));
            prof.Add(p.PointAt(Radius, 0, Height2));
            if (capTop) prof.Add(p.PointAt(0, 0, Height2));
            return Shapes.Revolve(prof, p.Origin, p.ZAxis);
        }
    }

    /// <summary>Apex at the plane origin, base circle at Height along the plane's Z axis.</summary>
    public partial struct Cone
    {
        public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
        internal Plane Plane { get; set; }
        internal double Height { get; set; }
        internal double Radius { get; set; }
        internal Point3d ApexPoint => Plane.Origin;
        internal Point3d BasePoint => Plane.Origin + Plane.ZAxis * Height;
        internal bool IsValid => Plane.IsValid && Height != 0 && Radius > 0;
        public Brep ToBrep(bool capBottom)
        {
            var prof = new Polyline { ApexPoint, Plane.PointAt(Radius, 0, Height) };
            if (capBottom) prof.Add(BasePoint);
            return Shapes.Revolve(prof, Plane.Origin, Plane.ZAxis);
        }
    }

    public partial struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        internal Point3d Position { get; set; }
        internal Vector3d Direction { get; set; }
        internal Point3d PointAt(double t) => Position + Direction * t;
    }

    // The hand-over to the curve and brep stand-ins.
    static class Shapes
    {
        internal static PolylineCurve Curve(Polyline pl) => new PolylineCurve(pl);
        internal static NurbsCurve Nurbs(Polyline pl) => new PolylineCurve(pl).ToNurbsCurve();
        internal static NurbsCurve Nurbs(Circle c) => new ArcCurve(c).ToNurbsCurve();
        internal static NurbsCurve Nurbs(Arc a) => new ArcCurve(a).ToNurbsCurve();
        internal static Brep Box(BoundingBox bb) => Brep.CreateFromBox(bb);
        internal static Brep Revolve(Arc profile, Point3d axisPoint, Vector3d axis) => Revolve(new ArcCurve(profile), axisPoint, axis);
        internal static Brep Revolve(Polyline profile, Point3d axisPoint, Vector3d axis) => Revolve(new PolylineCurve(profile), axisPoint, axis);
        static Brep Revolve(Curve profile, Point3d axisPoint, Vector3d axis)
            => RevSurface.Create(profile, new Line(axisPoint, axisPoint + axis), 0.0, 2 * Math.PI)?.ToBrep();
    }
}
