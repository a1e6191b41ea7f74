/*
 * Evaluates a parsed DslNode tree by recursion: control operators are handled inline, and every
 * other op is a verb looked up in the vocabulary. Node args stay raw JSON until evaluation, when
 * Resolve converts them and substitutes $ref values from ctx.Scope, so references see variables
 * bound by earlier steps. ctx.Scope is one mutable table shared by the whole run: loop variables,
 * "_" and assigned names persist after their construct ends, and nested loops overwrite the same
 * "i".
 */
using System.Text.Json;
using Veldetix.Core;
using Veldetix.Engine;

namespace Veldetix.Dsl;

public sealed class DslInterpreter
{
    private readonly DslVocabulary _vocab;

    public DslInterpreter(DslVocabulary vocab) { _vocab = vocab; }

    public object? Eval(DslNode node, VerbContext ctx)
    {
        switch (node.Op)
        {
            case "sequence":
            {
                var outs = new List<object?>();
                // "_" is set after each child, so the next child can reference the previous
                // result; the first child sees whatever "_" held before.
                foreach (var c in node.Children) { var r = Eval(c, ctx); outs.Add(r); ctx.Scope["_"] = r; }
                return outs;
            }
            case "pipe":
            {
                object? cur = null;
                // Here "_" is set before each child, so the first child sees null; an empty pipe
                // returns null.
                foreach (var c in node.Children) { ctx.Scope["_"] = cur; cur = Eval(c, ctx); }
                return cur;
            }
            case "loop":
            {
                // The count is truncated; zero or a negative count runs nothing and returns an
                // empty list.
                var count = NativeInt(node.Args, "count", ctx);
                var outs = new List<object?>();
                for (int i = 0; i < count; i++)
                {
                    // The index is stored as a double so it behaves like a JSON number for
                    // Args.Num and Truthy.
                    ctx.Scope["i"] = (double)i;
                    // Results are flattened across iterations: a count of 3 with two children
                    // gives six entries.
                    foreach (var c in node.Children) outs.Add(Eval(c, ctx));
                }
                return outs;
            }
            case "branch":
            {
                bool cond = EvalCond(node.Args, ctx);
                var selected = cond ? node.ThenNode : node.ElseNode;
                return selected is null ? null : Eval(selected, ctx);
            }
            case "set_var":
            {
                var d = Resolve(node.Args, ctx);
                if (!d.TryGetValue("name", out var n) || n is not string name)
                    throw new DslException("ARG_MISSING", "name");
                // A missing value assigns null rather than failing.
                object? val = d.TryGetValue("value", out var v) ? v : null;
                ctx.Scope[name] = val;
                return new Dictionary<string, object?> { ["assigned"] = name, ["value"] = val };
            }
            case "for_each":
            case "map":
            {
                // Eseguiamo il sotto-DSL per ogni elemento, binding scope vars.
                var d = Resolve(node.Args, ctx, "body", "steps");
                if (!d.TryGetValue("list", out var listObj) || listObj is not List<object?> list)
                    throw new DslException("ARG_INVALID", "for_each: 'list' deve risolvere a una lista (es. $ref:\"d.points\")");
                string asName = d.TryGetValue("as", out var asv) && asv is string s ? s : "item";
                string? idxName = d.TryGetValue("index_as", out var iv) && iv is string si ? si : null;
                var results = new List<object?>();
                // Anche i `handle` dei child (se presenti) sono accumulati in
                // `handles` — senza ciò un for_each che produce N geometrie perde la
                // presa e ogni modify/delete successivo targetta "all".
                var handles = new List<object?>();
                for (int k = 0; k < list.Count; k++)
                {
                    ctx.Scope[asName] = list[k];
                    ctx.Scope["i"]    = (double)k;
                    if (idxName is not null) ctx.Scope[idxName] = (double)k;
                    object? last = null;
                    // Only the last child's result for each element is kept.
                    foreach (var c in node.Children) last = Eval(c, ctx);
                    results.Add(last);
                    // handles only holds elements whose result is a dictionary with a non-null
                    // handle, so it can be shorter than results.
                    if (last is Dictionary<string, object?> ld &&
                        ld.TryGetValue("handle", out var h) && h is not null)
                        handles.Add(h);
                }
                // Output STRUTTURATO: {results:[…], count:N} — `map` ora
                // dice la verità su se/quanti sotto-oggetti i figli hanno prodotto.
                var mapOut = new Dictionary<string, object?>
                {
                    ["results"] = results,
                    ["handles"] = handles,
                    ["count"]   = (double)results.Count,
                };
                if (d.TryGetValue("assign", out var asObj) && asObj is string asOut)
                    ctx.Scope[asOut] = mapOut;
                return mapOut;
            }
            default:
            {
                // Verbi: risolti dal vocabolario, nessun dispatcher a parte.
                var verb = _vocab.Resolve(node.Op);
                if (verb is null)
                {
                    // Promotion authoring: un tool del catalog
                    // Veldetix non compilato in questo build gira come DSL promosso.
                    if (Veldetix.Authoring.PromotionManager.IsInCatalog(node.Op))
                        verb = (_, _) => Veldetix.Authoring.PromotedToolRunner.Run(node.Op);
                    else
                        throw new DslException("OP_UNKNOWN", $"verbo sconosciuto: {node.Op}");
                }
                var a = Resolve(node.Args, ctx);
                // `assign` (meta-chiave): salva il valore di ritorno in
                // scope[assign] e lo restituisce da sé — si può dare un nome a
                // OGNI operazione senza nodi set_var separati:
                //   {"op":"add_surface_offset","args":{"surface_id":"$geo.id","assign":"off"}}
                string? assign = null;
                // assign is removed before the gate and the verb run, so neither of them sees the
                // meta key.
                if (a.TryGetValue("assign", out var asv) && asv is string asName)
                { assign = asName; a.Remove("assign"); }
                // Design-ownership gate prima di eseguire il verbo.
                TouchGate.Enforce(node.Op, a);
                var ret = verb(a, ctx);
                // A null result is still stored under the assign name.
                if (assign is not null) ctx.Scope[assign] = ret;
                return ret;
            }
        }
    }

