// Stand-in for RhinoCommon (a CAD system's SDK; not served): the document, its objects and annotations.
// The members are in Document.cs, DocObjects.cs, Annotations.cs and DocumentImport.cs.
namespace Rhino.DocObjects {
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject }
}
