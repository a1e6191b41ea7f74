// Stand-in for RhinoCommon (a CAD system's SDK; not served): curve intersections. Crossings are found between the
// curves' polyline samples and refined by Newton steps on the exact evaluators; overlaps report their end points.
namespace Rhino.Geometry.Intersect;

public class IntersectionEvent
{
    public Point3d PointA { get; internal set; }
    public Point3d PointB { get; internal set; }
    /// <summary>
    /// ParameterA, ParameterB and IsOverlap are internal in this stub; RhinoCommon exposes them as
    /// public properties of IntersectionEvent.
    /// </summary>
    internal double ParameterA { get; set; }
    internal double ParameterB { get; set; }
    internal bool IsOverlap { get; set; }
}

public partial class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
{
    internal readonly List<IntersectionEvent> Events = new();
    /// <summary>Rhino's result holds native memory; here it lets go of its events.</summary>
    public void Dispose() => Events.Clear();
    public int Count => Events.Count;
    public IntersectionEvent this[int index] => Events[index];
    public IEnumerator<IntersectionEvent> GetEnumerator() => Events.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    internal void Add(Curve a, double ta, Curve b, double tb, double tol, bool overlap = false)
    {
        Point3d pa = a.PointAt(ta), pb = b.PointAt(tb);
        if (Events.Any(e => e.PointA.DistanceTo(pa) <= Math.Max(tol, 1e-9))) return;
        Events.Add(new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = ta, ParameterB = tb, IsOverlap = overlap });
    }
}

public static partial class Intersection
{
    /// <summary>
    /// overlapTolerance is ignored in this stub; RhinoCommon uses it to decide when coinciding
    /// parts of the curves count as an overlap.
    /// </summary>
    public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        => Pairs(curveA, curveB, tolerance, false);

    public static CurveIntersections CurveSelf(Curve curve, double tolerance) => Pairs(curve, curve, tolerance, true);

    public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
    {
        var r = new CurveIntersections();
        var t = curve.ST; var p = curve.SP; var n = plane.ZAxis; n.Unitize();
        double D(double x) => (curve.PointAt(x) - plane.Origin) * n;
        for (int i = 0; i < p.Length; i++)
        {
            double di = (p[i] - plane.Origin) * n;
            if (Math.Abs(di) <= tolerance) { r.Add(curve, t[i], curve, t[i], tolerance); continue; }
            if (i + 1 == p.Length) break;
            double dj = (p[i + 1] - plane.Origin) * n;
            if (di * dj >= 0 || Math.Abs(dj) <= tolerance) continue;
            double a = t[i], b = t[i + 1], fa = di;
            for (int k = 0; k < 100 && b - a > 1e-15 * (1 + Math.Abs(a)); k++)
            {
                double m = (a + b) / 2, fm = D(m);
                if (fa * fm <= 0) b = m; else { a = m; fa = fm; }
            }
            r.Add(curve, (a + b) / 2, curve, (a + b) / 2, tolerance);
        }
        return r;
    }

    static CurveIntersections Pairs(Curve A, Curve B, double tol, bool self)
    {
        var r = new CurveIntersections();
        Point3d[] pa = A.SP, pb = B.SP; double[] ta = A.ST, tb = B.ST;
        bool closed = self && A.IsClosed;
        tol = Math.Max(tol, 1e-12);
        for (int i = 0; i + 1 < pa.Length; i++)
            for (int j = self ? i + 2 : 0; j + 1 < pb.Length; j++)
            {
                if (closed && i == 0 && j == pb.Length - 2) continue;
                Point3d a0 = pa[i], a1 = pa[i + 1], b0 = pb[j], b1 = pb[j + 1];
                if (Math.Min(a0.X, a1.X) > Math.Max(b0.X, b1.X) + tol || Math.Min(b0.X, b1.X) > Math.Max(a0.X, a1.X) + tol ||
                    Math.Min(a0.Y, a1.Y) > Math.Max(b0.Y, b1.Y) + tol || Math.Min(b0.Y, b1.Y) > Math.Max(a0.Y, a1.Y) + tol ||
                    Math.Min(a0.Z, a1.Z) > Math.Max(b0.Z, b1.Z) + tol || Math.Min(b0.Z, b1.Z) > Math.Max(a0.Z, a1.Z) + tol) continue;
                var (s, u, d) = Curve.SegSeg(a0, a1, b0, b1);
                if (d > tol) continue;
                Vector3d da = a1 - a0, db = b1 - b0;
                if (Vector3d.CrossProduct(da, db).Length <= 1e-9 * da.Length * db.Length)
                {
                    // overlap: the end points of either segment lying on the other
                    foreach (var (x, y) in new[] { (0.0, -1.0), (1.0, -1.0), (-1.0, 0.0), (-1.0, 1.0) })
                    {
                        double fs = x, fu = y;
                        if (x < 0) { if (Curve.SegPt(a0, a1, y == 0 ? b0 : b1, out fs) > tol) continue; }
                        else if (Curve.SegPt(b0, b1, x == 0 ? a0 : a1, out fu) > tol) continue;
                        // Each overlap becomes separate events at its end points here; RhinoCommon
                        // reports an overlap as one event that carries its parameter ranges on
                        // both curves.
                        r.Add(A, ta[i] + (ta[i + 1] - ta[i]) * fs, B, tb[j] + (tb[j + 1] - tb[j]) * fu, tol, true);
                    }
                    continue;
                }
                double x0 = ta[i] + (ta[i + 1] - ta[i]) * s, y0 = tb[j] + (tb[j + 1] - tb[j]) * u;
                (x0, y0) = Newton(A, B, x0, y0, ta[Math.Max(0, i - 1)], ta[Math.Min(ta.Length - 1, i + 2)],
                    tb[Math.Max(0, j - 1)], tb[Math.Min(tb.Length - 1, j + 2)]);
                if (A.PointAt(x0).DistanceTo(B.PointAt(y0)) <= tol) r.Add(A, x0, B, y0, tol);
            }
        if (self) r.Events.RemoveAll(e => Math.Abs(e.ParameterA - e.ParameterB) < 1e-9);
        return r;
    }

    /// <summary>Least-squares Newton steps on A(x) - B(y) = 0 inside the given windows.</summary>
    static (double, double) Newton(Curve A, Curve B, double x, double y, double xa, double xb, double ya, double yb)
    {
        for (int k = 0; k < 20; k++)
        {
            var f = A.PointAt(x) - B.PointAt(y);
            if (f.Length < 1e-15) break;
            double hx = 1e-7 * (xb - xa), hy = 1e-7 * (yb - ya);
            var a = (A.PointAt(x + hx) - A.PointAt(x - hx)) / (2 * hx);
            var b = (B.PointAt(y - hy) - B.PointAt(y + hy)) / (2 * hy);
            double aa = a * a, ab = a * b, bb = b * b, det = aa * bb - ab * ab;
            if (Math.Abs(det) < 1e-30) break;
            double fa = -(a * f), fb = -(b * f);
            double dx = (fa * bb - fb * ab) / det, dy = (aa * fb - ab * fa) / det;
            x = Math.Clamp(x + dx, xa, xb); y = Math.Clamp(y + dy, ya, yb);
            if (Math.Abs(dx) < 1e-15 && Math.Abs(dy) < 1e-15) break;
        }
        return (x, y);
    }
}
