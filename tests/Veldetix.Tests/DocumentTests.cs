/*
 * Drives the document operations on the active Rhino document through the bridge and checks the
 * results both through bridge queries and directly through RhinoDoc calls run via H.Ui. Ok returns
 * a successful response's "stato_post", and Err returns a failed request's error code. Ent scans a
 * fresh list_entities result for an id. Move, rotate and scale replace an object under a new id,
 * so a test follows the returned id and checks that the old one has left the entity list. The
 * tests also check how the recorded origin (AiCreated, Baseline, UserModified, AiUserModified)
 * responds to bridge calls, direct user edits and the blocking switch.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Veldetix.Core;

namespace Veldetix.Tests;

// Document jobs (JOBS.md 6-10) through the bridge; each test works in its own region (x around -30000 .. -36000).
[Collection("host")]
public class DocumentTests
{
    readonly HostFixture H;
    public DocumentTests(HostFixture h) => H = h;

    /// <summary>
    /// args is the inside of the args object without braces; the default empty string yields
    /// "args":{}.
    /// </summary>
    static string Body(string op, string args) => "{\"op\":\"" + op + "\",\"args\":{" + args + "}}";
    JsonElement Ok(string op, string args = "") => H.Ok(Body(op, args)).GetProperty("stato_post");
    string Err(string op, string args) => H.Err(Body(op, args));
    string Id(string op, string args) => S(Ok(op, args), "id");
    static string S(JsonElement e, string k) => e.GetProperty(k).GetString();
    static double N(JsonElement e, string k) => e.GetProperty(k).GetDouble();
    static double[] V(JsonElement e, string k) => e.GetProperty(k).EnumerateArray().Select(x => x.GetDouble()).ToArray();
    /// <summary>
    /// Assert.Equal with precision 6 compares the values after rounding to 6 decimal places.
    /// </summary>
    static void Near(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 6);
    }
    /// <summary>
    /// When no entity matches, FirstOrDefault returns default(JsonElement), whose ValueKind is
    /// Undefined; the tests rely on this to show that an id is gone.
    /// </summary>
    JsonElement Ent(string id) => Ok("list_entities").GetProperty("entities").EnumerateArray()
        .FirstOrDefault(e => S(e, "id") == id);
    bool Found(string id) => Ok("get_object", $"\"id\":\"{id}\"").GetProperty("found").GetBoolean();
    JsonElement Props(string id) => Ok("get_properties", $"\"id\":\"{id}\"");
    int DocCount() => H.Ui(() => RhinoDoc.ActiveDoc.Objects.Count());

    [Fact]
    public void Create_sequence_list_properties_and_deleted_object()
    {
        // The sequence results come back in step order, so ids[0..2] are the line, the circle and
        // the rectangle.
        var ids = H.Ok("""
            {"op":"sequence","children":[
            {"op":"create_line","args":{"from":[-30000,0,0],"to":[-29990,0,0]}},
            {"op":"create_circle","args":{"center":[-29980,0,0],"radius":5,"layer":"doc-seq"}},
            {"op":"create_rectangle","args":{"corner":[-29970,0,0],"width":4,"height":2}}]}
            """)
            .GetProperty("stato_post").EnumerateArray().Select(o => S(o, "id")).ToArray();
        var list = Ok("list_entities", "\"filter_origin\":\"AiCreated\"").GetProperty("entities").EnumerateArray().ToList();
        // Single requires each created id to appear exactly once in the AiCreated listing.
        var ents = ids.Select(id => list.Single(e => S(e, "id") == id)).ToArray();
        // The rectangle is reported with type Polyline.
        Assert.Equal(new[] { "Line", "Circle", "Polyline" }, ents.Select(e => S(e, "type")));
        Assert.All(ents, e => Assert.Equal("AiCreated", S(e, "origin")));
        Near(new[] { -30000.0, 0, 0 }, V(ents[0], "bbox_min")); Near(new[] { -29990.0, 0, 0 }, V(ents[0], "bbox_max"));
        // The circle centred at x -29980 with radius 5 spans -29985..-29975 and -5..5; the
        // rectangle spans its corner plus (4,2).
        Near(new[] { -29985.0, -5, 0 }, V(ents[1], "bbox_min")); Near(new[] { -29975.0, 5, 0 }, V(ents[1], "bbox_max"));
        Near(new[] { -29970.0, 0, 0 }, V(ents[2], "bbox_min")); Near(new[] { -29966.0, 2, 0 }, V(ents[2], "bbox_max"));

        var p = Props(ids[1]);
        Assert.Equal("Circle", S(p, "type"));
        Assert.Equal("doc-seq", S(p, "layer"));
        Assert.Equal(5, N(p, "radius"), 9);
        Assert.Equal(2 * Math.PI * 5, N(p, "length"), 3);
        Assert.Equal("AiCreated", S(p, "origin"));

        // After deletion the id is missing from get_object, get_properties and list_entities
        // alike.
        Assert.True(Ok("delete", $"\"id\":\"{ids[0]}\"").GetProperty("deleted").GetBoolean());
        Assert.False(Found(ids[0]));
        Assert.False(Props(ids[0]).GetProperty("found").GetBoolean());
        Assert.Equal(JsonValueKind.Undefined, Ent(ids[0]).ValueKind);
    }

    [Fact]
    public void Move_rotate_scale_copy_give_new_ids_and_keep_origin()
    {
        var c = Id("create_circle", "\"center\":[-31000,0,0],\"radius\":2");
        // Moving returns a new id, and the original is no longer found.
        var m = Id("move", $"\"id\":\"{c}\",\"delta\":[10,0,0]");
        Assert.NotEqual(c, m);
        Assert.False(Found(c));
        // Centre -31000 + 10 with radius 2 gives bbox min (-30992,-2,0).
        Near(new[] { -30992.0, -2, 0 }, V(Props(m), "bbox_min"));
        // The centre (-30990,0) sits 10 units from (-31000,0); rotating it 90 degrees about that
        // point puts it at (-31000,10).
        var r = Id("rotate_entity", $"\"id\":\"{m}\",\"angle_deg\":90,\"center\":[-31000,0,0]");
        var o = Ok("get_object", $"\"id\":\"{r}\"");
        Near(new[] { -31000.0, 10, 0 }, V(o, "point"));
        // Scaling by 2 about (-31000,0) doubles the radius to 4 and the centre offset from 10 to
        // 20.
        var s = Id("scale_entity", $"\"id\":\"{r}\",\"factor\":2,\"center\":[-31000,0,0]");
        o = Ok("get_object", $"\"id\":\"{s}\"");
        Assert.Equal(4, N(o, "radius"), 6);
        Near(new[] { -31000.0, 20, 0 }, V(o, "point"));
        // Copying keeps the source s and places the copy 100 units further along y, at 120.
        var cp = Id("copy_entity", $"\"id\":\"{s}\",\"delta\":[0,100,0]");
        Assert.True(Found(s));
        Near(new[] { -31000.0, 120, 0 }, V(Ok("get_object", $"\"id\":\"{cp}\""), "point"));
        foreach (var id in new[] { s, cp }) Assert.Equal("AiCreated", S(Ent(id), "origin"));
        // None of the intermediate ids remains in the entity list.
        foreach (var id in new[] { c, m, r }) Assert.Equal(JsonValueKind.Undefined, Ent(id).ValueKind);

        Assert.True(Ok("delete", $"\"id\":\"{cp}\"").GetProperty("deleted").GetBoolean());
        Assert.Equal(JsonValueKind.Undefined, Ent(cp).ValueKind);
    }

    [Fact]
    public void Polyline_self_intersection_and_arc()
    {
        // Segments 1 and 3 of this path cross, so creation is refused unless allow_self_intersect
        // is set.
        const string bowTie = "\"points\":[[-32000,0,0],[-31990,10,0],[-31990,0,0],[-32000,10,0]]";
        Assert.Equal("SELF_INTERSECT", Err("create_polyline", bowTie));
        var id = Id("create_polyline", bowTie + ",\"allow_self_intersect\":true");
        Assert.Equal("Polyline", S(Props(id), "type"));
        var sq = Id("create_polyline", "\"points\":[[-32020,0,0],[-32010,0,0],[-32010,10,0]],\"closed\":true");
        // The closed three-point path is a right triangle with legs 10 and 10 and hypotenuse
        // sqrt(200).
        Assert.Equal(10 + 10 + Math.Sqrt(200), N(Props(sq), "length"), 6);
        var arc = Props(Id("create_arc", "\"center\":[-32040,0,0],\"radius\":3,\"start_deg\":0,\"end_deg\":90"));
        Assert.Equal("Arc", S(arc, "type"));
        // A 90 degree arc of radius 3 has length 3*pi/2; its bbox max is the centre plus (3,3).
        Assert.Equal(3 * Math.PI / 2, N(arc, "length"), 3);
        Near(new[] { -32037.0, 3, 0 }, V(arc, "bbox_max"));
    }

    [Fact]
    public void User_import_is_baseline_gated_and_checked()
    {
        Directory.CreateDirectory(H.DataDir);
        var obj = Path.Combine(H.DataDir, "doc-pyramid.obj");
        // Writes a square-based pyramid of 5 vertices and 5 faces with its apex at z 5, so its
        // bbox is 10 by 10 by 5.
        File.WriteAllText(obj, "# pyramid\nv -33000 0 0\nv -32990 0 0\nv -32990 10 0\nv -33000 10 0\nv -32995 5 5\nvn 0 0 1\n" +
                               "f 1 4 3 2\nf 1/1/1 2/1/1 5/1/1\nf 2 3 5\nf 3 4 5\nf 4 1 5\n");
        var before = H.Ui(() => RhinoDoc.ActiveDoc.Objects.Select(o => o.Id).ToHashSet());
        // The import goes through a Rhino command rather than the bridge, so the object counts as
        // user content and is tagged Baseline.
        H.Command($"_-Import \"{obj}\"");
        // Single requires exactly one object to be new since the snapshot taken before the import.
        var id = H.Ui(() => RhinoDoc.ActiveDoc.Objects.Single(o => !before.Contains(o.Id)).Id.ToString());
        var e = Ent(id);
        Assert.Equal("Baseline", S(e, "origin"));
        Assert.Equal("Mesh", S(e, "type"));
        Near(new[] { -33000.0, 0, 0 }, V(e, "bbox_min")); Near(new[] { -32990.0, 10, 5 }, V(e, "bbox_max"));

        // A Baseline object cannot be moved, and a region check over it reports a conflict.
        Assert.Equal("TOUCH_DENIED", Err("move", $"\"id\":\"{id}\",\"delta\":[0,0,1]"));
        // The area lists min x, y, z and then max x, y, z, enclosing the pyramid with a margin of
        // about one unit.
        var chk = Ok("conflict_pre_check", "\"area\":[-33001,-1,-1,-32989,11,6]");
        Assert.False(chk.GetProperty("clear").GetBoolean());
        Assert.Contains(chk.GetProperty("conflicts").EnumerateArray(), x => S(x, "id") == id && x.GetProperty("conflict").GetBoolean());
        // Re-tagging the object as AiCreated clears the conflict and allows the move.
        Ok("set_origin", $"\"id\":\"{id}\",\"origin\":\"AiCreated\"");
        Assert.True(Ok("conflict_pre_check", "\"area\":[-33001,-1,-1,-32989,11,6]").GetProperty("clear").GetBoolean());
        var moved = Id("move", $"\"id\":\"{id}\",\"delta\":[0,0,1]");
        Assert.Equal("AiCreated", S(Ent(moved), "origin"));

        var imp = Ok("import_file", $"\"path\":\"{obj}\"");
        Assert.True(imp.GetProperty("imported").GetBoolean());
        // The reported count is asserted to equal the whole document's object count.
        Assert.Equal(DocCount(), N(imp, "count"));
        // The last object in the document is taken to be the one just imported; it is tagged
        // Baseline even though the bridge imported it.
        var second = H.Ui(() => RhinoDoc.ActiveDoc.Objects.Last().Id.ToString());
        Assert.Equal("Baseline", S(Ent(second), "origin"));
        try
        {
            // With blocking disabled, the Baseline object can be moved; the finally block turns
            // blocking back on for the other tests.
            Ok("set_middleware_blocking", "\"enabled\":false");
            Assert.NotEqual(second, Id("move", $"\"id\":\"{second}\",\"delta\":[0,0,1]"));
        }
        finally { Ok("set_middleware_blocking", "\"enabled\":true"); }
        // A missing file reports imported false instead of returning an error code.
        Assert.False(Ok("import_file", "\"path\":\"/nonexistent/x.obj\"").GetProperty("imported").GetBoolean());
    }

    [Fact]
    public void Modify_entity_and_set_layer_color_linetype()
    {
        var id = Id("create_line", "\"from\":[-34000,0,0],\"to\":[-33990,0,0]");
        Assert.True(Ok("modify_entity", $"\"id\":\"{id}\",\"layer\":\"doc-mod\",\"rgb\":[255,0,0],\"name\":\"asse\",\"visible\":false").GetProperty("ok").GetBoolean());
        Assert.Equal("doc-mod", S(Props(id), "layer"));
        Assert.Equal("doc-mod", S(Ent(id), "layer"));
        // Reads the attributes straight from the document, bypassing the bridge.
        ObjectAttributes A() => H.Ui(() => RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(id)).Attributes);
        var a = A();
        // Setting rgb switches the colour source to ColorFromObject.
        Assert.Equal(("asse", false, ObjectColorSource.ColorFromObject, 255, 0), (a.Name, a.Visible, a.ColorSource, (int)a.ObjectColor.R, (int)a.ObjectColor.B));

        Assert.True(Ok("set_layer", $"\"id\":\"{id}\",\"layer\":\"doc-mod2\"").GetProperty("ok").GetBoolean());
        Assert.Equal("doc-mod2", S(Ent(id), "layer"));
        Ok("set_color", $"\"id\":\"{id}\",\"rgb\":[0,0,255]");
        Ok("set_linetype", $"\"id\":\"{id}\",\"linetype\":\"Dashed\"");
        a = A();
        Assert.Equal((0, 255), ((int)a.ObjectColor.R, (int)a.ObjectColor.B));
        // The linetype index must match the document's "Dashed" entry, with the source set to
        // LinetypeFromObject.
        Assert.Equal(H.Ui(() => RhinoDoc.ActiveDoc.Linetypes.FindName("Dashed").Index), a.LinetypeIndex);
        Assert.Equal(ObjectLinetypeSource.LinetypeFromObject, a.LinetypeSource);
        Assert.Equal("AiCreated", S(Ent(id), "origin"));
        // The same unknown linetype yields ENGINE from set_linetype but ARG_INVALID from
        // modify_entity.
        Assert.Equal("ENGINE", Err("set_linetype", $"\"id\":\"{id}\",\"linetype\":\"Nessuno\""));
        Assert.Equal("ARG_INVALID", Err("modify_entity", $"\"id\":\"{id}\",\"linetype\":\"Nessuno\""));
    }

    [Fact]
    public void Text_dimension_hatch_block_and_dot()
    {
        var t = Props(Id("create_text", "\"point\":[-35000,0,0],\"content\":\"Ciao\",\"height\":2"));
        Assert.Equal("TextEntity", S(t, "type"));
        Assert.True(V(t, "bbox_max")[0] > -35000 && V(t, "bbox_max")[1] > 0);
        JsonElement M(string text, string font = null) => Ok("measure_text", $"\"content\":\"{text}\",\"height\":2" + (font == null ? "" : $",\"font\":\"{font}\""));
        double w1 = N(M("ab"), "width"), w2 = N(M("abcdef"), "width");
        // Six characters must measure wider than twice two characters at the same height.
        Assert.True(w2 > 2 * w1, $"{w1} {w2}");
        Assert.True(N(M("ab"), "height") > 0);
        Assert.False(M("ab", "Nessun Font Installato").GetProperty("font_found").GetBoolean());
        // The test expects the "DejaVu Serif" font to be installed on the machine running it.
        var dj = M("ab", "DejaVu Serif");
        Assert.True(dj.GetProperty("font_found").GetBoolean());
        Assert.Equal("DejaVu Serif", S(dj, "font"));

        // Coincident points cannot define a dimension and are rejected.
        Assert.Equal("ARG_INVALID", Err("create_dimension", "\"p1\":[-35000,20,0],\"p2\":[-35000,20,0]"));
        var d = Props(Id("create_dimension", "\"p1\":[-35000,20,0],\"p2\":[-34990,20,0],\"offset\":2"));
        // The bbox spans from p1 to p2 and rises by the offset of 2 in y.
        Near(new[] { -35000.0, 20, 0 }, V(d, "bbox_min")); Near(new[] { -34990.0, 22, 0 }, V(d, "bbox_max"));

        var open = Id("create_line", "\"from\":[-35000,40,0],\"to\":[-34990,40,0]");
        // An open line cannot bound a hatch; the 6 by 3 rectangle can, and its hatch bbox ends at
        // the corner plus (6,3).
        Assert.Equal("BOUNDARY_OPEN", Err("create_hatch", $"\"boundary_id\":\"{open}\""));
        var rect = Id("create_rectangle", "\"corner\":[-35000,50,0],\"width\":6,\"height\":3");
        var h = Props(Id("create_hatch", $"\"boundary_id\":\"{rect}\",\"pattern\":\"Grid\""));
        Assert.Equal("Hatch", S(h, "type"));
        Near(new[] { -34994.0, 53, 0 }, V(h, "bbox_max"));
        Assert.Equal("ARG_INVALID", Err("create_hatch", $"\"boundary_id\":\"{rect}\",\"pattern\":\"Nessuno\""));

        var src = Id("create_circle", "\"center\":[3,0,0],\"radius\":1");
        var b1 = Props(Id("insert_block", $"\"name\":\"doc-blk\",\"point\":[-35100,0,0],\"define_from_ids\":[\"{src}\"]"));
        Ok("delete", $"\"id\":\"{src}\"");
        // The circle at x 3 with radius 1 appears 2..4 units right of the insertion point, i.e. at
        // the same offset it had from the world origin.
        Near(new[] { -35098.0, -1, 0 }, V(b1, "bbox_min")); Near(new[] { -35096.0, 1, 0 }, V(b1, "bbox_max"));
        // Reusing the defined block with scale 2 doubles both the offset and the radius: x from
        // -35200 + 4 to -35200 + 8.
        var b2 = Props(Id("insert_block", "\"name\":\"doc-blk\",\"point\":[-35200,0,0],\"scale\":2"));
        Near(new[] { -35196.0, -2, 0 }, V(b2, "bbox_min")); Near(new[] { -35192.0, 2, 0 }, V(b2, "bbox_max"));
        // A block name that is not defined, given without define_from_ids, is rejected.
        Assert.Equal("ARG_INVALID", Err("insert_block", "\"name\":\"doc-nessuno\",\"point\":[0,0,0]"));

        var dot = Ok("create_text_dot", "\"text\":\"P1\",\"point\":[-35300,5,1]");
        Assert.Equal("TextDot", S(dot, "type"));
        var dp = Props(S(dot, "id"));
        Near(new[] { -35300.0, 5, 1 }, V(dp, "bbox_min"));
        Assert.Equal("AiCreated", S(dp, "origin"));
    }

    [Fact]
    public void Selection_state_hash_boot_scan_region_and_sync()
    {
        // The state version must grow after objects are created.
        double v0 = N(Ok("get_state_hash"), "version");
        var a = Id("create_line", "\"from\":[-36000,0,0],\"to\":[-35990,0,0],\"layer\":\"doc-sel\"");
        var b = Id("create_circle", "\"center\":[-35980,0,0],\"radius\":1,\"layer\":\"doc-sel\"");
        Assert.True(N(Ok("get_state_hash"), "version") > v0);

        // The layer doc-sel is used only by this test, so exactly the two new objects are
        // selected.
        Assert.Equal(2, N(Ok("select_by", "\"layer\":\"doc-sel\""), "count"));
        var sel = Ok("get_selection");
        var selIds = sel.GetProperty("ids").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Contains(a, selIds); Assert.Contains(b, selIds);
        Assert.All(sel.GetProperty("records").EnumerateArray().Where(r => S(r, "id") == a || S(r, "id") == b),
                   r => Assert.Equal(("doc-sel", "AiCreated"), (S(r, "layer"), S(r, "origin"))));
        // Deselecting directly in Rhino is reflected by get_selection.
        H.Ui(() => { foreach (var g in new[] { a, b }) RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(g)).Select(false); });
        Assert.DoesNotContain(a, Ok("get_selection").GetProperty("ids").EnumerateArray().Select(x => x.GetString()));

        Assert.Equal(DocCount(), N(Ok("boot_scan"), "count"));
        // The box encloses the line (x -36000..-35990) and the circle (x -35981..-35979, y -1..1),
        // and nothing else.
        var reg = Ok("entities_in_region", "\"min\":[-36001,-2,-1],\"max\":[-35978,2,1]").GetProperty("ids").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Equal(new[] { a, b }.OrderBy(x => x), reg.OrderBy(x => x));
        // A region whose min exceeds its max is rejected.
        Assert.Equal("ARG_INVALID", Err("entities_in_region", "\"min\":[1,1,1],\"max\":[0,0,0]"));

        var l2 = Ok("sync_state", "\"level\":\"L2\"");
        Assert.Equal(("in_sync", true), (S(l2, "status"), l2.GetProperty("in_sync").GetBoolean()));
        // Removing one entry from the map directly makes an L2 check report drift, with map_count
        // one below doc_count.
        H.Ui(() => VeldetixContext.Map.Remove(Guid.Parse(a)));
        l2 = Ok("sync_state", "\"level\":\"L2\"");
        Assert.Equal(("drift", N(l2, "doc_count") - 1), (S(l2, "status"), N(l2, "map_count")));
        // With no level given, the drift is resolved by an L3 rebuild, after which a keeps its
        // AiCreated origin and a later check is in sync.
        var auto = Ok("sync_state");
        Assert.Equal(("L3", "rebuilt", true), (S(auto, "level"), S(auto, "status"), auto.GetProperty("in_sync").GetBoolean()));
        Assert.Equal("AiCreated", S(Ent(a), "origin"));
        Assert.Equal("in_sync", S(Ok("sync_state"), "status"));
        var l3 = Ok("sync_state", "\"level\":\"L3\"");
        Assert.Equal(("rebuilt", DocCount()), (S(l3, "status"), (int)N(l3, "map_count")));
    }

    [Fact]
    public void Map_follows_user_edits_through_document_events()
    {
        var doc = H.Ui(() => RhinoDoc.ActiveDoc);
        // A line added directly to the document, not through the bridge, is tagged Baseline.
        var u = H.Ui(() => doc.Objects.AddLine(new Line(new Point3d(-37000, 0, 0), new Point3d(-36990, 0, 0)))).ToString();
        Assert.Equal(("Baseline", "Line"), (S(Ent(u), "origin"), S(Ent(u), "type")));
        // Transform with deleteOriginal true replaces the object under a new id; the map drops the
        // old id and tags the new one UserModified.
        var u2 = H.Ui(() => doc.Objects.Transform(Guid.Parse(u), Transform.Translation(new Vector3d(0, 5, 0)), true)).ToString();
        Assert.Equal(JsonValueKind.Undefined, Ent(u).ValueKind);
        Assert.Equal("UserModified", S(Ent(u2), "origin"));
        Near(new[] { -37000.0, 5, 0 }, V(Ent(u2), "bbox_min"));

        var ai = Id("create_line", "\"from\":[-37000,20,0],\"to\":[-36990,20,0]");
        // A user edit of a bridge-created object is tagged AiUserModified.
        var ai2 = H.Ui(() => doc.Objects.Transform(Guid.Parse(ai), Transform.Translation(new Vector3d(0, 1, 0)), true)).ToString();
        Assert.Equal("AiUserModified", S(Ent(ai2), "origin"));

        H.Ui(() =>
        {
            var o = doc.Objects.FindId(Guid.Parse(u2));
            var at = o.Attributes.Duplicate();
            at.LayerIndex = doc.Layers.Add("doc-user", System.Drawing.Color.Green);
            // A layer change made through ModifyAttributes shows up in the entity list, and a
            // direct delete removes the entry.
            doc.Objects.ModifyAttributes(o.Id, at, true);
        });
        Assert.Equal("doc-user", S(Ent(u2), "layer"));
        Assert.True(H.Ui(() => doc.Objects.Delete(Guid.Parse(u2), true)));
        Assert.Equal(JsonValueKind.Undefined, Ent(u2).ValueKind);
        Assert.False(Found(u2));
    }

    [Fact]
    public void Measure_bbox_distance_center_midpoint()
    {
        var c = Id("create_circle", "\"center\":[-38000,0,0],\"radius\":2");
        var m = Ok("measure_bbox", $"\"id\":\"{c}\"");
        Near(new[] { -38002.0, -2, 0 }, V(m, "min")); Near(new[] { -37998.0, 2, 0 }, V(m, "max"));
        // The points (0,0,0) and (3,4,0) are 5 apart.
        Assert.Equal(5, N(Ok("measure_distance", "\"a\":[0,0,0],\"b\":[3,4,0]"), "distance"), 9);
        Near(new[] { -38000.0, 0, 0 }, V(Ok("bbox_center", $"\"id\":\"{c}\""), "center"));
        // Given min and max directly, the centre is their average: (0+2)/2, (0+4)/2, (0+6)/2.
        Near(new[] { 1.0, 2, 3 }, V(Ok("bbox_center", "\"min\":[0,0,0],\"max\":[2,4,6]"), "center"));
        Near(new[] { 1.0, 1, 0 }, V(Ok("midpoint", "\"a\":[0,0,0],\"b\":[2,2,0]"), "point"));
        // A random id that matches no object yields ENGINE.
        Assert.Equal("ENGINE", Err("bbox_center", $"\"id\":\"{Guid.NewGuid()}\""));
    }
}
