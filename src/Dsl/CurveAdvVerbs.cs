/*
 * Registers the advanced curve verbs. Each one coerces its inputs with GeoHelp.AsCurve, makes one
 * RhinoCommon curve call, and wraps the result with GeoHelp.One or GeoHelp.Many. A null or empty
 * result becomes an ENGINE DslException. Wherever an angle tolerance is passed it is one degree in
 * radians, and the length tolerance is GeoHelp.Tol unless curve_fair receives one.
 */
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Dsl;
using Veldetix.Engine;

namespace Veldetix.Dsl;

/// <summary>Curve avanzate: blend, tween, mean, rebuild, fair, simplify, project.</summary>
public static class CurveAdvVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("curve_blend", (a, c) =>
        {
            var c0 = GeoHelp.AsCurve(Args.Geom(a, "a")); var c1 = GeoHelp.AsCurve(Args.Geom(a, "b"));
            // The value is lowercased, and a missing or unrecognized value falls back to tangency.
            var cont = (Args.StrOpt(a, "continuity") ?? "tangency").ToLowerInvariant();
            var bc = cont == "position" ? BlendContinuity.Position : cont == "curvature" ? BlendContinuity.Curvature
                : BlendContinuity.Tangency;
            return GeoHelp.One(Curve.CreateBlendCurve(c0, c1, bc) ?? throw new DslException("ENGINE", "curve_blend: blend fallito"));
        });

        v.Register("curve_tween", (a, c) =>
        {
            var c0 = GeoHelp.AsCurve(Args.Geom(a, "a")); var c1 = GeoHelp.AsCurve(Args.Geom(a, "b"));
            int n = Args.Int(a, "count");
            var ts = Curve.CreateTweenCurves(c0, c1, n, GeoHelp.Tol);
            // A null result and an empty array are both treated as failure.
            if (ts is null || ts.Length == 0) throw new DslException("ENGINE", "curve_tween: tween fallito");
            return GeoHelp.Many(ts);
        });

        v.Register("curve_mean", (a, c) =>
        {
            var c0 = GeoHelp.AsCurve(Args.Geom(a, "a")); var c1 = GeoHelp.AsCurve(Args.Geom(a, "b"));
            return GeoHelp.One(Curve.CreateMeanCurve(c0, c1, System.Math.PI / 180.0) ?? throw new DslException("ENGINE", "curve_mean: mean fallito"));
        });

        v.Register("curve_rebuild", (a, c) =>
        {
            var crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            int count = Args.Int(a, "count");
            // Degree defaults to 3, and the int cast truncates fractions, so 2.7 becomes 2.
            int deg = (int)Args.NumOr(a, "degree", 3);
            bool tangents = Args.BoolOr(a, "preserve_tangents", false);
            return GeoHelp.One(crv.Rebuild(count, deg, tangents) ?? throw new DslException("ENGINE", "curve_rebuild: rebuild fallito"));
        });

        v.Register("curve_fair", (a, c) =>
        {
            var crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            double tol = Args.NumOr(a, "tolerance", GeoHelp.Tol);
            // Passes the distance tolerance, a one-degree angle tolerance, clamp values of 1 at
            // both ends and 100 iterations.
            return GeoHelp.One(crv.Fair(tol, System.Math.PI / 180.0, 1, 1, 100)
                ?? throw new DslException("ENGINE", "curve_fair: fair fallito"));
        });

        v.Register("curve_simplify", (a, c) =>
        {
            var crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // A null result, including the case where nothing could be simplified, is reported as
            // an error.
            return GeoHelp.One(crv.Simplify(CurveSimplifyOptions.All, GeoHelp.Tol, System.Math.PI / 180.0)
                ?? throw new DslException("ENGINE", "curve_simplify: simplify non applicabile"));
        });

        v.Register("curve_project_to_plane", (a, c) =>
        {
            var crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // Without a plane argument, the curve is projected onto world XY.
            var plane = Args.PlaneOr(a, "plane", Plane.WorldXY);
            return GeoHelp.One(Curve.ProjectToPlane(crv, plane) ?? throw new DslException("ENGINE", "curve_project_to_plane: proiezione fallita"));
        });
    }
}
