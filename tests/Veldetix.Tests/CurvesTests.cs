/*
 * Exercises the host's curve, region, transform, vector and document-predicate operations by
 * sending JSON requests through the shared HostFixture and checking the returned values against
 * hand-derived geometry. Most tests batch their steps into one "sequence" request with Seq. In
 * that request, a step that names an "assign" value can be referenced by later steps through a
 * "$ref" object, and the result array is read back by step position. Adding or removing a step
 * therefore shifts every later index used in the assertions. The work-plane test changes host-wide
 * state and resets it in a finally block, because the other tests in the collection share the same
 * host.
 */
using System.Text.Json;

namespace Veldetix.Tests;

/// <summary>
/// The xUnit collection makes these tests share one HostFixture instance and keeps them from
/// running in parallel with other tests in the same collection.
/// </summary>
[Collection("host")]
public class CurvesTests
{
    private readonly HostFixture H;
    public CurvesTests(HostFixture h) => H = h;

    /// <summary>
    /// Wraps the raw step strings into one sequence request and returns its "stato_post" array,
    /// whose elements line up one-to-one with the steps in the order given.
    /// </summary>
    private JsonElement Seq(params string[] steps) =>
        H.Ok("{\"op\":\"sequence\",\"children\":[" + string.Join(",", steps) + "]}").GetProperty("stato_post");
    /// <summary>
    /// Reads a JSON array of numbers as doubles; GetDouble throws if any element is not a number.
    /// </summary>
    private static double[] V(JsonElement e) => e.EnumerateArray().Select(x => x.GetDouble()).ToArray();
    private static double N(JsonElement e, string k) => e.GetProperty(k).GetDouble();
    /// <summary>
    /// Inclusive band check, e.g. want 5 with the default tolerance accepts anything in [4.999999,
    /// 5.000001].
    /// </summary>
    private static void Near(double want, double got, double tol = 1e-6) => Assert.InRange(got, want - tol, want + tol);
    /// <summary>
    /// Compares only the first want.Length coordinates, so a 3-element want checks x, y and z while
    /// any extra returned values are ignored.
    /// </summary>
    private static void Pt(double[] want, JsonElement got, double tol = 1e-6)
    { var g = V(got); for (int i = 0; i < want.Length; i++) Near(want[i], g[i], tol); }
    /// <summary>
    /// The args text is inserted verbatim, so it must already be a complete JSON object.
    /// </summary>
    private static string Op(string op, string args) => $"{{\"op\":\"{op}\",\"args\":{args}}}";
    /// <summary>
    /// Points a step argument at the "handle" field of the earlier step that was assigned this
    /// name.
    /// </summary>
    private static string R(string name) => $"{{\"$ref\":\"{name}.handle\"}}";
    /// <summary>
    /// Corners of a 10 by 10 axis-aligned square, used as a closed polyline in the editing test.
    /// </summary>
    private const string Square = "[[0,0],[10,0],[10,10],[0,10]]";

    [Fact]
    public void CurveCreationAndAnalysis()
    {
        // Steps are indexed o[0]..o[12] in this order; the expected values below come from a 3-4-5
        // line, a radius-2 circle and two free-form curves through fixed points.
        var o = Seq(Op("curve_line", """{"from":[0,0],"to":[3,4],"assign":"l"}"""),
            Op("curve_length", $$"""{"curve":{{R("l")}}}"""),
            Op("curve_circle", """{"radius":2,"assign":"c"}"""),
            Op("curve_length", $$"""{"curve":{{R("c")}}}"""),
            Op("curve_divide", $$"""{"curve":{{R("l")}},"count":4}"""),
            Op("curve_closest_point", $$"""{"curve":{{R("l")}},"point":[3,0]}"""),
            Op("curve_evaluate", $$"""{"curve":{{R("l")}},"t":0.5,"normalized":true}"""),
            Op("curve_domain", $$"""{"curve":{{R("l")}}}"""),
            Op("curve_nurbs", """{"points":[[0,0],[1,2],[3,2],[4,0]],"degree":3,"assign":"n"}"""),
            Op("curve_control_points", $$"""{"curve":{{R("n")}}}"""),
            Op("curve_interpolate", """{"points":[[0,0],[1,2],[3,2],[4,0],[6,1]],"assign":"i"}"""),
            Op("curve_closest_point", $$"""{"curve":{{R("i")}},"point":[3,2]}"""),
            Op("curve_divide_length", $$"""{"curve":{{R("l")}},"length":1}"""));
        Assert.Equal("Line", o[0].GetProperty("kind").GetString());
        // The line from (0,0) to (3,4) has length sqrt(9+16) = 5.
        Near(5, N(o[1], "length"));
        // Circumference of a radius-2 circle is 2*pi*2 = 4*pi, checked to 1e-12.
        Near(4 * Math.PI, N(o[3], "length"), 1e-12);
        // Dividing into 4 spans yields 5 points, spaced by (3,4)/4 = (0.75,1) from the start, as
        // the loop that follows checks.
        Assert.Equal(5, N(o[4], "count"));
        for (int k = 0; k < 5; k++) Pt(new[] { 0.75 * k, 1.0 * k, 0 }, o[4].GetProperty("points")[k]);
        // Projecting (3,0) onto the line gives t = (3*3+0*4)/25 = 0.36, so the foot is (1.08,1.44)
        // and the distance is sqrt(1.92^2+1.44^2) = 2.4.
        Pt(new[] { 1.08, 1.44, 0 }, o[5].GetProperty("point")); Near(2.4, N(o[5], "distance"));
        // Normalized t 0.5 is the midpoint (1.5,2); the unit tangent is (3,4)/5 = (0.6,0.8).
        Pt(new[] { 1.5, 2, 0 }, o[6].GetProperty("point")); Pt(new[] { 0.6, 0.8, 0 }, o[6].GetProperty("tangent"));
        // The line's domain runs 0 to 5, matching its length.
        Near(0, N(o[7], "min")); Near(5, N(o[7], "max"));
        var cps = o[9].GetProperty("points");
        // A degree-3 curve built from 4 points reports those same 4 points as control points,
        // padded with z = 0.
        Assert.Equal(4, cps.GetArrayLength()); Pt(new[] { 1.0, 2, 0 }, cps[1]); Pt(new[] { 4.0, 0, 0 }, cps[3]);
        // The interpolated curve passes through (3,2), one of its input points, so the closest
        // distance is zero.
        Near(0, N(o[11], "distance"), 1e-9);
        // Dividing a length-5 curve every 1 unit gives 6 points, ends included.
        Assert.Equal(6, N(o[12], "count"));
    }

