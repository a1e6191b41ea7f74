// Stand-in for RhinoCommon (a CAD system's SDK; not served): fonts, text, text dots, linear dimensions, hatches
// and instance references. Only the members src/ calls, written from its callers.
// Text is measured for real with System.Drawing (the installed font families, GDI+ text measuring): the box is
// the measured string scaled so that one em equals TextHeight; wrapping is not done. A dimension's box spans its
// definition points; a hatch keeps its boundary curve (closed and planar, checked on a sample of the curve) and
// takes its box; an instance reference's box is the box of its definition's geometry under its transform.
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    public partial class Font
    {
        private Font(string family) => QuartetName = family;

        public string QuartetName { get; }
        public string EnglishQuartetName => QuartetName;

        /// <summary>The installed font family of that name, or null when none is installed.</summary>
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic)
        {
            var f = InstalledFonts().FirstOrDefault(x => x.QuartetName.Equals(quartetName, StringComparison.OrdinalIgnoreCase));
            return f;
        }

        public static Font[] InstalledFonts() => System.Drawing.FontFamily.Families.Select(f => f.Name).Distinct().Select(n => new Font(n)).ToArray();

        /// <summary>The document's default: Arial when installed, else the system's sans-serif family.</summary>
        internal static Font Default => FromQuartetProperties("Arial", false, false) ?? new Font(System.Drawing.FontFamily.GenericSansSerif.Name);
    }
}

namespace Rhino.Geometry
{
    internal static class AnnotationBox
    {
        internal static BoundingBox Of(IEnumerable<Point3d> pts)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (var p in pts)
            {
                lo[0] = Math.Min(lo[0], p.X); lo[1] = Math.Min(lo[1], p.Y); lo[2] = Math.Min(lo[2], p.Z);
                hi[0] = Math.Max(hi[0], p.X); hi[1] = Math.Max(hi[1], p.Y); hi[2] = Math.Max(hi[2], p.Z);
            }
            return lo[0] > hi[0] ? BoundingBox.Empty : new BoundingBox(new Point3d(lo[0], lo[1], lo[2]), new Point3d(hi[0], hi[1], hi[2]));
        }

        /// <summary>The plane moved by the transform; the returned factor is how much its x axis was stretched.</summary>
        internal static Plane Move(Plane p, Transform xf, out double scale)
        {
            var x = xf * p.XAxis;
            scale = x.Length / p.XAxis.Length;
            return new Plane(xf * p.Origin, x, xf * p.YAxis);
        }
    }

    public partial class TextEntity : GeometryBase
    {
        internal Plane Plane;
        internal string PlainText;
        public DocObjects.Font Font { get; set; }
        public double TextHeight { get; set; }

        public static TextEntity Create(string text, Plane plane, DimensionStyle dimstyle, bool wrapped, double rectWidth, double rotationRadians)
        {
            if (rotationRadians != 0) plane = AnnotationBox.Move(plane, Rhino.Geometry.Transform.Rotation(rotationRadians, plane.ZAxis, plane.Origin), out _);
            return new TextEntity { PlainText = text ?? "", Plane = plane, Font = DocObjects.Font.Default, TextHeight = dimstyle?.TextHeight ?? 1 };
        }

        /// <summary>Width and height of the text measured with the font at one em = TextHeight.</summary>
        internal (double W, double H) Measure()
        {
            const float em = 100f;
            using var bmp = new System.Drawing.Bitmap(1, 1);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            using var f = new System.Drawing.Font(Font.QuartetName, em, System.Drawing.GraphicsUnit.Pixel);
            var s = g.MeasureString(PlainText.Length == 0 ? " " : PlainText, f, System.Drawing.PointF.Empty, System.Drawing.StringFormat.GenericTypographic);
            return (PlainText.Length == 0 ? 0 : s.Width / em * TextHeight, s.Height / em * TextHeight);
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var (w, h) = Measure();
            var p = Plane;
            return AnnotationBox.Of(new[] { p.Origin, p.Origin + p.XAxis * w, p.Origin + p.YAxis * h, p.Origin + p.XAxis * w + p.YAxis * h });
        }

        public override GeometryBase Duplicate() => (TextEntity)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            Plane = AnnotationBox.Move(Plane, xform, out var s);
            TextHeight *= s;
            return true;
        }
    }

    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        internal string Text;
        internal Point3d Point;

        public override BoundingBox GetBoundingBox(bool accurate) => new(Point, Point);
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
    }

    public partial class LinearDimension : GeometryBase
    {
        public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        {
            Plane = dimensionPlane;
            ExtensionLine1End = extensionLine1End;
            ExtensionLine2End = extensionLine2End;
            DimensionLinePoint = pointOnDimensionLine;
        }

        internal Plane Plane;
        internal Point2d ExtensionLine1End, ExtensionLine2End, DimensionLinePoint;
        public Guid DimensionStyleId { get; set; }

        private Point3d At(double x, double y) => Plane.Origin + Plane.XAxis * x + Plane.YAxis * y;

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double y = DimensionLinePoint.Y;
            return AnnotationBox.Of(new[] { At(ExtensionLine1End.X, ExtensionLine1End.Y), At(ExtensionLine2End.X, ExtensionLine2End.Y),
                                            At(ExtensionLine1End.X, y), At(ExtensionLine2End.X, y) });
        }

        public override GeometryBase Duplicate() => (LinearDimension)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            Plane = AnnotationBox.Move(Plane, xform, out var s);
            ExtensionLine1End = new Point2d(ExtensionLine1End.X * s, ExtensionLine1End.Y * s);
            ExtensionLine2End = new Point2d(ExtensionLine2End.X * s, ExtensionLine2End.Y * s);
            DimensionLinePoint = new Point2d(DimensionLinePoint.X * s, DimensionLinePoint.Y * s);
            return true;
        }
    }

    public partial class Hatch : GeometryBase
    {
        private Curve _boundary;

        internal int PatternIndex;
        internal double PatternRotation, PatternScale;

        /// <summary>One hatch filling the closed planar curve; empty when the curve is open or not planar.</summary>
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            if (curve == null || !curve.IsClosed || !IsPlanar(curve, Math.Max(tolerance, 1e-9))) return Array.Empty<Hatch>();
            return new[] { new Hatch { _boundary = (Curve)curve.Duplicate(), PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale } };
        }

        private static bool IsPlanar(Curve c, double tol)
        {
            var pts = (c.DivideByCount(64, true) ?? Array.Empty<double>()).Select(c.PointAt).ToList();
            var n = new Vector3d(0, 0, 0);
            for (int i = 1; i + 1 < pts.Count && n.Length < 1e-12; i++)
                n = Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]);
            if (n.Length < 1e-12) return false;   // all points on one line: no region
            n = n / n.Length;
            return pts.All(p => Math.Abs((p - pts[0]) * n) <= tol);
        }

        public override BoundingBox GetBoundingBox(bool accurate) => _boundary.GetBoundingBox(accurate);
        public override GeometryBase Duplicate() { var h = (Hatch)MemberwiseClone(); h._boundary = (Curve)_boundary.Duplicate(); return h; }
        public override bool Transform(Transform xform) => _boundary.Transform(xform);
    }

    /// <summary>A placed instance of a document's instance definition.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        private readonly InstanceDefinition _def;
        internal InstanceReferenceGeometry(InstanceDefinition def, Transform xform) { _def = def; Xform = xform; }

        internal Transform Xform;

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var g in _def.Geometry)
            {
                var d = g.Duplicate();
                d.Transform(Xform);
                bb.Union(d.GetBoundingBox(accurate));
            }
            return bb;
        }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(_def, Xform);
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
    }
}
