/*
 * Maps geometry to a short type label.
 */
using Rhino.Geometry;

namespace Veldetix.Perception;

public static class Geo
{
    /// <summary>Mnemonica canonica per la tag 'type' nel payload get_scene.</summary>
    public static string TypeName(GeometryBase geo)
    {
        switch (geo)
        {
            // Circle is tested before Arc and Line, so a full circle is labelled "Circle" rather
            // than "Arc".
            case Curve c:
                if (c.TryGetCircle(out _)) return "Circle";
                if (c.IsLinear()) return "Line";
                if (c.TryGetArc(out _)) return "Arc";
                if (c.IsPolyline()) return "Polyline";
                return "Curve";
            case Brep _: return "Brep";
            case Extrusion _: return "Extrusion";
            case Surface _: return "Surface";
            case SubD _: return "SubD";
            case Mesh _: return "Mesh";
            case PointCloud _: return "PointCloud";
            case Point _: return "Point";
            // Unknown geometry falls back to its runtime class name.
            default: return geo.GetType().Name;
        }
    }
}
