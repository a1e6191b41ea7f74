/*
 * Builds the command vocabulary by binding each verb name to a handler that takes an argument
 * dictionary `a` and a context `c` and returns a string-keyed result dictionary. Most handlers
 * read arguments through Args, hand geometry work to `c.Engine` or to the Spatial and Perception
 * helpers, and run direct document access inside RhinoUi.Invoke with a timeout. Read verbs use
 * VeldetixContext.Map when it exists and fall back to the engine otherwise, reporting the map's
 * stale flag alongside. User-tool verbs coordinate ToolRegistryStore, the compiler and
 * PromotionManager, and snippet execution is routed through ExecSnippet, which validates, asks
 * approval, compiles, runs, marks the map stale and logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Veldetix.Authoring;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Gh;
using Veldetix.Perception;
using Veldetix.Spatial;

namespace Veldetix.Dsl
{
    /// <summary>
    /// Registrazione dei verbi del linguaggio.
    /// </summary>
    public static class Verbs
    {
        /// <summary>
        /// Registers every verb on `v`: first the grouped Register calls of the other verb classes,
        /// then the inline lambdas. Every handler has the same `(a, c)` shape, where `a` is the
        /// parsed argument map and `c` supplies Engine and Vocabulary. Whether a repeated name
        /// replaces or rejects an earlier one is up to DslVocabulary, so the order here only
        /// matters if two registrations share a name.
        /// </summary>
        public static void RegisterAll(DslVocabulary v)
        {
            // Ignores its arguments and always answers with a fixed pong flag, so it serves as a
            // round-trip check that needs no document.
            v.Register("ping", (a, c) => Dict(("pong", true)));
            v.Register("gh_run", Gh.GhRunVerb.Run);
            // gh_pull and gh_ingest_userobjects are two names bound to the same GhIngestVerb.Run
            // handler, so both behave identically.
            v.Register("gh_pull", Gh.GhIngestVerb.Run);
            v.Register("gh_ingest_userobjects", Gh.GhIngestVerb.Run);
            // Each group class adds its own verbs; Spatial3DVerbs exposes three separate entry
            // points (Register, RegisterFrame, RegisterVolumetric) and each must be called for all
            // of its verbs to exist.
            FoundationVerbs.Register(v);
            CurveVerbs.Register(v);
            SurfaceVerbs.Register(v);
            IntersectVerbs.Register(v);
            MeshVerbs.Register(v);
            TransformVerbs.Register(v);
            CurveAdvVerbs.Register(v);
            SurfaceAdvVerbs.Register(v);
            IntersectAdvVerbs.Register(v);
            MeshAdvVerbs.Register(v);
            DistributeVerbs.Register(v);
            DocViewVerbs.Register(v);
            LightVerbs.Register(v);
            MaterialVerbs.Register(v);
            RenderVerbs.Register(v);
            AnalysisVerbs.Register(v);
            MorphVerbs.Register(v);
            AnnotationVerbs.Register(v);
            Spatial3DVerbs.Register(v);
            Spatial3DVerbs.RegisterFrame(v);
            Spatial3DVerbs.RegisterVolumetric(v);

            // Primitive
            v.Register("create_line", (a, c) => Created(
                c.Engine.CreateLine(Args.Vec(a, "from"), Args.Vec(a, "to"),
                                    Args.StrOpt(a, "layer")), "Line"));
            // Like create_line, the creation verbs read required values with Args.Vec/Num/Str and
            // the optional layer with StrOpt, then wrap the Guid returned by the engine with a
            // fixed type label through Created.
            v.Register("create_circle", (a, c) => Created(
                c.Engine.CreateCircle(Args.Vec(a, "center"), Args.Num(a, "radius"),
                                      Args.StrOpt(a, "layer")), "Circle"));
            v.Register("create_rectangle", (a, c) => Created(
                c.Engine.CreateRectangle(Args.Vec(a, "corner"), Args.Num(a, "width"),
                                         Args.Num(a, "height"), Args.StrOpt(a, "layer")),
                "Rectangle"));
            // closed and allow_self_intersect both default to false when absent, so a bare point
            // list yields an open polyline.
            v.Register("create_polyline", (a, c) => Created(
                c.Engine.CreatePolyline(Args.VecList(a, "points"),
                                        Args.BoolOr(a, "closed", false),
                                        Args.StrOpt(a, "layer"),
                                        Args.BoolOr(a, "allow_self_intersect", false)),
                "Polyline"));
            v.Register("create_arc", (a, c) => Created(
                c.Engine.CreateArc(Args.Vec(a, "center"), Args.Num(a, "radius"),
                                   Args.Num(a, "start_deg"), Args.Num(a, "end_deg"),
                                   Args.StrOpt(a, "layer")), "Arc"));
            // Text height defaults to 1 when absent; font and layer are optional and passed on as
            // null.
            v.Register("create_text", (a, c) => Created(
                c.Engine.CreateText(Args.Vec(a, "point"), Args.Str(a, "content"),
                                    Args.NumOr(a, "height", 1), Args.StrOpt(a, "layer"),
                                    Args.StrOpt(a, "font")), "Text"));
            // Measures the extent text would take without adding anything to the document: a
            // TextEntity is built on Plane.WorldXY with the current dimension style, the requested
            // font and height are applied, and its bounding box is read.
            v.Register("measure_text", (a, c) =>
            {
                string content = Args.Str(a, "content");
                double h = Args.Num(a, "height");
                string? font = Args.StrOpt(a, "font");
                // All four results are packed into one object array so a single Invoke call can
                // return them; indexes 0 to 3 are read back below in exactly this order.
                var res = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var te = TextEntity.Create(content, Plane.WorldXY,
                        doc.DimStyles.Current, false, 0, 0);
                    bool found = true;
                    // With no font argument the style's font is kept and font_found stays true.
                    if (font != null)
                    {
                        // The font is assigned only when FromQuartetProperties returns one, so an
                        // unmatched name keeps the style's font; found is computed separately by a
                        // case-insensitive match of the name against QuartetName or
                        // EnglishQuartetName of the installed fonts.
                        var f = Rhino.DocObjects.Font.FromQuartetProperties(font, false, false);
                        if (f != null) te.Font = f;
                        found = Rhino.DocObjects.Font.InstalledFonts()
                            .Any(x => x.QuartetName.Equals(font, StringComparison.OrdinalIgnoreCase)
                                   || x.EnglishQuartetName.Equals(font, StringComparison.OrdinalIgnoreCase));
                    }
                    // The height is applied before GetBoundingBox so the measured box reflects it.
                    te.TextHeight = h;
                    var bb = te.GetBoundingBox(true);
                    // Width and height are the box extents in X and Y, e.g. a box from (1,0) to
                    // (13.5,3) gives 12.5 and 3; the font entry is the entity's quartet name after
                    // any change, which tells the caller which font was actually measured.
                    return new object[]
                    {
                        bb.Max.X - bb.Min.X,
                        bb.Max.Y - bb.Min.Y,
                        te.Font.QuartetName,
                        found
                    };
                }, RhinoUi.DefaultTimeoutMs);
                return new Dictionary<string, object?>
                {
                    ["width"] = res[0],
                    ["height"] = res[1],
                    ["font"] = res[2],
                    ["font_found"] = res[3]
                };
            });
            // The dimension offset defaults to 1 when absent.
            v.Register("create_dimension", (a, c) => Created(
                c.Engine.CreateDimension(Args.Vec(a, "p1"), Args.Vec(a, "p2"),
                                         Args.NumOr(a, "offset", 1), Args.StrOpt(a, "layer")),
                "Dimension"));
            // The hatch boundary is referenced by an existing object id; scale defaults to 1,
            // rotation to 0, and pattern and layer are optional.
            v.Register("create_hatch", (a, c) => Created(
                c.Engine.CreateHatch(Args.Guid(a, "boundary_id"), Args.StrOpt(a, "pattern"),
                                     Args.NumOr(a, "scale", 1), Args.NumOr(a, "rotation", 0),
                                     Args.StrOpt(a, "layer")), "Hatch"));
            // define_from_ids is optional: GuidList returns an empty list when the key is missing
            // or not a list, so an empty array reaches InsertBlock.
            v.Register("insert_block", (a, c) => Created(
                c.Engine.InsertBlock(Args.Str(a, "name"), Args.Vec(a, "point"),
                                     Args.NumOr(a, "scale", 1), Args.NumOr(a, "rotation", 0),
                                     GuidList(a, "define_from_ids").ToArray()),
                "InstanceReference"));
            // Every property after the id is optional and null is passed for each absent one,
            // leaving ModifyEntity to decide what null means. rgb is read only when it is a list
            // and each element is converted with Convert.ToInt32; visible is converted only when
            // present and non-null.
            v.Register("modify_entity", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var ok = c.Engine.ModifyEntity(
                    id,
                    Args.StrOpt(a, "layer"),
                    a.TryGetValue("rgb", out var r) && r is List<object> rl
                        ? rl.Select(x => Convert.ToInt32(x)).ToArray()
                        : null,
                    Args.StrOpt(a, "linetype"),
                    Args.StrOpt(a, "name"),
                    a.TryGetValue("visible", out var vis) && vis != null
                        ? Convert.ToBoolean(vis)
                        : (bool?)null);
                // Only the engine's boolean outcome is returned, with no details of which
                // properties changed.
                return Dict(("ok", ok));
            });

            // Trasformazioni
            v.Register("move", (a, c) => Created(
                c.Engine.Move(Args.Guid(a, "id"), Args.Vec(a, "delta")), "moved"));
            // The transform verbs reuse Created, so the type field carries an action label such as
            // copy or rotated rather than a geometry type, and the id is whatever the engine
            // returns.
            v.Register("copy_entity", (a, c) => Created(
                c.Engine.Copy(Args.Guid(a, "id"), Args.Vec(a, "delta")), "copy"));
            v.Register("rotate_entity", (a, c) => Created(
                c.Engine.Rotate(Args.Guid(a, "id"), Args.Num(a, "angle_deg"),
                                Args.Vec(a, "center")), "rotated"));
            v.Register("scale_entity", (a, c) => Created(
                c.Engine.Scale(Args.Guid(a, "id"), Args.Num(a, "factor"),
                               Args.Vec(a, "center")), "scaled"));
            // The engine's delete result is returned as is under deleted.
            v.Register("delete", (a, c) => Dict(("deleted", c.Engine.Delete(Args.Guid(a, "id")))));
            v.Register("offset", (a, c) => Created(
                c.Engine.Offset(Args.Guid(a, "id"), Args.Num(a, "distance")), "offset"));
            v.Register("set_layer", (a, c) => Dict(
                ("ok", c.Engine.SetLayer(Args.Guid(a, "id"), Args.Str(a, "layer")))));
            // rgb is read through Args.IntVec here, whereas modify_entity parses its rgb list
            // inline.
            v.Register("set_color", (a, c) => Dict(
                ("ok", c.Engine.SetColor(Args.Guid(a, "id"), Args.IntVec(a, "rgb")))));
            v.Register("set_linetype", (a, c) => Dict(
                ("ok", c.Engine.SetLinetype(Args.Guid(a, "id"), Args.Str(a, "linetype")))));

            // Lettura (MentalMap quando viva)
            v.Register("get_object", (a, c) => ObjDict(c.Engine.GetObject(Args.Guid(a, "id"))));
            // Reads the current selection ids from SelectionStateStore inside Invoke, then
            // enriches each id with type, layer and origin when the map exists and holds a record
            // for it; ids without a record produce entries with only the id.
            v.Register("get_selection", (a, c) =>
            {
                var ids = RhinoUi.Invoke(() => SelectionStateStore.Current(RhinoDoc.ActiveDoc), RhinoUi.DefaultTimeoutMs);
                var map = VeldetixContext.Map;
                var records = ids.Select(id =>
                {
                    var rec = new Dictionary<string, object?> { ["id"] = id.ToString() };
                    if (map != null && map.TryGet(id, out var r))
                    {
                        rec["type"] = r.EntityType;
                        rec["layer"] = r.LayerName;
                        rec["origin"] = r.Origin.ToString();
                    }
                    // The cast to object? makes the records list a List<object?>, matching the
                    // value type of the result dictionary.
                    return (object?)rec;
                }).ToList();
                // Counts are returned as double here, as in most verbs of this file; list_entities
                // is an exception and returns an int.
                return new Dictionary<string, object?>
                {
                    ["count"] = (double)ids.Count,
                    ["ids"] = ids.Select(g => (object?)g.ToString()).ToList(),
                    ["records"] = records
                };
            });
            // Properties come from the engine; the origin is added only when the map exists and
            // has a record for the id.
            v.Register("get_properties", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var p = PropDict(c.Engine.GetProperties(id));
                if (VeldetixContext.Map != null && VeldetixContext.Map.TryGet(id, out var rec))
                    p["origin"] = rec.Origin.ToString();
                return p;
            });
            // Two paths: with a non-empty map, records come from map.All, optionally filtered by
            // filter_origin compared case-insensitively with the origin's string form, and carry
            // bbox-derived geometry. Without a map, or with an empty one, the engine list is
            // returned in ObjDict form and filter_origin is not applied.
            v.Register("list_entities", (a, c) =>
            {
                var map = VeldetixContext.Map;
                string? fo = Args.StrOpt(a, "filter_origin");
                if (map != null && map.Count > 0)
                {
                    var filtered = map.All.AsEnumerable();
                    if (fo != null)
                        filtered = filtered.Where(r =>
                            r.Origin.ToString().Equals(fo, StringComparison.OrdinalIgnoreCase));

                    // Center comes from Bbox.Center and size is the per-axis extent, e.g. a box
                    // from (0,0,0) to (4,2,1) gives center [2,1,0.5] and size [4,2,1].
                    var list = filtered.Select(r => (object)new Dictionary<string, object?>
                    {
                        ["id"] = r.Id.ToString(),
                        ["type"] = r.EntityType,
                        ["layer"] = r.LayerName,
                        ["origin"] = r.Origin.ToString(),
                        ["center"] = new[] { r.Bbox.Center.X, r.Bbox.Center.Y, r.Bbox.Center.Z },
                        ["bbox_min"] = new[] { r.Bbox.Min.X, r.Bbox.Min.Y, r.Bbox.Min.Z },
                        ["bbox_max"] = new[] { r.Bbox.Max.X, r.Bbox.Max.Y, r.Bbox.Max.Z },
                        ["size"] = new[]
                        {
                            r.Bbox.Max.X - r.Bbox.Min.X,
                            r.Bbox.Max.Y - r.Bbox.Min.Y,
                            r.Bbox.Max.Z - r.Bbox.Min.Z
                        }
                    }).ToList();
                    // Here count is the int list length, unlike the double counts used by the
                    // other verbs.
                    return new Dictionary<string, object?>
                    {
                        ["count"] = list.Count,
                        ["entities"] = list,
                        ["mental_map_stale"] = map.IsStale
                    };
                }
                // Fallback when the map is null or empty; the stale flag is reported as false when
                // there is no map at all.
                var rawList = c.Engine.ListEntities().Select(ObjDict).ToList();
                return new Dictionary<string, object?>
                {
                    ["count"] = rawList.Count,
                    ["entities"] = rawList,
                    ["mental_map_stale"] = map?.IsStale ?? false
                };
            });
            // Returns a snapshot of map version, record count and stale flag, each reading as zero
            // or false when there is no map; comparing two snapshots shows whether any of these
            // values changed between calls.
            v.Register("get_state_hash", (a, c) =>
            {
                var map = VeldetixContext.Map;
                var d = Dict(
                    ("version", (double)(map?.Version ?? 0)),
                    ("count", (double)(map?.Count ?? 0)),
                    ("mental_map_stale", map?.IsStale ?? false));
                // Propaga il piano attivo nell'hash.
                if (!VeldetixContext.WorkFrameIsDefault)
                {
                    var pl = VeldetixContext.WorkFrame.Plane;
                    d["work_frame"] = $"plane@{pl.Origin.X:F4},{pl.Origin.Y:F4},{pl.Origin.Z:F4}|" +
                        $"{pl.ZAxis.X:F4},{pl.ZAxis.Y:F4},{pl.ZAxis.Z:F4}";
                }
                return d;
            });
            // Rescans the active document into the map and reports how many entries BootScan
            // returned; without an active document or a map the count is 0.
            v.Register("boot_scan", (a, c) =>
            {
                int n = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc == null || VeldetixContext.Map == null) return 0;
                    return VeldetixContext.Map.BootScan(doc);
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("count", (double)n));
            });
            // Requires the map (ENGINE error otherwise) and a valid box. BoundingBox.IsValid needs
            // min <= max on every axis, so swapped corners such as min [5,0,0] max [0,5,5] are
            // rejected rather than reordered.
            v.Register("entities_in_region", (a, c) =>
            {
                var min = Args.Vec(a, "min");
                var max = Args.Vec(a, "max");
                var map = VeldetixContext.Map ?? throw new DslException("ENGINE", "mental map non attiva");
                var bb = new BoundingBox(Pt(min), Pt(max));
                if (!bb.IsValid)
                    throw new DslException("ARG_INVALID",
                        "min/max non formano un box valido (min <= max per ogni asse)");
                // Hits come from the map's Query over the box only, which is why method is
                // reported as bbox: they are bounding-box overlaps, not exact geometric tests.
                var ids = map.Query(bb);
                return new Dictionary<string, object?>
                {
                    ["count"] = (double)ids.Count,
                    ["ids"] = ids.Select(g => (object?)g.ToString()).ToList(),
                    ["method"] = "bbox",
                    ["mental_map_stale"] = map.IsStale
                };
            });

            // Visual capture
            v.Register("capture_viewport", (a, c) =>
            {
                // mode defaults to extents, grounding to true and include_base64 to false; name
                // and view are optional.
                string mode = Args.StrOpt(a, "mode") ?? "extents";
                bool grounding = Args.BoolOr(a, "grounding", true);
                bool b64 = Args.BoolOr(a, "include_base64", false);
                string? name = Args.StrOpt(a, "name");
                BoundingBox? region = null;
                // A region is used only when it is a list of at least six numbers, read as min
                // x,y,z then max x,y,z; shorter lists leave region null and extra entries are
                // ignored.
                if (a.TryGetValue("region", out var reg) && reg is List<object> rl && rl.Count >= 6)
                {
                    var vals = rl.Select(x => Convert.ToDouble(x)).ToArray();
                    region = new BoundingBox(
                        vals[0], vals[1], vals[2],
                        vals[3], vals[4], vals[5]);
                }
                string? view = Args.StrOpt(a, "view");
                // The capture runs with a fixed 30000 ms timeout instead of
                // RhinoUi.DefaultTimeoutMs.
                var res = RhinoUi.Invoke(() => Veldetix.Perception.Capture.Run(
                    mode, region, grounding, b64, name, view), 30000);
                var d = new Dictionary<string, object?>
                {
                    ["path"] = res.Path, ["width"] = res.Width, ["height"] = res.Height,
                    ["mode"] = res.Mode, ["elapsed_ms"] = res.ElapsedMs, ["bytes"] = res.Bytes
                };
                // The base64 entry appears only when the capture produced one.
                if (res.Base64 != null) d["base64"] = res.Base64;
                return d;
            });
            // The corner is upper-cased before checking, so ne becomes NE and selects view IsoNE,
            // while the reported view is the lower-case form iso-ne; any value outside the four
            // corners is rejected.
            v.Register("capture_iso", (a, c) =>
            {
                string corner = (Args.StrOpt(a, "corner") ?? "ne").ToUpperInvariant();
                if (corner != "NE" && corner != "NW" && corner != "SE" && corner != "SW")
                    throw new DslException("ARG_INVALID", "corner: ne|nw|se|sw");
                bool grounding = Args.BoolOr(a, "grounding", true);
                bool b64 = Args.BoolOr(a, "include_base64", false);
                string? name = Args.StrOpt(a, "name");
                var res = RhinoUi.Invoke(() => Veldetix.Perception.Capture.Run(
                    "extents", null, grounding, b64, name, "Iso" + corner), 30000);
                var d = new Dictionary<string, object?>
                {
                    ["path"] = res.Path, ["width"] = res.Width, ["height"] = res.Height,
                    ["view"] = "iso-" + corner.ToLowerInvariant(),
                    ["elapsed_ms"] = res.ElapsedMs, ["bytes"] = res.Bytes
                };
                if (res.Base64 != null) d["base64"] = res.Base64;
                return d;
            });
            // The name must consist only of letters and digits because it is prefixed with an
            // underscore and run as a Rhino command script; the default Top runs _Top. The
            // RunScript result is discarded and the requested name is echoed.
            v.Register("set_view", (a, c) =>
            {
                string name = Args.StrOpt(a, "name") ?? "Top";
                if (!name.All(char.IsLetterOrDigit))
                    throw new DslException("ARG_INVALID", "nome vista non valido: " + name);
                RhinoUi.Invoke(() => RhinoApp.RunScript("_" + name, false), RhinoUi.DefaultTimeoutMs);
                return Dict(("view", name));
            });
            // Walks every non-deleted layer, making visible exactly those whose Name equals the
            // argument case-insensitively and hiding all others; Modify is called only when a
            // layer's visibility actually changes. layers_shown counts the matches, and when it is
            // 0 every layer ends up hidden.
            v.Register("isolate_layer", (a, c) =>
            {
                string layer = Args.Str(a, "layer");
                int vis = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    int visible = 0;
                    for (int i = 0; i < doc.Layers.Count; i++)
                    {
                        var L = doc.Layers[i];
                        if (L.IsDeleted) continue;
                        bool want = L.Name.Equals(layer, StringComparison.OrdinalIgnoreCase);
                        if (L.IsVisible != want)
                        {
                            L.IsVisible = want;
                            doc.Layers.Modify(L, i, true);
                        }
                        if (want) visible++;
                    }
                    doc.Views.Redraw();
                    return visible;
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("isolated", layer), ("layers_shown", (double)vis));
            });
            // Turns on any hidden non-deleted layer; the visibility before isolate_layer is not
            // stored, so this shows everything rather than restoring an earlier state.
            v.Register("show_all_layers", (a, c) =>
            {
                RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    for (int i = 0; i < doc.Layers.Count; i++)
                    {
                        var L = doc.Layers[i];
                        if (L.IsDeleted) continue;
                        if (!L.IsVisible) { L.IsVisible = true; doc.Layers.Modify(L, i, true); }
                    }
                    doc.Views.Redraw();
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("ok", true));
            });
            // Without an active document or view nothing happens, yet ok is still reported as
            // true.
            v.Register("zoom_extents", (a, c) =>
            {
                RhinoUi.Invoke(() =>
                {
                    var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
                    if (view != null)
                    {
                        view.ActiveViewport.ZoomExtents();
                        view.Redraw();
                    }
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("ok", true));
            });
            // level defaults to auto and the orchestrator's dictionary is returned unchanged.
            v.Register("sync_state", (a, c) =>
            {
                string level = Args.StrOpt(a, "level") ?? "auto";
                return Veldetix.Perception.SyncOrchestrator.Run(level);
            });
            // Sets the static TouchGate flag, defaulting to true when enabled is absent, and
            // echoes the value read back from TouchGate.
            v.Register("set_middleware_blocking", (a, c) =>
            {
                TouchGate.MiddlewareBlocking = Args.BoolOr(a, "enabled", true);
                return Dict(("middleware_blocking", TouchGate.MiddlewareBlocking));
            });
            // The query box comes from area when it is a list of at least six numbers, otherwise
            // from the map record of id, and is BoundingBox.Empty when id has no record. Every hit
            // that has a record is flagged as a conflict when TouchPermissionPolicy.Check on its
            // origin is not Allowed. Without a map the result is clear with an empty list.
            v.Register("conflict_pre_check", (a, c) =>
            {
                var map = VeldetixContext.Map;
                var hits = new List<object>();
                if (map != null)
                {
                    BoundingBox bbox;
                    if (a.TryGetValue("area", out var area) && area is List<object> al && al.Count >= 6)
                    {
                        var vals = al.Select(x => Convert.ToDouble(x)).ToArray();
                        bbox = new BoundingBox(vals[0], vals[1], vals[2], vals[3], vals[4], vals[5]);
                    }
                    else
                    {
                        // Without a usable area the id argument is what defines the box.
                        Guid id = Args.Guid(a, "id");
                        bbox = map.TryGet(id, out var rec) ? rec.Bbox : BoundingBox.Empty;
                    }
                    // Whenever id is given as a parseable Guid string, that object is skipped
                    // among the hits, including when area supplied the box.
                    Guid? exclude = a.TryGetValue("id", out var ex) && ex is string ss && Guid.TryParse(ss, out var e)
                        ? e : (Guid?)null;
                    foreach (var hit in map.Query(bbox))
                    {
                        if (exclude.HasValue && hit == exclude.Value) continue;
                        if (map.TryGet(hit, out var rec))
                        {
                            bool conflict = TouchPermissionPolicy.Check(rec.Origin) !=
                                Veldetix.Perception.TouchDecision.Allowed;
                            hits.Add(new Dictionary<string, object?>
                            {
                                ["id"] = hit.ToString(),
                                ["type"] = rec.EntityType,
                                ["origin"] = rec.Origin.ToString(),
                                ["conflict"] = conflict
                            });
                        }
                    }
                }
                // clear is true only when no hit carries conflict = true; every entry added above
                // holds a bool under that key, so the cast holds.
                bool clear = !hits.Any(x => (bool)((Dictionary<string, object?>)x)["conflict"]!);
                return new Dictionary<string, object?>
                {
                    ["clear"] = clear,
                    ["conflicts"] = hits
                };
            });
            // Missing z coordinates become 0, e.g. min [0,0] and max [10,5] zoom to the box
            // (0,0,0)-(10,5,0); without an active view nothing happens and ok is still true.
            v.Register("zoom_to", (a, c) =>
            {
                double[] min = Args.Vec(a, "min");
                double[] max = Args.Vec(a, "max");
                RhinoUi.Invoke(() =>
                {
                    var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
                    if (view != null)
                    {
                        var bb = new BoundingBox(
                            min[0], min[1], min.Length > 2 ? min[2] : 0,
                            max[0], max[1], max.Length > 2 ? max[2] : 0);
                        view.ActiveViewport.ZoomBoundingBox(bb);
                        view.Redraw();
                    }
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("ok", true));
            });
            // The engine returns six values, min x,y,z followed by max x,y,z, which are split into
            // two arrays.
            v.Register("measure_bbox", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var b = c.Engine.MeasureBBox(id);
                return Dict(("min", new[] { b[0], b[1], b[2] }),
                            ("max", new[] { b[3], b[4], b[5] }));
            });
            // Euclidean distance with missing z taken as 0, e.g. a [0,0] and b [3,4,12] give
            // sqrt(9+16+144) = 13.
            v.Register("measure_distance", (a, c) =>
            {
                double[] p = Args.Vec(a, "a"), q = Args.Vec(a, "b");
                double dx = q[0] - p[0], dy = q[1] - p[1],
                       dz = (q.Length > 2 ? q[2] : 0) - (p.Length > 2 ? p[2] : 0);
                return Dict(("distance", Math.Sqrt(dx * dx + dy * dy + dz * dz)));
            });
            // An id argument takes precedence and delegates to the engine; otherwise the center is
            // the midpoint of min and max, e.g. min [0,0,0] and max [4,2] give [2,1,0].
            v.Register("bbox_center", (a, c) =>
            {
                if (a.ContainsKey("id"))
                {
                    var id = Args.Guid(a, "id");
                    return Dict(("center", c.Engine.BBoxCenter(id)));
                }
                double[] min = Args.Vec(a, "min"), max = Args.Vec(a, "max");
                return Dict(("center", new[]
                {
                    (min[0] + max[0]) / 2,
                    (min[1] + max[1]) / 2,
                    ((min.Length > 2 ? min[2] : 0) + (max.Length > 2 ? max[2] : 0)) / 2
                }));
            });
            // Same midpoint arithmetic on two points, e.g. a [1,1,2] and b [3,5] give [2,3,1].
            v.Register("midpoint", (a, c) =>
            {
                double[] p = Args.Vec(a, "a"), q = Args.Vec(a, "b");
                return Dict(("point", new[]
                {
                    (p[0] + q[0]) / 2,
                    (p[1] + q[1]) / 2,
                    ((p.Length > 2 ? p[2] : 0) + (q.Length > 2 ? q[2] : 0)) / 2
                }));
            });
            // Discretizzazione + vertici
            v.Register("discretize_curve", (a, c) =>
            {
                // count defaults to 50 and the cast to int truncates, so 10.7 becomes 10.
                var id = Args.Guid(a, "id");
                int n = (int)Args.NumOr(a, "count", 50);
                // The curve lookup and the sampling both happen inside one Invoke call; CurveOf
                // throws ARG_INVALID when the id is missing or not a curve.
                var pts = RhinoUi.Invoke(() =>
                    Veldetix.Spatial.Predicates.Discretize(
                        CurveOf(RhinoDoc.ActiveDoc, id), n), RhinoUi.DefaultTimeoutMs);
                return Dict(("count", (double)pts.Length),
                    ("points", pts.Select(p => new[] { p.X, p.Y, p.Z }).ToList()));
            });
            // Returns the curve's vertices as reported by Predicates.Vertices, with count equal to
            // the array length.
            v.Register("get_vertices", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var pts = RhinoUi.Invoke(() =>
                    Veldetix.Spatial.Predicates.Vertices(
                        CurveOf(RhinoDoc.ActiveDoc, id)), RhinoUi.DefaultTimeoutMs);
                return Dict(("count", (double)pts.Length),
                    ("points", pts.Select(p => new[] { p.X, p.Y, p.Z }).ToList()));
            });

            // Predicati puntuali
            v.Register("point_in_closed_curve", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                // The work frame plane is read before Invoke and passed to every containment test,
                // so the answer is tied to the frame active when the verb starts.
                var wpPlane = VeldetixContext.WorkFrame.Plane;
                // With a points key the curve is looked up once and one bool is returned per
                // point, in input order; otherwise a single point argument is tested.
                if (a.ContainsKey("points"))
                {
                    double[][] pts = Args.VecList(a, "points");
                    var res = RhinoUi.Invoke(() =>
                    {
                        var crv = CurveOf(RhinoDoc.ActiveDoc, id);
                        var result = new bool[pts.Length];
                        for (int i = 0; i < pts.Length; i++)
                            result[i] = Veldetix.Spatial.Predicates.PointInClosedCurve(
                                crv, Pt(pts[i]), wpPlane);
                        return result;
                    }, RhinoUi.DefaultTimeoutMs);
                    return Dict(("inside", res.Select(b => (object)b).ToList()),
                        ("count", (double)res.Length));
                }
                double[] p = Args.Vec(a, "point");
                bool inside = RhinoUi.Invoke(() =>
                    Veldetix.Spatial.Predicates.PointInClosedCurve(
                        CurveOf(RhinoDoc.ActiveDoc, id), Pt(p), wpPlane), RhinoUi.DefaultTimeoutMs);
                return Dict(("inside", inside));
            });
            v.Register("point_on_curve", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                double[] p = Args.Vec(a, "point");
                // tol defaults to Predicates.DefaultTol when absent.
                double tol = Args.NumOr(a, "tol", Veldetix.Spatial.Predicates.DefaultTol);
                bool on = RhinoUi.Invoke(() =>
                    Veldetix.Spatial.Predicates.PointOnCurve(
                        CurveOf(RhinoDoc.ActiveDoc, id), Pt(p), tol), RhinoUi.DefaultTimeoutMs);
                return Dict(("on", on));
            });
            v.Register("is_closed", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                // CurveOf throws ARG_INVALID when the id is missing or is not a curve, so a
                // non-curve never reports closed false.
                bool closed = RhinoUi.Invoke(() =>
                    CurveOf(RhinoDoc.ActiveDoc, id).IsClosed, RhinoUi.DefaultTimeoutMs);
                return Dict(("closed", closed));
            });

            // Predicati relazionali
            v.Register("intersect", (a, c) =>
            {
                var ia = Args.Guid(a, "id_a"); var ib = Args.Guid(a, "id_b");
                // Both ids may be curves or text entities, the latter taken as their rectangular
                // outline; the document's ModelAbsoluteTolerance is used, and the point list
                // records PointA of each event.
                var (count, ptsList) = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var ev = Veldetix.Spatial.Predicates
                        .Intersect(CurveOrOutlineOf(doc, ia), CurveOrOutlineOf(doc, ib),
                                   doc.ModelAbsoluteTolerance);
                    var pl = new List<object>();
                    // A null event list is treated as zero intersections with an empty point list.
                    int n = ev?.Count ?? 0;
                    if (ev != null) foreach (var evt in ev)
                        pl.Add(new[] { evt.PointA.X, evt.PointA.Y, evt.PointA.Z });
                    return (n, pl);
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("intersects", count > 0), ("count", (double)count),
                    ("points", ptsList));
            });
            v.Register("min_distance", (a, c) =>
            {
                var ia = Args.Guid(a, "id_a"); var ib = Args.Guid(a, "id_b");
                // Like intersect, both operands may be curves or text outlines.
                double dist = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    return Veldetix.Spatial.Predicates.MinDistance(
                        CurveOrOutlineOf(doc, ia), CurveOrOutlineOf(doc, ib));
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("distance", dist));
            });
            v.Register("check_overlaps", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var others = GuidList(a, "others");
                // The candidates list is built in the same order as others, so each hit's Index
                // maps back to its id through others[h.Index]; an id in others that is neither a
                // curve nor text makes the whole verb fail with ARG_INVALID.
                var (clear, hitsRaw) = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var subject = CurveOrOutlineOf(doc, id);
                    var candidates = others.Select(g => CurveOrOutlineOf(doc, g)).ToList();
                    var result = Veldetix.Spatial.Overlaps.CheckEdges(
                        subject, candidates, doc.ModelAbsoluteTolerance);
                    var hs = result.Item2.Select(h => (object)new Dictionary<string, object?>
                    {
                        ["id"] = others[h.Index].ToString(), ["count"] = (double)h.Count
                    }).ToList();
                    return (result.Item1, hs);
                }, RhinoUi.DefaultTimeoutMs);
                return new Dictionary<string, object?>
                {
                    ["clear"] = clear,
                    ["hits"] = hitsRaw
                };
            });
            v.Register("intersecting_with", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                var cand = GuidList(a, "candidates");
                // The pool is the explicit candidates when given, otherwise a map query over the
                // subject's bounding box, otherwise empty. The subject itself is skipped, and
                // candidates that are not found or are not curves, text included, are skipped
                // instead of failing, unlike check_overlaps.
                var found = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var subject = CurveOrOutlineOf(doc, id);
                    var pool = cand.Count > 0 ? cand
                        : (VeldetixContext.Map?.Query(subject.GetBoundingBox(true)))
                          ?? new List<Guid>();
                    var result = new List<object>();
                    foreach (var cid in pool)
                    {
                        if (cid == id) continue;
                        var obj = doc.Objects.FindId(cid);
                        var ocrv = obj?.Geometry as Curve;
                        if (ocrv == null) continue;
                        if (Veldetix.Spatial.Predicates.Intersects(
                                subject, ocrv, doc.ModelAbsoluteTolerance))
                            result.Add(cid.ToString());
                    }
                    return result;
                }, RhinoUi.DefaultTimeoutMs);
                return new Dictionary<string, object?>
                {
                    ["ids"] = found, ["count"] = (double)found.Count
                };
            });

            // Analisi + clustering
            v.Register("adjacency_pairs", (a, c) =>
            {
                // threshold is required. The returned pairs are index pairs into curves, which
                // follows the order of ids, so a pair (0,2) becomes [ids[0], ids[2]].
                var ids = GuidList(a, "ids");
                double thr = Args.Num(a, "threshold");
                var pairs = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var curves = ids.Select(g => CurveOf(doc, g)).ToList();
                    return Veldetix.Spatial.Clustering.AdjacencyPairs(curves, thr);
                }, RhinoUi.DefaultTimeoutMs);
                var result = pairs.Select(p => (object)new[]
                    { ids[p.Item1].ToString(), ids[p.Item2].ToString() }).ToList();
                return Dict(("pairs", result), ("count", (double)result.Count));
            });

            v.Register("cluster_by_proximity", (a, c) =>
            {
                // max_clusters defaults to 3. Centers come either from explicit points, labelled
                // by numeric index, or from the bounding-box centers of the curves named in ids,
                // labelled by id string.
                int maxClusters = (int)Args.NumOr(a, "max_clusters", 3);
                List<string>? labels = null;
                List<Point3d> centers;
                if (a.TryGetValue("points", out var ptsObj) && ptsObj is List<object> ptsList)
                {
                    centers = ptsList.Select(x =>
                    {
                        // Each point entry must be a list of at least two numbers; a missing z
                        // becomes 0.
                        var p = (List<object>)x;
                        return new Point3d(Convert.ToDouble(p[0]),
                                           Convert.ToDouble(p[1]),
                                           p.Count > 2 ? Convert.ToDouble(p[2]) : 0);
                    }).ToList();
                }
                else
                {
                    var ids = GuidList(a, "ids");
                    labels = ids.Select(g => g.ToString()).ToList();
                    centers = RhinoUi.Invoke(() =>
                    {
                        var doc = RhinoDoc.ActiveDoc;
                        return ids.Select(id =>
                            CurveOf(doc, id).GetBoundingBox(true).Center).ToList();
                    }, RhinoUi.DefaultTimeoutMs);
                }

                var clusters = Veldetix.Spatial.Clustering.ByProximity(centers, maxClusters);
                // Cluster indices are replaced by labels, e.g. clusters [[0,2],[1]] become
                // [[id0,id2],[id1]] for ids input and [[0,2],[1]] as doubles for points input.
                var labeled = clusters.Select(idx =>
                    (object)idx.Select(i =>
                        labels != null ? (object)labels[i] : (double)i).ToList()).ToList();
                return Dict(("clusters", labeled), ("count", (double)clusters.Count));
            });

            // Analisi geometrica: inscribed rect
            v.Register("find_largest_inscribed_rect", (a, c) =>
            {
                // grid_resolution defaults to 60, and offset and clearance default to 0; exclude
                // is an optional list of curve ids.
                var id = Args.Guid(a, "id");
                var excl = GuidList(a, "exclude");
                int grid = (int)Args.NumOr(a, "grid_resolution", 60);
                double off = Args.NumOr(a, "offset", 0);
                double clearance = Args.NumOr(a, "clearance", 0);
                // Frame-aware: l'analisi avviene nel piano attivo normalizzato a XY
                bool irFramed = !VeldetixContext.WorkFrameIsDefault;
                var irPlane = VeldetixContext.WorkFrame.Plane;
                var r = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var target = CurveOf(doc, id);
                    var exc = excl.Select(g => CurveOf(doc, g)).ToList();
                    // With a non-default frame the target and exclusion curves are duplicated and
                    // moved by WorldToPlane, so the search runs in frame coordinates while the
                    // document curves stay untouched.
                    if (irFramed)
                    {
                        var w2p = FrameTransforms.WorldToPlane(irPlane);
                        var tDup = target.DuplicateCurve();
                        tDup.Transform(w2p); target = tDup;
                        exc = exc.Select(e => { var d = e.DuplicateCurve(); d.Transform(w2p); return d; }).ToList();
                    }
                    // The search runs with a fixed 30000 ms timeout.
                    return Veldetix.Spatial.InscribedRect.Find(
                        target, exc, grid, off, clearance);
                }, 30000);
                // When no rectangle is found only found = false is returned.
                if (r == null) return new Dictionary<string, object?> { ["found"] = false };
                // Only the center is mapped back to world coordinates with irPlane.PointAt; x, y,
                // width, height and angle stay in frame coordinates. E.g. a frame at origin
                // (10,0,0) with world-aligned axes turns center (2,3) into (12,3,0); without a
                // frame z is 0.
                double[] cwp = irFramed
                    ? new[] { irPlane.PointAt(r.CenterX, r.CenterY).X, irPlane.PointAt(r.CenterX, r.CenterY).Y, irPlane.PointAt(r.CenterX, r.CenterY).Z }
                    : new[] { r.CenterX, r.CenterY, 0.0 };
                return new Dictionary<string, object?>
                {
                    ["found"] = true,
                    ["x"] = r.X, ["y"] = r.Y,
                    ["width"] = r.Width, ["height"] = r.Height,
                    ["center"] = cwp,
                    ["area"] = r.Area,
                    ["angle"] = r.Angle
                };
            });

            // Diagnostica
            v.Register("run_spatial_selftest", (a, c) =>
                RhinoUi.Invoke(() => Veldetix.Spatial.SpatialSelfTest.Run(), RhinoUi.DefaultTimeoutMs));
            v.Register("check_self_intersection", (a, c) =>
            {
                var pts = Args.VecList(a, "points");
                // Default closed=true.
                bool closed = Args.BoolOr(a, "closed", true);
                // closed defaults to true; the first point is appended only when it lies more than
                // 1e-9 from the last, so a square given as four points gets a fifth equal to the
                // first while an already closed list is not doubled. CurveSelf runs with tolerance
                // 1e-6 and count is its event count.
                int count = RhinoUi.Invoke(() =>
                {
                    var polyPts = new List<Point3d>();
                    foreach (var p in pts) polyPts.Add(Pt(p));
                    if (closed && polyPts.Count > 0
                        && polyPts[0].DistanceTo(polyPts[polyPts.Count - 1]) > 1e-9)
                        polyPts.Add(polyPts[0]);
                    var crv = new Polyline(polyPts).ToPolylineCurve();
                    var evs = Rhino.Geometry.Intersect.Intersection.CurveSelf(crv, 1e-6);
                    return evs?.Count ?? 0;
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("self_intersects", count > 0), ("count", (double)count));
            });
            v.Register("visual_verify", (a, c) =>
            {
                // margin defaults to 5 and grounding to false, unlike capture_viewport. The box
                // comes from a six-number region or else from the bounding box of the object named
                // by id, and is captured in region mode without base64 in a second Invoke call.
                double margin = Args.NumOr(a, "margin", 5);
                bool grounding = Args.BoolOr(a, "grounding", false);
                string? name = Args.StrOpt(a, "name");
                var box = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    BoundingBox b;
                    if (a.TryGetValue("region", out var reg) && reg is List<object> rl && rl.Count >= 6)
                    {
                        var vals = rl.Select(x => Convert.ToDouble(x)).ToArray();
                        b = new BoundingBox(vals[0], vals[1], vals[2], vals[3], vals[4], vals[5]);
                    }
                    else
                    {
                        var id = Args.Guid(a, "id");
                        var obj = doc.Objects.FindId(id);
                        b = obj?.Geometry.GetBoundingBox(true) ?? BoundingBox.Empty;
                    }
                    // Inflate grows the box by margin on every side, e.g. (0,0,0)-(10,10,0) with
                    // margin 5 becomes (-5,-5,-5)-(15,15,5).
                    b.Inflate(margin);
                    return b;
                }, RhinoUi.DefaultTimeoutMs);
                var res = RhinoUi.Invoke(() => Veldetix.Perception.Capture.Run(
                    "region", box, grounding, false, name, null), 30000);
                return Dict(("path", res.Path), ("width", (double)res.Width),
                    ("height", (double)res.Height));
            });
            v.Register("set_origin", (a, c) =>
            {
                var id = Args.Guid(a, "id");
                string origin = Args.Str(a, "origin");
                // Enum.TryParse without the ignore-case flag is case-sensitive, so the origin must
                // match an OriginTag member's spelling; anything else is ARG_INVALID.
                if (!Enum.TryParse<OriginTag>(origin, out var tag))
                    throw new DslException("ARG_INVALID", "origin sconosciuto: " + origin);
                RhinoUi.Invoke(() =>
                {
                    // The tag is written to the document through Provenance.Write and then
                    // mirrored in the map when present, both within the same Invoke call.
                    Veldetix.Perception.Provenance.Write(RhinoDoc.ActiveDoc, id, tag);
                    VeldetixContext.Map?.SetOrigin(id, tag);
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("id", id.ToString()), ("origin", tag.ToString()));
            });
            v.Register("import_file", (a, c) =>
            {
                string path = Args.Str(a, "path");
                // A path containing a double quote is rejected because the path is embedded
                // between quotes in the command string.
                if (path != null && path.IndexOf('"') >= 0)
                    throw new DslException("ARG_INVALID", "path non valido: " + path);
                // Runs -Import with two Enters under a 12000 ms timeout; imported is RunScript's
                // boolean.
                bool ok = RhinoUi.Invoke(() =>
                    RhinoApp.RunScript($"_-Import \"{path}\" _Enter _Enter", false), 12000);
                // After the import the document is rescanned with BootScan, and count is that
                // result, 0 without a document or map.
                int count = RhinoUi.Invoke(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc == null || VeldetixContext.Map == null) return 0;
                    return VeldetixContext.Map.BootScan(doc);
                }, RhinoUi.DefaultTimeoutMs);
                return Dict(("imported", ok), ("count", (double)count));
            });

            // Ciclo di vita (compile in process)
            v.Register("save_tool", (a, c) =>
            {
                // Installs the tool from name, source and the two optional descriptions, passing
                // null as the fifth argument; the returned version, hash and bumped flag are
                // reported.
                var r = ToolInstaller.Install(
                    Args.Str(a, "name"), Args.Str(a, "source"),
                    Args.StrOpt(a, "description"), Args.StrOpt(a, "agent_description"), null);
                return Dict(("compiled", true), ("name", r.Name),
                    ("version", (double)r.Version), ("hash", r.Hash), ("bumped", r.Bumped));
            });
            v.Register("compile_and_test", (a, c) =>
            {
                // The name defaults to ScratchTool. Validation, approval and compilation run in
                // that order, so a source failing validation never reaches approval.
                string source = Args.Str(a, "source");
                string tempName = Args.StrOpt(a, "name") ?? "ScratchTool";
                VeldetixContext.Compiler.ValidateSource(source);
                VeldetixContext.Compiler.RequestApproval("compile_and_test:" + tempName);
                var result = VeldetixContext.Compiler.Compile(source, tempName);
                var diags = result.Diagnostics.Select(d =>
                    (object)($"{d.Severity} {d.Code}:{d.Message}")).ToList();
                // A compile failure is returned as compiled = false with diagnostics instead of
                // being thrown, unlike ExecSnippet and rollback_user_tool.
                if (!result.Success)
                    return new Dictionary<string, object?>
                        { ["compiled"] = false, ["diagnostics"] = diags };
                // The compiled bytes are run and the returned string is reported as smoke_result;
                // this path neither marks the map stale nor writes an execution log entry, both of
                // which ExecSnippet does.
                string run = VeldetixContext.Compiler.LoadAndRun(result.Bytes);
                return new Dictionary<string, object?>
                    { ["compiled"] = true, ["diagnostics"] = diags, ["smoke_result"] = run };
            });
            // dispatch_user_tool and run_smoke_test both forward the name to
            // PromotedToolRunner.Run and return its result.
            v.Register("dispatch_user_tool", (a, c) =>
                PromotedToolRunner.Run(Args.Str(a, "name")));
            v.Register("run_smoke_test", (a, c) =>
                PromotedToolRunner.Run(Args.Str(a, "name")));
            v.Register("rollback_user_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                int version = Args.Int(a, "version");
                // The current manifest version is recorded before rolling back (0 when there is no
                // manifest), so the store can be returned to it if the target version fails to
                // compile.
                int from = ToolRegistryStore.LoadManifest(name)?.Version ?? 0;
                if (!ToolRegistryStore.Rollback(name, version))
                    throw new DslException("TOOL_NOT_FOUND", $"{name} v{version}");
                // After a successful store rollback the current source is recompiled; only on
                // success are the bytes saved to ToolRegistry.
                var src = ToolRegistryStore.GetSource(name)!;
                var r = VeldetixContext.Compiler.Compile(src, name);
                if (r.Success) VeldetixContext.ToolRegistry.Save(name, r.Bytes);
                else
                {
                    // E.g. a tool at v5 rolled back to a v3 that no longer compiles is returned to
                    // v5, and only Error diagnostics are listed in the thrown message.
                    ToolRegistryStore.Rollback(name, from);   // the store goes back to the version still compiled
                    throw new DslException("COMPILE_FAILED", string.Join("; ", r.Diagnostics.Where(d => d.Severity == "Error").Select(d => d.Code + ":" + d.Message)));
                }
                // The refreshed manifest is registered again, passing whether the name was already
                // registered.
                PromotionManager.Register(ToolRegistryStore.LoadManifest(name)!, PromotionManager.IsRegistered(name));
                return Dict(("rolled_back", true), ("name", name.ToUpperInvariant()),
                    ("to_version", (double)version));
            });
            // Lifecycle catalog: metadata, promotion, enable/disable,
            // rename and deletion of user tools.
            v.Register("update_tool_metadata", (a, c) =>
            {
                // After the update the manifest is reloaded and re-registered with
                // PromotionManager, passing its current registration status.
                string name = Args.Str(a, "name");
                ToolRegistryStore.UpdateMetadata(name,
                    Args.StrOpt(a, "description"), Args.StrOpt(a, "agent_description"));
                var m = ToolRegistryStore.LoadManifest(name)!;
                PromotionManager.Register(m, PromotionManager.IsRegistered(name));
                return Dict(("ok", true), ("name", m.Name));
            });
            v.Register("rename_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                string newName = Args.Str(a, "new_name");
                // A failed rename throws RENAME_FAILED with the message supplied by Rename; on
                // success the manifest is reloaded under the new name to report its stored name.
                if (!PromotionManager.Rename(name, newName, out var err))
                    throw new DslException("RENAME_FAILED", err);
                var updated = ToolRegistryStore.LoadManifest(newName)!;
                return Dict(("renamed", true), ("name", updated.Name),
                    ("from", name.ToUpperInvariant()));
            });
            v.Register("promote_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                // Promotion needs an existing manifest and a non-empty agent_description; the
                // error text names update_tool_metadata and save_tool as the ways to set it.
                var m = ToolRegistryStore.LoadManifest(name)
                    ?? throw new DslException("TOOL_NOT_FOUND", name);
                if (string.IsNullOrEmpty(m.AgentDescription))
                    throw new DslException("ARG_MISSING",
                        "promote richiede agent_description (catalogo cognitivo). Usa update_tool_metadata o save_tool.");
                // in_catalog is read after Promote and reports whether the tool is now in the
                // catalog.
                PromotionManager.Promote(name);
                return Dict(("promoted", true), ("name", m.Name),
                    ("in_catalog", PromotionManager.IsInCatalog(name)));
            });
            v.Register("demote_tool", (a, c) =>
            {
                // Demote, enable and disable each forward the name to PromotionManager and echo it
                // in upper case; no existence check is done here.
                string name = Args.Str(a, "name");
                PromotionManager.Demote(name);
                return Dict(("demoted", true), ("name", name.ToUpperInvariant()));
            });
            v.Register("enable_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                PromotionManager.Enable(name);
                return Dict(("enabled", true), ("name", name.ToUpperInvariant()));
            });
            v.Register("disable_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                PromotionManager.Disable(name);
                return Dict(("disabled", true), ("name", name.ToUpperInvariant()));
            });
            v.Register("delete_user_tool", (a, c) =>
            {
                string name = Args.Str(a, "name");
                // The single result of Delete is reported under both deleted and archived.
                bool ok = PromotionManager.Delete(name);
                return Dict(("deleted", ok), ("archived", ok),
                    ("name", name.ToUpperInvariant()));
            });
            // Lists one entry per manifest in PromotionManager.All, with catalog membership
            // queried per name.
            v.Register("list_user_tools", (a, c) =>
                new Dictionary<string, object?>
                {
                    ["tools"] = PromotionManager.All.Select(m =>
                        (object)new Dictionary<string, object?>
                        {
                            ["name"] = m.Name, ["version"] = (double)m.Version,
                            ["promoted"] = m.IsPromoted,
                            ["disabled"] = m.IsDisabled,
                            ["in_catalog"] = PromotionManager.IsInCatalog(m.Name),
                            ["agent_description"] = m.AgentDescription
                        }).ToList()
                });
            // Lists only the manifests in PromotionManager.Catalog, with name, agent description
            // and version.
            v.Register("list_ai_catalog_tools", (a, c) =>
                new Dictionary<string, object?>
                {
                    ["catalog"] = PromotionManager.Catalog.Select(m => (object)new Dictionary<string, object?>
                        {
                            ["name"] = m.Name,
                            ["agent_description"] = m.AgentDescription,
                            ["version"] = (double)m.Version
                        }).ToList()
                });
            v.Register("read_self_source", (a, c) =>
            {
                string name = Args.Str(a, "name");
                // version is optional; when absent null is passed and GetSource decides which
                // source to return, and a null source is reported as TOOL_NOT_FOUND.
                int? ver = a.ContainsKey("version") ? Args.Int(a, "version") : null;
                string src = ToolRegistryStore.GetSource(name, ver)
                    ?? throw new DslException("TOOL_NOT_FOUND", name);
                return Dict(("name", name.ToUpperInvariant()), ("source", src));
            });
            // limit defaults to 50 and is truncated to an int.
            v.Register("read_execution_logs", (a, c) =>
                new Dictionary<string, object?>
                {
                    ["logs"] = ToolExecutionLogStore
                        .Read(Args.Str(a, "name"), (int)Args.NumOr(a, "limit", 50)).Cast<object>().ToList()
                });

            // Metadati .NET
            v.Register("inspect_dot_net_api", (a, c) =>
                Veldetix.Authoring.MetadataIntrospector.Inspect(Args.Str(a, "type")));

            // Snippet effimero gated — l'unico percorso "libero" (ogni
            // atto e' tracciato nel log)
            v.Register("exec_csharp", (a, c) => ExecSnippet(Args.Str(a, "source")));
            // execute_script is a second name for exec_csharp; both go through ExecSnippet.
            v.Register("execute_script", (a, c) => ExecSnippet(Args.Str(a, "source")));
            // Unlike set_middleware_blocking, this flag defaults to false when enabled is absent.
            v.Register("set_exec_blocking", (a, c) =>
            {
                TouchGate.ExecBlocking = Args.BoolOr(a, "enabled", false);
                return Dict(("exec_blocking", TouchGate.ExecBlocking));
            });

            // Runs directly, without RhinoUi.Invoke, unlike run_spatial_selftest.
            v.Register("run_authoring_selftest", (a, c) =>
                Veldetix.Authoring.AuthoringSelfTest.Run());

            // Core names come from the vocabulary, user names from all manifests, catalog names
            // from the catalog, each sorted.
            v.Register("list_verbs", (a, c) =>
                new Dictionary<string, object?>
                {
                    ["core"] = c.Vocabulary.Names.OrderBy(n => n).ToList(),
                    ["user"] = PromotionManager.All.Select(m => (object)m.Name).OrderBy(n => (string)n).ToList(),
                    ["ai_catalog"] = PromotionManager.Catalog.Select(m => (object)m.Name).OrderBy(n => (string)n).ToList()
                });
        }

        /// <summary>
        /// Validation, approval and compilation run in order, compile errors are thrown as
        /// COMPILE_FAILED, and the compiled bytes run inside an AiDispatchScope.Suspend block. Any
        /// exception stores its message and is rethrown. The finally block marks the map stale only
        /// when compilation succeeded, and always writes one EXEC log entry with the outcome,
        /// elapsed milliseconds and error.
        /// </summary>
        private static Dictionary<string, object?> ExecSnippet(string source)
        {
            var sw = Stopwatch.StartNew();
            bool ok = false;
            string? error = null;
            string? result = null;
            bool compiled = false;
            try
            {
                // The only free path routes through source validation
                // + explicit approval + compiler.
                VeldetixContext.Compiler.ValidateSource(source);
                // The approval label is always exec_csharp, also when the verb was called as
                // execute_script.
                VeldetixContext.Compiler.RequestApproval("exec_csharp");
                var r = VeldetixContext.Compiler.Compile(source, "ScratchExec");
                if (!r.Success)
                    throw new DslException("COMPILE_FAILED",
                        string.Join("; ", r.Diagnostics.Where(d => d.Severity == "Error")
                            .Select(d => d.Code + ":" + d.Message)));
                // compiled is set before running, so a snippet that throws at run time still marks
                // the map stale.
                compiled = true;
                // The using block ends the suspension whether LoadAndRun returns or throws.
                using (AiDispatchScope.Suspend())
                    result = VeldetixContext.Compiler.LoadAndRun(r.Bytes);
                ok = true;
                // The return sits inside try, so the finally block runs before the caller receives
                // the dictionary.
                return Dict(("executed", true), ("result", result));
            }
            catch (System.Exception ex) { error = ex.Message; throw; }
            finally
            {
                // Any executed snippet leaves the mental map stale
                // until it is reconciled.
                if (compiled) VeldetixContext.MarkStaleAndReconcile();
                sw.Stop();
                // A log entry is written for every attempt, including those that failed at
                // validation, approval or compilation, with ok false and the error message.
                Veldetix.Authoring.ToolExecutionLogStore.Append("EXEC", ok,
                    sw.Elapsed.TotalMilliseconds, error);
            }
        }

        /// <summary>
        /// Needs at least two elements; a two-element vector gets z = 0.
        /// </summary>
        private static Point3d Pt(double[] v) =>
            new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);

        /// <summary>Stesso contratto di CurveOf, ma accetta anche i
        /// TextEntity come outline = bbox rettangolare restituito come curva
        /// chiusa (perimetro).</summary>
        private static Curve CurveOrOutlineOf(RhinoDoc doc, Guid id)
        {
            // Curves are returned as found in the document. A text entity becomes a closed
            // five-point rectangle from its bounding box flattened to z = 0, e.g. a box from (1,2)
            // to (5,4) gives (1,2),(5,2),(5,4),(1,4),(1,2).
            var obj = doc.Objects.FindId(id)
                ?? throw new DslException("ARG_INVALID", $"id non trovato: {id}");
            if (obj.Geometry is Curve c) return c;
            if (obj.Geometry is TextEntity te)
            {
                var b = te.GetBoundingBox(true);
                return new Polyline(new[]
                {
                    new Point3d(b.Min.X, b.Min.Y, 0),
                    new Point3d(b.Max.X, b.Min.Y, 0),
                    new Point3d(b.Max.X, b.Max.Y, 0),
                    new Point3d(b.Min.X, b.Max.Y, 0),
                    new Point3d(b.Min.X, b.Min.Y, 0)
                }).ToPolylineCurve();
            }
            // Any other geometry type is ARG_INVALID, naming the actual type.
            throw new DslException("ARG_INVALID",
                $"{id} non e' curva ne testo ({obj.Geometry?.GetType().Name})");
        }

        /// <summary>
        /// Strict counterpart of CurveOrOutlineOf: only curve geometry passes, and a missing id or
        /// any other geometry type throws ARG_INVALID.
        /// </summary>
        private static Curve CurveOf(RhinoDoc doc, Guid id)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) throw new DslException("ARG_INVALID", $"id non trovato: {id}");
            if (obj.Geometry is not Curve crv)
                throw new DslException("ARG_INVALID", $"{id} non e' una curva ({obj.Geometry?.GetType().Name})");
            return crv;
        }

        /// <summary>
        /// A missing key or a non-list value yields an empty list; each entry must be a Guid
        /// string, otherwise the cast or Guid.Parse throws.
        /// </summary>
        private static List<Guid> GuidList(Dictionary<string, object?> a, string key)
        {
            if (!a.TryGetValue(key, out var v) || v is not List<object> l) return new List<Guid>();
            return l.Select(x => Guid.Parse((string)x!)).ToList();
        }

        /// <summary>
        /// ToDictionary throws on a repeated key, so every call site passes distinct keys.
        /// </summary>
        private static Dictionary<string, object?> Dict(params (string, object?)[] kv)
            => kv.ToDictionary(p => p.Item1, p => p.Item2);

        /// <summary>
        /// The id is returned as a string next to the type label chosen by the caller.
        /// </summary>
        private static Dictionary<string, object?> Created(Guid id, string type) =>
            new Dictionary<string, object?> { ["id"] = id.ToString(), ["type"] = type };

        /// <summary>
        /// Copies the ObjInfo fields into a result dictionary without conversion.
        /// </summary>
        private static Dictionary<string, object?> ObjDict(ObjInfo o) => new()
        {
            ["found"] = o.Found, ["type"] = o.Type, ["radius"] = o.Radius, ["point"] = o.Point
        };

        /// <summary>
        /// Copies the PropInfo fields into a result dictionary without conversion; get_properties
        /// may add origin afterwards.
        /// </summary>
        private static Dictionary<string, object?> PropDict(PropInfo p) => new()
        {
            ["found"] = p.Found, ["type"] = p.Type, ["layer"] = p.Layer,
            ["bbox_min"] = p.BBoxMin, ["bbox_max"] = p.BBoxMax,
            ["radius"] = p.Radius, ["length"] = p.Length
        };
    }
}
