// Stand-in for RhinoCommon (a CAD system's SDK; not served): views, capture, lights, materials, render settings.
// The members are in Views.cs, Lights.cs and Materials.cs.
namespace Rhino { public enum UnitSystem { Millimeters, Centimeters, Meters, Inches, Feet } }
namespace Rhino.DocObjects {
    public partial class Material { }
    public partial class ViewportInfo { }
    public enum CoordinateSystem { World, Screen }
}
namespace Rhino.Geometry { public partial class Light : GeometryBase { } }
namespace Rhino.Display {
    public partial class RhinoView { }
    public partial class RhinoViewport { }
    public partial class DisplayModeDescription { }
    public partial class ViewCapture { }
}
namespace Rhino.Render {
    public partial class Sun { }
    public partial class Skylight { }
    public partial class GroundPlane { }
    public partial class RenderSettings { }
}
