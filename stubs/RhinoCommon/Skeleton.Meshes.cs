// Stand-in for RhinoCommon (a CAD system's SDK; not served): meshes, SubD and space morphs.
// Members live in Geometry/Mesh*.cs and Geometry/Morph*.cs.
namespace Rhino.Geometry {
    public partial class Mesh : GeometryBase { }
    public partial struct MeshFace { }
    public partial class MeshingParameters { }
    public partial class QuadRemeshParameters { }
    public partial class SubD : GeometryBase { }
    public partial class SubDToBrepOptions { }
    public abstract partial class SpaceMorph { }
    public enum SmoothingCoordinateSystem { World, Object, CPlane }
}
namespace Rhino.Geometry.Morphs {
    public partial class BendSpaceMorph : SpaceMorph { }
    public partial class TwistSpaceMorph : SpaceMorph { }
    public partial class TaperSpaceMorph : SpaceMorph { }
    public partial class FlowSpaceMorph : SpaceMorph { }
    public partial class StretchSpaceMorph : SpaceMorph { }
}
