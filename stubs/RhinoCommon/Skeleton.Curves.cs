// Stand-in for RhinoCommon (a CAD system's SDK; not served): curves and curve intersections.
// Only the members src/ calls, written from its callers. The implementation is in Geometry/Curve*.cs.
namespace Rhino.Geometry {
    public abstract partial class Curve : GeometryBase { }
    public partial class LineCurve : Curve { }
    public partial class ArcCurve : Curve { }
    public partial class PolylineCurve : Curve { }
    public partial class NurbsCurve : Curve { }
    public enum BlendContinuity { Position, Tangency, Curvature }
    public enum BlendType { Fillet, Chamfer, Blend }
    public enum CurveEnd { None, Start, End, Both }
    public enum CurveExtensionStyle { Line, Arc, Smooth }
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    [Flags] public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
}
namespace Rhino.Geometry.Intersect {
    public static partial class Intersection { }
    public partial class CurveIntersections { }
}
