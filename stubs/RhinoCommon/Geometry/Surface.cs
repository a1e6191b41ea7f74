// Stand-in for RhinoCommon (a CAD system's SDK; not served): surfaces. Only the members src/ calls, written from its callers.
// A surface is an evaluator (u,v) -> point on a domain, with break parameters where it has kinks (polyline profiles).
// Exact: points of planes, extrusions, revolutions, bilinear/ruled/Coons surfaces. Approximate: normals and curvature
// by finite differences; NurbsSurface.CreateThroughPoints interpolates the grid with Catmull-Rom splines (not NURBS);
// CreateNetworkSurface is a Coons patch of the outer curves; ClosestPoint is a grid search refined by Gauss-Newton.
namespace Rhino.Geometry
{
    public class SurfaceCurvature
    {
        public Point3d Point { get; internal set; }
        public Vector3d Normal { get; internal set; }
        public double Gaussian { get; internal set; }
        public double Mean { get; internal set; }
        internal double K1, K2;
        public double Kappa(int direction) => direction == 0 ? K1 : K2;
    }

    public abstract partial class Surface
    {
        internal Func<double, double, Point3d> F;
        internal Interval U, V;
        internal double[] UB, VB;   // break parameters, ends included

        internal T Init<T>(Func<double, double, Point3d> f, Interval u, Interval v, IEnumerable<double> ub = null, IEnumerable<double> vb = null) where T : Surface
        {
            F = f; U = u; V = v;
            UB = Breaks(u, ub); VB = Breaks(v, vb);
            return (T)this;
        }
        static double[] Breaks(Interval d, IEnumerable<double> b)
            => (b ?? Array.Empty<double>()).Where(t => t > d.Min && t < d.Max).Append(d.Min).Append(d.Max).Distinct().OrderBy(t => t).ToArray();

        public Interval Domain(int direction) => direction == 0 ? U : V;
        public Point3d PointAt(double u, double v) => F(u, v);

        internal (Vector3d su, Vector3d sv) Derivs(double u, double v)
        {
            double hu = U.Length * 1e-5, hv = V.Length * 1e-5;
            double u0 = Math.Max(U.Min, u - hu), u1 = Math.Min(U.Max, u + hu), v0 = Math.Max(V.Min, v - hv), v1 = Math.Min(V.Max, v + hv);
            return ((F(u1, v) - F(u0, v)) / (u1 - u0), (F(u, v1) - F(u, v0)) / (v1 - v0));
        }

        public Vector3d NormalAt(double u, double v)
        {
            for (int k = 0; k < 4; k++)
            {
                var (su, sv) = Derivs(u, v);
                var n = Vector3d.CrossProduct(su, sv);
                if (n.Length > 1e-12 * (1 + su.Length * sv.Length)) { n.Unitize(); return n; }
                u += (U.Mid - u) * 0.01; v += (V.Mid - v) * 0.01;   // degenerate point (pole, apex): look just inside
            }
            return Vector3d.ZAxis;
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = U.Mid; v = V.Mid; double best = double.MaxValue;
            foreach (var a in Brep.Params(this, 0, 24)) foreach (var b in Brep.Params(this, 1, 24))
                { double d = F(a, b).DistanceTo(testPoint); if (d < best) { best = d; u = a; v = b; } }
            (u, v) = Refine(testPoint, u, v);
            // Returns true whatever point the search reaches, while RhinoCommon's ClosestPoint
            // returns false when it cannot find one.
            return true;
        }

