/*
 * Registers create_text_dot, which runs on the UI thread through RhinoUi.Invoke with the default
 * timeout, adds a TextDot to the active document, tags it as AI-created, redraws and returns its
 * id.
 */
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Dsl;
using Veldetix.Engine;

namespace Veldetix.Dsl;

/// <summary>Annotazioni geometriche: TextDot.</summary>
public static class AnnotationVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("create_text_dot", (a, c) => RhinoUi.Invoke<object?>(() =>
        {
            var doc = Rhino.RhinoDoc.ActiveDoc ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");
            var dot = new TextDot(Args.Str(a, "text"), Args.Pt3(a, "point"));
            var id = doc.Objects.AddTextDot(dot);
            // An empty Guid means the add failed; the check stops that id from being tagged.
            if (id == System.Guid.Empty) throw new DslException("ENGINE", "create_text_dot: add fallito");
            VeldetixContext.TagAiCreated(id);
            doc.Views.Redraw();
            return GeoHelp.Dict(("id", id.ToString()), ("type", "TextDot"));
        }, RhinoUi.DefaultTimeoutMs));
    }
}
