// Stand-in for RhinoCommon (a CAD system's SDK; not served): the shared curve implementation. Only the members
// src/ calls, written from its callers. A curve is its exact evaluator PointAt(t) over Domain (lines, polylines,
// arcs/ellipse arcs as centre + two axis vectors, rational NURBS by de Boor); every query runs on a dense polyline
// sample of it, refined on the exact evaluator (closest points, intersections, bounding box extremes).
// Exact: evaluation, transforms, interpolation, split (knot insertion), join, 2-D booleans and closed offsets (Clipper2).
// Approximate: length (Richardson on the sample), divide by arc length, tangent/curvature (finite differences).
// Plain results computed from the inputs: Fair (smoothing of control points within the tolerance), Simplify (lines,
// arcs, collinear polyline vertices only), Rebuild (least squares), blend (Bezier matching tangents/curvature),
// tween/mean (blend of matched control points), extension by tangent lines, perpendicular frames from curvature.
namespace Rhino.Geometry;

public abstract partial class Curve
{
    public virtual Interval Domain => throw new NotSupportedException(GetType().Name + ".Domain");
    public virtual Point3d PointAt(double t) => throw new NotSupportedException(GetType().Name + ".PointAt");
    /// <summary>Parameters of the polyline sample (sorted, domain ends included).</summary>
    internal virtual double[] SampleParams() => Uniform(Domain.T0, Domain.T1, 64);
    internal virtual Polyline AsPolyline() => null;
    internal virtual Curve Trim(double t0, double t1) => throw new NotSupportedException(GetType().Name + ".Trim");
    public virtual bool Reverse() => throw new NotSupportedException(GetType().Name + ".Reverse");

    double[] _t; Point3d[] _p; bool _lin;
    internal void Changed() { _t = null; _p = null; }
    /// <summary>True when the curve is linear between its sample parameters (lines, polylines).</summary>
    internal bool Linear { get { Fill(); return _lin; } }
    internal double[] ST { get { Fill(); return _t; } }
    internal Point3d[] SP { get { Fill(); return _p; } }
    void Fill()
    {
        if (_t != null) return;
        var t = SampleParams();
        var p = new Point3d[t.Length];
        for (int i = 0; i < t.Length; i++) p[i] = PointAt(t[i]);
        _p = p; _lin = AsPolyline()?.Count == t.Length; _t = t;
    }
    /// <summary>Sample with the midpoint of each sample segment added.</summary>
    internal (double[] t, Point3d[] p) Fine()
    {
        var t = ST; var p = SP;
        var ft = new double[t.Length * 2 - 1]; var fp = new Point3d[ft.Length];
        for (int i = 0; i < t.Length; i++)
        {
            ft[2 * i] = t[i]; fp[2 * i] = p[i];
            if (i + 1 < t.Length) { ft[2 * i + 1] = (t[i] + t[i + 1]) / 2; fp[2 * i + 1] = PointAt(ft[2 * i + 1]); }
        }
        return (ft, fp);
    }
    internal static double[] Uniform(double a, double b, int n)
    {
        var r = new double[n + 1];
        for (int i = 0; i <= n; i++) r[i] = i == n ? b : a + (b - a) * i / n;
        return r;
    }

