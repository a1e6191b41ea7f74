/*
 * Holds the name-to-handler table for verbs; CreateCore fills it through Verbs.RegisterAll.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Veldetix.Core;
using Veldetix.Engine;

namespace Veldetix.Dsl;

public sealed class DslVocabulary
{
    public delegate object? VerbHandler(Dictionary<string, object?> args, VerbContext ctx);

    private readonly Dictionary<string, VerbHandler> _verbs = new();

    /// <summary>
    /// Registering an existing name replaces its handler; lookup is case-sensitive, and unknown
    /// names give null.
    /// </summary>
    public void Register(string name, VerbHandler handler) { _verbs[name] = handler; }
    public VerbHandler? Resolve(string name) => _verbs.TryGetValue(name, out var v) ? v : null;
    public IReadOnlyCollection<string> Names => _verbs.Keys;

    public static DslVocabulary CreateCore()
    {
        var v = new DslVocabulary();
        Veldetix.Dsl.Verbs.RegisterAll(v);
        return v;
    }
}
