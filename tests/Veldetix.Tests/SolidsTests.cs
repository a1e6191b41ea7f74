/*
 * Exercises the geometry verbs through the bridge against values worked out by hand: primitive
 * volumes and areas, surfaces built from curves, advanced surfaces, intersections and booleans,
 * curvature and mass analysis, spatial predicates and the built-in spatial self-test. O wraps a
 * verb and its argument text into one request and returns its stato_post; Hd takes the handle from
 * that; Err returns the error code. Box, Line, Circle, Plane, Vol, Area and Naked chain these, so
 * each test builds geometry and passes it on by handle. Near compares with a tolerance relative to
 * the expected value.
 */
using System.Text.Json;

namespace Veldetix.Tests;

[Collection("host")]
public class SolidsTests
{
    readonly HostFixture H;
    public SolidsTests(HostFixture h) => H = h;

    /// <summary>
    /// With $$$ raw strings, {{{x}}} interpolates, so "{{{{args}}}}" is a literal brace around
    /// args; O("ping", "") sends {"op":"ping","args":{}}.
    /// </summary>
    JsonElement O(string op, string args) => H.Ok($$$"""{"op":"{{{op}}}","args":{{{{args}}}}}""").GetProperty("stato_post");
    string Err(string op, string args) => H.Err($$$"""{"op":"{{{op}}}","args":{{{{args}}}}}""");
    string Hd(string op, string args) => O(op, args).GetProperty("handle").GetString();
    static double N(JsonElement e, string k) => e.GetProperty(k).GetDouble();
    static bool B(JsonElement e, string k) => e.GetProperty(k).GetBoolean();
    double Vol(string h) => N(O("geometry_volume", $$"""  "geom":"{{h}}" """), "volume");
    double Area(string h) => N(O("geometry_area", $$"""  "geom":"{{h}}" """), "area");
    string Box(string min, string max) => Hd("surface_box", $$""" "min":{{min}},"max":{{max}} """);
    string Line(string a, string b) => Hd("curve_line", $$""" "from":{{a}},"to":{{b}} """);
    string Circle(double r) => Hd("curve_circle", $$""" "radius":{{r}} """);
    string Plane(double x, double y) => Hd("surface_plane", $$""" "x_size":{{x}},"y_size":{{y}} """);
    double Naked(string h) => N(O("brep_naked_edges", $$""" "brep":"{{h}}" """), "count");
    /// <summary>
    /// The tolerance is rel × max(1, |want|): for want 24 and the default rel it is 2.4e-5, and for
    /// want 0.25 with rel 1e-3 it stays 1e-3.
    /// </summary>
    static void Near(double want, double got, double rel = 1e-6) => Assert.True(Math.Abs(want - got) <= rel * Math.Max(1, Math.Abs(want)), $"want {want} got {got}");

    [Fact]
    public void PrimitivesVolumesAreasAndTopology()
    {
        var box = Box("[0,0,0]", "[2,3,4]");
        // A 2 × 3 × 4 box: volume 24, area 2 × (6 + 8 + 12) = 52.
        Near(24, Vol(box)); Near(52, Area(box));
        var chk = O("brep_check", $$""" "brep":"{{box}}" """);
        Assert.True(B(chk, "valid") && B(chk, "solid") && B(chk, "manifold"));
        Assert.Equal(6, N(chk, "face_count"));
        var comp = O("brep_components", $$""" "brep":"{{box}}" """);
        // A box has 6 faces, 12 edges and 8 vertices.
        Assert.Equal(new[] { 6.0, 12, 8 }, new[] { N(comp, "face_count"), N(comp, "edge_count"), N(comp, "vertex_count") });
        // A unit sphere holds 4π/3 within 1%.
        Near(4 * Math.PI / 3, Vol(Hd("surface_sphere", """ "center":[0,0,0],"radius":1 """)), 0.01);
        foreach (var cap in new[] { true, false })
        {
            // Capped cylinders and cones have no naked edges; uncapped ones do.
            Assert.Equal(cap, Naked(Hd("surface_cylinder", $$""" "radius":1,"height":2,"cap":{{(cap ? "true" : "false")}} """)) == 0);
            Assert.Equal(cap, Naked(Hd("surface_cone", $$""" "radius":1,"height":2,"cap":{{(cap ? "true" : "false")}} """)) == 0);
        }
        // Without a cap argument the cylinder is still a solid: π × 1² × 2 = 2π.
        Near(2 * Math.PI, Vol(Hd("surface_cylinder", """ "radius":1,"height":2 """)), 0.01);
        // An open plane has no volume, which the engine reports as an error.
        Assert.Equal("ENGINE", Err("geometry_volume", $$""" "geom":"{{Plane(4, 3)}}" """));
    }

