/*
 * Registers two sampling verbs. Each returns parallel lists of points, planes and vectors plus a
 * count, so entries at the same index describe one sample. curve_frames divides a curve by count
 * and keeps only the parameters where a perpendicular frame exists. surface_divide samples a
 * uniform grid across both surface domains.
 */
using Rhino.Geometry;
using Veldetix.Core;

namespace Veldetix.Dsl;

/// <summary>Distribute: points/planes on curves and surfaces.
///     Every generated point carries its frame.</summary>
public static class DistributeVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("curve_frames", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            int n = Args.Int(a, "count");
            double[] ts = crv.DivideByCount(n, true)
                ?? throw new DslException("ENGINE", "curve_frames: divisione fallita");
            var planes = new List<object?>();
            var points = new List<object?>();
            var tangents = new List<object?>();
            foreach (double t in ts)
            {
                // A skipped parameter drops its entry from all three lists, so the lists stay
                // aligned. The count can therefore be smaller than ts.Length.
                if (!crv.PerpendicularFrameAt(t, out Plane f)) continue;
                planes.Add(GeoHelp.PlaneDict(f));
                points.Add(GeoHelp.Arr(crv.PointAt(t)));
                tangents.Add(GeoHelp.Arr(crv.TangentAt(t)));
            }
            return GeoHelp.Dict(("planes", planes), ("points", points),
                                ("tangents", tangents), ("count", (double)planes.Count));
        });

        v.Register("surface_divide", (a, c) =>
        {
            Surface srf = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            int nu = Args.Int(a, "u_count"), nv = Args.Int(a, "v_count");
            if (nu < 1 || nv < 1) throw new DslException("ARG_INVALID", "surface_divide: u_count/v_count >= 1");
            Interval du = srf.Domain(0), dv = srf.Domain(1);
            var points = new List<object?>();
            var planes = new List<object?>();
            var normals = new List<object?>();
            // The v loop is the outer one, so the sample at (i, j) sits at index j * nu + i.
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    // With more than one sample, the samples span the whole domain including both
                    // ends. For example, nu = 3 on [0,1] gives 0, 0.5 and 1, while nu = 1 takes
                    // the domain midpoint.
                    double u = nu > 1 ? du.ParameterAt(i / (double)(nu - 1)) : du.Mid;
                    double v = nv > 1 ? dv.ParameterAt(j / (double)(nv - 1)) : dv.Mid;
                    Point3d pt = srf.PointAt(u, v);
                    Vector3d n = srf.NormalAt(u, v);
                    points.Add(GeoHelp.Arr(pt));
                    normals.Add(GeoHelp.Arr(n));
                    // The plane's Z axis is the surface normal. Its X axis is chosen by the Plane
                    // constructor, not aligned with the u direction.
                    planes.Add(GeoHelp.PlaneDict(new Plane(pt, n)));
                }
            return GeoHelp.Dict(("points", points), ("planes", planes),
                                ("normals", normals), ("count", (double)points.Count));
        });
    }
}
