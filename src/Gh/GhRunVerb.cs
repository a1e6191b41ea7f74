using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Dsl;

namespace Veldetix.Gh;

/// <summary>
/// gh_run (solver in-process): esegue una definizione Grasshopper GIA' APERTA e ne
/// restituisce i valori delle OUTPUT. Con create_userobject incapsula invece in un User Object
/// un componente esistente.
/// </summary>
public static class GhRunVerb
{
    public static object Run(Dictionary<string, object> a, VerbContext c)
    {
        // A "def" key is rejected even when every other argument is valid, so only the
        // already-open definition can run.
        if (a.ContainsKey("def"))
            throw new DslException("GH_DEF_LOAD_UNSUPPORTED",
                "gh_run (slice A) usa la definizione GH gia' aperta; il load da path e' Fase B");

        // create_userobject: incapsula in un User Object un componente esistente (da GUID o
        // nome) della definizione aperta. Niente solve.
        if (a.TryGetValue("create_userobject", out var cu) && cu is string createUo && !string.IsNullOrWhiteSpace(createUo))
        {
            // A missing, non-string or blank 'from' fails with ARG_INVALID before any work is sent
            // to the UI thread.
            if (!a.TryGetValue("from", out var fr) || fr is not string from || string.IsNullOrWhiteSpace(from))
                throw new DslException("ARG_INVALID", "create_userobject richiede 'from' (GUID o nome del componente da incapsulare)");
            // Optional metadata: a non-string value is passed on as null, the same as an absent
            // key.
            string? sub = a.TryGetValue("subcategory", out var sb) ? sb as string : null;
            string? udesc = a.TryGetValue("description", out var de) ? de as string : null;
            string? nick = a.TryGetValue("nickname", out var nn) ? nn as string : null;
            // Il lavoro gira sul thread UI di Rhino; attesa massima 60s.
            var uoResult = RhinoUi.Invoke(() =>
                GhInProcess.CreateUserObject(from, createUo, sub, udesc, nick), 60000);
            return new Dictionary<string, object>
            {
                ["created"] = uoResult.Created,
                ["name"] = uoResult.Name,
                ["category"] = uoResult.Category,
                ["subcategory"] = uoResult.SubCategory,
                ["path"] = uoResult.Path,
                ["data_len"] = uoResult.DataLen,
                ["base_guid"] = uoResult.BaseGuid.ToString(),
            };
        }

        // inputs assente o non oggetto (NickName → valore) = nessun input.
        Dictionary<string, object?> inputs =
            a.TryGetValue("inputs", out var i) && i is Dictionary<string, object?> id
                ? id
                : new Dictionary<string, object?>();

        // A missing 'outputs' means an empty list. A present value that is not a list is an error.
        List<string> outputs;
        if (a.TryGetValue("outputs", out var o))
        {
            if (o is not List<object?> ol) throw new DslException("ARG_INVALID", "outputs deve essere una lista di NickName");
            // One null or non-string element rejects the whole list.
            outputs = ol.Select(x => x as string ?? throw new DslException("ARG_INVALID",
                                                      "outputs: elementi stringa (NickName)")).ToList();
        }
        else outputs = new List<string>();

        // instantiate = esegue su un'istanza del User Object <nome> anziche' sulla definizione corrente.
        string? instantiate = a.TryGetValue("instantiate", out var ins) && ins is string insS && !string.IsNullOrWhiteSpace(insS)
            ? insS
            : null;

        // Il solve gira sul thread UI di Rhino e blocca fino a 120s: il chiamante attende il risultato.
        var r = RhinoUi.Invoke(() => instantiate is null
            ? GhInProcess.Run(inputs, outputs)
            : GhInProcess.RunInstantiated(instantiate, inputs, outputs), 120000);

        // GUIDs are returned as strings.
        var idList = r.Ids.Select(g => (object?)g.ToString()).ToList();
        var res = new Dictionary<string, object?>
        {
            ["solved"] = true,                  // l'estrazione ha risposto
            ["ids"] = idList,                   // GUID restituiti dal solve
            ["values"] = r.Values.ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
        };
        // With no ids the "id" key is left out entirely, not set to null.
        if (idList.Count > 0) res["id"] = idList[0];   // alias scalare del primo id
        return res;
    }
}