    [Fact]
    public void SurfacesFromCurves()
    {
        string l1 = Line("[0,0,0]", "[10,0,0]"), l2 = Line("[0,5,3]", "[10,5,3]"), circle = Circle(1);
        // The two 10-long lines are offset by (0,5,3), so the ruled strip is sqrt(25 + 9) = √34
        // wide.
        Near(10 * Math.Sqrt(34), Area(Hd("surface_loft", $$""" "curves":["{{l1}}","{{l2}}"] """)));
        var plane = Plane(4, 3);
        Near(12, Area(plane));
        // Circumference 2π times height 2.
        Near(4 * Math.PI, Area(Hd("surface_extrude", $$""" "curve":"{{circle}}","vector":[0,0,2] """)), 0.01);
        // A cone of radius 1 and height 3 has lateral area π × r × slant, with slant sqrt(1 + 9) =
        // √10.
        Near(Math.PI * Math.Sqrt(10), Area(Hd("surface_extrude_point", $$""" "curve":"{{circle}}","point":[0,0,3] """)), 0.01);
        var side = Line("[1,0,0]", "[1,0,2]");
        // Revolving a 2-long vertical line at distance 1 around z gives a cylinder wall of 2π × 1
        // × 2.
        Near(4 * Math.PI, Area(Hd("surface_revolve", $$""" "curve":"{{side}}","axis_point":[0,0,0],"axis_dir":[0,0,1] """)), 0.01);
        var rail = Line("[0,0,0]", "[0,0,10]");
        // Circle circumference 2π along a 10-long rail.
        Near(20 * Math.PI, Area(Hd("surface_sweep1", $$""" "rail":"{{rail}}","sections":["{{circle}}"] """)), 0.01);
        var rail2 = Line("[4,0,0]", "[4,0,10]"); var prof = Line("[0,0,0]", "[4,0,0]");
        // A 4-long profile between two parallel 10-long rails spans a 4 × 10 rectangle.
        Near(40, Area(Hd("surface_sweep2", $$""" "rail1":"{{rail}}","rail2":"{{rail2}}","sections":["{{prof}}"] """)));
        var sq1 = Hd("curve_polyline", """ "points":[[-0.5,0,-0.5],[0.5,0,-0.5],[0.5,0,0.5],[-0.5,0,0.5]],"closed":true """);
        var arc = Hd("curve_arc_3pt", """ "a":[0,0,0],"b":[5,5,0],"c":[10,0,0] """);
        // The arc through (0,0,0), (5,5,0) and (10,0,0) is a half circle of radius 5, length 5π;
        // sweeping a unit square centred on it and capping it gives 1 × 5π.
        Near(5 * Math.PI, Vol(Hd("brep_cap", $$""" "brep":"{{Hd("surface_sweep1", $$$""" "rail":"{{{arc}}}","sections":["{{{sq1}}}"] """)}}" """)), 0.01);
        // Radius 1 over length 10 gives π × 10.
        Near(10 * Math.PI, Vol(Hd("surface_pipe", $$""" "curve":"{{rail}}","radius":1,"cap":"flat" """)), 0.01);
        Assert.Equal("Brep", O("surface_patch", """ "points":[[0,0,0],[10,0,0],[10,10,1],[0,10,0],[5,5,2]] """).GetProperty("kind").GetString());
        var sq = Hd("curve_polyline", """ "points":[[0,0,0],[4,0,0],[4,3,0],[0,3,0]],"closed":true """);
        Near(12, Area(Hd("surface_patch", $$""" "curves":["{{sq}}"] """)));
        Near(12, Area(Hd("surface_boundary", $$""" "curves":["{{sq}}"] """)));
        // The trim plane sits on the box's top face, which is removed; its rim leaves 4 naked
        // edges, and capping restores the full 24.
        var open = Hd("brep_trim", $$""" "brep":"{{Box("[0,0,0]", "[2,3,4]")}}","plane":{"origin":[0,0,4],"normal":[0,0,1]} """);
        Assert.Equal(4, Naked(open));
        Near(24, Vol(Hd("brep_cap", $$""" "brep":"{{open}}" """)));
        var off = Hd("surface_offset", $$""" "brep":"{{plane}}","distance":1 """);
        // The offset plane's area centroid sits at z = 1, one unit along the normal of the z = 0
        // plane.
        Near(1, O("mass_properties", $$""" "geom":"{{off}}" """).GetProperty("area_centroid")[2].GetDouble());
        // The domain [1,2] × [0,1] covers 1 × 1 on the 4 × 3 plane, so its parameters run in model
        // units from 0.
        Near(1, Area(Hd("surface_subsrf", $$""" "surface":"{{plane}}","domain_u":[1,2],"domain_v":[0,1] """)));
        var ev = O("surface_evaluate", $$""" "surface":"{{plane}}","u":1,"v":2 """);
        // At (u,v) = (1,2) the point is (1,2,0) and the normal (0,0,1), rounded to 9 decimals.
        Assert.Equal(new[] { 1.0, 2, 0, 0, 0, 1 }, ev.GetProperty("point").EnumerateArray().Concat(ev.GetProperty("normal").EnumerateArray()).Select(x => Math.Round(x.GetDouble(), 9)));
        Near(5, N(O("surface_closest_point", $$""" "surface":"{{plane}}","point":[1,1,5] """), "distance"));
        // 3 × 2 divisions give 6 points.
        Assert.Equal(6, N(O("surface_divide", $$""" "surface":"{{plane}}","u_count":3,"v_count":2 """), "count"));
    }

