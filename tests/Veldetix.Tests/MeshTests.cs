/*
 * Drives the mesh, SubD, morph and spatial operations through the bridge. The helpers build DSL
 * JSON with raw interpolated strings, send it with HostFixture.Ok and return stato_post, or a
 * handle string that later requests pass as mesh, geom or brep arguments. The tests compare
 * counts, closed/oriented flags, volumes and vertex positions with values worked out by hand from
 * axis-aligned boxes, planes and unit spheres. OpenBox inserts a mesh directly into the document
 * on the UI thread, for the open and misoriented cases the primitives do not produce.
 */
using System.Text.Json;
using Rhino;
using Rhino.Geometry;

namespace Veldetix.Tests;

[Collection("host")]
public class MeshTests
{
    readonly HostFixture H;
    public MeshTests(HostFixture h) => H = h;

    JsonElement O(string body) => H.Ok(body).GetProperty("stato_post");
    string Hd(string body) => O(body).GetProperty("handle").GetString();
    /// <summary>
    /// In a $$$ raw string only triple braces interpolate, so the single braces of the JSON stay
    /// literal.
    /// </summary>
    JsonElement Check(string h) => O($$$"""{"op":"mesh_check","args":{"mesh":"{{{h}}}"}}""");
    /// <summary>
    /// The min and max JSON arrays are inserted verbatim, and n sets the subdivisions on every
    /// axis. With n = 1, Box("[0,0,0]","[1,1,1]") gives the 8-vertex, 6-quad cube checked below.
    /// </summary>
    string Box(string min, string max, int n = 1) => Hd($$$"""{"op":"mesh_box","args":{"min":{{{min}}},"max":{{{max}}},"x":{{{n}}},"y":{{{n}}},"z":{{{n}}}}}""");
    double Num(JsonElement e, string k) => e.GetProperty(k).GetDouble();
    double Vol(string h) => Num(O($$$"""{"op":"geometry_volume","args":{"geom":"{{{h}}}"}}"""), "volume");
    /// <summary>
    /// Returns vertex coordinates in mesh order. The morph tests index the before and after arrays
    /// with the same index, so they rely on each operation keeping that order.
    /// </summary>
    double[][] Verts(string h) => O($$$"""{"op":"mesh_components","args":{"mesh":"{{{h}}}"}}""").GetProperty("vertices")
        .EnumerateArray().Select(v => v.EnumerateArray().Select(x => x.GetDouble()).ToArray()).ToArray();
    /// <summary>
    /// Checks each coordinate within 1e-5; Zip stops at the shorter array. The message shows the
    /// actual coordinates.
    /// </summary>
    static void Near(double[] want, double[] got) => Assert.True(want.Zip(got).All(p => Math.Abs(p.First - p.Second) < 1e-5), string.Join(",", got));
    /// <summary>
    /// In a $$$ string, {{{{args}}}} is a literal brace, then the interpolated args, then a literal
    /// brace. For example Op("mesh_weld", ` "mesh":"h" `) sends {"op":"mesh_weld","args":{
    /// "mesh":"h" }}.
    /// </summary>
    string Op(string op, string args) => Hd($$$"""{"op":"{{{op}}}","args":{{{{args}}}}}""");

