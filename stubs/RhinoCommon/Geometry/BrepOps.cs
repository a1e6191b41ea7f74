// Stand-in for RhinoCommon (a CAD system's SDK; not served): Brep booleans, splits, sections, intersections, fillets,
// unrolling and mass properties. Only the members src/ calls, written from its callers.
// Plain, not the NURBS kernel: a boolean cuts each solid's triangles by the planes of the other's triangles that cross
// them and keeps or drops every piece by an inside test of the other solid (coplanar pieces by the side their normal
// faces), so volumes are exact for planar solids and right to the mesh otherwise; Split/Trim do the same against a
// cutter (its inside, or the side of its nearest face) or a plane. Sections and intersections are segments of the
// triangles joined into polylines. Fillets and chamfers are built only for convex solids with planar faces: the solid
// is rebuilt as the intersection of its face half-spaces plus, per edge, the chamfer plane or 4 planes tangent to the
// fillet cylinder (a polygonal fillet). Unroll lays each face's triangles flat edge to edge (developable faces only:
// lengths and area kept). Area, volume and centroids are those of the triangle mesh (divergence theorem).
using Rhino.Geometry.Intersect;
namespace Rhino.Geometry
{
    public partial class Brep
    {
        internal static double Scale(params Brep[] bs) => 1 + bs.Sum(b => b.GetBoundingBox(true).Diagonal.Length);

        static bool Overlap(BoundingBox a, BoundingBox b, double e)
            => a.Min.X <= b.Max.X + e && b.Min.X <= a.Max.X + e && a.Min.Y <= b.Max.Y + e && b.Min.Y <= a.Max.Y + e && a.Min.Z <= b.Max.Z + e && b.Min.Z <= a.Max.Z + e;

        static List<Point3d>[] SplitPoly(List<Point3d> poly, Point3d o, Vector3d n, double eps)
        {
            var f = new List<Point3d>(); var k = new List<Point3d>();
            for (int i = 0; i < poly.Count; i++)
            {
                Point3d p = poly[i], q = poly[(i + 1) % poly.Count];
                double dp = (p - o) * n, dq = (q - o) * n;
                if (dp >= -eps) f.Add(p);
                if (dp <= eps) k.Add(p);
                if ((dp > eps && dq < -eps) || (dp < -eps && dq > eps)) { var x = p + (q - p) * (dp / (dp - dq)); f.Add(x); k.Add(x); }
            }
            return new[] { f, k };
        }

        static (double min, double max) Dist(Tri t, Point3d o, Vector3d n)
        {
            double a = (t.A - o) * n, b = (t.B - o) * n, c = (t.C - o) * n;
            return (Math.Min(a, Math.Min(b, c)), Math.Max(a, Math.Max(b, c)));
        }

        /// <summary>This Brep's triangles cut by the planes of the cutter's triangles crossing them; each piece gets
        /// a class from its centroid and unit normal.</summary>
        internal List<(Tri t, int cls)> Pieces(List<Tri> cutter, Func<Point3d, Vector3d, int> classify, double eps)
        {
            var res = new List<(Tri, int)>();
            var cb = cutter.Count == 0 ? BoundingBox.Empty : new BoundingBox(cutter.SelectMany(t => new[] { t.A, t.B, t.C }));
            var boxes = cutter.Select(t => t.Box).ToList();
            foreach (var t in T)
            {
                var polys = new List<List<Point3d>> { new() { t.A, t.B, t.C } };
                var tb = t.Box; var tn = t.N; tn.Unitize();
                if (Overlap(tb, cb, eps))
                    for (int j = 0; j < cutter.Count; j++)
                    {
                        if (!Overlap(tb, boxes[j], eps)) continue;
                        var o = cutter[j]; var on = o.N; if (!on.Unitize()) continue;
                        var (a0, a1) = Dist(t, o.A, on); var (b0, b1) = Dist(o, t.A, tn);
                        if (!(a0 < -eps && a1 > eps && b0 <= eps && b1 >= -eps)) continue;
                        polys = polys.SelectMany(p => Overlap(new BoundingBox(p), boxes[j], eps) ? SplitPoly(p, o.A, on, eps) : new[] { p }).Where(p => p.Count >= 3).ToList();
                    }
                foreach (var p in polys)
                    for (int i = 1; i + 1 < p.Count; i++)
                    {
                        var s = t.Sub(p[0], p[i], p[i + 1]);
                        if (s.Area < eps * eps * 1e-3) continue;
                        res.Add((s, classify(s.Mid, tn)));
                    }
            }
            return res;
        }

