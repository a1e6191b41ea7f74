/*
 * Wraps either a Brep or a Mesh behind one abstract solid so the internal Predicates3D overloads
 * (EffectiveRadius, LargestInscribedSphere, PackSpheres, TouchCheck, MinDistance) can run the same
 * code on both. TryOf picks the subclass from the runtime geometry type. Each subclass forwards
 * its members to the matching Rhino call or Predicates3D overload.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Veldetix.Spatial
{
    /// <summary>
    /// Rappresentativa di un solido per le query di Veldetix.Spatial: Brep oppure
    /// Mesh. La divergenza Brep/Mesh è confinata qui dentro.
    /// </summary>
    internal abstract class SolidField
    {
        public abstract bool IsClosedSolid { get; }
        /// <summary>
        /// The default tol applies only to calls made through a SolidField reference, because the
        /// overrides declare no defaults; strict=true leaves points lying on the boundary out.
        /// </summary>
        public abstract bool Inside(Point3d p, double tol = Predicates3D.DefaultTol, bool strict = false);
        /// <summary>
        /// The result is a point on the boundary; the mesh version throws InvalidOperationException
        /// when the mesh projection fails.
        /// </summary>
        public abstract Point3d Closest(Point3d p);
        public abstract IEnumerable<Point3d> Seeds();
        public abstract List<Point3d> SurfaceSamples();
        public abstract Point3d SurfacePoint();
        /// <summary>
        /// BBox per i bound di LargestInscribedSphere (AABB dell'intera geometria).
        /// </summary>
        public abstract BoundingBox BBox();

        /// <summary>
        /// Converte una Rhino.Geometry.GeometryBase in SolidField: Brep, Extrusion
        /// e Surface come b-rep, Mesh come mesh. null = nessuna rappresentativa.
        /// </summary>
        public static SolidField TryOf(GeometryBase g)
        {
            // Any other geometry type, or a null argument, matches no case and falls through to
            // return null, so callers must check the result.
            switch (g)
            {
                case Brep b:        return new BrepField(b);
                case Extrusion ext: return new BrepField(ext.ToBrep());
                case Surface s:     return new BrepField(s.ToBrep());
                case Mesh m:        return new MeshField(m);
            }
            return null;
        }
    }

    internal sealed class BrepField : SolidField
    {
        public readonly Brep B;
        public BrepField(Brep b) { B = b; }

        public override bool IsClosedSolid => B.IsSolid;
        public override bool Inside(Point3d p, double tol, bool strict) => B.IsPointInside(p, tol, strict);
        public override Point3d Closest(Point3d p) => B.ClosestPoint(p);
        public override IEnumerable<Point3d> Seeds() => Predicates3D.Seeds(B);
        /// <summary>
        /// With 3 cells per side, each face gives 3×3 = 9 samples, all projected back onto the
        /// b-rep.
        /// </summary>
        public override List<Point3d> SurfaceSamples() => Predicates3D.SurfaceSamples(B, 3);
        public override Point3d SurfacePoint() => Predicates3D.SurfacePoint(B);
        public override BoundingBox BBox() => B.GetBoundingBox(true);
    }

    internal sealed class MeshField : SolidField
    {
        public readonly Mesh M;
        public MeshField(Mesh m) { M = m; }

        public override bool IsClosedSolid => M.IsClosed;
        public override bool Inside(Point3d p, double tol, bool strict) => M.IsPointInside(p, tol, strict);
        /// <summary>
        /// Throws on an empty or degenerate mesh instead of returning Unset.
        /// </summary>
        public override Point3d Closest(Point3d p) => Predicates3D.ClosestOnMesh(M, p);
        public override IEnumerable<Point3d> Seeds() => Predicates3D.Seeds(M);
        public override List<Point3d> SurfaceSamples() => Predicates3D.SurfaceSamples(M);
        public override Point3d SurfacePoint() => Predicates3D.SurfacePoint(M);
        public override BoundingBox BBox() => M.GetBoundingBox(true);
    }
}
