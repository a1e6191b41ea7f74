/*
 * Keeps a per-document set of selected object ids, rebuilt from the document on each select,
 * deselect or deselect-all event once Install has hooked them. Current rereads the live selection
 * instead of trusting the cache, stores it, and returns it as a new list. The weak table lets a
 * closed document and its set be collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;

namespace Veldetix.Perception;

/// <summary>
/// Selezione corrente per-documento, aggiornata dagli hook di selezione
/// (Select/Deselect/DeselectAll).
/// </summary>
public static class SelectionStateStore
{
    private static readonly ConditionalWeakTable<RhinoDoc, HashSet<Guid>> _byDoc = new();
    private static bool _installed;

    public static void Install()
    {
        // Guards against hooking the events twice on repeated calls.
        if (_installed) return;
        _installed = true;
        RhinoDoc.SelectObjects += (s, e) => Refresh(e.Document);
        RhinoDoc.DeselectObjects += (s, e) => Refresh(e.Document);
        RhinoDoc.DeselectAllObjects += (s, e) => Refresh(e.Document);
    }

    private static HashSet<Guid> Read(RhinoDoc doc)
    {
        var ids = new HashSet<Guid>();
        var sel = doc.Objects.GetSelectedObjects(false, false);
        if (sel != null)
            foreach (var o in sel)
                ids.Add(o.Id);
        return ids;
    }

    private static void Refresh(RhinoDoc doc)
    {
        if (doc == null) return;
        _byDoc.AddOrUpdate(doc, Read(doc));
    }

    public static List<Guid> Current(RhinoDoc doc)
    {
        if (doc == null) return new List<Guid>();
        var ids = Read(doc);
        _byDoc.AddOrUpdate(doc, ids);
        return ids.ToList();
    }
}