        /// <summary>Gauss-Newton steps toward the foot of the perpendicular from p, kept inside the domain.</summary>
        internal (double u, double v) Refine(Point3d p, double u, double v, int iterations = 20)
        {
            for (int i = 0; i < iterations; i++)
            {
                var (su, sv) = Derivs(u, v);
                var r = p - F(u, v);
                double a = su * su, b = su * sv, c = sv * sv;
                double hu = U.Length * 1e-4, hv = V.Length * 1e-4;
                double uc = Math.Clamp(u, U.Min + hu, U.Max - hu), vc = Math.Clamp(v, V.Min + hv, V.Max - hv);
                Vector3d W(double x, double y) => (Vector3d)F(x, y);
                Vector3d suu = (W(uc + hu, vc) - 2 * W(uc, vc) + W(uc - hu, vc)) / (hu * hu), svv = (W(uc, vc + hv) - 2 * W(uc, vc) + W(uc, vc - hv)) / (hv * hv);
                Vector3d suv = (W(uc + hu, vc + hv) - W(uc + hu, vc - hv) - W(uc - hu, vc + hv) + W(uc - hu, vc - hv)) / (4 * hu * hv);
                double a2 = a - suu * r, b2 = b - suv * r, c2 = c - svv * r;
                if (a2 > 0 && a2 * c2 - b2 * b2 > 1e-20) { a = a2; b = b2; c = c2; }   // full Newton where the Hessian is positive
                double det = a * c - b * b;
                if (Math.Abs(det) < 1e-20) break;
                double ru = su * r, rv = sv * r;
                double du = (c * ru - b * rv) / det, dv = (a * rv - b * ru) / det;
                double nu = u, nv = v, d0 = r.Length;
                for (int h = 0; h < 8; h++, du /= 2, dv /= 2)
                {
                    nu = Math.Clamp(u + du, U.Min, U.Max); nv = Math.Clamp(v + dv, V.Min, V.Max);
                    if (F(nu, nv).DistanceTo(p) < d0) break;
                }
                if (F(nu, nv).DistanceTo(p) >= d0) break;
                u = nu; v = nv;
                if (Math.Abs(du) < U.Length * 1e-12 && Math.Abs(dv) < V.Length * 1e-12) break;
            }
            return (u, v);
        }

        /// <summary>direction 0: u varies at v = constant; 1: v varies at u = constant.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var ps = Brep.Params(this, direction, 64);
            var pts = ps.Select(t => direction == 0 ? F(t, constantParameter) : F(constantParameter, t)).ToList();
            // The iso curve here is a polyline through sampled points, only an approximation,
            // while RhinoCommon returns the surface's exact iso curve.
            return new PolylineCurve(pts);
        }

        public SurfaceCurvature CurvatureAt(double u, double v)
        {
            double hu = U.Length * 1e-4, hv = V.Length * 1e-4;
            u = Math.Clamp(u, U.Min + hu, U.Max - hu); v = Math.Clamp(v, V.Min + hv, V.Max - hv);
            Point3d p = F(u, v);
            Vector3d W(double a, double b) => (Vector3d)F(a, b);
            Vector3d su = (W(u + hu, v) - W(u - hu, v)) / (2 * hu), sv = (W(u, v + hv) - W(u, v - hv)) / (2 * hv);
            Vector3d suu = (W(u + hu, v) - 2 * W(u, v) + W(u - hu, v)) / (hu * hu), svv = (W(u, v + hv) - 2 * W(u, v) + W(u, v - hv)) / (hv * hv);
            Vector3d suv = (W(u + hu, v + hv) - W(u + hu, v - hv) - W(u - hu, v + hv) + W(u - hu, v - hv)) / (4 * hu * hv);
            var n = Vector3d.CrossProduct(su, sv);
            if (!n.Unitize()) return null;
            double E = su * su, Fm = su * sv, G = sv * sv, L = suu * n, M = suv * n, N = svv * n, den = E * G - Fm * Fm;
            double K = (L * N - M * M) / den, H = (E * N - 2 * Fm * M + G * L) / (2 * den), s = Math.Sqrt(Math.Max(0, H * H - K));
            return new SurfaceCurvature { Point = p, Normal = n, Gaussian = K, Mean = H, K1 = H + s, K2 = H - s };
        }

