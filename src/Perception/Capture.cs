/*
 * Captures the active Rhino viewport to a PNG in a temp subfolder. Before capture it can reorient
 * the projection (Top, Front or Iso variants) and zoom to extents or to a region. The saved
 * projection is restored and the view redrawn in the finally block, before the file is written.
 * With grounding, each mental-map record's projected bounding box is drawn, colored by origin tag,
 * plus a header line. Requires an active document and view.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace Veldetix.Perception;

/// <summary>
/// Cattura viewport come PNG. Modalita': extents / region / activeviewport.
/// Se grounding=true disegna overlay con origin e bbox delle entita' della mappa.
///
/// SECURITY: il PNG contiene l'intera scena visibile (geometria, layer, dettagli di
/// progetto). Se includeBase64=true questi byte vengono restituiti anche in Base64;
/// con includeBase64=false torna solo il path locale.
/// </summary>
public static class Capture
{
    /// <summary>
    /// Shared counter for default file names, bumped with Interlocked so concurrent calls get
    /// distinct numbers; the first default name ends in -1.
    /// </summary>
    private static int _seq;

    public sealed record Result(string Path, int Width, int Height, string Mode,
                                double ElapsedMs, int Bytes, string? Base64);

    /// <summary>
    /// A mode other than "extents" or "region", or "region" with a null region, captures the view
    /// at its current zoom.
    /// </summary>
    public static Result Run(string mode, BoundingBox? region, bool grounding,
                            bool includeBase64, string name, string view = null)
    {
        var sw = Stopwatch.StartNew();
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("nessun RhinoDoc attivo");
        var activeView = doc.Views.ActiveView ?? throw new InvalidOperationException("nessuna vista attiva");
        var vp = activeView.ActiveViewport;
        // The snapshot is taken before any projection or zoom change, so the finally block can put
        // the user's view back.
        var state = new ViewportInfo(vp); // restore al termine
        Bitmap bmp = null;
        try
        {
            // 'view' override della proiezione in plan view.
            if (!string.IsNullOrEmpty(view) && view.Equals("Top", StringComparison.OrdinalIgnoreCase))
            {
                vp.SetToPlanView(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, false);
            }
            else if (!string.IsNullOrEmpty(view) && view.Equals("Front", StringComparison.OrdinalIgnoreCase))
            {
                vp.SetToPlanView(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis, false);
            }
            else if (!string.IsNullOrEmpty(view) && view.StartsWith("Iso", StringComparison.OrdinalIgnoreCase))
            {
                // Suffix picks the signs: "IsoNE" gives look (1,1,1), "IsoSW" gives (-1,-1,1), and
                // any other suffix keeps (1,1,1).
                double sx = view.EndsWith("NW", StringComparison.OrdinalIgnoreCase) || view.EndsWith("SW", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                double sy = view.EndsWith("SE", StringComparison.OrdinalIgnoreCase) || view.EndsWith("SW", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                var look = new Vector3d(sx, sy, 1.0);
                // For look (1,1,1): right = Z × look = (-1,1,0) and up = look × right = (-1,-1,2);
                // these become the plane axes passed to SetToPlanView.
                var right = Vector3d.CrossProduct(Vector3d.ZAxis, look);
                var up = Vector3d.CrossProduct(look, right);
                vp.SetToPlanView(Point3d.Origin, right, up, false);
            }
            // The mode comparison is case-sensitive, so "Extents" does not zoom.
            if (mode == "extents") vp.ZoomExtents();
            else if (mode == "region" && region.HasValue) vp.ZoomBoundingBox(region.Value);
            bmp = activeView.CaptureToBitmap(false, false, false);
            if (bmp == null) throw new InvalidOperationException("CaptureToBitmap ha restituito null");
            if (grounding)
                DrawOverlay(bmp, vp);
        }
        catch { bmp?.Dispose(); throw; }
        finally
        {
            // Restore viewport BEFORE save: CaptureToBitmap e' universo separato, niente garbage in PNG.
            vp.SetViewProjection(state, true);
            activeView.Redraw();
        }

        var dir = Path.Combine(Path.GetTempPath(), "veldetix-captures");
        Directory.CreateDirectory(dir);
        // Path.GetFileName strips folders so the file always lands in dir: "a/b" becomes "b.png".
        // The ".png" check is case-sensitive, so "x.PNG" becomes "x.PNG.png".
        string filename = string.IsNullOrEmpty(name)
            ? $"capture-{mode}-{Interlocked.Increment(ref _seq)}.png"
            : Path.GetFileName(name.EndsWith(".png") ? name : name + ".png");
        string full = Path.Combine(dir, filename);
        byte[] bytes;
        int width, height;
        try
        {
            bmp.Save(full, ImageFormat.Png);
            // Bytes are read back from disk, so Bytes and Base64 describe exactly the saved file.
            bytes = File.ReadAllBytes(full);
            width = bmp.Width;
            height = bmp.Height;
        }
        finally { bmp.Dispose(); }
        string b64 = includeBase64 ? Convert.ToBase64String(bytes) : null;
        sw.Stop();
        return new Result(full, width, height, mode, sw.Elapsed.TotalMilliseconds, bytes.Length, b64);
    }

    private static void DrawOverlay(Bitmap bmp, RhinoViewport vp)
    {
        var map = Veldetix.Core.VeldetixContext.Map;
        if (map == null) return;
        // Maps world points to screen coordinates; the viewport bounds' left and top are then
        // subtracted from each point.
        var xform = vp.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
        var b = vp.Bounds;
        int left = b.Left;
        int top = b.Top;
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var font = new System.Drawing.Font("Consolas", 8f);
        foreach (var rec in map.All)
        {
            var color = OriginColor(rec.Origin);
            using var pen = new Pen(Color.FromArgb(210, color), 1.4f);
            using var labelBrush = new SolidBrush(Color.FromArgb(230, color));
            // Projeta gli 8 vertici della bbox e disegna il rettangolo screen-space.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // All eight corners are projected and their min and max form the rectangle that
            // encloses the box on screen.
            foreach (var corner in rec.Bbox.GetCorners())
            {
                var p = corner;
                p.Transform(xform);
                double sx = p.X - left;
                double sy = p.Y - top;
                if (sx < minX) minX = sx;
                if (sy < minY) minY = sy;
                if (sx > maxX) maxX = sx;
                if (sy > maxY) maxY = sy;
            }
            float x = (float)minX, y = (float)minY;
            // A 4-pixel minimum keeps flat or point-like entities visible as a small square.
            float w = (float)Math.Max(maxX - minX, 4);
            float h = (float)Math.Max(maxY - minY, 4);
            g.DrawRectangle(pen, x, y, w, h);
            // sigla dell'origin sopra il rettangolo
            string tag = rec.Origin.ToString();
            // The origin label is cut to four characters ("AiCreated" becomes "AiCr") and drawn 12
            // pixels above the rectangle.
            g.DrawString(tag.Length > 4 ? tag.Substring(0, 4) : tag, font, labelBrush, x, y - 12);
        }
        // legenda in alto a sinistra
        using var hudBrush = new SolidBrush(Color.White);
        g.DrawString($"Robohino perception: {map.Count} entita' (v{map.Version})",
                     font, hudBrush, 6, 6);
    }

    /// <summary>
    /// Any tag not listed falls back to gray.
    /// </summary>
    private static Color OriginColor(OriginTag t) => t switch
    {
        OriginTag.AiCreated    => Color.LimeGreen,
        OriginTag.Baseline     => Color.Silver,
        OriginTag.UserModified => Color.Orange,
        OriginTag.Frozen       => Color.Red,
        OriginTag.AiUserModified => Color.Gold,
        OriginTag.Speculative  => Color.DeepSkyBlue,
        _                      => Color.Gray,
    };
}