    [Fact]
    public void AdvancedSurfaces()
    {
        string a = Line("[0,0,0]", "[5,0,0]"), b = Line("[5,0,0]", "[5,5,0]"), c = Line("[0,5,0]", "[5,5,0]"), d = Line("[0,0,0]", "[0,5,0]");
        // The four lines are the edges of a 5 × 5 square.
        Near(25, Area(Hd("surface_edge", $$""" "curves":["{{a}}","{{b}}","{{c}}","{{d}}"] """)));
        // Three lines in each direction at 0, 5 and 10, each 10 long, form a 10 × 10 net.
        var net = Enumerable.Range(0, 3).SelectMany(i => new[] { Line($"[0,{i * 5},0]", $"[10,{i * 5},0]"), Line($"[{i * 5},0,0]", $"[{i * 5},10,0]") });
        Near(100, Area(Hd("surface_network", $$""" "curves":[{{string.Join(",", net.Select(h => $"\"{h}\""))}}] """)));
        // Three corners make a triangle of ½ × 4 × 3 = 6; four make a 4 × 3 rectangle.
        Near(6, Area(Hd("surface_corners", """ "a":[0,0,0],"b":[4,0,0],"c":[0,3,0] """)));
        Near(12, Area(Hd("surface_corners", """ "a":[0,0,0],"b":[4,0,0],"c":[4,3,0],"d":[0,3,0] """)));
        // k / 4 and k % 4 lay 16 points on a 4 × 4 integer grid from 0 to 3, spanning 3 × 3 = 9.
        var grid = string.Join(",", Enumerable.Range(0, 16).Select(k => $"[{k / 4},{k % 4},0]"));
        var fp = Hd("surface_from_points", $$""" "points":[{{grid}}],"u_count":4,"v_count":4 """);
        Near(9, Area(fp), 1e-3);
        var iso = Hd("surface_isocurve", $$""" "surface":"{{Plane(4, 3)}}","direction":"v","param":1 """);
        Near(3, N(O("curve_length", $$""" "curve":"{{iso}}" """), "length"));
        var side = Hd("surface_cylinder", """ "radius":1,"height":2,"cap":false """);
        var flat = O("surface_unroll", $$""" "surface":"{{side}}" """).GetProperty("handle").GetString();
        // Unrolling a developable cylinder wall keeps its area, and the flat result lies in z = 0.
        Near(Area(side), Area(flat), 1e-9);
        Assert.Equal(0, O("mass_properties", $$""" "geom":"{{flat}}" """).GetProperty("area_centroid")[2].GetDouble(), 9);
        var sphere = Hd("surface_sphere", """ "center":[0,0,0],"radius":1 """);
        // A sphere is doubly curved and cannot be unrolled.
        Assert.Equal("ENGINE", Err("surface_unroll", $$""" "surface":"{{sphere}}" """));
        var se = O("surface_evaluate", $$""" "surface":"{{sphere}}","u":0.2,"v":0.3,"normalized":true """);
        // On a unit sphere at the origin, the unit normal at a point equals the point itself, so a
        // dot product near 1 means the normal faces outward.
        Assert.True(se.GetProperty("point").EnumerateArray().Zip(se.GetProperty("normal").EnumerateArray()).Sum(p => p.First.GetDouble() * p.Second.GetDouble()) > 0.99);
        string p1 = Plane(2, 2), p2 = Hd("surface_corners", """ "a":[2,0,0],"b":[4,0,0],"c":[4,2,0],"d":[2,2,0] """);
        // The two 2 × 2 squares share the edge x = 2; merging them gives one brep with 2 faces.
        Assert.Equal(2, N(O("brep_check", $$""" "brep":"{{Hd("surface_merge", $$$""" "a":"{{{p1}}}","b":"{{{p2}}}" """)}}" """), "face_count"));
        var far = Hd("surface_corners", """ "a":[10,0,0],"b":[11,0,0],"c":[11,1,0],"d":[10,1,0] """);
        // The far square touches neither, so joining three pieces leaves 2.
        Assert.Equal(2, N(O("brep_join", $$""" "breps":["{{p1}}","{{p2}}","{{far}}"] """), "count"));
        var box = Box("[0,0,0]", "[2,3,4]");
        foreach (var type in new[] { "fillet", "chamfer" })
        {
            var f = Hd("brep_fillet_edges", $$""" "brep":"{{box}}","radius":0.5,"type":"{{type}}" """);
            double v = Vol(f);
            // Rounding or cutting the edges removes material, so the volume drops below 24 but
            // stays above 20.
            Assert.InRange(v, 20, 23.9);
        }
        // Planes spaced 1 apart from z = 0 to z = 4 give 5 sections.
        Assert.Equal(5, N(O("brep_contour", $$""" "geom":"{{box}}","start":[0,0,0],"end":[0,0,4],"distance":1 """), "count"));
    }

