// Stand-in for RhinoCommon (a CAD system's SDK; not served): the curve classes (line, polyline, arc/ellipse arc,
// rational NURBS, joined curves). Only the members src/ and the other stand-ins call. Evaluation is exact.
namespace Rhino.Geometry;

public partial class LineCurve
{
    Point3d A, B; Interval D;
    public LineCurve(Point3d from, Point3d to) { A = from; B = to; double l = from.DistanceTo(to); D = new Interval(0, l > 0 ? l : 1); }
    public LineCurve(Line line) : this(line.From, line.To) { }
    public override Interval Domain => D;
    public override Point3d PointAt(double t) => A + (B - A) * ((t - D.T0) / D.Length);
    internal override double[] SampleParams() => new[] { D.T0, D.T1 };
    internal override Polyline AsPolyline() => new(new[] { A, B });
    internal override Curve Trim(double t0, double t1) => new LineCurve(PointAt(t0), PointAt(t1)) { D = new Interval(t0, t1) };
    /// <summary>
    /// Reversing only swaps the end points and keeps the domain as it was, unlike RhinoCommon,
    /// where reversing a curve changes its domain from [a, b] to [-b, -a].
    /// </summary>
    public override bool Reverse() { (A, B) = (B, A); Changed(); return true; }
    public override GeometryBase Duplicate() => new LineCurve(A, B) { D = D };
    public override bool Transform(Transform xform) { A.Transform(xform); B.Transform(xform); Changed(); return true; }
    public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromPoints(1, new[] { A, B }, new[] { D.T0, D.T1 }, null);
}

public partial class PolylineCurve
{
    internal List<Point3d> Pts;
    public PolylineCurve(IEnumerable<Point3d> points) { Pts = points.ToList(); }
    public override Interval Domain => new(0, Math.Max(1, Pts.Count - 1));
    public override Point3d PointAt(double t)
    {
        if (Pts.Count == 1) return Pts[0];
        int i = Math.Clamp((int)Math.Floor(t), 0, Pts.Count - 2);
        return Pts[i] + (Pts[i + 1] - Pts[i]) * (t - i);
    }
    internal override double[] SampleParams() => Enumerable.Range(0, Pts.Count).Select(i => (double)i).ToArray();
    internal override Polyline AsPolyline() => Pts.Count >= 2 ? new Polyline(Pts) : null;
    internal override Curve Trim(double t0, double t1)
    {
        var l = new List<Point3d> { PointAt(t0) };
        for (int i = (int)Math.Floor(t0) + 1; i < t1; i++) l.Add(Pts[i]);
        l.Add(PointAt(t1));
        return new PolylineCurve(l);
    }
    /// <summary>
    /// The domain here is always 0 to Count - 1, so it is the same after reversing, unlike
    /// RhinoCommon, where a reversed curve's domain becomes [-b, -a].
    /// </summary>
    public override bool Reverse() { Pts.Reverse(); Changed(); return true; }
    public override GeometryBase Duplicate() => new PolylineCurve(Pts);
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Pts.Count; i++) { var p = Pts[i]; p.Transform(xform); Pts[i] = p; }
        Changed(); return true;
    }
}

