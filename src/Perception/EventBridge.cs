using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Veldetix.Perception;

/// <summary>
/// Salsa perception ai cambi del DOM Rhino. Ignora le mutazioni fatte dentro AiDispatchScope
/// per non sovrascrivere la provenienza gia' marcata dall'AI.
///
/// Robustezza: <c>Document</c> può essere null su rebuild frozen tra doc transient.
/// Quando arriva null e nemmeno <c>RhinoDoc.ActiveDoc</c> è disponibile, marchiamo la
/// mappa come stale per forzare boot_scan invece di lasciarla desincronizzata.
/// </summary>
public static class EventBridge
{
    private static bool _installed;

    public static void Install()
    {
        // This guard stops the handlers from being attached twice. They are never detached.
        if (_installed) return;
        _installed = true;
        RhinoDoc.AddRhinoObject += OnAdd;
        RhinoDoc.DeleteRhinoObject += OnDelete;
        RhinoDoc.ReplaceRhinoObject += OnReplace;
        RhinoDoc.ModifyObjectAttributes += OnModifyAttr;
    }

    private static string LayerName(RhinoDoc doc, RhinoObject obj) =>
        doc != null ? doc.Layers[obj.Attributes.LayerIndex].Name : "";

    private static void OnAdd(object sender, RhinoObjectEventArgs e)
    {
        // Changes made inside an AI dispatch are skipped so the provenance recorded there is kept.
        if (AiDispatchScope.Active) return;
        var map = Veldetix.Core.VeldetixContext.Map;
        if (map == null) return;
        var obj = e.TheObject;
        if (obj?.Geometry == null) return;
        var doc = obj.Document ?? RhinoDoc.ActiveDoc;
        // Without a document the layer cannot be resolved. Marking the map stale forces a rescan
        // instead of storing a partial record.
        if (doc == null) { map.MarkStale(); return; }
        map.Insert(obj.Id, obj.Geometry.GetBoundingBox(true), Geo.TypeName(obj.Geometry),
                   LayerName(doc, obj), OriginTag.Baseline);
    }

    private static void OnDelete(object sender, RhinoObjectEventArgs e)
    {
        if (AiDispatchScope.Active) return;
        Veldetix.Core.VeldetixContext.Map?.Remove(e.ObjectId);
    }

    private static void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
    {
        if (AiDispatchScope.Active) return;
        var map = Veldetix.Core.VeldetixContext.Map;
        if (map == null) return;
        var oldId = e.OldRhinoObject.Id;
        var newObj = e.NewRhinoObject;
        if (newObj?.Geometry == null) return;
        // Un replace da parte dell'utente su un oggetto ai_created diventa ai_user_modified.
        var origin = map.TryGet(oldId, out var oldRec) && oldRec.Origin == OriginTag.AiCreated
                     ? OriginTag.AiUserModified : OriginTag.UserModified;
        var doc = e.Document ?? newObj.Document ?? RhinoDoc.ActiveDoc;
        if (doc == null) { map.MarkStale(); return; }
        // The origin is read before Remove, because Remove drops the old record it depends on. The
        // new object may have a different Id.
        map.Remove(oldId);
        map.Insert(newObj.Id, newObj.Geometry.GetBoundingBox(true), Geo.TypeName(newObj.Geometry),
                   LayerName(doc, newObj), origin);
    }

    private static void OnModifyAttr(object sender, RhinoModifyObjectAttributesEventArgs e)
    {
        // During an AI dispatch, attribute changes still reach objects already in the map, so
        // their layer and box stay current. Untracked objects are ignored.
        if (AiDispatchScope.Active && !(Veldetix.Core.VeldetixContext.Map?.TryGet(e.RhinoObject.Id, out _) ?? false)) return;
        var map = Veldetix.Core.VeldetixContext.Map;
        if (map == null) return;
        var obj = e.RhinoObject;
        if (obj?.Geometry == null) return;
        var doc = e.Document ?? obj.Document ?? RhinoDoc.ActiveDoc;
        if (doc == null) { map.MarkStale(); return; }
        // The recorded origin is kept, and an object the map has not seen becomes Baseline.
        var origin = map.TryGet(obj.Id, out var r) ? r.Origin : OriginTag.Baseline;
        map.Update(obj.Id, obj.Geometry.GetBoundingBox(true), Geo.TypeName(obj.Geometry),
                   LayerName(doc, obj), origin);
    }
}