    [Fact]
    public void CurveEditing()
    {
        // Steps o[0]..o[24]; offsets, joins, fillets and the primitive shapes are checked through
        // curve_length results at the odd positions.
        var o = Seq(Op("curve_polyline", $$"""{"points":{{Square}},"closed":true,"assign":"s"}"""),
            Op("curve_offset", $$"""{"curve":{{R("s")}},"distance":1,"assign":"o1"}"""),
            Op("curve_offset", $$"""{"curve":{{R("s")}},"distance":-1,"assign":"o2"}"""),
            Op("curve_length", $$"""{"curve":{{R("o1")}}}"""), Op("curve_length", $$"""{"curve":{{R("o2")}}}"""),
            Op("curve_line", """{"from":[0,0],"to":[1,0],"assign":"a"}"""), Op("curve_line", """{"from":[1,1],"to":[1,0],"assign":"b"}"""),
            Op("curve_join", $$"""{"curves":[{{R("a")}},{{R("b")}}],"assign":"j"}"""), Op("curve_length", $$"""{"curve":{{R("j")}}}"""),
            Op("curve_explode", $$"""{"curve":{{R("s")}}}"""),
            Op("curve_shatter", $$"""{"curve":{{R("s")}},"params":[1,3]}"""),
            Op("curve_flip", $$"""{"curve":{{R("a")}},"assign":"f"}"""), Op("curve_evaluate", $$"""{"curve":{{R("f")}},"t":0,"normalized":true}"""),
            Op("curve_extend", $$"""{"curve":{{R("a")}},"length":1,"assign":"e"}"""), Op("curve_length", $$"""{"curve":{{R("e")}}}"""),
            Op("curve_fillet", $$"""{"curve":{{R("s")}},"radius":1,"assign":"fi"}"""), Op("curve_length", $$"""{"curve":{{R("fi")}}}"""),
            Op("curve_polygon", """{"radius":1,"sides":6,"assign":"pg"}"""), Op("curve_length", $$"""{"curve":{{R("pg")}}}"""),
            Op("curve_rectangle", """{"width":3,"height":2,"assign":"re"}"""), Op("curve_length", $$"""{"curve":{{R("re")}}}"""),
            Op("curve_ellipse", """{"r1":3,"r2":2,"assign":"el"}"""), Op("curve_length", $$"""{"curve":{{R("el")}}}"""),
            Op("curve_arc_3pt", """{"a":[1,0],"b":[0,1],"c":[-1,0],"assign":"ar"}"""), Op("curve_length", $$"""{"curve":{{R("ar")}}}"""));
        // The offset sign's direction is not asserted, so the two lengths are sorted: the inward 8
        // by 8 square gives 32 and the outward 12 by 12 square gives 48, with sharp corners.
        var lens = new[] { N(o[3], "length"), N(o[4], "length") }.OrderBy(x => x).ToArray();
        Near(32, lens[0]); Near(48, lens[1]);
        // Lines a and b share the end point (1,0), so joining yields one curve of length 1 + 1 =
        // 2.
        Assert.Equal(1, N(o[7], "count")); Near(2, N(o[8], "length"));
        // Exploding the closed square gives its 4 sides; shattering at two parameters of a closed
        // curve gives 2 pieces.
        Assert.Equal(4, N(o[9], "count"));
        Assert.Equal(2, N(o[10], "count"));
        // After flipping, normalized t 0 is the old end of line a, (1,0,0).
        Pt(new[] { 1.0, 0, 0 }, o[12].GetProperty("point"));
        // Extending the unit line by 1 gives length 3, so the extension is applied at both ends.
        Near(3, N(o[14], "length"));
        // A radius-1 fillet trims 1 unit from each side at each of the 4 corners (40 - 8) and adds
        // four quarter circles, one full circle of 2*pi.
        Near(40 - 8 + 2 * Math.PI, N(o[16], "length"), 1e-6);
        // A regular hexagon's side equals its radius, so 6 * 1 = 6; the 3 by 2 rectangle's
        // perimeter is 10.
        Near(6, N(o[18], "length")); Near(10, N(o[20], "length"));
        // Perimeter of the 3 by 2 ellipse, checked only to 1e-3.
        Near(15.8654395893, N(o[22], "length"), 1e-3);
        // The three points lie on the unit circle and span half of it, so the arc length is pi.
        Assert.Equal("Arc", o[23].GetProperty("kind").GetString()); Near(Math.PI, N(o[24], "length"));
        // A 2-sided polygon is rejected; H.Err returns the error code of a failed request.
        Assert.Equal("ARG_INVALID", H.Err(Op("curve_polygon", """{"radius":1,"sides":2}""")));
    }

