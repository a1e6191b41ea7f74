// Stand-in for RhinoCommon (a CAD system's SDK; not served): surfaces. M1 declarations.
namespace Rhino.Geometry
{
    public class SurfaceCurvature
    {
        public Point3d Point { get; internal set; }
        public Vector3d Normal { get; internal set; }
        public double Gaussian { get; internal set; }
        public double Mean { get; internal set; }
        internal double K1, K2;
        public double Kappa(int direction) => direction == 0 ? K1 : K2;
    }

    public abstract partial class Surface
    {
        static Exception Todo(string m) => new NotSupportedException("breps: " + m);
        public Interval Domain(int direction) => throw Todo("Surface.Domain");
        public Point3d PointAt(double u, double v) => throw Todo("Surface.PointAt");
        public Vector3d NormalAt(double u, double v) => throw Todo("Surface.NormalAt");
        public bool ClosestPoint(Point3d testPoint, out double u, out double v) => throw Todo("Surface.ClosestPoint");
        public Curve IsoCurve(int direction, double constantParameter) => throw Todo("Surface.IsoCurve");
        public SurfaceCurvature CurvatureAt(double u, double v) => throw Todo("Surface.CurvatureAt");
        public Surface Trim(Interval u, Interval v) => throw Todo("Surface.Trim");
        public virtual Brep ToBrep() => throw Todo("Surface.ToBrep");
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) => throw Todo("Surface.CreateExtrusion");
        public static Surface CreateExtrusionToPoint(Curve profile, Point3d apexPoint) => throw Todo("Surface.CreateExtrusionToPoint");
    }

    public partial class PlaneSurface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) => throw new NotSupportedException("breps: PlaneSurface");
    }

    public partial class NurbsSurface
    {
        public static NurbsSurface CreateThroughPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree, bool uClosed, bool vClosed)
            => throw new NotSupportedException("breps: NurbsSurface.CreateThroughPoints");
        public static NurbsSurface CreateNetworkSurface(IEnumerable<Curve> curves, int continuity, double edgeTolerance, double interiorTolerance, double angleTolerance, out int error)
            => throw new NotSupportedException("breps: NurbsSurface.CreateNetworkSurface");
    }

    public partial class RevSurface
    {
        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
            => throw new NotSupportedException("breps: RevSurface.Create");
    }

    public partial class Extrusion { }
}
