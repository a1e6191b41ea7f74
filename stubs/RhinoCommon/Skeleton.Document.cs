// Stand-in for RhinoCommon (a CAD system's SDK; not served): the document, its objects and annotations.
namespace Rhino { public partial class RhinoDoc { public static RhinoDoc ActiveDoc { get; set; } } }
namespace Rhino.FileIO { public static partial class FileObj { } }
namespace Rhino.DocObjects {
    public partial class RhinoObject { }
    public partial class ObjectAttributes { }
    public partial class Layer { }
    public partial class Font { }
    public partial class HatchPattern { }
    public enum ObjectColorSource { }
    public enum ObjectLinetypeSource { }
    public enum ObjectMaterialSource { }
    public partial class RhinoObjectEventArgs : EventArgs { }
    public partial class RhinoReplaceObjectEventArgs : EventArgs { }
    public partial class RhinoModifyObjectAttributesEventArgs : EventArgs { }
}
namespace Rhino.Geometry {
    public partial class TextDot : GeometryBase { }
    public partial class TextEntity : GeometryBase { }
    public partial class LinearDimension : GeometryBase { }
    public partial class Hatch : GeometryBase { }
}
