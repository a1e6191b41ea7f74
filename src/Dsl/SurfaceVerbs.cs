/*
 * Registers surface, solid and measurement verbs in a DslVocabulary, each as a handler that reads
 * its named arguments through Args, turns geometry arguments into curves, surfaces or breps with
 * GeoHelp, and calls the matching RhinoCommon builder. A builder that returns null, or a null or
 * empty array, becomes a DslException tagged "ENGINE", so scripts get an error instead of an empty
 * result. Results go back wrapped by GeoHelp.One or GeoHelp.Many, or as dictionaries of numbers
 * and point arrays. None of the handlers reads its second parameter, and none keeps state between
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Engine;

namespace Veldetix.Dsl;

/// <summary>
/// Verbi Surface / Solid / Eval per Robot-as-Architect.
///
/// Convenzioni di schema: i parametri angolari (`angle`) in DEGREI.
/// </summary>
public static class SurfaceVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("surface_loft", (a, c) =>
        {
            var curves = Args.GeomList(a, "curves").Select(GeoHelp.AsCurve).ToList();
            // The type string is lower-cased before matching, so "Tight" and "tight" both pick
            // LoftType.Tight. Any unrecognised value, and a missing one, falls back to
            // LoftType.Normal without an error.
            var type = (Args.StrOpt(a, "type") ?? "normal").ToLowerInvariant() switch
            {
                "loose" => LoftType.Loose,
                "tight" => LoftType.Tight,
                "straight" => LoftType.Straight,
                "developable" => LoftType.Developable,
                _ => LoftType.Normal,
            };
            // Passing Point3d.Unset for both start and end points lofts through the curves alone,
            // with no closing apex at either end.
            var breps = Brep.CreateFromLoft(
                curves, Point3d.Unset, Point3d.Unset, type,
                Args.BoolOr(a, "closed", false));
            if (breps == null || breps.Length == 0)
                throw new DslException("ENGINE",
                    "surface_loft: nessun brep (curve insufficienti/incompatibili?)");
            return GeoHelp.Many(breps);
        });

        v.Register("surface_sweep1", (a, c) =>
        {
            var rail = GeoHelp.AsCurve(Args.Geom(a, "rail"));
            // Sections stay a lazy sequence here, so each AsCurve conversion runs only when
            // CreateFromSweep enumerates them.
            var sections = Args.GeomList(a, "sections").Select(GeoHelp.AsCurve);
            var breps = Brep.CreateFromSweep(rail, sections,
                Args.BoolOr(a, "closed", false), GeoHelp.Tol);
            if (breps == null || breps.Length == 0)
                throw new DslException("ENGINE", "surface_sweep1: sweep fallito");
            return GeoHelp.Many(breps);
        });

        v.Register("surface_sweep2", (a, c) =>
        {
            var rail1 = GeoHelp.AsCurve(Args.Geom(a, "rail1"));
            var rail2 = GeoHelp.AsCurve(Args.Geom(a, "rail2"));
            var sections = Args.GeomList(a, "sections").Select(GeoHelp.AsCurve);
            var breps = Brep.CreateFromSweep(rail1, rail2, sections,
                Args.BoolOr(a, "closed", false), GeoHelp.Tol);
            if (breps == null || breps.Length == 0)
                throw new DslException("ENGINE", "surface_sweep2: sweep fallito");
            return GeoHelp.Many(breps);
        });

        v.Register("surface_revolve", (a, c) =>
        {
            var curve = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            var ap = Args.Pt3(a, "axis_point");
            var ad = Args.Vec3(a, "axis_dir");
            // Convenzione DSL: angolo in gradi -> radianti per RevSurface
            double angleRad = Args.NumOr(a, "angle", 360.0) * System.Math.PI / 180.0;
            // The axis runs from axis_point to axis_point + axis_dir, so axis_dir must be non-zero
            // to give a usable line. The sweep starts at angle 0.
            var rev = RevSurface.Create(curve, new Line(ap, ap + ad), 0.0, angleRad)
                ?? throw new DslException("ENGINE", "surface_revolve: revolve fallito");
            return GeoHelp.One(rev.ToBrep());
        });

        v.Register("surface_extrude", (a, c) =>
        {
            var curve = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            var vec = Args.Vec3(a, "vector");
            var e = Surface.CreateExtrusion(curve, vec)
                ?? throw new DslException("ENGINE", "surface_extrude: estrusione fallita");
            return GeoHelp.One(e);
        });

        v.Register("surface_extrude_point", (a, c) =>
        {
            var curve = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            var pt = Args.Pt3(a, "point");
            var s = Surface.CreateExtrusionToPoint(curve, pt)
                ?? throw new DslException("ENGINE", "surface_extrude_point: estrusione fallita");
            return GeoHelp.One(s);
        });

        v.Register("surface_pipe", (a, c) =>
        {
            var curve = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            var r = Args.Num(a, "radius");
            var cap = (Args.StrOpt(a, "cap") ?? "none").ToLowerInvariant() switch
            {
                "flat" => PipeCapMode.Flat,
                "round" => PipeCapMode.Round,
                _ => PipeCapMode.None,
            };
            // The third argument (false) leaves blend shapes unchanged, and the fifth (true) fits
            // the result within GeoHelp.Tol.
            var breps = Brep.CreatePipe(curve, r, false, cap, true,
                GeoHelp.Tol, System.Math.PI / 36.0); // 5 gradi di tolerance angolare
            if (breps == null || breps.Length == 0)
                throw new DslException("ENGINE", "surface_pipe: pipe fallito");
            return GeoHelp.Many(breps);
        });

        v.Register("surface_patch", (a, c) =>
        {
            var objs = new List<GeometryBase>();
            // Curves and points may be given together. Points are wrapped as Point objects so both
            // kinds fit one GeometryBase list.
            if (a.ContainsKey("curves")) objs.AddRange(Args.GeomList(a, "curves"));
            if (a.ContainsKey("points")) objs.AddRange(Args.Pt3List(a, "points").Select(p => (GeometryBase)new Point(p)));
            if (objs.Count == 0)
                throw new DslException("ARG_INVALID", "surface_patch: servono curves e/o points");
            // The cast truncates toward zero, so u_spans 7.9 becomes 7. With no value given, the
            // count is 10.
            int uSp = (int)Args.NumOr(a, "u_spans", 10);
            int vSp = (int)Args.NumOr(a, "v_spans", 10);
            var b = Brep.CreatePatch(objs, uSp, vSp, GeoHelp.Tol)
                ?? throw new DslException("ENGINE", "surface_patch: patch fallito");
            return GeoHelp.One(b);
        });

        v.Register("surface_boundary", (a, c) =>
        {
            var curves = Args.GeomList(a, "curves").Select(GeoHelp.AsCurve).ToArray();
            // Every curve is handed over at once, so several closed planar curves can come back as
            // several breps.
            var breps = Brep.CreatePlanarBreps(curves, GeoHelp.Tol);
            if (breps == null || breps.Length == 0)
                throw new DslException("ENGINE",
                    "surface_boundary: nessuna superficie planare (curve non chiuse/planari?)");
            return GeoHelp.Many(breps);
        });

        v.Register("surface_box", (a, c) =>
        {
            var min = Args.Pt3(a, "min");
            var max = Args.Pt3(a, "max");
            // The box is built straight from the two corner points, with no check that min is
            // below max on each axis.
            return GeoHelp.One(Brep.CreateFromBox(new BoundingBox(min, max)));
        });

        v.Register("surface_sphere", (a, c) =>
        {
            var center = Args.Pt3(a, "center");
            return GeoHelp.One(new Sphere(center, Args.Num(a, "radius")).ToBrep());
        });

        v.Register("surface_cylinder", (a, c) =>
        {
            // An explicit plane wins. Otherwise the plane sits at "base", or at the world origin
            // when "base" is absent, and always faces +Z.
            Plane pl = Args.PlaneOr(a, "plane", new Plane(a.ContainsKey("base") ? Args.Pt3(a, "base") : Point3d.Origin, Vector3d.ZAxis));
            var cyl = new Cylinder(new Circle(pl, Args.Num(a, "radius")), Args.Num(a, "height"));
            bool cap = Args.BoolOr(a, "cap", true);
            // The single cap flag controls both the bottom and the top cap.
            return GeoHelp.One(cyl.ToBrep(cap, cap));
        });

        v.Register("surface_cone", (a, c) =>
        {
            Plane pl = Args.PlaneOr(a, "plane", new Plane(a.ContainsKey("base") ? Args.Pt3(a, "base") : Point3d.Origin, Vector3d.ZAxis));
            var cone = new Cone(pl, Args.Num(a, "height"), Args.Num(a, "radius"));
            return GeoHelp.One(cone.ToBrep(Args.BoolOr(a, "cap", true)));
        });

        v.Register("surface_plane", (a, c) =>
        {
            var pl = Args.PlaneOr(a, "plane", Plane.WorldXY);
            // The rectangle starts at the plane origin and extends x_size along the plane X axis
            // and y_size along its Y axis.
            var ps = new PlaneSurface(pl,
                new Interval(0, Args.Num(a, "x_size")),
                new Interval(0, Args.Num(a, "y_size")));
            return GeoHelp.One(ps);
        });

        v.Register("brep_cap", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            var capped = b.CapPlanarHoles(GeoHelp.Tol)
                ?? throw new DslException("ENGINE", "brep_cap: cap fallito (fori non planari?)");
            return GeoHelp.One(capped);
        });

        v.Register("surface_offset", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            var dist = Args.Num(a, "distance");
            // The extend argument is fixed to false, and the blend and wall outputs are discarded,
            // so only the offset breps come back.
            var res = Brep.CreateOffsetBrep(b, dist, Args.BoolOr(a, "solid", false), false,
                GeoHelp.Tol, out _, out _);
            if (res == null || res.Length == 0)
                throw new DslException("ENGINE", "surface_offset: offset fallito");
            return GeoHelp.Many(res);
        });

        v.Register("surface_subsrf", (a, c) =>
        {
            var s = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            var du = Args.Vec(a, "domain_u");
            var dv = Args.Vec(a, "domain_v");
            // Only the first two entries of each domain vector are read, as the start and end of
            // the sub-interval, in the surface's own parameter units.
            var trimmed = s.Trim(new Interval(du[0], du[1]), new Interval(dv[0], dv[1]))
                ?? throw new DslException("ENGINE", "surface_subsrf: trim fallito");
            return GeoHelp.One(trimmed);
        });

        v.Register("brep_components", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            // Faces and edges are duplicated and stored in GeometryStore, so each entry is a new
            // stored handle, not a live part of the source brep.
            var facesGeo = b.Faces.Select(f => (object)GeometryStore.Put(f.DuplicateFace(false))).ToList();
            var edgesGeo = b.Edges.Select(e => (object)GeometryStore.Put(e.DuplicateCurve())).ToList();
            // Vertices are returned as coordinate arrays rather than stored geometry.
            var vertsPts = b.Vertices.Select(vx => (object)GeoHelp.Arr(vx.Location)).ToList();
            // Counts are stored as doubles, like every other number these verbs return.
            return new Dictionary<string, object?>
            {
                ["faces"] = facesGeo,
                ["edges"] = edgesGeo,
                ["vertices"] = vertsPts,
                ["face_count"] = (double)facesGeo.Count,
                ["edge_count"] = (double)edgesGeo.Count,
                ["vertex_count"] = (double)vertsPts.Count,
            };
        });

        v.Register("surface_evaluate", (a, c) =>
        {
            var s = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            double u = Args.Num(a, "u"), vv = Args.Num(a, "v");
            // With normalized true, u and v are read as 0–1 fractions of each domain. Worked
            // example: domain [2, 6] with u 0.25 gives 2 + 0.25 * 4 = 3.
            if (Args.BoolOr(a, "normalized", false))
            {
                u = s.Domain(0).ParameterAt(u);
                vv = s.Domain(1).ParameterAt(vv);
            }
            var pt = s.PointAt(u, vv);
            var n = s.NormalAt(u, vv);
            // The returned u and v are always real domain parameters, even when the input was
            // normalized.
            return GeoHelp.Dict(
                ("point", GeoHelp.Arr(pt)),
                ("normal", GeoHelp.Arr(n)),
                ("u", u), ("v", vv));
        });

        v.Register("geometry_area", (a, c) =>
        {
            var g = Args.Geom(a, "geom");
            // Curves and meshes are measured directly. Any other geometry is converted with AsBrep
            // first.
            AreaMassProperties? amp = g switch
            {
                Curve cu => AreaMassProperties.Compute(cu),
                Mesh m => AreaMassProperties.Compute(m),
                _ => AreaMassProperties.Compute(GeoHelp.AsBrep(g)),
            };
            if (amp == null)
                throw new DslException("ENGINE", "geometry_area: calcolo fallito");
            return GeoHelp.Dict(("area", amp.Area), ("centroid", GeoHelp.Arr(amp.Centroid)));
        });

        v.Register("geometry_volume", (a, c) =>
        {
            var g = Args.Geom(a, "geom");
            // Meshes are measured directly. Anything else is converted with AsBrep. A null result
            // becomes the error below.
            VolumeMassProperties? vmp = g is Mesh m
                ? VolumeMassProperties.Compute(m)
                : VolumeMassProperties.Compute(GeoHelp.AsBrep(g));
            if (vmp == null)
                throw new DslException("ENGINE", "geometry_volume: calcolo fallito (solido non chiuso?)");
            return GeoHelp.Dict(("volume", vmp.Volume), ("centroid", GeoHelp.Arr(vmp.Centroid)));
        });

        v.Register("surface_closest_point", (a, c) =>
        {
            var s = GeoHelp.AsSurface(Args.Geom(a, "surface"));
            var p = Args.Pt3(a, "point");
            // ClosestPoint returns false when it cannot find a point. u and v are then not
            // trusted, so the verb throws.
            if (!s.ClosestPoint(p, out double u, out double vv))
                throw new DslException("ENGINE", "surface_closest_point: fallito");
            var cp = s.PointAt(u, vv);
            // distance is measured from the query point to the surface point found, so it is 0
            // when the point already lies on the surface.
            return GeoHelp.Dict(("point", GeoHelp.Arr(cp)), ("u", u), ("v", vv), ("distance", cp.DistanceTo(p)));
        });
    }
}
