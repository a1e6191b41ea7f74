/*
 * Registers verbs that move geometry between handles and the Rhino document, build planes, and
 * generate numeric sequences. bake resolves its handles before RhinoUi.Invoke, then inside it adds
 * each geometry with one shared set of attributes, tags each new id through VeldetixContext, and
 * optionally groups the ids. to_handle copies a document object's geometry and passes the copy to
 * GeoHelp.One, and the handle verbs act on GeometryStore. The plane verbs return
 * GeoHelp.PlaneDict, and range, series and random return lists of doubles with their count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Dsl;

// Fondamenta di composizione: bake + handle + aritmetica + pianificazione.
public static class FoundationVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("bake", (a, _) =>
        {
            var layer = Args.StrOpt(a, "layer");
            var name = Args.StrOpt(a, "name");
            // Uses the same color rule as Rgb elsewhere: at least three items, otherwise null.
            var rgb = a.TryGetValue("color", out var cv) && cv is List<object?> cl && cl.Count >= 3
                ? cl.Select(x => Convert.ToInt32(x)).ToArray() : null;
            var group = Args.BoolOr(a, "group", false);
            // A "handles" list takes precedence; without it, a single "handle" is required.
            var geos = a.ContainsKey("handles")
                ? Args.GeomList(a, "handles")
                : new List<GeometryBase> { Args.Geom(a, "handle") };
            var ids = RhinoUi.Invoke(() =>
            {
                var doc = RhinoDoc.ActiveDoc ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");
                // One attributes object is shared, so every baked object gets the same layer, name
                // and color.
                var attr = doc.CreateDefaultAttributes();
                if (!string.IsNullOrEmpty(layer))
                {
                    var l = doc.Layers.FindName(layer);
                    // A layer name not found is created with a black color, and Add's return value
                    // is its index.
                    attr.LayerIndex = l != null ? l.Index : doc.Layers.Add(layer, System.Drawing.Color.Black);
                }
                if (!string.IsNullOrEmpty(name)) attr.Name = name;
                if (rgb != null)
                {
                    // Without ColorFromObject, ObjectColor would be ignored and the layer color
                    // shown.
                    attr.ColorSource = ObjectColorSource.ColorFromObject;
                    attr.ObjectColor = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                }
                var sout = new List<string>();
                var aiIds = new List<Guid>();
                foreach (var g in geos)
                {
                    var id = AddGeo(doc, g, attr);
                    // Guid.Empty means the add failed; the throw stops the loop, and objects added
                    // before it remain in the document.
                    if (id == Guid.Empty) throw new DslException("ENGINE", "bake fallito (" + Geo.TypeName(g) + ")");
                    VeldetixContext.TagAiCreated(id); // contratto Smart Set: object.create via vocabolario
                    sout.Add(id.ToString());
                    aiIds.Add(id);
                }
                // A group is made only when requested and at least one object was added.
                if (group && aiIds.Count > 0) doc.Groups.Add(aiIds);
                doc.Views.Redraw();
                return sout;
            });
            // Set: "ids" sempre; "id" primo come in passato (retrocompat).
            var dict = new Dictionary<string, object?>
            {
                { "ids", ids.Select(x => (object?)x).ToList() },
                { "count", (double)ids.Count }
            };
            // The "id" key is set only when something was baked, as when "handles" is an empty
            // list.
            if (ids.Count > 0) dict["id"] = ids[0];
            return dict;
        });

        v.Register("to_handle", (a, _) =>
        {
            var id = Args.Guid(a, "id");
            return GeoHelp.One(RhinoUi.Invoke(() =>
            {
                var doc = RhinoDoc.ActiveDoc ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");
                var ro = doc.Objects.FindId(id) ?? throw new DslException("ARG_INVALID", $"to_handle: id non trovato {id}");
                // Duplicate gives the handle its own copy, so later edits to it do not touch the
                // document object.
                return ro.Geometry.Duplicate();
            }));
        });

        v.Register("free_handle", (a, _) =>
        {
            return GeoHelp.Dict(("freed", GeometryStore.Remove(Args.Str(a, "handle"))));
        });
        v.Register("clear_handles", (a, _) =>
        {
            return GeoHelp.Dict(("cleared", (double)GeometryStore.Clear()));
        });
        v.Register("list_handles", (a, _) =>
        {
            var items = GeometryStore.List().Select(t => (object)GeoHelp.Dict(
                ("handle", t.Item1), ("kind", t.Item2))).ToList();
            return GeoHelp.Dict(("handles", items), ("count", (double)items.Count));
        });

        // ---- Costruttori Plane ----
        v.Register("plane_xy", (a, _) =>
        {
            // The origin is optional and defaults to the world origin; the normal is always +Z.
            var p = new Plane(a.ContainsKey("origin") ? Args.Pt3(a, "origin") : Point3d.Origin, Vector3d.ZAxis);
            return GeoHelp.PlaneDict(p);
        });
        v.Register("plane_from_normal", (a, _) =>
        {
            var p = new Plane(Args.Pt3(a, "origin"), Args.Vec3(a, "normal"));
            return GeoHelp.PlaneDict(p);
        });
        v.Register("plane_3pt", (a, _) =>
        {
            // The first point is the origin and the second sets the X direction; the third fixes
            // the plane's orientation.
            var p = new Plane(Args.Pt3(a, "a"), Args.Pt3(a, "b"), Args.Pt3(a, "c"));
            return GeoHelp.PlaneDict(p);
        });

        // ---- Pianificazione parametrica ----
        v.Register("range", (a, _) =>
        {
            double start = Args.Num(a, "start");
            double stop = Args.Num(a, "stop");
            int count = Args.Int(a, "count");
            // With start 0, stop 10 and count 5, the loop yields 0, 2.5, 5, 7.5, 10. Count 1 takes
            // its own branch because count - 1 would be zero.
            if (count < 1) throw new DslException("ARG_INVALID", "range: count >= 1");
            var vals = new List<object?>();
            if (count == 1) vals.Add(start);
            else for (int i = 0; i < count; i++) vals.Add(start + (stop - start) * i / (count - 1)); // endpoint incluso
            return GeoHelp.Dict(("values", vals), ("count", (double)vals.Count));
        });
        v.Register("series", (a, _) =>
        {
            double start = Args.Num(a, "start");
            double step = Args.NumOr(a, "step", 1.0);
            int count = Args.Int(a, "count");
            if (count < 0) throw new DslException("ARG_INVALID", "series: count >= 0");
            var vals = new List<object?>();
            // With start 2, step 0.5 and count 3, this yields 2, 2.5, 3; count 0 gives an empty
            // list.
            for (int i = 0; i < count; i++) vals.Add(start + step * i);
            return GeoHelp.Dict(("values", vals), ("count", (double)vals.Count));
        });
        v.Register("random", (a, _) =>
        {
            int count = Args.Int(a, "count");
            double min = Args.NumOr(a, "min", 0.0);
            double max = Args.NumOr(a, "max", 1.0);
            // The seed is required, so equal seed, count, min and max always give the same values.
            int seed = Args.Int(a, "seed");
            if (count < 0) throw new DslException("ARG_INVALID", "random: count >= 0");
            var rnd = new System.Random(seed);
            var vals = new List<object?>();
            // NextDouble is in [0, 1), so with min below max each value lies in [min, max).
            for (int i = 0; i < count; i++) vals.Add(min + rnd.NextDouble() * (max - min));
            return GeoHelp.Dict(("values", vals), ("count", (double)vals.Count), ("seed", (double)seed));
        });
    }

    /// <summary>
    /// Extrusion derives from Surface in RhinoCommon, so its case must stay ahead of the Surface
    /// case. Points are added by location, and any other type throws.
    /// </summary>
    private static Guid AddGeo(RhinoDoc doc, GeometryBase g, ObjectAttributes attr) => g switch
    {
        Curve c => doc.Objects.AddCurve(c, attr),
        Brep b => doc.Objects.AddBrep(b, attr),
        Extrusion e => doc.Objects.AddExtrusion(e, attr),
        Mesh m => doc.Objects.AddMesh(m, attr),
        SubD s => doc.Objects.AddSubD(s, attr),
        Surface su => doc.Objects.AddSurface(su, attr),
        Rhino.Geometry.Point p => doc.Objects.AddPoint(p.Location, attr),
        PointCloud pc => doc.Objects.AddPointCloud(pc, attr),
        _ => throw new DslException("ENGINE", "bake: tipo non supportato " + g.GetType().Name)
    };
}