    [Fact]
    public void IntersectionsBooleansAndProjections()
    {
        // b1 spans [0,2]×[0,3]×[0,4] and b2 [1,3]×[1,4]×[1,5]; their overlap is 1 × 2 × 3 = 6.
        string b1 = Box("[0,0,0]", "[2,3,4]"), b2 = Box("[1,1,1]", "[3,4,5]");
        // The line along x at y = 1, z = 1 enters at x = 0 and leaves at x = 2.
        Assert.Equal(2, N(O("curve_brep_intersect", $$""" "curve":"{{Line("[-1,1,1]", "[5,1,1]")}}","brep":"{{b1}}" """), "count"));
        Assert.True(B(O("brep_brep_intersect", $$""" "a":"{{b1}}","b":"{{b2}}" """), "intersects"));
        var sec = O("brep_plane_section", $$""" "brep":"{{b1}}","plane":{"origin":[0,0,2],"normal":[0,0,1]} """);
        Assert.Equal(1, sec.GetProperty("curves").GetArrayLength());
        // The section at z = 2 is one 2 × 3 rectangle with perimeter 10.
        Near(10, N(O("curve_length", $$""" "curve":"{{sec.GetProperty("curves")[0].GetString()}}" """), "length"));
        // 24 + 24 − 6 = 42, then 24 − 6 = 18 and the overlap of 6.
        Near(42, Vol(Hd("boolean_union", $$""" "breps":["{{b1}}","{{b2}}"] """)));
        Near(18, Vol(Hd("boolean_difference", $$""" "a":"{{b1}}","b":"{{b2}}" """)));
        Near(6, Vol(Hd("boolean_intersection", $$""" "a":"{{b1}}","b":"{{b2}}" """)));
        Assert.Equal("ENGINE", Err("boolean_union", $$""" "breps":["{{b1}}","{{Plane(1, 1)}}"] """));
        var split = O("brep_split", $$""" "brep":"{{b1}}","cutter":"{{Box("[-1,-1,1]", "[5,5,9]")}}" """);
        Assert.Equal(2, N(split, "count"));
        // The cutter splits b1 at z = 1; the two pieces' areas sum to the box's 52, so the split
        // adds no cap faces.
        Near(52, split.GetProperty("handles").EnumerateArray().Sum(h => Area(h.GetString())));
        // 16 is the bottom face of 6 plus a 10 × 1 band of sides: the part below z = 1, on the
        // side opposite the normal.
        Near(16, Area(Hd("brep_trim", $$""" "brep":"{{b1}}","plane":{"origin":[0,0,1],"normal":[0,0,1]} """)));
        var axis = O("curve_brep_intersect", $$""" "curve":"{{Line("[0,0,-5]", "[0,0,5]")}}","brep":"{{Hd("surface_sphere", """ "center":[0,0,0],"radius":2 """)}}" """);
        // The z axis meets a radius 2 sphere at z = −2 and z = 2, sorted for the comparison.
        Assert.Equal(new[] { -2.0, 2 }, axis.GetProperty("points").EnumerateArray().Select(p => Math.Round(p[2].GetDouble(), 9)).Order());
        // The line starts on the plane at z = 0, which counts as one hit.
        Assert.Equal(1, N(O("curve_surface_intersect", $$""" "curve":"{{Line("[1,1,0]", "[1,1,3]")}}","surface":"{{Plane(4, 3)}}" """), "count"));
        var cs = O("curve_surface_intersect", $$""" "curve":"{{Line("[1,1,-1]", "[1,1,5]")}}","surface":"{{Plane(4, 3)}}" """);
        Assert.Equal(new[] { 1.0, 1, 0 }, cs.GetProperty("points")[0].EnumerateArray().Select(x => Math.Round(x.GetDouble(), 9)));
        var pp = O("project_points", $$""" "points":[[1,1,10]],"breps":["{{b1}}"] """).GetProperty("points");
        // (1,1,10) lands on the box's top face at z = 4.
        Assert.Equal(new[] { 1.0, 1, 4 }, pp[0].EnumerateArray().Select(x => Math.Round(x.GetDouble(), 9)));
        var wall = Box("[-5,-10,0]", "[5,-8,10]");
        // The ray travels 5 in y and rises 2.5 to hit b1 at (1,0,3.5); reflected to (0,−1,0.5), it
        // travels 8 to the wall's face at y = −8, rising 4 to z = 7.5.
        var ray = O("ray_shoot", $$""" "point":[1,-5,1],"direction":[0,1,0.5],"geometry":["{{b1}}","{{wall}}"],"max_bounces":3 """).GetProperty("points");
        Assert.Equal(new[] { 1.0, 0, 3.5 }, ray[0].EnumerateArray().Select(x => Math.Round(x.GetDouble(), 9)));
        Assert.Equal(new[] { 1.0, -8, 7.5 }, ray[1].EnumerateArray().Select(x => Math.Round(x.GetDouble(), 9)));
        var circ = Hd("curve_circle", """ "radius":0.5,"center":[1,1.5,10] """);
        // The circle sits above the box, within its footprint, and projects as two curves.
        Assert.Equal(2, N(O("curve_project", $$""" "curve":"{{circ}}","brep":"{{b1}}" """), "count"));
    }

