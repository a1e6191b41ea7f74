/*
 * Registers DSL verbs on a DslVocabulary: geometry transforms and arrays, vector math, and point
 * and number utilities. Each verb is a lambda that takes the argument dictionary a (the context c
 * is not used here), reads typed values through Args and returns a dictionary built by GeoHelp.
 * The single-transform verbs share Xform, which works on a duplicate of the input geometry. The
 * array verbs also duplicate the source once per copy, so the source geometry is never
 * transformed. Every angle argument arrives in degrees and is converted to radians before it
 * reaches RhinoCommon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetix.Dsl;

/// <summary>
/// Trasformazioni/array di geometria, più verbi di matematica vettoriale e punti.
/// Vettori/punti in FORMA ARRAY [x,y,z].
/// </summary>
public static class TransformVerbs
{
    /// <summary>
    /// Each handler is stateless, so registering the same vocabulary once is enough for any number
    /// of verb calls.
    /// </summary>
    public static void Register(DslVocabulary v)
    {
        v.Register("transform_move", (a, c) =>
            Xform(a, Rhino.Geometry.Transform.Translation(Args.Vec3(a, "vector"))));

        v.Register("transform_rotate", (a, c) =>
        {
            // Degrees become radians here, so 90 becomes π/2. Center defaults to the world origin
            // and axis to world Z when those keys are absent.
            var angle = Args.Num(a, "angle") * Math.PI / 180.0;
            var center = a.ContainsKey("center") ? Args.Pt3(a, "center") : Rhino.Geometry.Point3d.Origin;
            var axis = a.ContainsKey("axis") ? Args.Vec3(a, "axis") : Rhino.Geometry.Vector3d.ZAxis;
            return Xform(a, Rhino.Geometry.Transform.Rotation(angle, axis, center));
        });

        v.Register("transform_scale", (a, c) =>
        {
            var center = a.ContainsKey("center") ? Args.Pt3(a, "center") : Rhino.Geometry.Point3d.Origin;
            return Xform(a, Rhino.Geometry.Transform.Scale(center, Args.Num(a, "factor")));
        });

        // Scales along the plane's own axes, by separate factors, about the plane origin. All
        // three factors are required, but the plane falls back to WorldXY.
        v.Register("transform_scale_nu", (a, c) =>
            Xform(a, Rhino.Geometry.Transform.Scale(
                Args.PlaneOr(a, "plane", Rhino.Geometry.Plane.WorldXY),
                Args.Num(a, "x"), Args.Num(a, "y"), Args.Num(a, "z"))));

        v.Register("transform_mirror", (a, c) =>
            Xform(a, Rhino.Geometry.Transform.Mirror(
                Args.PlaneOr(a, "plane", Rhino.Geometry.Plane.WorldXY))));

        // With both planes omitted, both default to WorldXY and the result is the identity, so the
        // geometry comes back unchanged.
        v.Register("transform_orient", (a, c) =>
            Xform(a, Rhino.Geometry.Transform.PlaneToPlane(
                Args.PlaneOr(a, "source_plane", Rhino.Geometry.Plane.WorldXY),
                Args.PlaneOr(a, "target_plane", Rhino.Geometry.Plane.WorldXY))));

        v.Register("array_linear", (a, c) =>
        {
            var src = Args.Geom(a, "geom");
            var vec = Args.Vec3(a, "vector");
            var count = Args.Int(a, "count");
            if (count < 1)
            {
                throw new Veldetix.Core.DslException("ARG_INVALID", "array_linear: count >= 1");
            }

            var outs = new List<Rhino.Geometry.GeometryBase>();
            // Copy i is offset by vec*i, so the first copy stays in place. Count 3 with vector
            // [10,0,0] gives offsets 0, 10 and 20.
            for (var i = 0; i < count; i++)
            {
                var g = src.Duplicate();
                g.Transform(Rhino.Geometry.Transform.Translation(vec * i));
                outs.Add(g);
            }

            return GeoHelp.Many(outs);
        });

        v.Register("array_polar", (a, c) =>
        {
            var src = Args.Geom(a, "geom");
            var center = Args.Pt3(a, "center");
            var count = Args.Int(a, "count");
            // count < 1 è rigetto esplicito (non silenzioso).
            if (count < 1)
            {
                throw new Veldetix.Core.DslException("ARG_INVALID", "array_polar: count >= 1");
            }

            // Default angolo = 360° «giro completo»; il caller che vuole un arco
            // (es. 180°) deve passare l'angolo esplicitamente.
            var angle = Args.NumOr(a, "angle", 360.0) * Math.PI / 180.0;
            var axis = a.ContainsKey("axis") ? Args.Vec3(a, "axis") : Rhino.Geometry.Vector3d.ZAxis;
            // Giro completo: count passi (l'ultimo non ricopre il primo); arco: la copia finale sta sull'estremo.
            var steps = count > 1 && Math.Abs(angle) < 2 * Math.PI - 1e-9 ? count - 1 : count;
            var outs = new List<Rhino.Geometry.GeometryBase>();
            for (var i = 0; i < count; i++)
            {
                var g = src.Duplicate();
                g.Transform(Rhino.Geometry.Transform.Rotation(angle * i / steps, axis, center));
                outs.Add(g);
            }

            return GeoHelp.Many(outs);
        });

        v.Register("array_rectangular", (a, c) =>
        {
            var src = Args.Geom(a, "geom");
            var vx = Args.Vec3(a, "x_vector");
            var vy = Args.Vec3(a, "y_vector");
            var nx = Args.Int(a, "x_count");
            var ny = Args.Int(a, "y_count");
            if (nx < 1 || ny < 1)
            {
                throw new Veldetix.Core.DslException("ARG_INVALID", "array_rectangular: x_count/y_count >= 1");
            }

            var outs = new List<Rhino.Geometry.GeometryBase>();
            // Rows are filled first: for each j, every i is emitted. With nx=2 and ny=2 the
            // offsets are 0, vx, vy and vx+vy, in that order.
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    var g = src.Duplicate();
                    g.Transform(Rhino.Geometry.Transform.Translation(vx * i + vy * j));
                    outs.Add(g);
                }
            }

            return GeoHelp.Many(outs);
        });

        // ---------------- Math & Vectors ----------------
        v.Register("vector_cross", (a, c) =>
            GeoHelp.Dict(("vector", GeoHelp.Arr(Rhino.Geometry.Vector3d.CrossProduct(
                Args.Vec3(a, "a"), Args.Vec3(a, "b"))))));

        // In RhinoCommon, multiplying two Vector3d values gives their dot product as a double.
        v.Register("vector_dot", (a, c) =>
            GeoHelp.Dict(("value", Args.Vec3(a, "a") * Args.Vec3(a, "b"))));

        v.Register("vector_angle", (a, c) =>
        {
            var rad = Rhino.Geometry.Vector3d.VectorAngle(Args.Vec3(a, "a"), Args.Vec3(a, "b"));
            return GeoHelp.Dict(("radians", rad), ("degrees", rad * 180.0 / Math.PI));
        });

        v.Register("vector_rotate", (a, c) =>
        {
            var v3 = Args.Vec3(a, "vector");
            var axis = a.ContainsKey("axis") ? Args.Vec3(a, "axis") : Rhino.Geometry.Vector3d.ZAxis;
            // Vector3d is a struct, so Rotate changes only this local copy in place; the angle is
            // given in degrees and converted first.
            v3.Rotate(Args.Num(a, "angle") * Math.PI / 180.0, axis);
            return GeoHelp.Dict(("vector", GeoHelp.Arr(v3)));
        });

        v.Register("vector_unit", (a, c) =>
        {
            var v3 = Args.Vec3(a, "vector");
            v3.Unitize();
            return GeoHelp.Dict(("vector", GeoHelp.Arr(v3)));
        });

        v.Register("vector_amplitude", (a, c) =>
        {
            var v3 = Args.Vec3(a, "vector");
            // The vector is first normalized and then scaled, so [3,4,0] with amplitude 10 becomes
            // [6,8,0].
            v3.Unitize();
            v3 *= Args.Num(a, "amplitude");
            return GeoHelp.Dict(("vector", GeoHelp.Arr(v3)));
        });

        v.Register("vector_length", (a, c) =>
            GeoHelp.Dict(("value", Args.Vec3(a, "vector").Length)));

        // ---------------- Points & Grids ----------------
        v.Register("points_cull_duplicates", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            var tol = Args.NumOr(a, "tolerance", GeoHelp.Tol);
            // When CullDuplicates yields null, the original points are returned as they are. The
            // count is returned as a double, like the other numeric outputs.
            var unique = Rhino.Geometry.Point3d.CullDuplicates(pts, tol) ?? pts.ToArray();
            return GeoHelp.Dict(
                ("points", GeoHelp.PointList(unique)),
                ("count", (double)unique.Length));
        });

        v.Register("points_sort_along", (a, c) =>
        {
            var pts = Args.Pt3List(a, "points");
            var dir = Args.Vec3(a, "direction");
            // Each point's sort key is its dot product with the direction, so the direction need
            // not be unit length, and a reversed direction reverses the order. OrderBy is stable,
            // so tied points keep their input order.
            var ord = pts.OrderBy(p => p.X * dir.X + p.Y * dir.Y + p.Z * dir.Z).ToList();
            return GeoHelp.Dict(
                ("points", GeoHelp.PointList(ord)),
                ("count", (double)ord.Count));
        });

        v.Register("points_closest", (a, c) =>
        {
            var p = Args.Pt3(a, "point");
            var pts = Args.Pt3List(a, "points");
            // An empty list is rejected, because the search below would otherwise index pts[0]
            // with no points present.
            if (pts.Count == 0)
            {
                throw new Veldetix.Core.DslException("ARG_INVALID", "points_closest: lista vuota");
            }

            var best = 0;
            var bestD = double.MaxValue;
            for (var i = 0; i < pts.Count; i++)
            {
                var d = p.DistanceTo(pts[i]);
                // The strict comparison keeps the earliest index when two points are equally
                // close.
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return GeoHelp.Dict(("index", (double)best), ("point", GeoHelp.Arr(pts[best])), ("distance", bestD));
        });

        v.Register("grid_rectangular", (a, c) =>
        {
            var plane = Args.PlaneOr(a, "plane", Rhino.Geometry.Plane.WorldXY);
            var sx = Args.Num(a, "sx");
            var sy = Args.Num(a, "sy");
            var nx = Args.Int(a, "nx");
            var ny = Args.Int(a, "ny");
            var outs = new List<object>();
            // Points are placed at plane coordinates (i*sx, j*sy), rows first. An nx or ny of zero
            // or less makes the loops skip and returns an empty list with count 0, without raising
            // an error.
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    outs.Add(GeoHelp.Arr(plane.PointAt(i * sx, j * sy)));
                }
            }

            return GeoHelp.Dict(
                ("points", outs),
                ("count", (double)outs.Count));
        });

        v.Register("remap_number", (a, c) =>
        {
            var x = Args.Num(a, "value");
            var fmin = Args.Num(a, "from_min");
            var fmax = Args.Num(a, "from_max");
            var tmin = Args.Num(a, "to_min");
            var tmax = Args.Num(a, "to_max");
            // Linear remap without clamping: value 5 from [0,10] to [100,200] gives 150, and value
            // 20 gives 300. A zero-width source range (within 1e-12) returns to_min instead of
            // dividing by zero.
            var y = Math.Abs(fmax - fmin) < 1e-12 ? tmin : tmin + (x - fmin) * (tmax - tmin) / (fmax - fmin);
            return GeoHelp.Dict(("value", y));
        });
    }

    private static Dictionary<string, object> Xform(
        Dictionary<string, object> a, Rhino.Geometry.Transform xf)
    {
        // The transform is applied to a duplicate, so the argument geometry stays untouched. A
        // false result from Transform becomes an ENGINE error rather than returning unchanged
        // geometry.
        var g = Args.Geom(a, "geom").Duplicate();
        if (!g.Transform(xf))
        {
            throw new Veldetix.Core.DslException("ENGINE", "transform: applicazione fallita");
        }

        return GeoHelp.One(g);
    }
}
