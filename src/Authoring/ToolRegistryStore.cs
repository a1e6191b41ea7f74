using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Veldetix.Core;

namespace Veldetix.Authoring;

/// <summary>Per-tool store, the source of truth of the authoring lifecycle. One folder per tool (upper-cased
/// name) beside the exec logs: manifest.json, every source version as vN.cs, icon.png. Delete moves the folder
/// into veldetix-tools-archive. Every call reads/writes the disk under one lock.</summary>
public static class ToolRegistryStore
{
    /// <summary>
    /// Monitor locks are reentrant, and public methods call each other while holding this one, e.g.
    /// Rollback calls GetSource, which calls LoadManifest.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    private static string Base => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "McNeel", "Rhinoceros");
    private static string Root => Path.Combine(Base, "veldetix-tools");
    /// <summary>
    /// Trims as well as upper-casing, so " Foo " and "FOO" name the same folder. ToolRegistry and
    /// the exec log only upper-case.
    /// </summary>
    private static string Norm(string n) => (n ?? "").Trim().ToUpperInvariant();
    private static string DirOf(string name) => Path.Combine(Root, Norm(name));
    private static string SrcPath(string name, int v) => Path.Combine(DirOf(name), "v" + v + ".cs");

    /// <summary>
    /// The first 16 hex digits of SHA-256 (64 bits), lower-case. Save compares this with the
    /// manifest to detect an unchanged source.
    /// </summary>
    public static string HashOf(string source) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source))).Substring(0, 16).ToLowerInvariant();

    /// <summary>Stores a source as the tool's current version. Same source as the current one: no new version.</summary>
    public static (int Version, string Hash, bool Created) Save(string name, string source, string? description, string? agentDescription)
    {
        var n = Norm(name);
        // After trim and upper-case, only letters, digits and '_' pass. "my_tool2" is accepted;
        // "my tool" and an empty name throw.
        if (n.Length == 0 || n.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_'))
            throw new DslException("ARG_INVALID", "nome tool non valido (solo lettere, cifre, underscore): " + name);
        lock (Gate)
        {
            var m = LoadManifest(n);
            var hash = HashOf(source);
            // For an unchanged source only the descriptions may change; the version stays and
            // Created is false.
            if (m != null && m.Hash == hash)
            {
                Write(m with { Description = description ?? m.Description, AgentDescription = agentDescription ?? m.AgentDescription });
                return (m.Version, hash, false);
            }
            Directory.CreateDirectory(DirOf(n));
            // The next number comes from the vN.cs files, not the manifest. After a rollback to v2
            // with v5 on disk, the next save writes v6 and overwrites nothing.
            int v = Versions(n).DefaultIfEmpty(0).Max() + 1;
            File.WriteAllText(SrcPath(n, v), source);
            Write(m == null
                ? new ToolManifest(n, v, hash, DateTime.UtcNow.ToString("O"), description ?? "", agentDescription ?? "", Environment.UserName, false, false)
                : m with { Version = v, Hash = hash, Description = description ?? m.Description, AgentDescription = agentDescription ?? m.AgentDescription });
            return (v, hash, true);
        }
    }

    public static ToolManifest? LoadManifest(string name)
    {
        var p = Path.Combine(DirOf(name), "manifest.json");
        lock (Gate)
        {
            if (Norm(name).Length == 0 || !File.Exists(p)) return null;
            // An unreadable or corrupt manifest counts as absent. Mutate then returns false and
            // ListAll skips the tool.
            try { return JsonSerializer.Deserialize<ToolManifest>(File.ReadAllText(p)); } catch { return null; }
        }
    }

    /// <summary>The current source, or the given version's; null when absent.</summary>
    public static string? GetSource(string name, int? version = null)
    {
        lock (Gate)
        {
            int? v = version ?? LoadManifest(name)?.Version;
            if (v == null || !File.Exists(SrcPath(name, v.Value))) return null;
            return File.ReadAllText(SrcPath(name, v.Value));
        }
    }

    /// <summary>Makes a stored version current again (its hash too). False when the tool or version is absent.</summary>
    public static bool Rollback(string name, int version)
    {
        lock (Gate)
        {
            var src = LoadManifest(name) == null ? null : GetSource(name, version);
            // The hash is recomputed from the restored source so that a later Save of that same
            // source is seen as unchanged.
            return src != null && Mutate(name, m => m with { Version = version, Hash = HashOf(src) });
        }
    }

    public static bool SetFlags(string name, bool? isPromoted = null, bool? isDisabled = null) =>
        Mutate(name, m => m with { IsPromoted = isPromoted ?? m.IsPromoted, IsDisabled = isDisabled ?? m.IsDisabled });

    public static bool SetFavorite(string name, bool favorite) => Mutate(name, m => m with { IsFavorite = favorite });

    public static bool SetPartition(string name, string? partition) =>
        Mutate(name, m => m with { Partition = string.IsNullOrWhiteSpace(partition) ? null : partition.Trim() });

    /// <summary>Updates the descriptions (null keeps the current one).</summary>
    public static void UpdateMetadata(string name, string? description, string? agentDescription)
    {
        if (!Mutate(name, m => m with { Description = description ?? m.Description, AgentDescription = agentDescription ?? m.AgentDescription }))
            throw new DslException("TOOL_NOT_FOUND", name);
    }

    /// <summary>Moves the tool's folder (versions, manifest, icon) and its exec log to the new name; keeps the hue frozen.</summary>
    public static bool Rename(string oldName, string newName, int hue)
    {
        lock (Gate)
        {
            string from = DirOf(oldName), to = DirOf(newName);
            if (Norm(newName).Length == 0 || !Directory.Exists(from) || Directory.Exists(to)) return false;
            Directory.Move(from, to);
            // Write locates the folder from m.Name, so Name must be rewritten to the new name
            // right after the move. A stored Hue is kept; the given hue applies only when none
            // exists.
            Mutate(newName, m => m with { Name = Norm(newName), Hue = m.Hue ?? hue });
            string logs = Path.Combine(Base, "veldetix-exec-logs"), log = Path.Combine(logs, Norm(oldName) + ".log");
            // Overwrites any log already held under the new name.
            if (File.Exists(log)) File.Move(log, Path.Combine(logs, Norm(newName) + ".log"), true);
            return true;
        }
    }

    /// <summary>Delete that keeps a copy: the folder moves to veldetix-tools-archive/NAME-timestamp.</summary>
    public static bool Archive(string name)
    {
        lock (Gate)
        {
            if (Norm(name).Length == 0 || !Directory.Exists(DirOf(name))) return false;
            var arch = Path.Combine(Base, "veldetix-tools-archive");
            Directory.CreateDirectory(arch);
            // The millisecond UTC stamp keeps repeated archives of the same name apart. The exec
            // log is not moved.
            Directory.Move(DirOf(name), Path.Combine(arch, Norm(name) + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")));
            return true;
        }
    }

    public static IEnumerable<ToolManifest> ListAll()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Root)) return Array.Empty<ToolManifest>();
            // Materialised inside the lock so every disk read happens under Gate, not later when
            // the caller enumerates.
            return Directory.GetDirectories(Root).Select(d => LoadManifest(Path.GetFileName(d)))
                .Where(m => m != null).Select(m => m!).OrderBy(m => m.Name).ToList();
        }
    }

    /// <summary>Where the tool's icon lives (whether or not it exists).</summary>
    public static string IconPath(string name) => Path.Combine(DirOf(name), "icon.png");

    public static string? GetIconPath(string name) => File.Exists(IconPath(name)) ? IconPath(name) : null;

    private static IEnumerable<int> Versions(string name) =>
        Directory.GetFiles(DirOf(name), "v*.cs").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f)[1..], out var v) ? v : 0);

    /// <summary>
    /// Read-modify-write under one lock, so concurrent flag or metadata updates in this process
    /// cannot overwrite each other.
    /// </summary>
    private static bool Mutate(string name, Func<ToolManifest, ToolManifest> f)
    {
        lock (Gate)
        {
            var m = LoadManifest(name);
            if (m == null) return false;
            Write(f(m));
            return true;
        }
    }

    private static void Write(ToolManifest m) =>
        File.WriteAllText(Path.Combine(DirOf(m.Name), "manifest.json"), JsonSerializer.Serialize(m, Opts));
}
