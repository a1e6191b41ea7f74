/*
 * Registers verbs on a DslVocabulary that read or change the active Rhino document. They cover
 * units and tolerance, the active viewport's camera, projection, display mode and construction
 * plane, named views, layers, groups, selection and the scene's bounding box. Each verb runs its
 * body through RhinoUi.Invoke and returns a dictionary built with GeoHelp.Dict. The Doc and
 * ActiveVp helpers look up the current document and viewport on every call and throw DslException
 * with code ENGINE when either is absent. Rgb, GuidList and ParseUnit convert raw argument values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Eto.Forms;
using Veldetix.Core;

namespace Veldetix.Dsl;

// Documento, viste, layer, gruppi, selezione, scena.
public static class DocViewVerbs
{
    /// <summary>
    /// Adds each verb under its name; none of the lambdas uses the second parameter.
    /// </summary>
    public static void Register(DslVocabulary v)
    {
        v.Register("doc_units", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            // The unit change runs before the tolerance is written, so an explicit tolerance is
            // the final value whatever the unit change did.
            if (a.ContainsKey("set"))
            {
                var u = ParseUnit(Args.Str(a, "set"));
                // "scale" defaults to true, which asks Rhino to scale existing geometry to the new
                // units unless the caller passes false.
                doc.AdjustModelUnitSystem(u, Args.BoolOr(a, "scale", true));
            }
            if (a.ContainsKey("tolerance")) doc.ModelAbsoluteTolerance = Args.Num(a, "tolerance");
            // The resulting state is returned even when nothing was set, so a call with no
            // arguments works as a query.
            return (object)GeoHelp.Dict(("units", doc.ModelUnitSystem.ToString()),
                                        ("tolerance", doc.ModelAbsoluteTolerance));
        }));

        v.Register("set_camera", (a, _) => RhinoUi.Invoke(() =>
        {
            var vp = ActiveVp();
            // RhinoCommon takes the target first and the camera location second, and both
            // arguments are required.
            vp.SetCameraLocations(Args.Pt3(a, "target"), Args.Pt3(a, "location"));
            if (a.ContainsKey("lens")) vp.Camera35mmLensLength = Args.Num(a, "lens");
            Doc().Views.ActiveView.Redraw();
            return (object)GeoHelp.Dict(("ok", true));
        }));

        v.Register("set_projection", (a, _) => RhinoUi.Invoke(() =>
        {
            var vp = ActiveVp();
            // Only "parallel", in any letter case, selects parallel projection; any other value
            // selects perspective with a lens defaulting to 50.
            if (Args.Str(a, "mode").ToLowerInvariant() == "parallel") vp.ChangeToParallelProjection(true);
            else vp.ChangeToPerspectiveProjection(false, Args.NumOr(a, "lens", 50));
            Doc().Views.ActiveView.Redraw();
            // The projection is read back from the viewport instead of echoing the requested mode.
            return (object)GeoHelp.Dict(("projection", vp.IsParallelProjection ? "parallel" : "perspective"));
        }));

        v.Register("set_display_mode", (a, _) => RhinoUi.Invoke(() =>
        {
            var name = Args.Str(a, "mode");
            // An unknown display mode name becomes an ARG_INVALID error instead of a null
            // assignment.
            var dm = DisplayModeDescription.FindByName(name)
                     ?? throw new DslException("ARG_INVALID", "display mode sconosciuto: " + name);
            ActiveVp().DisplayMode = dm;
            Doc().Views.ActiveView.Redraw();
            return (object)GeoHelp.Dict(("display_mode", dm.EnglishName));
        }));

        v.Register("set_cplane", (a, _) => RhinoUi.Invoke(() =>
        {
            // With no "plane" argument the construction plane resets to world XY.
            ActiveVp().SetConstructionPlane(Args.PlaneOr(a, "plane", Plane.WorldXY));
            Doc().Views.ActiveView.Redraw();
            return (object)GeoHelp.Dict(("ok", true));
        }));

        v.Register("named_view_save", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            // Stores the active viewport of the active view under the given name; the index is
            // returned as a double, like every numeric result here.
            int idx = doc.NamedViews.Add(Args.Str(a, "name"), doc.Views.ActiveView.ActiveViewportID);
            return (object)GeoHelp.Dict(("index", (double)idx), ("name", Args.Str(a, "name")));
        }));

        v.Register("named_view_restore", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            // FindByName returns a negative index when no named view has that name.
            int idx = doc.NamedViews.FindByName(Args.Str(a, "name"));
            if (idx < 0) throw new DslException("ARG_INVALID", "named view assente: " + Args.Str(a, "name"));
            doc.NamedViews.Restore(idx, doc.Views.ActiveView.ActiveViewport);
            doc.Views.ActiveView.Redraw();
            return (object)GeoHelp.Dict(("restored", Args.Str(a, "name")));
        }));

        v.Register("layer_create", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var name = Args.Str(a, "name");
            // If the name already exists, its index is returned with created false, and color,
            // parent and current are not applied.
            var existing = doc.Layers.FindName(name);
            if (existing != null)
                return (object)GeoHelp.Dict(("index", (double)existing.Index), ("name", name), ("created", false));
            var ly = new Layer { Name = name };
            var rgb = Rgb(a, "color");
            if (rgb != null) ly.Color = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            if (a.ContainsKey("parent"))
            {
                // An unknown parent name is ignored, so the layer is added at top level.
                var parent = doc.Layers.FindName(Args.Str(a, "parent"));
                if (parent != null) ly.ParentLayerId = parent.Id;
            }
            int idx = doc.Layers.Add(ly);
            if (Args.BoolOr(a, "current", false)) doc.Layers.SetCurrentLayerIndex(idx, true);
            return (object)GeoHelp.Dict(("index", (double)idx), ("name", name), ("created", true));
        }));

        v.Register("layer_set", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var ly = doc.Layers.FindName(Args.Str(a, "layer"))
                     ?? throw new DslException("ARG_INVALID", "layer assente: " + Args.Str(a, "layer"));
            var rgb = Rgb(a, "color");
            if (rgb != null) ly.Color = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            // Only the keys that are present change the layer; absent keys keep its current
            // values.
            if (a.ContainsKey("visible")) ly.IsVisible = Args.BoolOr(a, "visible", true);
            if (a.ContainsKey("locked")) ly.IsLocked = Args.BoolOr(a, "locked", false);
            // Writes the edited properties back to the layer table at the layer's own index.
            doc.Layers.Modify(ly, ly.Index, true);
            if (Args.BoolOr(a, "current", false)) doc.Layers.SetCurrentLayerIndex(ly.Index, true);
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("ok", true), ("layer", ly.Name));
        }));

        v.Register("group_create", (a, _) => RhinoUi.Invoke(() =>
        {
            // A missing "ids" argument gives an empty list.
            var ids = GuidList(a, "ids");
            int gi = Doc().Groups.Add(ids);
            return (object)GeoHelp.Dict(("group_index", (double)gi), ("count", (double)ids.Count));
        }));

        // Filters combine with AND, and an omitted filter matches everything, so a call with no
        // filters selects every object. Earlier selections are not cleared, so the returned ids
        // list only this call's matches.
        v.Register("select_by", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var layer = Args.StrOpt(a, "layer");
            var type = Args.StrOpt(a, "type");
            var sel = new List<Guid>();
            foreach (var ro in doc.Objects)
            {
                // Layer names compare exactly and case-sensitively, while the geometry type name
                // below compares ignoring case.
                if (layer != null && doc.Layers[ro.Attributes.LayerIndex].Name != layer) continue;
                if (type != null && !Perception.Geo.TypeName(ro.Geometry).Equals(type, StringComparison.OrdinalIgnoreCase)) continue;
                ro.Select(true);
                sel.Add(ro.Id);
            }
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("ids", sel.Select(g => (object)g.ToString()).ToList()),
                                        ("count", (double)sel.Count));
        }));

        v.Register("scene_bbox", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var bb = BoundingBox.Empty;
            // The union starts from BoundingBox.Empty; passing true to GetBoundingBox requests the
            // accurate box for each object.
            foreach (var ro in doc.Objects) bb.Union(ro.Geometry.GetBoundingBox(true));
            // With no objects the box stays empty and invalid, which is reported as an ENGINE
            // error.
            if (!bb.IsValid) throw new DslException("ENGINE", "scene_bbox: documento vuoto");
            return (object)GeoHelp.Dict(("min", GeoHelp.Arr(bb.Min)),
                                        ("max", GeoHelp.Arr(bb.Max)),
                                        ("center", GeoHelp.Arr(bb.Center)));
        }));
    }

    private static RhinoDoc Doc() => RhinoDoc.ActiveDoc
        ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");

    private static RhinoViewport ActiveVp()
    {
        // The null-conditional also covers a document with no active view.
        var vp = Doc().Views.ActiveView?.ActiveViewport;
        if (vp == null) throw new DslException("ENGINE", "nessuna vista attiva");
        return vp;
    }

    /// <summary>
    /// Returns null when the key is absent, is not a list, or has fewer than three items.
    /// Convert.ToInt32 rounds doubles to the nearest even integer, so 127.5 gives 128.
    /// Color.FromArgb throws when a channel is outside 0 to 255.
    /// </summary>
    private static int[] Rgb(Dictionary<string, object?> a, string key)
    {
        if (!a.TryGetValue(key, out var v) || v is not List<object?> l || l.Count < 3) return null;
        return l.Select(x => Convert.ToInt32(x)).ToArray();
    }

    /// <summary>
    /// Returns an empty list when the key is absent or not a list; each element is cast to string
    /// and must parse as a GUID.
    /// </summary>
    private static List<Guid> GuidList(Dictionary<string, object?> a, string key)
    {
        if (!a.TryGetValue(key, out var v) || v is not List<object?> l) return new List<Guid>();
        return l.Select(x => Guid.Parse((string)x!)).ToList();
    }

    /// <summary>
    /// Accepts short or long names in any letter case, so "MM" maps to Millimeters; anything else
    /// is ARG_INVALID.
    /// </summary>
    private static Rhino.UnitSystem ParseUnit(string s) => s.ToLowerInvariant() switch
    {
        "mm" or "millimeters" => Rhino.UnitSystem.Millimeters,
        "cm" or "centimeters" => Rhino.UnitSystem.Centimeters,
        "m" or "meters" => Rhino.UnitSystem.Meters,
        "in" or "inches" => Rhino.UnitSystem.Inches,
        "ft" or "feet" => Rhino.UnitSystem.Feet,
        _ => throw new DslException("ARG_INVALID", "unita' sconosciuta: " + s)
    };
}
