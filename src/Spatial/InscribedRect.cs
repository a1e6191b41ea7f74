using Rhino.Geometry;

namespace Veldetix.Spatial;

/// <summary>Rettangolo assiale più grande inscrivibile nel dominio chiuso interno di
/// <paramref name="target"/> (raster di cardinalità <paramref name="grid"/>²).
/// <para/>
/// Algoritmo: masking (target interno, escluse le <paramref name="exclude"/>
/// interne) + istogramma rettangolare per riga.
/// <para/>
/// <paramref name="offset"/> ≥ 0 riduce il rettangolo di una fascia per lato.
/// <para/>
/// <paramref name="clearance"/> (≥ 0, default 0): oltre ad essere dentro il target e
/// non dentro le <paramref name="exclude"/>, il centro di ogni cella deve distare almeno
/// <paramref name="clearance"/> dal bordo del target e da ogni bordo delle exclude.
/// clearance=0 disattiva il controllo.
/// </summary>
public static class InscribedRect
{
    public sealed record Result(
        double X, double Y,
        double Width, double Height,
        double CenterX, double CenterY,
        double Area,
        double Angle);

    public static Result? Find(Curve target, IReadOnlyList<Curve> exclude, int grid, double offset,
                               double clearance = 0.0)
    {
        // A grid below 4 is silently raised to 4, so the raster is never coarser than 4×4.
        if (grid < 4) grid = 4;
        if (offset < 0) throw new ArgumentException("offset deve essere >= 0");

        BoundingBox bb = target.GetBoundingBox(true);
        double minX = bb.Min.X, minY = bb.Min.Y;
        double cellW = (bb.Max.X - bb.Min.X) / grid;
        double cellH = (bb.Max.Y - bb.Min.Y) / grid;
        // A target flat in X or Y gives zero-size cells, so no rectangle can exist and null is
        // returned.
        if (cellW <= 0 || cellH <= 0) return null;

        // masking: cella [g×grid] è "valida" se il suo centro giace dentro `target` chiuso
        // e NON dentro nessun `exclude` chiuso E (se clearance>0) dista almeno `clearance`
        // dal bordo di target e da ciascun bordo exclude.
        bool[,] valid = new bool[grid, grid];
        for (int gy = 0; gy < grid; gy++)
        {
            for (int gx = 0; gx < grid; gx++)
            {
                var p = new Point3d(minX + (gx + 0.5) * cellW, minY + (gy + 0.5) * cellH, 0);
                if (!Predicates.PointInClosedCurve(target, p)) continue;
                // clearance dal bordo del target prima di ciclare gli exclude.
                if (clearance > 0 && DistTo(target, p) < clearance) continue;
                bool inside = false;
                foreach (var c in exclude)
                {
                    if (Predicates.PointInClosedCurve(c, p)) { inside = true; break; }
                    if (clearance > 0 && DistTo(c, p) < clearance) { inside = true; break; }
                }
                if (inside) continue;
                valid[gy, gx] = true;
            }
        }

        // largest all-valid axis-aligned rectangle (counts of cells): istogramma per riga
        // su indici [gy][gx] → rettangolo in [bottom..top] × [left..right] (compresi).
        int[] hist = new int[grid];
        int best = 0, bestBottom = 0, bestTop = 0, bestLeft = 0, bestRight = 0;
        for (int gy = 0; gy < grid; gy++)
        {
            // hist[gx] counts consecutive valid cells in column gx ending at row gy; one invalid
            // cell resets it to 0.
            for (int gx = 0; gx < grid; gx++) hist[gx] = valid[gy, gx] ? hist[gx] + 1 : 0;
            var stack = new Stack<int>();
            for (int i = 0; i <= grid; i++)
            {
                // The extra step past the last column uses height 0, which pops every remaining
                // bar so each one is measured.
                int cur = i == grid ? 0 : hist[i];
                while (stack.Count > 0 && hist[stack.Peek()] > cur)
                {
                    int top = stack.Pop();
                    // With an empty stack the bar reaches back to column 0; otherwise it ends just
                    // after the previous lower bar.
                    int width = stack.Count == 0 ? i : i - stack.Peek() - 1;
                    int area = hist[top] * width;
                    // On equal areas the first rectangle found is kept.
                    if (area > best)
                    {
                        best = area;
                        bestTop = gy;
                        // Height 3 ending at row 5 gives rows 3..5.
                        bestBottom = gy - hist[top] + 1;
                        bestLeft = stack.Count == 0 ? 0 : stack.Peek() + 1;
                        bestRight = i - 1;
                    }
                }
                stack.Push(i);
            }
        }
        if (best == 0) return null;

        // With bestLeft 2, bestRight 4 and cellW 1.5, the span is minX+3 to minX+7.5, before the
        // offset shrinks each side.
        double x0 = minX + bestLeft * cellW + offset;
        double y0 = minY + bestBottom * cellH + offset;
        double x1 = minX + (bestRight + 1) * cellW - offset;
        double y1 = minY + (bestTop + 1) * cellH - offset;
        double w = x1 - x0, h = y1 - y0;
        // An offset of at least half the width or height leaves nothing, so null is returned.
        if (w <= 0 || h <= 0) return null;
        return new Result(x0, y0, w, h, (x0 + x1) / 2, (y0 + y1) / 2, w * h, Angle: 0);
    }

    private static double DistTo(Curve c, Point3d p)
    {
        // If no closest point is found the distance counts as infinite, so clearance never rejects
        // the cell for that curve.
        if (!c.ClosestPoint(p, out double t)) return double.MaxValue;
        return p.DistanceTo(c.PointAt(t));
    }
}