    /// <summary>
    /// A node without args holds a default JsonElement, which ToNative maps to null, so the result
    /// is an empty dictionary; skip keys are removed before refs are resolved.
    /// </summary>
    private static Dictionary<string, object?> Resolve(JsonElement args, VerbContext ctx, params string[] skip)
    {
        var n = Json.ToNative(args) as Dictionary<string, object?> ?? new();
        foreach (var k in skip) n.Remove(k);   // il sotto-DSL si risolve per elemento, non prima del ciclo
        return Json.ResolveRefs(n, ctx.Scope) as Dictionary<string, object?> ?? new();
    }

    private static int NativeInt(JsonElement args, string key, VerbContext ctx)
    {
        var r = Resolve(args, ctx);
        // count must resolve to a number; a string such as "3" is reported as ARG_MISSING.
        if (r.TryGetValue(key, out var v) && v is double d) return (int)d;
        throw new DslException("ARG_MISSING", key);
    }

    private static bool EvalCond(JsonElement args, VerbContext ctx)
    {
        // then and else hold subtrees already built into ThenNode and ElseNode, so they are
        // removed to keep their refs unresolved.
        var r = Resolve(args, ctx, "then", "else");
        if (!r.TryGetValue("cond", out var v)) throw new DslException("ARG_MISSING", "cond");
        return Truthy(v);
    }

    /// <summary>
    /// For example, 0 and "" are false, an empty list or dictionary is false, and any other object
    /// is true.
    /// </summary>
    private static bool Truthy(object? v) => v switch
    {
        null => false,
        bool b => b,
        double d => d != 0,
        string s => s.Length > 0,
        System.Collections.ICollection c => c.Count > 0,
        _ => true
    };
}
