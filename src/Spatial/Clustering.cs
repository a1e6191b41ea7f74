using Rhino.Geometry;

namespace Veldetix.Spatial;

/// <summary>Raggruppamenti 2D: coppie di curve adiacenti entro una soglia e
/// cluster di punti per prossimità (single-linkage).</summary>
public static class Clustering
{
    /// <summary>Coppie (i, j), i &lt; j, le cui curve distano al più `threshold`.</summary>
    public static List<(int, int)> AdjacencyPairs(IReadOnlyList<Curve> curves, double threshold)
    {
        var res = new List<(int, int)>();
        // Every pair is compared, so n curves cost n(n-1)/2 distance calls. The threshold is
        // inclusive.
        for (int i = 0; i < curves.Count; i++)
            for (int j = i + 1; j < curves.Count; j++)
                if (Predicates.MinDistance(curves[i], curves[j]) <= threshold) res.Add((i, j));
        return res;
    }

    /// <summary>Al più `maxClusters` gruppi di indici: si fondono via via i due
    /// gruppi più vicini (distanza minima tra i loro punti).</summary>
    public static List<List<int>> ByProximity(IReadOnlyList<Point3d> points, int maxClusters)
    {
        var groups = Enumerable.Range(0, points.Count).Select(i => new List<int> { i }).ToList();
        // A maxClusters below 1 acts as 1. With no points the empty list is returned.
        int target = Math.Max(1, maxClusters);
        while (groups.Count > target)
        {
            int ba = 0, bb = 1; double bd = double.MaxValue;
            for (int a = 0; a < groups.Count; a++)
                for (int b = a + 1; b < groups.Count; b++)
                {
                    double d = groups[a].Min(i => groups[b].Min(j => points[i].DistanceTo(points[j])));
                    // Strict < keeps the first closest pair in scan order on ties.
                    if (d < bd) { bd = d; ba = a; bb = b; }
                }
            groups[ba].AddRange(groups[bb]);
            // Because bb > ba, removing bb leaves ba's index valid. Example: x = 0, 1, 10 with
            // maxClusters 2 gives [[0,1],[2]].
            groups.RemoveAt(bb);
        }
        foreach (var g in groups) g.Sort();
        return groups;
    }
}
