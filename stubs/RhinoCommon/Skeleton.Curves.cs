// Stand-in for RhinoCommon (a CAD system's SDK; not served): curves and curve intersections.
namespace Rhino.Geometry {
    public abstract partial class Curve : GeometryBase { }
    public partial class LineCurve : Curve { }
    public partial class ArcCurve : Curve { }
    public partial class PolylineCurve : Curve { }
    public partial class NurbsCurve : Curve { }
}
namespace Rhino.Geometry.Intersect {
    public static partial class Intersection { }
    public partial class CurveIntersections { }
}
