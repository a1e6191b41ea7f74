using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Veldetix.Spatial
{
    /// <summary>
    /// Predicati geometrici stateless su solidi, indipendenti dal documento.
    /// Wrap degli overload Rhino di contenimento (IsPointInside), distanza
    /// (ClosestPoint) e collisione (Intersection). Ogni query
    /// ritorna dati plain (tuple/valori). Nessuno stato mutabile esposto.
    /// </summary>
    public static class Predicates3D
    {
        /// <summary>Tolleranza di default.</summary>
        public const double DefaultTol = 1e-6;

        /// <summary>
        /// Tetto seeds per Seeds(Mesh): 8 angoli del BBox più i vertici
        /// campionati a passo costante.
        /// </summary>
        internal const int MeshSeedBudget = 64;

        /// <summary>Tetto facce campionate da SurfaceSamples(Mesh).</summary>
        internal const int MeshSampleBudget = 200;

        /// <summary>True se p sta dentro il solido (strict=false include il bordo).</summary>
        public static bool PointInSolid(Brep solid, Point3d p, double tol = DefaultTol)
            => solid.IsPointInside(p, tol, false);

        /// <summary>Distanza minima dal punto alla frontiera del b-rep (ClosestPoint).</summary>
        public static double ClearanceToSurface(Brep b, Point3d p)
            => p.DistanceTo(b.ClosestPoint(p));

        /// <summary>Campo unificato: distanza con segno (+ esterno, − dentro).</summary>
        public static (bool inside, double signed) Field(Brep solid, Point3d p, double tol = DefaultTol)
        {
            double d = ClearanceToSurface(solid, p);
            bool inside = PointInSolid(solid, p, tol);
            // inside uses the non-strict test, so a point within tol of the boundary gets a
            // negative sign with a near-zero distance.
            return (inside, inside ? -d : d);
        }

        /// <summary>
        /// True se i due solidi si compenetrano (boundingbox prefiltro O(1),
        /// Intersection.BrepBrep per contatto reale edge/face).
        /// Ritorna anche il numero di curve di intersezione (0 per containment puro).
        /// </summary>
        public static (bool collide, bool surfaceCross, int crossings) SolidsCollide(Brep a, Brep b, double tol)
        {
            BoundingBox bboxA = a.GetBoundingBox(true);
            BoundingBox bboxB = b.GetBoundingBox(true);
            // Boxes are inflated by tol, so boxes that only touch still reach the exact test.
            bool bboxOverlap =
                bboxA.Min.X <= bboxB.Max.X + tol && bboxB.Min.X <= bboxA.Max.X + tol &&
                bboxA.Min.Y <= bboxB.Max.Y + tol && bboxB.Min.Y <= bboxA.Max.Y + tol &&
                bboxA.Min.Z <= bboxB.Max.Z + tol && bboxB.Min.Z <= bboxA.Max.Z + tol;
            if (!bboxOverlap)
                return (false, false, 0);

            Intersection.BrepBrep(a, b, tol, out Curve[] crvs, out Point3d[] pts);
            int nCurves = crvs != null ? crvs.Length : 0;
            // Isolated intersection points set surfaceCross, while crossings counts only curves,
            // so it can still be 0.
            bool surfaceCross = nCurves > 0 || (pts != null && pts.Length > 0);
            if (surfaceCross)
                return (true, true, nCurves);

            // Containment puro: bbox overlap senza intersezione di frontiere.
            // Si verifica (strict) se un punto di frontiera di ciascun solido
            // sta dentro l'altro.
            bool bInA = b.IsPointInside(SurfacePoint(a), tol, true);
            // These are strict tests, so a point lying on the other boundary is not containment.
            // Both directions are checked because either solid may enclose the other.
            bool aInB = a.IsPointInside(SurfacePoint(b), tol, true);
            return (bInA || aInB, false, 0);
        }

        /// <summary>
        /// Coppia (punto su a, punto su b) alla minima distanza tra frontiere.
        /// Multistart deterministico: per ogni seed di a, iterazioni alternate sui
        /// ClosestPoint reciproci (a.ClosestPoint(b.ClosestPoint(x))) per un numero
        /// fisso di passi, poi il risultato con distanza minima.
        /// </summary>
        public static (double min, Point3d pa, Point3d pb) MinDistanceSolid(Brep a, Brep b, int iterations = 6)
        {
            double mindist = double.MaxValue;
            Point3d pa = Point3d.Unset, pb = Point3d.Unset;

            // Alternating projections only reach a local minimum, and trying every seed of a
            // reduces that risk. With no seeds the result is (MaxValue, Unset, Unset).
            foreach (Point3d seed in Seeds(a))
            {
                Point3d ca = seed;
                Point3d cb = b.ClosestPoint(ca);
                for (int it = 0; it < iterations; it++)
                {
                    ca = a.ClosestPoint(cb);
                    cb = b.ClosestPoint(ca);
                }

                double d = ca.DistanceTo(cb);
                // Strict < keeps the earliest seed on ties, so results repeat.
                if (d < mindist)
                {
                    mindist = d;
                    pa = ca;
                    pb = cb;
                }
            }
            return (mindist, pa, pb);
        }

        /// <summary>Seeds deterministici su un b-rep: vertici + midpoint spigoli + centri facce.</summary>
        public static IEnumerable<Point3d> Seeds(Brep b)
        {
            foreach (BrepVertex v in b.Vertices)
                yield return v.Location;
            foreach (BrepEdge e in b.Edges)
                yield return e.PointAt(e.Domain.Mid);
            foreach (BrepFace f in b.Faces)
                yield return f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid);
        }

        /// <summary>Un punto stabile sulla frontiera del b-rep (centro della prima faccia proiettato sulla frontiera).</summary>
        public static Point3d SurfacePoint(Brep b)
        {
            // This requires at least one face. PointAt ignores trims, so the centre is projected
            // back onto the b-rep.
            BrepFace f = b.Faces[0];
            Point3d c = f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid);
            return b.ClosestPoint(c);
        }

        /// <summary>
        /// Campionamento deterministico della FRONTIERA: un punto di superficie per
        /// cella di griglia perFaceSide² per faccia, proiettato sul b-rep.
        /// </summary>
        public static List<Point3d> SurfaceSamples(Brep b, int perFaceSide = 3)
        {
            var samples = new List<Point3d>();
            foreach (BrepFace face in b.Faces)
            {
                Interval udom = face.Domain(0), vdom = face.Domain(1);
                for (int i = 0; i < perFaceSide; i++)
                    for (int j = 0; j < perFaceSide; j++)
                    {
                        // Sampling uses cell centres: with perFaceSide 3 the normalised parameters
                        // are 1/6, 1/2 and 5/6. A perFaceSide of 0 or less yields no samples.
                        Point3d p = face.PointAt(udom.ParameterAt((i + 0.5) / perFaceSide),
                            vdom.ParameterAt((j + 0.5) / perFaceSide));
                        // Projection pulls points from trimmed-away regions back onto the b-rep.
                        samples.Add(b.ClosestPoint(p));
                    }
            }
            return samples;
        }

        /// <summary>
        /// Raggio geometrico effettivo: quanto spazio puoi riempire di materiale
        /// centrato in p senza uscire dal solido né invadere i solidi esclusi o
        /// altre sfere del pool, meno la clearance. p fuori dal solido, dentro
        /// un'esclusione o dentro una sfera → NaN (non stimabile).
        /// </summary>
        public static double EffectiveRadius(
            Brep solid, Point3d p,
            IReadOnlyList<Brep> brepExcl,
            IReadOnlyList<(Point3d center, double radius)> sphereExcl,
            double clearance, double tol = DefaultTol)
        {
            return EffectiveRadius(new BrepField(solid), p, WrapAll(brepExcl), sphereExcl, clearance, tol);
        }

        internal static double EffectiveRadius(
            SolidField solid, Point3d p,
            IReadOnlyList<SolidField> excl,
            IReadOnlyList<(Point3d center, double radius)> sphereExcl,
            double clearance, double tol = DefaultTol)
        {
            // These are non-strict tests: a point on the solid boundary is accepted with a radius
            // near 0, while one on an exclusion boundary is rejected.
            if (!solid.Inside(p, tol, false))
                return double.NaN;

            double d = p.DistanceTo(solid.Closest(p));
            if (excl != null)
                foreach (SolidField c in excl)
                {
                    if (c.Inside(p, tol, false))
                        return double.NaN;
                    d = Math.Min(d, p.DistanceTo(c.Closest(p)));
                }
            if (sphereExcl != null)
                foreach (var s in sphereExcl)
                {
                    // gap is the distance to the sphere's surface, and 0 or less means p is on or
                    // inside that sphere.
                    double gap = p.DistanceTo(s.center) - s.radius;
                    if (gap <= 0.0)
                        return double.NaN;
                    d = Math.Min(d, gap);
                }
            // The result can be negative when free space is below clearance. Example: boundary 2
            // away, sphere gap 4, clearance 0.5 gives 1.5.
            return d - clearance;
        }

        private static IReadOnlyList<SolidField> WrapAll(IReadOnlyList<Brep> l)
        {
            if (l == null) return null;
            var r = new List<SolidField>(l.Count);
            foreach (Brep b in l) r.Add(new BrepField(b));
            return r;
        }

        /// <summary>
        /// Massima sfera inscritta vincolata: cerca il punto dentro il solido
        /// che massimizza EffectiveRadius (griglia grossolana di seeds + refine
        /// sequenziale deterministico: step a dimezzamento sui 6 sensi
        /// ±x/y/z). Ritorna (Unset, 0) se non c'è nessuna posizione utile.
        /// </summary>
        public static (Point3d center, double radius) LargestInscribedSphere(
            Brep solid,
            IReadOnlyList<Brep> brepExcl = null,
            IReadOnlyList<(Point3d center, double radius)> sphereExcl = null,
            double clearance = 0.0,
            int grid = 9,
            int starts = 4)
        {
            return LargestInscribedSphere(new BrepField(solid), WrapAll(brepExcl), sphereExcl, clearance, grid, starts);
        }

        internal static (Point3d center, double radius) LargestInscribedSphere(
            SolidField solid,
            IReadOnlyList<SolidField> excl = null,
            IReadOnlyList<(Point3d center, double radius)> sphereExcl = null,
            double clearance = 0.0,
            int grid = 9,
            int starts = 4)
        {
            var bb = solid.BBox();
            var seeds = new List<(Point3d p, double r)>();
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                    for (int k = 0; k < grid; k++)
                    {
                        var p = new Point3d(
                            bb.Min.X + (i + 0.5) * (bb.Max.X - bb.Min.X) / grid,
                            bb.Min.Y + (j + 0.5) * (bb.Max.Y - bb.Min.Y) / grid,
                            bb.Min.Z + (k + 0.5) * (bb.Max.Z - bb.Min.Z) / grid);
                        // There are grid³ evaluations, so the default 9 gives 729 cell-centre
                        // samples. Only positive radii become seeds.
                        double r = EffectiveRadius(solid, p, excl, sphereExcl, clearance);
                        if (!double.IsNaN(r) && r > 0.0)
                            seeds.Add((p, r));
                    }
            if (seeds.Count == 0)
                return (Point3d.Unset, 0.0);
            // Sorting by descending radius makes the first `starts` seeds the ones refined below.
            seeds.Sort((x, y) => y.Item2.CompareTo(x.Item2));

            Point3d best = seeds[0].p;
            double bestR = seeds[0].r;
            // The initial step is one grid cell along the longest box side.
            double step0 = Math.Max(bb.Max.X - bb.Min.X, Math.Max(bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z)) / grid;
            var dirs = new Vector3d[]
            {
                new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0),
                new Vector3d(0, 1, 0), new Vector3d(0, -1, 0),
                new Vector3d(0, 0, 1), new Vector3d(0, 0, -1)
            };
            for (int s = 0; s < Math.Min(starts, seeds.Count); s++)
            {
                Point3d c = seeds[s].p;
                double cr = seeds[s].r;
                double step = step0;
                // The step halves after a pass with no gain. The loop ends after 32 passes or once
                // step falls to 1e-4 model units; a step0 of 1 drops below that after 14 halvings.
                for (int it = 0; it < 32 && step > 1e-4; it++)
                {
                    bool improved = false;
                    // Each move is accepted at once, so later directions start from the updated
                    // centre. The fixed order of dirs keeps the result deterministic.
                    foreach (var d in dirs)
                    {
                        Point3d cand = c + d * step;
                        double cr2 = EffectiveRadius(solid, cand, excl, sphereExcl, clearance);
                        if (!double.IsNaN(cr2) && cr2 > cr)
                        {
                            c = cand;
                            cr = cr2;
                            improved = true;
                        }
                    }
                    if (!improved)
                        step *= 0.5;
                }
                // The result is never smaller than the best grid seed.
                if (cr > bestR)
                {
                    best = c;
                    bestR = cr;
                }
            }
            return (best, bestR);
        }

        /// <summary>
        /// Piazza sfere greedy nel solido, ognuna la massima sfera inscritta
        /// vincolata, fino a maxCount o raggio &lt; minRadius.
        /// Ogni sfera piazzata viene aggiunta al pool di esclusione per la successiva.
        /// </summary>
        public static List<(Point3d Center, double Radius)> PackSpheres(
            Brep solid,
            IReadOnlyList<Brep> brepExcl,
            int maxCount,
            double clearance = 0.0,
            double minRadius = 0.05,
            int grid = 9,
            int starts = 4)
        {
            return PackSpheres(new BrepField(solid), WrapAll(brepExcl), maxCount, clearance, minRadius, grid, starts);
        }

        internal static List<(Point3d Center, double Radius)> PackSpheres(
            SolidField solid,
            IReadOnlyList<SolidField> excl,
            int maxCount,
            double clearance = 0.0,
            double minRadius = 0.05,
            int grid = 9,
            int starts = 4)
        {
            var result = new List<(Point3d center, double radius)>();
            // A maxCount of 0 or less returns an empty list. Each iteration runs a full
            // inscribed-sphere search.
            for (int i = 0; i < maxCount; i++)
            {
                // Passing result as the sphere exclusion list makes each new sphere avoid all
                // earlier ones. Since the radius is the gap minus clearance, sphere surfaces end
                // at least clearance apart, and likewise from the solid boundary.
                var (c, r) = LargestInscribedSphere(solid, excl, result, clearance, grid, starts);
                // An empty search returns radius 0, which ends packing whenever minRadius is
                // positive.
                if (r < minRadius)
                    break;
                result.Add((c, r));
            }
            return result;
        }

        /// <summary>
        /// Coppie di SPIGOLI (indice su a, indice su b) più vicine tra i due b-rep,
        /// ordinate per distanza crescente e al massimo maxPairs; le coppie la cui
        /// distanza tra BBox supera la peggiore già trovata vengono scartate.
        /// </summary>
        public static List<(int EdgeA, int EdgeB, double Gap, Point3d PointA, Point3d PointB)> EdgeGapPairs(
            Brep a, Brep b, int maxPairs = 8)
        {
            var pairs = new List<(int, int, double, Point3d, Point3d)>();
            for (int i = 0; i < a.Edges.Count; i++)
            {
                BrepEdge ea = a.Edges[i];
                BoundingBox ba = ea.GetBoundingBox(true);
                for (int j = 0; j < b.Edges.Count; j++)
                {
                    BrepEdge eb = b.Edges[j];
                    BoundingBox bb = eb.GetBoundingBox(true);
                    double bg = 0.0;
                    // bg is the squared gap between the two edge boxes, a lower bound on the
                    // squared edge distance.
                    bg += Sq(Math.Max(0.0, Math.Max(ba.Min.X - bb.Max.X, bb.Min.X - ba.Max.X)));
                    bg += Sq(Math.Max(0.0, Math.Max(ba.Min.Y - bb.Max.Y, bb.Min.Y - ba.Max.Y)));
                    bg += Sq(Math.Max(0.0, Math.Max(ba.Min.Z - bb.Max.Z, bb.Min.Z - ba.Max.Z)));
                    // Once the list is full, a pair whose lower bound already exceeds the worst
                    // kept gap cannot enter it, so the costly ClosestPoints call is skipped.
                    if (pairs.Count >= maxPairs && bg > Sq(pairs[pairs.Count - 1].Item3))
                        continue;
                    if (!ea.ClosestPoints(eb, out Point3d pa, out Point3d pb))
                        continue;
                    double d = pa.DistanceTo(pb);
                    pairs.Add((i, j, d, pa, pb));
                    // Re-sorting on every insert keeps the worst kept pair last, where the extra
                    // entry is dropped to stay within maxPairs.
                    pairs.Sort((x, y) => x.Item3.CompareTo(y.Item3));
                    if (pairs.Count > maxPairs)
                        pairs.RemoveAt(pairs.Count - 1);
                }
            }
            return pairs;
        }

        private static double Sq(double x) => x * x;

        /// <summary>
        /// Controllo di contatto per un CONNETTORE, tre fatti distinti:
        ///   · touch:   distanza minima ≤ tol
        ///   · seeding: un campione di frontiera del connettore sta strettamente
        ///              dentro il target a distanza &gt; tol dalla sua frontiera
        ///   · mindist: distanza minima tra le frontiere (MinDistance)
        /// </summary>
        public static (bool touch, bool seeding, double mindist) TouchCheck(Brep connector, Brep target, double tol)
        {
            return TouchCheck(new BrepField(connector), new BrepField(target), tol);
        }

        internal static (bool touch, bool seeding, double mindist) TouchCheck(SolidField connector, SolidField target, double tol)
        {
            bool seeding = false;
            // Seeding needs a sample strictly inside the target and deeper than tol, so samples
            // merely touching the target boundary do not count.
            foreach (Point3d s in connector.SurfaceSamples())
                if (target.Inside(s, tol, true) && s.DistanceTo(target.Closest(s)) > tol)
                {
                    seeding = true;
                    break;
                }
            double mindist = MinDistance(connector, target).min;
            return (mindist <= tol, seeding, mindist);
        }

        // -------- Overload Mesh.
        /// <summary>True se p sta dentro il solido mesh (strict=false include la faccia).</summary>
        public static bool PointInSolid(Mesh solid, Point3d p, double tol = DefaultTol)
            => solid.IsPointInside(p, tol, false);

        /// <summary>Punto di faccia della mesh alla minima distanza (proiezione esatta).</summary>
        public static Point3d ClosestOnMesh(Mesh m, Point3d p)
        {
            // A maximum distance of 0 means no limit. A negative face index signals failure and
            // becomes an exception.
            if (m.ClosestPoint(p, out Point3d cp, 0.0) < 0)
                throw new InvalidOperationException("Mesh.ClosestPoint fallito (mesh vuota o degenere)");
            return cp;
        }

        /// <summary>Distanza minima dal punto alla frontiera della mesh.</summary>
        public static double ClearanceToSurface(Mesh m, Point3d p)
            => p.DistanceTo(ClosestOnMesh(m, p));

        /// <summary>Campo unificato mesh: distanza con segno (+ esterno, − dentro).</summary>
        public static (bool inside, double signed) Field(Mesh solid, Point3d p, double tol = DefaultTol)
        {
            double d = ClearanceToSurface(solid, p);
            bool inside = PointInSolid(solid, p, tol);
            return (inside, inside ? -d : d);
        }

        /// <summary>
        /// True se le due mesh si intersecano (prefiltro BoundingBox + intersezioni
        /// MeshMeshFast); senza intersezione controlla il containment reciproco via
        /// un punto di frontiera di ciascuna mesh (vedi SurfacePoint).
        /// </summary>
        public static (bool collide, bool surfaceCross, int crossings) SolidsCollide(Mesh a, Mesh b, double tol)
        {
            BoundingBox bboxA = a.GetBoundingBox(true);
            BoundingBox bboxB = b.GetBoundingBox(true);
            bool bboxOverlap =
                bboxA.Min.X <= bboxB.Max.X + tol && bboxB.Min.X <= bboxA.Max.X + tol &&
                bboxA.Min.Y <= bboxB.Max.Y + tol && bboxB.Min.Y <= bboxA.Max.Y + tol &&
                bboxA.Min.Z <= bboxB.Max.Z + tol && bboxB.Min.Z <= bboxA.Max.Z + tol;
            if (!bboxOverlap)
                return (false, false, 0);

            // Here crossings counts intersection line segments, not curves, so it is not
            // comparable with the b-rep overload.
            Line[] xed = Intersection.MeshMeshFast(a, b);
            int n = xed?.Length ?? 0;
            if (n > 0)
                return (true, true, n);

            bool bInA = b.IsPointInside(SurfacePoint(a), tol, true);
            bool aInB = a.IsPointInside(SurfacePoint(b), tol, true);
            return (bInA || aInB, false, 0);
        }

        /// <summary>Un punto stabile sulla frontiera della mesh (centro della prima faccia, proiettato sulla frontiera).</summary>
        public static Point3d SurfacePoint(Mesh m)
        {
            // This requires at least one face. A quad centroid may lie off a non-planar face,
            // hence the projection.
            MeshFace f = m.Faces[0];
            Point3f a = m.Vertices[f.A], b = m.Vertices[f.B], c = m.Vertices[f.C];
            Point3d centroid;
            if (f.IsQuad)
            {
                Point3f d = m.Vertices[f.D];
                centroid = new Point3d((a.X + b.X + c.X + d.X) / 4.0, (a.Y + b.Y + c.Y + d.Y) / 4.0, (a.Z + b.Z + c.Z + d.Z) / 4.0);
            }
            else
            {
                centroid = new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
            }
            return ClosestOnMesh(m, centroid);
        }

        /// <summary>Seeds su una mesh: 8 vertici del BBox proiettati + vertici mesh campionati (passo da MeshSeedBudget).</summary>
        public static IEnumerable<Point3d> Seeds(Mesh m)
        {
            BoundingBox bb = m.GetBoundingBox(true);
            for (int ci = 0; ci < 8; ci++)
            {
                var c = new Point3d((ci & 1) == 0 ? bb.Min.X : bb.Max.X,
                                    (ci & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                    (ci & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                // Box corners lie off the mesh and are projected onto it, while sampled vertices
                // already lie on it.
                yield return ClosestOnMesh(m, c);
            }
            int n = m.Vertices.Count;
            if (n == 0)
                yield break;
            // The step is the ceiling of n / 56, so at most 56 vertices join the 8 corners: 1000
            // vertices give step 18, 56 vertices and 64 seeds.
            int step = Math.Max(1, (n + MeshSeedBudget - 8 - 1) / Math.Max(1, MeshSeedBudget - 8));
            for (int vi = 0; vi < n; vi += step)
            {
                Point3f v = m.Vertices[vi];
                yield return new Point3d(v.X, v.Y, v.Z);
            }
        }

        /// <summary>Campionamento deterministico della frontiera mesh (baricentro per faccia, passo da MeshSampleBudget).</summary>
        public static List<Point3d> SurfaceSamples(Mesh m)
        {
            var samples = new List<Point3d>();
            int n = m.Faces.Count;
            if (n == 0)
                return samples;
            // The step is the ceiling of n / 200: 1000 faces give step 5 and 200 samples, while
            // 150 faces give step 1 and all 150.
            int step = Math.Max(1, (n + MeshSampleBudget - 1) / Math.Max(1, MeshSampleBudget));
            for (int fi = 0; fi < n; fi += step)
            {
                MeshFace f = m.Faces[fi];
                Point3f a = m.Vertices[f.A], b = m.Vertices[f.B], c = m.Vertices[f.C];
                Point3d centroid;
                if (f.IsQuad)
                {
                    Point3f d = m.Vertices[f.D];
                    centroid = new Point3d((a.X + b.X + c.X + d.X) / 4.0, (a.Y + b.Y + c.Y + d.Y) / 4.0, (a.Z + b.Z + c.Z + d.Z) / 4.0);
                }
                else
                {
                    centroid = new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
                }
                samples.Add(ClosestOnMesh(m, centroid));
            }
            return samples;
        }

        /// <summary>Coppia (su a, su b) alla minima distanza frontiere tra due SolidField, via ClosestPoint reciproci iterati.</summary>
        internal static (double min, Point3d pa, Point3d pb) MinDistance(SolidField a, SolidField b, int iterations = 6)
        {
            double mindist = double.MaxValue;
            Point3d pa = Point3d.Unset, pb = Point3d.Unset;

            // This is the same multistart as MinDistanceSolid, through the SolidField interface,
            // with the earliest seed kept on ties.
            foreach (Point3d seed in a.Seeds())
            {
                Point3d ca = seed;
                Point3d cb = b.Closest(ca);
                for (int it = 0; it < iterations; it++)
                {
                    ca = a.Closest(cb);
                    cb = b.Closest(ca);
                }

                double d = ca.DistanceTo(cb);
                if (d < mindist)
                {
                    mindist = d;
                    pa = ca;
                    pb = cb;
                }
            }
            return (mindist, pa, pb);
        }
    }
}
