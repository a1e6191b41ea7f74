using System;
using System.Collections.Generic;
using System.Linq;
using Veldetix.Authoring;
using Veldetix.Core;
using Veldetix.Dsl;

namespace Veldetix.Gh;

/// <summary>
/// Verb `gh.ingest`: elenca gli UserObject GH (GhInProcess.ListVeldetixUserObjects, nel main thread
/// via `RhinoUi.Invoke`), normalizza il nome GH in un identificatore, genera un wrapper C# che
/// istanzia l'UserObject per nome (GhInProcess.RunInstantiated) e lo installa via ToolInstaller.
/// I tool scritti a mano non si toccano; il wrapper è identificato in AgentDescription dal marker.
/// Ri-eseguire aggiorna/bumpa; con prune i tool ingeriti che non corrispondono più a un
/// UserObject vengono eliminati.
/// </summary>
public static class GhIngestVerb
{
    // Prefisso in AgentDescription che riconosce i tool ingeriti.
    public const string Marker = "[gh-ingested]";

    /// <summary>
    /// Only a real boolean true turns pruning on. A missing key, the string "true" or any other
    /// type leaves it off.
    /// </summary>
    public static object Run(Dictionary<string, object> args, VerbContext c)
        => Ingest(args.TryGetValue("prune", out var p) && p is bool pb && pb);

    public static Dictionary<string, object> Ingest(bool prune)
    {
        // Listing is marshalled through RhinoUi.Invoke, with 30000 passed as its limit.
        var infos = RhinoUi.Invoke(() => GhInProcess.ListVeldetixUserObjects(), 30000);
        var ingested = new List<object>();
        var skipped = new List<object>();
        var errors = new List<object>();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var info in infos)
        {
            var name = SanitizeName(info.Name);
            // The name is kept before the collision check, so names that are skipped or fail to
            // install are still protected from pruning.
            keep.Add(name.ToUpperInvariant());
            // COEXISTENZA: mai sovrascrivere un tool scritto a mano (manifest presente senza marker)
            var existing = ToolRegistryStore.LoadManifest(name);
            // A null description counts as hand-authored, because "" does not start with the
            // marker.
            if (existing != null && !(existing.AgentDescription ?? "").StartsWith(Marker, StringComparison.Ordinal))
            {
                skipped.Add(new Dictionary<string, object> { ["name"] = name, ["reason"] = "name-collision (hand-authored)" });
                continue;
            }
            try
            {
                var source = BuildWrapperSource(info.Name);
                // PARTIZIONE: gruppo GH (info.SubCategory) -> sottogruppo della libreria
                var sub = string.IsNullOrWhiteSpace(info.SubCategory) ? "veldetix" : info.SubCategory;
                // desc always starts with Marker, and that is what later runs and pruning look
                // for. Example: blank SubCategory and name "Box" give "[gh-ingested] veldetix/Box
                // - ...".
                var desc = $"{Marker} {sub}/{info.Name} - istanzia e baka l'UserObject GH '{info.Name}'.";
                // A blank GH description falls back to desc. The partition gets the raw
                // SubCategory, not the "veldetix" default.
                var res = ToolInstaller.Install(name, source, string.IsNullOrWhiteSpace(info.Description) ? desc : info.Description, desc, info.SubCategory);
                ingested.Add(new Dictionary<string, object>
                {
                    ["name"] = res.Name,
                    ["version"] = (double)res.Version,
                    ["bumped"] = res.Bumped,
                    ["partition"] = info.SubCategory
                });
            }
            catch (Exception ex)
            {
                // A failing UserObject is recorded, and the loop goes on with the rest.
                errors.Add(new Dictionary<string, object> { ["name"] = name, ["error"] = ex.Message });
            }
        }
        var pruned = new List<object>();
        if (prune)
        {
            // ToList takes a snapshot, so Delete can run while iterating.
            foreach (var m in PromotionManager.All.ToList())
            {
                // Only marker-bearing tools are candidates. A Delete that returns false is not
                // reported.
                if ((m.AgentDescription ?? "").StartsWith(Marker, StringComparison.Ordinal)
                    && !keep.Contains(m.Name)
                    && PromotionManager.Delete(m.Name))
                    pruned.Add(m.Name);
            }
        }
        return new Dictionary<string, object>
        {
            ["ingested"] = ingested,
            ["skipped"] = skipped,
            ["errors"] = errors,
            ["pruned"] = pruned,
            ["count"] = (double)ingested.Count
        };
    }

    /// <summary>Lettere, cifre e _ restano; il resto diventa _; _ ai bordi tolti; vuoto (o null) -> "GH_TOOL".</summary>
    public static string SanitizeName(string ghName)
    {
        // Example: "My Tool-2" becomes "My_Tool_2", and "!!" becomes "GH_TOOL". GH names that
        // sanitize to the same string share one tool.
        var s = new string((ghName ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrEmpty(s) ? "GH_TOOL" : s;
    }

    /// <summary>
    /// Sorgente del wrapper: una classe statica Tool con Run() che chiama GhInProcess.RunInstantiated
    /// sull'UserObject per nome e riporta quanti oggetti ha bakeato.
    /// Il nome GH è quotato con escape (i nomi GH possono contenere virgolette).
    /// </summary>
    public static string BuildWrapperSource(string ghName)
    {
        // Backslashes are doubled before quotes are escaped. The reverse order would double the
        // backslash added for each quote. Example: a"b becomes a\"b inside the literal.
        var n = (ghName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "// veldetix:gh-ingested name=" + n + "\n"
             + "using System.Collections.Generic;\n"
             + "using Veldetix.Gh;\n"
             + "public static class Tool {\n"
             + "  public static string Run() {\n"
             + "    var res = GhInProcess.RunInstantiated(\"" + n + "\", new Dictionary<string,object>(), new List<string>());\n"
             + "    return \"baked \" + res.Ids.Count + \" object(s) from '" + n + "'\";\n"
             + "  }\n"
             + "}\n";
    }
}
