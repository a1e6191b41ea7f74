using Rhino;
using Rhino.DocObjects;

namespace Veldetix.Perception;

/// <summary>
/// Inizializza la mappa per il boot e iscrive listener a RhinoDoc.EndOpenDocument e
/// RhinoDoc.NewDocument così che documenti aperti dopo siano riflessi sulla mappa.
/// </summary>
public static class PerceptionBootstrap
{
    public static void Install()
    {
        var doc = RhinoDoc.ActiveDoc;
        // With no active document, the map is marked stale so a later boot_scan is forced.
        if (doc != null) Veldetix.Core.VeldetixContext.Map?.BootScan(doc);
        else Veldetix.Core.VeldetixContext.Map?.MarkStale();
        // These handlers cannot be unsubscribed; Install should run once, since each call adds
        // another pair.
        RhinoDoc.EndOpenDocument += (_, e) =>
        {
            if (e.Document != null) Veldetix.Core.VeldetixContext.Map?.BootScan(e.Document);
        };
        RhinoDoc.NewDocument += (_, e) =>
        {
            if (e.Document != null) Veldetix.Core.VeldetixContext.Map?.BootScan(e.Document);
            else Veldetix.Core.VeldetixContext.Map?.Clear();
        };
        EventBridge.Install();
        SelectionStateStore.Install();
    }
}
