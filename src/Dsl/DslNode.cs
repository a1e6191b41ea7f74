using System.Text.Json;

namespace Veldetix.Dsl;

/// <summary>
/// Nodo AST. Composizione via children. branch usa then/else come figli separati.
/// Mantiene le args come JsonElement per binding lazy (ref risolti in eval).
/// </summary>
public sealed class DslNode
{
    /// <summary>
    /// Op selects the node kind; only the seven names listed in IsOperator count as operators.
    /// </summary>
    public string Op { get; }
    public JsonElement Args { get; }
    public List<DslNode> Children { get; } = new();
    public DslNode? ThenNode { get; set; }
    public DslNode? ElseNode { get; set; }

    public DslNode(string op, JsonElement args) { Op = op; Args = args; }

    /// <summary>
    /// Any op name outside this fixed list returns false.
    /// </summary>
    public static bool IsOperator(string op) =>
        op is "sequence" or "for_each" or "pipe" or "loop" or "branch" or "set_var" or "map";
}
