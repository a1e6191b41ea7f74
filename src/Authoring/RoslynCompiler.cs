using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Veldetix.Core;
using Veldetix.Dsl;
using Rhino;

namespace Veldetix.Authoring;

/// <summary>Roslyn in-process compiler for `script.eval` / `tools install` (design §5.8).
/// In-memory assembly, collectible ALC, namespace blocklist (System.IO/Net and similar blocked).</summary>
public sealed class RoslynCompiler
{
    /// <summary>
    /// Matching is by prefix, so "System.IO" also blocks "System.IO.Compression" but not a
    /// namespace such as "System.IOx".
    /// </summary>
    private static readonly HashSet<string> Blocked = new()
        { "System.IO", "System.Net", "System.Net.Http", "System.Net.Sockets",
          "System.Diagnostics", "System.Reflection", "System.Reflection.Emit", "System.Runtime.InteropServices" };
    /// <summary>
    /// Built once on first use. The gate and the compiler share these references, so symbols bind
    /// the same way in both.
    /// </summary>
    private static readonly Lazy<MetadataReference[]> References = new(BuildRefs);

    private static MetadataReference[] BuildRefs()
    {
        var refs = new List<MetadataReference>
        {
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Console).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Linq.Enumerable).Assembly.Location),
        };
        // Include the System.Runtime facade assemblies which are needed for
        // List<>, string.Format, formattable IL emitted by the compiler.
        var fxDir = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        // Facades are added only if present in the runtime directory; a missing one is skipped.
        foreach (var name in new[] { "System.Runtime.dll", "System.Collections.dll", "System.Linq.dll" })
        {
            var p = Path.Combine(fxDir, name);
            if (File.Exists(p)) refs.Add(MetadataReference.CreateFromFile(p));
        }
        refs.Add(MetadataReference.CreateFromFile(typeof(Rhino.RhinoDoc).Assembly.Location)); // RhinoCommon
        refs.Add(MetadataReference.CreateFromFile(typeof(Rhino.Geometry.Point3d).Assembly.Location)); // RhinoCommon Geometry
        refs.Add(MetadataReference.CreateFromFile(typeof(VeldetixContext).Assembly.Location)); // Veldetix.Core (ScriptHost, TouchGate)
        return refs.ToArray();
    }

    /// Returns the blocked namespace name if the source references one, else null (shared by gate + compile backstop).
    /// Besides the text, every name the source binds to (aliases and spacing included) is checked by its namespace.
    public static string? BlockedNamespace(string source)
    {
        // The cheap text scan runs first and matches anywhere in the source, string literals and
        // comments included.
        foreach (var ns in Blocked)
            if (source.Contains("using " + ns) || source.Contains(ns + ".")) return ns;
        var tree = CSharpSyntaxTree.ParseText(source);
        // The semantic pass catches what the text scan misses, such as aliases or split spacing,
        // by binding every node.
        var model = CSharpCompilation.Create("gate", new[] { tree }, References.Value).GetSemanticModel(tree);
        foreach (var node in tree.GetRoot().DescendantNodes())
        {
            var sym = model.GetSymbolInfo(node).Symbol;
            // For a namespace symbol this is the namespace itself; for a type or member it is the
            // namespace that contains it.
            var used = (sym as INamespaceSymbol ?? sym?.ContainingNamespace)?.ToDisplayString();
            // An exact match or a sub-namespace of a blocked entry counts as blocked.
            var ns = used == null ? null : Blocked.FirstOrDefault(b => used == b || used.StartsWith(b + "."));
            if (ns != null) return ns;
        }
        return null;
    }
    public static bool IsBlocked(string source) => BlockedNamespace(source) != null;

    /// <summary>Compile gate: denied namespaces (defense-in-depth over the crash containment of
    /// the security model, design §11).</summary>
    public void ValidateSource(string source)
    {
        var ns = BlockedNamespace(source);
        if (ns != null)
            throw new Veldetix.Core.DslException("BLOCKED_NAMESPACE",
                $"namespace vietato: {ns} (defense-in-depth; l'escape hatch passa comunque per HITL)");
    }

    /// <summary>HITL hatch for arbitrary code: blocks while TouchGate.ExecBlocking is set (strict mode).</summary>
    public void RequestApproval(string op)
    {
        // The check is only the ExecBlocking flag; when it is false, every operation passes.
        if (Veldetix.Dsl.TouchGate.ExecBlocking)
            throw new Veldetix.Core.DslException("EXEC_DENIED",
                $"code-exec '{op}' richiede approvazione HITL (modo strict). Hint: set_exec_blocking(false) per i test, o approva via palette (D3.5).");
    }

    public CompileResult Compile(string source, string assemblyName)
    {
        var tree = CSharpSyntaxTree.ParseText(source);
        var comp = CSharpCompilation.Create(assemblyName,
            new[] { tree }, References.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                .WithOptimizationLevel(OptimizationLevel.Release)
                .WithAllowUnsafe(false));
        using var ms = new MemoryStream();
        var emit = comp.Emit(ms);
        // Errors and warnings are kept; line and column are converted to 1-based.
        var diags = emit.Diagnostics.Where(d => d.Severity >= DiagnosticSeverity.Warning)
            .Select(d => {
                var sp = d.Location.GetLineSpan();
                return new CompileDiagnostic(d.Id, d.GetMessage(),
                    d.Severity.ToString(), sp.StartLinePosition.Line + 1, sp.StartLinePosition.Character + 1);
            }).ToArray();
        // A failed emit returns no bytes, only diagnostics.
        if (!emit.Success) return new CompileResult(false, diags, 0, null);
        return new CompileResult(true, diags, 0, ms.ToArray());
    }

    /// <summary>Loads assembly bytes into a collectible ALC and calls `public static T Run()` (no params) on the Rhino UI thread.</summary>
    public string? LoadAndRun(byte[] bytes)
    {
        // A new context is created for each call, and the finally unloads it even when loading or
        // running throws.
        var alc = new CollectibleAlc("veldetix_usertool");
        try
        {
            using (var ms = new MemoryStream(bytes))
            {
                var asm = alc.LoadFromStream(ms);
                // Takes the first type named "Tool" or "T"; any other type in the assembly is
                // ignored.
                var type = asm.GetTypes().FirstOrDefault(t => t.Name is "Tool" or "T")
                    ?? throw new InvalidOperationException("il tool deve definire una classe 'Tool' con metodo statico Run");
                // Only a public static Run with no parameters is accepted; overloads that take
                // parameters are ignored.
                var run = type.GetMethod("Run", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
                    ?? throw new InvalidOperationException("il tool deve avere 'public static Run()'");
                // script.eval: single execution — the load context is unloaded after the run, no cache
                return RhinoUi.Invoke(() => InvokeUnwrapped(run))?.ToString();
            }
        }
        finally { alc.Unload(); }
    }

    /// <summary>Dispatch docet (the latency lever): loads assembly bytes INTO a collectible ALC
    /// (cheap) and resolves `Run` ONCE. Execution (`Invoker()`) then skips the type and method
    /// lookup that LoadAndRun re-pays per dispatch. The ALC is kept alive by the
    /// returned LoadedTool (and the cache entry); eviction on install releases it for GC.</summary>
    public LoadedTool LoadOnce(string name, string hash, byte[] bytes)
    {
        // One collectible context per load, named after the tool. It stays alive for as long as
        // the LoadedTool holds it.
        var alc = new CollectibleAlc("veldetix_usertool:" + name);
        MethodInfo? run;
        using (var ms = new MemoryStream(bytes))
        {
            var asm = alc.LoadFromStream(ms);
            var type = asm.GetTypes().FirstOrDefault(t => t.Name is "Tool" or "T")
                ?? throw new InvalidOperationException("il tool deve definire una classe 'Tool' con metodo statico Run");
            run = type.GetMethod("Run", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
                ?? throw new InvalidOperationException("il tool deve avere 'public static Run()'");
        }
        // Closure capturing the already-resolved MethodInfo: per-call = no reflection lookup.
        Func<object?> invoker = () => InvokeUnwrapped(run!);
        // No thread switch here: the caller decides on which thread the invoker runs.
        return new LoadedTool(name, hash, alc, run!, invoker);
    }

    private static object? InvokeUnwrapped(MethodInfo run)
    {
        // Rethrows the tool's own exception with its original stack. The final throw is never
        // reached and only satisfies the compiler.
        try { return run.Invoke(null, null); }
        catch (TargetInvocationException tex) when (tex.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tex.InnerException).Throw(); throw; }
    }

    private sealed class CollectibleAlc : AssemblyLoadContext
    {
        public CollectibleAlc(string name) : base(name, isCollectible: true) { }
        /// <summary>
        /// Returning null falls back to the default context. Shared assemblies such as RhinoCommon
        /// and Veldetix.Core therefore resolve from the host and are not loaded twice.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName) => null;
    }
}

