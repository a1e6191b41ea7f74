// Stand-in for RhinoCommon (a CAD system's SDK; not served): space morphs. Only the members src/ calls.
// Each morph moves points by its own closed formula (below); Morph applies it to a point's location, a mesh's (or a
// SubD cage's) vertices, a curve's points, a surface's evaluator and a Brep's faces with its mesh. Plain, not the
// kernel's: no refinement before moving, so a coarse mesh (or a Brep's own mesh) bends only at its vertices.
namespace Rhino.Geometry
{
    public abstract partial class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);

        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point p: p.Location = MorphPoint(p.Location); return true;
                case Mesh m:
                    for (int i = 0; i < m.V.Count; i++) m.V[i] = MorphPoint(m.V[i]);
                    if (m.N.Count > 0) m.Normals.ComputeNormals();
                    return true;
                case SubD s: return Morph(s.Cage);
                case Curve c: return MorphCurve(c);
                case Brep b: return b.Morph(MorphPoint);
                case Surface f: { var g = f.F; f.F = (u, v) => MorphPoint(g(u, v)); return true; }
                default: return false;
            }
        }

        /// <summary>v rotated by angle about the unit axis k.</summary>
        internal static Vector3d Rot(Vector3d v, Vector3d k, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return v * c + Vector3d.CrossProduct(k, v) * s + k * ((k * v) * (1 - c));
        }

        internal static Vector3d Perp(Vector3d u)
        {
            var p = Vector3d.CrossProduct(u, Math.Abs(u.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
            p.Unitize();
            return p;
        }

        bool MorphCurve(Curve c)
        {
            switch (c)
            {
                case PolyCurve pc: foreach (var s in pc.Segs) MorphCurve(s); break;
                case PolylineCurve pl: for (int i = 0; i < pl.Pts.Count; i++) pl.Pts[i] = MorphPoint(pl.Pts[i]); break;
                case NurbsCurve n: for (int i = 0; i < n.P.Length; i++) n.P[i] = MorphPoint(n.P[i]); break;
                case LineCurve l: l.MorphBy(this); break;
                case ArcCurve a: a.MorphBy(this); break;
                default: return false;
            }
            c.Changed();
            return true;
        }
    }

    // Curves: the defining points move (a line's ends; an arc's centre and axis ends, so it stays an ellipse arc).
    public partial class LineCurve
    {
        internal void MorphBy(SpaceMorph m) { A = m.MorphPoint(A); B = m.MorphPoint(B); }
    }

    public partial class ArcCurve
    {
        internal void MorphBy(SpaceMorph m) { var c = m.MorphPoint(Cn); U = m.MorphPoint(Cn + U) - c; V = m.MorphPoint(Cn + V) - c; Cn = c; }
    }
}

namespace Rhino.Geometry.Morphs
{
    /// <summary>The spine start-end is bent into a circular arc of the given angle (same length), toward the bend point.</summary>
    public partial class BendSpaceMorph
    {
        readonly Point3d s0; readonly Vector3d u, w; readonly double len, angle; readonly bool straight, symmetric;
        public BendSpaceMorph(Point3d start, Point3d end, Point3d point, double angle, bool straight, bool symmetric)
        {
            s0 = start; u = end - start; len = u.Length; u.Unitize();
            var d = point - start; w = d - u * (d * u);
            if (!w.Unitize()) w = Perp(u);
            this.angle = angle; this.straight = straight; this.symmetric = symmetric;
        }

        public override Point3d MorphPoint(Point3d p)
        {
            if (Math.Abs(angle) < 1e-12 || len <= 0) return p;
            var d = p - s0; double s = d * u, h = d * w;
            if (s <= 0 && !symmetric) return p;
            var e = d - u * s - w * h;
            double r = len / angle, extra = 0;
            if (straight && Math.Abs(s) > len) { extra = s - Math.Sign(s) * len; s = Math.Sign(s) * len; }
            double phi = s / r;
            var at = s0 + u * (r * Math.Sin(phi)) + w * (r * (1 - Math.Cos(phi)));
            var inward = u * -Math.Sin(phi) + w * Math.Cos(phi);
            var tangent = u * Math.Cos(phi) + w * Math.Sin(phi);
            return at + tangent * extra + inward * h + e;
        }
    }

    /// <summary>Rotation about the axis growing linearly from 0 at its start to the angle at its end (clamped unless infinite).</summary>
    public partial class TwistSpaceMorph
    {
        public Line TwistAxis { get; set; }
        public double TwistAngleRadians { get; set; }
        public bool InfiniteTwist { get; set; }

