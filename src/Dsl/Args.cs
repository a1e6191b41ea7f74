using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Engine;

namespace Veldetix.Dsl;

/// <summary>Accesso tipato agli args risolti di un verbo. Errori → DslException con
/// codice ARG_MISSING / ARG_INVALID.</summary>
public static class Args
{
    /// <summary>
    /// A key that is present with a null value is returned, not reported as missing; the typed
    /// readers then reject it as ARG_INVALID.
    /// </summary>
    public static object? Raw(Dictionary<string, object?> a, string key)
        => a.TryGetValue(key, out var v) ? v : throw new DslException("ARG_MISSING", "arg mancante: " + key);

    /// <summary>
    /// Only double passes, since every JSON number arrives as double; the string "3" is rejected.
    /// </summary>
    public static double Num(Dictionary<string, object?> a, string key)
        => Raw(a, key) is double d ? d : throw new DslException("ARG_INVALID", key + " deve essere numero");

    /// <summary>
    /// An absent key and a value of the wrong type both yield def without error.
    /// </summary>
    public static double NumOr(Dictionary<string, object?> a, string key, double def)
        => a.TryGetValue(key, out var v) && v is double d ? d : def;

    /// <summary>
    /// The cast truncates toward zero: 2.9 gives 2, and -2.9 gives -2.
    /// </summary>
    public static int Int(Dictionary<string, object?> a, string key) => (int)Num(a, key);

    public static string Str(Dictionary<string, object?> a, string key)
        => Raw(a, key) is string s ? s : throw new DslException("ARG_INVALID", key + " deve essere stringa");

    public static string? StrOpt(Dictionary<string, object?> a, string key)
        => a.TryGetValue(key, out var v) && v is string s ? s : null;

    public static bool BoolOr(Dictionary<string, object?> a, string key, bool def)
        => a.TryGetValue(key, out var v) && v is bool b ? b : def;

    public static Guid Guid(Dictionary<string, object?> a, string key)
    {
        var s = Str(a, key);
        // System.Guid is spelled out because inside this class the bare name Guid means this
        // method.
        if (!System.Guid.TryParse(s, out var g)) throw new DslException("ARG_INVALID", key + " non e' un Guid: " + s);
        return g;
    }

    internal static double[]? ToDoubleArray(object? raw) => raw switch
    {
        null            => null,
        double[] dp     => dp,
        List<object?> l => l.Select(Convert.ToDouble).ToArray(),
        object?[] oa    => oa.Select(Convert.ToDouble).ToArray(),
        List<double> ld => ld.ToArray(),
        _               => null
    };

    /// <summary>
    /// The input [1] fails the length check; a value that is not a list fails the shape check.
    /// </summary>
    public static double[] Vec(Dictionary<string, object?> a, string key)
        => ToDoubleArray(Raw(a, key)) is { } d
           ? (d.Length >= 2 ? d : throw new DslException("ARG_INVALID", key + " richiede almeno [x,y]"))
           : throw new DslException("ARG_INVALID", key + " deve essere [x,y(,z)]");

    public static int[] IntVec(Dictionary<string, object?> a, string key) => Vec(a, key).Select(x => (int)x).ToArray();

    /// <summary>
    /// The outer value must be a List&lt;object?&gt;, the shape that parsed JSON arrays take.
    /// </summary>
    public static double[][] VecList(Dictionary<string, object?> a, string key)
        => Raw(a, key) is List<object?> l
           ? l.Select(p => ToDoubleArray(p) is { Length: >= 2 } d ? d : throw new DslException("ARG_INVALID", key + ": ogni punto [x,y(,z)]")).ToArray()
           : throw new DslException("ARG_INVALID", key + " deve essere lista di punti");

