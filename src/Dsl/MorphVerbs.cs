/*
 * Registers the NURBS space-morph verbs, each building a RhinoCommon SpaceMorph from its named
 * arguments and passing it to Apply. Apply reads the geometry under the key "geom" for every
 * morph, deforms a duplicate, and raises ENGINE when Morph reports failure. Angles arrive in
 * degrees and are converted to radians before use.
 */
using Rhino.Geometry;
using Rhino.Geometry.Morphs;

namespace Veldetix.Dsl;

/// <summary>Verbi di morphing NURBS (SpaceMorph di RhinoCommon).</summary>
public static class MorphVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("morph_bend", (a, c) =>
        {
            var m = new BendSpaceMorph(
                Args.Pt3(a, "spine_start"), Args.Pt3(a, "spine_end"), Args.Pt3(a, "bend_point"),
                Args.Num(a, "angle") * Math.PI / 180.0,
                Args.BoolOr(a, "straight", false), Args.BoolOr(a, "symmetric", false));
            return Apply(a, m);
        });

        v.Register("morph_twist", (a, c) =>
        {
            var m = new TwistSpaceMorph
            {
                TwistAxis = new Line(Args.Pt3(a, "axis_start"), Args.Pt3(a, "axis_end")),
                TwistAngleRadians = Args.Num(a, "angle") * Math.PI / 180.0,
                InfiniteTwist = Args.BoolOr(a, "infinite", false),
            };
            return Apply(a, m);
        });

        v.Register("morph_taper", (a, c) =>
        {
            var m = new TaperSpaceMorph(
                Args.Pt3(a, "axis_start"), Args.Pt3(a, "axis_end"),
                Args.Num(a, "start_radius"), Args.Num(a, "end_radius"),
                Args.BoolOr(a, "flat", false), Args.BoolOr(a, "infinite", false));
            return Apply(a, m);
        });

        v.Register("morph_flow", (a, c) =>
        {
            var c0 = GeoHelp.AsCurve(Args.Geom(a, "curve0"));
            var c1 = GeoHelp.AsCurve(Args.Geom(a, "curve1"));
            // The geometry is deformed from the space of curve0 into the space of curve1.
            var m = new FlowSpaceMorph(c0, c1, Args.BoolOr(a, "prevent_stretching", false));
            return Apply(a, m);
        });

        v.Register("morph_stretch", (a, c) =>
        {
            // The stretch is measured along the line from axis_start to axis_end, and length is
            // passed to the engine unchanged.
            var m = new StretchSpaceMorph(Args.Pt3(a, "axis_start"), Args.Pt3(a, "axis_end"), Args.Num(a, "length"));
            return Apply(a, m);
        });
    }

    /// <summary>Applica il morph a un duplicato della geometria.</summary>
    private static object? Apply(Dictionary<string, object?> a, SpaceMorph morph)
    {
        // Morphing a duplicate leaves the input geometry untouched; the copy is wrapped only after
        // Morph returns true.
        var g = Args.Geom(a, "geom").Duplicate();
        if (!morph.Morph(g))
            throw new Veldetix.Core.DslException("ENGINE", "morph: applicazione fallita");
        return GeoHelp.One(g);
    }
}
