/*
 * Helpers for the geometry verbs: they store geometry through GeometryStore.Put and return
 * dictionaries of handles, flatten points, vectors and planes into number arrays, and coerce a
 * GeometryBase argument to a Curve, Brep, Surface or Mesh. Anything that cannot be coerced throws
 * DslException with code ARG_INVALID. Counts are stored as double.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Dsl;

// GeoHelp: piccolo helper interno al dominio per i verb geometrici.
// Non e un dominio nuovo: raggruppa primitive comuni (conversione a handle,
// forzatura a tipo base, tolleranze) usate dai verb geometrici.
// I nomi dei VERB e degli ARG restano quelli canonici
// della dispatch table; GeoHelp e solo l'infrastruttura sotto.
internal static class GeoHelp
{
    public static Dictionary<string, object> One(GeometryBase g) => new()
    {
        ["handle"] = GeometryStore.Put(g),
        ["kind"] = Geo.TypeName(g),
    };

    public static Dictionary<string, object> Many(IEnumerable<GeometryBase> gs)
    {
        // Null entries are dropped before anything is stored, so handles, kinds and count all
        // describe the same non-null list, in the same order.
        var list = gs.Where(g => g != null).ToList();
        var handles = list.Select(g => (object)GeometryStore.Put(g)).ToList();
        var r = new Dictionary<string, object>
        {
            ["handles"] = handles,
            ["kinds"] = list.Select(g => (object)Geo.TypeName(g)).ToList(),
            ["count"] = (double)list.Count,
        };
        // The first handle is also exposed as "handle", so a verb that yields one piece can be
        // read like One. An empty input leaves this key out and reports count 0.
        if (handles.Count > 0) r["handle"] = handles[0];
        return r;
    }

    /// <summary>
    /// Duplicate keys make ToDictionary throw instead of overwriting.
    /// </summary>
    public static Dictionary<string, object> Dict(params (string, object)[] kv)
        => kv.ToDictionary(p => p.Item1, p => p.Item2);

    public static Dictionary<string, object> PlaneDict(Plane p) => new()
    {
        ["origin"] = new[] { p.OriginX, p.OriginY, p.OriginZ },
        ["xaxis"] = new[] { p.XAxis.X, p.XAxis.Y, p.XAxis.Z },
        ["yaxis"] = new[] { p.YAxis.X, p.YAxis.Y, p.YAxis.Z },
        ["normal"] = new[] { p.Normal.X, p.Normal.Y, p.Normal.Z },
    };

    public static double[] Arr(Point3d p) => new[] { p.X, p.Y, p.Z };

    public static double[] Arr(Vector3d v) => new[] { v.X, v.Y, v.Z };

    public static List<object> PointList(IEnumerable<Point3d> pts) => pts.Select(p => (object)Arr(p)).ToList();

    public static Curve AsCurve(GeometryBase g)
        => g as Curve ?? throw new DslException("ARG_INVALID", "atteso Curve, ricevuto " + Geo.TypeName(g));

    public static Brep AsBrep(GeometryBase g) => g switch
    {
        Brep b => b,
        Extrusion e => e.ToBrep(),
        Surface s => s.ToBrep(),
        _ => throw new DslException("ARG_INVALID", "atteso Brep/Surface, ricevuto " + Geo.TypeName(g)),
    };

    /// <summary>
    /// Extrusion is tested first because it is itself a Surface, and the Surface arm would
    /// otherwise return it unchanged; here it becomes the surface of its first Brep face. A Brep
    /// qualifies only with exactly one face. UnderlyingSurface returns that face's untrimmed
    /// surface, so any trims are lost.
    /// </summary>
    public static Surface AsSurface(GeometryBase g) => g switch
    {
        Extrusion e => e.ToBrep().Faces[0].UnderlyingSurface(),
        Brep b when b.Faces.Count == 1 => b.Faces[0].UnderlyingSurface(),
        Surface s => s,
        _ => throw new DslException("ARG_INVALID", "atteso Surface, ricevuto " + Geo.TypeName(g)),
    };

    public static Mesh AsMesh(GeometryBase g)
        => g as Mesh ?? throw new DslException("ARG_INVALID", "atteso Mesh, ricevuto " + Geo.TypeName(g));

    /// <summary>
    /// Read on every access: the active document's absolute tolerance, or 0.001 when no document is
    /// active.
    /// </summary>
    public static double Tol => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
}
