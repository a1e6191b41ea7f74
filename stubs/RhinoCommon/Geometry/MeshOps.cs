// Stand-in for RhinoCommon (a CAD system's SDK; not served): mesh editing and mesh booleans. Only the members src/
// calls, written from its callers. Plain but computed from the input:
// - Weld merges coincident vertices whose vertex normals lie within the angle; UnifyNormals flips faces to agree across
//   shared edges (closed meshes end outward); Smooth moves each vertex toward its neighbours' average (world axes).
// - Reduce collapses the shortest edges (link condition kept) until the face count is reached; it fails, leaving the
//   mesh unchanged, when no further collapse keeps the mesh valid. Distortion/accuracy/size options are not used.
// - Offset moves vertices along their normals; solidify adds the reversed original and side walls on naked edges.
// - QuadRemesh is not the kernel's field-aligned remesher: reduce to about target/3 triangles, split each triangle
//   into three quads (then each quad into four while that nears the target).
// - FillHoles closes each naked loop with a fan around its centroid.
// - Booleans, as the Brep booleans: each mesh's triangles are cut by the planes of the other's triangles crossing them,
//   each piece kept or dropped by a ray-parity inside test of the other mesh at its centroid (coplanar pieces by the
//   side their normal faces); seams are re-triangulated so the result closes. Exact for planar meshes.
namespace Rhino.Geometry
{
    public partial class Mesh
    {
        public bool Weld(double angleToleranceRadians)
        {
            var t = Topo();
            var vn = new Vector3d[V.Count];
            foreach (var f in F) { var n = FaceNormal(f); n.Unitize(); foreach (int i in f.Corners) vn[i] = vn[i] + n; }
            for (int i = 0; i < vn.Length; i++) vn[i].Unitize();
            var map = new int[V.Count];
            var reps = new Dictionary<int, List<int>>();
            var nv = new List<Point3d>();
            for (int i = 0; i < V.Count; i++)
            {
                if (!reps.TryGetValue(t[i], out var l)) reps[t[i]] = l = new List<int>();
                int hit = angleToleranceRadians >= Math.PI ? l.FirstOrDefault(-1)
                    : l.FirstOrDefault(j => Angle(vn[i], vn[j]) <= angleToleranceRadians, -1);
                if (hit < 0) { l.Add(i); map[i] = nv.Count; nv.Add(V[i]); } else map[i] = map[hit];
            }
            Rebuild(nv, F.Select(f => f.Corners.Select(i => map[i]).ToArray()).ToList());
            return true;
        }

        static double Angle(Vector3d a, Vector3d b) => Math.Acos(Math.Clamp(a * b, -1.0, 1.0));

        /// <summary>Flips faces so neighbours agree across shared edges; closed meshes end with outward faces. Returns the faces flipped.</summary>
        public int UnifyNormals()
        {
            var e = Edges(Topo());
            var adj = new List<(int g, bool fwdF, bool fwdG)>[F.Count];
            for (int i = 0; i < F.Count; i++) adj[i] = new();
            foreach (var l in e.Values.Where(l => l.Count == 2))
            {
                adj[l[0].f].Add((l[1].f, l[0].fwd, l[1].fwd));
                adj[l[1].f].Add((l[0].f, l[1].fwd, l[0].fwd));
            }
            var flip = new bool[F.Count]; var seen = new bool[F.Count];
            for (int s = 0; s < F.Count; s++)
            {
                if (seen[s]) continue;
                seen[s] = true;
                var q = new Queue<int>(); q.Enqueue(s);
                while (q.Count > 0)
                {
                    int f = q.Dequeue();
                    foreach (var (g, ff, fg) in adj[f])
                    {
                        if (seen[g]) continue;
                        seen[g] = true;
                        flip[g] = (ff ^ flip[f]) == fg;
                        q.Enqueue(g);
                    }
                }
            }
            int count = 0;
            for (int i = 0; i < F.Count; i++) if (flip[i]) { F[i] = F[i].Flip(); count++; }
            if (IsClosed && Volume() < 0) { for (int i = 0; i < F.Count; i++) F[i] = F[i].Flip(); count = F.Count - count; }
            if (N.Count > 0) Normals.ComputeNormals();
            return count;
        }

