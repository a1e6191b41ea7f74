using Rhino.Geometry;

namespace Veldetix.Spatial;

/// <summary>
/// Frame di coordinate: trasformazioni e misure confinate nel dominio.
/// </summary>
public interface IFrame
{
    /// <summary>point world-space -> coordinate nel frame.</summary>
    (double u, double v, double depth) ToLocal(Point3d worldPoint);
    /// <summary>misura ammessa nel dominio del frame?</summary>
    bool InDomain(Point3d worldPoint);
    /// <summary>distanza di confine nel dominio; proprieta' di frame.</summary>
    double DistanceInDomain(Point3d worldPoint);
    /// <summary>marcatore serializzabile nei report diagnostici.</summary>
    string Kind { get; }
    Plane Plane { get; }
}

public sealed class PlaneFrame : IFrame
{
    /// <summary>
    /// A single shared instance for the world frame.
    /// </summary>
    public static readonly PlaneFrame WorldXY = new(Plane.WorldXY);
    public Plane Plane { get; }
    public string Kind => "plane";
    public PlaneFrame(Plane p) { Plane = p; }

    // componenti del vettore (p - origine) sugli assi del piano
    public (double u, double v, double depth) ToLocal(Point3d p)
    {
        var v = p - Plane.Origin;
        // Projecting onto the axes with dot products gives plane coordinates because Rhino keeps
        // plane axes unit and orthogonal. For example, PointAt(2,3) comes back as (2,3,0), which
        // is what L1.30 checks.
        return (v * Plane.XAxis, v * Plane.YAxis, v * Plane.ZAxis);
    }
    // un Plane e' senza confini: ogni punto e' nel dominio
    public bool InDomain(Point3d p) => true;
    /// <summary>
    /// This stays consistent with InDomain always being true: an unbounded plane has no edge to
    /// measure to.
    /// </summary>
    public double DistanceInDomain(Point3d p) => double.PositiveInfinity;
    // identita': origine e assi X/Y coincidono con WorldXY
    public bool IsWorldXY =>
        Plane.Origin.DistanceTo(Point3d.Origin) < 1e-12 &&
        (Plane.XAxis - Vector3d.XAxis).Length < 1e-12 &&
        (Plane.YAxis - Vector3d.YAxis).Length < 1e-12;
}
