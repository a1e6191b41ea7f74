// Stand-in for RhinoCommon (a CAD system's SDK; not served): Breps. Only the members src/ calls, written from its callers.
// Model: a Brep is a list of faces (surfaces) plus a triangle mesh built from them (each triangle knows its face and the
// face's (u,v) at its corners). Edges and vertices are derived from that mesh: chains of mesh edges that are naked or
// lie between two different faces, split where three or more chains meet or the chain turns sharply. 3-D queries
// (inside by ray parity, closest point refined onto the face's surface, sections, intersections, area, volume) run on
// that mesh, so they are exact for planar faces and right to the tessellation (64 segments a full turn) otherwise.
using System.Collections;
using Rhino.Geometry.Collections;
namespace Rhino.Geometry
{
    internal struct Tri
    {
        public Point3d A, B, C;
        public int Face;
        public double Ua, Va, Ub, Vb, Uc, Vc;
        public Vector3d N => Vector3d.CrossProduct(B - A, C - A);
        public Point3d Mid => (A + B + C) / 3.0;
        public double Area => N.Length / 2;
        public Tri Flip() => new() { A = A, B = C, C = B, Face = Face, Ua = Ua, Va = Va, Ub = Uc, Vb = Vc, Uc = Ub, Vc = Vb };
        public BoundingBox Box => new(Math.Min(A.X, Math.Min(B.X, C.X)), Math.Min(A.Y, Math.Min(B.Y, C.Y)), Math.Min(A.Z, Math.Min(B.Z, C.Z)),
            Math.Max(A.X, Math.Max(B.X, C.X)), Math.Max(A.Y, Math.Max(B.Y, C.Y)), Math.Max(A.Z, Math.Max(B.Z, C.Z)));
        public Tri Map(Func<Point3d, Point3d> f) { var t = this; t.A = f(A); t.B = f(B); t.C = f(C); return t; }
        /// <summary>Face (u,v) at a point of the triangle (barycentric).</summary>
        public (double u, double v) UV(Point3d p)
        {
            Vector3d v0 = B - A, v1 = C - A, v2 = p - A;
            double d00 = v0 * v0, d01 = v0 * v1, d11 = v1 * v1, d20 = v2 * v0, d21 = v2 * v1, den = d00 * d11 - d01 * d01;
            if (Math.Abs(den) < 1e-30) return (Ua, Va);
            double b = (d11 * d20 - d01 * d21) / den, c = (d00 * d21 - d01 * d20) / den, a = 1 - b - c;
            return (a * Ua + b * Ub + c * Uc, a * Va + b * Vb + c * Vc);
        }
        /// <summary>A triangle of this one's face with its corners at p, q, r (inside this triangle).</summary>
        public Tri Sub(Point3d p, Point3d q, Point3d r)
        {
            var (u0, v0) = UV(p); var (u1, v1) = UV(q); var (u2, v2) = UV(r);
            return new Tri { A = p, B = q, C = r, Face = Face, Ua = u0, Va = v0, Ub = u1, Vb = v1, Uc = u2, Vc = v2 };
        }
    }

    public partial class Brep
    {
        internal readonly List<Tri> T = new();
        internal bool Closed;   // a boolean of solids is a solid even where its cut lines leave T-junctions in the mesh
        readonly BrepFaceList faces = new();
        Topology topo;

        internal Brep() { }
        public BrepFaceList Faces => faces;
        /// <summary>
        /// Edges here are polylines on the tessellation. A seam inside a single face, such as a
        /// closed cylinder's, gives no edge, because only naked chains or chains between two
        /// different faces count. Rhino's edges follow the exact curves and do include such seams.
        /// </summary>
        public BrepEdgeList Edges => Topo().E;
        public BrepVertexList Vertices => Topo().Vx;
        public bool IsSolid => T.Count > 0 && (Closed || Topo().Closed);
        public bool IsManifold => Topo().Manifold;
        /// <summary>
        /// This stub checks only that triangles and faces exist, while Rhino's IsValid checks the
        /// full topology, trims and surfaces.
        /// </summary>
        public override bool IsValid => T.Count > 0 && faces.Count > 0;