        public Surface Trim(Interval u, Interval v)
        {
            var du = new Interval(Math.Max(U.Min, u.Min), Math.Min(U.Max, u.Max));
            var dv = new Interval(Math.Max(V.Min, v.Min), Math.Min(V.Max, v.Max));
            if (du.Length <= 0 || dv.Length <= 0) return null;
            var s = (Surface)MemberwiseClone();
            return s.Init<Surface>(F, du, dv, UB, VB);
        }

        /// <summary>One face per span between kinks.</summary>
        public virtual Brep ToBrep()
        {
            // RhinoCommon's ToBrep gives a single-face Brep, while here a surface with kinks in
            // its profile comes back as several faces.
            var b = new Brep();
            for (int i = 0; i + 1 < UB.Length; i++)
                for (int j = 0; j + 1 < VB.Length; j++)
                    b.AddFace(Trim(new Interval(UB[i], UB[i + 1]), new Interval(VB[j], VB[j + 1])));
            return b.Done();
        }

        public override GeometryBase Duplicate() => (Surface)MemberwiseClone();
        public override bool Transform(Transform xform) { var f = F; F = (u, v) => xform * f(u, v); return true; }
        /// <summary>
        /// The accurate flag is ignored here. The box holds only sampled points, so it can fall
        /// short of the surface between samples, while RhinoCommon's accurate box encloses the
        /// whole surface.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
            => new BoundingBox(Brep.Params(this, 0, 16).SelectMany(a => Brep.Params(this, 1, 16).Select(b => F(a, b))));