    /// <summary>An open box (top face missing), added to the document as an import would; returns its id.</summary>
    string OpenBox(bool flipOne = false) => H.Ui(() =>
    {
        // A 1×1×1 split of the unit box gives 8 vertices and 6 quads; the vertices are copied
        // first so the face indices stay valid.
        var m = Mesh.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1), 1, 1, 1);
        var open = new Mesh();
        foreach (var p in m.Vertices) open.Vertices.Add(p);
        for (int i = 0; i < m.Faces.Count; i++)
        {
            var f = m.Faces[i];
            // A face counts as the top only if all four of its corners have Z above 0.5, i.e. lie
            // on Z = 1.
            bool top = new[] { f.A, f.B, f.C, f.D }.All(k => m.Vertices[k].Z > 0.5);
            if (top && !flipOne) continue;
            // With flipOne, the top face is kept so the mesh stays closed, but face 0 is added as
            // A,D,C,B, which reverses its winding. Without flipOne, the top face is dropped,
            // leaving an open box of 5 faces.
            if (flipOne && i == 0) open.Faces.AddFace(f.A, f.D, f.C, f.B); else open.Faces.AddFace(f);
        }
        // The document object's Guid, as text, is passed wherever a handle is expected.
        return RhinoDoc.ActiveDoc.Objects.AddMesh(open).ToString();
    });

    [Fact]
    public void PrimitivesCheckJoinComponentsAndFromBrep()
    {
        var box = Box("[0,0,0]", "[1,1,1]");
        var c = Check(box);
        Assert.True(c.GetProperty("closed").GetBoolean() && c.GetProperty("manifold").GetBoolean() && c.GetProperty("oriented").GetBoolean());
        Assert.Equal(8, Num(c, "vertex_count")); Assert.Equal(6, Num(c, "face_count"));
        var comp = O($$$"""{"op":"mesh_components","args":{"mesh":"{{{box}}}"}}""");
        Assert.All(comp.GetProperty("faces").EnumerateArray(), f => Assert.Equal(4, f.GetArrayLength()));
        foreach (var h in new[] { Op("mesh_sphere", """ "center":[0,0,0],"radius":2 """), Op("mesh_cylinder", """ "radius":1,"height":2 """),
                                  Op("mesh_cone", """ "radius":1,"height":2,"around":12 """) })
            Assert.True(Check(h).GetProperty("closed").GetBoolean());
        // A 2×3 grid gives 6 faces, and its rim forms a single naked edge loop.
        var pl = Check(Op("mesh_plane", """ "x":2,"y":3,"x_count":2,"y_count":3 """));
        Assert.False(pl.GetProperty("closed").GetBoolean());
        Assert.True(pl.GetProperty("has_boundary").GetBoolean());
        Assert.Equal(6, Num(pl, "face_count")); Assert.Equal(1, Num(pl, "naked_edge_loops"));
        // Joining does not merge vertices, so two cubes give 6 + 6 = 12 faces.
        var join = Op("mesh_join", $$$""" "meshes":["{{{box}}}","{{{Box("[3,0,0]", "[4,1,1]")}}}"] """);
        Assert.Equal(12, Num(Check(join), "face_count"));
        var sb = Op("surface_box", """ "min":[0,0,0],"max":[2,2,2] """);
        var fb = Op("mesh_from_brep", $$$""" "brep":"{{{sb}}}" """);
        Assert.True(Check(fb).GetProperty("closed").GetBoolean());
        // The 2×2×2 brep box must mesh to a closed volume of 8.
        Assert.Equal(8, Vol(fb), 6);
        var ss = Op("surface_sphere", """ "center":[0,0,0],"radius":1 """);
        var fs = Op("mesh_from_brep", $$$""" "brep":"{{{ss}}}","quality":"fast" """);
        Assert.True(Num(Check(fs), "face_count") > 8);
        // A brep handle is not accepted where a mesh is required.
        Assert.Equal("ARG_INVALID", H.Err($$$"""{"op":"mesh_check","args":{"mesh":"{{{sb}}}"}}"""));
    }

    [Fact]
    public void WeldUnifySmoothReduce()
    {
        var two = Op("mesh_join", $$$""" "meshes":["{{{Box("[0,0,0]", "[1,1,1]")}}}","{{{Box("[1,0,0]", "[2,1,1]")}}}"] """);
        // Two unit cubes meet on the face x = 1. Their 16 vertices include 4 coincident pairs, so
        // welding leaves 12.
        Assert.Equal(16, Num(Check(two), "vertex_count"));
        Assert.Equal(12, Num(Check(Op("mesh_weld", $$$""" "mesh":"{{{two}}}" """)), "vertex_count"));

        var bad = OpenBox(flipOne: true);
        Assert.False(Check(bad).GetProperty("oriented").GetBoolean());
        var uni = Check(Op("mesh_unify_normals", $$$""" "mesh":"{{{bad}}}" """));
        Assert.True(uni.GetProperty("oriented").GetBoolean() && uni.GetProperty("closed").GetBoolean());

        var b2 = Box("[0,0,0]", "[1,1,1]", 2);
        var before = Verts(b2); var after = Verts(Op("mesh_smooth", $$$""" "mesh":"{{{b2}}}","factor":0.5 """));
        // Finds the (1,1,1) corner of the twice-subdivided cube. With factor 0.5 it must move
        // inward but stay above 0.5 on each axis.
        int corner = Array.FindIndex(before, v => v.All(x => x == 1));
        Assert.True(after[corner].All(x => x < 1 && x > 0.5), string.Join(",", after[corner]));

        var sph = Op("mesh_sphere", """ "center":[0,0,0],"radius":1 """);
        var red = Check(Op("mesh_reduce", $$$""" "mesh":"{{{sph}}}","target_faces":100 """));
        // The reduced sphere must keep at most 100 faces and stay closed and valid. A 6-face box
        // with a target of 10 stays valid, while a target of 1 must fail with ENGINE.
        Assert.True(Num(red, "face_count") <= 100 && red.GetProperty("closed").GetBoolean() && red.GetProperty("valid").GetBoolean());
        var box = Box("[0,0,0]", "[1,1,1]");
        Assert.True(Check(Op("mesh_reduce", $$$""" "mesh":"{{{box}}}","target_faces":10 """)).GetProperty("valid").GetBoolean());
        Assert.Equal("ENGINE", H.Err($$$"""{"op":"mesh_reduce","args":{"mesh":"{{{box}}}","target_faces":1}}"""));
    }

    [Fact]
    public void OffsetQuadRemeshFillHoles()
    {
        var pl = Op("mesh_plane", """ "x":2,"y":2,"x_count":2,"y_count":2 """);
        var shell = Op("mesh_offset", $$$""" "mesh":"{{{pl}}}","distance":0.5,"solid":true """);
        Assert.True(Check(shell).GetProperty("closed").GetBoolean());
        // A 2×2 plane offset by 0.5 as a solid encloses 2 × 2 × 0.5 = 2. Without solid the offset
        // stays open.
        Assert.Equal(2, Vol(shell), 6);
        Assert.False(Check(Op("mesh_offset", $$$""" "mesh":"{{{pl}}}","distance":0.5 """)).GetProperty("closed").GetBoolean());

        var sph = Op("mesh_sphere", """ "center":[0,0,0],"radius":1 """);
        var q = Op("mesh_quad_remesh", $$$""" "mesh":"{{{sph}}}","target_count":200 """);
        var faces = O($$$"""{"op":"mesh_components","args":{"mesh":"{{{q}}}"}}""").GetProperty("faces");
        Assert.All(faces.EnumerateArray(), f => Assert.Equal(4, f.GetArrayLength()));
        // With a target of 200, the quad remesh is accepted anywhere between 150 and 260 faces,
        // and every face must be a quad.
        Assert.InRange(faces.GetArrayLength(), 150, 260);
        Assert.True(Check(q).GetProperty("closed").GetBoolean());

        var open = OpenBox();
        Assert.False(Check(open).GetProperty("closed").GetBoolean());
        // Filling holes must close the 5-face open box.
        Assert.True(Check(Op("mesh_fill_holes", $$$""" "mesh":"{{{open}}}" """)).GetProperty("closed").GetBoolean());
    }

    [Fact]
    public void BooleansAndIntersections()
    {
        string a = Box("[0,0,0]", "[1,1,1]"), b = Box("[0.5,0.4,0.3]", "[1.5,1.7,1.2]");
        var u = Op("mesh_boolean_union", $$$""" "meshes":["{{{a}}}","{{{b}}}"] """);
        Assert.True(Check(u).GetProperty("closed").GetBoolean());
        // Box a is the unit cube and b measures 1 × 1.3 × 0.9 = 1.17. They overlap in 0.5 × 0.6 ×
        // 0.7 = 0.21, so the union is 1 + 1.17 − 0.21 = 1.96 and the difference is 1 − 0.21 =
        // 0.79.
        Assert.Equal(1.96, Vol(u), 6);
        Assert.Equal(0.79, Vol(Op("mesh_boolean_difference", $$$""" "a":"{{{a}}}","b":"{{{b}}}" """)), 6);
        Assert.Equal(0.21, Vol(Op("mesh_boolean_intersection", $$$""" "a":"{{{a}}}","b":"{{{b}}}" """)), 6);
        // Boxes that do not touch give no intersection, which is reported as ENGINE.
        Assert.Equal("ENGINE", H.Err($$$"""{"op":"mesh_boolean_intersection","args":{"a":"{{{a}}}","b":"{{{Box("[5,5,5]", "[6,6,6]")}}}"}}"""));

        var x = O($$$"""{"op":"mesh_mesh_intersect","args":{"a":"{{{Box("[0,0,0]", "[1,1,1]")}}}","b":"{{{Box("[0.5,0.5,0.5]", "[1.5,1.5,1.5]")}}}"}}""");
        Assert.True(Num(x, "count") > 0);
        // The plane z = 1 cuts the 2-cube in one square loop of perimeter 8. The closing "}}" is
        // appended outside the $$$ string, because three closing braces inside it would be read as
        // interpolation.
        var sec = O($$$"""{"op":"mesh_plane_intersect","args":{"mesh":"{{{Box("[0,0,0]", "[2,2,2]")}}}","plane":{"origin":[0,0,1],"normal":[0,0,1]}""" + "}}");
        Assert.Equal(1, Num(sec, "count"));
        var loop = sec.GetProperty("handle").GetString();
        Assert.Equal(8, Num(O($$$"""{"op":"curve_length","args":{"curve":"{{{loop}}}"}}"""), "length"), 6);
        // A plane at z = 5 misses the box and must fail with ENGINE.
        Assert.Equal("ENGINE", H.Err($$$"""{"op":"mesh_plane_intersect","args":{"mesh":"{{{Box("[0,0,0]", "[2,2,2]")}}}","plane":{"origin":[0,0,5],"normal":[0,0,1]}""" + "}}"));
    }

    [Fact]
    public void SubDFromMeshToBrep()
    {
        var box = Box("[0,0,0]", "[1,1,1]");
        var sd = O($$$"""{"op":"subd_from_mesh","args":{"mesh":"{{{box}}}"}}""");
        Assert.Equal("SubD", sd.GetProperty("kind").GetString());
        var brep = Op("subd_to_brep", $$$""" "subd":"{{{sd.GetProperty("handle").GetString()}}}" """);
        // A SubD made from the cube converts to a brep with 6 faces.
        Assert.Equal(6, Num(O($$$"""{"op":"brep_check","args":{"brep":"{{{brep}}}"}}"""), "face_count"));
        var sph = O($$$"""{"op":"subd_from_mesh","args":{"mesh":"{{{Op("mesh_sphere", """ "center":[0,0,0],"radius":1 """)}}}"}}""").GetProperty("handle").GetString();
        // The inner raw string uses $$$$ because it sits inside a $$$ interpolation, so its
        // four-brace holes do not clash with the outer ones.
        Assert.True(O($$$"""{"op":"brep_check","args":{"brep":"{{{Op("subd_to_brep", $$$$""" "subd":"{{{{sph}}}}" """)}}}"}}""").GetProperty("solid").GetBoolean());
        Assert.Equal("ARG_INVALID", H.Err($$$"""{"op":"subd_to_brep","args":{"subd":"{{{box}}}"}}"""));
    }

    [Fact]
    public void MorphsMoveGeometryByTheirFormula()
    {
        var box = Box("[0,0,0]", "[1,1,1]");
        var v0 = Verts(box);
        int top = Array.FindIndex(v0, v => v[0] == 1 && v[1] == 1 && v[2] == 1);
        var tw = Verts(Op("morph_twist", $$$""" "geom":"{{{box}}}","axis_start":[0.5,0.5,0],"axis_end":[0.5,0.5,1],"angle":90 """));
        // Twisting 90° about the vertical axis through (0.5,0.5) turns the full angle at z = 1.
        // The corner (1,1) is offset (0.5,0.5) from the axis, which rotates to (−0.5,0.5), landing
        // at (0,1,1).
        Near(new[] { 0.0, 1, 1 }, tw[top]);

        var tp = Verts(Op("morph_taper", $$$""" "geom":"{{{box}}}","axis_start":[0.5,0.5,0],"axis_end":[0.5,0.5,1],"start_radius":1,"end_radius":0.5 """));
        // The radius scale goes from 1 at z = 0 to 0.5 at z = 1. The top corner's x becomes 0.5 +
        // 0.5 × 0.5 = 0.75, while bottom vertices keep x ≤ 1.
        Assert.Equal(0.75, tp[top][0], 6);
        Assert.Equal(1, tp.Where(v => v[2] == 0).Max(v => v[0]), 6);

        var st = Verts(Op("morph_stretch", $$$""" "geom":"{{{box}}}","axis_start":[0,0,0],"axis_end":[0,0,1],"length":3 """));
        // Stretching the 1-long axis to length 3 moves the top face to z = 3.
        Assert.Equal(3, st.Max(v => v[2]), 6);

        var bd = Verts(Op("morph_bend", $$$""" "geom":"{{{box}}}","spine_start":[0,0,0],"spine_end":[0,0,1],"bend_point":[1,0,0.5],"angle":90 """));
        int tl = Array.FindIndex(v0, v => v[0] == 0 && v[1] == 0 && v[2] == 1);
        // Bending the 1-long spine by 90° (π/2) gives an arc of radius 1 / (π/2) = 2/π. The corner
        // (0,0,1) then lands at (2/π, 0, 2/π).
        Near(new[] { 2 / Math.PI, 0, 2 / Math.PI }, bd[tl]);
        var sb = Op("surface_box", """ "min":[0,0,0],"max":[1,1,1] """);
        var bent = Op("morph_bend", $$$""" "geom":"{{{sb}}}","spine_start":[0,0,0],"spine_end":[0,0,1],"bend_point":[1,0,0.5],"angle":90 """);
        var id = O($$$"""{"op":"bake","args":{"handle":"{{{bent}}}"}}""").GetProperty("id").GetString();
        var bb = O($$$"""{"op":"measure_bbox","args":{"id":"{{{id}}}"}}""");
        // The brep version of the same bend is baked, and its bounding-box minimum must be (0, 0,
        // 2/π − 1).
        Near(new[] { 0, 0, 2 / Math.PI - 1 }, bb.GetProperty("min").EnumerateArray().Select(x => x.GetDouble()).ToArray());

        var c0 = Op("curve_line", """ "from":[0,0,0],"to":[10,0,0] """);
        var c1 = Op("curve_line", """ "from":[0,0,0],"to":[0,10,0] """);
        var fb = Box("[4,0,0]", "[5,1,1]");
        var fl = Verts(Op("morph_flow", $$$""" "geom":"{{{fb}}}","curve0":"{{{c0}}}","curve1":"{{{c1}}}" """));
        var f0 = Verts(fb);
        int corner = Array.FindIndex(f0, v => v[0] == 4 && v[1] == 0 && v[2] == 0);
        // The flow maps distance along c0, the x axis, onto distance along c1, the y axis, so the
        // corner at (4,0,0) moves to (0,4,0).
        Near(new[] { 0.0, 4, 0 }, fl[corner]);
    }

    [Fact]
    public void SpatialVerbsOnMeshSolids()
    {
        string a = Box("[0,0,0]", "[10,10,10]"), b = Box("[8,0,0]", "[18,10,10]"), far = Box("[13,0,0]", "[15,2,2]");
        var ins = O($$$"""{"op":"point_in_solid","args":{"id":"{{{a}}}","points":[[5,5,5],[15,5,5]]}}""").GetProperty("inside");
        Assert.True(ins[0].GetBoolean()); Assert.False(ins[1].GetBoolean());
        var cl = O($$$"""{"op":"clearance_to_surface","args":{"id":"{{{a}}}","point":[5,5,4]}}""");
        // The nearest face of box a to (5,5,4) is z = 0, at distance 4. The signed distance is −4
        // because the point is inside.
        Assert.Equal(4, Num(cl, "distance"), 9); Assert.Equal(-4, Num(cl, "signed_distance"), 9);
        Assert.True(O($$$"""{"op":"solids_collide","args":{"id_a":"{{{a}}}","id_b":"{{{b}}}"}}""").GetProperty("collide").GetBoolean());
        // Box a ends at x = 10 and far starts at x = 13, so the gap is 3.
        Assert.Equal(3, Num(O($$$"""{"op":"min_distance_solid","args":{"id_a":"{{{a}}}","id_b":"{{{far}}}"}}"""), "distance"), 3);
        // The open box is not a solid, so the point test rejects it with ARG_INVALID.
        Assert.Equal("ARG_INVALID", H.Err($$$"""{"op":"point_in_solid","args":{"id":"{{{OpenBox()}}}","point":[0.5,0.5,0.5]}}"""));
    }

    [Fact]
    public void SpatialSelfTestMeshChecksPass()
    {
        var res = O("""{"op":"run_spatial_selftest"}""").GetProperty("results").EnumerateArray()
            .Where(r => int.TryParse(r.GetProperty("test").GetString().Split(' ')[0].Replace("L1.", ""), out int n) && n >= 37 && n <= 50).ToList();
        Assert.Equal(14, res.Count);
        Assert.All(res, r => Assert.True(r.GetProperty("pass").GetBoolean(), r.ToString()));
    }
}