/// <summary>Arc of an ellipse: C + U cos t + V sin t, t over the angle domain (a circle when |U| = |V|, U ⟂ V).</summary>
public partial class ArcCurve
{
    Point3d Cn; Vector3d U, V; double A0, A1;
    ArcCurve() { }
    public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }
    public ArcCurve(Arc arc)
    {
        Cn = arc.Plane.Origin; U = arc.Plane.XAxis * arc.Radius; V = arc.Plane.YAxis * arc.Radius;
        A0 = arc.AngleDomain.T0; A1 = arc.AngleDomain.T1;
    }
    internal double? RadiusIfCircular =>
        Math.Abs(U.Length - V.Length) < 1e-9 * U.Length && Math.Abs(U * V) < 1e-9 * (U * U) ? U.Length : null;
    internal ArcCurve Sub(double a, double b) => new() { Cn = Cn, U = U, V = V, A0 = a, A1 = b };
    internal ArcCurve Scaled(double k) => new() { Cn = Cn, U = U * k, V = V * k, A0 = A0, A1 = A1 };
    internal Vector3d Normal { get { var n = Vector3d.CrossProduct(U, V); n.Unitize(); return n; } }
    public override Interval Domain => new(A0, A1);
    public override Point3d PointAt(double t) => Cn + U * Math.Cos(t) + V * Math.Sin(t);
    public override bool IsClosed => Math.Abs(A1 - A0) >= 2 * Math.PI - 1e-9;
    internal override double[] SampleParams() => Uniform(A0, A1, Math.Max(8, (int)Math.Ceiling(Math.Abs(A1 - A0) / (2 * Math.PI) * 256)));
    internal override Curve Trim(double t0, double t1) => Sub(t0, t1);
    public override bool Reverse() { V = -V; (A0, A1) = (-A1, -A0); Changed(); return true; }
    public override GeometryBase Duplicate() => Sub(A0, A1);
    public override bool Transform(Transform xform)
    {
        Point3d c = Cn, u = Cn + U, v = Cn + V;
        c.Transform(xform); u.Transform(xform); v.Transform(xform);
        Cn = c; U = u - c; V = v - c; Changed(); return true;
    }
    /// <summary>Exact rational quadratic form, spans of at most 90 degrees.</summary>
    public override NurbsCurve ToNurbsCurve()
    {
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(A1 - A0) / (Math.PI / 2) - 1e-9));
        double d = (A1 - A0) / n, w = Math.Cos(d / 2);
        var p = new List<Point3d>(); var ws = new List<double>(); var k = new List<double> { A0, A0, A0 };
        for (int i = 0; i <= n; i++)
        {
            double a = A0 + i * d;
            if (i > 0)
            {
                double m = a - d / 2;
                p.Add(Cn + (U * Math.Cos(m) + V * Math.Sin(m)) / w); ws.Add(w);
            }
            p.Add(PointAt(a)); ws.Add(1);
            if (i > 0 && i < n) { k.Add(a); k.Add(a); }
        }
        k.AddRange(new[] { A1, A1, A1 });
        return new NurbsCurve(2, p.ToArray(), ws.ToArray(), k.ToArray());
    }
}

public struct ControlPoint
{
    public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
    public Point3d Location { get; set; }
    public double Weight { get; set; }
}