        /// <summary>Moves each vertex toward the average of its neighbours by smoothFactor on the chosen axes (world axes).</summary>
        public bool Smooth(double smoothFactor, bool bXSmooth, bool bYSmooth, bool bZSmooth, bool bFixBoundaries, SmoothingCoordinateSystem coordinateSystem)
        {
            if (F.Count == 0) return false;
            var t = Topo();
            int n = t.Length == 0 ? 0 : t.Max() + 1;
            var pos = new Point3d[n];
            for (int i = 0; i < V.Count; i++) pos[t[i]] = V[i];
            var nb = new HashSet<int>[n];
            for (int i = 0; i < n; i++) nb[i] = new();
            var boundary = new bool[n];
            foreach (var (k, l) in Edges(t))
            {
                nb[k.Item1].Add(k.Item2); nb[k.Item2].Add(k.Item1);
                if (l.Count == 1) boundary[k.Item1] = boundary[k.Item2] = true;
            }
            var np = new Point3d[n];
            for (int k = 0; k < n; k++)
            {
                np[k] = pos[k];
                if (nb[k].Count == 0 || (bFixBoundaries && boundary[k])) continue;
                var avg = new Point3d(nb[k].Average(j => pos[j].X), nb[k].Average(j => pos[j].Y), nb[k].Average(j => pos[j].Z));
                var d = (avg - pos[k]) * smoothFactor;
                np[k] = pos[k] + new Vector3d(bXSmooth ? d.X : 0, bYSmooth ? d.Y : 0, bZSmooth ? d.Z : 0);
            }
            for (int i = 0; i < V.Count; i++) V[i] = np[t[i]];
            if (N.Count > 0) Normals.ComputeNormals();
            return true;
        }

        /// <summary>Shortest-edge collapse to at most desiredPolygonCount triangles; false (mesh unchanged) when it cannot get there.</summary>
        public bool Reduce(int desiredPolygonCount, bool allowDistortion, int accuracy, bool normalizeSize)
        {
            if (F.Count <= desiredPolygonCount) return F.Count > 0;
            var t = Topo();
            var pts = new Point3d[t.Length == 0 ? 0 : t.Max() + 1];
            for (int i = 0; i < V.Count; i++) pts[t[i]] = V[i];
            var tris = new List<int[]>();
            foreach (var f in F)
            {
                tris.Add(new[] { t[f.A], t[f.B], t[f.C] });
                if (f.IsQuad) tris.Add(new[] { t[f.A], t[f.C], t[f.D] });
            }
            tris.RemoveAll(c => c[0] == c[1] || c[1] == c[2] || c[0] == c[2]);
            bool closed = IsClosed;
            while (tris.Count > desiredPolygonCount)
            {
                var vt = new List<int>[pts.Length];
                for (int i = 0; i < pts.Length; i++) vt[i] = new();
                for (int i = 0; i < tris.Count; i++) foreach (int k in tris[i]) vt[k].Add(i);
                var edges = new Dictionary<(int, int), int>();
                foreach (var c in tris)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = c[k], b = c[(k + 1) % 3];
                        var key = a < b ? (a, b) : (b, a);
                        edges[key] = edges.GetValueOrDefault(key) + 1;
                    }
                var bnd = new bool[pts.Length];
                foreach (var (k, c) in edges) if (c == 1) bnd[k.Item1] = bnd[k.Item2] = true;
                HashSet<int> Nb(int v) => vt[v].SelectMany(i => tris[i]).Where(x => x != v).ToHashSet();
                var touched = new bool[pts.Length];
                var dead = new bool[tris.Count];
                int alive = tris.Count; bool any = false;
                foreach (var ((a, b), cnt) in edges.OrderBy(kv => pts[kv.Key.Item1].DistanceTo(pts[kv.Key.Item2])))
                {
                    if (alive <= desiredPolygonCount) break;
                    if (touched[a] || touched[b] || cnt > 2) continue;
                    if (cnt == 2 && bnd[a] && bnd[b]) continue;
                    var na = Nb(a); var nbb = Nb(b);
                    if (na.Intersect(nbb).Count() != cnt || alive - cnt < (closed ? 4 : 1)) continue;
                    pts[a] = pts[a] + (pts[b] - pts[a]) * 0.5;
                    foreach (int i in vt[b])
                    {
                        if (tris[i].Contains(a)) { if (!dead[i]) { dead[i] = true; alive--; } continue; }
                        for (int k = 0; k < 3; k++) if (tris[i][k] == b) tris[i][k] = a;
                    }
                    foreach (int x in na.Concat(nbb).Append(a).Append(b)) touched[x] = true;
                    any = true;
                }
                if (!any) return false;
                tris = tris.Where((c, i) => !dead[i]).ToList();
            }
            Rebuild(pts, tris);
            return true;
        }

