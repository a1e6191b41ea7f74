/*
 * Registers the advanced NURBS surface and brep verbs: surfaces from edges, curve networks,
 * corners or point grids, isocurves, unrolling, merging, joining, edge blending and contouring.
 * Each verb reads named arguments, calls one RhinoCommon constructor or operation with GeoHelp.Tol
 * as the distance tolerance, and treats a null or empty result as an ENGINE error. Single results
 * are wrapped with GeoHelp.One and arrays with GeoHelp.Many.
 */
using Rhino.Geometry;

namespace Veldetix.Dsl;

/// <summary>Verbi NURBS avanzati:
/// surface_edge/network/corners/from_points, surface_isocurve, surface_unroll,
/// surface_merge, brep_join, brep_fillet_edges, brep_contour.</summary>
public static class SurfaceAdvVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("surface_edge", (a, c) =>
        {
            var curves = Args.GeomList(a, "curves").Select(GeoHelp.AsCurve).ToArray();
            // The curve count is checked before the engine call, so one curve or five curves raise
            // ARG_INVALID rather than ENGINE.
            if (curves.Length < 2 || curves.Length > 4)
                throw new Veldetix.Core.DslException("ARG_INVALID", "surface_edge: 2-4 curve di bordo");
            var srf = Brep.CreateEdgeSurface(curves);
            if (srf == null)
                throw new Veldetix.Core.DslException("ENGINE", "surface_edge: superficie fallita (bordi non compatibili?)");
            return GeoHelp.One(srf);
        });

        v.Register("surface_network", (a, c) =>
        {
            var curves = Args.GeomList(a, "curves").Select(GeoHelp.AsCurve).ToList();
            int cont = (int)Args.NumOr(a, "continuity", 1);
            // The same tolerance is used for edges and interior, the angle tolerance is one degree
            // expressed in radians, and continuity defaults to 1.
            var srf = NurbsSurface.CreateNetworkSurface(curves, cont, GeoHelp.Tol, GeoHelp.Tol, Math.PI / 180.0, out int err);
            // A nonzero error code counts as failure even when a surface was returned.
            if (srf == null || err != 0)
                throw new Veldetix.Core.DslException("ENGINE", $"surface_network: fallito (error={err})");
            return GeoHelp.One(srf);
        });

        v.Register("surface_corners", (a, c) =>
        {
            var p0 = Args.Pt3(a, "a");
            var p1 = Args.Pt3(a, "b");
            var p2 = Args.Pt3(a, "c");
            // With a "d" point the surface has four corners; without one, the three-corner
            // overload is used.
            var srf = a.ContainsKey("d")
                ? Brep.CreateFromCornerPoints(p0, p1, p2, Args.Pt3(a, "d"), GeoHelp.Tol)
                : Brep.CreateFromCornerPoints(p0, p1, p2, GeoHelp.Tol);
            if (srf == null) throw new Veldetix.Core.DslException("ENGINE", "surface_corners: superficie fallita");
            return GeoHelp.One(srf);
        });

        v.Register("surface_from_points", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            int u = Args.Int(a, "u_count");
            int vv = Args.Int(a, "v_count");
            int du = (int)Args.NumOr(a, "u_degree", 3);
            int dv = (int)Args.NumOr(a, "v_degree", 3);
            // The point list must fill a u_count by v_count grid, for example 4 by 5 needs 20
            // points; the two false values leave the surface open in both directions.
            var srf = NurbsSurface.CreateThroughPoints(pts, u, vv, du, dv, false, false);
            if (srf == null)
                throw new Veldetix.Core.DslException("ENGINE", "surface_from_points: fallito (u_count*v_count == punti?)");
            return GeoHelp.One(srf);
        });

        v.Register("surface_isocurve", (a, c) =>
        {
            var s = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            // Only "v", ignoring case, selects direction 1; every other value, including a missing
            // one, selects 0.
            int dir = (Args.StrOpt(a, "direction") ?? "u").ToLowerInvariant() == "v" ? 1 : 0;
            var crv = s.IsoCurve(dir, Args.Num(a, "param"));
            if (crv == null) throw new Veldetix.Core.DslException("ENGINE", "surface_isocurve: isocurva fallita");
            return GeoHelp.One(crv);
        });

        v.Register("surface_unroll", (a, c) =>
        {
            var unroller = new Unroller(GeoHelp.AsBrep(Args.Geom(a, "surface")));
            // The three out values are discarded, so only the flattened breps are returned.
            var parts = unroller.PerformUnroll(out _, out _, out _);
            if (parts == null || parts.Length == 0)
                throw new Veldetix.Core.DslException("ENGINE", "surface_unroll: superficie non sviluppabile");
            return GeoHelp.Many(parts);
        });

        v.Register("surface_merge", (a, c) =>
        {
            var b0 = GeoHelp.AsBrep(Args.Geom(a, "a"));
            var b1 = GeoHelp.AsBrep(Args.Geom(a, "b"));
            // Exactly two breps are passed, and a null result is reported as failure.
            var r = Brep.MergeBreps(new[] { b0, b1 }, GeoHelp.Tol);
            if (r == null) throw new Veldetix.Core.DslException("ENGINE", "surface_merge: merge fallito (non adiacenti?)");
            return GeoHelp.One(r);
        });

        v.Register("brep_join", (a, c) =>
        {
            var breps = Args.GeomList(a, "breps").Select(GeoHelp.AsBrep).ToList();
            // JoinBreps can return several breps when not every input joins into one, so all of
            // them are returned.
            var r = Brep.JoinBreps(breps, GeoHelp.Tol);
            if (r == null || r.Length == 0) throw new Veldetix.Core.DslException("ENGINE", "brep_join: join fallito");
            return GeoHelp.Many(r);
        });

        v.Register("brep_fillet_edges", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            double radius = Args.Num(a, "radius");
            // Only "chamfer", ignoring case, gives a chamfer; any other type string gives a
            // fillet.
            var type = (Args.StrOpt(a, "type") ?? "fillet").ToLowerInvariant() == "chamfer"
                ? BlendType.Chamfer : BlendType.Fillet;
            // Every edge index from 0 to Edges.Count minus one is blended, so a brep with 12 edges
            // gets 12 entries.
            var edges = Enumerable.Range(0, b.Edges.Count).ToList();
            var radii = edges.Select(_ => radius).ToList();
            // The same radii list is passed for the start and end of each edge, so each blend has
            // a constant radius.
            var r = Brep.CreateFilletEdges(b, edges, radii, radii, type, RailType.RollingBall, GeoHelp.Tol);
            if (r == null || r.Length == 0)
                throw new Veldetix.Core.DslException("ENGINE", "brep_fillet_edges: fillet fallito (raggio troppo grande?)");
            return GeoHelp.Many(r);
        });

        v.Register("brep_contour", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "geom"));
            var start = Args.Pt3(a, "start");
            var end = Args.Pt3(a, "end");
            // The sections are spaced by distance along the line from start to end, so a 100-unit
            // line with distance 10 yields curves at 10-unit steps.
            var contours = Brep.CreateContourCurves(b, start, end, Args.Num(a, "distance"));
            if (contours == null || contours.Length == 0)
                throw new Veldetix.Core.DslException("ENGINE", "brep_contour: nessun contorno");
            return GeoHelp.Many(contours);
        });
    }
}