public class NurbsCurvePointList : IEnumerable<ControlPoint>
{
    readonly NurbsCurve C;
    internal NurbsCurvePointList(NurbsCurve c) { C = c; }
    public int Count => C.P.Length;
    public ControlPoint this[int index] => new(C.P[index], C.W[index]);
    public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class NurbsCurve
{
    internal int Deg; internal Point3d[] P; internal double[] W; internal double[] K;
    /// <summary>Full knot vector (P.Length + degree + 1 knots).</summary>
    internal NurbsCurve(int degree, Point3d[] p, double[] w, double[] k) { Deg = degree; P = p; W = w ?? p.Select(_ => 1.0).ToArray(); K = k; }
    public NurbsCurvePointList Points => new(this);
    public override Interval Domain => new(K[Deg], K[P.Length]);

    public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
    {
        var pts = points.ToList();
        if (!periodic) return ControlPointCurve(pts, degree);
        if (pts.Count > 2 && pts[0].DistanceTo(pts[^1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
        int p = Math.Min(degree, pts.Count - 1);
        if (p < 1) return null;
        for (int i = 0; i < p; i++) pts.Add(pts[i]);
        return new NurbsCurve(p, pts.ToArray(), null, Enumerable.Range(0, pts.Count + p + 1).Select(i => (double)(i - p)).ToArray());
    }
    internal static NurbsCurve ControlPointCurve(IList<Point3d> pts, int degree)
    {
        int n = pts.Count, p = Math.Min(degree, n - 1);
        if (n < 2 || p < 1) return null;
        var k = new double[n + p + 1];
        for (int i = 0; i < k.Length; i++) k[i] = Math.Clamp(i - p, 0, n - p);
        return new NurbsCurve(p, pts.ToArray(), null, k);
    }
    /// <summary>Degree-1 curve through points at the given parameters.</summary>
    internal static NurbsCurve FromPoints(int degree, IList<Point3d> pts, double[] ts, double[] w)
    {
        var k = new double[pts.Count + 2];
        for (int i = 0; i < pts.Count; i++) k[i + 1] = ts[i];
        k[0] = ts[0]; k[^1] = ts[^1];
        return new NurbsCurve(1, pts.ToArray(), w, k);
    }

    int Span(double t)
    {
        int n = P.Length, s = Deg;
        while (s < n - 1 && t >= K[s + 1]) s++;
        return s;
    }
    public override Point3d PointAt(double t)
    {
        int p = Deg, s = Span(t);
        Span<double> d = stackalloc double[(p + 1) * 4];
        for (int j = 0; j <= p; j++)
        {
            int i = s - p + j; double w = W[i];
            d[4 * j] = P[i].X * w; d[4 * j + 1] = P[i].Y * w; d[4 * j + 2] = P[i].Z * w; d[4 * j + 3] = w;
        }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = s - p + j; double den = K[i + p + 1 - r] - K[i], a = den == 0 ? 0 : (t - K[i]) / den;
                for (int c = 0; c < 4; c++) d[4 * j + c] = (1 - a) * d[4 * j - 4 + c] + a * d[4 * j + c];
            }
        int e = 4 * p;
        return new Point3d(d[e] / d[e + 3], d[e + 1] / d[e + 3], d[e + 2] / d[e + 3]);
    }
    internal override double[] SampleParams()
    {
        var ks = K.Skip(Deg).Take(P.Length - Deg + 1).Distinct().ToList();
        var r = new List<double> { ks[0] };
        for (int i = 0; i + 1 < ks.Count; i++) r.AddRange(Uniform(ks[i], ks[i + 1], Deg == 1 ? 1 : 48).Skip(1));
        return r.ToArray();
    }
    internal override Polyline AsPolyline() => Deg == 1 && W.All(w => w == 1) ? new Polyline(P) : null;
    public override GeometryBase Duplicate() => new NurbsCurve(Deg, (Point3d[])P.Clone(), (double[])W.Clone(), (double[])K.Clone());
    public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < P.Length; i++) P[i].Transform(xform);
        Changed(); return true;
    }
    public override bool Reverse()
    {
        Array.Reverse(P); Array.Reverse(W);
        // Each knot x maps to K[0] + K[^1] - x, so for clamped knots the domain [a, b] is
        // unchanged, unlike RhinoCommon, where reversing changes the domain to [-b, -a]; for
        // example, knots 0,0,1,2,2 stay 0,0,1,2,2.
        double a = K[0] + K[^1];
        K = K.Reverse().Select(x => a - x).ToArray();
        Changed(); return true;
    }

    /// <summary>Boehm knot insertion (homogeneous).</summary>
    void Insert(double u)
    {
        int p = Deg, s = Span(u), n = P.Length;
        var q = new Point3d[n + 1]; var w = new double[n + 1];
        for (int i = 0; i <= n; i++)
        {
            if (i <= s - p) { q[i] = P[i]; w[i] = W[i]; }
            else if (i > s) { q[i] = P[i - 1]; w[i] = W[i - 1]; }
            else
            {
                double a = (u - K[i]) / (K[i + p] - K[i]);
                double w0 = W[i - 1], w1 = W[i], ww = (1 - a) * w0 + a * w1;
                var h = (Vector3d)P[i - 1] * ((1 - a) * w0) + (Vector3d)P[i] * (a * w1);
                q[i] = (Point3d)(h / ww); w[i] = ww;
            }
        }
        var k = K.ToList(); k.Insert(s + 1, u);
        P = q; W = w; K = k.ToArray();
    }
    internal override Curve Trim(double t0, double t1)
    {
        var c = (NurbsCurve)Duplicate();
        foreach (var u in new[] { t0, t1 })
            while (c.K.Count(x => x == u) < c.Deg) c.Insert(u);
        int m = Array.LastIndexOf(c.K, t0) - c.Deg + 1, e = Array.IndexOf(c.K, t1);
        if (t0 <= c.K[c.Deg]) m = 1;
        if (t1 >= c.K[c.P.Length]) e = c.P.Length;
        var k = c.K[(m - 1)..(e + c.Deg + 1)];
        k[0] = t0; k[^1] = t1;
        return new NurbsCurve(c.Deg, c.P[(m - 1)..e], c.W[(m - 1)..e], k);
    }

    /// <summary>All basis functions of degree p at u (n control points).</summary>
    internal static double[] Basis(double[] K, int p, int n, double u)
    {
        var N = new double[n];
        int s = p; while (s < n - 1 && u >= K[s + 1]) s++;
        var b = new double[p + 1]; var left = new double[p + 1]; var right = new double[p + 1];
        b[0] = 1;
        for (int j = 1; j <= p; j++)
        {
            left[j] = u - K[s + 1 - j]; right[j] = K[s + j] - u;
            double saved = 0;
            for (int r = 0; r < j; r++)
            {
                double den = right[r + 1] + left[j - r], tmp = den == 0 ? 0 : b[r] / den;
                b[r] = saved + right[r + 1] * tmp; saved = left[j - r] * tmp;
            }
            b[j] = saved;
        }
        for (int r = 0; r <= p; r++) N[s - p + r] = b[r];
        return N;
    }
    /// <summary>Solves A X = B (B has three columns: x, y, z) by Gaussian elimination.</summary>
    internal static Point3d[] Solve(double[,] A, Point3d[] B)
    {
        int n = B.Length; var b = B.Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
        for (int c = 0; c < n; c++)
        {
            int piv = c;
            for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[piv, c])) piv = r;
            if (Math.Abs(A[piv, c]) < 1e-14) return null;
            for (int j = 0; j < n; j++) (A[c, j], A[piv, j]) = (A[piv, j], A[c, j]);
            (b[c], b[piv]) = (b[piv], b[c]);
            for (int r = 0; r < n; r++)
            {
                if (r == c || A[r, c] == 0) continue;
                double f = A[r, c] / A[c, c];
                for (int j = c; j < n; j++) A[r, j] -= f * A[c, j];
                for (int j = 0; j < 3; j++) b[r][j] -= f * b[c][j];
            }
        }
        return Enumerable.Range(0, n).Select(i => new Point3d(b[i][0] / A[i, i], b[i][1] / A[i, i], b[i][2] / A[i, i])).ToArray();
    }
    /// <summary>Curve of the given degree through the points (chord-length parameters, averaged knots).</summary>
    internal static NurbsCurve Interpolate(IList<Point3d> input, int degree)
    {
        var q = new List<Point3d>();
        foreach (var x in input) if (q.Count == 0 || q[^1].DistanceTo(x) > 1e-12) q.Add(x);
        int n = q.Count, p = Math.Min(degree, n - 1);
        if (n < 2 || p < 1) return null;
        var u = new double[n];
        for (int i = 1; i < n; i++) u[i] = u[i - 1] + q[i].DistanceTo(q[i - 1]);
        double L = u[^1];
        for (int i = 0; i < n; i++) u[i] /= L;
        var k = new double[n + p + 1];
        for (int i = n; i < k.Length; i++) k[i] = 1;
        for (int j = 1; j < n - p; j++) k[j + p] = u.Skip(j).Take(p).Average();
        var A = new double[n, n];
        for (int i = 0; i < n; i++) { var N = Basis(k, p, n, u[i]); for (int j = 0; j < n; j++) A[i, j] = N[j]; }
        var P = Solve(A, q.ToArray());
        return P == null ? null : new NurbsCurve(p, P, null, k.Select(x => x * L).ToArray());
    }
    /// <summary>Least-squares curve of count control points through the samples q at parameters u in [0,1], ends kept.</summary>
    internal static NurbsCurve Fit(Point3d[] q, double[] u, int count, int degree)
    {
        int p = Math.Min(degree, count - 1), n = count;
        if (p < 1) return null;
        var k = new double[n + p + 1];
        for (int i = 0; i < k.Length; i++) k[i] = Math.Clamp((double)(i - p) / (n - p), 0, 1);
        var P = new Point3d[n]; P[0] = q[0]; P[n - 1] = q[^1];
        int m = n - 2;
        if (m > 0)
        {
            var A = new double[m, m]; var B = new Vector3d[m];
            for (int s = 0; s < q.Length; s++)
            {
                var N = Basis(k, p, n, u[s]);
                var r = q[s] - (Point3d)((Vector3d)P[0] * N[0] + (Vector3d)P[n - 1] * N[n - 1]);
                for (int i = 0; i < m; i++)
                {
                    if (N[i + 1] == 0) continue;
                    B[i] += r * N[i + 1];
                    for (int j = 0; j < m; j++) A[i, j] += N[i + 1] * N[j + 1];
                }
            }
            var X = Solve(A, B.Select(v => (Point3d)v).ToArray());
            if (X == null) return null;
            for (int i = 0; i < m; i++) P[i + 1] = X[i];
        }
        return new NurbsCurve(p, P, null, k);
    }
}

