using Veldetix.Core;

namespace Veldetix.Authoring;

/// <summary>Per-tool execution log (veldetix-exec-logs/NAME.log). Persists on
/// disk through pin/unpin and retire (survives rebind, unlike the in-memory ledger); Read
/// returns the last `limit` lines (default 50). Read by OpsTools.exec_logs.</summary>
public static class ToolExecutionLogStore
{
    /// <summary>
    /// Same folder that ToolRegistryStore.Rename builds from its own Base path when it moves a
    /// tool's log, so the two paths must stay in step.
    /// </summary>
    private static readonly string Dir = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "McNeel", "Rhinoceros", "veldetix-exec-logs");

    /// <summary>
    /// Writes one tab-separated line per call: UTC ISO-8601 time, ok/fail, milliseconds to one
    /// decimal, then the error. The name is upper-cased so Read finds the same file whatever case
    /// the caller uses.
    /// </summary>
    public static void Append(string name, bool ok, double ms, string error)
    {
        System.IO.Directory.CreateDirectory(Dir);
        // Tabs and newlines in the error become spaces so one entry never splits into extra fields
        // or lines. A null error leaves the last field empty.
        var line = $"{System.DateTime.UtcNow:O}\t{(ok ? "ok" : "fail")}\t{ms:F1}\t{error?.Replace('\t', ' ').Replace('\n', ' ')}";
        System.IO.File.AppendAllText(System.IO.Path.Combine(Dir, name.ToUpperInvariant() + ".log"), line + System.Environment.NewLine);
    }

    public static System.Collections.Generic.IReadOnlyList<string> Read(string name, int limit = 50)
    {
        var path = System.IO.Path.Combine(Dir, name.ToUpperInvariant() + ".log");
        if (!System.IO.File.Exists(path)) return System.Array.Empty<string>();
        var lines = System.IO.File.ReadAllLines(path);
        // Keeps only the tail: with 120 lines and limit 50, the first 70 are skipped. A limit of 0
        // returns nothing.
        return lines.Length > limit ? lines.Skip(lines.Length - limit).ToArray() : lines;
    }
}

/// <summary>Registry-card icon style: frame = tool prefix (letters of the name,
/// uppercased, max 3, padded with 'X'); accent = deterministic hue from the name
/// (frozen across sessions). Pure deterministic function; writes nothing.</summary>
public static class ToolIconStyle
{
    public static string PrefixOf(string name)
    {
        // Non-letters are dropped before the cut: "my tool 2" gives "MYT", "a1" gives "AXX", and
        // null or empty gives "XXX".
        var letters = new string((name ?? "").Where(char.IsLetter).ToArray()).ToUpperInvariant();
        return letters.Length >= 3 ? letters[..3] : letters.PadRight(3, 'X');
    }
    /// Deterministic, frozen hue (0..359) for a name — .NET string hash is not stable across
    /// processes, hence an explicit stable mix.
    public static int HueOf(string name)
    {
        int h = 0;
        // Sums char codes times 7, so a name always maps to the same hue: "AB" is 65*7 + 66*7 =
        // 917, and 917 % 360 = 197. unchecked lets a very long name wrap instead of throwing.
        foreach (var c in name ?? "") h = unchecked(h + c * 7);
        // A wrapped sum can be negative and C# % keeps the sign, so a remainder of -10 becomes
        // 350.
        h %= 360; if (h < 0) h += 360;
        return h;
    }
}

/// <summary>Installs a tool: Roslyn-compiles a C# source, persists source + compiled
/// bytes + manifest to the tool registry, and optionally tags a partition (design §5.8).
/// Gates: escape hatch (HITL via TouchGate) and denied namespaces.</summary>
public static class ToolInstaller
{
    public sealed class Result { public string Name { get; init; } = ""; public int Version { get; init; } public string Hash { get; init; } = ""; public bool Bumped { get; init; } }

    /// <param name="partition">Optional partition assigned to the tool after it is saved.</param>
    public static Result Install(string name, string source, string description, string agentDescription, string? partition = null)
    {
        // Both checks run before Compile. Nothing is written to disk or to the registry unless
        // compilation succeeds.
        VeldetixContext.Compiler.ValidateSource(source);   // gate: denied namespaces (defense-in-depth)
        // HITL gate per il codice arbitrario (modo strict)
        VeldetixContext.Compiler.RequestApproval("install:" + name);
        var compile = VeldetixContext.Compiler.Compile(source, name);
        // Only Error-severity diagnostics go into the message, as CODE:message joined by "; ".
        if (!compile.Success)
            throw new Veldetix.Core.DslException("COMPILE_FAILED",
                string.Join("; ", compile.Diagnostics.Where(d => d.Severity == "Error").Select(d => d.Code + ":" + d.Message)));
        // Source and manifest are stored first. Created comes back as Bumped and is false when the
        // source equals the current version. The bytes are still saved and the change event still
        // raised in that case.
        var (version, hash, bumped) = ToolRegistryStore.Save(name, source, description, agentDescription);
        VeldetixContext.ToolRegistry.Save(name, compile.Bytes!);
        if (partition != null) ToolRegistryStore.SetPartition(name, partition);
        // Reloaded after SetPartition so that PromotionManager and the returned upper-cased Name
        // see the final manifest.
        var manifest = ToolRegistryStore.LoadManifest(name);
        PromotionManager.Register(manifest, true);
        return new Result { Name = manifest.Name, Version = version, Hash = hash, Bumped = bumped };
    }
}

/// <summary>Tool manifest (design §5.8). Stored as manifest.json in the registry.</summary>
/// <param name="Partition">Optional per-tool partition name (lazy-created on install; null
/// falls back to Veldetix.Core.Partitions.ToolsName, the default tools partition).</param>
public sealed record ToolManifest(string Name, int Version, string Hash, string Created,
    string Description, string AgentDescription, string Author, bool IsPromoted, bool IsDisabled,
    int? Hue = null, bool IsFavorite = false, string? Partition = null);
