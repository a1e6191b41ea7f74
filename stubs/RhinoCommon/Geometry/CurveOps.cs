// Stand-in for RhinoCommon (a CAD system's SDK; not served): curve construction and editing (join, planar offset,
// 2-D region booleans via Clipper2, fillet, rebuild, fair, simplify, blend, tween, mean, projection to a plane).
// See Curve.cs for what is exact and what is a plain result.
using Clipper2Lib;

namespace Rhino.Geometry;

public abstract partial class Curve
{
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.Interpolate(points.ToList(), degree);
    public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.ControlPointCurve(points.ToList(), degree);

    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
    {
        var left = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
        var res = new List<Curve>();
        while (left.Count > 0)
        {
            var chain = new List<Curve> { left[0] }; left.RemoveAt(0);
            for (bool grew = true; grew && !Closed(chain, joinTolerance);)
            {
                grew = false;
                for (int i = 0; i < left.Count && !grew; i++)
                {
                    var c = left[i]; Point3d s = chain[0].PointAtStart, e = chain[^1].PointAtEnd;
                    if (c.PointAtStart.DistanceTo(e) <= joinTolerance) chain.Add(c);
                    else if (c.PointAtEnd.DistanceTo(e) <= joinTolerance) { c.Reverse(); chain.Add(c); }
                    else if (c.PointAtEnd.DistanceTo(s) <= joinTolerance) chain.Insert(0, c);
                    else if (c.PointAtStart.DistanceTo(s) <= joinTolerance) { c.Reverse(); chain.Insert(0, c); }
                    else continue;
                    left.RemoveAt(i); grew = true;
                }
            }
            if (chain.Count == 1) { res.Add(chain[0]); continue; }
            var pc = new PolyCurve(chain);
            var pl = pc.AsPolyline();
            if (pl != null && Closed(chain, joinTolerance)) pl[^1] = pl[0];
            res.Add(pl != null ? new PolylineCurve(pl) : pc);
        }
        return res.ToArray();
    }
    static bool Closed(List<Curve> chain, double tol) => chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[^1].PointAtEnd) <= tol;

    /// <summary>Best plane of the curve's sample (Newell normal), else null.</summary>
    internal Plane? FitPlane()
    {
        var p = SP; var n = new Vector3d(0, 0, 0); double cx = 0, cy = 0, cz = 0;
        for (int i = 0; i < p.Length; i++)
        {
            Point3d a = p[i], b = p[(i + 1) % p.Length];
            n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            cx += a.X; cy += a.Y; cz += a.Z;
        }
        if (n.Length < 1e-12) return null;
        n.Unitize();
        return new Plane(new Point3d(cx / p.Length, cy / p.Length, cz / p.Length), n);
    }
    PathD ToPath(Plane pl)
    {
        var p = SP; var r = new PathD();
        int n = IsClosed ? p.Length - 1 : p.Length;
        for (int i = 0; i < n; i++) { var v = p[i] - pl.Origin; r.Add(new PointD(v * pl.XAxis, v * pl.YAxis)); }
        return r;
    }
    static Curve[] FromPaths(PathsD paths, Plane pl) => paths.Where(p => p.Count > 2).Select(p =>
        (Curve)new PolylineCurve(p.Append(p[0]).Select(q => pl.PointAt(q.x, q.y)))).ToArray();
    static PathsD Positive(IEnumerable<Curve> cs, Plane pl)
    {
        var r = new PathsD();
        foreach (var c in cs) { var p = c.ToPath(pl); if (!Clipper.IsPositive(p)) p.Reverse(); r.Add(p); }
        return r;
    }
    static Plane RegionPlane(Curve c) => c.FitPlane() ?? Plane.WorldXY;
    /// <summary>
    /// The tolerance argument is ignored here and in the difference and intersection below. Each
    /// region is its sample projected onto the first curve's fitted plane, and each result is a
    /// closed polyline. RhinoCommon uses the tolerance and does not reduce the results to
    /// polylines.
    /// </summary>
    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
    {
        var cs = curves.ToList();
        if (cs.Count == 0 || cs.Any(c => !c.IsClosed)) return Array.Empty<Curve>();
        var pl = RegionPlane(cs[0]);
        return FromPaths(Clipper.Union(Positive(cs, pl), new PathsD(), FillRule.NonZero, 6), pl);
    }
    public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
    {
        var cs = subtractors.ToList();
        if (!curveA.IsClosed || cs.Any(c => !c.IsClosed)) return Array.Empty<Curve>();
        var pl = RegionPlane(curveA);
        return FromPaths(Clipper.Difference(Positive(new[] { curveA }, pl), Positive(cs, pl), FillRule.NonZero, 6), pl);
    }
    public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
    {
        if (!curveA.IsClosed || !curveB.IsClosed) return Array.Empty<Curve>();
        var pl = RegionPlane(curveA);
        return FromPaths(Clipper.Intersect(Positive(new[] { curveA }, pl), Positive(new[] { curveB }, pl), FillRule.NonZero, 6), pl);
    }

    /// <summary>Positive distance offsets towards tangent × plane normal (outwards for a counter-clockwise loop).</summary>
    public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
        var n = plane.ZAxis;
        if (this is ArcCurve ac && ac.RadiusIfCircular is double r && Math.Abs(Math.Abs(ac.Normal * n) - 1) < 1e-9)
        {
            double nr = r + (ac.Normal * n > 0 ? distance : -distance);
            if (nr <= 0) return Array.Empty<Curve>();
            return new Curve[] { ac.Scaled(nr / r) };
        }
        var p = ToPath(plane);
        double depth = SP.Average(q => (q - plane.Origin) * n);
        var pl = new Plane(plane.Origin + n * depth, plane.XAxis, plane.YAxis);
        if (IsClosed)
        {
            double delta = Clipper.IsPositive(p) ? distance : -distance;
            var res = Clipper.InflatePaths(new PathsD { p }, delta,
                cornerStyle == CurveOffsetCornerStyle.Round ? JoinType.Round : JoinType.Miter, EndType.Polygon, 1000, 6);
            return FromPaths(res, pl);
        }
        if (p.Count < 2) return Array.Empty<Curve>();
        var outp = new List<Point3d>();
        (PointD a, PointD b) Seg(int i)
        {
            double dx = p[i + 1].x - p[i].x, dy = p[i + 1].y - p[i].y, l = Math.Sqrt(dx * dx + dy * dy);
            double ox = dy / l * distance, oy = -dx / l * distance;
            return (new PointD(p[i].x + ox, p[i].y + oy), new PointD(p[i + 1].x + ox, p[i + 1].y + oy));
        }
        var segs = Enumerable.Range(0, p.Count - 1).Where(i => Math.Abs(p[i + 1].x - p[i].x) + Math.Abs(p[i + 1].y - p[i].y) > 1e-12).Select(Seg).ToList();
        if (segs.Count == 0) return Array.Empty<Curve>();
        outp.Add(pl.PointAt(segs[0].a.x, segs[0].a.y));
        for (int i = 0; i + 1 < segs.Count; i++)
        {
            var (a, b) = segs[i]; var (c, d) = segs[i + 1];
            double rx = b.x - a.x, ry = b.y - a.y, sx = d.x - c.x, sy = d.y - c.y, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-12 * Math.Sqrt((rx * rx + ry * ry) * (sx * sx + sy * sy))) { outp.Add(pl.PointAt(b.x, b.y)); continue; }
            double t = ((c.x - a.x) * sy - (c.y - a.y) * sx) / den;
            outp.Add(pl.PointAt(a.x + rx * t, a.y + ry * t));
        }
        outp.Add(pl.PointAt(segs[^1].b.x, segs[^1].b.y));
        return new Curve[] { new PolylineCurve(outp) };
    }
    /// <summary>Rounds the corners of a polyline with tangent arcs of the radius (clamped to half the shorter leg).</summary>
    public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
    {
        var pl = curve?.AsPolyline();
        if (pl == null || radius <= 0) return null;
        bool closed = curve.IsClosed;
        var v = closed ? pl.Take(pl.Count - 1).ToList() : pl.ToList();
        int n = v.Count;
        if (n < 3) return null;
        var cut = new (Point3d a, Point3d b, Curve arc)?[n];
        for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
        {
            Point3d pv = v[(i - 1 + n) % n], c = v[i], nx = v[(i + 1) % n];
            Vector3d din = c - pv, dout = nx - c; double lin = din.Length, lout = dout.Length;
            din.Unitize(); dout.Unitize();
            double turn = Vector3d.VectorAngle(din, dout);
            if (turn < angleTolerance || turn > Math.PI - 1e-9) continue;
            double half = (Math.PI - turn) / 2, d = radius / Math.Tan(half);
            double rr = radius;
            if (d > Math.Min(lin, lout) / 2) { d = Math.Min(lin, lout) / 2; rr = d * Math.Tan(half); }
            Point3d a = c - din * d, b = c + dout * d;
            var bis = dout - din; bis.Unitize();
            var ctr = c + bis * (rr / Math.Sin(half));
            var m = c - ctr; m.Unitize();
            cut[i] = (a, b, new ArcCurve(new Arc(a, ctr + m * rr, b)));
        }
        var segs = new List<Curve>();
        Point3d cur = closed ? (cut[0]?.b ?? v[0]) : v[0];
        for (int k = 1; k <= (closed ? n : n - 1); k++)
        {
            int i = k % n;
            var cc = cut[i];
            Point3d to = cc?.a ?? v[i];
            if (cur.DistanceTo(to) > 1e-12) segs.Add(new LineCurve(cur, to));
            if (cc != null) { segs.Add(cc.Value.arc); cur = cc.Value.b; } else cur = v[i];
        }
        return segs.Count == 1 ? segs[0] : new PolyCurve(segs);
    }

    public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
    {
        if (pointCount < 2 || degree < 1 || pointCount < degree + 1) return null;
        int m = Math.Max(4 * pointCount, 64);
        var (t, s) = LengthTable();
        var q = new Point3d[m + 1]; var u = new double[m + 1];
        for (int i = 0; i <= m; i++) { u[i] = (double)i / m; q[i] = PointAt(ParamAtLength(t, s, s[^1] * u[i])); }
        var nc = NurbsCurve.Fit(q, u, pointCount, degree);
        if (nc != null && preserveTangents && pointCount > 3)
        {
            Vector3d t0 = TangentAt(Domain.T0), t1 = TangentAt(Domain.T1);
            nc.P[1] = nc.P[0] + t0 * ((nc.P[1] - nc.P[0]) * t0);
            nc.P[^2] = nc.P[^1] + t1 * ((nc.P[^2] - nc.P[^1]) * t1);
        }
        return nc;
    }

    /// <summary>Laplacian smoothing of the control points, each kept within distanceTolerance of where it was.</summary>
    public Curve Fair(double distanceTolerance, double angleTolerance, int clampStart, int clampEnd, int iterations)
    {
        var nc = ToNurbsCurve();
        var orig = (Point3d[])nc.P.Clone();
        int n = nc.P.Length, a = Math.Max(1, clampStart + 1), b = n - 1 - Math.Max(1, clampEnd + 1);
        if (nc.IsClosed) { a = 1; b = n - 2; }
        for (int it = 0; it < iterations; it++)
            for (int i = a; i <= b; i++)
            {
                var mid = nc.P[i - 1] + (nc.P[i + 1] - nc.P[i - 1]) * 0.5;
                var np = nc.P[i] + (mid - nc.P[i]) * 0.5;
                var dv = np - orig[i];
                if (dv.Length > distanceTolerance) np = orig[i] + dv * (distanceTolerance / dv.Length);
                nc.P[i] = np;
            }
        nc.Changed();
        return nc;
    }

    /// <summary>A line, circle or arc when the curve is one within tolerance; a polyline without its collinear vertices; else null.</summary>
    public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
    {
        if (IsLinear(distanceTolerance)) return new LineCurve(PointAtStart, PointAtEnd);
        if (TryGetCircle(out var c, distanceTolerance)) return new ArcCurve(c);
        if (TryGetArc(out var a, distanceTolerance)) return new ArcCurve(a);
        var pl = AsPolyline();
        if (pl == null) return null;
        var r = new List<Point3d> { pl[0] };
        for (int i = 1; i < pl.Count - 1; i++)
            if (SegPt(r[^1], pl[i + 1], pl[i], out _) > distanceTolerance) r.Add(pl[i]);
        r.Add(pl[^1]);
        return r.Count < pl.Count ? new PolylineCurve(r) : null;
    }

    /// <summary>Bezier from the end of curveA to the start of curveB matching position, tangents or curvature.</summary>
    public static Curve CreateBlendCurve(Curve curveA, Curve curveB, BlendContinuity continuity)
    {
        Point3d p0 = curveA.PointAtEnd, p1 = curveB.PointAtStart;
        double d = p0.DistanceTo(p1);
        if (d < 1e-12) return null;
        if (continuity == BlendContinuity.Position) return new LineCurve(p0, p1);
        Vector3d t0 = curveA.TangentAt(curveA.Domain.T1), t1 = curveB.TangentAt(curveB.Domain.T0);
        if (continuity == BlendContinuity.Tangency)
            return NurbsCurve.ControlPointCurve(new[] { p0, p0 + t0 * (d / 3), p1 - t1 * (d / 3), p1 }, 3);
        double h = d / 5, c = 5 * h * h / 4;
        Vector3d k0 = curveA.CurvatureAt(curveA.Domain.T1), k1 = curveB.CurvatureAt(curveB.Domain.T0);
        return NurbsCurve.ControlPointCurve(new[] { p0, p0 + t0 * h, p0 + t0 * (2 * h) + k0 * c, p1 - t1 * (2 * h) + k1 * c, p1 - t1 * h, p1 }, 5);
    }

    /// <summary>Curves between curve0 and curve1 blending matched control points (both rebuilt alike when they differ).</summary>
    public static Curve[] CreateTweenCurves(Curve curve0, Curve curve1, int numCurves, double tolerance)
    {
        if (numCurves < 1) return Array.Empty<Curve>();
        NurbsCurve a = curve0.ToNurbsCurve(), b = curve1.ToNurbsCurve();
        if (a.Deg != b.Deg || a.P.Length != b.P.Length || a.W.Any(w => w != 1) || b.W.Any(w => w != 1))
        {
            int cnt = Math.Clamp(Math.Max(a.P.Length, b.P.Length), 10, 100);
            a = curve0.Rebuild(cnt, 3, false); b = curve1.Rebuild(cnt, 3, false);
            if (a == null || b == null) return Array.Empty<Curve>();
        }
        var res = new Curve[numCurves];
        for (int k = 1; k <= numCurves; k++)
        {
            double f = (double)k / (numCurves + 1);
            var p = a.P.Select((q, i) => q + (b.P[i] - q) * f).ToArray();
            var kn = a.K.Select((x, i) => x + (b.K[i] - x) * f).ToArray();
            res[k - 1] = new NurbsCurve(a.Deg, p, null, kn);
        }
        return res;
    }
    /// <summary>
    /// The angleToleranceRadians argument is ignored. The result is the single tween curve at f =
    /// 1/2.
    /// </summary>
    public static Curve CreateMeanCurve(Curve curveA, Curve curveB, double angleToleranceRadians)
        => CreateTweenCurves(curveA, curveB, 1, 0).FirstOrDefault();

    public static Curve ProjectToPlane(Curve curve, Plane plane)
    {
        Vector3d n = plane.ZAxis; n.Unitize(); double on = (Vector3d)plane.Origin * n;
        var x = Geometry.Transform.Identity;
        x.M00 = 1 - n.X * n.X; x.M01 = -n.X * n.Y; x.M02 = -n.X * n.Z; x.M03 = on * n.X;
        x.M10 = -n.Y * n.X; x.M11 = 1 - n.Y * n.Y; x.M12 = -n.Y * n.Z; x.M13 = on * n.Y;
        x.M20 = -n.Z * n.X; x.M21 = -n.Z * n.Y; x.M22 = 1 - n.Z * n.Z; x.M23 = on * n.Z;
        var c = curve.DuplicateCurve();
        c.Transform(x);
        return c;
    }
}
