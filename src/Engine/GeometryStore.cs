using Rhino.Geometry;
using Veldetix.Perception;
using Veldetix.Core;

namespace Veldetix.Engine;

/// <summary>
/// Store handle→geometria: registra una GeometryBase sotto un handle "g&lt;n&gt;" e la
/// restituisce su richiesta. Thread-safe.
/// </summary>
public static class GeometryStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, GeometryBase> _map = new();
    private static int _counter;

    /// <summary>Registra una GeometryBase, restituisce il suo handle.</summary>
    public static string Put(GeometryBase g)
    {
        // The counter is incremented outside the lock, so handles stay unique under concurrent
        // Put. The first handle is "g1".
        var h = "g" + Interlocked.Increment(ref _counter);
        lock (_lock) { _map[h] = g; }
        return h;
    }

    /// <summary>Recupera la geometria di un handle, o lancia DslException HANDLE_UNKNOWN.</summary>
    public static GeometryBase Get(string handle)
    {
        lock (_lock)
            return _map.TryGetValue(handle, out var g)
                ? g
                : throw new DslException("HANDLE_UNKNOWN", $"handle geometria assente: {handle}");
    }

    public static bool TryGet(string handle, out GeometryBase g)
    {
        // On a miss, g is null despite its non-nullable type.
        lock (_lock) return _map.TryGetValue(handle, out g!);
    }

    public static bool Remove(string handle)
    {
        lock (_lock) return _map.Remove(handle);
    }

    public static int Clear()
    {
        // The counter is not reset, so handles issued after Clear never reuse old ones.
        lock (_lock) { int n = _map.Count; _map.Clear(); return n; }
    }

    public static int Count
    {
        get { lock (_lock) return _map.Count; }
    }

    /// <summary>Snapshot degli handle per scene_list (handle → tipo).</summary>
    public static List<(string Handle, string Type)> List()
    {
        // ToList runs inside the lock, so the snapshot is complete before other threads can modify
        // the map.
        lock (_lock)
            return _map.Select(kv => (kv.Key, Geo.TypeName(kv.Value))).ToList();
    }
}
