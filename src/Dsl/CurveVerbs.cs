/*
 * Registers named curve verbs with the DSL vocabulary. Each verb is a lambda that reads typed
 * arguments from the dictionary a through Args and builds, edits or measures curves with
 * RhinoCommon. Creation and editing verbs return geometry wrapped by GeoHelp.One or GeoHelp.Many.
 * Analysis verbs return dictionaries of numbers and coordinate arrays. When RhinoCommon yields
 * null or an empty array, the verb throws a DslException with code ENGINE. DivideResult packages
 * both divide verbs, WorkPlane places the planar shapes, and Raw reads the list that curve_shatter
 * converts itself.
 */
using Rhino.Geometry;
using Veldetix.Core;

namespace Veldetix.Dsl;

/// <summary>Curve: creation, editing, analysis.</summary>
public static class CurveVerbs
{
    public static void Register(DslVocabulary v)
    {
        // --- creation ---------------------------------------------------
        v.Register("curve_line", (a, c) =>
            GeoHelp.One(new LineCurve(Args.Pt3(a, "from"), Args.Pt3(a, "to"))));
        v.Register("curve_polyline", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            // The closing point is appended only when the first and last points differ by more
            // than 1e-12, so input that is already closed is not doubled. For example,
            // (0,0),(1,0),(1,1) with closed true gains a fourth point (0,0), which gives three
            // segments.
            if (Args.BoolOr(a, "closed", false) && pts.Count > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-12)
                pts.Add(pts[0]);
            return GeoHelp.One(new PolylineCurve(pts));
        });
        v.Register("curve_interpolate", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            // The cast truncates, so a degree of 2.7 becomes 2.
            int degree = (int)Args.NumOr(a, "degree", 3);
            if (Args.BoolOr(a, "closed", false) && pts.Count > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-12)
                pts.Add(pts[0]);
            // An interpolated curve passes through every input point, unlike curve_nurbs, which
            // uses the points as control points.
            return GeoHelp.One(Curve.CreateInterpolatedCurve(pts, degree)
                ?? throw new DslException("ENGINE", "curve_interpolate: nessuna curva (punti insufficienti?)"));
        });
        v.Register("curve_nurbs", (a, c) =>  // di controllo
        {
            var pts = Args.Pt3List(a, "points");
            int degree = (int)Args.NumOr(a, "degree", 3);
            if (Args.BoolOr(a, "closed", false) && pts.Count > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-12)
                pts.Add(pts[0]);
            // The points act as control points, so the curve passes through the end points of an
            // open list but generally not through the interior ones.
            return GeoHelp.One(Curve.CreateControlPointCurve(pts, degree)
                ?? throw new DslException("ENGINE", "curve_nurbs: nessuna curva (punti insufficienti?)"));
        });
        v.Register("curve_circle", (a, c) =>  // circonferenza come curva
            GeoHelp.One(new ArcCurve(new Circle(WorkPlane(a), Args.Num(a, "radius")))));
        v.Register("curve_arc_3pt", (a, c) =>
            GeoHelp.One(new ArcCurve(new Arc(Args.Pt3(a, "a"), Args.Pt3(a, "b"), Args.Pt3(a, "c")))));
        v.Register("curve_ellipse", (a, c) =>
            GeoHelp.One(new Ellipse(WorkPlane(a), Args.Num(a, "r1"), Args.Num(a, "r2")).ToNurbsCurve()));
        v.Register("curve_rectangle", (a, c) =>
        {
            double w = Args.Num(a, "width"), h = Args.Num(a, "height");
            // A center without a plane produces a rectangle centered on that point. Otherwise the
            // corner-based constructor starts at the plane origin and extends along +X and +Y. For
            // width 4, height 2 and center (1,1,0), x runs from -1 to 3 and y from 0 to 2.
            Rectangle3d r = a.ContainsKey("center") && !a.ContainsKey("plane")
                ? new(WorkPlane(a), new Interval(-w / 2, w / 2), new Interval(-h / 2, h / 2))
                : new(WorkPlane(a), w, h);
            return GeoHelp.One(r.ToPolyline().ToPolylineCurve());
        });
        v.Register("curve_polygon", (a, c) =>
        {
            Plane plane = WorkPlane(a);
            double r = Args.Num(a, "radius");
            int n = Args.Int(a, "sides");
            if (n < 3) throw new DslException("ARG_INVALID", "curve_polygon: sides >= 3");
            var pts = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                // Each vertex lies at i/n of a full turn, and the first vertex is on the plane's X
                // axis. For n = 4 and r = 1 the plane coordinates are (1,0), (0,1), (-1,0) and
                // (0,-1).
                double ang = 2 * Math.PI * i / n;
                pts.Add(plane.PointAt(r * Math.Cos(ang), r * Math.Sin(ang)));
            }
            // Repeating the first vertex gives the polyline n segments instead of n - 1.
            pts.Add(pts[0]);  // chiuso
            return GeoHelp.One(new PolylineCurve(pts));
        });

        // --- editing ----------------------------------------------------
        v.Register("curve_offset", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // The offset is computed in the work plane, with sharp corners and the shared GeoHelp
            // tolerance. It can produce several curves, so the result is wrapped with Many.
            var outs = crv.Offset(WorkPlane(a), Args.Num(a, "distance"),
                                  GeoHelp.Tol, CurveOffsetCornerStyle.Sharp);
            if (outs is null || outs.Length == 0)
                throw new DslException("ENGINE", "curve_offset: nessuna curva prodotta");
            return GeoHelp.Many(outs);
        });
        v.Register("curve_join", (a, c) =>
        {
            // Select is lazy, so AsCurve runs on each item only when JoinCurves enumerates the
            // sequence. The join can return several curves if they do not all connect within the
            // tolerance.
            var crvs = Args.GeomList(a, "curves").Select(GeoHelp.AsCurve);
            var joined = Curve.JoinCurves(crvs, GeoHelp.Tol);
            if (joined is null || joined.Length == 0)
                throw new DslException("ENGINE", "curve_join: join fallito");
            return GeoHelp.Many(joined);
        });
        v.Register("curve_explode", (a, c) =>
        {
            var segs = GeoHelp.AsCurve(Args.Geom(a, "curve")).DuplicateSegments();
            if (segs is null || segs.Length == 0)
                throw new DslException("ENGINE", "curve_explode: nessun segmento");
            return GeoHelp.Many(segs);
        });
        v.Register("curve_shatter", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            if (Raw(a, "params") is not List<object?> raw)
                throw new DslException("ARG_INVALID", "curve_shatter: params lista di t");
            IEnumerable<double> ps = raw.Select(o => Convert.ToDouble(o));
            var pieces = crv.Split(ps);
            if (pieces is null || pieces.Length == 0)
                throw new DslException("ENGINE", "curve_shatter: split fallito");
            return GeoHelp.Many(pieces);
        });
        v.Register("curve_flip", (a, c) =>
        {
            // The curve is duplicated because Reverse changes the curve in place.
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve")).DuplicateCurve();
            crv.Reverse();
            return GeoHelp.One(crv);
        });
        v.Register("curve_extend", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            double len = Args.Num(a, "length");
            string side = Args.StrOpt(a, "side") ?? "both";
            // Matching ignores case. Any other value, including a misspelling, falls back to
            // extending both ends.
            CurveEnd end = side.ToLowerInvariant() switch
            {
                "start" => CurveEnd.Start,
                "end" => CurveEnd.End,
                _ => CurveEnd.Both,
            };
            Curve? e = crv.Extend(end, len, CurveExtensionStyle.Smooth);
            return GeoHelp.One(e ?? throw new DslException("ENGINE", "curve_extend: estensione fallita"));
        });
        // All corners are rounded with the same radius. The shared tolerance is passed as both
        // tolerance arguments.
        v.Register("curve_fillet", (a, c) =>
            GeoHelp.One(Curve.CreateFilletCornersCurve(
                GeoHelp.AsCurve(Args.Geom(a, "curve")), Args.Num(a, "radius"),
                GeoHelp.Tol, GeoHelp.Tol)
            ?? throw new DslException("ENGINE", "curve_fillet: fillet fallito")));
        v.Register("curve_project", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            Brep brep = GeoHelp.AsBrep(Args.Geom(a, "brep"));
            // Without a direction, the curve is projected straight down along -Z onto the brep.
            Vector3d dir = a.ContainsKey("direction") ? Args.Vec3(a, "direction") : -Vector3d.ZAxis;
            Curve[] outs = Curve.ProjectToBrep(crv, brep, dir, GeoHelp.Tol);
            if (outs is null || outs.Length == 0)
                throw new DslException("ENGINE", "curve_project: nessuna proiezione");
            return GeoHelp.Many(outs);
        });

        // --- analysis ---------------------------------------------------
        v.Register("curve_divide", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            int n = Args.Int(a, "count");
            // The true argument includes the curve ends in the parameters. For an open curve, a
            // count of 4 yields 5 parameters.
            double[] ts = crv.DivideByCount(n, true)
                ?? throw new DslException("ENGINE", "curve_divide: divisione fallita");
            return DivideResult(crv, ts);
        });
        v.Register("curve_divide_length", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // Null comes back when the division fails, for example when the requested length
            // exceeds the curve.
            double[] ts = crv.DivideByLength(Args.Num(a, "length"), true)
                ?? throw new DslException("ENGINE", "curve_divide_length: divisione fallita (lunghezza > curva?)");
            return DivideResult(crv, ts);
        });
        v.Register("curve_evaluate", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            double t = Args.Num(a, "t");
            // A normalized t in 0..1 is mapped into the curve domain: on a domain of [0,10], t =
            // 0.25 becomes 2.5. The returned "t" is that domain value.
            if (Args.BoolOr(a, "normalized", false)) t = crv.Domain.ParameterAt(t);
            return GeoHelp.Dict(("point", GeoHelp.Arr(crv.PointAt(t))),
                                ("tangent", GeoHelp.Arr(crv.TangentAt(t))),
                                ("t", t));
        });
        v.Register("curve_closest_point", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            Point3d p = Args.Pt3(a, "point");
            // The returned distance is measured from the query point to the closest point found on
            // the curve.
            if (!crv.ClosestPoint(p, out double t))
                throw new DslException("ENGINE", "curve_closest_point: fallito");
            Point3d pt = crv.PointAt(t);
            return GeoHelp.Dict(("point", GeoHelp.Arr(pt)),
                                ("t", t),
                                ("distance", pt.DistanceTo(p)));
        });
        v.Register("curve_length", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            return GeoHelp.Dict(("length", crv.GetLength()));
        });
        v.Register("curve_domain", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            Interval dom = crv.Domain;
            return GeoHelp.Dict(("min", dom.Min), ("max", dom.Max));
        });
        v.Register("curve_control_points", (a, c) =>
        {
            Curve crv = GeoHelp.AsCurve(Args.Geom(a, "curve"));
            // Converting to NURBS lets lines, arcs and polylines also report control points. The
            // count is stored as a double, like the other counts in these results.
            NurbsCurve nc = crv.ToNurbsCurve();
            var pts = nc.Points.Select(cp => GeoHelp.Arr(cp.Location)).ToList<object>();
            return GeoHelp.Dict(("points", pts), ("count", (double)pts.Count));
        });
    }

    /// <summary>Common packaging of a divide result: points + tangents + params.</summary>
    static Dictionary<string, object?> DivideResult(Curve crv, double[] ts) => new()
    {
        ["points"] = ts.Select(t => GeoHelp.Arr(crv.PointAt(t))).ToList<object?>(),
        ["tangents"] = ts.Select(t => GeoHelp.Arr(crv.TangentAt(t))).ToList<object?>(),
        ["params"] = ts.Select(t => (object?)t).ToList(),
        ["count"] = (double)ts.Length,
    };

    /// <summary>Work plane: explicit "plane" or the World XY one at "center".</summary>
    static Plane WorkPlane(Dictionary<string, object?> a) =>
        Args.PlaneOr(a, "plane", a.ContainsKey("center")
            ? new Plane(Args.Pt3(a, "center"), Vector3d.ZAxis) : Plane.WorldXY);

    /// <summary>Unconverted raw value (lists of mixed type).</summary>
    static object? Raw(Dictionary<string, object?> a, string key) =>
        a.TryGetValue(key, out var v) ? v : throw new DslException("ARG_MISSING", "arg mancante: " + key);
}
