// Stand-in for RhinoCommon (a CAD system's SDK; not served): Breps. M1 declarations.
using System.Collections;
namespace Rhino.Geometry
{
    public partial class Brep
    {
        static Exception Todo(string m) => new NotSupportedException("breps: " + m);
        public BrepFaceList Faces => throw Todo("Brep.Faces");
        public BrepEdgeList Edges => throw Todo("Brep.Edges");
        public BrepVertexList Vertices => throw Todo("Brep.Vertices");
        public bool IsSolid => throw Todo("Brep.IsSolid");
        public bool IsManifold => throw Todo("Brep.IsManifold");
        public Point3d ClosestPoint(Point3d testPoint) => throw Todo("Brep.ClosestPoint");
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => throw Todo("Brep.IsPointInside");
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => throw Todo("Brep.DuplicateNakedEdgeCurves");
        public Brep CapPlanarHoles(double tolerance) => throw Todo("Brep.CapPlanarHoles");
        public Brep[] Split(Brep cutter, double intersectionTolerance) => throw Todo("Brep.Split");
        public Brep[] Trim(Plane cutter, double intersectionTolerance) => throw Todo("Brep.Trim");
        internal Mesh RenderMesh() => throw Todo("Brep.RenderMesh");
        internal static Brep FromMesh(Mesh m) => throw Todo("Brep.FromMesh");

        public static Brep CreateFromBox(BoundingBox box) => throw Todo("Brep.CreateFromBox");
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) => throw Todo("Brep.CreateFromLoft");
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => throw Todo("Brep.CreateFromSweep");
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance) => throw Todo("Brep.CreateFromSweep");
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance) => throw Todo("Brep.CreateFromSweep");
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians) => throw Todo("Brep.CreatePipe");
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance) => throw Todo("Brep.CreatePatch");
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) => throw Todo("Brep.CreatePlanarBreps");
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls) => throw Todo("Brep.CreateOffsetBrep");
        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves) => throw Todo("Brep.CreateEdgeSurface");
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance) => throw Todo("Brep.CreateFromCornerPoints");
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance) => throw Todo("Brep.CreateFromCornerPoints");
        public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance) => throw Todo("Brep.MergeBreps");
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) => throw Todo("Brep.JoinBreps");
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance) => throw Todo("Brep.CreateFilletEdges");
        public static Curve[] CreateContourCurves(Brep brepToContour, Point3d contourStart, Point3d contourEnd, double interval) => throw Todo("Brep.CreateContourCurves");
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => throw Todo("Brep.CreateBooleanUnion");
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => throw Todo("Brep.CreateBooleanDifference");
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => throw Todo("Brep.CreateBooleanIntersection");
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        internal readonly List<BrepFace> L = new();
        public int Count => L.Count;
        public BrepFace this[int index] => L[index];
        public IEnumerator<BrepFace> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => L.GetEnumerator();
    }
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        internal readonly List<BrepEdge> L = new();
        public int Count => L.Count;
        public BrepEdge this[int index] => L[index];
        public IEnumerator<BrepEdge> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => L.GetEnumerator();
    }
    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        internal readonly List<BrepVertex> L = new();
        public int Count => L.Count;
        public BrepVertex this[int index] => L[index];
        public IEnumerator<BrepVertex> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => L.GetEnumerator();
    }

    public partial class BrepFace
    {
        public Surface UnderlyingSurface() => throw new NotSupportedException("breps: BrepFace.UnderlyingSurface");
        public Brep DuplicateFace(bool duplicateMeshes) => throw new NotSupportedException("breps: BrepFace.DuplicateFace");
    }
    public partial class BrepVertex
    {
        internal BrepVertex() { }
    }

    public partial class Unroller
    {
        public Unroller(Brep brep) => throw new NotSupportedException("breps: Unroller");
        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots) => throw new NotSupportedException("breps: Unroller.PerformUnroll");
    }

    public partial class AreaMassProperties
    {
        public double Area { get; internal set; }
        public Point3d Centroid { get; internal set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve) => throw new NotSupportedException("breps: AreaMassProperties.Compute");
        public static AreaMassProperties Compute(Mesh mesh) => throw new NotSupportedException("breps: AreaMassProperties.Compute");
        public static AreaMassProperties Compute(Brep brep) => throw new NotSupportedException("breps: AreaMassProperties.Compute");
    }
    public partial class VolumeMassProperties
    {
        public double Volume { get; internal set; }
        public Point3d Centroid { get; internal set; }
        public static VolumeMassProperties Compute(Mesh mesh) => throw new NotSupportedException("breps: VolumeMassProperties.Compute");
        public static VolumeMassProperties Compute(Brep brep) => throw new NotSupportedException("breps: VolumeMassProperties.Compute");
    }

    public abstract partial class Curve
    {
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance) => throw new NotSupportedException("breps: Curve.ProjectToBrep");
    }
}
namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        static Exception Todo(string m) => new NotSupportedException("breps: " + m);
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) => throw Todo("Intersection.CurveBrep");
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) => throw Todo("Intersection.BrepBrep");
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) => throw Todo("Intersection.BrepPlane");
        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance) => throw Todo("Intersection.CurveSurface");
        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance) => throw Todo("Intersection.ProjectPointsToBreps");
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections) => throw Todo("Intersection.RayShoot");
    }
}
