/*
 * Registers verbs that edit the active document's render settings and capture the active view to
 * an image file. Both bodies run through RhinoUi.Invoke with the default timeout, and Doc raises
 * ENGINE when there is no active document. Rgb turns an optional list argument into colour
 * components.
 */
using System.Drawing;
using Rhino.Display;

namespace Veldetix.Dsl;

/// <summary>Verbi di impostazioni render e cattura viewport su file (via
/// ViewCapture). La cattura richiede la vista attiva.</summary>
public static class RenderVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("render_settings", (a, c) => Veldetix.Core.RhinoUi.Invoke<object?>(() =>
        {
            var doc = Doc();
            var rs = doc.RenderSettings;
            // The image size changes only when width and height are both given; a single dimension
            // is ignored.
            if (a.ContainsKey("width") && a.ContainsKey("height"))
                rs.ImageSize = new Size(Args.Int(a, "width"), Args.Int(a, "height"));
            var bg = Rgb(a, "background");
            if (bg != null) rs.BackgroundColorTop = Color.FromArgb(bg[0], bg[1], bg[2]);
            var bg2 = Rgb(a, "background_bottom");
            if (bg2 != null) rs.BackgroundColorBottom = Color.FromArgb(bg2[0], bg2[1], bg2[2]);
            // The edited settings are assigned back to the document, and the size read back for
            // the result comes from that settings object.
            doc.RenderSettings = rs;
            return GeoHelp.Dict(("width", (double)rs.ImageSize.Width), ("height", (double)rs.ImageSize.Height));
        }, Veldetix.Core.RhinoUi.DefaultTimeoutMs));

        v.Register("view_capture_to_file", (a, c) => Veldetix.Core.RhinoUi.Invoke<object?>(() =>
        {
            var doc = Doc();
            var view = doc.Views.ActiveView ?? throw new Veldetix.Core.DslException("ENGINE", "nessuna vista attiva");
            // Without explicit sizes the capture uses the active viewport size, and the (int) cast
            // truncates, so 800.9 gives 800.
            int w = (int)Args.NumOr(a, "width", view.ActiveViewport.Size.Width);
            int h = (int)Args.NumOr(a, "height", view.ActiveViewport.Size.Height);
            var vc = new ViewCapture
            {
                Width = w,
                Height = h,
                ScaleScreenItems = false,
                DrawAxes = false,
                DrawGrid = false,
                DrawGridAxes = false,
                TransparentBackground = Args.BoolOr(a, "transparent", false),
            };
            // The using declaration disposes the bitmap once the lambda ends, after Save and the
            // result dictionary.
            using var bmp = vc.CaptureToBitmap(view);
            if (bmp == null) throw new Veldetix.Core.DslException("ENGINE", "view_capture_to_file: cattura fallita");
            string path = Args.Str(a, "path");
            bmp.Save(path);
            return GeoHelp.Dict(("path", path), ("width", (double)w), ("height", (double)h));
        }, Veldetix.Core.RhinoUi.DefaultTimeoutMs));
    }

    private static Rhino.RhinoDoc Doc()
        => Rhino.RhinoDoc.ActiveDoc ?? throw new Veldetix.Core.DslException("ENGINE", "nessun RhinoDoc attivo");

    private static int[]? Rgb(Dictionary<string, object?> a, string key)
    {
        // The method returns null when the key is absent, is not a list, or has fewer than three
        // entries, and callers then leave that colour unchanged.
        if (!a.TryGetValue(key, out var raw) || raw is not List<object?> l || l.Count < 3) return null;
        // Every entry is converted, but callers read only the first three; Convert.ToInt32 rounds
        // doubles to the nearest even integer, so 127.5 becomes 128.
        return l.Select(x => Convert.ToInt32(x)).ToArray();
    }
}