    [Fact]
    public void CurveAdvancedAndFrames()
    {
        // Steps o[0]..o[17]; lines a and b are disjoint, with a ending at (1,0) and b starting at
        // (3,1).
        var o = Seq(Op("curve_line", """{"from":[0,0],"to":[1,0],"assign":"a"}"""), Op("curve_line", """{"from":[3,1],"to":[4,1],"assign":"b"}"""),
            Op("curve_blend", $$"""{"a":{{R("a")}},"b":{{R("b")}},"assign":"bl"}"""),
            Op("curve_evaluate", $$"""{"curve":{{R("bl")}},"t":1,"normalized":true}"""),
            Op("curve_tween", $$"""{"a":{{R("a")}},"b":{{R("b")}},"count":3}"""),
            Op("curve_mean", $$"""{"a":{{R("a")}},"b":{{R("b")}},"assign":"m"}"""),
            Op("curve_evaluate", $$"""{"curve":{{R("m")}},"t":0,"normalized":true}"""),
            Op("curve_interpolate", """{"points":[[0,0],[1,2],[3,2],[4,0],[6,1]],"assign":"i"}"""),
            Op("curve_rebuild", $$"""{"curve":{{R("i")}},"count":6,"assign":"rb"}"""), Op("curve_control_points", $$"""{"curve":{{R("rb")}}}"""),
            Op("curve_fair", $$"""{"curve":{{R("i")}},"tolerance":0.05}"""),
            Op("curve_polyline", """{"points":[[0,0],[1,0],[2,0]],"assign":"p"}"""),
            Op("curve_simplify", $$"""{"curve":{{R("p")}}}"""),
            Op("curve_line", """{"from":[0,0,5],"to":[3,4,7],"assign":"z"}"""),
            Op("curve_project_to_plane", $$"""{"curve":{{R("z")}},"assign":"pr"}"""),
            Op("curve_evaluate", $$"""{"curve":{{R("pr")}},"t":1,"normalized":true}"""),
            Op("curve_circle", """{"radius":2,"assign":"c"}"""),
            Op("curve_frames", $$"""{"curve":{{R("c")}},"count":4}"""));
        // The blend ends where b starts, (3,1,0).
        Pt(new[] { 3.0, 1, 0 }, o[3].GetProperty("point"));
        Assert.Equal(3, N(o[4], "count"));
        // The mean curve starts halfway between the starts (0,0) and (3,1), at (1.5,0.5,0).
        Pt(new[] { 1.5, 0.5, 0 }, o[6].GetProperty("point"));
        // Rebuilding with count 6 yields 6 control points.
        Assert.Equal(6, N(o[9], "count"));
        Assert.Equal("Curve", o[10].GetProperty("kind").GetString());
        // A polyline through three collinear points simplifies to a single Line.
        Assert.Equal("Line", o[12].GetProperty("kind").GetString());
        // The end (3,4,7) projects to (3,4,0); no plane is passed, and the result shows z being
        // dropped.
        Pt(new[] { 3.0, 4, 0 }, o[15].GetProperty("point"));
        Assert.Equal(4, N(o[17], "count"));
        // Each frame's plane normal matches the curve tangent at that point, so the planes are
        // perpendicular to the circle.
        for (int k = 0; k < 4; k++)
            Pt(V(o[17].GetProperty("tangents")[k]), o[17].GetProperty("planes")[k].GetProperty("normal"), 1e-6);
        // With 4 evenly spaced frames, the second point is a quarter turn around the radius-2
        // circle, at (0,2,0).
        Pt(new[] { 0.0, 2, 0 }, o[17].GetProperty("points")[1]);
    }

