using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Veldetix.Spatial;

/// <summary>Predicati spaziali deterministici per le relazioni 2D tra curve:
/// contenimento, appartenenza, intersezione, distanza e campionamento.</summary>
public static class Predicates
{
    public const double DefaultTol = 1e-6;

    /// <summary>Determina se un point è interno a una polilinea chiusa.</summary>
    public static bool PointInClosedCurve(Curve c, Point3d p, double tol = DefaultTol)
        => c.Contains(p, Plane.WorldXY, tol) == PointContainment.Inside;

    /// <summary>
    /// Points on the curve report Coincident, not Inside, so in both overloads boundary points
    /// return false.
    /// </summary>
    public static bool PointInClosedCurve(Curve c, Point3d p, Plane plane, double tol = DefaultTol)
        => c.Contains(p, plane, tol) == PointContainment.Inside;

    /// <summary>true se il point giace sulla curva entro `tol`.</summary>
    public static bool PointOnCurve(Curve c, Point3d p, double tol = DefaultTol)
    {
        // A failed projection counts as not on the curve.
        if (!c.ClosestPoint(p, out double t)) return false;
        return p.DistanceTo(c.PointAt(t)) <= tol;
    }

    /// <summary>Intersezioni curva–curva con tolleranza.</summary>
    public static CurveIntersections Intersect(Curve a, Curve b, double tol = DefaultTol)
        => Intersection.CurveCurve(a, b, tol, tol);

    public static bool Intersects(Curve a, Curve b, double tol = DefaultTol)
    {
        using var xs = Intersect(a, b, tol);
        // A null result compares as false.
        return xs?.Count > 0;
    }

    public static double MinDistance(Curve a, Curve b)
    {
        if (a.ClosestPoints(b, out Point3d pa, out Point3d pb)) return pa.DistanceTo(pb);
        // fallback campionamento
        double best = double.MaxValue;
        // The fallback projects 65 samples of a onto b, so the result is approximate. If no
        // projection succeeds it stays double.MaxValue.
        foreach (var p in Discretize(a, 64))
            if (b.ClosestPoint(p, out double tb))
                best = Math.Min(best, p.DistanceTo(b.PointAt(tb)));
        return best;
    }

    /// <summary>Campiona la curva dividendola in `count` segmenti, estremi compresi;
    /// se la divisione fallisce restituisce i soli punti iniziale e finale.</summary>
    public static Point3d[] Discretize(Curve c, int count)
    {
        // A count below 1 is raised to 1.
        if (count < 1) count = 1;
        double[]? ts = c.DivideByCount(count, includeEnds: true);
        // On a closed curve the two fallback points coincide.
        if (ts is null || ts.Length == 0) return new[] { c.PointAtStart, c.PointAtEnd };
        var pts = new Point3d[ts.Length];
        for (int i = 0; i < ts.Length; i++) pts[i] = c.PointAt(ts[i]);
        return pts;
    }

    /// <summary>Vertici della polilinea. Se la curva non è una polilinea,
    /// viene discretizzata in 64 segmenti.</summary>
    public static Point3d[] Vertices(Curve c)
    {
        if (c.TryGetPolyline(out Polyline pl)) return pl.ToArray();
        return Discretize(c, 64);
    }
}
