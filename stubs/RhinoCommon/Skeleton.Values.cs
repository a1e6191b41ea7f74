// Stand-in for RhinoCommon (a CAD system's SDK; not served): value types and the geometry base.
// Only the members that src/ calls, written from those callers.
namespace Rhino { public static partial class RhinoMath { } }
namespace Rhino.Display { public partial struct Color4f { } }
namespace Rhino.Geometry {
    public partial struct Point3d { }
    public partial struct Point3f { }
    public partial struct Point2d { }
    public partial struct Vector3d { }
    public partial struct Interval { }
    public partial struct Plane { }
    public partial struct Transform { }
    public partial struct BoundingBox { }
    public partial struct Line { }
    public partial struct Circle { }
    public partial struct Arc { }
    public partial struct Ellipse { }
    public partial class Polyline { }
    public partial struct Rectangle3d { }
    public partial struct Sphere { }
    public partial struct Box { }
    public partial struct Cylinder { }
    public partial struct Cone { }
    public partial struct Ray3d { }
    public partial class RTree { }
    public abstract partial class GeometryBase {
        /// <summary>A deep copy.</summary>
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public virtual bool IsValid => true;
    }
    public partial class Point : GeometryBase { }
    public partial class PointCloud : GeometryBase { }
}
