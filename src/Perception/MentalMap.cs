using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.Geometry;

namespace Veldetix.Perception;

/// <summary>
/// Specchio spaziale del documento Rhino, indice ottimizzato lookup'd via GUID + RTree spaziale.
///
/// Contratto thread-safety:
/// - `_byGuid` è un ConcurrentDictionary lock-free; `_rtree` e `_tagToGuid` sono mutati
///   solo sotto `_rlock`.
/// - Query acquisisce `_rlock` durante la ricerca nell'RTree.
/// - `.All` ritorna uno snapshot, non atomico con write concorrenti — usare nei capture step
///   serializzati sul main thread.
/// </summary>
public sealed class MentalMap
{
    private readonly ConcurrentDictionary<Guid, EntityRecord> _byGuid = new();
    private readonly Dictionary<int, Guid> _tagToGuid = new();
    private readonly object _rlock = new();
    private RTree _rtree = new RTree();
    /// <summary>
    /// Tags start at 1 and are never reused, not even after Clear.
    /// </summary>
    private int _nextTag;
    /// <summary>
    /// Bumped on every mutation, so readers can compare versions to detect change.
    /// </summary>
    private int _version;
    private int _stale; // 1 = mappa potenzialmente fuori sync, forza boot_scan on-demand

    public int Version => Volatile.Read(ref _version);
    public int Count => _byGuid.Count;
    public bool IsStale => Volatile.Read(ref _stale) != 0;

    /// <summary>Marca la mappa come fuori sync (es. event con doc null su rebuild frozen).</summary>
    public void MarkStale() => Volatile.Write(ref _stale, 1);

    // RealCount: quanti oggetti la mappa dovrebbe contenere per restare in sync col documento.
    public static int RealCount(RhinoDoc doc)
    {
        int n = 0;
        foreach (var _ in doc.Objects) n++;
        return n;
    }

    public bool TryGet(Guid id, out EntityRecord rec) => _byGuid.TryGetValue(id, out rec);

    public List<EntityRecord> All => _byGuid.Values.ToList();

    public EntityRecord Insert(Guid id, BoundingBox bbox, string type, string layer, OriginTag origin)
    {
        // An existing id keeps its tag and goes through Update, so the RTree never holds two
        // entries for one id.
        if (_byGuid.ContainsKey(id))
        {
            Update(id, bbox, type, layer, origin);
            return _byGuid[id];
        }
        int tag = Interlocked.Increment(ref _nextTag);
        var rec = new EntityRecord(id, tag, bbox, type, layer, origin);
        // The record is visible through TryGet before it is in the RTree, so a concurrent Query
        // can briefly miss it.
        _byGuid[id] = rec;
        lock (_rlock)
        {
            _tagToGuid[tag] = id;
            _rtree.Insert(bbox, tag);
        }
        Interlocked.Increment(ref _version);
        return rec;
    }

    public void Update(Guid id, BoundingBox bbox, string type, string layer, OriginTag origin)
    {
        if (!_byGuid.TryGetValue(id, out var old))
        {
            Insert(id, bbox, type, layer, origin);
            return;
        }
        lock (_rlock)
        {
            // Removal needs the box used at insertion, so old.Bbox must be overwritten only after
            // this.
            _rtree.Remove(old.Bbox, old.Tag);
            _rtree.Insert(bbox, old.Tag);
        }
        // Fields are changed in place, outside the lock; holders of this record see the changes
        // one at a time.
        old.Bbox = bbox;
        old.EntityType = type;
        old.LayerName = layer;
        old.Origin = origin;
        Interlocked.Increment(ref _version);
    }

    public bool Remove(Guid id)
    {
        if (!_byGuid.TryRemove(id, out var rec)) return false;
        lock (_rlock)
        {
            _rtree.Remove(rec.Bbox, rec.Tag);
            _tagToGuid.Remove(rec.Tag);
        }
        Interlocked.Increment(ref _version);
        return true;
    }

    public void SetOrigin(Guid id, OriginTag origin)
    {
        if (_byGuid.TryGetValue(id, out var rec))
        {
            rec.Origin = origin;
            Interlocked.Increment(ref _version);
        }
    }

    public List<Guid> Query(BoundingBox box)
    {
        var hits = new List<Guid>();
        lock (_rlock)
        {
            _rtree.Search(box, (_, e) =>
            {
                // Entries whose tag has no guid mapping are skipped.
                if (_tagToGuid.TryGetValue(e.Id, out var g)) hits.Add(g);
            });
        }
        return hits;
    }

    public void Clear()
    {
        _byGuid.Clear();
        lock (_rlock)
        {
            _tagToGuid.Clear();
            // A fresh tree replaces the old one instead of removing entries one by one.
            _rtree = new RTree();
        }
        Interlocked.Increment(ref _version);
    }

    /// <summary>Refresh intero dal RhinoDoc; usato al plugin load e after doc open.</summary>
    public int BootScan(RhinoDoc doc)
    {
        Clear();
        foreach (var obj in doc.Objects)
        {
            // true requests the accurate, possibly slower, bounding box.
            var bbox = obj.Geometry.GetBoundingBox(true);
            Insert(obj.Id, bbox, Geo.TypeName(obj.Geometry), doc.Layers[obj.Attributes.LayerIndex].Name, Provenance.Read(obj));
        }
        // The stale flag is cleared only after the full scan completes.
        Volatile.Write(ref _stale, 0);
        return Count;
    }
}