    [Fact]
    public void RegionBooleansAndIntersections()
    {
        // Squares a = [0,4]x[0,4] and b = [2,6]x[2,6] overlap in a 2 by 2 patch of area 4.
        var o = Seq(Op("curve_polyline", """{"points":[[0,0],[4,0],[4,4],[0,4]],"closed":true,"assign":"a"}"""),
            Op("curve_polyline", """{"points":[[2,2],[6,2],[6,6],[2,6]],"closed":true,"assign":"b"}"""),
            Op("region_union", $$"""{"curves":[{{R("a")}},{{R("b")}}],"assign":"u"}"""), Op("geometry_area", $$"""{"geom":{{R("u")}}}"""),
            Op("region_difference", $$"""{"a":{{R("a")}},"b":[{{R("b")}}],"assign":"d"}"""), Op("geometry_area", $$"""{"geom":{{R("d")}}}"""),
            Op("region_intersection", $$"""{"a":{{R("a")}},"b":{{R("b")}},"assign":"x"}"""), Op("geometry_area", $$"""{"geom":{{R("x")}}}"""),
            Op("curve_line", """{"from":[0,0],"to":[10,0],"assign":"l"}"""), Op("curve_circle", """{"center":[5,0],"radius":3,"assign":"c"}"""),
            Op("curve_curve_intersect", $$"""{"a":{{R("l")}},"b":{{R("c")}}}"""),
            Op("curve_plane_intersect", $$"""{"plane":{"origin":[5,0,0],"normal":[1,0,0]},"curve":{{R("c")}}}"""));
        // Union area is 16 + 16 - 4 = 28; difference is 16 - 4 = 12; intersection is 4; each
        // result is a single region.
        Assert.Equal(1, N(o[2], "count")); Near(28, N(o[3], "area"), 1e-6);
        Assert.Equal(1, N(o[4], "count")); Near(12, N(o[5], "area"), 1e-6);
        Assert.Equal(1, N(o[6], "count")); Near(4, N(o[7], "area"), 1e-6);
        // The order of intersection points is not asserted, so the x values are sorted; the line y
        // = 0 meets the circle centred at (5,0) with radius 3 at x = 2 and x = 8.
        var xs = o[10].GetProperty("points").EnumerateArray().Select(p => V(p)[0]).OrderBy(x => x).ToArray();
        Assert.Equal(2, xs.Length); Near(2, xs[0]); Near(8, xs[1]);
        // The plane x = 5 passes through the circle's centre and cuts it at y = -3 and y = 3.
        var ys = o[11].GetProperty("points").EnumerateArray().Select(p => V(p)[1]).OrderBy(x => x).ToArray();
        Assert.Equal(2, ys.Length); Near(-3, ys[0]); Near(3, ys[1]);
    }

    [Fact]
    public void HandlesBakePlanesAndNumbers()
    {
        // Steps o[0]..o[14]; "$ref":"b.id" reads the document id that the bake step returns, not a
        // handle.
        var o = Seq(Op("curve_line", """{"from":[1,2,3],"to":[4,6,3],"assign":"l"}"""),
            Op("bake", $$"""{"handle":{{R("l")}},"assign":"b"}"""),
            Op("measure_bbox", """{"id":{"$ref":"b.id"}}"""),
            Op("to_handle", """{"id":{"$ref":"b.id"},"assign":"t"}"""),
            Op("list_handles", "{}"),
            Op("free_handle", $$"""{"handle":{{R("t")}}}"""),
            Op("plane_xy", """{"origin":[1,2,3]}"""), Op("plane_from_normal", """{"origin":[0,0,0],"normal":[0,0,2]}"""),
            Op("plane_3pt", """{"a":[0,0,0],"b":[1,0,0],"c":[0,1,0]}"""),
            Op("range", """{"start":0,"stop":1,"count":5}"""), Op("series", """{"start":2,"step":3,"count":3}"""),
            Op("random", """{"count":3,"seed":7}"""), Op("random", """{"count":3,"seed":7}"""),
            Op("clear_handles", "{}"), Op("list_handles", "{}"));
        // The line lies at constant z, so its bounding box runs exactly from one endpoint to the
        // other.
        Pt(new[] { 1.0, 2, 3 }, o[2].GetProperty("min")); Pt(new[] { 4.0, 6, 3 }, o[2].GetProperty("max"));
        Assert.Equal("Line", o[3].GetProperty("kind").GetString());
        // The listing runs before the free step, so it still contains the handle created by
        // to_handle.
        Assert.Contains(o[4].GetProperty("handles").EnumerateArray(), h => h.GetProperty("handle").GetString() == o[3].GetProperty("handle").GetString());
        Assert.True(o[5].GetProperty("freed").GetBoolean());
        // The normal [0,0,2] comes back unit length; for the three points a, b, c the normal is
        // (b-a) x (c-a) = +z.
        Pt(new[] { 1.0, 2, 3 }, o[6].GetProperty("origin")); Pt(new[] { 0.0, 0, 1 }, o[7].GetProperty("normal")); Pt(new[] { 0.0, 0, 1 }, o[8].GetProperty("normal"));
        // The range includes both ends: 5 values from 0 to 1 in steps of 0.25.
        Assert.Equal(new[] { 0, 0.25, 0.5, 0.75, 1 }, V(o[9].GetProperty("values")));
        // The series starts at 2 and adds 3 each step: 2, 5, 8.
        Assert.Equal(new[] { 2.0, 5, 8 }, V(o[10].GetProperty("values")));
        // Two calls with the same seed must produce identical values.
        Assert.Equal(V(o[11].GetProperty("values")), V(o[12].GetProperty("values")));
        Assert.Equal(0, N(o[14], "count"));
        Assert.Equal("ARG_INVALID", H.Err(Op("random", """{"count":-1,"seed":1}""")));
    }

