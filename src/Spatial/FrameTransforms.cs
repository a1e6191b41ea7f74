/*
 * Builds affine transforms between world coordinates and a plane's frame.
 */
using Rhino.Geometry;

namespace Veldetix.Spatial;

public static class FrameTransforms
{
    /// <summary>
    /// Rows are the plane axes and each translation is minus that axis dotted with the origin. With
    /// origin (1,2,3) and world-aligned axes, the world point (1,2,3) maps to (0,0,0).
    /// </summary>
    public static Transform WorldToPlane(Plane p)
    {
        var x = Transform.Identity;
        var o = p.Origin;
        x.M00 = p.XAxis.X; x.M01 = p.XAxis.Y; x.M02 = p.XAxis.Z;
        x.M03 = -(p.XAxis.X * o.X + p.XAxis.Y * o.Y + p.XAxis.Z * o.Z);
        x.M10 = p.YAxis.X; x.M11 = p.YAxis.Y; x.M12 = p.YAxis.Z;
        x.M13 = -(p.YAxis.X * o.X + p.YAxis.Y * o.Y + p.YAxis.Z * o.Z);
        x.M20 = p.ZAxis.X; x.M21 = p.ZAxis.Y; x.M22 = p.ZAxis.Z;
        x.M23 = -(p.ZAxis.X * o.X + p.ZAxis.Y * o.Y + p.ZAxis.Z * o.Z);
        return x;
    }

    /// <summary>
    /// Axes become columns and the origin the translation; this inverts WorldToPlane when the axes
    /// are orthonormal.
    /// </summary>
    public static Transform PlaneToWorld(Plane p)
    {
        var x = Transform.Identity;
        var o = p.Origin;
        x.M00 = p.XAxis.X; x.M01 = p.YAxis.X; x.M02 = p.ZAxis.X; x.M03 = o.X;
        x.M10 = p.XAxis.Y; x.M11 = p.YAxis.Y; x.M12 = p.ZAxis.Y; x.M13 = o.Y;
        x.M20 = p.XAxis.Z; x.M21 = p.YAxis.Z; x.M22 = p.ZAxis.Z; x.M23 = o.Z;
        return x;
    }
}