        internal BrepFace AddFace(Surface s, IEnumerable<Tri> tris = null)
        {
            if (s == null) return null;
            var f = new BrepFace { Owner = this, S = s };
            f.Init<BrepFace>(s.F, s.U, s.V, s.UB, s.VB);
            int i = faces.L.Count;
            faces.L.Add(f);
            var list = (tris ?? Tess(s)).Select(t => { t.Face = i; return t; }).ToList();
            T.AddRange(list);
            var n = list.Select(t => t.N).FirstOrDefault(v => v.Length > 1e-12);
            f.Planar = n.Unitize() && list.All(t => new[] { t.A, t.B, t.C }.All(p => Math.Abs((p - list[0].A) * n) < 1e-9));
            topo = null;
            return f;
        }

        /// <summary>Orients the triangles consistently (outward when closed) and drops the cached topology.</summary>
        internal Brep Done(bool orient = true)
        {
            topo = null;
            if (!orient || T.Count == 0) return this;
            var (ids, _, edges) = Weld();
            var done = new bool[T.Count];
            for (int s = 0; s < T.Count; s++)
            {
                if (done[s]) continue;
                done[s] = true;
                var q = new Queue<int>(); q.Enqueue(s);
                while (q.Count > 0)
                {
                    int t = q.Dequeue();
                    for (int k = 0; k < 3; k++)
                    {
                        int a = ids[3 * t + k], b = ids[3 * t + (k + 1) % 3];
                        if (a == b) continue;
                        foreach (int o in edges[a < b ? (a, b) : (b, a)])
                        {
                            if (done[o]) continue;
                            done[o] = true;
                            for (int m = 0; m < 3; m++)
                                if (ids[3 * o + m] == a && ids[3 * o + (m + 1) % 3] == b)
                                {
                                    T[o] = T[o].Flip();
                                    (ids[3 * o + 1], ids[3 * o + 2]) = (ids[3 * o + 2], ids[3 * o + 1]);
                                    break;
                                }
                            q.Enqueue(o);
                        }
                    }
                }
            }
            if (IsSolid && SignedVolume(out _) < 0) for (int i = 0; i < T.Count; i++) T[i] = T[i].Flip();
            return this;
        }

        internal double SignedVolume(out Point3d centroid)
        {
            var o = GetBoundingBox(true).Center;
            double v = 0; var c = new Vector3d(0, 0, 0);
            foreach (var t in T)
            {
                double dv = (t.A - o) * Vector3d.CrossProduct(t.B - o, t.C - o) / 6.0;
                v += dv; c += ((t.A - o) + (t.B - o) + (t.C - o)) * (dv / 4.0);
            }
            centroid = Math.Abs(v) > 1e-300 ? o + c / v : o;
            return v;
        }

        // ---- tessellation ----
        /// <summary>Parameters along one direction: the breaks, each span cut by how much its iso-curves turn.</summary>
        internal static List<double> Params(Surface s, int dir, int max)
        {
            var br = dir == 0 ? s.UB : s.VB; var o = s.Domain(1 - dir);
            var r = new List<double> { br[0] };
            for (int i = 0; i + 1 < br.Length; i++)
            {
                double a = br[i], b = br[i + 1], turn = 0;
                foreach (var w in new[] { o.T0, o.Mid, o.T1 })
                {
                    var pts = Enumerable.Range(0, 17).Select(k => { double t = a + (b - a) * k / 16; return dir == 0 ? s.F(t, w) : s.F(w, t); }).ToList();
                    double tw = 0; Vector3d prev = Vector3d.Zero;
                    for (int k = 1; k < pts.Count; k++)
                    {
                        var d = pts[k] - pts[k - 1];
                        if (d.Length < 1e-12) continue;
                        if (prev.Length > 0) tw += Vector3d.VectorAngle(prev, d);
                        prev = d;
                    }
                    turn = Math.Max(turn, tw * 16 / 15);
                }
                int n = turn < 1e-7 ? 1 : Math.Clamp((int)Math.Ceiling(turn * 32 / Math.PI - 0.05), 2, max);
                for (int k = 1; k <= n; k++) r.Add(k == n ? b : a + (b - a) * k / n);
            }
            return r;
        }