/// <summary>Idempotent macro-alias sync: keeps a '_RobohinoRunTool X' command alias
/// for every active tool. Restores aliases lost via install --replace onto an
/// existing alias name (the popup "do you want to redefine?" → user answers No → ghost with
/// non-existent command → misleading "Unknown command"). Owned-prefix guarded (never a foreign
/// alias); Rhino-thread marshalled (SyncAll is also reachable from callers that are not on
/// the Rhino main thread).</summary>
public static class ToolAliasSync
{
    /// <summary>
    /// The trailing space separates the command from the tool name, and it is part of the ownership
    /// prefix test.
    /// </summary>
    private const string MacroPrefix = "_RobohinoRunTool ";
    private static bool _installed;

    /// <summary>Subscribe once to registry changes + run an initial reconcile.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // Every registry mutation triggers a full reconcile on the Rhino thread; failures are
        // swallowed so the mutation itself still completes.
        PromotionManager.OnRegistryChanged += () => { try { RhinoUi.Invoke(() => SyncAll()); } catch { } };
        try { RhinoUi.Invoke(() => SyncAll()); } catch { }
    }

    /// <summary>Reconciles owned CommandAliasList entries with the active tool set: missing →
    /// added; present-but-owned (our macro prefix) → macro refreshed; present-but-FOREIGN
    /// (e.g. "DELETE" → _Delete) → LEFT UNTOUCHED. Owned-but-no-longer-active → removed.</summary>
    public static void SyncAll()
    {
        // "Active" means not disabled, whether promoted or not. The comparison ignores case
        // because alias names do.
        var active = new HashSet<string>(
            PromotionManager.All.Where(m => !m.IsDisabled).Select(m => m.Name),
            StringComparer.OrdinalIgnoreCase);
        // Remove owned aliases for tools no longer active (retired/disabled/unpromoted-removed).
        foreach (var existing in OwnedAliasNames())
            if (!active.Contains(existing))
                try { Rhino.ApplicationSettings.CommandAliasList.Delete(existing); } catch { }
        // Add or refresh owned aliases for active tools; never overwrite a non-owned one.
        foreach (var name in active)
        {
            var expected = MacroPrefix + name;
            // An alias is added only when the name is free. An existing one is refreshed only if
            // its macro is ours.
            if (!Rhino.ApplicationSettings.CommandAliasList.IsAlias(name))
                try { Rhino.ApplicationSettings.CommandAliasList.Add(name, expected); } catch { /* command-name conflict → skip */ }
            else if (IsOwned(name))
                try { Rhino.ApplicationSettings.CommandAliasList.SetMacro(name, expected); } catch { }
            // else: foreign alias (built-in command) → leave it alone
        }
    }

    private static bool IsOwned(string name)
    {
        try
        {
            string macro = Rhino.ApplicationSettings.CommandAliasList.GetMacro(name);
            // Leading '!' and spaces are ignored, so "! _RobohinoRunTool X" still counts as owned.
            return macro != null && macro.TrimStart('!', ' ').StartsWith(MacroPrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Full alias names (as stored) whose macro is one of OUR dispatches.</summary>
    private static IEnumerable<string> OwnedAliasNames()
    {
        string[] all;
        // If the alias list cannot be read, nothing counts as owned and nothing is removed.
        try { all = Rhino.ApplicationSettings.CommandAliasList.GetNames(); }
        catch { yield break; }
        foreach (var n in all) if (IsOwned(n)) yield return n;
    }
}

/// <summary>
/// The per-tool dispatch unit (dispatch docet — the latency lever). Holds the assembly and the
/// resolved entry point, cached across dispatches by ToolDispatchCache, so a `run <tool>` costs
/// only the call itself instead of repaying disk-read + assembly-load + reflection lookup
/// on every invocation.
///
/// This EXTENDS the docet rather than bypassing it: it is still the validated install
/// output, recompiled NOTHING — only its *execution* is amortized. Correctness against VERSIONS
/// rests on the content hash: the entry carries the manifest hash it was built from, so an
/// `install --replace` that changes the manifest hash makes the cached entry stale and rebuilt.
/// </summary>
public sealed class LoadedTool
{
    public string Name { get; }
    /// <summary>Manifest content hash captured at build time — the cache invalidation key.</summary>
    public string Hash { get; }
    /// <summary>The collectible ALC holding the assembly; retained so the assembly (and its
    /// lifetime, same ALC as the per-dispatch path) outlives every cached invocation.</summary>
    public System.Runtime.Loader.AssemblyLoadContext Alc { get; }
    /// <summary>Resolved parameterless entry — the structural target of the lever (no reflection lookup per call).</summary>
    public System.Reflection.MethodInfo Run { get; }
    /// <summary>Invokes the resolved entry via MethodInfo.Invoke, rethrowing the inner
    /// exception of a TargetInvocationException unwrapped.</summary>
    public System.Func<object?> Invoker { get; }

    public LoadedTool(string name, string hash, System.Runtime.Loader.AssemblyLoadContext alc,
                      System.Reflection.MethodInfo run, System.Func<object?> invoker)
    {
        Name = name; Hash = hash; Alc = alc; Run = run; Invoker = invoker;
    }
}

/// <summary>
/// Module-level, Rhino-dictionary-INDEPENDENT dispatch cache (dispatch docet, latency lever).
/// Maps tool name → LoadedTool. Across a batch of N `run <tool>` calls the first dispatch
/// builds the entry; the rest are pure cache hits.
///
/// Entries live for the PROCESS, so invalidation is explicit and O(1):
///   • OnBytesChanged → evict by name (install/replace/restore/sync rewrote registry bytes);
///   • OnRemoved      → evict by name (tool gone);
///   • each entry carries the manifest CONTENT HASH → a hit whose hash differs from the live
///     manifest is discarded and rebuilt.
/// </summary>
public sealed class ToolDispatchCache
{
    private readonly ToolRegistry _registry;
    private readonly RoslynCompiler _compiler;
    private static string Norm(string n) => n.ToUpperInvariant();
    /// Keyed by the upper-cased tool name ("QUADROTTO"), NOT by the manifest cased name
    /// ("Quadrotto"), so case-insensitive lookups (run/run_ctx/run --version) and the
    /// registry's eviction events all share this key.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Lazy<LoadedTool>> _cache = new();

    public ToolDispatchCache(ToolRegistry registry, RoslynCompiler compiler)
    {
        _registry = registry;
        _compiler = compiler;
        // Event-driven invalidation: any save or removal for a name drops its cached dispatch.
        _registry.OnBytesChanged += Evict;
        _registry.OnRemoved += Evict;
    }

    /// <summary>Returns the resident LoadedTool for `name`, building it on first use.
    /// A cached entry whose hash no longer matches the live manifest hash is discarded and
    /// rebuilt; a failed build is removed so the next call retries.</summary>
    public LoadedTool GetOrLoad(string name)
    {
        var k = Norm(name);
        while (true)
        {
            // Lazy makes concurrent first callers share a single Build. Because Lazy also caches a
            // thrown exception, failed entries are removed below.
            var lazyEntry = _cache.GetOrAdd(k, kk => new System.Lazy<LoadedTool>(() => Build(kk)));
            LoadedTool? entry;
            try { entry = lazyEntry.Value; }
            catch { _cache.TryRemove(new KeyValuePair<string, System.Lazy<LoadedTool>>(k, lazyEntry)); throw; }
            // The entry carries the hash it was built from; compare it with the live manifest
            // hash. An empty or missing manifest hash serves the entry as is.
            var liveHash = PromotionManager.Get(k)?.Hash;
            // With no manifest, or an empty hash, any entry is served; Build stores "" as the hash
            // in that case.
            if (string.IsNullOrEmpty(liveHash) || entry.Hash == liveHash)
                return entry;
            // A concurrent install/replace/restore moved the registry while this entry
            // was in flight: discard it and converge on the new content on the retry.
            _cache.TryRemove(new KeyValuePair<string, System.Lazy<LoadedTool>>(k, lazyEntry));
        }
    }

    private LoadedTool Build(string k)
    {
        // Bytes are read by the normalized key; no bytes means TOOL_NOT_FOUND, and that entry is
        // then removed so the next call retries.
        var bytes = _registry.Get(k) ?? throw new DslException("TOOL_NOT_FOUND", $"tool: {k}");
        var hash = PromotionManager.Get(k)?.Hash ?? "";
        return _compiler.LoadOnce(k, hash, bytes);
    }

    /// <summary>Forget cached dispatch data for `name` (used by tool.rebind). O(1).</summary>
    public void Evict(string name)
    {
        // Unload happens only if the entry was built; a Lazy that was never evaluated has no
        // context to release.
        if (_cache.TryRemove(Norm(name), out var old) && old.IsValueCreated) old.Value.Alc.Unload();
    }

    /// <summary>Drop every cached dispatch entry.</summary>
    public void Clear()
    {
        _cache.Clear();
    }
}
