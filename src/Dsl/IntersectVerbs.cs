/*
 * Registers verbs for curve, brep and plane intersections, brep booleans, split and trim, and
 * planar region booleans. The section-type verbs (curve_brep, brep_brep, brep_plane) return curve
 * handles and loose points through SectionResult, so an empty intersection comes back as count 0
 * rather than as an error. The boolean, split, trim and region verbs return their pieces through
 * GeoHelp.Many and throw DslException with code ENGINE on a null or empty result. Brep boolean
 * operands go through Breps, which accepts either one geometry or a list under each key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Dsl;

// Famiglia IntersectVerbs — intersezioni e booleane (curve / piani / brep).
public static class IntersectVerbs
{
    public static void Register(DslVocabulary v)
    {
        // curve_curve_intersect
        v.Register("curve_curve_intersect", (a, c) =>
        {
            Curve ca = GeoHelp.AsCurve(Args.Geom(a, "a"));
            Curve cb = GeoHelp.AsCurve(Args.Geom(a, "b"));
            CurveIntersections ci = Intersection.CurveCurve(ca, cb, GeoHelp.Tol, GeoHelp.Tol);
            var pts = new List<object>();
            if (ci != null) foreach (var ev in ci) pts.Add(GeoHelp.Arr(ev.PointA));
            // A null result is treated as no events, which gives an empty points list, count 0 and
            // intersects false.
            int n = ci?.Count ?? 0;
            return GeoHelp.Dict(("points", pts), ("count", (double)n), ("intersects", n > 0));
        });

        // curve_brep_intersect
        v.Register("curve_brep_intersect", (a, c) =>
        {
            Curve ca = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            Brep b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            // Overlapping segments come back as curves and isolated hits as points, and both are
            // passed on together.
            Intersection.CurveBrep(ca, b, GeoHelp.Tol, out Curve[] crvs, out Point3d[] pts);
            return SectionResult(crvs, pts);
        });

        // brep_brep_intersect
        v.Register("brep_brep_intersect", (a, c) =>
        {
            Brep ba = GeoHelp.AsBrep(Args.Geom(a, "a"));
            Brep bb = GeoHelp.AsBrep(Args.Geom(a, "b"));
            Intersection.BrepBrep(ba, bb, GeoHelp.Tol, out Curve[] crvs, out Point3d[] pts);
            return SectionResult(crvs, pts);
        });

        // brep_plane_section
        v.Register("brep_plane_section", (a, c) =>
        {
            Brep b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            Plane pl = Args.PlaneOr(a, "plane", Plane.WorldXY);
            // With no plane argument, the section is taken at world XY.
            Intersection.BrepPlane(b, pl, GeoHelp.Tol, out Curve[] crvs, out Point3d[] pts);
            return SectionResult(crvs, pts);
        });

        // boolean_union
        v.Register("boolean_union", (a, c) =>
        {
            List<Brep> breps = Breps(a, "breps");
            // All listed breps are merged in one call. Every resulting piece is returned, so there
            // may be more than one handle.
            Brep[] res = Brep.CreateBooleanUnion(breps, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "boolean_union: union fallita (solidi non chiusi/non sovrapposti?)");
            return GeoHelp.Many(res);
        });

        // boolean_difference
        v.Register("boolean_difference", (a, c) =>
        {
            List<Brep> breps = Breps(a, "a");
            List<Brep> cutters = Breps(a, "b");
            // Every brep in a has all of b subtracted from it. The result may hold more or fewer
            // pieces than a.
            Brep[] res = Brep.CreateBooleanDifference(breps, cutters, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "boolean_difference: differenza fallita");
            return GeoHelp.Many(res);
        });

        // boolean_intersection
        v.Register("boolean_intersection", (a, c) =>
        {
            List<Brep> breps = Breps(a, "a");
            List<Brep> breps2 = Breps(a, "b");
            // Only the volume shared between the a set and the b set is kept.
            Brep[] res = Brep.CreateBooleanIntersection(breps, breps2, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "boolean_intersection: intersezione fallita");
            return GeoHelp.Many(res);
        });

        // brep_split
        v.Register("brep_split", (a, c) =>
        {
            Brep b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            Brep cutter = GeoHelp.AsBrep(Args.Geom(a, "cutter"));
            // The pieces of b cut by cutter are returned. An empty array is reported as an error
            // rather than as zero pieces.
            Brep[] res = b.Split(cutter, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "brep_split: split fallito (nessuna intersezione?)");
            return GeoHelp.Many(res);
        });

        // brep_trim
        v.Register("brep_trim", (a, c) =>
        {
            Brep b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            Plane pl = Args.PlaneOr(a, "plane", Plane.WorldXY);
            // The plane's orientation decides which side of b is kept. When no plane is given,
            // world XY is used.
            Brep[] res = b.Trim(pl, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "brep_trim: trim fallito");
            return GeoHelp.Many(res);
        });

        // region_union — via Curve.CreateBooleanUnion (2D)
        v.Register("region_union", (a, c) =>
        {
            List<GeometryBase> gs = Args.GeomList(a, "curves");
            // Every entry must be a curve. A non-curve makes AsCurve throw ARG_INVALID while the
            // library enumerates the sequence.
            Curve[] res = Curve.CreateBooleanUnion(gs.Select(GeoHelp.AsCurve), GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "region_union: union fallita (curve non chiuse/planari?)");
            return GeoHelp.Many(res);
        });

        // region_difference
        v.Register("region_difference", (a, c) =>
        {
            Curve ca = GeoHelp.AsCurve(Args.Geom(a, "a"));
            List<Curve> others = Args.GeomList(a, "b").Select(GeoHelp.AsCurve).ToList();
            // Every curve in b is subtracted from a.
            Curve[] res = Curve.CreateBooleanDifference(ca, others, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "region_difference: differenza fallita");
            return GeoHelp.Many(res);
        });

        // region_intersection
        v.Register("region_intersection", (a, c) =>
        {
            Curve ca = GeoHelp.AsCurve(Args.Geom(a, "a"));
            Curve cb = GeoHelp.AsCurve(Args.Geom(a, "b"));
            Curve[] res = Curve.CreateBooleanIntersection(ca, cb, GeoHelp.Tol);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "region_intersection: intersezione fallita");
            return GeoHelp.Many(res);
        });
    }

    /// <summary>
    /// Null arrays from the Intersection out parameters are treated as empty. count adds curves and
    /// points, so two curves plus one point gives 3, and intersects is true whenever that sum is
    /// positive.
    /// </summary>
    private static Dictionary<string, object> SectionResult(Curve[] curves, Point3d[] pts)
    {
        var handles = new List<object>();
        if (curves != null) foreach (var o in curves) handles.Add(GeometryStore.Put(o));
        var pl = new List<object>();
        if (pts != null) foreach (var p in pts) pl.Add(GeoHelp.Arr(p));
        return new Dictionary<string, object>
        {
            ["curves"] = handles,
            ["points"] = pl,
            ["count"] = (double)(handles.Count + pl.Count),
            ["intersects"] = handles.Count + pl.Count > 0,
        };
    }

    /// <summary>
    /// Reads an operand that may be one geometry or a list. A missing key raises ARG_MISSING here,
    /// a non-list value is wrapped as a one-element list, and a list is converted item by item,
    /// with each item coerced to a Brep.
    /// </summary>
    private static List<Brep> Breps(Dictionary<string, object> a, string key)
    {
        if (!a.TryGetValue(key, out var _))
            throw new DslException("ARG_MISSING", "arg mancante: " + key);
        if (!(a[key] is List<object>))
            return new List<Brep> { GeoHelp.AsBrep(Args.Geom(a, key)) };
        return Args.GeomList(a, key).Select(GeoHelp.AsBrep).ToList();
    }
}
