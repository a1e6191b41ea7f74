// Stand-in for RhinoCommon (a CAD system's SDK; not served): Brep constructors. Only the members src/ calls.
// Exact: boxes, planar faces (ear-clipped; loops inside a loop are its holes, joined by slits), ruled/straight
// lofts, corner-point and Coons edge surfaces, extrusions. Plain (not the NURBS kernel): lofts through 3+ curves use
// Catmull-Rom blending; sweeps carry the first shape along the rail with parallel-transport frames (two rails: the
// shape is moved, turned and scaled so its rail points follow both rails); pipes are circles on those frames;
// CreatePatch is a height field over the best-fit plane of the inputs (inverse-distance weighting, through every
// input point); offsets move the face's mesh along the surface normal (solid: side walls on the naked edges);
// JoinBreps groups breps that share naked-edge points; MergeBreps puts the faces together in one Brep.
namespace Rhino.Geometry
{
    public partial class Brep
    {
        static Point3d At(Curve c, double s) => Surface.At(c, s);

        internal static List<Point3d> Pts(Curve c, int n = 128)
        {
            if (c.TryGetPolyline(out Polyline pl)) return pl.ToList();
            var d = c.Domain;
            return Enumerable.Range(0, n + 1).Select(i => c.PointAt(d.ParameterAt(i / (double)n))).ToList();
        }

