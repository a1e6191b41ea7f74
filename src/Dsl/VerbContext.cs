/*
 * Carries the tool engine, the shared mutable variable scope and the verb table into verb
 * handlers, alongside their resolved args.
 */
using Veldetix.Engine;

namespace Veldetix.Dsl;

public sealed class VerbContext
{
    public IToolEngine Engine { get; }
    public Dictionary<string, object?> Scope { get; }
    public DslVocabulary Vocabulary { get; }

    public VerbContext(IToolEngine engine, Dictionary<string, object?> scope, DslVocabulary vocabulary)
    {
        Engine = engine;
        Scope = scope;
        Vocabulary = vocabulary;
    }
}