    /// <summary>
    /// Runs a two-step sequence that creates a curve named "h" and bakes it, returning the baked
    /// document id; args must be a JSON object text starting with "{", whose remaining content is
    /// appended after the assign key.
    /// </summary>
    private string Bake(string curveOp, string args) =>
        Seq(Op(curveOp, "{\"assign\":\"h\"," + args[1..]), Op("bake", $$"""{"handle":{{R("h")}}}"""))[1].GetProperty("id").GetString();
    /// <summary>
    /// Closed square with its lower-left corner at (x,y) and side w, e.g. Poly(12,0,2) gives
    /// corners (12,0), (14,0), (14,2), (12,2).
    /// </summary>
    private static string Poly(double x, double y, double w) => $"{{\"points\":[[{x},{y}],[{x + w},{y}],[{x + w},{y + w}],[{x},{y + w}]],\"closed\":true}}";

    [Fact]
    public void PredicatesOnDocumentCurves()
    {
        // Layout: sq = [0,10]^2, sq2 = [5,15]^2, far = [20,30]x[0,10], near = [12,14]x[0,2], hole
        // = [1,4]^2 inside sq.
        string sq = Bake("curve_polyline", Poly(0, 0, 10)), sq2 = Bake("curve_polyline", Poly(5, 5, 10)),
            far = Bake("curve_polyline", Poly(20, 0, 10)), near = Bake("curve_polyline", Poly(12, 0, 2)), hole = Bake("curve_polyline", Poly(1, 1, 3));
        var o = Seq(Op("discretize_curve", $$"""{"id":"{{sq}}","count":4}"""), Op("get_vertices", $$"""{"id":"{{sq}}"}"""),
            Op("point_in_closed_curve", $$"""{"id":"{{sq}}","point":[5,5]}"""),
            Op("point_in_closed_curve", $$"""{"id":"{{sq}}","points":[[5,5],[15,5]]}"""),
            Op("point_on_curve", $$"""{"id":"{{sq}}","point":[10,5]}"""), Op("is_closed", $$"""{"id":"{{sq}}"}"""),
            Op("intersect", $$"""{"id_a":"{{sq}}","id_b":"{{sq2}}"}"""), Op("min_distance", $$"""{"id_a":"{{sq}}","id_b":"{{far}}"}"""),
            Op("check_overlaps", $$"""{"id":"{{sq}}","others":["{{sq2}}","{{far}}"]}"""),
            Op("intersecting_with", $$"""{"id":"{{sq}}","candidates":["{{sq2}}","{{far}}"]}"""),
            Op("intersecting_with", $$"""{"id":"{{sq}}"}"""),
            Op("adjacency_pairs", $$"""{"ids":["{{sq}}","{{far}}","{{near}}"],"threshold":3}"""),
            Op("cluster_by_proximity", """{"points":[[0,0],[1,0],[20,0],[21,0]],"max_clusters":2}"""),
            Op("cluster_by_proximity", $$"""{"ids":["{{sq}}","{{near}}","{{far}}"],"max_clusters":2}"""),
            Op("find_largest_inscribed_rect", $$"""{"id":"{{sq}}"}"""),
            Op("find_largest_inscribed_rect", $$"""{"id":"{{sq}}","exclude":["{{hole}}"],"clearance":0.5}"""),
            Op("check_self_intersection", """{"points":[[0,0],[2,2],[2,0],[0,2]]}"""),
            Op("check_self_intersection", """{"points":[[0,0],[2,0],[2,2],[0,2]]}"""));
        Assert.Equal(4, N(o[0], "count")); Assert.Equal(5, N(o[1], "count"));   // closed: 4 segments, 4 points
        Assert.True(o[2].GetProperty("inside").GetBoolean());
        Assert.Equal(new[] { true, false }, o[3].GetProperty("inside").EnumerateArray().Select(b => b.GetBoolean()));
        Assert.True(o[4].GetProperty("on").GetBoolean()); Assert.True(o[5].GetProperty("closed").GetBoolean());
        // The boundaries of sq and sq2 cross at (10,5) and (5,10); the gap from sq to far along x
        // is 20 - 10 = 10.
        Assert.Equal(2, N(o[6], "count")); Near(10, N(o[7], "distance"));
        // Only sq2 overlaps sq, so one hit is reported and the result is not clear.
        Assert.False(o[8].GetProperty("clear").GetBoolean()); Assert.Equal(1, o[8].GetProperty("hits").GetArrayLength());
        Assert.Equal(new[] { sq2 }, o[9].GetProperty("ids").EnumerateArray().Select(x => x.GetString()));
        // Without candidates the whole document is searched, and other baked curves may also be
        // returned, so only containment is checked.
        Assert.Contains(sq2, o[10].GetProperty("ids").EnumerateArray().Select(x => x.GetString()));
        // With threshold 3, only sq and near qualify (gap 12 - 10 = 2); near to far is 6 and sq to
        // far is 10.
        Assert.Equal(1, N(o[11], "count")); Assert.Equal(new[] { sq, near }, o[11].GetProperty("pairs")[0].EnumerateArray().Select(x => x.GetString()));
        // The points form two tight groups, {0,1} and {20,21}, which become the two clusters.
        Assert.Equal(2, N(o[12], "count"));
        Assert.Equal(2, N(o[13], "count"));
        double full = N(o[14], "area"), less = N(o[15], "area");
        // The clear 10 by 10 square allows more than 80; excluding hole plus 0.5 clearance reduces
        // the area but keeps it above 20.
        Assert.True(full > 80, full.ToString()); Assert.True(less < full && less > 20, less.ToString());
        // The first point order draws a bow tie whose diagonals cross; the second traces a plain
        // square.
        Assert.True(o[16].GetProperty("self_intersects").GetBoolean()); Assert.False(o[17].GetProperty("self_intersects").GetBoolean());
    }

