using System;
using Veldetix.Authoring;

namespace Veldetix.Core;

public static class VeldetixContext
{
    /// <summary>
    /// When Map is null, perception is off and every map glue method below returns without doing
    /// anything.
    /// </summary>
    public static Veldetix.Perception.MentalMap? Map;
    public static object? TouchGate;
    public static ToolRegistry? ToolRegistry;
    public static RoslynCompiler? Compiler;
    public static ToolDispatchCache? DispatchCache;
    public static int ServerPort;

    // ── Active work frame — global, switched only by SetWorkFrame. Doc-scoped: it reverts
    //   to world_xy when the active document changes, so a stale frame can never leak
    //   into another document.
    private static Spatial.IFrame? _workFrame;
    /// <summary>
    /// A weak reference, so the stored frame never keeps a closed document alive.
    /// </summary>
    private static WeakReference<Rhino.RhinoDoc>? _workFrameDoc;
    public static Spatial.IFrame WorkFrame
    {
        get
        {
            var f = _workFrame;
            if (f is null) return Spatial.PlaneFrame.WorldXY;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            // The frame survives only while the active document is the same object it was set in.
            // A collected document, a different one, or no active document clears it. A frame set
            // with no active document has no scope and is dropped on the first read.
            if (_workFrameDoc is null || !_workFrameDoc.TryGetTarget(out var scopedDoc) || !ReferenceEquals(scopedDoc, doc))
            {
                _workFrame = null; // new/other document: revert to default, never leak
                _workFrameDoc = null;
                return Spatial.PlaneFrame.WorldXY;
            }
            return f;
        }
    }
    /// <summary>
    /// Reference comparison works because the getter returns the WorldXY instance itself whenever
    /// no frame applies; any other frame counts as non-default.
    /// </summary>
    public static bool WorkFrameIsDefault => ReferenceEquals(WorkFrame, Spatial.PlaneFrame.WorldXY);
    public static void SetWorkFrame(Spatial.IFrame f)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        _workFrame = f;
        // Passing null clears both the frame and its document scope.
        _workFrameDoc = f is not null && doc is not null ? new WeakReference<Rhino.RhinoDoc>(doc) : null;
    }
    public static readonly System.Collections.Generic.Dictionary<string, Rhino.Geometry.Plane> NamedPlanes = new();

    public static void InitErrorCatalog() { }

    // ── Object provenance sidecar glue ────────────────────────
    public static Veldetix.Perception.OriginTag ReadOrigin(Rhino.RhinoDoc doc, Guid id)
        => Veldetix.Perception.Provenance.Read(doc, id);

    /// <summary>Tag a newly created real object ai_created + register it in the map.
    /// No-op when the map is off.</summary>
    public static void TagAiCreated(Guid id)
    {
        if (Map is null) return;
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc is null) return;
        // The tag is written even if the lookup below finds no object; the map is then left
        // unchanged.
        Veldetix.Perception.Provenance.Write(doc, id, Veldetix.Perception.OriginTag.AiCreated);
        var o = doc.Objects.FindId(id);
        if (o != null)
            Map.Insert(id, o.Geometry.GetBoundingBox(true), Veldetix.Perception.Geo.TypeName(o.Geometry),
                       doc.Layers[o.Attributes.LayerIndex].Name, Veldetix.Perception.OriginTag.AiCreated);
    }

    /// <summary>Copy origin to a transformed replacement and remap the map (old id removed).</summary>
    public static void OnTransformed(Guid oldId, Guid newId, Veldetix.Perception.OriginTag preserved)
    {
        if (Map is null) return;
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc is null) return;
        // The new id is tagged and the old id removed even when newId is not found, so the map
        // then holds neither.
        Veldetix.Perception.Provenance.Write(doc, newId, preserved);
        Map.Remove(oldId);
        var o = doc.Objects.FindId(newId);
        if (o != null)
            Map.Insert(newId, o.Geometry.GetBoundingBox(true), Veldetix.Perception.Geo.TypeName(o.Geometry),
                       doc.Layers[o.Attributes.LayerIndex].Name, preserved);
    }

    public static void OnDeleted(Guid id) { if (Map is not null) Map.Remove(id); }

    /// <summary>Everything persisted from the previous session is stale: mark it unknown,
    /// then re-scan the active document.</summary>
    public static void MarkStaleAndReconcile()
    {
        if (Map is null) return;
        // Everything is marked stale first, then the active document is rescanned. With no active
        // document, everything stays stale.
        Map.MarkStale();
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc is not null) Map.BootScan(doc);
    }
}
