using System;
using System.Text.Json;
using Rhino;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Dsl;

/// <summary>Orchestratore:
/// [parse + eval in scope di dispatch AI + ogni operazione geometrica nel main thread Rhino] →
/// Format → JsonSerializer.</summary>
public sealed class DslDispatcher {
    private readonly DslInterpreter _interp;
    private readonly IToolEngine _engine;
    private readonly DslVocabulary _vocab;

    public DslDispatcher() {
        _engine = new RhinoToolEngine();
        _vocab = DslVocabulary.CreateCore();
        _interp = new DslInterpreter(_vocab);
    }

    /// <summary>Esegue un body DSL e restituisce il JSON dell'envelope.</summary>
    public string Execute(string body) {
        try {
            var root = DslParser.Parse(body);
            // A fresh dictionary per call means nothing set by one body carries over to the next.
            var ctx = new VerbContext(_engine, new System.Collections.Generic.Dictionary<string, object>(), _vocab);
            // Eval in scope di dispatch AI + ogni operazione geometrica nel main thread.
            // Undo record nello STESSO invoke: le operazioni sono in un UNICO step di undo di Rhino (Ctrl+Z).
            object? output;
            using (AiDispatchScope.Enter())
                output = RhinoUi.Invoke(() => {
                    var doc = RhinoDoc.ActiveDoc;
                    uint urec = 0;
                    // If opening fails, urec stays 0, closing is skipped and evaluation still
                    // runs.
                    try { if (doc != null) urec = doc.BeginUndoRecord("Veldetix DSL"); } catch { urec = 0; }
                    // Closed in finally so the record ends even if Eval throws, but only when it
                    // was opened and the same document is still active.
                    try { return _interp.Eval(root, ctx); }
                    finally { try { if (urec != 0 && doc != null && ReferenceEquals(RhinoDoc.ActiveDoc, doc)) doc.EndUndoRecord(urec); } catch { } }
                }, 120000);
            var wrapped = OutputFormatter.Wrap(output);
            return "{\"success\":true,\"output\":" + JsonSerializer.Serialize(wrapped) + "}";
        } catch (Exception ex) {
            // Exceptions from parsing through serialization become an error envelope here.
            var (code, msg) = ErrorModel.Translate(ex);
            var err = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object> { ["code"] = code, ["message"] = msg });
            return "{\"success\":false,\"error\":" + err + "}";
        }
    }
}
