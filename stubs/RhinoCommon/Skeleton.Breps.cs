// Stand-in for RhinoCommon (a CAD system's SDK; not served): surfaces, Breps and mass properties. Only the members
// src/ calls, written from its callers; the implementation (and what is exact or approximate) is in Geometry/Surface.cs, Brep*.cs.
namespace Rhino.Geometry {
    public abstract partial class Surface : GeometryBase { }
    public partial class PlaneSurface : Surface { }
    public partial class NurbsSurface : Surface { }
    public partial class RevSurface : Surface { }
    public partial class Extrusion : Surface { }
    public partial class Brep : GeometryBase { }
    public partial class BrepFace : Surface { }
    public partial class BrepEdge : Curve { }
    public partial class BrepVertex : Point { }
    public partial class AreaMassProperties { }
    public partial class VolumeMassProperties { }
    public partial class Unroller { }
    public enum LoftType { Normal, Loose, Tight, Straight, Developable, Uniform }
    public enum PipeCapMode { None, Flat, Round }
    public enum RailType { DistanceFromEdge, RollingBall, DistanceBetweenRails }
}