    [Fact]
    public void WorkPlaneAndFrameAwarePredicates()
    {
        // The normal (0,1,1) tilts the plane 45 degrees about the x axis; both curves are baked on
        // this plane.
        const string tilted = """{"origin":[1,2,3],"normal":[0,1,1]}""";
        string circ = Bake("curve_circle", $$"""{"radius":5,"plane":{{tilted}}}""");
        string sq = Bake("curve_rectangle", $$"""{"width":10,"height":10,"plane":{{tilted}}}""");
        // The work plane is host-wide state, so the finally block clears it even when an assertion
        // fails.
        try
        {
            var set = H.Ok(Op("set_work_plane", $$"""{"plane":{{tilted}},"save_as":"inclinato"}"""));
            Assert.False(set.GetProperty("stato_post").GetProperty("default").GetBoolean());
            // While a work plane is set, responses carry a "frame" member, including the response
            // to an unrelated ping.
            Assert.True(set.TryGetProperty("frame", out _) && H.Ok("""{"op":"ping"}""").TryGetProperty("frame", out _), set.ToString());
            Assert.Contains("work_frame", H.Ok("""{"op":"get_state_hash"}""").ToString());
            double s = Math.Sqrt(0.5);
            // The offsets (1,s,-s) and (6,0,0) from the origin are both perpendicular to the
            // normal (0,1,1), so they lie in the plane; their lengths are sqrt(2), inside the
            // radius 5, and 6, outside it.
            double[] inPt = { 1 + 1, 2 + s, 3 - s }, outPt = { 1 + 6, 2, 3 };
            var pin = H.Ok(Op("point_in_closed_curve", $$"""{"id":"{{circ}}","points":[[{{string.Join(",", inPt)}}],[{{string.Join(",", outPt)}}]]}""")).GetProperty("stato_post");
            Assert.Equal(new[] { true, false }, pin.GetProperty("inside").EnumerateArray().Select(b => b.GetBoolean()));
            var ir = H.Ok(Op("find_largest_inscribed_rect", $$"""{"id":"{{sq}}"}""")).GetProperty("stato_post");
            // The 10 by 10 square on the tilted plane still yields an inscribed rectangle of more
            // than 80.
            Assert.True(N(ir, "area") > 80);
            var bb = H.Ok(Op("measure_bbox", $$"""{"id":"{{sq}}"}""")).GetProperty("stato_post");
            var (lo, hi, c) = (V(bb.GetProperty("min")), V(bb.GetProperty("max")), V(ir.GetProperty("center")));
            for (int i = 0; i < 3; i++) Near((lo[i] + hi[i]) / 2, c[i], 0.3);   // the square's centre, in world coordinates
            Assert.Contains("inclinato", H.Ok("""{"op":"list_planes"}""").GetProperty("stato_post").GetProperty("names").EnumerateArray().Select(x => x.GetString()));
            H.Ok(Op("clear_work_plane", "{}"));
            // Clearing and then restoring the saved name brings back the origin (1,2,3).
            Pt(new[] { 1.0, 2, 3 }, H.Ok(Op("set_work_plane", """{"name":"inclinato"}""")).GetProperty("stato_post").GetProperty("origin"));
            // The normal [0,0,3] is returned normalized.
            Pt(new[] { 0.0, 0, 1 }, H.Ok(Op("set_work_plane", """{"origin":[0,0,1],"normal":[0,0,3]}""")).GetProperty("stato_post").GetProperty("normal"));
            // Three points give the normal (b-a) x (c-a) = +z.
            Pt(new[] { 0.0, 0, 1 }, H.Ok(Op("set_work_plane", """{"points":[[0,0,0],[1,0,0],[0,1,0]]}""")).GetProperty("stato_post").GetProperty("normal"));
            // Three collinear points do not define a plane and are rejected, as is an unknown
            // saved name.
            Assert.Equal("ARG_INVALID", H.Err(Op("set_work_plane", """{"points":[[0,0,0],[1,0,0],[2,0,0]]}""")));
            Assert.Equal("ARG_INVALID", H.Err(Op("set_work_plane", """{"name":"sconosciuto"}""")));
            // The failed calls left the last successful plane active, so the state is still not
            // the default.
            Assert.False(H.Ok(Op("get_work_plane", "{}")).GetProperty("stato_post").GetProperty("default").GetBoolean());
        }
        finally { H.Ok(Op("clear_work_plane", "{}")); }
        // Once cleared, the plane reports the default again and the state hash no longer mentions
        // work_frame.
        Assert.True(H.Ok(Op("get_work_plane", "{}")).GetProperty("stato_post").GetProperty("default").GetBoolean());
        Assert.DoesNotContain("work_frame", H.Ok("""{"op":"get_state_hash"}""").ToString());
    }