        internal static Curve Dup(Curve c) => c.DuplicateCurve();
        internal static Point3d At(Curve c, double s) => c.PointAt(c.Domain.ParameterAt(s));
        /// <summary>Normalized parameters (0..1) of a curve's polyline corners.</summary>
        internal static IEnumerable<double> Kinks(Curve c)
        {
            if (!c.TryGetPolyline(out Polyline pl)) return Array.Empty<double>();
            var d = c.Domain;
            return pl.Select(p => { c.ClosestPoint(p, out double t); return d.NormalizedParameterAt(t); }).ToList();
        }

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            var c = Dup(profile);
            return new NurbsSurface().Init<Surface>((u, v) => At(c, u) + direction * v, new Interval(0, 1), new Interval(0, 1), Kinks(c));
        }

        public static Surface CreateExtrusionToPoint(Curve profile, Point3d apexPoint)
        {
            var c = Dup(profile);
            return new NurbsSurface().Init<Surface>((u, v) => At(c, u) * (1 - v) + apexPoint * v, new Interval(0, 1), new Interval(0, 1), Kinks(c));
        }
    }

    public partial class PlaneSurface
    {
        internal PlaneSurface() { }
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) => Init<PlaneSurface>(plane.PointAt, xExtents, yExtents);
    }

    public partial class Extrusion { internal Extrusion() { } }

    public partial class NurbsSurface
    {
        internal NurbsSurface() { }

        /// <summary>Catmull-Rom interpolation through a grid (degree 1: bilinear); u,v in [0, count-1].</summary>
        internal static NurbsSurface Grid(Point3d[][] g, bool linU, bool linV, bool closedV = false)
        {
            int nu = g.Length, nv = g[0].Length;
            Point3d Row(int i, double v) => Spline(j => g[i][j], nv, v, linV, closedV);
            return new NurbsSurface().Init<NurbsSurface>((u, v) => Spline(i => Row(i, v), nu, u, linU, false),
                new Interval(0, nu - 1), new Interval(0, closedV ? nv : nv - 1), linU ? Enumerable.Range(0, nu).Select(i => (double)i) : null,
                linV ? Enumerable.Range(0, nv + 1).Select(i => (double)i) : null);
        }

        internal static Point3d Spline(Func<int, Point3d> p, int n, double t, bool linear, bool closed)
        {
            int m = closed ? n : n - 1;
            int i = Math.Clamp((int)Math.Floor(t), 0, Math.Max(0, m - 1));
            double s = t - i;
            Point3d P(int k) => closed ? p(((k % n) + n) % n) : p(Math.Clamp(k, 0, n - 1));
            Point3d p1 = P(i), p2 = P(i + 1);
            if (linear || n < 3) return p1 * (1 - s) + p2 * s;
            Point3d p0 = (closed || i > 0) ? P(i - 1) : p1 + (p1 - p2), p3 = (closed || i + 2 < n) ? P(i + 2) : p2 + (p2 - p1);
            Vector3d a = (Vector3d)p0, b = (Vector3d)p1, c = (Vector3d)p2, d = (Vector3d)p3;
            double s2 = s * s, s3 = s2 * s;
            return (Point3d)(0.5 * (2 * b + (c - a) * s + (2 * a - 5 * b + 4 * c - d) * s2 + (3 * b - a - 3 * c + d) * s3));
        }

        public static NurbsSurface CreateThroughPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree, bool uClosed, bool vClosed)
        {
            var p = points.ToList();
            if (uCount < 2 || vCount < 2 || p.Count != uCount * vCount) return null;
            var g = Enumerable.Range(0, uCount).Select(i => p.Skip(i * vCount).Take(vCount).ToArray()).ToArray();
            // uClosed and vClosed are ignored, and any degree above 1 gives the same Catmull-Rom
            // fit, while RhinoCommon builds closed directions and uses the degrees given.
            return Grid(g, uDegree <= 1, vDegree <= 1);
        }

        /// <summary>Plain: the curves are split into two families by direction; the surface is the Coons patch of the
        /// outermost curves of each family (the interior curves are not fitted).</summary>
        public static NurbsSurface CreateNetworkSurface(IEnumerable<Curve> curves, int continuity, double edgeTolerance, double interiorTolerance, double angleTolerance, out int error)
        {
            // The continuity and the three tolerances are ignored here, while RhinoCommon's
            // network surface uses them when it fits the curves.
            error = 0;
            var cs = curves.ToList();
            if (cs.Count < 3) { error = 1; return null; }
            var d0 = At(cs[0], 1) - At(cs[0], 0); d0.Unitize();
            var fam = cs.GroupBy(c => { var d = At(c, 1) - At(c, 0); d.Unitize(); return Math.Abs(d * d0) > 0.7071; }).ToDictionary(g => g.Key, g => g.ToList());
            if (fam.Count < 2) { error = 2; return null; }
            var a = fam[true]; var b = fam[false];
            var ax = b[0]; Point3d o = At(ax, 0); var dir = At(ax, 1) - o;
            a = a.OrderBy(c => (At(c, 0.5) - o) * dir).ToList();
            var bd = At(a[0], 1) - At(a[0], 0);
            b = b.OrderBy(c => (At(c, 0.5) - At(a[0], 0)) * bd).ToList();
            var s = Brep.Coons(new List<Curve> { a[0], b[^1], a[^1], b[0] });
            if (s == null) { error = 3; return null; }
            return (NurbsSurface)s;
        }
    }

    public partial class RevSurface
    {
        internal RevSurface() { }

        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            var c = Dup(revoluteCurve);
            Point3d o = axisOfRevolution.From; var k = axisOfRevolution.To - o;
            if (!k.Unitize() || endAngleRadians <= startAngleRadians) return null;
            return new RevSurface().Init<RevSurface>((v, u) =>
            {
                var r = At(c, u) - o; double cs = Math.Cos(v), sn = Math.Sin(v);
                if ((r - k * (k * r)).Length < 1e-12 * (1 + r.Length)) return o + k * (k * r);   // on the axis (a pole): one point
                return o + r * cs + Vector3d.CrossProduct(k, r) * sn + k * ((k * r) * (1 - cs));
            }, new Interval(startAngleRadians, endAngleRadians), new Interval(0, 1), null, Kinks(c));
        }
    }
}
