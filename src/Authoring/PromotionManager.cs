using System;
using System.Linq;
using Veldetix.Core;
using Veldetix.Dsl;

namespace Veldetix.Authoring;

/// <summary>Registry + promotion lifecycle for tools. The per-tool store (ToolRegistryStore) is the source of
/// truth; this class is a cache/facade over it. Registering a tool alone does not put it in the catalog:
/// the catalog gate is promoted + not disabled + non-empty AgentDescription + registered.</summary>
public static class PromotionManager
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ToolManifest> _manifests = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool>         _registered = new();
    /// <summary>
    /// Lookups use the upper-invariant name, so "Foo" and "FOO" resolve to the same entry.
    /// </summary>
    private static string Norm(string n) => n.ToUpperInvariant();

    /// <summary>Raised on every registry mutation (register/rename/delete/promotion state/favorite/disable),
    /// so that dependent caches can rebuild.</summary>
    public static event Action? OnRegistryChanged;
    /// <summary>
    /// Clears the catalog under the same lock the getter builds it under. A throwing subscriber is
    /// swallowed so it cannot abort a mutation that has already been written.
    /// </summary>
    private static void Raise() { lock (CatalogGate) _catalogCache = null; try { OnRegistryChanged?.Invoke(); } catch { /* best-effort */ } }   // also invalidates the catalog cache

    public static void Register(ToolManifest m, bool registered = true) { _manifests[m.Name] = m; _registered[m.Name] = registered; Raise(); }
    public static ToolManifest? Get(string name) => _manifests.TryGetValue(Norm(name), out var m) ? m : null;
    public static bool IsRegistered(string name) => _registered.TryGetValue(Norm(name), out var r) && r;
    /// <summary>
    /// Uses the same predicate as Catalog; the two must stay in step.
    /// </summary>
    public static bool IsInCatalog(string name) { var m = Get(name); return m != null && m.IsPromoted && !m.IsDisabled && !string.IsNullOrEmpty(m.AgentDescription) && IsRegistered(m.Name); }
    // The catalog list is cached and invalidated by every registry mutation (see Raise).
    /// <summary>All known tool manifests.</summary>
    public static System.Collections.Generic.IEnumerable<ToolManifest> All => _manifests.Values;
    private static volatile System.Collections.Generic.List<ToolManifest>? _catalogCache;
    private static readonly object CatalogGate = new();   // a list built before a mutation is cleared after it
    public static System.Collections.Generic.IEnumerable<ToolManifest> Catalog
    { get { lock (CatalogGate) return _catalogCache ??= _manifests.Values.Where(m => m.IsPromoted && !m.IsDisabled && !string.IsNullOrEmpty(m.AgentDescription) && IsRegistered(m.Name)).ToList(); } }
    /// <summary>
    /// If the store has no manifest, the cached one is left as it is.
    /// </summary>
    private static void Sync(string name) { var m = ToolRegistryStore.LoadManifest(name); if (m != null) _manifests[m.Name] = m; }

    // Mutators delegate to ToolRegistryStore (single writer) and re-sync _manifests.
    public static void Promote(string n)      { ToolRegistryStore.SetFlags(n, isPromoted: true);  Sync(n); Raise(); }
    public static void Demote(string n)       { ToolRegistryStore.SetFlags(n, isPromoted: false); Sync(n); Raise(); }
    public static void Enable(string n)       { ToolRegistryStore.SetFlags(n, isDisabled: false); Sync(n); Raise(); }
    public static void Disable(string n)      { ToolRegistryStore.SetFlags(n, isDisabled: true);  Sync(n); Raise(); }
    public static void SetFavorite(string n, bool fav) { ToolRegistryStore.SetFavorite(n, fav); Sync(n); Raise(); }

    /// <summary>Rename a tool. The new name must consist of letters, digits and underscores, differ from the old
    /// one, not be a core verb, and not be taken by another tool; the old tool must exist. Returns false with an
    /// error message on any refusal. The retained compiled artifact is moved to the new name.</summary>
    public static bool Rename(string oldName, string newName, out string error)
    {
        error = "";
        // Both names are compared normalized, so a change of case only counts as unchanged.
        var o = Norm(oldName); var nn = Norm(newName);
        if (string.IsNullOrWhiteSpace(newName)) { error = "nome vuoto"; return false; }
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        if (!newName.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) { error = "solo lettere, cifre, underscore"; return false; }
        if (o == nn) { error = "nome invariato"; return false; }
        // Core verbs are resolved in lower case, so the normalized name is lowered first.
        if (DslVocabulary.CreateCore().Resolve(nn.ToLowerInvariant()) != null) { error = "'" + nn + "' e' un verbo core"; return false; }
        if (ToolRegistryStore.LoadManifest(nn) != null) { error = "esiste gia' un tool '" + nn + "'"; return false; }
        if (ToolRegistryStore.LoadManifest(o) == null) { error = "tool assente: " + o; return false; }

        // Capture the retained bytes before the store rename and re-save them under the new name instead of
        // recompiling, so the artifact stays byte-identical to what was stored.
        var artifactBytes = VeldetixContext.ToolRegistry?.Get(o);
        // Passes the hue derived from the old name, so the renamed tool keeps its icon colour.
        if (!ToolRegistryStore.Rename(o, nn, ToolIconStyle.HueOf(o))) { error = "rename store fallito (sorgente assente o destinazione occupata)"; return false; }
        if (artifactBytes != null) VeldetixContext.ToolRegistry?.Save(nn, artifactBytes);
        // Removed only after the copy under the new name is saved, so the artifact always exists
        // under at least one name.
        VeldetixContext.ToolRegistry?.Remove(o);

        // Carries the registered flag across; if the old name was not registered, wasReg is false.
        _registered.TryRemove(o, out var wasReg);
        _manifests.TryRemove(o, out _);
        var m = ToolRegistryStore.LoadManifest(nn);
        if (m != null) { _manifests[nn] = m; _registered[nn] = wasReg; }
        Raise();
        return true;
    }

    /// <summary>Delete a tool. The per-tool store archives it rather than hard-deleting it; the tool is also
    /// dropped from the cache and from the compile-artifact store. Returns the result of the archive.</summary>
    public static bool Delete(string n)
    {
        ToolRegistryStore.SetFlags(n, isPromoted: false);   // demote before archiving
        var ok = ToolRegistryStore.Archive(n);
        _manifests.TryRemove(Norm(n), out _);
        _registered.TryRemove(Norm(n), out _);
        // Removal fires the registry's OnRemoved event, which evicts the dispatch cache entry.
        VeldetixContext.ToolRegistry?.Remove(n);   // also drop it from the compile-artifact store (explicit invalidation)
        Raise();
        return ok;
    }
}