        /// <summary>0 outside, 1 inside, 2 on the boundary facing the same way, 3 on the boundary facing the other way.</summary>
        static Func<Point3d, Vector3d, int> Solid(Brep b, double eps) => (c, n) =>
        {
            bool ip = b.InsideRaw(c + n * eps * 10), im = b.InsideRaw(c - n * eps * 10);
            return ip == im ? (ip ? 1 : 0) : (im ? 2 : 3);
        };

        static Brep Boolean(Brep a, Brep b, Func<int, bool> keepA, Func<int, bool> keepB, bool flipB)
        {
            // The eps here depends only on the size of the solids. The tolerance given to the
            // public boolean methods is never read, whereas RhinoCommon uses it when intersecting
            // the solids.
            double eps = 1e-9 * Scale(a, b);
            var pa = a.Pieces(b.T, Solid(b, eps), eps);
            var pb = b.Pieces(a.T, Solid(a, eps), eps);
            var r = a.Copy(_ => false);
            int off = r.faces.Count;
            r.Append(b.Copy(_ => false));
            r.T.AddRange(pa.Where(x => keepA(x.cls)).Select(x => x.t));
            r.T.AddRange(pb.Where(x => keepB(x.cls)).Select(x => { var t = x.t; t.Face += off; return flipB ? t.Flip() : t; }));
            r.Closed = true;
            return r.T.Count == 0 ? null : r.Compact().Done(false);
        }

