// Stand-in for RhinoCommon (a CAD system's SDK; not served): the Mesh with its vertex, face and normal lists, mesh
// primitives and mesh queries. Only the members src/ (and the other stand-in areas) call, written from their callers.
// Exact: vertices (kept in double precision, handed out as Point3f), faces, the box/plane/sphere/cylinder/cone grids,
// topology over coincident vertices (closed, manifold, oriented, naked edges), closest point (per triangle) and the
// inside test (ray parity, majority of three skew rays). Approximate: MeshingParameters presets are kept but
// CreateFromBrep returns the Brep's own triangle mesh (Brep.RenderMesh).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
        internal MeshFace Flip() => IsQuad ? new MeshFace(A, D, C, B) : new MeshFace(A, C, B);
    }

    public partial class MeshingParameters
    {
        /// <summary>
        /// Every preset here is the same default-constructed object, unlike RhinoCommon, where
        /// Default, FastRenderMesh, QualityRenderMesh and Minimal each carry their own density and
        /// tolerance settings.
        /// </summary>
        public static MeshingParameters Default => new();
        public static MeshingParameters FastRenderMesh => new();
        public static MeshingParameters QualityRenderMesh => new();
        public static MeshingParameters Minimal => new();
    }

    public partial class QuadRemeshParameters
    {
        public int TargetQuadCount { get; set; } = 2000;
    }

    public partial class Mesh
    {
        internal readonly Tracked<Point3d> V = new();
        internal readonly Tracked<MeshFace> F = new();
        internal readonly List<Vector3d> N = new();

        public Mesh() { Vertices = new MeshVertexList(this); Faces = new MeshFaceList(this); Normals = new MeshVertexNormalList(this); }
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }

        public override GeometryBase Duplicate() { var m = new Mesh(); m.Append(this); return m; }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) V[i] = xform * V[i];
            if (Vector3d.CrossProduct(xform * Vector3d.XAxis, xform * Vector3d.YAxis) * (xform * Vector3d.ZAxis) < 0)
                for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip();
            if (N.Count > 0) Normals.ComputeNormals();
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => V.Count == 0 ? BoundingBox.Empty : new BoundingBox(V);
        public override bool IsValid => F.Count > 0 && V.All(p => p.IsValid)
            && F.All(f => f.Corners.All(i => i >= 0 && i < V.Count) && f.Corners.Distinct().Count() == f.Corners.Length);

        public void Append(Mesh other)
        {
            if (other == null) return;
            bool normals = N.Count > 0 || other.N.Count > 0;
            int o = V.Count;
            V.AddRange(other.V);
            foreach (var f in other.F) F.Add(new MeshFace(f.A + o, f.B + o, f.C + o, f.D + o));
            if (normals) Normals.ComputeNormals();
        }

        public bool IsClosed => F.Count > 0 && Edges(Topo()).Values.All(l => l.Count >= 2);

        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            // topologicalTest is ignored: edges always come from Topo, so coincident vertices
            // count as one. RhinoCommon treats them as one only when the argument is true.
            var e = Edges(Topo()).Values;
            hasBoundary = e.Any(l => l.Count == 1);
            isOriented = e.All(l => l.Count != 2 || l[0].fwd != l[1].fwd);
            return F.Count > 0 && e.All(l => l.Count <= 2);
        }

        /// <summary>The naked edges chained into polylines (closed loops repeat their first point); null when none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var t = Topo();
            var pos = new Point3d[V.Count];
            for (int i = 0; i < V.Count; i++) pos[t[i]] = V[i];
            var segs = Edges(t).Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList();
            if (segs.Count == 0) return null;
            return Chain(segs).Select(p => new Polyline(p.Select(k => pos[k]))).ToArray();
        }

        public Point3d ClosestPoint(Point3d testPoint) => ClosestPoint(testPoint, out var cp, 0.0) < 0 ? Point3d.Unset : cp;

        /// <summary>Index of the face holding the closest point (-1 when the mesh is empty or nothing lies within maximumDistance &gt; 0).</summary>
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            int face = Index().Closest(testPoint, out pointOnMesh);
            if (face >= 0 && maximumDistance > 0 && pointOnMesh.DistanceTo(testPoint) > maximumDistance) { pointOnMesh = Point3d.Unset; return -1; }
            return face;
        }

        /// <summary>Ray parity over three skew rays (majority); within tolerance of the surface counts as inside unless strictlyIn.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (F.Count == 0) return false;
            if (ClosestPoint(point, out _, Math.Max(tolerance, 1e-12)) >= 0) return !strictlyIn;
            return Inside(point);
        }

        MeshIndex _ix; int _tv = -1, _tf = -1;
        internal MeshIndex Index()
        {
            if (_ix == null || _tv != V.Version || _tf != F.Version) (_ix, _tv, _tf) = (new MeshIndex(this), V.Version, F.Version);
            return _ix;
        }

        // ---------- primitives ----------
        public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
        {
            if (!box.IsValid) return null;
            int[] n = { Math.Max(1, xCount), Math.Max(1, yCount), Math.Max(1, zCount) };
            var m = new Mesh();
            var idx = new Dictionary<(int, int, int), int>();
            Point3d lo = box.Min, hi = box.Max;
            int Vtx(int[] g)
            {
                var k = (g[0], g[1], g[2]);
                if (!idx.TryGetValue(k, out int i))
                    idx[k] = i = m.Vertices.Add(lo.X + (hi.X - lo.X) * g[0] / n[0], lo.Y + (hi.Y - lo.Y) * g[1] / n[1], lo.Z + (hi.Z - lo.Z) * g[2] / n[2]);
                return i;
            }
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3, v = (a + 2) % 3;
                for (int s = 0; s < 2; s++)
                    for (int i = 0; i < n[u]; i++)
                        for (int j = 0; j < n[v]; j++)
                        {
                            int Q(int ii, int jj) { var g = new int[3]; g[a] = s * n[a]; g[u] = ii; g[v] = jj; return Vtx(g); }
                            int p0 = Q(i, j), p1 = Q(i + 1, j), p2 = Q(i + 1, j + 1), p3 = Q(i, j + 1);
                            if (s == 1) m.Faces.AddFace(p0, p1, p2, p3); else m.Faces.AddFace(p0, p3, p2, p1);
                        }
            }
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xFaceCount, int yFaceCount)
        {
            int nx = Math.Max(1, xFaceCount), ny = Math.Max(1, yFaceCount);
            if (!plane.IsValid || xInterval.Length == 0 || yInterval.Length == 0) return null;
            var m = new Mesh();
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++)
                    m.Vertices.Add(plane.PointAt(xInterval.T0 + xInterval.Length * i / nx, yInterval.T0 + yInterval.Length * j / ny));
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int p = j * (nx + 1) + i;
                    m.Faces.AddFace(p, p + 1, p + nx + 2, p + nx + 1);
                }
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            if (!sphere.IsValid) return null;
            int nu = Math.Max(3, xCount), nv = Math.Max(2, yCount);
            var pl = sphere.EquatorialPlane; double r = sphere.Radius;
            var m = new Mesh();
            int south = m.Vertices.Add(pl.PointAt(0, 0, -r));
            for (int j = 1; j < nv; j++)
            {
                double phi = -Math.PI / 2 + Math.PI * j / nv;
                for (int i = 0; i < nu; i++)
                {
                    double th = 2 * Math.PI * i / nu;
                    m.Vertices.Add(pl.PointAt(r * Math.Cos(phi) * Math.Cos(th), r * Math.Cos(phi) * Math.Sin(th), r * Math.Sin(phi)));
                }
            }
            int north = m.Vertices.Add(pl.PointAt(0, 0, r));
            int R(int j, int i) => 1 + (j - 1) * nu + i % nu;
            for (int i = 0; i < nu; i++)
            {
                m.Faces.AddFace(south, R(1, i + 1), R(1, i));
                for (int j = 1; j < nv - 1; j++) m.Faces.AddFace(R(j, i), R(j, i + 1), R(j + 1, i + 1), R(j + 1, i));
                m.Faces.AddFace(R(nv - 1, i), R(nv - 1, i + 1), north);
            }
            m.Orient();
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around)
        {
            if (!cylinder.IsValid) return null;
            int na = Math.Max(3, around), nv = Math.Max(1, vertical);
            var pl = cylinder.BasePlane; double r = cylinder.Radius, h1 = cylinder.Height1, h2 = cylinder.Height2;
            var m = new Mesh();
            for (int k = 0; k <= nv; k++)
                for (int i = 0; i < na; i++)
                {
                    double th = 2 * Math.PI * i / na;
                    m.Vertices.Add(pl.PointAt(r * Math.Cos(th), r * Math.Sin(th), h1 + (h2 - h1) * k / nv));
                }
            int R(int k, int i) => k * na + i % na;
            int cb = m.Vertices.Add(pl.PointAt(0, 0, h1)), ct = m.Vertices.Add(pl.PointAt(0, 0, h2));
            for (int i = 0; i < na; i++)
            {
                m.Faces.AddFace(cb, R(0, i + 1), R(0, i));
                for (int k = 0; k < nv; k++) m.Faces.AddFace(R(k, i), R(k, i + 1), R(k + 1, i + 1), R(k + 1, i));
                m.Faces.AddFace(ct, R(nv, i), R(nv, i + 1));
            }
            m.Orient();
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromCone(Cone cone, int vertical, int around)
        {
            if (!cone.IsValid) return null;
            int na = Math.Max(3, around), nv = Math.Max(1, vertical);
            var pl = cone.Plane; double r = cone.Radius, h = cone.Height;
            var m = new Mesh();
            int apex = m.Vertices.Add(pl.Origin);
            for (int k = 1; k <= nv; k++)
                for (int i = 0; i < na; i++)
                {
                    double th = 2 * Math.PI * i / na, f = (double)k / nv;
                    m.Vertices.Add(pl.PointAt(r * f * Math.Cos(th), r * f * Math.Sin(th), h * f));
                }
            int R(int k, int i) => 1 + (k - 1) * na + i % na;
            int cb = m.Vertices.Add(pl.PointAt(0, 0, h));
            for (int i = 0; i < na; i++)
            {
                m.Faces.AddFace(apex, R(1, i + 1), R(1, i));
                for (int k = 1; k < nv; k++) m.Faces.AddFace(R(k, i), R(k, i + 1), R(k + 1, i + 1), R(k + 1, i));
                m.Faces.AddFace(cb, R(nv, i), R(nv, i + 1));
            }
            m.Orient();
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>The Brep's own triangle mesh (the meshing parameters do not refine it).</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // The meshing parameters are ignored and at most one mesh comes back, unlike
            // RhinoCommon, which meshes the Brep's faces to those settings and returns a mesh per
            // face.
            var m = brep?.RenderMesh();
            return m == null || m.F.Count == 0 ? Array.Empty<Mesh>() : new[] { (Mesh)m.Duplicate() };
        }

        // ---------- internals shared by the mesh files ----------
        internal static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e8), (long)Math.Round(p.Y * 1e8), (long)Math.Round(p.Z * 1e8));

        /// <summary>Topological vertex index of each vertex (coincident vertices share one).</summary>
        internal int[] Topo()
        {
            var map = new Dictionary<(long, long, long), int>();
            var t = new int[V.Count];
            for (int i = 0; i < V.Count; i++)
            {
                var k = Key(V[i]);
                if (!map.TryGetValue(k, out int j)) map[k] = j = map.Count;
                t[i] = j;
            }
            return t;
        }

        /// <summary>Topological edges (min,max) -> faces using them; fwd = the face runs min to max.</summary>
        internal Dictionary<(int, int), List<(int f, bool fwd)>> Edges(int[] t)
        {
            var e = new Dictionary<(int, int), List<(int, bool)>>();
            for (int fi = 0; fi < F.Count; fi++)
            {
                var c = F[fi].Corners;
                for (int k = 0; k < c.Length; k++)
                {
                    int a = t[c[k]], b = t[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    if (!e.TryGetValue(key, out var l)) e[key] = l = new List<(int, bool)>();
                    l.Add((fi, a < b));
                }
            }
            return e;
        }

        internal IEnumerable<(int f, Point3d a, Point3d b, Point3d c)> Tris()
        {
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                yield return (i, V[f.A], V[f.B], V[f.C]);
                if (f.IsQuad) yield return (i, V[f.A], V[f.C], V[f.D]);
            }
        }

        /// <summary>Chains undirected segments between integer keys into paths; closed loops repeat their first key.</summary>
        internal static List<List<int>> Chain(List<(int a, int b)> segs)
        {
            var adj = new Dictionary<int, List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (int k in new[] { segs[i].a, segs[i].b })
                {
                    if (!adj.TryGetValue(k, out var l)) adj[k] = l = new List<int>();
                    l.Add(i);
                }
            var used = new bool[segs.Count];
            var res = new List<List<int>>();
            var starts = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).Concat(adj.Keys).ToList();
            foreach (int s in starts)
                while (adj[s].Any(j => !used[j]))
                {
                    var path = new List<int> { s };
                    int cur = s;
                    while (true)
                    {
                        int si = adj[cur].FirstOrDefault(j => !used[j], -1);
                        if (si < 0) break;
                        used[si] = true;
                        cur = segs[si].a == cur ? segs[si].b : segs[si].a;
                        path.Add(cur);
                        if (cur == s) break;
                    }
                    res.Add(path);
                }
            return res;
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            Point3d a = V[f.A], b = V[f.B], c = V[f.C], d = V[f.D];
            return (f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a)) * 0.5;
        }

        /// <summary>Signed enclosed volume (divergence theorem; positive when the faces point outward).</summary>
        internal double Volume()
        {
            if (V.Count == 0) return 0;
            var o = GetBoundingBox(true).Center;
            double v = 0;
            foreach (var (_, a, b, c) in Tris()) v += (a - o) * Vector3d.CrossProduct(b - o, c - o);
            return v / 6.0;
        }

        /// <summary>Flips every face when the signed volume is negative.</summary>
        internal void Orient()
        {
            if (Volume() >= 0) return;
            for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip();
        }

        /// <summary>Replaces the content with the given vertices and faces (repeated corners collapse; degenerate faces drop).</summary>
        internal void Rebuild(IList<Point3d> verts, IEnumerable<int[]> faces)
        {
            var nv = verts.ToList();
            V.Clear(); V.AddRange(nv); F.Clear();
            foreach (var c0 in faces)
            {
                var c = c0.Where((x, i) => x != c0[(i + 1) % c0.Length]).ToArray();
                if (c.Distinct().Count() != c.Length) continue;
                if (c.Length == 3) F.Add(new MeshFace(c[0], c[1], c[2]));
                else if (c.Length == 4) F.Add(new MeshFace(c[0], c[1], c[2], c[3]));
            }
            Compact();
            if (N.Count > 0) Normals.ComputeNormals();
        }

        /// <summary>Drops vertices no face uses.</summary>
        internal void Compact()
        {
            var map = new int[V.Count];
            Array.Fill(map, -1);
            var nv = new List<Point3d>();
            foreach (var f in F) foreach (int i in f.Corners) if (map[i] < 0) { map[i] = nv.Count; nv.Add(V[i]); }
            for (int i = 0; i < F.Count; i++) { var f = F[i]; F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            V.Clear(); V.AddRange(nv);
        }

        internal static Point3d ClosestOnTri(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double den = va + vb + vc;
            if (den == 0) return a;
            return a + ab * (vb / den) + ac * (vc / den);
        }

        /// <summary>Ray parameter of the hit on the triangle, or -1.</summary>
        internal static double RayHit(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a, pv = Vector3d.CrossProduct(d, e2);
            double det = e1 * pv;
            if (Math.Abs(det) < 1e-18) return -1;
            Vector3d tv = o - a;
            double u = (tv * pv) / det;
            if (u < 0 || u > 1) return -1;
            Vector3d qv = Vector3d.CrossProduct(tv, e1);
            double v = (d * qv) / det;
            if (v < 0 || u + v > 1) return -1;
            double t = (e2 * qv) / det;
            return t > 1e-12 ? t : -1;
        }

        internal static Point3f F3(Point3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
    }

    /// <summary>The mesh's triangles in a bounding-box tree: closest point descends nearer boxes first and skips boxes
    /// farther than the best so far; ray parity visits only the boxes the ray crosses.</summary>
    internal sealed class MeshIndex
    {
        internal static readonly Vector3d[] Rays = { U(0.2345, 0.6182, 0.7504), U(-0.8134, 0.3711, 0.4479), U(0.1093, -0.9021, -0.4175) };
        static Vector3d U(double x, double y, double z) { var v = new Vector3d(x, y, z); v.Unitize(); return v; }

        readonly Point3d[] P; readonly int[] Face, Ord;
        readonly double[] Bb;   // per triangle: min xyz, max xyz
        readonly List<(double[] box, int a, int b, int start, int count)> N = new();

        public MeshIndex(Mesh m)
        {
            var l = m.Tris().ToList();
            P = new Point3d[l.Count * 3]; Face = new int[l.Count]; Bb = new double[l.Count * 6];
            for (int k = 0; k < l.Count; k++)
            {
                var (f, a, b, c) = l[k];
                P[3 * k] = a; P[3 * k + 1] = b; P[3 * k + 2] = c; Face[k] = f;
                double[] x = { a.X, a.Y, a.Z }, y = { b.X, b.Y, b.Z }, z = { c.X, c.Y, c.Z };
                for (int j = 0; j < 3; j++) { Bb[6 * k + j] = Math.Min(x[j], Math.Min(y[j], z[j])); Bb[6 * k + 3 + j] = Math.Max(x[j], Math.Max(y[j], z[j])); }
            }
            Ord = Enumerable.Range(0, l.Count).ToArray();
            if (l.Count > 0) Build(0, l.Count);
        }

        int Build(int start, int count)
        {
            var box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            for (int i = start; i < start + count; i++)
                for (int j = 0; j < 3; j++) { box[j] = Math.Min(box[j], Bb[6 * Ord[i] + j]); box[j + 3] = Math.Max(box[j + 3], Bb[6 * Ord[i] + 3 + j]); }
            int id = N.Count;
            N.Add((box, -1, -1, start, count));
            if (count <= 4) return id;
            int ax = Enumerable.Range(0, 3).OrderByDescending(j => box[j + 3] - box[j]).First();
            var seg = Ord[start..(start + count)];
            Array.Sort(seg.Select(t => Bb[6 * t + ax] + Bb[6 * t + 3 + ax]).ToArray(), seg);
            seg.CopyTo(Ord, start);
            int h = count / 2;
            int a = Build(start, h), b = Build(start + h, count - h);
            N[id] = (box, a, b, start, count);
            return id;
        }

        static double BoxDist2(double[] b, int o, Point3d p)
        {
            double dx = Math.Max(0, Math.Max(b[o] - p.X, p.X - b[o + 3])), dy = Math.Max(0, Math.Max(b[o + 1] - p.Y, p.Y - b[o + 4])),
                   dz = Math.Max(0, Math.Max(b[o + 2] - p.Z, p.Z - b[o + 5]));
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Face index of the closest point (-1 when empty).</summary>
        public int Closest(Point3d p, out Point3d q)
        {
            q = Point3d.Unset;
            int face = -1; double best = double.MaxValue;
            if (N.Count == 0) return -1;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var (box, a, b, start, count) = N[stack.Pop()];
                if (BoxDist2(box, 0, p) > best) continue;
                if (a < 0)
                {
                    for (int i = start; i < start + count; i++)
                    {
                        int t = Ord[i];
                        if (BoxDist2(Bb, 6 * t, p) > best) continue;
                        var x = Mesh.ClosestOnTri(p, P[3 * t], P[3 * t + 1], P[3 * t + 2]);
                        double d = (x - p) * (x - p);
                        if (d < best || face < 0) { best = d; q = x; face = Face[t]; }
                    }
                    continue;
                }
                bool aFirst = BoxDist2(N[a].box, 0, p) <= BoxDist2(N[b].box, 0, p);
                stack.Push(aFirst ? b : a); stack.Push(aFirst ? a : b);
            }
            return face;
        }

        internal int FaceOf(int t) => Face[t];
        internal (Point3d, Point3d, Point3d) Tri(int t) => (P[3 * t], P[3 * t + 1], P[3 * t + 2]);

        /// <summary>Triangles whose box comes within e of the box.</summary>
        internal IEnumerable<int> Overlapping(BoundingBox q, double e)
        {
            if (N.Count == 0) yield break;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var (box, a, b, start, count) = N[stack.Pop()];
                if (!Hit(box, 0)) continue;
                if (a >= 0) { stack.Push(a); stack.Push(b); continue; }
                for (int i = start; i < start + count; i++) if (Hit(Bb, 6 * Ord[i])) yield return Ord[i];
            }
            bool Hit(double[] x, int o) => x[o] <= q.Max.X + e && q.Min.X <= x[o + 3] + e && x[o + 1] <= q.Max.Y + e && q.Min.Y <= x[o + 4] + e
                && x[o + 2] <= q.Max.Z + e && q.Min.Z <= x[o + 5] + e;
        }

        /// <summary>Crossings of the ray from p along Rays[r].</summary>
        public int RayHits(Point3d p, int r)
        {
            var d = Rays[r];
            int hits = 0;
            if (N.Count == 0) return 0;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var (box, a, b, start, count) = N[stack.Pop()];
                if (!RayBox(box, p, d)) continue;
                if (a >= 0) { stack.Push(a); stack.Push(b); continue; }
                for (int i = start; i < start + count; i++)
                {
                    int t = Ord[i];
                    if (Mesh.RayHit(p, d, P[3 * t], P[3 * t + 1], P[3 * t + 2]) > 0) hits++;
                }
            }
            return hits;
        }

        static bool RayBox(double[] b, Point3d p, Vector3d d)
        {
            double t0 = 0, t1 = double.MaxValue;
            double[] o = { p.X, p.Y, p.Z }, v = { d.X, d.Y, d.Z };
            for (int j = 0; j < 3; j++)
            {
                double lo = b[j] - 1e-9, hi = b[j + 3] + 1e-9;
                if (Math.Abs(v[j]) < 1e-300) { if (o[j] < lo || o[j] > hi) return false; continue; }
                double ta = (lo - o[j]) / v[j], tb = (hi - o[j]) / v[j];
                t0 = Math.Max(t0, Math.Min(ta, tb)); t1 = Math.Min(t1, Math.Max(ta, tb));
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>A list that counts its changes (the mesh's cached triangle index follows it).</summary>
    internal sealed class Tracked<T> : System.Collections.ObjectModel.Collection<T>
    {
        public int Version { get; private set; }
        protected override void InsertItem(int index, T item) { Version++; base.InsertItem(index, item); }
        protected override void SetItem(int index, T item) { Version++; base.SetItem(index, item); }
        protected override void RemoveItem(int index) { Version++; base.RemoveItem(index); }
        protected override void ClearItems() { Version++; base.ClearItems(); }
        public void AddRange(IEnumerable<T> items) { foreach (var x in items) Add(x); }
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh m;
        internal MeshVertexList(Mesh mesh) => m = mesh;
        public int Count => m.V.Count;
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(Point3d vertex) { m.V.Add(vertex); return m.V.Count - 1; }
        public Point3f this[int index] { get => Mesh.F3(m.V[index]); set => m.V[index] = value; }
        public IEnumerator<Point3f> GetEnumerator() => m.V.Select(Mesh.F3).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh m;
        internal MeshFaceList(Mesh mesh) => m = mesh;
        public int Count => m.F.Count;
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) { m.F.Add(face); return m.F.Count - 1; }
        public MeshFace this[int index] { get => m.F[index]; set => m.F[index] = value; }
        public IEnumerator<MeshFace> GetEnumerator() => m.F.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        readonly Mesh m;
        internal MeshVertexNormalList(Mesh mesh) => m = mesh;
        public int Count => m.N.Count;

        /// <summary>Area-weighted average of the normals of the faces around each vertex.</summary>
        public bool ComputeNormals()
        {
            var acc = new Vector3d[m.V.Count];
            foreach (var f in m.F) { var n = m.FaceNormal(f); foreach (int i in f.Corners) acc[i] = acc[i] + n; }
            m.N.Clear();
            foreach (var n in acc) { var u = n; u.Unitize(); m.N.Add(u); }
            return m.F.Count > 0;
        }
    }
}