    [Fact]
    public void Analysis()
    {
        // A circle of radius 2 has curvature radius 2 at any parameter.
        Near(2, N(O("curve_curvature", $$""" "curve":"{{Circle(2)}}","t":0.3,"normalized":true """), "radius"), 1e-4);
        // The sphere handle is spliced in with Replace instead of interpolation.
        var sc = O("surface_curvature", """ "surface":"{{S}}","u":0.4,"v":0.5,"normalized":true """.Replace("{{S}}", Hd("surface_sphere", """ "center":[0,0,0],"radius":2 """)));
        // For radius 2, Gaussian curvature is 1/r² = 0.25 and a principal curvature has magnitude
        // 1/r = 0.5; its sign depends on normal direction, hence Abs.
        Near(0.25, N(sc, "gaussian"), 1e-3); Near(0.5, Math.Abs(N(sc, "kappa1")), 1e-3);
        var box = Box("[0,0,0]", "[2,3,4]");
        var ne = O("brep_naked_edges", $$""" "brep":"{{box}}" """);
        Assert.True(B(ne, "closed")); Assert.Equal(4, Naked(Plane(4, 3)));
        var mp = O("mass_properties", $$""" "geom":"{{box}}" """);
        Near(24, N(mp, "volume")); Near(52, N(mp, "area"));
        // The 2 × 3 × 4 box's centroid is its centre (1, 1.5, 2).
        Assert.Equal(new[] { 1.0, 1.5, 2 }, mp.GetProperty("volume_centroid").EnumerateArray().Select(x => Math.Round(x.GetDouble(), 9)));
        // (1,1,10) is 6 above the top face at z = 4 and (1,1,5) only 1, so the maximum is 6.
        Near(6, N(O("point_deviation", $$""" "points":[[1,1,10],[1,1,5]],"geom":"{{box}}" """), "max"));
        // The plane's normal is parallel to the pull direction, giving 90 degrees.
        Near(90, N(O("surface_draft_angle", $$""" "surface":"{{Plane(4, 3)}}","u":1,"v":1,"pull":[0,0,1] """), "draft_deg"));
        Near(90, N(O("measure_angle", """ "a":[1,0,0],"b":[0,0,0],"c":[0,1,0] """), "degrees"));
    }

