using System.Collections;
using System.Collections.Generic;

namespace Veldetix.Dsl;

/// <summary>
/// Envelope standard del verbo DSL.
/// Pura: wrap e troncamento, nessuna mutazione dei documenti. Fail-open: un errore di
/// serializzazione non blocca l'envelope.
/// </summary>
public static class OutputFormatter
{
    public const int TokenBudgetChars = 8000;
    public const int TruncateKeep = 50;

    /// <summary>
    /// Avvolge lo stato del verbo nel contratto standard. <paramref name="statoPost"/> è
    /// l'output grezzo di un verbo (Dictionary) o una lista — troncata sopra il
    /// budget, con il troncamento dichiarato nelle anomalie.
    /// </summary>
    public static Dictionary<string, object?> Wrap(
        object? statoPost, List<string>? anomalie = null, string? next = null)
    {
        // When the caller passes a list, the truncation anomaly is appended to that same list.
        var an = anomalie ?? new List<string>();
        if (statoPost is IList list)
        {
            // Serialize per misurare; se eccede e è una lista → troncamento dichiarato.
            string json;
            // Serialization is only used to measure size. If it fails, json stays empty with
            // length 0, so the result passes through untruncated.
            try { json = System.Text.Json.JsonSerializer.Serialize(statoPost); } catch { json = ""; }
            // Both limits must be exceeded. For example, 120 items serializing to 12000 chars keep
            // the first 50 and record 50/120, while 40 items are never cut. Non-list results are
            // never truncated.
            if (json.Length > TokenBudgetChars && list.Count > TruncateKeep)
            {
                var corte = new List<object?>();
                var n = 0;
                foreach (var item in list)
                {
                    if (n++ >= TruncateKeep) break;
                    corte.Add(item);
                }

                an.Add($"token-budget: lista troncata a {TruncateKeep}/{list.Count}");
                statoPost = corte;
            }
        }

        var env = new Dictionary<string, object?>
        {
            ["stato_post"] = statoPost,
            ["verifica"] = null,   // sempre presente: schema stabile
            ["conflitti_evitati"] = new List<object?>(),
            ["anomalie"] = an,
            ["next"] = next,
        };
        // Frame attivo (Veldetix.Core.VeldetixContext): incluso solo quando non è il
        // frame di default (World).
        if (!Veldetix.Core.VeldetixContext.WorkFrameIsDefault)
        {
            var f = Veldetix.Core.VeldetixContext.WorkFrame;
            env["frame"] = new Dictionary<string, object?>
            {
                ["kind"] = f.Kind,
                ["origin"] = new double[] { f.Plane.Origin.X, f.Plane.Origin.Y, f.Plane.Origin.Z },
                ["normal"] = new double[] { f.Plane.ZAxis.X, f.Plane.ZAxis.Y, f.Plane.ZAxis.Z },
            };
        }

        return env;
    }
}
