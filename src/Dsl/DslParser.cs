/*
 * Turns JSON program text into a DslNode tree, recursing on each object that carries a string op.
 * Where a node's children come from depends on its op: the children array for sequence, pipe and
 * loop; the first of children, args.steps or args.body for for_each and map; and args.then and
 * args.else for branch. Children given on any other op are ignored.
 */
using System.Text.Json;
using Veldetix.Core;
using Veldetix.Engine;

namespace Veldetix.Dsl;

public static class DslParser
{
    /// <summary>Parsa body JSON in AST di nodi DslNode (con children e branch).</summary>
    public static DslNode Parse(string body)
    {
        JsonDocument doc;
        // Blank input becomes "{}", which then fails as a node without op rather than as invalid
        // JSON.
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
        catch (JsonException e) { throw new DslException("DSL_PARSE", "JSON non valido: " + e.Message); }

        // The root is cloned because elements of a disposed JsonDocument can no longer be read,
        // while nodes keep their Args beyond this method.
        using (doc)
            return Build(doc.RootElement.Clone());
    }

    private static DslNode Build(JsonElement e)
    {
        // op must be a non-empty string; arrays, scalars and an empty op all raise DSL_PARSE.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("op", out var opEl) ||
            opEl.ValueKind != JsonValueKind.String || opEl.GetString() is not { Length: > 0 } op)
            throw new DslException("DSL_PARSE", "nodo senza 'op'");

        // Without args, the node gets a default JsonElement of kind Undefined.
        var args = e.TryGetProperty("args", out var a) ? a : default;
        var node = new DslNode(op, args);

        switch (op)
        {
            case "sequence":
            case "pipe":
            case "loop":
                if (e.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
                    foreach (var c in ch.EnumerateArray()) node.Children.Add(Build(c));
                break;
            case "for_each":
            case "map":
                // children può venire sia dal top-level sia dentro args.
                if (e.TryGetProperty("children", out var ch2) && ch2.ValueKind == JsonValueKind.Array)
                    foreach (var c in ch2.EnumerateArray()) node.Children.Add(Build(c));
                else if (args.ValueKind == JsonValueKind.Object &&
                         args.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
                    foreach (var c in stepsEl.EnumerateArray()) node.Children.Add(Build(c));
                // `body`: UNA sola operazione ("body":{op,args}) è la
                // forma nativa per iterare un verbo per elemento.
                else if (args.ValueKind == JsonValueKind.Object &&
                         args.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.Object)
                    node.Children.Add(Build(bodyEl));
                break;
            case "branch":
                if (args.ValueKind == JsonValueKind.Object &&
                    args.TryGetProperty("then", out var th) && th.ValueKind == JsonValueKind.Object)
                    node.ThenNode = Build(th);
                if (args.ValueKind == JsonValueKind.Object &&
                    args.TryGetProperty("else", out var el) && el.ValueKind == JsonValueKind.Object)
                    node.ElseNode = Build(el);
                break;
        }
        return node;
    }
}
