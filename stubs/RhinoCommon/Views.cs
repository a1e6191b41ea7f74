// Stand-in for RhinoCommon (a CAD system's SDK; not served): the document's views, viewports with a camera,
// named views, display modes, view capture, units, the built-in Top/Front/Right/Perspective commands and the
// layer members for visibility/lock/parent/render material. Only the members src/ calls, written from its callers.
// Exact: the camera (location, target, up, lens, parallel/perspective) and its world->screen projection into the
// viewport's pixels; zoom fits the bounding sphere of the box. Approximate: the lens maps 24 mm of a 35 mm frame
// onto the viewport's smaller side; one view (Perspective) is the active one; no renderer is rebuilt, so a capture
// is a bitmap of the asked size filled with the viewport background.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private ViewTable _views;
        private NamedViewTable _namedViews;
        private LightTable _lights;
        private MaterialTable _materials;
        private RenderSettings _render;
        private GroundPlane _ground;
        private UnitSystem _units = UnitSystem.Millimeters;

        public ViewTable Views => _views ??= new ViewTable(this);
        public NamedViewTable NamedViews => _namedViews ??= new NamedViewTable(this);
        public LightTable Lights => _lights ??= new LightTable();
        public MaterialTable Materials => _materials ??= new MaterialTable();
        public GroundPlane GroundPlane => _ground ??= new GroundPlane();
        /// <summary>A copy; set it back to keep changes.</summary>
        public RenderSettings RenderSettings
        {
            get => (_render ??= new RenderSettings()).Copy();
            set => _render = value.Copy();
        }
        public UnitSystem ModelUnitSystem => _units;

        /// <summary>Changes the model units; with scale the geometry is scaled about the origin to keep its size.</summary>
        public bool AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            double f = Meters(_units) / Meters(newUnitSystem);
            _units = newUnitSystem;
            if (scale && f != 1)
                foreach (var id in Objects.Select(o => o.Id).ToList())
                    Objects.Transform(id, Transform.Scale(Point3d.Origin, f), true);
            return true;
        }

        private static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Millimeters => 0.001, UnitSystem.Centimeters => 0.01, UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048, _ => 1.0,
        };
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        private readonly List<RhinoView> _list = new();
        /// <summary>
        /// The table holds a single Perspective view here, while RhinoCommon's view table lists
        /// every open view of the document.
        /// </summary>
        internal ViewTable(RhinoDoc doc) => _list.Add(new RhinoView(doc, "Perspective"));
        public RhinoView ActiveView => _list[0];
        /// <summary>
        /// This does nothing here. RhinoCommon's ViewTable.Redraw redraws the document's views.
        /// </summary>
        public void Redraw() { }
        internal RhinoViewport FindViewport(Guid id) => _list.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == id);
    }

    public sealed class NamedViewTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<(string Name, ViewportInfo Info)> _list = new();
        internal NamedViewTable(RhinoDoc doc) => _doc = doc;

        public int Add(string name, Guid viewportId)
        {
            var vp = _doc.Views.FindViewport(viewportId);
            if (vp == null || string.IsNullOrEmpty(name)) return -1;
            int i = FindByName(name);
            if (i < 0) { _list.Add((name, null)); i = _list.Count - 1; }
            _list[i] = (name, new ViewportInfo(vp));
            return i;
        }

        public int FindByName(string name) => _list.FindIndex(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Restore(int index, RhinoViewport viewport)
            => index >= 0 && index < _list.Count && viewport.SetViewProjection(_list[index].Info, true);
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A snapshot of a viewport's camera.</summary>
    public partial class ViewportInfo
    {
        internal Point3d Location, Target;
        internal Vector3d Up;
        internal double Lens, HalfHeight;
        internal bool Parallel;

        internal ViewportInfo() { }
        public ViewportInfo(RhinoViewport viewport) => viewport.Camera.CopyTo(this);

        internal void CopyTo(ViewportInfo o)
        {
            o.Location = Location; o.Target = Target; o.Up = Up; o.Lens = Lens;
            o.HalfHeight = HalfHeight; o.Parallel = Parallel;
        }
    }

    public partial class Layer
    {
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; internal set; }
        public bool IsLocked { get; set; }
        public Guid ParentLayerId { get; set; }
        public int RenderMaterialIndex { get; set; } = -1;
    }
}