    [Fact]
    public void SpatialPredicates()
    {
        var cube = Box("[0,0,0]", "[10,10,10]");
        Assert.True(B(O("point_in_solid", $$""" "id":"{{cube}}","point":[5,5,5] """), "inside"));
        // 10.001 lies just outside the face x = 10.
        Assert.Equal(new[] { true, false }, O("point_in_solid", $$""" "id":"{{cube}}","points":[[1,1,1],[10.001,5,5]] """).GetProperty("inside").EnumerateArray().Select(x => x.GetBoolean()));
        // An open plane is refused as an argument instead of failing in the engine.
        Assert.Equal("ARG_INVALID", Err("point_in_solid", $$""" "id":"{{Plane(1, 1)}}","point":[0,0,0] """));
        var cl = O("clearance_to_surface", $$""" "id":"{{cube}}","point":[5,5,4] """);
        // The nearest face from (5,5,4) is z = 0, 4 away; the signed value is negative because the
        // point is inside.
        Near(4, N(cl, "distance")); Near(-4, N(cl, "signed_distance"));
        (bool, bool) Collide(string other) { var r = O("solids_collide", $$""" "id_a":"{{cube}}","id_b":"{{other}}" """); return (B(r, "collide"), B(r, "crossing")); }
        // Collide returns (collide, crossing): an overlapping box crosses the boundary, a box
        // fully inside collides without crossing, and a distant box does neither.
        Assert.Equal((true, true), Collide(Box("[5,5,5]", "[15,15,15]")));
        Assert.Equal((true, false), Collide(Box("[4,4,4]", "[6,6,6]")));
        Assert.Equal((false, false), Collide(Box("[20,0,0]", "[22,2,2]")));
        var mesh = Hd("mesh_box", """ "min":[0,0,0],"max":[1,1,1],"x":1,"y":1,"z":1 """);
        // A mesh operand is refused as an argument.
        Assert.Equal("ARG_INVALID", Err("solids_collide", $$""" "id_a":"{{cube}}","id_b":"{{mesh}}" """));
        string sa = Box("[0,0,0]", "[2,2,2]"), sb = Box("[5,0,0]", "[7,2,2]");
        // sa spans x 0 to 2 and sb x 5 to 7, a gap of 3.
        Near(3, N(O("min_distance_solid", $$""" "id_a":"{{sa}}","id_b":"{{sb}}" """), "distance"), 1e-6);
        // The largest sphere inside a 10 cube has radius 5.
        Near(5, N(O("free_volume_fit", $$""" "solid":"{{cube}}" """), "radius"), 0.01);
        var pack = O("pack_spheres", $$""" "solid":"{{cube}}","max":2 """);
        // The count stops at the given maximum of 2.
        Assert.Equal(2, N(pack, "count"));
        var gaps = O("edge_gap_pairs", $$""" "id_a":"{{sa}}","id_b":"{{sb}}" """);
        Near(3, gaps.GetProperty("pairs")[0].GetProperty("gap").GetDouble(), 1e-6);
        var touch = O("touch_check", $$""" "id":"{{cube}}","targets":["{{Box("[10,4,4]", "[14,6,6]")}}","{{Box("[8,4,4]", "[14,6,6]")}}"] """);
        var t = touch.GetProperty("targets");
        // The first target starts at x = 10, exactly on the cube's face; the second starts at x =
        // 8 and overlaps it.
        Assert.True(B(t[0], "touches") && !B(t[0], "penetrates"));
        Assert.True(B(t[1], "touches") && B(t[1], "penetrates"));
    }

    [Fact]
    public void SpatialSelfTestPasses()
    {
        var r = O("run_spatial_selftest", "");
        // Names of any failed self-test cases go into the assertion message.
        var failed = r.GetProperty("results").EnumerateArray().Where(x => !x.GetProperty("pass").GetBoolean()).Select(x => x.GetProperty("test").GetString()).ToList();
        Assert.True(failed.Count == 0, string.Join("; ", failed));
        Assert.Equal(0, N(r, "failed"));
    }
}