    /// <summary>
    /// The accurate flag is ignored: the sample extremes are always refined on the exact evaluator.
    /// RhinoCommon returns only an estimated, possibly looser, box when accurate is false.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var t = ST; var p = SP;
        var lo = new double[3]; var hi = new double[3];
        for (int k = 0; k < 3; k++)
        {
            for (int s = 0; s < 2; s++)
            {
                double sg = s == 0 ? 1 : -1; int best = 0;
                for (int i = 1; i < p.Length; i++) if (sg * C(p[i], k) > sg * C(p[best], k)) best = i;
                double v = C(p[best], k);
                if (!Linear && p.Length > 2)
                {
                    double a = t[Math.Max(0, best - 1)], b = t[Math.Min(t.Length - 1, best + 1)];
                    double tm = Golden(x => -sg * C(PointAt(x), k), a, b);
                    double vm = C(PointAt(tm), k);
                    if (sg * vm > sg * v) v = vm;
                }
                if (s == 0) hi[k] = v; else lo[k] = v;
            }
        }
        return new BoundingBox(lo[0], lo[1], lo[2], hi[0], hi[1], hi[2]);
    }
    static double C(Point3d p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;

    internal static double Golden(Func<double, double> f, double a, double b, int it = 60)
    {
        const double g = 0.6180339887498949;
        double c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
        for (int i = 0; i < it && Math.Abs(b - a) > 1e-15 * (1 + Math.Abs(a)); i++)
        {
            if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
            else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
        }
        double m = (a + b) / 2;
        return m;
    }

    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public virtual bool IsClosed => SP.Length > 2 && PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
    public Curve DuplicateCurve() => (Curve)Duplicate();

    double H => Math.Max(Math.Abs(Domain.Length), 1e-12) * 1e-6;
    /// <summary>
    /// Derivatives here are central or one-sided finite differences of PointAt with step H, so
    /// TangentAt, CurvatureAt and PerpendicularFrameAt are approximate. RhinoCommon evaluates them
    /// from the curve's exact derivatives.
    /// </summary>
    Vector3d D1(double t)
    {
        double h = H;
        Point3d p0 = PointAt(t);
        if (t - h < Domain.T0) return ((PointAt(t + h) - p0) * 4 - (PointAt(t + 2 * h) - p0)) / (2 * h);
        if (t + h > Domain.T1) return ((p0 - PointAt(t - h)) * 4 - (p0 - PointAt(t - 2 * h))) / (2 * h);
        return (PointAt(t + h) - PointAt(t - h)) / (2 * h);
    }
    public Vector3d TangentAt(double t) { var v = D1(t); v.Unitize(); return v; }
    public Vector3d CurvatureAt(double t)
    {
        double h = H * 10, m = Math.Min(Math.Max(t, Domain.T0 + h), Domain.T1 - h);
        Point3d a = PointAt(m - h), b = PointAt(m), c = PointAt(m + h);
        Vector3d d1 = (c - a) / (2 * h), d2 = ((c - b) - (b - a)) / (h * h);
        double l2 = d1 * d1;
        if (l2 < 1e-300) return new Vector3d(0, 0, 0);
        var k = (d2 - d1 * ((d1 * d2) / l2)) / l2;
        return k.Length < 1e-9 ? new Vector3d(0, 0, 0) : k;
    }
    public bool PerpendicularFrameAt(double t, out Plane plane)
    {
        var z = TangentAt(t);
        var x = CurvatureAt(t);
        x -= z * (x * z);
        if (x.Length < 1e-9) x = Vector3d.CrossProduct(Math.Abs(z.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis, z);
        x.Unitize();
        plane = new Plane(PointAt(t), x, Vector3d.CrossProduct(z, x));
        return z.Length > 0;
    }

    /// <summary>Cumulative length over the fine sample.</summary>
    internal (double[] t, double[] s) LengthTable()
    {
        var (t, p) = Fine();
        var s = new double[t.Length];
        for (int i = 1; i < t.Length; i++) s[i] = s[i - 1] + p[i].DistanceTo(p[i - 1]);
        return (t, s);
    }
    /// <summary>
    /// Only circular arcs get an exact length. Other curves take the polyline length of the sample
    /// and of the midpoint-refined sample and extrapolate, l2 + (l2 − l1) / 3. RhinoCommon
    /// integrates the length numerically to a fractional tolerance.
    /// </summary>
    public double GetLength()
    {
        if (this is ArcCurve ac && ac.RadiusIfCircular is double r) return r * Math.Abs(Domain.Length);
        var p = SP; double l1 = 0;
        for (int i = 1; i < p.Length; i++) l1 += p[i].DistanceTo(p[i - 1]);
        var s = LengthTable().s; double l2 = s[^1];
        return l2 + (l2 - l1) / 3;
    }
    internal double ParamAtLength(double[] t, double[] s, double len)
    {
        if (len <= 0) return t[0];
        if (len >= s[^1]) return t[^1];
        int i = Array.BinarySearch(s, len);
        if (i >= 0) return t[i];
        i = ~i;
        double f = (len - s[i - 1]) / (s[i] - s[i - 1]);
        return t[i - 1] + (t[i] - t[i - 1]) * f;
    }
    public double[] DivideByCount(int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1) return null;
        var (t, s) = LengthTable();
        double L = s[^1]; bool closed = IsClosed;
        var r = new List<double>();
        int last = closed ? segmentCount - 1 : segmentCount;
        for (int k = 0; k <= last; k++)
        {
            if (!includeEnds && (k == 0 || k == segmentCount)) continue;
            r.Add(ParamAtLength(t, s, L * k / segmentCount));
        }
        return r.ToArray();
    }
    public double[] DivideByLength(double segmentLength, bool includeEnds)
    {
        var (t, s) = LengthTable();
        double L = s[^1];
        if (segmentLength <= 0 || segmentLength > L + 1e-12) return null;
        var r = new List<double>();
        for (int k = 0; k * segmentLength <= L + 1e-9; k++)
        {
            bool atEnd = Math.Abs(k * segmentLength - L) < 1e-9;
            if (k > 0 && atEnd && IsClosed || !includeEnds && (k == 0 || atEnd)) continue;
            r.Add(ParamAtLength(t, s, k * segmentLength));
        }
        return r.ToArray();
    }

    public bool ClosestPoint(Point3d testPoint, out double t)
    {
        var st = ST; var p = SP; t = st[0];
        if (p.Length == 1) return true;
        int best = 0; double bd = double.MaxValue;
        for (int i = 0; i + 1 < p.Length; i++)
        {
            double d = SegPt(p[i], p[i + 1], testPoint, out _);
            if (d < bd) { bd = d; best = i; }
        }
        if (Linear) { SegPt(p[best], p[best + 1], testPoint, out double f); t = st[best] + (st[best + 1] - st[best]) * f; return true; }
        double bt = st[best]; bd = double.MaxValue;
        for (int i = Math.Max(0, best - 1); i <= Math.Min(p.Length - 2, best + 1); i++)
        {
            double c = Golden(x => PointAt(x).DistanceTo(testPoint), st[i], st[i + 1]);
            double d = PointAt(c).DistanceTo(testPoint);
            if (d < bd) { bd = d; bt = c; }
        }
        foreach (var e in new[] { st[0], st[^1] }) if (PointAt(e).DistanceTo(testPoint) < bd) { bd = PointAt(e).DistanceTo(testPoint); bt = e; }
        t = bt;
        return true;
    }

    public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
    {
        var pa = SP; var pb = otherCurve.SP; var ta = ST; var tb = otherCurve.ST;
        double bd = double.MaxValue; int bi = 0, bj = 0; double bs = 0, bu = 0;
        for (int i = 0; i + 1 < pa.Length; i++)
            for (int j = 0; j + 1 < pb.Length; j++)
            {
                var (s, u, d) = SegSeg(pa[i], pa[i + 1], pb[j], pb[j + 1]);
                if (d < bd) { bd = d; bi = i; bj = j; bs = s; bu = u; }
            }
        double x = ta[bi] + (ta[bi + 1] - ta[bi]) * bs, y = tb[bj] + (tb[bj + 1] - tb[bj]) * bu;
        if (Linear && otherCurve.Linear) { pointOnThisCurve = PointAt(x); pointOnOtherCurve = otherCurve.PointAt(y); return true; }
        double a0 = ta[Math.Max(0, bi - 1)], a1 = ta[Math.Min(ta.Length - 1, bi + 2)];
        double b0 = tb[Math.Max(0, bj - 1)], b1 = tb[Math.Min(tb.Length - 1, bj + 2)];
        for (int k = 0; k < 40; k++)
        {
            var q = otherCurve.PointAt(y);
            x = Golden(v => PointAt(v).DistanceTo(q), a0, a1);
            var r = PointAt(x);
            double ny = Golden(v => otherCurve.PointAt(v).DistanceTo(r), b0, b1);
            if (Math.Abs(ny - y) < 1e-14 * (1 + Math.Abs(y))) { y = ny; break; }
            y = ny;
        }
        pointOnThisCurve = PointAt(x); pointOnOtherCurve = otherCurve.PointAt(y);
        return true;
    }

    /// <summary>Distance point-segment, with the segment fraction.</summary>
    internal static double SegPt(Point3d a, Point3d b, Point3d p, out double s)
    {
        var ab = b - a; double l2 = ab * ab;
        s = l2 > 0 ? Math.Clamp(((p - a) * ab) / l2, 0, 1) : 0;
        return (a + ab * s).DistanceTo(p);
    }
    /// <summary>Closest approach of two segments: fractions and distance.</summary>
    internal static (double s, double u, double d) SegSeg(Point3d p1, Point3d q1, Point3d p2, Point3d q2)
    {
        Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        double a = d1 * d1, e = d2 * d2, f = d2 * r, s, u;
        if (a <= 1e-300 && e <= 1e-300) return (0, 0, p1.DistanceTo(p2));
        if (a <= 1e-300) { s = 0; u = Math.Clamp(f / e, 0, 1); }
        else
        {
            double c = d1 * r;
            if (e <= 1e-300) { u = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                double b = d1 * d2, den = a * e - b * b;
                s = den > 1e-14 * a * e ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                u = (b * s + f) / e;
                if (u < 0) { u = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (u > 1) { u = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        return (s, u, (p1 + d1 * s).DistanceTo(p2 + d2 * u));
    }

    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
        if (!IsClosed) return PointContainment.Unset;
        if (ClosestPoint(testPoint, out double ct) && PointAt(ct).DistanceTo(testPoint) <= tolerance) return PointContainment.Coincident;
        var p = SP; var o = plane.Origin; Vector3d X = plane.XAxis, Y = plane.YAxis;
        double px = (testPoint - o) * X, py = (testPoint - o) * Y;
        bool inside = false;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
        {
            double xi = (p[i] - o) * X, yi = (p[i] - o) * Y, xj = (p[j] - o) * X, yj = (p[j] - o) * Y;
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside ? PointContainment.Inside : PointContainment.Outside;
    }

    public bool IsLinear(double tolerance = 1e-8)
    {
        Point3d a = PointAtStart, b = PointAtEnd;
        if (a.DistanceTo(b) <= tolerance) return false;
        foreach (var q in Fine().p) if (SegPt(a, b, q, out _) > tolerance) return false;
        return true;
    }
    public bool IsPolyline() => AsPolyline() != null;
    public bool TryGetPolyline(out Polyline polyline) { polyline = AsPolyline(); return polyline != null; }

    /// <summary>Circle through three points of the curve when every sample lies on it.</summary>
    bool FitCircle(double tol, out Plane pl, out double r)
    {
        pl = Plane.Unset; r = 0;
        var (t, p) = Fine();
        if (p.Length < 3) return false;
        var arc = new Arc(p[0], p[p.Length / 3], p[2 * p.Length / 3]);
        if (!(arc.Radius > 0)) return false;
        var c = arc.Center; r = arc.Radius;
        double scale = tol * Math.Max(1, r);
        foreach (var q in p) if (Math.Abs(q.DistanceTo(c) - r) > scale || Math.Abs((q - c) * arc.Plane.ZAxis) > scale) return false;
        var n = arc.Plane.ZAxis;
        if (Vector3d.CrossProduct(p[p.Length / 4] - c, p[p.Length / 4 + 1] - c) * n < 0) n = -n;
        var x = p[0] - c; x.Unitize();
        pl = new Plane(c, x, Vector3d.CrossProduct(n, x));
        return true;
    }
    public bool TryGetCircle(out Circle circle, double tolerance = 1e-8)
    {
        circle = default;
        if (!IsClosed || !FitCircle(tolerance, out var pl, out double r)) return false;
        circle = new Circle(pl, r);
        return true;
    }
    public bool TryGetArc(out Arc arc, double tolerance = 1e-8)
    {
        arc = default;
        if (IsClosed || !FitCircle(tolerance, out _, out _)) return false;
        arc = new Arc(PointAtStart, PointAt(Domain.Mid), PointAtEnd);
        return arc.Radius > 0;
    }

    /// <summary>
    /// Unless a subclass overrides this, a curve that is not a polyline becomes a degree-1 curve
    /// through the fine sample, which is only an approximation. RhinoCommon's NURBS form of its
    /// curve types is exact.
    /// </summary>
    public virtual NurbsCurve ToNurbsCurve()
    {
        var pl = AsPolyline();
        var pts = pl ?? new Polyline(Fine().p);
        var ts = pl != null ? ST : Fine().t;
        if (pl != null && ts.Length != pl.Count) ts = Uniform(Domain.T0, Domain.T1, pl.Count - 1);
        return NurbsCurve.FromPoints(1, pts, ts, null);
    }

    public Curve[] DuplicateSegments()
    {
        if (this is PolyCurve pc) return pc.Segs.SelectMany(s => s.DuplicateSegments()).ToArray();
        var pl = AsPolyline();
        if (pl != null && !(this is LineCurve))
            return Enumerable.Range(0, pl.Count - 1).Where(i => pl[i].DistanceTo(pl[i + 1]) > 0)
                .Select(i => (Curve)new LineCurve(pl[i], pl[i + 1])).ToArray();
        return new[] { DuplicateCurve() };
    }

    public Curve[] Split(IEnumerable<double> t)
    {
        var d = Domain;
        var ts = t.Where(x => x > d.T0 + 1e-12 && x < d.T1 - 1e-12).Distinct().OrderBy(x => x).ToList();
        if (ts.Count == 0) return new[] { DuplicateCurve() };
        var res = new List<Curve>();
        for (int i = 0; i + 1 < ts.Count; i++) res.Add(Trim(ts[i], ts[i + 1]));
        if (IsClosed)
        {
            var wrap = JoinCurves(new[] { Trim(ts[^1], d.T1), Trim(d.T0, ts[0]) }, 1e-9);
            res.Add(wrap[0]);
        }
        else { res.Insert(0, Trim(d.T0, ts[0])); res.Add(Trim(ts[^1], d.T1)); }
        return res.ToArray();
    }

    /// <summary>
    /// The style argument is ignored. Lines are lengthened, circular arcs are continued along their
    /// circle, and every other curve gets straight tangent lines joined at its ends. In RhinoCommon
    /// the style chooses the shape of the extension.
    /// </summary>
    public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
    {
        if (IsClosed || length <= 0 || side == CurveEnd.None) return null;
        bool s = side != CurveEnd.End, e = side != CurveEnd.Start;
        var d = Domain;
        if (this is LineCurve)
        {
            var dir = PointAtEnd - PointAtStart; dir.Unitize();
            return new LineCurve(PointAtStart - dir * (s ? length : 0), PointAtEnd + dir * (e ? length : 0));
        }
        if (this is ArcCurve ac && ac.RadiusIfCircular is double r)
            return ac.Sub(d.T0 - (s ? length / r : 0), d.T1 + (e ? length / r : 0));
        var segs = new List<Curve>();
        if (s) segs.Add(new LineCurve(PointAtStart - TangentAt(d.T0) * length, PointAtStart));
        segs.Add(DuplicateCurve());
        if (e) segs.Add(new LineCurve(PointAtEnd, PointAtEnd + TangentAt(d.T1) * length));
        return JoinCurves(segs, 1e-9)[0];
    }
}