    public static Point3d Pt3(Dictionary<string, object?> a, string key)
    { var v = Vec(a, key); return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0d); }

    public static Vector3d Vec3(Dictionary<string, object?> a, string key)
    { var v = Vec(a, key); return new Vector3d(v[0], v[1], v.Length > 2 ? v[2] : 0d); }

    public static List<Point3d> Pt3List(Dictionary<string, object?> a, string key)
        => VecList(a, key).Select(v => new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0d)).ToList();

    /// <summary>Risolve un argomento geometria: handle `geo-N` (dal GeometryStore) o Guid del doc attivo.</summary>
    public static GeometryBase Geom(Dictionary<string, object?> a, string key) => ResolveGeom(Str(a, key), key);

    public static List<GeometryBase> GeomList(Dictionary<string, object?> a, string key)
        => Raw(a, key) is List<object?> l
           ? l.Select(x => ResolveGeom(x as string ?? throw new DslException("ARG_INVALID", key + ": elementi handle/id stringa"), key)).ToList()
           : throw new DslException("ARG_INVALID", key + " deve essere lista di handle/id");

    private static GeometryBase ResolveGeom(string s, string key)
    {
        // Store handles are tried first, so a string that is valid both as a handle and as a Guid
        // resolves to the stored geometry.
        if (GeometryStore.TryGet(s, out var g)) return g;
        if (System.Guid.TryParse(s, out var guid))
            return ((Rhino.RhinoDoc.ActiveDoc ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo")).Objects.FindId(guid)
                   ?? throw new DslException("ARG_INVALID", key + ": id non trovato nel doc: " + s)).Geometry;
        throw new DslException("ARG_INVALID", key + ": ne' handle geometria ne' Guid valido: " + s);
    }

    /// <summary>Piano da args: si accettano origin + xaxis + yaxis (frame esplicito)
    /// oppure origin + normal; altrimenti piano su origin con normale Z.
    /// Forma alternativa AL PIANO stesso: `{"plane":"active"}` = risolve
    /// il work-plane attivo (VeldetixContext.WorkFrame).</summary>
    public static Plane PlaneOr(Dictionary<string, object?> a, string key, Plane def)
    {
        if (a.TryGetValue(key, out var pv))
        {
            // Only the exact string "active" selects the work plane; any other string reaches the
            // dictionary check below and returns def.
            if (pv is string ps && ps == "active")
            {
                // A default work frame counts as no work plane having been set.
                if (Veldetix.Core.VeldetixContext.WorkFrameIsDefault)
                    throw new DslException("ARG_INVALID",
                        key + ":\"active\" ma nessun work-plane attivo (chiama set_work_plane prima)");
                return Veldetix.Core.VeldetixContext.WorkFrame.Plane;
            }
        }
        if (!a.TryGetValue(key, out var raw) || raw is not Dictionary<string, object?> d) return def;
        Vector3d Vc(double[] v) => new Vector3d(v[0], v[1], v.Length > 2 ? v[2] : 0d);
        var origin = d.TryGetValue("origin", out var o) ? ToDoubleArray(o) : null;
        var o3     = PointOrOrigin(origin);
        var xAxis  = d.TryGetValue("xaxis", out var xa) ? ToDoubleArray(xa) : null;
        var yAxis  = d.TryGetValue("yaxis", out var ya) ? ToDoubleArray(ya) : null;
        // Explicit axes win over normal. For {"origin":[1,2],"normal":[0,0,1]} the plane sits at
        // (1,2,0) with normal Z.
        if (xAxis is { Length: >= 2 } xx && yAxis is { Length: >= 2 } yy)
            return new Plane(o3, Vc(xx), Vc(yy));
        var normal = d.TryGetValue("normal", out var n) ? ToDoubleArray(n) : null;
        if (normal is { Length: >= 2 } nn)
            return new Plane(o3, Vc(nn));
        // A dictionary with no usable axes or normal still gives a plane through the origin, not
        // def.
        return new Plane(o3, Vector3d.ZAxis);
    }

    /// <summary>
    /// A missing or one-component origin becomes the world origin instead of raising an error.
    /// </summary>
    internal static Point3d PointOrOrigin(double[]? r) => r is null || r.Length < 2 ? Point3d.Origin : new Point3d(r[0], r[1], r.Length > 2 ? r[2] : 0d);
}