    [Fact]
    public void TransformsArraysVectorsAndPoints()
    {
        // Steps o[0]..o[28]; the transforms are applied to the line from (0,0) to (3,4) and to the
        // unit circle.
        var o = Seq(Op("curve_line", """{"from":[0,0],"to":[3,4],"assign":"l"}"""), Op("curve_circle", """{"radius":1,"assign":"c"}"""),
            Op("transform_move", $$"""{"geom":{{R("l")}},"vector":[1,2,0],"assign":"m"}"""), Op("curve_evaluate", $$"""{"curve":{{R("m")}},"t":0,"normalized":true}"""),
            Op("transform_rotate", $$"""{"geom":{{R("l")}},"angle":90,"assign":"r"}"""), Op("curve_evaluate", $$"""{"curve":{{R("r")}},"t":1,"normalized":true}"""),
            Op("transform_scale", $$"""{"geom":{{R("l")}},"factor":2,"assign":"s"}"""), Op("curve_length", $$"""{"curve":{{R("s")}}}"""),
            Op("transform_scale_nu", $$"""{"geom":{{R("c")}},"x":2,"y":1,"z":1,"assign":"nu"}"""), Op("curve_length", $$"""{"curve":{{R("nu")}}}"""),
            Op("transform_mirror", $$"""{"geom":{{R("l")}},"plane":{"origin":[0,0,0],"normal":[1,0,0]},"assign":"mi"}"""), Op("curve_evaluate", $$"""{"curve":{{R("mi")}},"t":1,"normalized":true}"""),
            Op("transform_orient", $$"""{"geom":{{R("l")}},"target_plane":{"origin":[0,0,5],"xaxis":[1,0,0],"yaxis":[0,1,0]},"assign":"or"}"""), Op("curve_evaluate", $$"""{"curve":{{R("or")}},"t":1,"normalized":true}"""),
            Op("array_linear", $$"""{"geom":{{R("l")}},"vector":[1,0,0],"count":3}"""),
            Op("array_polar", $$"""{"geom":{{R("l")}},"center":[0,0,0],"count":4}"""),
            Op("array_rectangular", $$"""{"geom":{{R("l")}},"x_vector":[5,0,0],"y_vector":[0,5,0],"x_count":2,"y_count":3}"""),
            Op("vector_cross", """{"a":[1,0,0],"b":[0,1,0]}"""), Op("vector_dot", """{"a":[1,2,3],"b":[4,5,6]}"""),
            Op("vector_angle", """{"a":[1,0,0],"b":[0,1,0]}"""), Op("vector_rotate", """{"vector":[1,0,0],"angle":90}"""),
            Op("vector_unit", """{"vector":[3,4,0]}"""), Op("vector_amplitude", """{"vector":[3,4,0],"amplitude":10}"""),
            Op("vector_length", """{"vector":[3,4,0]}"""),
            Op("points_cull_duplicates", """{"points":[[0,0],[0,0],[1,1]]}"""),
            Op("points_sort_along", """{"points":[[3,0],[1,0],[2,0]],"direction":[1,0,0]}"""),
            Op("points_closest", """{"point":[0,0],"points":[[5,5],[1,1]]}"""),
            Op("grid_rectangular", """{"sx":1,"sy":2,"nx":2,"ny":3}"""),
            Op("remap_number", """{"value":5,"from_min":0,"from_max":10,"to_min":0,"to_max":100}"""));
        Pt(new[] { 1.0, 2, 0 }, o[3].GetProperty("point"));
        // Rotating by 90 with no centre turns (3,4) counterclockwise about the origin to (-4,3),
        // so the angle is in degrees.
        Pt(new[] { -4.0, 3, 0 }, o[5].GetProperty("point"));
        Near(10, N(o[7], "length"));
        // Scaling the unit circle by 2 in x only gives an ellipse with semi-axes 2 and 1, whose
        // perimeter is about 9.6884.
        Near(9.6884482205, N(o[9], "length"), 1e-6);
        // Mirroring across the plane x = 0 sends the end (3,4) to (-3,4).
        Pt(new[] { -3.0, 4, 0 }, o[11].GetProperty("point"));
        // The target plane has world axes at z = 5, so the orient step only lifts the line by 5.
        Pt(new[] { 3.0, 4, 5 }, o[13].GetProperty("point"));
        // The arrays hold 3, 4 and 2 * 3 = 6 copies respectively.
        Assert.Equal(3, N(o[14], "count")); Assert.Equal(4, N(o[15], "count")); Assert.Equal(6, N(o[16], "count"));
        // x cross y = z; the dot product is 4 + 10 + 18 = 32.
        Pt(new[] { 0.0, 0, 1 }, o[17].GetProperty("vector")); Near(32, N(o[18], "value"));
        Near(90, N(o[19], "degrees")); Pt(new[] { 0.0, 1, 0 }, o[20].GetProperty("vector"));
        // The unit vector of (3,4,0) is (0.6,0.8,0); scaling it to amplitude 10 gives (6,8,0).
        Pt(new[] { 0.6, 0.8, 0 }, o[21].GetProperty("vector")); Pt(new[] { 6.0, 8, 0 }, o[22].GetProperty("vector"));
        // The length of (3,4,0) is 5; culling the repeated (0,0) leaves 2 points.
        Near(5, N(o[23], "value")); Assert.Equal(2, N(o[24], "count"));
        Pt(new[] { 1.0, 0, 0 }, o[25].GetProperty("points")[0]);
        // (1,1) is nearer to the origin than (5,5), so index 1 is returned; the grid has 2 * 3 = 6
        // points; 5 out of 0..10 remaps to 50 out of 0..100.
        Assert.Equal(1, N(o[26], "index")); Assert.Equal(6, N(o[27], "count")); Near(50, N(o[28], "value"));
        Assert.Equal("ARG_INVALID", H.Err(Op("points_closest", """{"point":[0,0],"points":[]}""")));
        // A count of 0 in a child step makes the whole sequence fail, with the child's ARG_INVALID
        // code.
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"sequence","children":[{"op":"curve_line","args":{"from":[0,0],"to":[1,0],"assign":"q"}},{"op":"array_linear","args":{"geom":{"$ref":"q.handle"},"vector":[1,0,0],"count":0}}]}"""));
    }

    [Fact]
    public void SpatialSelfTestTwoDimensionalChecksPass()
    {
        var res = H.Ok("""{"op":"run_spatial_selftest"}""").GetProperty("stato_post").GetProperty("results");
        // Keeps results whose name, in its first space-separated token, has a number of 15 or less
        // after the first '.'; e.g. a name starting "1.12 " gives 12.
        var twoD = res.EnumerateArray().Where(r => int.TryParse(r.GetProperty("test").GetString()!.Split(' ')[0].Split('.')[1], out var n) && n <= 15).ToList();
        // Exactly 15 such checks must exist, and every one must report pass.
        Assert.Equal(15, twoD.Count);
        Assert.All(twoD, r => Assert.True(r.GetProperty("pass").GetBoolean(), r.ToString()));
    }
}
