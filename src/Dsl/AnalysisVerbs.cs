/*
 * Registers the geometry analysis verbs with a DslVocabulary. Each handler reads named arguments
 * through Args, coerces its input through GeoHelp, queries RhinoCommon, and returns a keyed result
 * built with GeoHelp.Dict or a dictionary. Counts are cast to double before they are returned.
 * Failures surface as DslException with an ENGINE or ARG_INVALID code. Of these verbs, only
 * brep_naked_edges writes geometry into GeometryStore.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Veldetix.Core;
using Veldetix.Dsl;
using Veldetix.Engine;
using TextDot = Rhino.Geometry.TextDot;

namespace Veldetix.Dsl;

/// <summary>Analisi: curvatura, naked edges, validità, mesh check, mass, deviazioni,
/// draft angle, angoli.</summary>
public static class AnalysisVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("curve_curvature", (a, c) =>
        {
            var crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // With normalized set, t is a fraction of the curve domain mapped to a real parameter,
            // so 0.5 on a domain of 0 to 10 becomes 5.
            double t = Args.Num(a, "t"); if (Args.BoolOr(a, "normalized", false)) t = crv.Domain.ParameterAt(t);
            Vector3d k = crv.CurvatureAt(t);
            // Radius is the reciprocal of the curvature magnitude, so a magnitude of 0.25 gives 4;
            // below 1e-12 the curve is treated as straight and the radius is positive infinity.
            return GeoHelp.Dict(("point", GeoHelp.Arr(crv.PointAt(t))), ("curvature", GeoHelp.Arr(k)),
                ("magnitude", k.Length), ("radius", k.Length > 1e-12 ? 1.0 / k.Length : double.PositiveInfinity));
        });

        v.Register("surface_curvature", (a, c) =>
        {
            var srf = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            double u = Args.Num(a, "u"), vv = Args.Num(a, "v");
            // Each direction is mapped through its own domain, so u and v can use different real
            // ranges.
            if (Args.BoolOr(a, "normalized", false)) { u = srf.Domain(0).ParameterAt(u); vv = srf.Domain(1).ParameterAt(vv); }
            // A null curvature result becomes an ENGINE error instead of a null entry.
            var sc = srf.CurvatureAt(u, vv) ?? throw new DslException("ENGINE", "surface_curvature: calcolo fallito");
            return GeoHelp.Dict(("point", GeoHelp.Arr(sc.Point)), ("normal", GeoHelp.Arr(sc.Normal)),
                ("gaussian", sc.Gaussian), ("mean", sc.Mean), ("kappa1", sc.Kappa(0)), ("kappa2", sc.Kappa(1)));
        });

        v.Register("brep_naked_edges", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            // A null result is replaced by an empty array, so the count is 0 and closed is true;
            // closed here only means no naked edges were found.
            var curves = b.DuplicateNakedEdgeCurves(true, true) ?? System.Array.Empty<Curve>();
            // Each edge curve is stored and only its store id is returned, not the geometry
            // itself.
            var ids = curves.Select(e => (object)GeometryStore.Put(e)).ToList();
            return GeoHelp.Dict(("edges", ids), ("count", (double)ids.Count), ("closed", ids.Count == 0));
        });

        v.Register("brep_check", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            return GeoHelp.Dict(("valid", b.IsValid), ("solid", b.IsSolid), ("manifold", b.IsManifold),
                ("face_count", (double)b.Faces.Count), ("edge_count", (double)b.Edges.Count));
        });

        v.Register("mesh_check", (a, c) =>
        {
            var m = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            // The out values for orientation and boundary are reported even when the mesh is not
            // manifold.
            bool manifold = m.IsManifold(true, out bool oriented, out bool hasBoundary);
            // A null result counts as zero naked edge loops in the returned dictionary.
            Polyline[]? naked = m.GetNakedEdges();
            return GeoHelp.Dict(("valid", m.IsValid), ("closed", m.IsClosed), ("manifold", manifold),
                ("oriented", oriented), ("has_boundary", hasBoundary),
                ("naked_edge_loops", (double)(naked?.Length ?? 0)),
                ("vertex_count", (double)m.Vertices.Count), ("face_count", (double)m.Faces.Count));
        });

        v.Register("mass_properties", (a, c) =>
        {
            var g = Args.Geom(a, "geom");
            var props = new Dictionary<string, object?>();
            // A curve gets area properties only; a mesh uses its own overloads; any other input is
            // coerced to a Brep.
            var am = g is Curve crv ? AreaMassProperties.Compute(crv)
                : g is Mesh m ? AreaMassProperties.Compute(m) : AreaMassProperties.Compute(GeoHelp.AsBrep(g));
            // A null computation leaves out its keys instead of failing, so the result may hold
            // area, volume or both.
            if (am is not null) { props["area"] = am.Area; props["area_centroid"] = GeoHelp.Arr(am.Centroid); }
            if (g is not Curve)
            {
                var vm = g is Mesh mm ? VolumeMassProperties.Compute(mm) : VolumeMassProperties.Compute(GeoHelp.AsBrep(g));
                if (vm is not null) { props["volume"] = vm.Volume; props["volume_centroid"] = GeoHelp.Arr(vm.Centroid); }
            }
            // The verb fails only when neither area nor volume could be computed.
            if (props.Count == 0) throw new DslException("ENGINE", "mass_properties: calcolo fallito");
            return props;
        });

        v.Register("point_deviation", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            var g = Args.Geom(a, "geom");
            // The distance function is chosen once by geometry type; on the Brep path the coercion
            // runs inside the lambda, so it repeats for every point.
            Func<Point3d, double> dist = g is Curve crv ? p => { crv.ClosestPoint(p, out double t); return p.DistanceTo(crv.PointAt(t)); }
                : g is Mesh mm ? p => p.DistanceTo(mm.ClosestPoint(p))
                : (Func<Point3d, double>)(p => p.DistanceTo(GeoHelp.AsBrep(g).ClosestPoint(p)));
            var d = pts.Select(dist).ToList();
            // This check is needed because Max, Min and Average throw on an empty sequence.
            if (d.Count == 0) throw new DslException("ARG_INVALID", "point_deviation: nessun punto");
            return GeoHelp.Dict(("distances", d.Select(x => (object?)x).ToList()), ("max", d.Max()),
                ("min", d.Min()), ("avg", d.Average()), ("count", (double)d.Count));
        });

        v.Register("surface_draft_angle", (a, c) =>
        {
            var srf = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            double u = Args.Num(a, "u"), vv = Args.Num(a, "v");
            if (Args.BoolOr(a, "normalized", false)) { u = srf.Domain(0).ParameterAt(u); vv = srf.Domain(1).ParameterAt(vv); }
            // Both vectors are unitized, so their dot product is the cosine of the angle between
            // them.
            var n = srf.NormalAt(u, vv); n.Unitize();
            var pull = Args.Vec3(a, "pull"); pull.Unitize();
            // The dot product is clamped to [-1, 1] so rounding cannot make Acos return NaN. Draft
            // is 90 minus that angle: a normal perpendicular to the pull gives 0, and a normal
            // along it gives 90.
            double angle = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, n * pull))) * 180.0 / System.Math.PI;
            return GeoHelp.Dict(("draft_deg", 90.0 - angle), ("normal_pull_angle_deg", angle));
        });

        v.Register("measure_angle", (a, c) =>
        {
            // Point b is the vertex of the angle, so a=(1,0,0), b=(0,0,0), c=(0,1,0) gives π/2
            // radians, or 90 degrees.
            var origin = Args.Pt3(a, "b");
            var va = Args.Pt3(a, "a") - origin;
            var vb = Args.Pt3(a, "c") - origin;
            double rad = Vector3d.VectorAngle(va, vb);
            return GeoHelp.Dict(("radians", rad), ("degrees", rad * 180.0 / System.Math.PI));
        });
    }
}