        internal static List<Tri> Tess(Surface s)
        {
            var us = Params(s, 0, 64); var vs = Params(s, 1, 64);
            if (us.Count == 2 && vs.Count == 2)
            {
                Point3d a = s.F(us[0], vs[0]), b = s.F(us[1], vs[0]), c = s.F(us[1], vs[1]), d = s.F(us[0], vs[1]);
                var n = Vector3d.CrossProduct(c - a, d - b);
                if (n.Unitize() && Math.Abs((b - a) * n) > 1e-9 * (1 + a.DistanceTo(c)))   // twisted bilinear patch
                {
                    us = Enumerable.Range(0, 17).Select(k => s.U.ParameterAt(k / 16.0)).ToList();
                    vs = Enumerable.Range(0, 17).Select(k => s.V.ParameterAt(k / 16.0)).ToList();
                }
            }
            var g = us.Select(u => vs.Select(v => s.F(u, v)).ToArray()).ToArray();
            var r = new List<Tri>();
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < vs.Count; j++)
                {
                    Add(r, g[i][j], us[i], vs[j], g[i + 1][j], us[i + 1], vs[j], g[i + 1][j + 1], us[i + 1], vs[j + 1]);
                    Add(r, g[i][j], us[i], vs[j], g[i + 1][j + 1], us[i + 1], vs[j + 1], g[i][j + 1], us[i], vs[j + 1]);
                }
            return r;
        }

        internal static void Add(List<Tri> r, Point3d a, double ua, double va, Point3d b, double ub, double vb, Point3d c, double uc, double vc)
        {
            var t = new Tri { A = a, B = b, C = c, Ua = ua, Va = va, Ub = ub, Vb = vb, Uc = uc, Vc = vc };
            if (t.N.Length > 1e-14 * (1 + (b - a).Length * (c - a).Length)) r.Add(t);
        }

        // ---- welding and topology ----
        internal static (long, long, long) Key(Point3d p) => ((long)Math.Round(p.X * 1e7), (long)Math.Round(p.Y * 1e7), (long)Math.Round(p.Z * 1e7));

