using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Veldetix.Spatial;

/// <summary>Rilevamento delle intersezioni tra la curva `target` e una
/// lista di curve candidate, con la tolleranza default del modulo (1e-6).
/// Restituisce gli indici che intersecano.</summary>
public static class Overlaps
{
    public sealed record Hit(int Index, int Count);

    public static (bool ok, List<Hit> hits) CheckEdges(Curve target, IReadOnlyList<Curve> others, double tol = Predicates.DefaultTol)
    {
        var hits = new List<Hit>();
        for (int i = 0; i < others.Count; i++)
        {
            CurveIntersections xs = Predicates.Intersect(target, others[i], tol);
            // A null result counts as no intersection; Count records the number of intersection
            // events.
            if (xs is not null && xs.Count > 0) hits.Add(new Hit(i, xs.Count));
        }
        // ok is true only when no candidate intersects.
        return (hits.Count == 0, hits);
    }

    /// <summary>
    /// Only indices are reported here, with no counts.
    /// </summary>
    public static List<int> IntersectingWith(Curve target, IReadOnlyList<Curve> candidates, double tol = Predicates.DefaultTol)
    {
        var res = new List<int>();
        for (int i = 0; i < candidates.Count; i++)
            if (Predicates.Intersects(target, candidates[i], tol)) res.Add(i);
        return res;
    }
}
