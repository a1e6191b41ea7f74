/*
 * Converts parsed JSON into plain .NET values (dictionaries, List<object?>, strings, doubles,
 * bools, null) and then replaces each {"$ref":"path"} object inside them with a value read from
 * the scope. ResolveRefs rebuilds dictionaries and lists rather than changing them in place.
 */
using System.Text.Json;
using Veldetix.Core;

namespace Veldetix.Dsl;

public static class Json
{
    /// <summary>Converte un JsonElement grezzo in object? nativo.</summary>
    public static object? ToNative(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => ToNative(p.Value)),
        JsonValueKind.Array  => e.EnumerateArray().Select(ToNative).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        _                    => null
    };

    /// <summary>Risolve $ref ricorsivamente nel valore prima di passarlo al verbo.</summary>
    public static object? ResolveRefs(object? node, Dictionary<string, object?> scope)
    {
        // struttura: {"$ref":"path"}
        if (node is Dictionary<string, object?> dict &&
            dict.Count == 1 && dict.TryGetValue("$ref", out var refObj) && refObj is string path)
        {
            // "counter.return.items.0" → navighiamo per segmenti.
            var segments = path.Split('.');
            // Only a dictionary whose sole key is $ref counts as a reference, and the first path
            // segment must name a scope variable.
            if (!scope.TryGetValue(segments[0], out var cur))
                throw new DslException("REF_UNKNOWN", $"variabile non definita: ${segments[0]}");

            for (int i = 1; i < segments.Length; i++)
            {
                // Dictionaries are tried first, so "0" is a key lookup on a dictionary and an
                // index on a list.
                if (cur is Dictionary<string, object?> curDict && curDict.TryGetValue(segments[i], out var v))
                    cur = v;
                else if (cur is List<object?> lst && int.TryParse(segments[i], out var rawIdx))
                {
                    // Negative indices count from the end: with pts = [[1,2],[3,4]], the path
                    // "pts.-1.0" picks [3,4] and then 3.
                    int idx = rawIdx < 0 ? lst.Count + rawIdx : rawIdx;
                    if (idx < 0 || idx >= lst.Count)
                        throw new DslException("ARG_INVALID", $"indice '{segments[i]}' fuori range ({lst.Count}) in ${segments[0]}");
                    cur = lst[idx];
                }
                else
                    throw new DslException("ARG_INVALID", $"campo/indice '{segments[i]}' assente in ${segments[0]}");
            }
            // The value found in scope is returned itself, not copied.
            return cur;
        }

        // ricorsione profonda
        if (node is Dictionary<string, object?> d)
            return d.ToDictionary(kv => kv.Key, kv => ResolveRefs(kv.Value, scope));
        if (node is List<object?> l)
            return l.Select(x => ResolveRefs(x, scope)).ToList();
        return node;
    }
}