namespace Rhino.Display
{
    public partial class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name) => ActiveViewport = new RhinoViewport(doc, name);
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        /// <summary>
        /// This does nothing here. RhinoCommon redraws this view.
        /// </summary>
        public void Redraw() { }

        /// <summary>The viewport's size filled with its background (no renderer).</summary>
        public Bitmap CaptureToBitmap(bool grid, bool worldAxes, bool cplaneAxes)
            => ViewCapture.Filled(ActiveViewport.Size.Width, ActiveViewport.Size.Height, RhinoViewport.Background);
    }

    public partial class RhinoViewport
    {
        internal static readonly Color Background = Color.FromArgb(160, 160, 160);
        private readonly RhinoDoc _doc;
        internal readonly ViewportInfo Camera = new();
        private Plane _cplane = Plane.WorldXY;

        internal RhinoViewport(RhinoDoc doc, string name)
        {
            _doc = doc;
            Name = name;
            Camera.Target = Point3d.Origin;
            Camera.Lens = 50;
            Camera.Up = Vector3d.ZAxis;
            SetDirection(new Vector3d(-1, 1.5, -1), 100);
            DisplayMode = DisplayModeDescription.FindByName("Shaded");
        }

        internal Guid Id { get; } = Guid.NewGuid();
        internal string Name { get; }
        /// <summary>
        /// The size is fixed at 800 by 600 pixels here, which also fixes the screen transform and
        /// the default capture size. RhinoCommon reports the actual pixel size of the viewport's
        /// window.
        /// </summary>
        public Size Size { get; } = new Size(800, 600);
        public Rectangle Bounds => new Rectangle(0, 0, Size.Width, Size.Height);
        public DisplayModeDescription DisplayMode { get; set; }
        public bool IsParallelProjection => Camera.Parallel;
        public double Camera35mmLensLength { get => Camera.Lens; set { if (value > 0) Camera.Lens = value; } }

        private Vector3d Direction { get { var d = Camera.Target - Camera.Location; d.Unitize(); return d; } }
        private double Distance => Camera.Location.DistanceTo(Camera.Target);
        // Half of the smaller side of the frustum seen at distance 1 (perspective).
        private double Tan => 12.0 / Camera.Lens;

        private void SetDirection(Vector3d dir, double distance)
        {
            dir.Unitize();
            Camera.Location = Camera.Target - dir * distance;
            var up = Camera.Up - dir * (Camera.Up * dir);
            if (up.Length >= 1e-9) return;   // the camera's up stays as set: a level camera keeps it
            up = Vector3d.YAxis - dir * (Vector3d.YAxis * dir);
            up.Unitize();
            Camera.Up = up;
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            if (targetLocation.DistanceTo(cameraLocation) < 1e-12) return;
            Camera.Target = targetLocation;
            Camera.Location = cameraLocation;
            SetDirection(targetLocation - cameraLocation, Distance);
        }

        public bool SetToPlanView(Point3d planeOrigin, Vector3d planeXaxis, Vector3d planeYaxis, bool setConstructionPlane)
        {
            var n = Vector3d.CrossProduct(planeXaxis, planeYaxis);
            if (n.Length < 1e-12) return false;
            ChangeToParallelProjection(true);
            double d = Distance;
            Camera.Target = planeOrigin;
            Camera.Up = planeYaxis;
            SetDirection(n * -1, d);
            if (setConstructionPlane) _cplane = new Plane(planeOrigin, planeXaxis, planeYaxis);
            return true;
        }

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            if (!Camera.Parallel) Camera.HalfHeight = Distance * Tan;
            Camera.Parallel = true;
            return true;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            if (lensLength > 0) Camera.Lens = lensLength;
            if (Camera.Parallel) SetDirection(Direction, Camera.HalfHeight / Tan);
            Camera.Parallel = false;
            return true;
        }

        public void SetConstructionPlane(Plane plane) => _cplane = plane;

        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            projection.CopyTo(Camera);
            return true;
        }

        /// <summary>Fits the bounding sphere of the box, keeping the view direction.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double r = Math.Max(box.Min.DistanceTo(box.Max) / 2, 1e-6) * 1.05;
            var dir = Direction;
            Camera.Target = box.Center;
            if (Camera.Parallel) { Camera.HalfHeight = r; SetDirection(dir, 3 * r); }
            else SetDirection(dir, r / Math.Sin(Math.Atan(Tan)));
            return true;
        }

        /// <summary>Fits the objects on visible layers.</summary>
        public bool ZoomExtents()
        {
            var bb = BoundingBox.Empty;
            foreach (var ro in _doc.Objects)
            {
                int li = ro.Attributes.LayerIndex;
                if (li >= 0 && li < _doc.Layers.Count && !_doc.Layers[li].IsVisible) continue;
                bb.Union(ro.Geometry.GetBoundingBox(true));
            }
            return ZoomBoundingBox(bb);
        }

        /// <summary>World to screen: pixel x right, y down, inside Bounds; z is 0.</summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == destinationSystem) return Transform.Identity;
            // Only World to Screen is built. Screen to World throws here, whereas RhinoCommon
            // returns that mapping as well.
            if (sourceSystem != CoordinateSystem.World || destinationSystem != CoordinateSystem.Screen)
                throw new NotSupportedException("views: GetTransform " + sourceSystem + "->" + destinationSystem);
            var d = Direction;
            var x = Vector3d.CrossProduct(d, Camera.Up); x.Unitize();
            var y = Vector3d.CrossProduct(x, d);
            double w2 = Size.Width / 2.0, h2 = Size.Height / 2.0, m = Math.Min(w2, h2);
            var L = new Vector3d(Camera.Location);
            // rows: screen X = s*cx + w2*w, screen Y = -s*cy + h2*w, w = 1 (parallel) or depth (perspective)
            var w = Camera.Parallel ? Vector3d.Zero : d;
            double s = Camera.Parallel ? m / Camera.HalfHeight : m / Tan;
            var rx = x * s + w * w2;
            var ry = y * -s + w * h2;
            var t = Transform.Identity;
            t.M00 = rx.X; t.M01 = rx.Y; t.M02 = rx.Z; t.M03 = -(rx * L) + (Camera.Parallel ? w2 : 0);
            t.M10 = ry.X; t.M11 = ry.Y; t.M12 = ry.Z; t.M13 = -(ry * L) + (Camera.Parallel ? h2 : 0);
            t.M20 = 0; t.M21 = 0; t.M22 = 0; t.M23 = 0;
            if (!Camera.Parallel) { t.M30 = d.X; t.M31 = d.Y; t.M32 = d.Z; t.M33 = -(d * L); }
            return t;
        }

        /// <summary>Built-in view commands: direction from the target, up, parallel.</summary>
        internal void SetNamedProjection(Vector3d x, Vector3d y)
        {
            SetToPlanView(Camera.Target, x, y, true);
            DisplayMode = DisplayModeDescription.FindByName("Wireframe");
        }

        internal void SetPerspective()
        {
            ChangeToPerspectiveProjection(true, 50);
            Camera.Up = Vector3d.ZAxis;
            SetDirection(new Vector3d(-1, 1.5, -1), Distance);
            DisplayMode = DisplayModeDescription.FindByName("Shaded");
        }
    }

    /// <summary>Rhino's standard display modes by English name.</summary>
    public partial class DisplayModeDescription
    {
        private static readonly string[] Names =
            { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced", "Monochrome" };
        private DisplayModeDescription(string name) => EnglishName = name;
        public string EnglishName { get; }

        public static DisplayModeDescription FindByName(string englishName)
        {
            var n = Names.FirstOrDefault(s => s.Equals(englishName?.Trim(), StringComparison.OrdinalIgnoreCase));
            return n == null ? null : new DisplayModeDescription(n);
        }
    }

    public partial class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// These four flags are stored but never read, so a capture shows no grid, axes or scaled
        /// screen items. In RhinoCommon they control what the capture draws.
        /// </summary>
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>A bitmap of Width x Height (the viewport's size when unset) filled with the background.</summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            var vp = sourceView?.ActiveViewport;
            if (vp == null) return null;
            int w = Width > 0 ? Width : vp.Size.Width, h = Height > 0 ? Height : vp.Size.Height;
            return Filled(w, h, TransparentBackground ? Color.Transparent : RhinoViewport.Background);
        }

        internal static Bitmap Filled(int w, int h, Color c)
        {
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) g.Clear(c);
            return bmp;
        }
    }
}

namespace Rhino.Commands
{
    internal sealed class TopCommand : Command
    {
        public override string EnglishName => "Top";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        { doc.Views.ActiveView.ActiveViewport.SetNamedProjection(Vector3d.XAxis, Vector3d.YAxis); return Result.Success; }
    }

    internal sealed class FrontCommand : Command
    {
        public override string EnglishName => "Front";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        { doc.Views.ActiveView.ActiveViewport.SetNamedProjection(Vector3d.XAxis, Vector3d.ZAxis); return Result.Success; }
    }

    internal sealed class RightCommand : Command
    {
        public override string EnglishName => "Right";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        { doc.Views.ActiveView.ActiveViewport.SetNamedProjection(Vector3d.YAxis, Vector3d.ZAxis); return Result.Success; }
    }

    internal sealed class PerspectiveCommand : Command
    {
        public override string EnglishName => "Perspective";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        { doc.Views.ActiveView.ActiveViewport.SetPerspective(); return Result.Success; }
    }
}