/// <summary>Curves joined end to end (Rhino's poly-curve); the domain is the segments' domains laid end to end.</summary>
internal sealed class PolyCurve : Curve
{
    internal List<Curve> Segs;
    internal PolyCurve(IEnumerable<Curve> segs) { Segs = segs.ToList(); }
    double[] Offs()
    {
        var o = new double[Segs.Count + 1];
        for (int i = 0; i < Segs.Count; i++) o[i + 1] = o[i] + Segs[i].Domain.Length;
        return o;
    }
    public override Interval Domain => new(0, Offs()[^1]);
    (int i, double t) Locate(double t)
    {
        var o = Offs(); int i = 0;
        while (i < Segs.Count - 1 && t > o[i + 1]) i++;
        return (i, Segs[i].Domain.T0 + t - o[i]);
    }
    public override Point3d PointAt(double t) { var (i, l) = Locate(t); return Segs[i].PointAt(l); }
    internal override double[] SampleParams()
    {
        var o = Offs(); var r = new List<double>();
        for (int i = 0; i < Segs.Count; i++)
            r.AddRange(Segs[i].SampleParams().Skip(i == 0 ? 0 : 1).Select(x => o[i] + x - Segs[i].Domain.T0));
        return r.ToArray();
    }
    internal override Polyline AsPolyline()
    {
        var r = new Polyline();
        foreach (var s in Segs)
        {
            var pl = s.AsPolyline();
            if (pl == null) return null;
            r.AddRange(r.Count == 0 ? pl : pl.Skip(1));
        }
        return r;
    }
    internal override Curve Trim(double t0, double t1)
    {
        var (i0, l0) = Locate(t0); var (i1, l1) = Locate(t1);
        if (i0 == i1) return Segs[i0].Trim(l0, l1);
        var r = new List<Curve> { Segs[i0].Trim(l0, Segs[i0].Domain.T1) };
        for (int i = i0 + 1; i < i1; i++) r.Add(Segs[i].DuplicateCurve());
        r.Add(Segs[i1].Trim(Segs[i1].Domain.T0, l1));
        return new PolyCurve(r.Where(c => c.Domain.Length > 1e-12));
    }
    public override bool Reverse() { Segs.Reverse(); foreach (var s in Segs) s.Reverse(); Changed(); return true; }
    public override GeometryBase Duplicate() => new PolyCurve(Segs.Select(s => s.DuplicateCurve()));
    public override bool Transform(Transform xform) { foreach (var s in Segs) s.Transform(xform); Changed(); return true; }
}
