/*
 * Registers the mesh verbs into the DSL vocabulary, each as a lambda that reads its named
 * arguments from the dictionary `a`, calls RhinoCommon, and wraps the result through GeoHelp.One
 * or GeoHelp.Many. Verbs that change a mesh (weld, unify, smooth, reduce) work on a Duplicate, so
 * the mesh passed as an argument is left unchanged. A null or empty engine result becomes a
 * DslException with code ENGINE. The private Meshes helper lets the join and boolean verbs accept
 * either a list or a single geometry under one key.
 */
using Rhino.Geometry;

namespace Veldetix.Dsl;

/// <summary>Verbi sulle mesh: conversione da Brep, primitive, boolean,
/// manutenzione (weld/unify/smooth/reduce).</summary>
public static class MeshVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("mesh_from_brep", (a, c) =>
        {
            var b = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            // A missing quality falls back to "default", and matching ignores case; any
            // unrecognised word, such as "high", also selects MeshingParameters.Default.
            var q = (Args.StrOpt(a, "quality") ?? "default").ToLowerInvariant();
            var mp = q switch
            {
                "fast" => MeshingParameters.FastRenderMesh,
                "quality" or "smooth" => MeshingParameters.QualityRenderMesh,
                "minimal" => MeshingParameters.Minimal,
                _ => MeshingParameters.Default,
            };
            // CreateFromBrep can return several meshes for one brep, so they are appended into a
            // single mesh before returning.
            var arr = Mesh.CreateFromBrep(b, mp);
            if (arr == null || arr.Length == 0)
                throw new Veldetix.Core.DslException("ENGINE", "mesh_from_brep: meshing fallito");
            var joined = new Mesh();
            foreach (var m in arr) joined.Append(m);
            return GeoHelp.One(joined);
        });

        v.Register("mesh_box", (a, c) =>
        {
            var bb = new BoundingBox(Args.Pt3(a, "min"), Args.Pt3(a, "max"));
            // Each count is cast with (int), which truncates, so a value of 2.9 gives 2 divisions
            // along that axis.
            int x = (int)Args.NumOr(a, "x", 1), y = (int)Args.NumOr(a, "y", 1), z = (int)Args.NumOr(a, "z", 1);
            return GeoHelp.One(Mesh.CreateFromBox(bb, x, y, z) ?? throw new Veldetix.Core.DslException("ENGINE", "mesh_box: fallito"));
        });

        v.Register("mesh_sphere", (a, c) =>
        {
            var s = new Sphere(Args.Pt3(a, "center"), Args.Num(a, "radius"));
            int u = (int)Args.NumOr(a, "u", 16), vv = (int)Args.NumOr(a, "v", 16);
            return GeoHelp.One(Mesh.CreateFromSphere(s, u, vv) ?? throw new Veldetix.Core.DslException("ENGINE", "mesh_sphere: fallito"));
        });

        v.Register("mesh_join", (a, c) =>
        {
            var arr = Meshes(a, "meshes");
            var joined = new Mesh();
            foreach (var m in arr) joined.Append(m);
            // A join whose inputs contribute no faces is rejected rather than returned as an empty
            // mesh.
            if (joined.Faces.Count == 0) throw new Veldetix.Core.DslException("ENGINE", "mesh_join: nessuna faccia");
            return GeoHelp.One(joined);
        });

        v.Register("mesh_weld", (a, c) =>
        {
            var m = (Mesh)GeoHelp.AsMesh(Args.Geom(a, "mesh")).Duplicate();
            // Weld takes radians, so the degree argument is converted: 30 becomes about 0.5236 and
            // the fallback 180 becomes π.
            var angle = Args.NumOr(a, "angle", 180.0) * Math.PI / 180.0;
            m.Weld(angle);
            return GeoHelp.One(m);
        });

        v.Register("mesh_unify_normals", (a, c) =>
        {
            var m = (Mesh)GeoHelp.AsMesh(Args.Geom(a, "mesh")).Duplicate();
            m.UnifyNormals();
            return GeoHelp.One(m);
        });

        v.Register("mesh_smooth", (a, c) =>
        {
            var m = (Mesh)GeoHelp.AsMesh(Args.Geom(a, "mesh")).Duplicate();
            double factor = Args.NumOr(a, "factor", 0.5);
            // The three true values smooth along X, Y and Z, and the false value does not fix
            // boundary vertices, so open edges move too.
            m.Smooth(factor, true, true, true, false, SmoothingCoordinateSystem.CPlane);
            return GeoHelp.One(m);
        });

        v.Register("mesh_reduce", (a, c) =>
        {
            var m = (Mesh)GeoHelp.AsMesh(Args.Geom(a, "mesh")).Duplicate();
            int target = Args.Int(a, "target_faces");
            // A false return from Reduce is treated as failure; the mesh is returned only when the
            // reduction succeeds.
            if (!m.Reduce(target, false, 10, false))
                throw new Veldetix.Core.DslException("ENGINE", "mesh_reduce: reduce fallito");
            return GeoHelp.One(m);
        });

        v.Register("mesh_components", (a, c) =>
        {
            var m = GeoHelp.AsMesh(Args.Geom(a, "mesh"));
            // Vertex coordinates are widened to double, so every number in the result is a double,
            // the same as the counts below.
            var verts = m.Vertices.Select(p => (object)new[] { (double)p.X, p.Y, p.Z }).ToList();
            var faces = new List<object>();
            for (int i = 0; i < m.Faces.Count; i++)
            {
                var f = m.Faces[i];
                // Only a face whose IsQuad is true yields four indices; any other face yields
                // three, A, B and C.
                faces.Add(f.IsQuad ? new object[] { (double)f.A, (double)f.B, (double)f.C, (double)f.D } : new object[] { (double)f.A, (double)f.B, (double)f.C });
            }
            return new Dictionary<string, object?>
            {
                ["vertices"] = verts,
                ["faces"] = faces,
                ["vertex_count"] = (double)verts.Count,
                ["face_count"] = (double)faces.Count,
            };
        });

        v.Register("mesh_boolean_union", (a, c) =>
        {
            var r = Mesh.CreateBooleanUnion(Meshes(a, "meshes"));
            if (r == null || r.Length == 0) throw new Veldetix.Core.DslException("ENGINE", "mesh_boolean_union: union fallita");
            return GeoHelp.Many(r);
        });

        v.Register("mesh_boolean_difference", (a, c) =>
        {
            // The result is the meshes under "a" minus the meshes under "b", and either key may
            // hold one mesh or a list.
            var r = Mesh.CreateBooleanDifference(Meshes(a, "a"), Meshes(a, "b"));
            if (r == null || r.Length == 0) throw new Veldetix.Core.DslException("ENGINE", "mesh_boolean_difference: differenza fallita");
            return GeoHelp.Many(r);
        });

        v.Register("mesh_boolean_intersection", (a, c) =>
        {
            var r = Mesh.CreateBooleanIntersection(Meshes(a, "a"), Meshes(a, "b"));
            if (r == null || r.Length == 0) throw new Veldetix.Core.DslException("ENGINE", "mesh_boolean_intersection: intersezione fallita");
            return GeoHelp.Many(r);
        });
    }

    /// <summary>
    /// A missing key raises ARG_MISSING, a list value is converted element by element, and any
    /// other value is treated as one mesh and wrapped in a one-item list.
    /// </summary>
    private static List<Mesh> Meshes(Dictionary<string, object?> a, string key)
    {
        if (!a.TryGetValue(key, out var raw)) throw new Veldetix.Core.DslException("ARG_MISSING", "arg mancante: " + key);
        if (raw is List<object?>) return Args.GeomList(a, key).Select(GeoHelp.AsMesh).ToList();
        return new List<Mesh> { GeoHelp.AsMesh(Args.Geom(a, key)) };
    }
}
