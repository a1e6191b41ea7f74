using System;
using System.Collections.Generic;
using Veldetix.Core;

namespace Veldetix.Perception;

/// <summary>Anti-drift mental map (check L2, rebuild full L3, heal L4).</summary>
public static class SyncOrchestrator
{
    /// <summary>Soglia ratio oltre la quale L4 = healed(alarm).</summary>
    private const double Threshold = 0.1;

    public static Dictionary<string, object?> Run(string level)
    {
        var map = VeldetixContext.Map ?? throw new DslException("ENGINE", "mental-map non inizializzata");
        // Count/BootScan scandiscono il documento → UI thread come ogni accesso
        // a RhinoDoc (non thread-safe); timeout 10 s.
        return RhinoUi.Invoke(() =>
        {
        var doc = Rhino.RhinoDoc.ActiveDoc ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");
        int docCount = MentalMap.RealCount(doc);
        int mapCount = map.Count;

        // Any level other than L2 or L3 is handled as L4.
        if (level == "L2")
        {
            // Solo una comparazione aggregata, senza riconciliare.
            return Result("L2", docCount, mapCount,
                docCount == mapCount ? "in_sync" : "drift", null);
        }

        if (level == "L3")
        {
            int fresh = map.BootScan(doc);
            return Result("L3", MentalMap.RealCount(doc), fresh, "rebuilt", null);
        }

        // L4
        int delta = Math.Abs(docCount - mapCount);
        // L4 with no count difference reports as L2 in_sync and skips the rebuild.
        if (delta == 0) return Result("L2", docCount, mapCount, "in_sync", null);

        // True when exactly one side is empty, which always counts as alarm.
        bool mapVsDoc = (docCount == 0) ^ (mapCount == 0);
        // Example: doc 100, map 85 gives delta 15, ratio 0.15 > 0.1, so alarm. An empty doc counts
        // as 1.0.
        double ratio = docCount == 0 ? 1.0 : (double)delta / docCount;

        // verify-after-rebuild: il rebuild DEVE riconciliare.
        int rebuilt = map.BootScan(doc); // full L3 reset
        int docAfter = MentalMap.RealCount(doc);
        // Counts that still differ after a full rescan raise an error instead of reporting
        // success.
        if (rebuilt != docAfter)
            throw new DslException("ERROR_STATE_UNSYNCED",
                $"L4: rebuild non riconcilia (doc={docAfter}, map={rebuilt})");

        string severity = (ratio > Threshold || mapVsDoc) ? "alarm" : "minor";
        return Result("L3", docAfter, rebuilt, "rebuilt", severity);
        }, RhinoUi.DefaultTimeoutMs);
    }

    private static Dictionary<string, object?> Result(string level, int doc, int map, string status,
        string? severity)
    {
        var d = new Dictionary<string, object?>
        {
            ["level"] = level,
            ["doc_count"] = doc,
            ["map_count"] = map,
            ["in_sync"] = doc == map,
            ["status"] = status,
        };
        if (severity != null) d["severity"] = severity;
        return d;
    }
}