        static Brep Union(Brep a, Brep b) => Boolean(a, b, c => c == 0 || c == 2, c => c == 0, false);
        static Brep Inter(Brep a, Brep b) => Boolean(a, b, c => c == 1 || c == 2, c => c == 1, false);
        static Brep Diff(Brep a, Brep b) => Boolean(a, b, c => c == 0 || c == 3, c => c == 1, true);

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var l = breps.Where(b => b != null).ToList();
            if (l.Count < 2 || l.Any(b => !b.IsSolid)) return null;
            var r = l[0];
            foreach (var b in l.Skip(1)) { r = Union(r, b); if (r == null) return null; }
            return new[] { r };
        }

        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var a = firstSet.Where(b => b != null).ToList(); var c = secondSet.Where(b => b != null).ToList();
            if (a.Count == 0 || a.Concat(c).Any(b => !b.IsSolid)) return null;
            var res = new List<Brep>();
            foreach (var b0 in a)
            {
                var r = b0;
                foreach (var cut in c) { r = Diff(r, cut); if (r == null) break; }
                if (r != null) res.Add(r);
            }
            return res.ToArray();
        }

        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var a = firstSet.Where(b => b != null).ToList(); var c = secondSet.Where(b => b != null).ToList();
            if (a.Concat(c).Any(b => !b.IsSolid)) return null;
            return a.SelectMany(x => c.Select(y => Inter(x, y))).Where(r => r != null).ToArray();
        }

        /// <summary>Two pieces: the part outside the cutter (or on its normal side) and the part inside.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            double eps = 1e-9 * Scale(this, cutter);
            Func<Point3d, Vector3d, int> cls = cutter.IsSolid ? (c, n) => cutter.InsideRaw(c) ? 1 : 0
                : (c, n) => { var q = cutter.MeshClosest(c, out int ti); return (c - q) * cutter.T[ti].N >= 0 ? 0 : 1; };
            var ps = Pieces(cutter.T, cls, eps);
            // All pieces of one class go into a single Brep, so this stub returns at most two
            // pieces however many disconnected parts lie on a side. RhinoCommon returns each
            // separate piece as its own Brep. intersectionTolerance is ignored.
            var parts = new[] { 0, 1 }.Select(k => { var b = Copy(_ => false); b.Closed = false; b.T.AddRange(ps.Where(p => p.cls == k).Select(p => p.t)); return b; }).ToList();
            if (parts.Any(b => b.T.Count == 0)) return Array.Empty<Brep>();
            return parts.Select(b => b.Compact().Done(false)).ToArray();
        }

        /// <summary>Keeps the part behind the plane (opposite its normal).</summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance)
        {
            var n = cutter.ZAxis; n.Unitize(); var o = cutter.Origin;
            // eps comes from the Brep's size, and intersectionTolerance is never read, unlike
            // RhinoCommon, which trims within that tolerance.
            double eps = 1e-9 * Scale(this);
            var b = Copy(_ => false); b.Closed = false;
            foreach (var t in T)
            {
                var p = SplitPoly(new List<Point3d> { t.A, t.B, t.C }, o, n, eps)[1];
                for (int i = 1; i + 1 < p.Count; i++) { var s = t.Sub(p[0], p[i], p[i + 1]); if (s.Area > eps * eps && (s.Mid - o) * n < 0) b.T.Add(s); }
            }
            return b.T.Count == 0 ? Array.Empty<Brep>() : new[] { b.Compact().Done(false) };
        }

        // ---- sections ----
        internal static List<(Point3d, Point3d)> PlaneSegs(IEnumerable<Tri> tris, Point3d o, Vector3d n, double eps)
        {
            var r = new List<(Point3d, Point3d)>();
            foreach (var t in tris)
            {
                var pts = new List<Point3d>();
                var c = new[] { t.A, t.B, t.C }; var d = c.Select(p => (p - o) * n).ToArray();
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    if (Math.Abs(d[i]) <= eps) pts.Add(c[i]);
                    else if (d[i] * d[j] < 0 && Math.Abs(d[j]) > eps) pts.Add(c[i] + (c[j] - c[i]) * (d[i] / (d[i] - d[j])));
                }
                pts = pts.GroupBy(Key).Select(g => g.First()).ToList();
                if (pts.Count == 2) r.Add((pts[0], pts[1]));
            }
            return r;
        }

        /// <summary>Joins segments into polylines (closed ones repeat their first point), collinear points dropped.</summary>
        internal static List<Curve> Join(List<(Point3d a, Point3d b)> segs)
        {
            var map = new Dictionary<(long, long, long), int>(); var pts = new List<Point3d>();
            int Id(Point3d p) { var k = Key(p); if (!map.TryGetValue(k, out int i)) { map[k] = i = pts.Count; pts.Add(p); } return i; }
            var s = segs.Select(x => (Id(x.a), Id(x.b))).Where(x => x.Item1 != x.Item2).Select(x => x.Item1 < x.Item2 ? x : (x.Item2, x.Item1)).Distinct().ToList();
            var r = new List<Curve>();
            foreach (var path in Mesh.Chain(s))
            {
                var p = path.Select(i => pts[i]).ToList();
                for (int i = p.Count - 2; i >= 1; i--)
                    if (Vector3d.CrossProduct(p[i] - p[i - 1], p[i + 1] - p[i]).Length <= 1e-9 * (p[i] - p[i - 1]).Length * (p[i + 1] - p[i]).Length + 1e-18) p.RemoveAt(i);
                if (p.Count >= 2) r.Add(new PolylineCurve(p));
            }
            return r;
        }

        public static Curve[] CreateContourCurves(Brep brepToContour, Point3d contourStart, Point3d contourEnd, double interval)
        {
            var d = contourEnd - contourStart; double L = d.Length;
            if (interval <= 0 || !d.Unitize()) return Array.Empty<Curve>();
            var r = new List<Curve>();
            for (int k = 0; k * interval <= L + 1e-9; k++)
                r.AddRange(Join(PlaneSegs(brepToContour.T, contourStart + d * (k * interval), d, 1e-12 * Scale(brepToContour))));
            return r.ToArray();
        }

        // ---- fillets ----
        /// <summary>The convex solid bounded by the half-spaces (point, outward normal), one planar face per plane.</summary>
        internal static Brep Polytope(List<(Point3d o, Vector3d n)> hs, double eps)
        {
            var verts = new List<Point3d>();
            for (int i = 0; i < hs.Count; i++)
                for (int j = i + 1; j < hs.Count; j++)
                    for (int k = j + 1; k < hs.Count; k++)
                    {
                        Vector3d a = hs[i].n, b = hs[j].n, c = hs[k].n;
                        var bc = Vector3d.CrossProduct(b, c); double det = a * bc;
                        if (Math.Abs(det) < 1e-12) continue;
                        double da = a * (Vector3d)hs[i].o, db = b * (Vector3d)hs[j].o, dc = c * (Vector3d)hs[k].o;
                        var x = (Point3d)((bc * da + Vector3d.CrossProduct(c, a) * db + Vector3d.CrossProduct(a, b) * dc) / det);
                        if (hs.All(h => (x - h.o) * h.n <= eps) && !verts.Any(v => v.DistanceTo(x) <= eps)) verts.Add(x);
                    }
            var r = new Brep();
            foreach (var (o, n) in hs)
            {
                var on = verts.Where(v => Math.Abs((v - o) * n) <= eps).ToList();
                if (on.Count < 3) continue;
                var c = new Point3d(on.Average(p => p.X), on.Average(p => p.Y), on.Average(p => p.Z));
                var pl = new Plane(c, n);
                on = on.OrderBy(p => Math.Atan2((p - c) * pl.YAxis, (p - c) * pl.XAxis)).ToList();
                AddPlanar(r, on, eps);
            }
            return r.faces.Count < 4 ? null : r.Done();
        }

        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
        {
            // Only convex solids with planar faces get a result here, and every other solid gives
            // an empty array. The rounded blend is four flat strips per edge, not the smooth
            // fillet surface RhinoCommon builds.
            if (brep == null || !brep.IsSolid || !brep.faces.All(f => f.Planar)) return Array.Empty<Brep>();
            double eps = 1e-7 * Scale(brep);
            var planes = brep.faces.Select(f => { int i = f.Index; var tr = brep.T.Where(t => t.Face == i).ToList(); var n = tr.Aggregate(Vector3d.Zero, (s, t) => s + t.N); n.Unitize(); return (o: tr[0].A, n); }).ToList();
            if (brep.T.Any(t => planes.Any(p => (t.A - p.o) * p.n > eps))) return Array.Empty<Brep>();   // not convex
            var hs = planes.ToList();
            // Only startRadii is read, so endRadii, railType and tolerance have no effect here and
            // each edge gets one constant radius. RhinoCommon can vary the radius from start to
            // end along an edge.
            var radii = startRadii.ToList(); int q = 0;
            foreach (int ei in edgeIndices)
            {
                double r = radii[Math.Min(q++, radii.Count - 1)];
                if (ei < 0 || ei >= brep.Edges.Count || r <= 0) continue;
                var e = brep.Edges[ei];
                if (e.F1 < 0 || e.F2 < 0) continue;
                Vector3d n1 = planes[e.F1].n, n2 = planes[e.F2].n;
                double ang = Vector3d.VectorAngle(n1, n2);
                if (ang < 1e-6) continue;
                var p = e.PointAt(e.Domain.Mid);
                var c = p + (n1 + n2) * (-r / (1 + n1 * n2));
                if (blendType == BlendType.Chamfer) { var m = n1 + n2; m.Unitize(); hs.Add((c + n1 * r, m)); continue; }
                var ax = Vector3d.CrossProduct(n1, n2); ax.Unitize();
                for (int j = 0; j < 4; j++) { var m = Rot(n1, ax, ang * (j + 0.5) / 4); hs.Add((c + m * r, m)); }
            }
            var res = Polytope(hs, eps);
            if (res == null || res.faces.Count < planes.Count) return Array.Empty<Brep>();
            return new[] { res };
        }

        // ---- intersections ----
        internal static List<(double t, Point3d p)> Samples(Curve c, int n = 256)
        {
            var d = c.Domain;
            var ts = Enumerable.Range(0, n + 1).Select(i => d.ParameterAt(i / (double)n)).Concat(Surface.Kinks(c).Select(d.ParameterAt)).Distinct().OrderBy(t => t);
            return ts.Select(t => (t, c.PointAt(t))).ToList();
        }

        /// <summary>Crossings of a curve's polyline sample with triangles: (curve parameter, point).</summary>
        internal static List<(double t, Point3d p)> CurveHits(Curve c, List<Tri> tris, double tol)
        {
            var s = Samples(c); var r = new List<(double, Point3d)>();
            for (int i = 0; i + 1 < s.Count; i++)
            {
                var d = s[i + 1].p - s[i].p;
                if (d.Length < 1e-15) continue;
                foreach (var t in tris)
                {
                    double h = Mesh.RayHit(s[i].p - d, d, t.A, t.B, t.C) - 1;   // from one step back: a hit at the sample itself counts
                    if (h < 0 || h > 1) continue;
                    var p = s[i].p + d * h;
                    if (!r.Any(x => x.Item2.DistanceTo(p) <= Math.Max(tol, 1e-9))) r.Add((s[i].t + (s[i + 1].t - s[i].t) * h, p));
                }
            }
            return r;
        }

        /// <summary>The segment where two triangles cross, if any.</summary>
        static bool TriTri(Tri a, Tri b, double eps, out Point3d p, out Point3d q)
        {
            p = q = Point3d.Unset;
            var na = a.N; var nb = b.N;
            if (!na.Unitize() || !nb.Unitize()) return false;
            var sa = PlaneSegs(new[] { a }, b.A, nb, eps); var sb = PlaneSegs(new[] { b }, a.A, na, eps);
            if (sa.Count == 0 || sb.Count == 0) return false;
            var d = Vector3d.CrossProduct(na, nb);
            if (!d.Unitize()) return false;
            var (a0, a1) = sa[0]; var (b0, b1) = sb[0];
            double s0 = (Vector3d)a0 * d, s1 = (Vector3d)a1 * d, t0 = (Vector3d)b0 * d, t1 = (Vector3d)b1 * d;
            if (s0 > s1) { (s0, s1) = (s1, s0); (a0, a1) = (a1, a0); }
            if (t0 > t1) { (t0, t1) = (t1, t0); }
            double lo = Math.Max(s0, t0), hi = Math.Min(s1, t1);
            if (hi - lo <= eps || s1 - s0 <= 1e-300) return false;
            p = a0 + (a1 - a0) * ((lo - s0) / (s1 - s0)); q = a0 + (a1 - a0) * ((hi - s0) / (s1 - s0));
            return true;
        }

        internal static List<Curve> Crossing(Brep a, Brep b)
        {
            double eps = 1e-10 * Scale(a, b);
            var segs = new List<(Point3d, Point3d)>();
            var bb = b.T.Select(t => t.Box).ToList();
            foreach (var t in a.T)
            {
                var tb = t.Box;
                for (int j = 0; j < b.T.Count; j++)
                    if (Overlap(tb, bb[j], eps) && TriTri(t, b.T[j], eps, out var p, out var q)) segs.Add((p, q));
            }
            return Join(segs);
        }

        internal static List<Tri> TrisOf(GeometryBase g) => g switch
        {
            Brep b => b.T,
            Surface s => s.ToBrep().T,
            Mesh m => m.Tris().Select(x => new Tri { A = x.a, B = x.b, C = x.c }).ToList(),
            _ => new List<Tri>(),
        };
    }

    public partial class Unroller
    {
        readonly Brep b;
        public Unroller(Brep brep) { b = brep; }

        /// <summary>Each face flattened onto the world XY plane, side by side; null pieces for non-developable faces.</summary>
        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            unrolledCurves = Array.Empty<Curve>(); unrolledPoints = Array.Empty<Point3d>(); unrolledDots = Array.Empty<TextDot>();
            var res = new List<Brep>(); double x0 = 0;
            if (b == null) return res.ToArray();
            foreach (var f in b.Faces)
            {
                int fi = f.Index;
                var flat = Flatten(b.Copy(t => t.Face == fi));
                if (flat == null) return Array.Empty<Brep>();
                var bb = new BoundingBox(flat.SelectMany(t => new[] { t.A, t.B, t.C }));
                var mv = new Vector3d(x0 - bb.Min.X, -bb.Min.Y, 0);
                flat = flat.Select(t => { var r = t.Map(p => p + mv); r.Ua = r.A.X; r.Va = r.A.Y; r.Ub = r.B.X; r.Vb = r.B.Y; r.Uc = r.C.X; r.Vc = r.C.Y; return r; }).ToList();
                var piece = new Brep();
                piece.AddFace(new PlaneSurface(Plane.WorldXY, new Interval(x0, x0 + bb.Max.X - bb.Min.X), new Interval(0, bb.Max.Y - bb.Min.Y)), flat);
                res.Add(piece.Done(false));
                x0 += bb.Max.X - bb.Min.X + 1e-3 * (1 + bb.Diagonal.Length) + 1;
            }
            return res.ToArray();
        }

        /// <summary>Triangles laid flat one after the other across shared edges (lengths kept); null if not developable.</summary>
        static List<Tri> Flatten(Brep face)
        {
            var (ids, pts, edges) = face.Weld();
            int n = face.T.Count;
            if (n == 0) return null;
            // developable: the angles around every interior vertex add up to a full turn
            var angle = new double[pts.Count]; var interior = Enumerable.Repeat(true, pts.Count).ToArray();
            foreach (var (k, l) in edges) if (l.Count == 1) interior[k.Item1] = interior[k.Item2] = false;
            for (int t = 0; t < n; t++)
                for (int m = 0; m < 3; m++)
                {
                    Point3d p = pts[ids[3 * t + m]], a = pts[ids[3 * t + (m + 1) % 3]], c = pts[ids[3 * t + (m + 2) % 3]];
                    angle[ids[3 * t + m]] += Vector3d.VectorAngle(a - p, c - p);
                }
            for (int v = 0; v < pts.Count; v++) if (interior[v] && Math.Abs(angle[v] - 2 * Math.PI) > 1e-3) return null;
            var pos = new Point3d[n * 3]; var done = new bool[n];
            var res = new List<Tri>();
            for (int s = 0; s < n; s++)
            {
                if (done[s]) continue;
                Point3d A = pts[ids[3 * s]], B = pts[ids[3 * s + 1]], C = pts[ids[3 * s + 2]];
                pos[3 * s] = new Point3d(0, 0, 0); pos[3 * s + 1] = new Point3d(A.DistanceTo(B), 0, 0);
                pos[3 * s + 2] = Third(pos[3 * s], pos[3 * s + 1], A.DistanceTo(C), B.DistanceTo(C), Point3d.Unset);
                done[s] = true;
                var q = new Queue<int>(); q.Enqueue(s);
                while (q.Count > 0)
                {
                    int t = q.Dequeue();
                    for (int m = 0; m < 3; m++)
                    {
                        int a = ids[3 * t + m], c = ids[3 * t + (m + 1) % 3];
                        if (a == c) continue;
                        foreach (int o in edges[a < c ? (a, c) : (c, a)])
                        {
                            if (done[o]) continue;
                            int ia = Array.IndexOf(ids, a, 3 * o, 3) - 3 * o, ic = Array.IndexOf(ids, c, 3 * o, 3) - 3 * o, ix = 3 - ia - ic;
                            pos[3 * o + ia] = pos[3 * t + m]; pos[3 * o + ic] = pos[3 * t + (m + 1) % 3];
                            Point3d X = pts[ids[3 * o + ix]];
                            pos[3 * o + ix] = Third(pos[3 * o + ia], pos[3 * o + ic], pts[a].DistanceTo(X), pts[c].DistanceTo(X), pos[3 * t + (m + 2) % 3]);
                            done[o] = true; q.Enqueue(o);
                        }
                    }
                }
            }
            for (int t = 0; t < n; t++) res.Add(new Tri { A = pos[3 * t], B = pos[3 * t + 1], C = pos[3 * t + 2] });
            return res;
        }

        /// <summary>The plane point at distances la, lb from a, b, on the side away from 'away'.</summary>
        static Point3d Third(Point3d a, Point3d b, double la, double lb, Point3d away)
        {
            var e = b - a; double d = e.Length; e.Unitize();
            double x = (la * la - lb * lb + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, la * la - x * x));
            var perp = new Vector3d(-e.Y, e.X, 0);
            var p = a + e * x + perp * h;
            if (away.IsValid && ((p - a).X * e.Y - (p - a).Y * e.X) * ((away - a).X * e.Y - (away - a).Y * e.X) > 0) p = a + e * x - perp * h;
            return p;
        }
    }

    public partial class AreaMassProperties
    {
        public double Area { get; internal set; }
        public Point3d Centroid { get; internal set; }

        internal static AreaMassProperties Of(IEnumerable<Tri> tris)
        {
            double a = 0; var c = Vector3d.Zero;
            foreach (var t in tris) { double s = t.Area; a += s; c += (Vector3d)t.Mid * s; }
            return a <= 0 ? null : new AreaMassProperties { Area = a, Centroid = (Point3d)(c / a) };
        }

        /// <summary>A closed planar curve: the area it bounds (its polyline sample, fanned from the first point).</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            var c = closedPlanarCurve;
            if (c == null || c.PointAt(c.Domain.T0).DistanceTo(c.PointAt(c.Domain.T1)) > 1e-6) return null;
            // The area and centroid come from a 512-point polyline sample, so a curved boundary
            // gives slightly different values than RhinoCommon's exact ones. A gap between the
            // ends above a fixed 1e-6 gives null whatever the tolerance.
            var p = Brep.Pts(c, 512); p.RemoveAt(p.Count - 1);
            if (p.Count < 3) return null;
            var pl = Brep.Fit(p);
            if (p.Any(q => Math.Abs((q - pl.Origin) * pl.ZAxis) > 1e-6 * (1 + new BoundingBox(p).Diagonal.Length))) return null;
            double a = 0; var g = Vector3d.Zero;
            for (int i = 1; i + 1 < p.Count; i++)
            {
                double s = Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]) * pl.ZAxis / 2;
                a += s; g += ((Vector3d)p[0] + (Vector3d)p[i] + (Vector3d)p[i + 1]) / 3 * s;
            }
            return Math.Abs(a) < 1e-300 ? null : new AreaMassProperties { Area = Math.Abs(a), Centroid = (Point3d)(g / a) };
        }

        public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : Of(Brep.TrisOf(mesh));
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Of(brep.T);
    }

    public partial class VolumeMassProperties
    {
        public double Volume { get; internal set; }
        public Point3d Centroid { get; internal set; }

        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || !mesh.IsClosed) return null;
            var b = new Brep(); b.T.AddRange(Brep.TrisOf(mesh));
            double v = b.SignedVolume(out var c);
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = c };
        }

        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = brep.SignedVolume(out var c);
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = c };
        }
    }

    public abstract partial class Curve
    {
        /// <summary>The curve's sample points moved along the direction onto the Brep: one curve per layer of hits
        /// (first hit, second hit, ... along the direction).</summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            if (curve == null || brep == null || !direction.Unitize()) return Array.Empty<Curve>();
            var layers = new List<List<Point3d>>(); var res = new List<Curve>();
            foreach (var (_, p) in Brep.Samples(curve, 128))
            {
                var hits = Intersection.LineHits(brep.T, p, direction);
                for (int k = 0; k < Math.Max(hits.Count, layers.Count); k++)
                {
                    if (k >= layers.Count) layers.Add(new List<Point3d>());
                    if (k < hits.Count) layers[k].Add(hits[k]);
                    else if (layers[k].Count > 0) { if (layers[k].Count > 1) res.Add(new PolylineCurve(layers[k])); layers[k] = new List<Point3d>(); }
                }
            }
            res.AddRange(layers.Where(l => l.Count > 1).Select(l => new PolylineCurve(l)));
            return res.ToArray();
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Points where the whole line through p along d meets the triangles, in order along d.</summary>
        internal static List<Point3d> LineHits(List<Tri> tris, Point3d p, Vector3d d)
        {
            var hs = new List<double>();
            foreach (var t in tris)
            {
                double a = Mesh.RayHit(p, d, t.A, t.B, t.C), b = Mesh.RayHit(p, -d, t.A, t.B, t.C);
                if (a > 0) hs.Add(a); if (b > 0) hs.Add(-b);
            }
            var r = new List<Point3d>();
            foreach (var h in hs.OrderBy(x => x)) { var q = p + d * h; if (!r.Any(x => x.DistanceTo(q) < 1e-9)) r.Add(q); }
            return r;
        }

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // Overlaps are never reported and the result is always true. RhinoCommon returns
            // overlap curves for stretches of the curve that lie on the Brep. tolerance only
            // merges nearby hit points here.
            overlapCurves = Array.Empty<Curve>();
            intersectionPoints = Brep.CurveHits(curve, brep.T, tolerance).Select(x => x.p).ToArray();
            return true;
        }

        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = Brep.Crossing(brepA, brepB).ToArray();
            // Isolated touching points are never reported and tolerance is unused. RhinoCommon can
            // return such points alongside the intersection curves.
            intersectionPoints = Array.Empty<Point3d>();
            return true;
        }

        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            var n = plane.ZAxis; n.Unitize();
            intersectionCurves = Brep.Join(Brep.PlaneSegs(brep.T, plane.Origin, n, 1e-12 * Brep.Scale(brep))).ToArray();
            intersectionPoints = Array.Empty<Point3d>();
            return true;
        }

        public static CurveIntersections CurveSurface(Curve curve, Surface surface, double tolerance, double overlapTolerance)
        {
            var r = new CurveIntersections();
            foreach (var (t, p) in Brep.CurveHits(curve, Brep.TrisOf(surface), tolerance))
            {
                surface.ClosestPoint(p, out double u, out double v);
                // Only point events are made here. Stretches of the curve lying on the surface
                // never become overlap events as they can in RhinoCommon, and overlapTolerance is
                // ignored.
                r.Events.Add(new IntersectionEvent { PointA = p, PointB = surface.PointAt(u, v), ParameterA = t });
            }
            return r;
        }

        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
        {
            if (!direction.Unitize()) return null;
            var bl = breps.Where(b => b != null).ToList();
            return points.SelectMany(p => bl.SelectMany(b => LineHits(b.T, p, direction))).ToArray();
        }

        /// <summary>The ray's hit points, bouncing (mirror reflection) off the nearest triangle each time.</summary>
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            var tris = geometry.Where(g => g != null).SelectMany(Brep.TrisOf).ToList();
            var o = ray.Position; var d = ray.Direction;
            var r = new List<Point3d>();
            if (!d.Unitize()) return r.ToArray();
            for (int k = 0; k < Math.Max(1, maxReflections); k++)
            {
                double best = double.MaxValue; var n = Vector3d.Zero;
                foreach (var t in tris) { double h = Mesh.RayHit(o, d, t.A, t.B, t.C); if (h > 1e-9 && h < best) { best = h; n = t.N; } }
                if (best == double.MaxValue || !n.Unitize()) break;
                o = o + d * best; r.Add(o);
                d = d - n * (2 * (d * n));
            }
            return r.ToArray();
        }
    }
}