        /// <summary>Vertices moved by distance along their normals; solidify closes the gap into a shell.</summary>
        public Mesh Offset(double distance, bool solidify)
        {
            if (F.Count == 0) return null;
            var t = Topo();
            var tn = new Vector3d[t.Max() + 1];
            foreach (var f in F) { var n = FaceNormal(f); foreach (int i in f.Corners) tn[t[i]] = tn[t[i]] + n; }
            for (int i = 0; i < tn.Length; i++) tn[i].Unitize();
            var off = (Mesh)Duplicate();
            for (int i = 0; i < V.Count; i++) off.V[i] = V[i] + tn[t[i]] * distance;
            if (!solidify) return off;
            int n0 = V.Count;
            var r = (Mesh)off.Duplicate();
            r.V.AddRange(V);
            foreach (var f in F) { var g = f.Flip(); r.F.Add(new MeshFace(g.A + n0, g.B + n0, g.C + n0, g.D + n0)); }
            var e = Edges(t);
            foreach (var f in F)
            {
                var c = f.Corners;
                for (int k = 0; k < c.Length; k++)
                {
                    int i = c[k], j = c[(k + 1) % c.Length];
                    var key = t[i] < t[j] ? (t[i], t[j]) : (t[j], t[i]);
                    if (t[i] != t[j] && e[key].Count == 1) r.F.Add(new MeshFace(n0 + i, n0 + j, j, i));
                }
            }
            r.Orient();
            r.Normals.ComputeNormals();
            return r;
        }

        /// <summary>An all-quad mesh of about TargetQuadCount faces (see the file top).</summary>
        public Mesh QuadRemesh(QuadRemeshParameters parameters)
        {
            if (F.Count == 0) return null;
            int target = Math.Max(1, parameters?.TargetQuadCount ?? 2000);
            var m = (Mesh)Duplicate();
            m.Weld(Math.PI);
            int tris = (int)Math.Ceiling(target / 3.0);
            if (m.F.Sum(f => f.IsQuad ? 2 : 1) > tris) m.Reduce(tris, false, 10, false);
            var q = m.SplitToQuads();
            while (Math.Abs(q.F.Count * 4 - target) < Math.Abs(q.F.Count - target)) q = q.SplitToQuads();
            q.Normals.ComputeNormals();
            return q;
        }

