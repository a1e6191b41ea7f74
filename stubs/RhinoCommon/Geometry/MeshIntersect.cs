// Stand-in for RhinoCommon (a CAD system's SDK; not served): mesh intersections and SubD. Only the members src/ calls.
// Exact: MeshMeshFast gives the segment where each pair of non-coplanar triangles crosses (touching included);
// MeshPlane chains the plane's cut through every triangle into polylines (closed loops repeat their first point).
// Plain: a SubD keeps its control mesh (the subdivision limit surface is the kernel's, not rebuilt); ToBrep gives a
// Brep with the control mesh's faces.

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        public static Line[] MeshMeshFast(Mesh meshA, Mesh meshB)
        {
            var res = new List<Line>();
            if (meshA == null || meshB == null) return res.ToArray();
            var ib = meshB.Index();
            foreach (var (_, a0, a1, a2) in meshA.Tris())
                foreach (int k in ib.Overlapping(new BoundingBox(new[] { a0, a1, a2 }), 1e-9))
                {
                    var (b0, b1, b2) = ib.Tri(k);
                    if (TriTri(a0, a1, a2, b0, b1, b2, out var seg)) res.Add(seg);
                }
            return res.ToArray();
        }

        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            if (mesh == null) return null;
            var z = plane.ZAxis; z.Unitize();
            const double eps = 1e-10;
            var keys = new Dictionary<(long, long, long), int>();
            var pts = new List<Point3d>();
            int Id(Point3d p)
            {
                var k = Mesh.Key(p);
                if (!keys.TryGetValue(k, out int i)) { keys[k] = i = pts.Count; pts.Add(p); }
                return i;
            }
            var segs = new List<(int, int)>();
            foreach (var (_, a, b, c) in mesh.Tris())
            {
                var p = new[] { a, b, c };
                var d = p.Select(x => (x - plane.Origin) * z).ToArray();
                if (d.All(x => Math.Abs(x) <= eps)) continue;
                var on = new List<int>();
                for (int k = 0; k < 3; k++) if (Math.Abs(d[k]) <= eps) on.Add(Id(p[k]));
                if (on.Count == 2)
                {
                    if (d.Max() > eps) segs.Add((on[0], on[1]));
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    int j = (k + 1) % 3;
                    if (!(d[k] > eps && d[j] < -eps || d[k] < -eps && d[j] > eps)) continue;
                    bool sw = Lex(p[j], p[k]);
                    Point3d u = sw ? p[j] : p[k], w = sw ? p[k] : p[j];
                    double du = sw ? d[j] : d[k], dw = sw ? d[k] : d[j];
                    on.Add(Id(u + (w - u) * (du / (du - dw))));
                }
                if (on.Count == 2 && on[0] != on[1]) segs.Add((on[0], on[1]));
            }
            return Mesh.Chain(segs).Select(l => new Polyline(l.Select(i => pts[i]))).ToArray();
        }

        static bool Lex(Point3d p, Point3d q) => p.X != q.X ? p.X < q.X : p.Y != q.Y ? p.Y < q.Y : p.Z < q.Z;

        /// <summary>The segment shared by two triangles (false when apart, coplanar or meeting in a point).</summary>
        internal static bool TriTri(Point3d a0, Point3d a1, Point3d a2, Point3d b0, Point3d b1, Point3d b2, out Line seg)
        {
            seg = default;
            const double eps = 1e-10;
            var na = Vector3d.CrossProduct(a1 - a0, a2 - a0); var nb = Vector3d.CrossProduct(b1 - b0, b2 - b0);
            if (!na.Unitize() || !nb.Unitize()) return false;
            var A = new[] { a0, a1, a2 }; var B = new[] { b0, b1, b2 };
            var da = A.Select(p => (p - b0) * nb).ToArray(); var db = B.Select(p => (p - a0) * na).ToArray();
            if (Apart(da) || Apart(db)) return false;
            var dir = Vector3d.CrossProduct(na, nb);
            if (!dir.Unitize()) return false;
            var ca = Cut(A, da); var cb = Cut(B, db);
            if (ca.Count == 0 || cb.Count == 0) return false;
            var o = ca[0];
            double lo = Math.Max(ca.Min(p => (p - o) * dir), cb.Min(p => (p - o) * dir));
            double hi = Math.Min(ca.Max(p => (p - o) * dir), cb.Max(p => (p - o) * dir));
            if (hi - lo <= eps) return false;
            seg = new Line(o + dir * lo, o + dir * hi);
            return true;

            static bool Apart(double[] d) => d.All(x => x > eps) || d.All(x => x < -eps) || d.All(x => Math.Abs(x) <= eps);
            static List<Point3d> Cut(Point3d[] p, double[] d)
            {
                var r = new List<Point3d>();
                for (int k = 0; k < 3; k++)
                {
                    int j = (k + 1) % 3;
                    if (Math.Abs(d[k]) <= eps) r.Add(p[k]);
                    else if (d[k] > eps && d[j] < -eps || d[k] < -eps && d[j] > eps) r.Add(p[k] + (p[j] - p[k]) * (d[k] / (d[k] - d[j])));
                }
                return r;
            }
        }
    }
}

namespace Rhino.Geometry
{
    public partial class SubD
    {
        internal Mesh Cage = new();
        public static SubD CreateFromMesh(Mesh mesh) => mesh == null || mesh.F.Count == 0 ? null : new SubD { Cage = (Mesh)mesh.Duplicate() };
        /// <summary>
        /// The options argument is ignored in this stub, and the Brep is built from the control
        /// mesh faces, whereas RhinoCommon uses these options when converting the SubD surface into
        /// a Brep.
        /// </summary>
        public Brep ToBrep(SubDToBrepOptions options) => Brep.FromMesh(Cage);
        public override GeometryBase Duplicate() => new SubD { Cage = (Mesh)Cage.Duplicate() };
        public override bool Transform(Transform xform) => Cage.Transform(xform);
        public override BoundingBox GetBoundingBox(bool accurate) => Cage.GetBoundingBox(accurate);
        public override bool IsValid => Cage.IsValid;
    }

    public partial class SubDToBrepOptions
    {
        public static SubDToBrepOptions Default => new();
    }
}