        /// <summary>Best-fit plane of a point set (PCA), origin at the centroid.</summary>
        internal static Plane Fit(IList<Point3d> p)
        {
            var c = new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z));
            var m = new double[3, 3];
            foreach (var q in p) { var d = q - c; var a = new[] { d.X, d.Y, d.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += a[i] * a[j]; }
            Vector3d Pow(Vector3d v, Vector3d skip)
            {
                for (int k = 0; k < 100; k++)
                {
                    v = new Vector3d(m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z, m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z, m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
                    v -= skip * (v * skip);
                    if (!v.Unitize()) return Vector3d.Zero;
                }
                return v;
            }
            var e1 = Pow(new Vector3d(0.71, 0.53, 0.46), Vector3d.Zero);
            if (e1.Length == 0) e1 = Vector3d.XAxis;
            var e2 = Pow(new Vector3d(-0.33, 0.81, 0.48), e1);
            if (e2.Length == 0) { e2 = Vector3d.CrossProduct(e1, Vector3d.ZAxis); if (!e2.Unitize()) e2 = Vector3d.YAxis; }
            return new Plane(c, e1, e2);
        }

        /// <summary>Ear-clipping of a simple planar loop (no repeated end point); (u,v) are plane coordinates.</summary>
        internal static List<Tri> Triangulate(IList<Point3d> loop, Plane pl)
        {
            var uv = loop.Select(p => (x: (p - pl.Origin) * pl.XAxis, y: (p - pl.Origin) * pl.YAxis)).ToList();
            var idx = Enumerable.Range(0, loop.Count).ToList();
            double area = 0;
            for (int i = 0; i < uv.Count; i++) { var a = uv[i]; var b = uv[(i + 1) % uv.Count]; area += a.x * b.y - b.x * a.y; }
            if (area < 0) idx.Reverse();
            double Cross(int a, int b, int c) => (uv[b].x - uv[a].x) * (uv[c].y - uv[a].y) - (uv[b].y - uv[a].y) * (uv[c].x - uv[a].x);
            var r = new List<Tri>();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count && !cut; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(a, b, c) <= 1e-14) continue;
                    bool Same(int k, int m) => Math.Abs(uv[k].x - uv[m].x) + Math.Abs(uv[k].y - uv[m].y) < 1e-12;
                    if (idx.Any(k => !Same(k, a) && !Same(k, b) && !Same(k, c) && Cross(a, b, k) >= 0 && Cross(b, c, k) >= 0 && Cross(c, a, k) >= 0)) continue;
                    Add(r, loop[a], uv[a].x, uv[a].y, loop[b], uv[b].x, uv[b].y, loop[c], uv[c].x, uv[c].y);
                    idx.RemoveAt(i); cut = true;
                }
                if (!cut) idx.RemoveAt(0);   // degenerate remainder (collinear points)
            }
            if (idx.Count == 3) Add(r, loop[idx[0]], uv[idx[0]].x, uv[idx[0]].y, loop[idx[1]], uv[idx[1]].x, uv[idx[1]].y, loop[idx[2]], uv[idx[2]].x, uv[idx[2]].y);
            return r;
        }

        static List<Point3d> Open(List<Point3d> l, double tol)
            => l.Count > 1 && l[0].DistanceTo(l[^1]) <= Math.Max(tol, 1e-9) ? l.Take(l.Count - 1).ToList() : l;

        static (double x, double y) P2(Plane pl, Point3d p) => ((p - pl.Origin) * pl.XAxis, (p - pl.Origin) * pl.YAxis);

        static double Area2(Plane pl, List<Point3d> l)
        {
            double a = 0;
            for (int i = 0; i < l.Count; i++) { var p = P2(pl, l[i]); var q = P2(pl, l[(i + 1) % l.Count]); a += p.x * q.y - q.x * p.y; }
            return a / 2;
        }

        static bool InPoly(List<Point3d> poly, Plane pl, Point3d p)
        {
            var t = P2(pl, p); bool r = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = P2(pl, poly[i]); var b = P2(pl, poly[j]);
                if ((a.y > t.y) != (b.y > t.y) && t.x < (b.x - a.x) * (t.y - a.y) / (b.y - a.y) + a.x) r = !r;
            }
            return r;
        }

        /// <summary>One loop from an outer loop and its holes, each hole joined to a visible outer vertex by a slit.</summary>
        static List<Point3d> Bridge(List<Point3d> outer, List<List<Point3d>> holes, Plane pl)
        {
            var m = Area2(pl, outer) < 0 ? Enumerable.Reverse(outer).ToList() : outer.ToList();
            bool Cut((double x, double y) a, (double x, double y) b, (double x, double y) c, (double x, double y) d)
            {
                double O((double x, double y) p, (double x, double y) q, (double x, double y) r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
                if (a == c || a == d || b == c || b == d) return false;
                return O(a, b, c) * O(a, b, d) < 0 && O(c, d, a) * O(c, d, b) < 0;
            }
            foreach (var h0 in holes.OrderByDescending(h => h.Max(p => P2(pl, p).x)))
            {
                var h = Area2(pl, h0) > 0 ? Enumerable.Reverse(h0).ToList() : h0.ToList();
                int hi = h.IndexOf(h.OrderByDescending(p => P2(pl, p).x).First());
                var hp = P2(pl, h[hi]);
                var segs = m.Select((p, k) => (P2(pl, p), P2(pl, m[(k + 1) % m.Count])))
                    .Concat(holes.SelectMany(l => l.Select((p, k) => (P2(pl, p), P2(pl, l[(k + 1) % l.Count]))))).ToList();
                int vi = Enumerable.Range(0, m.Count).OrderBy(k => m[k].DistanceTo(h[hi]))
                    .FirstOrDefault(k => !segs.Any(e => Cut(P2(pl, m[k]), hp, e.Item1, e.Item2)), -1);
                if (vi < 0) continue;
                var ring = h.Skip(hi).Concat(h.Take(hi)).Append(h[hi]).Append(m[vi]);
                m = m.Take(vi + 1).Concat(ring).Concat(m.Skip(vi + 1)).ToList();
            }
            return m;
        }

        /// <summary>A planar face bounded by a closed loop (and holes); false when not planar within tolerance.</summary>
        internal static bool AddPlanar(Brep b, List<Point3d> loop, double tol, List<List<Point3d>> holes = null)
        {
            loop = Open(loop, tol);
            if (loop.Count < 3) return false;
            var pl = Fit(loop);
            holes = (holes ?? new List<List<Point3d>>()).Select(h => Open(h, tol)).Where(h => h.Count >= 3).ToList();
            double size = new BoundingBox(loop).Diagonal.Length;
            if (loop.Concat(holes.SelectMany(h => h)).Any(p => Math.Abs((p - pl.Origin) * pl.ZAxis) > Math.Max(tol, 1e-9 * size))) return false;
            var tris = Triangulate(holes.Count > 0 ? Bridge(loop, holes, pl) : loop, pl);
            if (tris.Count == 0) return false;
            double x0 = tris.Min(t => Math.Min(t.Ua, Math.Min(t.Ub, t.Uc))), x1 = tris.Max(t => Math.Max(t.Ua, Math.Max(t.Ub, t.Uc)));
            double y0 = tris.Min(t => Math.Min(t.Va, Math.Min(t.Vb, t.Vc))), y1 = tris.Max(t => Math.Max(t.Va, Math.Max(t.Vb, t.Vc)));
            b.AddFace(new PlaneSurface(pl, new Interval(x0, x1), new Interval(y0, y1)), tris);
            return true;
        }

        public static Brep CreateFromBox(BoundingBox box)
        {
            if (!box.IsValid) return null;
            Point3d a = box.Min; var d = box.Max - box.Min;
            Vector3d X = Vector3d.XAxis, Y = Vector3d.YAxis, Z = Vector3d.ZAxis;
            var b = new Brep();
            void F(Point3d o, Vector3d x, double lx, Vector3d y, double ly) => b.AddFace(new PlaneSurface(new Plane(o, x, y), new Interval(0, lx), new Interval(0, ly)));
            F(a, Y, d.Y, X, d.X); F(a + Z * d.Z, X, d.X, Y, d.Y);
            F(a, X, d.X, Z, d.Z); F(a + Y * d.Y, Z, d.Z, X, d.X);
            F(a, Z, d.Z, Y, d.Y); F(a + X * d.X, Y, d.Y, Z, d.Z);
            return b.Done();
        }

        /// <summary>Sections as functions of a normalized parameter, turned to run the same way as their neighbour.</summary>
        static List<Func<double, Point3d>> Sections(IEnumerable<Curve> curves, out List<double> kinks)
        {
            var cs = curves.Select(Surface.Dup).ToList();
            var fs = new List<Func<double, Point3d>>(); kinks = new List<double>();
            for (int i = 0; i < cs.Count; i++)
            {
                var c = cs[i]; bool rev = false;
                if (i > 0)
                {
                    Point3d s0 = fs[i - 1](0), e0 = fs[i - 1](1), s = At(c, 0), e = At(c, 1);
                    rev = s.DistanceTo(s0) + e.DistanceTo(e0) > s.DistanceTo(e0) + e.DistanceTo(s0) + 1e-9;
                }
                fs.Add(rev ? t => At(c, 1 - t) : t => At(c, t));
                kinks.AddRange(Surface.Kinks(c).Select(k => rev ? 1 - k : k));
            }
            return fs;
        }

        /// <summary>
        /// In this stub the start and end points are ignored, and every loft type except Straight
        /// gets the same blending. RhinoCommon uses start and end as optional points for the loft
        /// to begin or end at, and it shapes Normal, Loose, Tight and Uniform lofts differently.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var fs = Sections(curves, out var kinks);
            if (fs.Count < 2) return Array.Empty<Brep>();
            int n = fs.Count;
            bool lin = loftType == LoftType.Straight || n == 2 && !closed;
            var s = new NurbsSurface().Init<NurbsSurface>((u, v) => NurbsSurface.Spline(i => fs[i](u), n, v, lin, closed),
                new Interval(0, 1), new Interval(0, closed ? n : n - 1), kinks, lin ? Enumerable.Range(0, n + 1).Select(i => (double)i) : null);
            return new[] { s.ToBrep() };
        }

        /// <summary>Parallel-transport frames along a rail: normalized parameters, origins, tangents, normals, binormals.</summary>
        internal static (double[] t, Point3d[] o, Vector3d[] x, Vector3d[] y, Vector3d[] z) Frames(Curve rail)
        {
            var ts = Enumerable.Range(0, 129).Select(i => i / 128.0).Concat(Surface.Kinks(rail)).Distinct().OrderBy(t => t).ToArray();
            int n = ts.Length;
            var o = ts.Select(t => At(rail, t)).ToArray();
            var x = new Vector3d[n]; var y = new Vector3d[n]; var z = new Vector3d[n];
            for (int i = 0; i < n; i++)
            {
                var d = o[Math.Min(n - 1, i + 1)] - o[Math.Max(0, i - 1)];
                if (i > 0 && i < n - 1 && Surface.Kinks(rail).Contains(ts[i])) d = o[i + 1] - o[i];
                if (!d.Unitize()) d = i > 0 ? x[i - 1] : Vector3d.ZAxis;
                x[i] = d;
            }
            y[0] = Perp(x[0]);
            for (int i = 1; i < n; i++)
            {
                var ax = Vector3d.CrossProduct(x[i - 1], x[i]);
                double ang = Vector3d.VectorAngle(x[i - 1], x[i]);
                y[i] = ax.Unitize() ? Rot(y[i - 1], ax, ang) : y[i - 1];
                y[i] -= x[i] * (y[i] * x[i]); y[i].Unitize();
            }
            for (int i = 0; i < n; i++) z[i] = Vector3d.CrossProduct(x[i], y[i]);
            return (ts, o, x, y, z);
        }

        /// <summary>A surface over (shape parameter, rail parameter) placing local frame coordinates on the rail frames.</summary>
        static NurbsSurface Swept(Curve rail, Func<double, Vector3d> local, IEnumerable<double> ukinks)
        {
            var (ts, o, x, y, z) = Frames(Surface.Dup(rail));
            Point3d Place(int i, Vector3d l) => o[i] + x[i] * l.X + y[i] * l.Y + z[i] * l.Z;
            return new NurbsSurface().Init<NurbsSurface>((u, v) =>
            {
                int i = Array.BinarySearch(ts, v); if (i < 0) i = ~i - 1;
                i = Math.Clamp(i, 0, ts.Length - 2);
                double w = (v - ts[i]) / (ts[i + 1] - ts[i]);
                var l = local(u);
                return Place(i, l) * (1 - w) + Place(i + 1, l) * w;
            }, new Interval(0, 1), new Interval(0, 1), ukinks, Surface.Kinks(rail));
        }

        static Vector3d Perp(Vector3d u)
        {
            var p = Vector3d.CrossProduct(u, Math.Abs(u.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
            p.Unitize(); return p;
        }
        static Vector3d Rot(Vector3d v, Vector3d k, double a) => v * Math.Cos(a) + Vector3d.CrossProduct(k, v) * Math.Sin(a) + k * ((k * v) * (1 - Math.Cos(a)));

        static Vector3d Local(Point3d p, Point3d o, Vector3d x, Vector3d y, Vector3d z) { var d = p - o; return new Vector3d(d * x, d * y, d * z); }

        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => CreateFromSweep(rail, new[] { shape }, closed, tolerance);

        /// <summary>
        /// In this stub, closed and tolerance are ignored. RhinoCommon uses closed to close sweeps
        /// along closed rails, and it uses tolerance as the fitting tolerance of the swept surface.
        /// </summary>
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            var sh = shapes.Select(Surface.Dup).FirstOrDefault();
            if (rail == null || sh == null) return Array.Empty<Brep>();
            var (_, o, x, y, z) = Frames(rail);
            return new[] { Swept(rail, u => Local(At(sh, u), o[0], x[0], y[0], z[0]), Surface.Kinks(sh)).ToBrep() };
        }

        /// <summary>
        /// As with the one-rail sweep, closed and tolerance are ignored here. RhinoCommon uses both
        /// when it builds the two-rail sweep.
        /// </summary>
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            var sh = shapes.Select(Surface.Dup).FirstOrDefault();
            if (rail1 == null || rail2 == null || sh == null) return Array.Empty<Brep>();
            Curve r1 = Surface.Dup(rail1), r2 = Surface.Dup(rail2);
            if (At(r1, 0).DistanceTo(At(r2, 0)) + At(r1, 1).DistanceTo(At(r2, 1)) > At(r1, 0).DistanceTo(At(r2, 1)) + At(r1, 1).DistanceTo(At(r2, 0))) r2.Reverse();
            (Point3d o, Vector3d x, Vector3d y, Vector3d z, double L) Frame(double t)
            {
                Point3d a = At(r1, t), b = At(r2, t);
                var x = b - a; double L = x.Length; x.Unitize();
                var tg = At(r1, Math.Min(1, t + 1e-4)) - At(r1, Math.Max(0, t - 1e-4));
                var z = tg - x * (tg * x); if (!z.Unitize()) z = Perp(x);
                return (a, x, Vector3d.CrossProduct(z, x), z, L);
            }
            var f0 = Frame(0);
            var s = new NurbsSurface().Init<NurbsSurface>((u, v) =>
            {
                var l = Local(At(sh, u), f0.o, f0.x, f0.y, f0.z) / f0.L; var f = Frame(v);
                return f.o + (f.x * l.X + f.y * l.Y + f.z * l.Z) * f.L;
            }, new Interval(0, 1), new Interval(0, 1), Surface.Kinks(sh), Surface.Kinks(r1));
            return new[] { s.ToBrep() };
        }

        /// <summary>
        /// This stub ignores localBlending, fitRail and angleToleranceRadians, so the radius stays
        /// constant and the rail is used as given. RhinoCommon takes all three into account when it
        /// builds the pipe.
        /// </summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || radius <= 0) return Array.Empty<Brep>();
            var b = Swept(rail, u => new Vector3d(0, radius * Math.Cos(2 * Math.PI * u), radius * Math.Sin(2 * Math.PI * u)), null).ToBrep();
            bool open = At(rail, 0).DistanceTo(At(rail, 1)) > 1e-9;
            if (open && cap == PipeCapMode.Flat) b = b.CapPlanarHoles(absoluteTolerance) ?? b;
            if (open && cap == PipeCapMode.Round)
            {
                var (_, o, x, y, z) = Frames(rail);
                foreach (int i in new[] { 0, o.Length - 1 })
                {
                    Point3d c = o[i]; Vector3d ax = i == 0 ? -x[i] : x[i], yy = y[i], zz = z[i];
                    b.Append(new NurbsSurface().Init<NurbsSurface>((u, w) => c + (yy * Math.Cos(2 * Math.PI * u) + zz * Math.Sin(2 * Math.PI * u)) * (radius * Math.Cos(w)) + ax * (radius * Math.Sin(w)),
                        new Interval(0, 1), new Interval(0, Math.PI / 2)).ToBrep());
                }
                b.Done();
            }
            return new[] { b };
        }

        /// <summary>
        /// Here tolerance only decides when a curve's end point repeats its start. RhinoCommon fits
        /// the patch surface to the inputs within this tolerance and uses uSpans and vSpans as the
        /// span counts of a fitted surface, not as plain parameter breaks of a height field.
        /// </summary>
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance)
        {
            var pts = new List<Point3d>();
            foreach (var g in geometry)
                if (g is Curve c) pts.AddRange(Open(Pts(c, 32), tolerance)); else if (g is Point p) pts.Add(p.Location);
            if (pts.Count < 3) return null;
            var pl = Fit(pts);
            var loc = pts.Select(p => (x: (p - pl.Origin) * pl.XAxis, y: (p - pl.Origin) * pl.YAxis, z: (p - pl.Origin) * pl.ZAxis)).ToList();
            double x0 = loc.Min(q => q.x), x1 = loc.Max(q => q.x), y0 = loc.Min(q => q.y), y1 = loc.Max(q => q.y);
            if (x1 - x0 < 1e-12 || y1 - y0 < 1e-12) return null;
            double H(double x, double y)
            {
                double sw = 0, sz = 0;
                foreach (var q in loc)
                {
                    double d2 = (q.x - x) * (q.x - x) + (q.y - y) * (q.y - y);
                    if (d2 < 1e-20) return q.z;
                    sw += 1 / d2; sz += q.z / d2;
                }
                return sz / sw;
            }
            var s = new NurbsSurface().Init<NurbsSurface>((u, v) => pl.PointAt(u, v) + pl.ZAxis * H(u, v), new Interval(x0, x1), new Interval(y0, y1),
                Enumerable.Range(1, Math.Max(1, uSpans)).Select(i => x0 + (x1 - x0) * i / Math.Max(1, uSpans)), Enumerable.Range(1, Math.Max(1, vSpans)).Select(i => y0 + (y1 - y0) * i / Math.Max(1, vSpans)));
            var b = new Brep();
            b.AddFace(s);
            return b.Done();
        }

        /// <summary>One face per outer loop; loops lying inside it (same plane) are its holes.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            double tol = Math.Max(tolerance, 1e-9);
            var loops = inputLoops.Where(c => c != null && At(c, 0).DistanceTo(At(c, 1)) <= tol).Select(c => Open(Pts(c), tol)).Where(l => l.Count >= 3).ToList();
            var pls = loops.Select(Fit).ToList();
            bool In(int j, int i) => i != j && loops[j].All(p => Math.Abs((p - pls[i].Origin) * pls[i].ZAxis) <= tol) && InPoly(loops[i], pls[i], loops[j][0]);
            var depth = Enumerable.Range(0, loops.Count).Select(j => Enumerable.Range(0, loops.Count).Count(i => In(j, i))).ToList();
            var r = new List<Brep>();
            for (int i = 0; i < loops.Count; i++)
            {
                if (depth[i] % 2 == 1) continue;
                var b = new Brep();
                var holes = Enumerable.Range(0, loops.Count).Where(j => depth[j] == depth[i] + 1 && In(j, i)).Select(j => loops[j]).ToList();
                if (AddPlanar(b, loops[i], tolerance, holes)) r.Add(b.Done());
            }
            return r.ToArray();
        }

        /// <summary>Caps every planar loop of naked edges with a planar face.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var (_, pts, edges) = Weld();
            var segs = edges.Where(e => e.Value.Count == 1).Select(e => e.Key).ToList();
            var b = Copy();
            int n = 0;
            foreach (var path in Mesh.Chain(segs))
                if (path.Count > 3 && path[0] == path[^1] && AddPlanar(b, path.Select(i => pts[i]).ToList(), tolerance)) n++;
            return n == 0 ? null : b.Done();
        }

        /// <summary>Coons patch of 2 (ruled), 3 (one side collapsed) or 4 boundary curves, taken head to tail.</summary>
        internal static Surface Coons(List<Curve> cs)
        {
            if (cs.Count < 2 || cs.Count > 4) return null;
            var rem = cs.Select(Surface.Dup).ToList();
            var c0 = rem[0]; rem.RemoveAt(0);
            var fs = new List<Func<double, Point3d>> { s => At(c0, s) };
            Point3d end = At(c0, 1);
            while (rem.Count > 0)
            {
                var c = rem.OrderBy(k => Math.Min(At(k, 0).DistanceTo(end), At(k, 1).DistanceTo(end))).First();
                rem.Remove(c);
                bool rev = At(c, 1).DistanceTo(end) < At(c, 0).DistanceTo(end);
                fs.Add(rev ? s => At(c, 1 - s) : s => At(c, s));
                end = fs[^1](1);
            }
            if (fs.Count == 2)
            { var a = fs[0]; var b = fs[1]; return new NurbsSurface().Init<NurbsSurface>((u, v) => a(u) * (1 - v) + b(1 - u) * v, new Interval(0, 1), new Interval(0, 1)); }
            Func<double, Point3d> B = fs[0], R = fs[1], Tp = s => fs[2](1 - s);
            Func<double, Point3d> L = fs.Count == 4 ? t => fs[3](1 - t) : t => fs[0](0);
            Point3d p00 = B(0), p10 = B(1), p01 = Tp(0), p11 = Tp(1);
            return new NurbsSurface().Init<NurbsSurface>((s, t) =>
                (Point3d)((Vector3d)B(s) * (1 - t) + (Vector3d)Tp(s) * t + (Vector3d)L(t) * (1 - s) + (Vector3d)R(t) * s
                - ((Vector3d)p00 * ((1 - s) * (1 - t)) + (Vector3d)p10 * (s * (1 - t)) + (Vector3d)p01 * ((1 - s) * t) + (Vector3d)p11 * (s * t))),
                new Interval(0, 1), new Interval(0, 1));
        }

        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves) => Coons(curves.ToList())?.ToBrep();

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
            => Bilinear(corner1, corner2, corner3, corner3).ToBrep();

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
            => Bilinear(corner1, corner2, corner3, corner4).ToBrep();

        /// <summary>
        /// This stub ignores tolerance and only appends the faces, without matching edges.
        /// RhinoCommon merges the breps into one within that tolerance.
        /// </summary>
        public static Brep MergeBreps(IEnumerable<Brep> brepsToMerge, double tolerance)
        {
            var l = brepsToMerge.Where(b => b != null).ToList();
            if (l.Count == 0) return null;
            var r = new Brep();
            foreach (var b in l) r.Append(b);
            return r.Done();
        }

        /// <summary>
        /// In this stub, two breps fall into one group as soon as any naked-edge end point of one
        /// lies within tolerance of one on the other, so touching at a single corner is enough. A
        /// group also keeps all its faces via MergeBreps. RhinoCommon joins breps only along edges
        /// that match within tolerance.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var l = brepsToJoin.Where(b => b != null).ToList();
            var naked = l.Select(b => { var (_, pts, e) = b.Weld(); return e.Where(x => x.Value.Count == 1).SelectMany(x => new[] { pts[x.Key.Item1], pts[x.Key.Item2] }).ToList(); }).ToList();
            var grp = Enumerable.Range(0, l.Count).ToArray();
            int Find(int i) => grp[i] == i ? i : grp[i] = Find(grp[i]);
            double tol = Math.Max(tolerance, 1e-6);
            for (int i = 0; i < l.Count; i++)
                for (int j = i + 1; j < l.Count; j++)
                    if (naked[i].Any(p => naked[j].Any(q => p.DistanceTo(q) <= tol))) grp[Find(i)] = Find(j);
            return Enumerable.Range(0, l.Count).GroupBy(Find).Select(g => MergeBreps(g.Select(i => l[i]), tolerance)).ToArray();
        }

        /// <summary>
        /// This stub ignores extend, and outBlends and outWalls always come back empty. RhinoCommon
        /// uses extend to extend the offset faces and returns the blend and wall breps it made
        /// through those two out parameters.
        /// </summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = Array.Empty<Brep>(); outWalls = Array.Empty<Brep>();
            if (brep == null || brep.T.Count == 0) return Array.Empty<Brep>();
            // the offset of a mesh corner follows its face's normal, turned to agree with the triangle's side
            Point3d Off(Tri t, Point3d p, double u, double v)
            {
                var n = brep.faces[t.Face].S.NormalAt(u, v);
                if (n * t.N < 0) n = -n;
                return p + n * distance;
            }
            Tri Move(Tri t) { var r = t; r.A = Off(t, t.A, t.Ua, t.Va); r.B = Off(t, t.B, t.Ub, t.Vb); r.C = Off(t, t.C, t.Uc, t.Vc); return r; }
            var res = new Brep();
            foreach (var f in brep.faces)
            {
                int i = f.Index; var s = f.S; var tri0 = brep.T.First(t => t.Face == i);
                double sg = s.NormalAt(tri0.Ua, tri0.Va) * tri0.N < 0 ? -1 : 1;
                var os = new NurbsSurface().Init<NurbsSurface>((u, v) => s.F(u, v) + s.NormalAt(u, v) * (distance * sg), s.U, s.V, s.UB, s.VB);
                res.AddFace(os, brep.T.Where(t => t.Face == i).Select(Move));
            }
            if (solid)
            {
                int nf = res.faces.Count;
                foreach (var f in brep.faces) res.AddFace((Surface)f.S.Duplicate(), brep.T.Where(t => t.Face == f.Index).Select(t => t.Flip()));
                var (ids, _, edges) = brep.Weld();
                var wall = new List<Tri>();
                foreach (var (k, l) in edges.Where(e => e.Value.Count == 1))
                {
                    var t = brep.T[l[0]];
                    var c = new[] { (t.A, t.Ua, t.Va), (t.B, t.Ub, t.Vb), (t.C, t.Uc, t.Vc) };
                    for (int m = 0; m < 3; m++)
                    {
                        int a = ids[3 * l[0] + m], b = ids[3 * l[0] + (m + 1) % 3];
                        if ((a < b ? (a, b) : (b, a)) != k) continue;
                        var (p, pu, pv) = c[m]; var (q, qu, qv) = c[(m + 1) % 3];
                        Point3d p2 = Off(t, p, pu, pv), q2 = Off(t, q, qu, qv);
                        Add(wall, q, 0, 0, p, 1, 0, p2, 1, 1); Add(wall, q, 0, 0, p2, 1, 1, q2, 0, 1);
                    }
                }
                if (wall.Count > 0) res.AddFace(Bilinear(wall[0].A, wall[0].B, wall[0].C, wall[1].C), wall).Planar = true;
                res.Done();
            }
            return new[] { res.Done(!solid) };
        }
    }
}