        /// <summary>Each n-gon into n quads through its edge midpoints and centroid (shared midpoints keep it welded).</summary>
        Mesh SplitToQuads()
        {
            var q = new Mesh();
            q.V.AddRange(V);
            var mid = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var k = a < b ? (a, b) : (b, a);
                if (!mid.TryGetValue(k, out int i)) mid[k] = i = q.Vertices.Add(V[a] + (V[b] - V[a]) * 0.5);
                return i;
            }
            foreach (var f in F)
            {
                var c = f.Corners;
                var ctr = q.Vertices.Add(new Point3d(c.Average(i => V[i].X), c.Average(i => V[i].Y), c.Average(i => V[i].Z)));
                for (int k = 0; k < c.Length; k++)
                    q.Faces.AddFace(c[k], Mid(c[k], c[(k + 1) % c.Length]), ctr, Mid(c[(k + c.Length - 1) % c.Length], c[k]));
            }
            return q;
        }

        /// <summary>Closes each naked edge loop with a triangle fan around the loop's centroid.</summary>
        public bool FillHoles()
        {
            var t = Topo();
            var e = Edges(t);
            var next = new Dictionary<int, List<(int i, int j)>>();
            foreach (var f in F)
            {
                var c = f.Corners;
                for (int k = 0; k < c.Length; k++)
                {
                    int i = c[k], j = c[(k + 1) % c.Length];
                    if (t[i] == t[j] || e[t[i] < t[j] ? (t[i], t[j]) : (t[j], t[i])].Count != 1) continue;
                    if (!next.TryGetValue(t[i], out var l)) next[t[i]] = l = new();
                    l.Add((i, j));
                }
            }
            bool filled = false;
            foreach (int start in next.Keys.ToList())
                while (next[start].Count > 0)
                {
                    var loop = new List<int>();
                    int cur = start;
                    while (next.TryGetValue(cur, out var l) && l.Count > 0)
                    {
                        var (i, j) = l[0]; l.RemoveAt(0);
                        loop.Add(i); cur = t[j];
                        if (cur == start) break;
                    }
                    if (cur != start || loop.Count < 3) continue;
                    if (loop.Count == 3) { F.Add(new MeshFace(loop[2], loop[1], loop[0])); filled = true; continue; }
                    int ctr = Vertices.Add(new Point3d(loop.Average(i => V[i].X), loop.Average(i => V[i].Y), loop.Average(i => V[i].Z)));
                    for (int k = 0; k < loop.Count; k++) F.Add(new MeshFace(loop[(k + 1) % loop.Count], loop[k], ctr));
                    filled = true;
                }
            if (N.Count > 0) Normals.ComputeNormals();
            return filled || next.Count == 0;
        }

        // ---------- booleans ----------
        public static Mesh[] CreateBooleanUnion(IEnumerable<Mesh> meshes)
        {
            var l = meshes?.Where(m => m != null && m.F.Count > 0).ToList() ?? new();
            if (l.Count == 0) return Array.Empty<Mesh>();
            var r = l[0];
            foreach (var m in l.Skip(1)) if ((r = Bool(r, m, c => c == 0 || c == 2, c => c == 0, false)) == null) return Array.Empty<Mesh>();
            return new[] { r == l[0] ? (Mesh)r.Duplicate() : r };
        }

        public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
        {
            var res = new List<Mesh>();
            foreach (var a in firstSet?.Where(m => m != null && m.F.Count > 0) ?? Array.Empty<Mesh>())
            {
                var r = (Mesh)a.Duplicate();
                foreach (var b in secondSet?.Where(m => m != null && m.F.Count > 0) ?? Array.Empty<Mesh>())
                    if ((r = Bool(r, b, c => c == 0 || c == 3, c => c == 1, true)) == null) break;
                if (r != null) res.Add(r);
            }
            return res.ToArray();
        }

        public static Mesh[] CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
        {
            var b = secondSet?.Where(m => m != null && m.F.Count > 0).ToList() ?? new();
            return (firstSet ?? Array.Empty<Mesh>()).Where(m => m != null && m.F.Count > 0)
                .SelectMany(a => b.Select(x => Bool(a, x, c => c == 1 || c == 2, c => c == 1, false))).Where(r => r != null).ToArray();
        }

        /// <summary>Both meshes' triangles cut along the other's, each piece kept by its class (see Pieces); null when none is kept.</summary>
        static Mesh Bool(Mesh a, Mesh b, Func<int, bool> keepA, Func<int, bool> keepB, bool flipB)
        {
            double scale = 1 + a.GetBoundingBox(true).Diagonal.Length + b.GetBoundingBox(true).Diagonal.Length, eps = 1e-9 * scale;
            var r = new Mesh();
            foreach (var (t, c) in a.Pieces(b, eps)) if (keepA(c)) r.AddTri(t, false);
            foreach (var (t, c) in b.Pieces(a, eps)) if (keepB(c)) r.AddTri(t, flipB);
            if (r.F.Count == 0) return null;
            r.Weld(Math.PI);
            r.CloseTJunctions(10 * eps);
            r.Normals.ComputeNormals();
            return r;
        }

        void AddTri(Point3d[] t, bool flip)
        {
            int i = Vertices.Add(t[0]), j = Vertices.Add(t[1]), k = Vertices.Add(t[2]);
            F.Add(flip ? new MeshFace(i, k, j) : new MeshFace(i, j, k));
        }

        /// <summary>This mesh's triangles cut by the planes of the cutter's triangles that cross them (convex clipping), each
        /// piece classed by the cutter at its centroid: 0 outside, 1 inside, 2 on its surface facing the same way, 3 facing away.</summary>
        List<(Point3d[] t, int cls)> Pieces(Mesh cutter, double eps)
        {
            var res = new List<(Point3d[], int)>();
            var ci = cutter.Index();
            foreach (var (_, a, b, c) in Tris())
            {
                var n = Vector3d.CrossProduct(b - a, c - a);
                if (!n.Unitize()) continue;
                var polys = new List<List<Point3d>> { new() { a, b, c } };
                foreach (int k in ci.Overlapping(new BoundingBox(new[] { a, b, c }), eps))
                {
                    var (o0, o1, o2) = ci.Tri(k);
                    var on = Vector3d.CrossProduct(o1 - o0, o2 - o0);
                    if (!on.Unitize()) continue;
                    var da = new[] { (a - o0) * on, (b - o0) * on, (c - o0) * on };
                    var db = new[] { (o0 - a) * n, (o1 - a) * n, (o2 - a) * n };
                    if (!(da.Min() < -eps && da.Max() > eps && db.Min() <= eps && db.Max() >= -eps)) continue;
                    polys = polys.SelectMany(p => Clip(p, o0, on, eps)).Where(p => p.Count >= 3).ToList();
                }
                foreach (var p in polys)
                    for (int i = 1; i + 1 < p.Count; i++)
                    {
                        var t = new[] { p[0], p[i], p[i + 1] };
                        if (Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length < eps * eps) continue;
                        var m = new Point3d((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3, (t[0].Z + t[1].Z + t[2].Z) / 3);
                        bool ip = cutter.Inside(m + n * eps * 10), im = cutter.Inside(m - n * eps * 10);
                        res.Add((t, ip == im ? (ip ? 1 : 0) : (im ? 2 : 3)));
                    }
            }
            return res;
        }

        /// <summary>A convex polygon's parts on the front and on the back of the plane (o, n).</summary>
        static List<Point3d>[] Clip(List<Point3d> poly, Point3d o, Vector3d n, double eps)
        {
            var front = new List<Point3d>(); var back = new List<Point3d>();
            for (int i = 0; i < poly.Count; i++)
            {
                Point3d p = poly[i], q = poly[(i + 1) % poly.Count];
                double dp = (p - o) * n, dq = (q - o) * n;
                if (dp >= -eps) front.Add(p);
                if (dp <= eps) back.Add(p);
                if (dp > eps && dq < -eps || dp < -eps && dq > eps) { var x = p + (q - p) * (dp / (dp - dq)); front.Add(x); back.Add(x); }
            }
            return new[] { front, back };
        }

        internal bool Inside(Point3d p) { var ix = Index(); return Enumerable.Range(0, 3).Count(r => ix.RayHits(p, r) % 2 == 1) >= 2; }

        /// <summary>Re-triangulates every face with vertices lying inside its edges (fan around the face centroid), so
        /// pieces cut on both sides of a seam share their vertices.</summary>
        void CloseTJunctions(double tol)
        {
            var ix = Index();
            var extra = new Dictionary<int, List<(int edge, double t, int v)>>();
            for (int i = 0; i < V.Count; i++)
                foreach (int k in ix.Overlapping(new BoundingBox(V[i], V[i]), tol))
                {
                    int f = ix.FaceOf(k);
                    var c = F[f].Corners;
                    if (c.Contains(i)) continue;
                    for (int e = 0; e < c.Length; e++)
                    {
                        Point3d a = V[c[e]], ab = V[c[(e + 1) % c.Length]];
                        var d = ab - a; double l2 = d * d, t = l2 > 0 ? (V[i] - a) * d / l2 : 0;
                        if (t <= 1e-9 || t >= 1 - 1e-9 || (a + d * t).DistanceTo(V[i]) > tol) continue;
                        if (!extra.TryGetValue(f, out var l)) extra[f] = l = new();
                        if (!l.Any(x => x.v == i)) l.Add((e, t, i));
                        break;
                    }
                }
            if (extra.Count == 0) return;
            var verts = V.ToList(); var faces = new List<int[]>();
            for (int f = 0; f < F.Count; f++)
            {
                var c = F[f].Corners;
                if (!extra.TryGetValue(f, out var l)) { faces.Add(c); continue; }
                var poly = new List<int>();
                for (int e = 0; e < c.Length; e++) { poly.Add(c[e]); poly.AddRange(l.Where(x => x.edge == e).OrderBy(x => x.t).Select(x => x.v)); }
                int ctr = verts.Count;
                verts.Add(new Point3d(c.Average(i => V[i].X), c.Average(i => V[i].Y), c.Average(i => V[i].Z)));
                for (int j = 0; j < poly.Count; j++) faces.Add(new[] { poly[j], poly[(j + 1) % poly.Count], ctr });
            }
            Rebuild(verts, faces);
        }
    }
}