        public override Point3d MorphPoint(Point3d p)
        {
            var u = TwistAxis.Direction; double len = u.Length;
            if (!u.Unitize()) return p;
            var d = p - TwistAxis.From;
            double t = d * u / len;
            if (!InfiniteTwist) t = Math.Clamp(t, 0, 1);
            return TwistAxis.From + Rot(d, u, TwistAngleRadians * t);
        }
    }

    /// <summary>The distance from the axis scales by r(t)/r(start), r going linearly from the start radius to the end radius.</summary>
    public partial class TaperSpaceMorph
    {
        readonly Point3d a; readonly Vector3d u, x; readonly double len, r0, r1; readonly bool flat, infinite;
        public TaperSpaceMorph(Point3d start, Point3d end, double startRadius, double endRadius, bool bFlat, bool infiniteTaper)
        {
            a = start; u = end - start; len = u.Length; u.Unitize(); x = Perp(u);
            r0 = startRadius; r1 = endRadius; flat = bFlat; infinite = infiniteTaper;
        }

        public override Point3d MorphPoint(Point3d p)
        {
            double rs = Math.Abs(r0) > 1e-12 ? r0 : r1;
            if (len <= 0 || Math.Abs(rs) <= 1e-12) return p;
            var d = p - a; double s = d * u, t = s / len;
            if (!infinite) t = Math.Clamp(t, 0, 1);
            double k = (r0 + (r1 - r0) * t) / rs;
            var radial = d - u * s;
            radial = flat ? radial + x * ((k - 1) * (radial * x)) : radial * k;
            return a + u * s + radial;
        }
    }

    /// <summary>The axis segment is stretched to the new length; points past its end shift with it.</summary>
    public partial class StretchSpaceMorph
    {
        readonly Point3d a; readonly Vector3d u; readonly double len, length;
        public StretchSpaceMorph(Point3d start, Point3d end, double length)
        {
            a = start; u = end - start; len = u.Length; u.Unitize(); this.length = length;
        }

        public override Point3d MorphPoint(Point3d p)
        {
            if (len <= 0) return p;
            double s = (p - a) * u;
            if (s <= 0) return p;
            double ns = s <= len ? s * length / len : s + length - len;
            return p + u * (ns - s);
        }
    }

    /// <summary>A point near curve0 goes to the point at the same (or, stretching, proportional) length along curve1,
    /// its offset turned by the rotation that takes curve0's tangent to curve1's.</summary>
    public partial class FlowSpaceMorph
    {
        readonly Point3d[] p0, p1; readonly double[] l0, l1; readonly bool keep;
        public FlowSpaceMorph(Curve curve0, Curve curve1, bool preventStretching)
        {
            (p0, l0) = Sample(curve0); (p1, l1) = Sample(curve1); keep = preventStretching;
        }

        static (Point3d[], double[]) Sample(Curve c)
        {
            const int n = 256;
            var d = c.Domain;
            var p = Enumerable.Range(0, n + 1).Select(i => c.PointAt(d.T0 + (d.T1 - d.T0) * i / n)).ToArray();
            var l = new double[p.Length];
            for (int i = 1; i < p.Length; i++) l[i] = l[i - 1] + p[i].DistanceTo(p[i - 1]);
            return (p, l);
        }

        static (Point3d at, Vector3d tan) At(Point3d[] p, double[] l, double s)
        {
            int i = 1;
            while (i < p.Length - 1 && l[i] < s) i++;
            var tan = p[i] - p[i - 1]; double seg = tan.Length;
            tan.Unitize();
            return (p[i - 1] + tan * (s - l[i - 1]), tan);
        }

        public override Point3d MorphPoint(Point3d q)
        {
            double best = double.MaxValue, s0 = 0;
            for (int i = 1; i < p0.Length; i++)
            {
                var seg = p0[i] - p0[i - 1]; double sl = seg.Length;
                double f = sl > 0 ? Math.Clamp((q - p0[i - 1]) * seg / (sl * sl), 0, 1) : 0;
                double dist = q.DistanceTo(p0[i - 1] + seg * f);
                if (dist < best) { best = dist; s0 = l0[i - 1] + sl * f; }
            }
            double L0 = l0[^1], L1 = l1[^1];
            if (L0 <= 0 || L1 <= 0) return q;
            double s1 = keep ? Math.Min(s0, L1) : s0 * L1 / L0;
            var (c0, t0) = At(p0, l0, s0);
            var (c1, t1) = At(p1, l1, s1);
            var axis = Vector3d.CrossProduct(t0, t1);
            double ang = Math.Atan2(axis.Length, t0 * t1);
            if (!axis.Unitize()) axis = Perp(t0);
            return c1 + Rot(q - c0, axis, ang);
        }
    }
}
