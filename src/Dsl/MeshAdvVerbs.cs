/*
 * Registers DSL verbs that build primitive meshes, transform an input mesh, and convert between
 * mesh, SubD and Brep. Each verb reads its arguments and calls a RhinoCommon factory or method. A
 * null result becomes an ENGINE DslException, and any other result is returned wrapped by
 * GeoHelp.One. Unlike the light and material verbs, none of these read or change the active
 * document directly.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Veldetix.Core;

namespace Veldetix.Dsl;

// Mesh avanzate + SubD.
public static class MeshAdvVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("mesh_cylinder", (a, _) =>
        {
            // Without a plane, the base point (or the origin) with a Z-up normal is used; vertical
            // and around default to 1 and 16, so the side is one band of 16 segments.
            var plane = Args.PlaneOr(a, "plane",
                new Plane(a.ContainsKey("base") ? Args.Pt3(a, "base") : Point3d.Origin, Vector3d.ZAxis));
            var r = Args.Num(a, "radius");
            var h = Args.Num(a, "height");
            var m = Mesh.CreateFromCylinder(
                new Cylinder(new Circle(plane, r), h),
                (int)Args.NumOr(a, "vertical", 1), (int)Args.NumOr(a, "around", 16))
                ?? throw new DslException("ENGINE", "mesh_cylinder: fallito");
            return GeoHelp.One(m);
        });

        v.Register("mesh_cone", (a, _) =>
        {
            var plane = Args.PlaneOr(a, "plane",
                new Plane(a.ContainsKey("base") ? Args.Pt3(a, "base") : Point3d.Origin, Vector3d.ZAxis));
            var h = Args.Num(a, "height");
            var r = Args.Num(a, "radius");
            // Cone takes height before radius, so the argument order differs from the Circle and
            // height used by mesh_cylinder.
            var m = Mesh.CreateFromCone(new Cone(plane, h, r),
                (int)Args.NumOr(a, "vertical", 1), (int)Args.NumOr(a, "around", 16))
                ?? throw new DslException("ENGINE", "mesh_cone: fallito");
            return GeoHelp.One(m);
        });

        v.Register("mesh_plane", (a, _) =>
        {
            var plane = Args.PlaneOr(a, "plane", Plane.WorldXY);
            // The mesh spans 0 to x and 0 to y from the plane's origin; with the default counts of
            // 1 it is a single quad.
            var m = Mesh.CreateFromPlane(plane,
                new Interval(0, Args.Num(a, "x")), new Interval(0, Args.Num(a, "y")),
                (int)Args.NumOr(a, "x_count", 1), (int)Args.NumOr(a, "y_count", 1))
                ?? throw new DslException("ENGINE", "mesh_plane: fallito");
            return GeoHelp.One(m);
        });

        v.Register("mesh_offset", (a, _) =>
        {
            var m = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            var distance = Args.Num(a, "distance");
            var solid = Args.BoolOr(a, "solid", false);
            // solid defaults to false, so without it the result is not solidified.
            var r = m.Offset(distance, solid)
                ?? throw new DslException("ENGINE", "mesh_offset: offset fallito");
            return GeoHelp.One(r);
        });

        v.Register("mesh_quad_remesh", (a, _) =>
        {
            var m = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            // target_count has no default and must be given.
            var p = new QuadRemeshParameters { TargetQuadCount = Args.Int(a, "target_count") };
            var r = m.QuadRemesh(p)
                ?? throw new DslException("ENGINE", "mesh_quad_remesh: remesh fallito");
            return GeoHelp.One(r);
        });

        v.Register("mesh_fill_holes", (a, _) =>
        {
            // FillHoles runs on a duplicate so the mesh passed in is left unchanged.
            var m = (Mesh)GeoHelp.AsMesh(Args.Geom(a, "mesh")).Duplicate();
            m.FillHoles();
            return GeoHelp.One(m);
        });

        v.Register("subd_from_mesh", (a, _) =>
        {
            var m = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            var sd = SubD.CreateFromMesh(m)
                ?? throw new DslException("ENGINE", "subd_from_mesh: conversione fallita");
            return GeoHelp.One(sd);
        });

        v.Register("subd_to_brep", (a, _) =>
        {
            // Inputs that are not SubD are rejected with ARG_INVALID before any conversion; the
            // conversion uses the default options.
            var sd = Args.Geom(a, "subd") as SubD
                ?? throw new DslException("ARG_INVALID", "subd_to_brep: atteso SubD");
            var b = sd.ToBrep(SubDToBrepOptions.Default)
                ?? throw new DslException("ENGINE", "subd_to_brep: conversione fallita");
            return GeoHelp.One(b);
        });
    }
}