        internal (int[] ids, List<Point3d> pts, Dictionary<(int, int), List<int>> edges) Weld()
        {
            var map = new Dictionary<(long, long, long), int>();
            var pts = new List<Point3d>();
            var ids = new int[T.Count * 3];
            int Id(Point3d p) { var k = Key(p); if (!map.TryGetValue(k, out int i)) { map[k] = i = pts.Count; pts.Add(p); } return i; }
            var edges = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < T.Count; t++)
            {
                ids[3 * t] = Id(T[t].A); ids[3 * t + 1] = Id(T[t].B); ids[3 * t + 2] = Id(T[t].C);
                for (int k = 0; k < 3; k++)
                {
                    int a = ids[3 * t + k], b = ids[3 * t + (k + 1) % 3];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<int>();
                    l.Add(t);
                }
            }
            return (ids, pts, edges);
        }

        sealed class Topology
        {
            public readonly BrepEdgeList E = new();
            public readonly BrepVertexList Vx = new();
            public bool Closed, Manifold;
        }

        Topology Topo()
        {
            if (topo != null) return topo;
            var r = new Topology();
            var (_, pts, edges) = Weld();
            r.Manifold = edges.Values.All(l => l.Count <= 2);
            r.Closed = T.Count > 0 && edges.Values.All(l => l.Count == 2);
            var segs = new List<(int a, int b, int f1, int f2)>();
            foreach (var (k, l) in edges)
            {
                if (l.Count == 1) segs.Add((k.Item1, k.Item2, T[l[0]].Face, -1));
                else if (l.Count > 2) segs.Add((k.Item1, k.Item2, -2, -2));
                else if (T[l[0]].Face != T[l[1]].Face) segs.Add((k.Item1, k.Item2, Math.Min(T[l[0]].Face, T[l[1]].Face), Math.Max(T[l[0]].Face, T[l[1]].Face)));
            }
            var adj = new Dictionary<int, List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (int v in new[] { segs[i].a, segs[i].b })
                { if (!adj.TryGetValue(v, out var l)) adj[v] = l = new List<int>(); l.Add(i); }
            int Other(int s, int v) => segs[s].a == v ? segs[s].b : segs[s].a;
            bool Node(int v)
            {
                var l = adj[v];
                if (l.Count != 2 || segs[l[0]].f1 != segs[l[1]].f1 || segs[l[0]].f2 != segs[l[1]].f2) return true;
                return Vector3d.VectorAngle(pts[v] - pts[Other(l[0], v)], pts[Other(l[1], v)] - pts[v]) > 0.5;
            }
            var used = new bool[segs.Count];
            var vmap = new Dictionary<int, BrepVertex>();
            void Vert(int v) { if (!vmap.ContainsKey(v)) { vmap[v] = new BrepVertex(pts[v]); r.Vx.L.Add(vmap[v]); } }
            void Walk(int start, int s0)
            {
                var path = new List<int> { start };
                int cur = start, s = s0;
                while (s >= 0)
                {
                    used[s] = true;
                    cur = Other(s, cur); path.Add(cur);
                    if (cur == start || Node(cur)) break;
                    s = adj[cur].FirstOrDefault(x => !used[x], -1);
                }
                Vert(path[0]); Vert(path[^1]);
                var e = new BrepEdge(new PolylineCurve(path.Select(i => pts[i]).ToList())) { F1 = segs[s0].f1, F2 = segs[s0].f2 };
                r.E.L.Add(e);
            }
            foreach (int v in adj.Keys.Where(Node).ToList())
                foreach (int s in adj[v].ToList()) if (!used[s]) Walk(v, s);
            for (int s = 0; s < segs.Count; s++) if (!used[s]) Walk(segs[s].a, s);
            return topo = r;
        }

        // ---- queries ----
        internal Point3d MeshClosest(Point3d p, out int ti)
        {
            ti = -1; double best = double.MaxValue; var q = Point3d.Unset;
            for (int i = 0; i < T.Count; i++)
            {
                var bb = T[i].Box;
                double dx = Math.Max(0, Math.Max(bb.Min.X - p.X, p.X - bb.Max.X)), dy = Math.Max(0, Math.Max(bb.Min.Y - p.Y, p.Y - bb.Max.Y)), dz = Math.Max(0, Math.Max(bb.Min.Z - p.Z, p.Z - bb.Max.Z));
                if (dx * dx + dy * dy + dz * dz >= best * best) continue;
                var c = Mesh.ClosestOnTri(p, T[i].A, T[i].B, T[i].C);
                double d = c.DistanceTo(p);
                if (d < best) { best = d; q = c; ti = i; }
            }
            return q;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var q = MeshClosest(testPoint, out int ti);
            if (ti < 0) return Point3d.Unset;
            var f = faces[T[ti].Face];
            if (f.Planar) return q;
            var (u, v) = T[ti].UV(q);
            (u, v) = f.S.Refine(testPoint, u, v, 6);
            var r = f.S.F(u, v);
            return r.DistanceTo(testPoint) < q.DistanceTo(testPoint) ? r : q;
        }

        static readonly Vector3d[] Rays = { new(0.5773, 0.5779, 0.5769), new(-0.6011, 0.3123, -0.7355), new(0.1047, -0.9343, 0.3409) };

        /// <summary>Ray-parity count along one direction (odd = inside).</summary>
        internal bool Parity(Point3d p, Vector3d d)
        {
            var g = Grid(Array.IndexOf(Rays, d));
            int n = 0;
            foreach (int i in g.At(p)) { var t = T[i]; if (Mesh.RayHit(p, d, t.A, t.B, t.C) > 0) n++; }
            return n % 2 == 1;
        }

        /// <summary>Triangles binned by their shadow on the plane across a ray direction (ray tests look in one cell).</summary>
        sealed class RayGrid
        {
            public Vector3d E1, E2; public double X0, Y0, Cs; public int N; public List<int>[] Cells;
            public IEnumerable<int> At(Point3d p)
            {
                int i = (int)Math.Floor(((Vector3d)p * E1 - X0) / Cs), j = (int)Math.Floor(((Vector3d)p * E2 - Y0) / Cs);
                return i < 0 || j < 0 || i >= N || j >= N ? Array.Empty<int>() : Cells[i * N + j];
            }
        }
        RayGrid[] grids; int gridN = -1;

        RayGrid Grid(int k)
        {
            if (gridN != T.Count || grids == null) { grids = new RayGrid[Rays.Length]; gridN = T.Count; }
            if (grids[k] != null) return grids[k];
            var d = Rays[k]; d.Unitize();
            var e1 = Vector3d.CrossProduct(d, Vector3d.ZAxis); e1.Unitize(); var e2 = Vector3d.CrossProduct(d, e1);
            var pr = T.Select(t => new[] { t.A, t.B, t.C }.Select(p => ((Vector3d)p * e1, (Vector3d)p * e2)).ToArray()).ToList();
            double x0 = pr.Min(a => a.Min(q => q.Item1)), x1 = pr.Max(a => a.Max(q => q.Item1)), y0 = pr.Min(a => a.Min(q => q.Item2)), y1 = pr.Max(a => a.Max(q => q.Item2));
            int n = Math.Clamp((int)Math.Sqrt(T.Count), 1, 64);
            double cs = Math.Max(x1 - x0, y1 - y0) / n * 1.0001 + 1e-12;
            var g = new RayGrid { E1 = e1, E2 = e2, X0 = x0, Y0 = y0, Cs = cs, N = n, Cells = new List<int>[n * n] };
            for (int c = 0; c < n * n; c++) g.Cells[c] = new List<int>();
            for (int t = 0; t < pr.Count; t++)
            {
                int i0 = (int)((pr[t].Min(q => q.Item1) - x0) / cs), i1 = (int)((pr[t].Max(q => q.Item1) - x0) / cs);
                int j0 = (int)((pr[t].Min(q => q.Item2) - y0) / cs), j1 = (int)((pr[t].Max(q => q.Item2) - y0) / cs);
                for (int i = Math.Max(0, i0); i <= Math.Min(n - 1, i1); i++) for (int j = Math.Max(0, j0); j <= Math.Min(n - 1, j1); j++) g.Cells[i * n + j].Add(t);
            }
            return grids[k] = g;
        }

        internal bool InsideRaw(Point3d p)
        {
            var bb = GetBoundingBox(true);
            if (!bb.Contains(p)) return false;
            int votes = Rays.Count(d => Parity(p, d));
            return votes >= 2;
        }

        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            var q = MeshClosest(point, out _);
            if (q.DistanceTo(point) <= Math.Max(tolerance, 1e-12)) return !strictlyIn;
            return InsideRaw(point);
        }

        /// <summary>Naked-edge chains (none for a boolean of solids, whose cut lines may leave T-junctions).</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
            => Closed ? Array.Empty<Curve>() : Edges.Where(e => e.F2 == -1).Select(e => e.DuplicateCurve()).ToArray();

        internal Mesh RenderMesh()
        {
            var (ids, pts, _) = Weld();
            var m = new Mesh();
            foreach (var p in pts) m.Vertices.Add(p);
            for (int t = 0; t < T.Count; t++)
                if (ids[3 * t] != ids[3 * t + 1] && ids[3 * t + 1] != ids[3 * t + 2] && ids[3 * t] != ids[3 * t + 2])
                    m.Faces.AddFace(ids[3 * t], ids[3 * t + 1], ids[3 * t + 2]);
            return m;
        }

        /// <summary>One face per mesh face: a bilinear (quad) or degenerate (triangle) patch through its corners, meshed by
        /// that face's own triangles.</summary>
        internal static Brep FromMesh(Mesh m)
        {
            var b = new Brep();
            foreach (var f in m.Faces)
            {
                Point3d a = m.Vertices[f.A], c = m.Vertices[f.C], bb = m.Vertices[f.B], d = f.IsQuad ? m.Vertices[f.D] : m.Vertices[f.C];
                var tris = new List<Tri>();
                Add(tris, a, 0, 0, bb, 1, 0, c, 1, 1); Add(tris, a, 0, 0, c, 1, 1, d, 0, 1);
                b.AddFace(Bilinear(a, bb, c, d), tris);
            }
            return b.Done();
        }

        internal static NurbsSurface Bilinear(Point3d a, Point3d b, Point3d c, Point3d d)
            => new NurbsSurface().Init<NurbsSurface>((u, v) => (a * (1 - u) + b * u) * (1 - v) + (d * (1 - u) + c * u) * v, new Interval(0, 1), new Interval(0, 1));

        internal Brep Copy(Func<Tri, bool> keep = null)
        {
            var b = new Brep { Closed = Closed };
            foreach (var f in faces) b.AddFace((Surface)f.S.Duplicate(), Array.Empty<Tri>());
            b.T.AddRange(keep == null ? T : T.Where(keep));
            b.CopyPlanar(this);
            return b;
        }
        internal void CopyPlanar(Brep from) { for (int i = 0; i < faces.Count && i < from.faces.Count; i++) faces[i].Planar = from.faces[i].Planar; }

        /// <summary>Drops the faces left without triangles (renumbering the rest).</summary>
        internal Brep Compact()
        {
            var used = T.Select(t => t.Face).Distinct().OrderBy(i => i).ToList();
            var map = used.Select((f, i) => (f, i)).ToDictionary(x => x.f, x => x.i);
            var keep = used.Select(i => faces[i]).ToList();
            faces.L.Clear(); faces.L.AddRange(keep);
            for (int i = 0; i < T.Count; i++) { var t = T[i]; t.Face = map[t.Face]; T[i] = t; }
            topo = null;
            return this;
        }

        internal void Append(Brep o)
        {
            int off = faces.Count;
            foreach (var f in o.faces) { var nf = AddFace((Surface)f.S.Duplicate(), Array.Empty<Tri>()); nf.Planar = f.Planar; }
            T.AddRange(o.T.Select(t => { t.Face += off; return t; }));
            topo = null;
        }

        public override GeometryBase Duplicate() => Copy();

        public override bool Transform(Transform xform)
        {
            foreach (var f in faces) { f.S.Transform(xform); f.Init<BrepFace>(f.S.F, f.S.U, f.S.V, f.S.UB, f.S.VB); }
            for (int i = 0; i < T.Count; i++) T[i] = T[i].Map(p => xform * p);
            boxN = gridN = -1;
            var x = xform * Vector3d.XAxis; var y = xform * Vector3d.YAxis; var z = xform * Vector3d.ZAxis;
            if (Vector3d.CrossProduct(x, y) * z < 0) for (int i = 0; i < T.Count; i++) T[i] = T[i].Flip();
            topo = null;
            return true;
        }

        /// <summary>Moves every face's points and the mesh by f (space morphs).</summary>
        internal bool Morph(Func<Point3d, Point3d> f)
        {
            foreach (var fc in faces) { var g = fc.S.F; fc.S.F = (u, v) => f(g(u, v)); fc.F = fc.S.F; }
            for (int i = 0; i < T.Count; i++) T[i] = T[i].Map(f);
            topo = null; boxN = gridN = -1;
            return true;
        }

        BoundingBox box; int boxN = -1;
        /// <summary>
        /// The accurate flag is ignored: the box is that of the triangle corners, which lie on the
        /// faces. Around curved faces it can therefore be slightly smaller than Rhino's accurate
        /// box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            if (boxN != T.Count) { box = T.Count == 0 ? BoundingBox.Empty : new BoundingBox(T.SelectMany(t => new[] { t.A, t.B, t.C })); boxN = T.Count; }
            return box;
        }
    }

    public partial class BrepFace
    {
        internal Brep Owner;
        internal Surface S;
        internal bool Planar;
        internal BrepFace() { }
        internal int Index => Owner.Faces.L.IndexOf(this);
        public Surface UnderlyingSurface() => (Surface)S.Duplicate();
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            int i = Index;
            var b = new Brep();
            b.AddFace((Surface)S.Duplicate(), Owner.T.Where(t => t.Face == i)).Planar = Planar;
            return b.Done(false);
        }
        public override Brep ToBrep() => DuplicateFace(false);
    }

    public partial class BrepEdge
    {
        internal readonly Curve C;
        internal int F1 = -1, F2 = -1;
        internal BrepEdge(Curve c) { C = c; }
        public override Interval Domain => C.Domain;
        public override Point3d PointAt(double t) => C.PointAt(t);
        internal override double[] SampleParams() => C.SampleParams();
        internal override Polyline AsPolyline() => C.AsPolyline();
        internal override Curve Trim(double t0, double t1) => C.Trim(t0, t1);
        public override bool Reverse() { bool r = C.Reverse(); Changed(); return r; }
        public override GeometryBase Duplicate() => C.Duplicate();
        public override bool Transform(Transform xform) { bool r = C.Transform(xform); Changed(); return r; }
    }

    public partial class BrepVertex
    {
        internal BrepVertex(Point3d p) : base(p) { }
    }
}
namespace Rhino.Geometry.Collections
{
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
}
