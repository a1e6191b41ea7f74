/*
 * Registers intersection, projection and ray verbs in the vocabulary. Each handler reads its
 * arguments through Args, coerces them with GeoHelp and calls RhinoCommon's Intersection. Points
 * come back as [x, y, z] arrays, and curve results are stored through GeoHelp.Many. The curve
 * verbs report an empty outcome as count 0 with intersects false. The mesh verbs throw an ENGINE
 * DslException on a null or empty result, and the projection and ray verbs throw one only on null.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Dsl;

// Intersezioni avanzate curva/superficie, mesh, proiezioni.
public static class IntersectAdvVerbs
{
    public static void Register(DslVocabulary v)
    {
        // curve_surface_intersect — curva-superficie
        v.Register("curve_surface_intersect", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            Surface srf = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            // The model tolerance serves as both the intersection and the overlap tolerance. A
            // null result is handled below as no intersection.
            var ces = Intersection.CurveSurface(crv, srf, GeoHelp.Tol, GeoHelp.Tol);
            var pts = new List<object>();
            // Each event adds PointA, its point on the curve. For an overlap that is only the
            // overlap's start, so count is the number of events, not of distinct points.
            if (ces != null) foreach (var ev in ces) pts.Add(GeoHelp.Arr(ev.PointA));
            return GeoHelp.Dict(("points", pts), ("count", (double)(ces?.Count ?? 0)),
                ("intersects", (ces?.Count ?? 0) > 0));
        });

        // curve_plane_intersect — curva-piano
        v.Register("curve_plane_intersect", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // The plane is optional and falls back to world XY, so a call with only a curve cuts
            // at z = 0.
            Plane pl = Args.PlaneOr(a, "plane", Plane.WorldXY);
            var cps = Intersection.CurvePlane(crv, pl, GeoHelp.Tol);
            var pts = new List<object>();
            if (cps != null) foreach (var ev in cps) pts.Add(GeoHelp.Arr(ev.PointA));
            return GeoHelp.Dict(("points", pts), ("count", (double)(cps?.Count ?? 0)),
                ("intersects", (cps?.Count ?? 0) > 0));
        });

        // mesh_mesh_intersect — mesh-mesh (linee)
        v.Register("mesh_mesh_intersect", (a, c) =>
        {
            Mesh ma = GeoHelp.AsMesh(Args.Geom(a, "a"));
            Mesh mb = GeoHelp.AsMesh(Args.Geom(a, "b"));
            Line[] lines = Intersection.MeshMeshFast(ma, mb);
            if (lines == null || lines.Length == 0)
                throw new DslException("ENGINE", "mesh_mesh_intersect: nessuna intersezione");
            // Each Line becomes a LineCurve so it can be stored as a geometry handle. Meshes that
            // do not meet throw above instead of returning count 0.
            return GeoHelp.Many(lines.Select(l => (GeometryBase)new LineCurve(l)));
        });

        // mesh_plane_intersect — mesh-piano
        v.Register("mesh_plane_intersect", (a, c) =>
        {
            Mesh msh = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            Plane pl = Args.PlaneOr(a, "plane", Plane.WorldXY);
            Polyline[] polylines = Intersection.MeshPlane(msh, pl);
            if (polylines == null || polylines.Length == 0)
                throw new DslException("ENGINE", "mesh_plane_intersect: nessuna sezione");
            // Section polylines are converted to PolylineCurve objects before storage.
            return GeoHelp.Many(polylines.Select(p => (GeometryBase)p.ToPolylineCurve()));
        });

        // project_points — proiezione punti su brep
        v.Register("project_points", (a, c) =>
        {
            List<Point3d> pts = Args.Pt3List(a, "points");
            List<Brep> breps = Args.GeomList(a, "breps").Select(GeoHelp.AsBrep).ToList();
            // Without a direction, the points are projected straight down along negative Z.
            Vector3d dir = a.ContainsKey("direction")
                ? Args.Vec3(a, "direction")
                : -Vector3d.ZAxis;
            Point3d[] ppts = Intersection.ProjectPointsToBreps(breps, pts, dir, GeoHelp.Tol);
            if (ppts == null)
                throw new DslException("ENGINE", "project_points: proiezione fallita");
            // count reflects the returned projections, which need not match the number of input
            // points.
            return GeoHelp.Dict(("points", GeoHelp.PointList(ppts)), ("count", (double)ppts.Length));
        });

        // ray_shoot — raggio con rimbalzi su oggetti
        v.Register("ray_shoot", (a, c) =>
        {
            Point3d origin = Args.Pt3(a, "point");
            Vector3d dir = Args.Vec3(a, "direction");
            List<GeometryBase> geom = Args.GeomList(a, "geometry");
            // The cast truncates the value, so 2.9 gives 2. When the argument is absent, one
            // bounce is used.
            int bounces = (int)Args.NumOr(a, "max_bounces", 1);
            Ray3d ray = new Ray3d(origin, dir);
            Point3d[] pts = Intersection.RayShoot(ray, geom, bounces);
            if (pts == null)
                throw new DslException("ENGINE", "ray_shoot: nessun colpo");
            // The points are the successive hits along the ray's path.
            return GeoHelp.Dict(("points", GeoHelp.PointList(pts)), ("count", (double)pts.Length));
        });
    }
}
