/*
 * Exercises the host's view, display, layer, light, material and render operations through JSON
 * requests, checking both the replies and the live RhinoDoc read on the UI queue. Ok unwraps the
 * "stato_post" part of a successful reply, and H.Err gives the error code of a failed one. Rect
 * draws a diagonal line whose bounding box is a chosen rectangle, and Project maps a world point
 * to screen pixels of the active viewport, so expectations can be computed by hand and compared
 * with pixels or projected positions. All tests work in one shared document, so each uses its own
 * Vw-prefixed names and coordinates far from the others.
 */
using System.Drawing;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Veldetix.Tests;

[Collection("host")]
public class ViewsTests
{
    readonly HostFixture H;
    public ViewsTests(HostFixture h) => H = h;

    JsonElement Ok(string body) => H.Ok(body).GetProperty("stato_post");
    static string S(JsonElement e, string k) => e.GetProperty(k).GetString();
    static double N(JsonElement e, string k) => e.GetProperty(k).GetDouble();
    // a diagonal line: its box is the w x h rectangle at (x,y)
    string Rect(double x, double y, double w, double h, string layer = "Default") => S(Ok(
        $$$"""{"op":"create_line","args":{"from":[{{{x}}},{{{y}}},0],"to":[{{{x + w}}},{{{y + h}}},0],"layer":"{{{layer}}}"}}"""), "id");
    /// <summary>
    /// Applies the active viewport's world-to-screen transform. Point3d is a struct, so the
    /// caller's point is left unchanged, and X and Y of the result are pixel coordinates.
    /// </summary>
    Point3d Project(Point3d p) => H.Ui(() =>
    {
        var vp = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
        p.Transform(vp.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen));
        return p;
    });
    /// <summary>
    /// Scans the inclusive pixel rectangle and returns true as soon as any pixel's green exceeds
    /// its red by more than 50.
    /// </summary>
    static bool Green(Bitmap b, int x0, int x1, int y0, int y1)
    {
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++) { var c = b.GetPixel(x, y); if (c.G - c.R > 50) return true; }
        return false;
    }

    [Fact]
    public void Capture_grounding_base64_iso_and_verify()
    {
        // A 40 x 20 box at (5000,5000); the capture region around it runs 4990..5050 by
        // 4990..5030, which is 60 x 40.
        var id = Rect(5000, 5000, 40, 20);
        var o = Ok("""{"op":"capture_viewport","args":{"mode":"region","region":[4990,4990,0,5050,5030,0],"view":"Top","include_base64":true,"name":"vw-cap"}}""");
        var path = S(o, "path");
        Assert.Equal(Path.Combine(Path.GetTempPath(), "veldetix-captures", "vw-cap.png"), path);
        // The base64 in the reply must decode to exactly the bytes written to disk.
        Assert.Equal(File.ReadAllBytes(path), Convert.FromBase64String(S(o, "base64")));
        // Top view fitted on the region: centre (5020,5010), half height = half diagonal * 1.05 -> 300 px
        double s = 300 / (Math.Sqrt(60 * 60 + 40 * 40) / 2 * 1.05);
        // Offsets from the image centre (400,300): 20 units × 7.92 ≈ 158.5, giving left 241 and
        // right 558; 10 units ≈ 79.2, giving top 220.
        int left = (int)(400 - 20 * s), right = (int)(400 + 20 * s), top = (int)(300 - 10 * s);
        using (var bmp = new Bitmap(path))
        {
            Assert.Equal(800, bmp.Width);
            Assert.True(Green(bmp, left - 1, left + 2, 290, 310));
            Assert.True(Green(bmp, right - 1, right + 2, 290, 310));
            Assert.True(Green(bmp, 390, 410, top - 1, top + 2));
            // The band at y 280..290 lies inside the box, between the top edge and the centre, and
            // must hold no green pixel.
            Assert.False(Green(bmp, 300, 500, 280, 290));
            Assert.Contains(Enumerable.Range(6, 150), x => bmp.GetPixel(x, 12).R > 220);
        }
        // The "../" in the name does not escape the captures folder: the file still lands there as
        // vw-up.png.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "veldetix-captures", "vw-up.png"), S(Ok("""{"op":"capture_viewport","args":{"mode":"activeviewport","name":"../vw-up"}}"""), "path"));
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"capture_iso","args":{"corner":"xx"}}"""));
        Assert.True(File.Exists(S(Ok("""{"op":"capture_iso","args":{"corner":"sw"}}"""), "path")));
        // Verifying one object by id yields a 600-pixel-high image.
        Assert.Equal(600, N(Ok($$$"""{"op":"visual_verify","args":{"id":"{{{id}}}"}}"""), "height"));
        Assert.True(File.Exists(S(Ok("""{"op":"visual_verify","args":{"region":[0,0,0,10,10,10]}}"""), "path")));
    }

    [Fact]
    public void SetView_zoom_and_isolate_layers()
    {
        Ok("""{"op":"set_view","args":{"name":"Top"}}""");
        Assert.True(H.Ui(() => RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.IsParallelProjection));
        // A view name with a space and punctuation is refused rather than created.
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"set_view","args":{"name":"bad name!"}}"""));
        H.Command("_Perspective");
        // The _Perspective command is used as an independent check that set_view Top had switched
        // to a parallel projection.
        Assert.False(H.Ui(() => RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.IsParallelProjection));
        Ok("""{"op":"set_view","args":{"name":"Front"}}""");

        Rect(7000, 0, 10, 10);
        Ok("""{"op":"zoom_to","args":{"min":[6990,0,-10],"max":[7020,10,20]}}""");
        var a = File.ReadAllBytes(S(Ok("""{"op":"capture_viewport","args":{"mode":"activeviewport","name":"vw-z1"}}"""), "path"));
        var p = Project(new Point3d(7005, 5, 0));
        // The same world point is projected and captured after a tight zoom and after a wider one;
        // both the bytes and the screen position must change.
        Ok("""{"op":"zoom_to","args":{"min":[6900,0,-100],"max":[7100,10,100]}}""");
        var b = File.ReadAllBytes(S(Ok("""{"op":"capture_viewport","args":{"mode":"activeviewport","name":"vw-z2"}}"""), "path"));
        Assert.NotEqual(a, b);
        Assert.NotEqual(p, Project(new Point3d(7005, 5, 0)));

        Ok("""{"op":"layer_create","args":{"name":"VwIsoA"}}""");
        Ok("""{"op":"layer_create","args":{"name":"VwIsoB"}}""");
        Rect(-3000, -3000, 10, 10, "VwIsoA");
        Rect(9000, 9000, 10, 10, "VwIsoB");
        // Isolating VwIsoA leaves one layer shown and hides VwIsoB.
        Assert.Equal(1, N(Ok("""{"op":"isolate_layer","args":{"layer":"VwIsoA"}}"""), "layers_shown"));
        Assert.False(H.Ui(() => RhinoDoc.ActiveDoc.Layers.FindName("VwIsoB").IsVisible));
        Ok("""{"op":"set_view","args":{"name":"Top"}}""");
        Ok("""{"op":"zoom_extents"}""");
        var c = Project(new Point3d(-2995, -2995, 0));   // only the visible layer is fitted
        // The VwIsoA line spans -3000..-2990, so its centre (-2995,-2995) fills the centre of the
        // 800x600 viewport at (400,300).
        Assert.Equal(400, c.X, 1e-6);
        Assert.Equal(300, c.Y, 1e-6);
        Ok("""{"op":"show_all_layers"}""");
        Assert.True(H.Ui(() => RhinoDoc.ActiveDoc.Layers.FindName("VwIsoB").IsVisible));
    }

    [Fact]
    public void Units_camera_named_views_and_modes()
    {
        Rect(10, 20, 30, 40);
        var before = Ok("""{"op":"scene_bbox"}""").GetProperty("max")[1].GetDouble();
        // Converting with scale true from millimetres to metres divides every coordinate by 1000;
        // converting back restores the value to within 1e-6.
        Assert.Equal("Meters", S(Ok("""{"op":"doc_units","args":{"set":"m","scale":true}}"""), "units"));
        Assert.Equal(before / 1000, Ok("""{"op":"scene_bbox"}""").GetProperty("max")[1].GetDouble(), 1e-9);
        Ok("""{"op":"doc_units","args":{"set":"mm","scale":true}}""");
        Assert.Equal(before, Ok("""{"op":"scene_bbox"}""").GetProperty("max")[1].GetDouble(), 1e-6);
        // Setting only the tolerance leaves the units as they are and echoes 0.005.
        Assert.Equal(0.005, N(Ok("""{"op":"doc_units","args":{"tolerance":0.005}}"""), "tolerance"));
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"doc_units","args":{"set":"parsecs"}}"""));

        Ok("""{"op":"set_projection","args":{"mode":"perspective"}}""");
        Ok("""{"op":"set_camera","args":{"target":[0,0,0],"location":[30,-40,20],"lens":35}}""");
        var q = new Point3d(3, 4, 5);
        var p1 = Project(q);
        Ok("""{"op":"named_view_save","args":{"name":"VwCam"}}""");
        Ok("""{"op":"set_camera","args":{"target":[5,5,5],"location":[-50,0,20]}}""");
        Assert.NotEqual(p1, Project(q));
        Ok("""{"op":"named_view_restore","args":{"name":"VwCam"}}""");
        // Restoring the named view reproduces the saved camera exactly, so the projected point
        // equals p1 with no tolerance.
        Assert.Equal(p1, Project(q));
        Ok("""{"op":"set_camera","args":{"target":[0,0,5],"location":[0,-60,5]}}""");
        // The camera at (0,-60,5) looks along +Y at (0,0,5), so the points (0,0,0) and (0,0,10)
        // lie on the vertical through the target and project to the same screen X.
        Assert.Equal(Project(new Point3d(0, 0, 0)).X, Project(new Point3d(0, 0, 10)).X, 1e-6);
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"named_view_restore","args":{"name":"VwNone"}}"""));
        Assert.Equal("parallel", S(Ok("""{"op":"set_projection","args":{"mode":"parallel"}}"""), "projection"));
        Assert.Equal("perspective", S(Ok("""{"op":"set_projection","args":{"mode":"perspective"}}"""), "projection"));
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"set_display_mode","args":{"mode":"Bogus"}}"""));
        // The mode is matched regardless of case, and the reply gives the canonical name
        // "Rendered".
        Assert.Equal("Rendered", S(Ok("""{"op":"set_display_mode","args":{"mode":"rendered"}}"""), "display_mode"));
        // Only checks that a plane given by origin and normal is accepted.
        Ok("""{"op":"set_cplane","args":{"plane":{"origin":[1,2,3],"normal":[0,0,1]}}}""");
    }

    [Fact]
    public void Layers_groups_selection_and_empty_scene()
    {
        Ok("""{"op":"layer_create","args":{"name":"VwParent"}}""");
        var o = Ok("""{"op":"layer_create","args":{"name":"VwChild","parent":"VwParent","color":[200,10,10],"current":true}}""");
        Assert.True(o.GetProperty("created").GetBoolean());
        // Creating an existing name succeeds but reports created false, so repeated calls are
        // harmless.
        Assert.False(Ok("""{"op":"layer_create","args":{"name":"VwChild"}}""").GetProperty("created").GetBoolean());
        Ok("""{"op":"layer_set","args":{"layer":"VwChild","visible":false,"locked":true,"color":[1,2,3]}}""");
        H.Ui(() =>
        {
            var l = RhinoDoc.ActiveDoc.Layers.FindName("VwChild");
            Assert.False(l.IsVisible);
            Assert.True(l.IsLocked);
            // The blue component of [1,2,3] shows that layer_set replaced the red colour given at
            // creation.
            Assert.Equal(3, l.Color.B);
            Assert.Equal(RhinoDoc.ActiveDoc.Layers.FindName("VwParent").Id, l.ParentLayerId);
        });
        Assert.Equal("ARG_INVALID", H.Err("""{"op":"layer_set","args":{"layer":"VwMissing"}}"""));
        Ok("""{"op":"layer_set","args":{"layer":"VwChild","visible":true,"locked":false}}""");

        Ok("""{"op":"layer_create","args":{"name":"VwSel"}}""");
        // Rect also draws a line, so both grouped objects are lines: select_by counts 2 for type
        // Line and 0 for Brep.
        var a = Rect(0, 0, 1, 1, "VwSel");
        var b = S(Ok("""{"op":"create_line","args":{"from":[0,0,0],"to":[5,0,0],"layer":"VwSel"}}"""), "id");
        Assert.Equal(2, N(Ok($$$"""{"op":"group_create","args":{"ids":["{{{a}}}","{{{b}}}"]}}"""), "count"));
        var sel = Ok("""{"op":"select_by","args":{"layer":"VwSel","type":"Line"}}""");
        Assert.Equal(2, N(sel, "count"));
        Assert.Equal(0, N(Ok("""{"op":"select_by","args":{"layer":"VwSel","type":"Brep"}}"""), "count"));
        // select_by leaves its matches selected, so get_selection lists b.
        Assert.Contains(b, Ok("""{"op":"get_selection"}""").ToString());

        H.Ui(() =>
        {
            var d = RhinoDoc.ActiveDoc;
            // Deletes every object quietly; with an empty scene, scene_bbox fails with ENGINE
            // rather than returning a box.
            foreach (var id in d.Objects.Select(x => x.Id).ToList()) d.Objects.Delete(id, true);
        });
        Assert.Equal("ENGINE", H.Err("""{"op":"scene_bbox"}"""));
    }

    [Fact]
    public void Lights_sun_sky_ground()
    {
        // Earlier tests may have added lights, so indexes and counts are taken relative to n0.
        int n0 = (int)N(Ok("""{"op":"list_lights"}"""), "count");
        Ok("""{"op":"light_point","args":{"location":[0,0,10],"intensity":0.8}}""");
        Assert.Equal("WorldSpot", S(Ok("""{"op":"light_spot","args":{"location":[0,0,10],"target":[0,0,0],"angle":30}}"""), "style"));
        Ok("""{"op":"light_directional","args":{"direction":[0,1,-1],"color":[255,200,100]}}""");
        Ok("""{"op":"light_rectangular","args":{"corner":[0,0,5],"length":[2,0,0],"width":[0,1,0]}}""");
        var lin = Ok("""{"op":"light_linear","args":{"from":[0,0,5],"to":[4,0,5]}}""");
        // The linear light is the fifth one added, so its index is n0 + 4.
        Assert.Equal(n0 + 4, N(lin, "index"));
        // The light's Length vector is to - from, which is (4,0,0).
        Assert.Equal(new Vector3d(4, 0, 0), H.Ui(() => RhinoDoc.ActiveDoc.Lights[n0 + 4].LightGeometry.Length));
        var list = Ok("""{"op":"list_lights"}""");
        Assert.Equal(n0 + 5, N(list, "count"));
        // An index equal to the count is one past the end and is refused.
        Assert.Equal("ARG_INVALID", H.Err($$$"""{"op":"light_modify","args":{"index":{{{n0 + 5}}}}}"""));
        Ok($$$"""{"op":"light_modify","args":{"index":{{{n0}}},"intensity":0.25,"enabled":false}}""");
        var l0 = Ok("""{"op":"list_lights"}""").GetProperty("lights")[n0];
        Assert.Equal(0.25, N(l0, "intensity"));
        Assert.False(l0.GetProperty("enabled").GetBoolean());
        Assert.True(Ok($$$"""{"op":"light_delete","args":{"index":{{{n0 + 4}}}}}""").GetProperty("deleted").GetBoolean());
        // Deleting a missing index reports deleted false instead of failing.
        Assert.False(Ok("""{"op":"light_delete","args":{"index":999}}""").GetProperty("deleted").GetBoolean());
        Assert.Equal(n0 + 4, N(Ok("""{"op":"list_lights"}"""), "count"));

        var sun = Ok("""{"op":"sun_set","args":{"azimuth":90,"altitude":30,"intensity":2}}""");
        Assert.Equal(30, N(sun, "altitude"));
        // At latitude 45 at midsummer noon, the altitude is about 90 - 45 + 23.44 ≈ 68.4 degrees
        // and the sun lies due south, near 180.
        sun = Ok("""{"op":"sun_set","args":{"latitude":45,"longitude":0,"month":6,"day":21,"hour":12}}""");
        Assert.InRange(N(sun, "altitude"), 67.5, 69);
        Assert.InRange(N(sun, "azimuth"), 175, 185);
        sun = Ok("""{"op":"sun_set","args":{"latitude":45,"longitude":0,"month":12,"day":21,"hour":9}}""");
        // With a December declination of about -23.44, the noon altitude is only about 21.6, and
        // by 9 o'clock it is lower still.
        Assert.InRange(N(sun, "altitude"), 5, 12);    // winter morning, low in the south-east
        Assert.InRange(N(sun, "azimuth"), 130, 150);
        Assert.True(Ok("""{"op":"skylight_set","args":{"shadow_intensity":0.5}}""").GetProperty("enabled").GetBoolean());
        Assert.Equal(-1.5, N(Ok("""{"op":"ground_plane_set","args":{"altitude":-1.5}}"""), "altitude"));
    }

    [Fact]
    public void Materials_and_assignment()
    {
        var m = Ok("""{"op":"material_create","args":{"name":"VwRed","color":[200,0,0],"gloss":0.5,"transparency":0.2,"texture":"/tmp/t.png","bump":"/tmp/b.png"}}""");
        int mi = (int)N(m, "index");
        var p = Ok("""{"op":"material_pbr","args":{"name":"VwMetal","base_color":[255,128,0],"metallic":1,"roughness":0.3}}""");
        int pi = (int)N(p, "index");
        H.Ui(() =>
        {
            var mat = RhinoDoc.ActiveDoc.Materials[pi].PhysicallyBased;
            Assert.Equal(1, mat.Metallic);
            Assert.Equal(0.3, mat.Roughness);
            // A gloss of 0.5 becomes Shine 127.5, which is gloss × 255.
            Assert.Equal(127.5, RhinoDoc.ActiveDoc.Materials[mi].Shine);
        });
        var id = Rect(0, 0, 2, 2);
        Ok($$$"""{"op":"material_assign","args":{"id":"{{{id}}}","material_index":{{{mi}}}}}""");
        Assert.Equal(mi, H.Ui(() => RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(id)).Attributes.MaterialIndex));
        // A fresh Guid matches no object, so the assignment is refused.
        Assert.Equal("ARG_INVALID", H.Err($$$"""{"op":"material_assign","args":{"id":"{{{Guid.NewGuid()}}}","material_index":0}}"""));
        Ok($$$"""{"op":"material_assign_layer","args":{"layer":"Default","material_index":{{{pi}}}}}""");
        Assert.Equal(pi, H.Ui(() => RhinoDoc.ActiveDoc.Layers.FindName("Default").RenderMaterialIndex));
        var list = Ok("""{"op":"list_materials"}""");
        var red = list.GetProperty("materials").EnumerateArray().Single(x => S(x, "name") == "VwRed");
        // Diffuse is reported on the 0..255 scale, matching the input colour.
        Assert.Equal(200, red.GetProperty("diffuse")[0].GetDouble());
    }

    [Fact]
    public void Render_settings_and_capture_to_file()
    {
        Ok("""{"op":"render_settings","args":{"width":320,"height":200,"background":[10,20,30]}}""");
        // Called with no arguments, render_settings returns the current values set just above.
        var r = Ok("""{"op":"render_settings"}""");
        Assert.Equal(320, N(r, "width"));
        Assert.Equal(200, N(r, "height"));
        var path = Path.Combine(Directory.CreateDirectory(H.DataDir).FullName, "vw-render.png");
        // The explicit 300x150 overrides the 320x200 render size for this capture.
        Ok($$$"""{"op":"view_capture_to_file","args":{"path":"{{{path}}}","width":300,"height":150}}""");
        using var bmp = new Bitmap(path);
        Assert.Equal(new System.Drawing.Size(300, 150), bmp.Size);
        // The file must start with the PNG signature bytes 0x89 'P' 'N' 'G'.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path)[..4]);
    }
}
