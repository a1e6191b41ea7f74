/*
 * Runs a fixed battery of geometry checks and returns a pass/fail tally with per-check records.
 * Each check builds small known shapes (circles, rectangles, axis-aligned boxes as Brep and Mesh,
 * a tilted plane) whose expected answers follow from their coordinates. Run feeds these shapes to
 * the 2D predicates, overlap and clustering helpers, inscribed-rectangle search, MentalMap, the 3D
 * solid predicates, frame transforms and sphere fitting and packing. Every outcome passes through
 * the local check function, which updates the shared counters. Several fixtures (circle, solid,
 * sA, sB, conn, connPen, mbox) are reused by later checks, so their coordinates must stay
 * consistent with every expectation that uses them.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Veldetix.Perception;

namespace Veldetix.Spatial;

public static class SpatialSelfTest
{
    /// <summary>
    /// A false check is only counted and recorded, and the checks after it still run. The order of
    /// the results list matches the order of the calls.
    /// </summary>
    public static Dictionary<string, object?> Run()
    {
        var results = new List<object?>();
        int passed = 0, failed = 0;
        // Pass or fail depends only on ok. got and want are stored as strings or null for the
        // report, which is why some checks pass true and true as placeholders.
        void check(string name, bool ok, object? got, object? want)
        {
            if (ok) passed++; else failed++;
            results.Add(new Dictionary<string, object?> { ["test"] = name, ["pass"] = ok, ["got"] = got?.ToString(), ["want"] = want?.ToString() });
        }

        // A radius-5 circle at the origin: (0,0) is inside, (10,0) is outside and (5,0) lies
        // exactly on the curve.
        var circle = new Circle(Point3d.Origin, 5.0).ToNurbsCurve();
        check("L1.1 point_in (0,0)", Predicates.PointInClosedCurve(circle, new Point3d(0, 0, 0), 1e-6), true, true);
        check("L1.2 point_out (10,0)", !Predicates.PointInClosedCurve(circle, new Point3d(10, 0, 0), 1e-6), true, true);
        check("L1.3 point_on (5,0)", Predicates.PointOnCurve(circle, new Point3d(5, 0, 0), 1e-6), true, true);

        // A segment from x=0 to x=10 crosses the radius-3 circle centred at (5,0) at x=2 and x=8,
        // so two hits are expected. A null result counts as a failure.
        var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
        var c2 = new Circle(new Point3d(5, 0, 0), 3.0).ToNurbsCurve();
        var ix = Predicates.Intersect(line, c2, 1e-6);
        check("L1.4 line-circle 2 pts", ix != null && ix.Count == 2, ix?.Count, 2);

        // Unit circles with centres 5 apart leave a gap of 5 - 1 - 1 = 3.
        var ca = new Circle(new Point3d(0, 0, 0), 1.0).ToNurbsCurve();
        var cb = new Circle(new Point3d(5, 0, 0), 1.0).ToNurbsCurve();
        double dist = Predicates.MinDistance(ca, cb);
        check("L1.5 min_distance==3", System.Math.Abs(dist - 3.0) < 1e-3, dist, 3.0);

        // Squares spanning 0..2 and 5..7 on both axes do not touch.
        var e1 = Rect(0, 0, 2, 2);
        var others = new[] { Rect(5, 5, 2, 2) };
        var (clear, _) = Overlaps.CheckEdges(e1, others, 1e-6);
        check("L1.6 disjoint clear", clear, clear, true);

        // Squares spanning 0..4 and 2..6 share the region 2..4 on both axes.
        var e2 = Rect(0, 0, 4, 4);
        var (clear2, _) = Overlaps.CheckEdges(e2, new[] { Rect(2, 2, 4, 4) }, 1e-6);
        check("L1.7 overlapping not clear", !clear2, clear2, false);

        // The boxes span x 0..2, 3..5 and 10..12, giving gaps of 1 and 5. Only the first gap fits
        // under 1.5, so the single pair is expected to be (0,1).
        var bboxes = new[] { Rect(0, 0, 2, 2), Rect(3, 0, 2, 2), Rect(10, 0, 2, 2) };
        var adj = Clustering.AdjacencyPairs(bboxes, 1.5);
        check("L1.8 adjacency 1 pair (0,1)", adj.Count == 1 && adj[0].Item1 == 0 && adj[0].Item2 == 1, adj.Count, 1);

        // Two pairs of points 1 apart, with the pairs 19 apart, should form two groups at distance
        // 2.
        var pts = new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(20, 0, 0), new Point3d(21, 0, 0) };
        var groups = Clustering.ByProximity(pts, 2);
        check("L1.9 cluster ==2", groups.Count == 2, groups.Count, 2);

        // The 10x10 square has area 100. With zero in the last argument the found rectangle must
        // cover more than 80 of it.
        var cand = Rect(0, 0, 10, 10);
        var ir = InscribedRect.Find(cand, System.Array.Empty<Curve>(), 50, 0.0, 0.0);
        check("L1.10 inscribed area>80", ir != null && ir.Area > 80, ir?.Area, ">80");
        // Setting the last argument to 1.0 must shrink the rectangle below 100 while keeping it
        // above 30.
        var ir2 = InscribedRect.Find(Rect(0, 0, 10, 10), System.Array.Empty<Curve>(), 50, 0.0, 1.0);
        check("L1.12 inscribed con clearance<100", ir2 != null && ir2.Area < 100 && ir2.Area > 30, ir2?.Area, "30..100");

        // A quarter arc of radius 5. With 10 as the argument at least 11 samples are expected, and
        // each must lie within 1e-3 of radius 5.
        var arc = new Arc(new Circle(Point3d.Origin, 5), new Interval(0, System.Math.PI / 2)).ToNurbsCurve();
        var disc = Predicates.Discretize(arc, 10);
        // all5 starts false when there are too few samples, and &= keeps it false.
        bool all5 = disc.Length >= 11;
        foreach (var p in disc) all5 &= System.Math.Abs(p.DistanceTo(Point3d.Origin) - 5.0) < 1e-3;
        check("L1.11 discretize on arc", all5, disc.Length, ">=11");

        // The two 2x2x2 boxes at 0..2 and 10..12 are far apart, so each query box can overlap at
        // most one of them.
        var map = new MentalMap();
        var id1 = System.Guid.NewGuid(); var id2 = System.Guid.NewGuid();
        map.Insert(id1, new BoundingBox(new Point3d(0, 0, 0), new Point3d(2, 2, 2)), "Box", "Default", OriginTag.Baseline);
        map.Insert(id2, new BoundingBox(new Point3d(10, 10, 10), new Point3d(12, 12, 12)), "Box", "Default", OriginTag.Baseline);
        // The query box 1..3 overlaps only the first box. The box 4..6 that follows lies in the
        // empty space between them.
        var hits3d = map.Query(new BoundingBox(new Point3d(1, 1, 1), new Point3d(3, 3, 3)));
        check("L1.13 map query 3D hit", hits3d.Count == 1 && hits3d[0] == id1, hits3d.Count, 1);
        var miss = map.Query(new BoundingBox(new Point3d(4, 4, 4), new Point3d(6, 6, 6)));
        check("L1.14 map query 3D miss", miss.Count == 0, miss.Count, 0);
        // The bool returned by TryGet is ignored. The check guards e1rec against null instead and
        // verifies that the stored box keeps its Max.Z of 2.
        map.TryGet(id1, out var e1rec);
        check("L1.15 map bbox esposta", e1rec != null && System.Math.Abs(e1rec.Bbox.Max.Z - 2.0) < 1e-9, e1rec?.Bbox.Max.Z, 2);

        // ---- chiusura solido/campo/collision/misura/indici/tolleranza ----
        var solid = new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10), new Interval(0, 10)).ToBrep();
        // The 10-unit cube built here serves as the target solid for most of the 3D checks below.
        check("L1.16 solido chiuso", solid != null && solid.IsSolid, solid?.IsSolid, true);
        check("L1.17 point_in centro", Predicates3D.PointInSolid(solid!, new Point3d(5, 5, 5), 1e-6), true, true);
        check("L1.18 point_out fuori", !Predicates3D.PointInSolid(solid!, new Point3d(15, 5, 5), 1e-6), true, true);
        // critico: un punto a 0.001 oltre la faccia X=10 deve risultare fuori con tolleranza 1e-6
        check("L1.19 point_out appena-fuori faccia", !Predicates3D.PointInSolid(solid!, new Point3d(10.001, 5, 5), 1e-6), true, true);
        // The centre (5,5,5) is 5 from every face, so the clearance must be 5.
        double cl = Predicates3D.ClearanceToSurface(solid!, new Point3d(5, 5, 5));
        check("L1.20 clearance centro==5", System.Math.Abs(cl - 5.0) < 1e-6, cl, 5.0);
        // The field must be negative inside, and its value is the negated clearance, -5.
        var (inside20, fv20) = Predicates3D.Field(solid!, new Point3d(5, 5, 5), 1e-6);
        check("L1.21 field segno negativo dentro", inside20 && fv20 < 0 && System.Math.Abs(fv20 + 5.0) < 1e-6, fv20, -5.0);

        // A box spanning 5..15 cuts through the cube's faces, so both the collision flag and the
        // second flag must be true.
        var overlap = new Box(Plane.WorldXY, new Interval(5, 15), new Interval(5, 15), new Interval(5, 15)).ToBrep();
        var (d20, p20, _) = Predicates3D.SolidsCollide(solid!, overlap, 1e-6);
        check("L1.22 collide sovrapposti", d20 && p20, d20, true);
        // A box at x 20..22 is 10 away from the cube and must not collide.
        var apart = new Box(Plane.WorldXY, new Interval(20, 22), new Interval(0, 2), new Interval(0, 2)).ToBrep();
        var (d21, _, _) = Predicates3D.SolidsCollide(solid!, apart, 1e-6);
        check("L1.23 no-collide disgiunti", !d21, d21, false);
        // contenimento solido-B-dentro-A-senza-incroci = COLLISIONE
        var inside = new Box(Plane.WorldXY, new Interval(4, 6), new Interval(4, 6), new Interval(4, 6)).ToBrep();
        // The box 4..6 sits entirely inside the cube and no surfaces cross. A collision must still
        // be reported while the second flag stays false.
        var (d22, p22, _) = Predicates3D.SolidsCollide(solid!, inside, 1e-6);
        check("L1.24 collide contenimento (no incroci)", d22 && !p22, d22, true);

        // Boxes at x 0..2 and 5..7 with matching y and z ranges leave a 3-unit gap along x. sA and
        // sB are reused for the edge-gap and mixed-distance checks.
        var sA = new Box(Plane.WorldXY, new Interval(0, 2), new Interval(0, 2), new Interval(0, 2)).ToBrep();
        var sB = new Box(Plane.WorldXY, new Interval(5, 7), new Interval(0, 2), new Interval(0, 2)).ToBrep();
        double dsep = Predicates3D.MinDistanceSolid(sA!, sB!, 6).Item1;
        check("L1.25 min_distance gap==3", System.Math.Abs(dsep - 3.0) < 1e-3, dsep, 3.0);

        // piano inclinato passato esplicitamente alle predicate
        var tiltedPlane = new Plane(new Point3d(1, 2, 3), new Vector3d(0, 1, 1));
        // The plane has origin (1,2,3) and normal (0,1,1). Local (1,1) is √2 from the centre,
        // which is inside radius 5, while (6,0) is 6 away, which is outside.
        var tilted = new Circle(tiltedPlane, 5.0).ToNurbsCurve();
        check("L1.26 point_in su piano inclinato (dentro)",
            Predicates.PointInClosedCurve(tilted, tiltedPlane.PointAt(1, 1), tiltedPlane, 1e-6), true, true);
        check("L1.27 point_in su piano inclinato (fuori)",
            !Predicates.PointInClosedCurve(tilted, tiltedPlane.PointAt(6, 0), tiltedPlane, 1e-6), true, true);
        // overload esplicito su WorldXY == overload default (stessi test 2D di prima)
        bool ov = true;
        // With odd coordinates from -7 to 7, x²+y² is always even, so no grid point lands exactly
        // on the radius-25 boundary. The && ov in both loop conditions stops the scan at the first
        // mismatch.
        for (int x = -7; x <= 7 && ov; x += 2) for (int y = -7; y <= 7 && ov; y += 2)
        {
            var pp = new Point3d(x, y, 0);
            ov &= Predicates.PointInClosedCurve(circle, pp, 1e-6) ==
                  Predicates.PointInClosedCurve(circle, pp, Plane.WorldXY, 1e-6);
        }
        check("L1.28 overload default == storico", ov, ov, true);
        // trasformazioni di frame: invertibilita'
        var worldPt = tiltedPlane.PointAt(2, 3);
        // Point3d is a struct, so local is a copy and Transform leaves worldPt untouched for the
        // round-trip comparison. PointAt(2,3) must map to local (2,3,0).
        var local = worldPt; local.Transform(FrameTransforms.WorldToPlane(tiltedPlane));
        bool inv = System.Math.Abs(local.X - 2) < 1e-9 && System.Math.Abs(local.Y - 3) < 1e-9 && System.Math.Abs(local.Z) < 1e-9;
        var back = local; back.Transform(FrameTransforms.PlaneToWorld(tiltedPlane));
        check("L1.29 frame transform roundtrip", inv && back.DistanceTo(worldPt) < 1e-9, $"{local.X:F3},{local.Y:F3},{local.Z:F3}", "2,3,0");
        // ToLocal projects p minus the origin onto the plane's orthonormal axes, which gives the
        // same (2,3,0) as the transform.
        var (lu, lv, ld) = new PlaneFrame(tiltedPlane).ToLocal(worldPt);
        check("L1.30 ToLocal (u,v,depth)", System.Math.Abs(lu - 2) < 1e-9 && System.Math.Abs(lv - 3) < 1e-9 && System.Math.Abs(ld) < 1e-9, $"{lu:F3},{lv:F3},{ld:F3}", "2,3,0");

        // fit sfera: inscritta nel cubetto 10x10x10 -> centro (5,5,5), raggio 5; con esclusione -> raggio minore e fuori dalla sfera proibita
        var fit0 = Predicates3D.LargestInscribedSphere(solid!, null, null, 0.0, 9, 4);
        // Item1 is the centre and Item2 the radius. The cube fits a sphere of radius 5 at (5,5,5),
        // with slack of 2e-2 on the radius and 0.05 on the centre.
        check("L1.31 fit box r==5", System.Math.Abs(fit0.Item2 - 5.0) < 2e-2 && fit0.Item1.DistanceTo(new Point3d(5, 5, 5)) < 0.05,
            fit0.Item2, 5.0);
        // A forbidden sphere of radius 3 at the cube centre pushes the fitted sphere away, so its
        // radius must fall below 4.5.
        var fit1 = Predicates3D.LargestInscribedSphere(solid!, (IReadOnlyList<Brep>?)null, new List<(Point3d, double)> { (new Point3d(5, 5, 5), 3.0) }, 0.0, 9, 4);
        check("L1.32 fit con esclusione-sfera r<5", fit1.Item2 > 0 && fit1.Item2 < 4.5, fit1.Item2, "0..4.5");
        var packed = Predicates3D.PackSpheres(solid!, (IReadOnlyList<Brep>?)null, 2, 0.0, 0.05, 9, 4);
        // This requires exactly two spheres, listed in descending order of radius, whose centre
        // distance is at least the sum of their radii minus a 2e-2 slack.
        bool disjoint = packed.Count == 2 &&
            packed[0].Item2 >= packed[1].Item2 &&
            packed[0].Item1.DistanceTo(packed[1].Item1) >= packed[0].Item2 + packed[1].Item2 - 2e-2;
        check("L1.33 pack 2 sfere non-overlap", disjoint, packed.Count, 2);

        // coppie di spigoli tra solidi distanti: gap==3
        var edges = Predicates3D.EdgeGapPairs(sA!, sB!, 4);
        // When no pairs are found, -1 is reported as got.
        check("L1.34 edge gap==3", edges.Count > 0 && System.Math.Abs(edges[0].Item3 - 3.0) < 1e-3, edges.Count > 0 ? edges[0].Item3 : -1, 3.0);
        // toccano: attaccati (X=10 contro la scatola X<=10): touch, non penetrano
        var conn = new Box(Plane.WorldXY, new Interval(10, 14), new Interval(4, 6), new Interval(4, 6)).ToBrep();
        // conn spans x 10..14 and meets the cube's x=10 face, so it must count as touching without
        // penetrating within 1e-4.
        var (touch1, pen1, d1) = Predicates3D.TouchCheck(conn, solid!, 1e-4);
        check("L1.35 touch senza penetrare", touch1 && !pen1, $"touch={touch1} pen={pen1} d={d1:E1}", "touch=T pen=F");
        // penetrano: conn dentro la scatola di 2 unita'
        var connPen = new Box(Plane.WorldXY, new Interval(8, 14), new Interval(4, 6), new Interval(4, 6)).ToBrep();
        // connPen starts at x=8, reaching 2 units into the cube, so both flags must be true.
        var (touch2, pen2, _) = Predicates3D.TouchCheck(connPen, solid!, 1e-4);
        check("L1.36 penetrazione rilevata", touch2 && pen2, $"touch={touch2} pen={pen2}", "touch=T pen=T");

        // ---- mesh solids / MeshField ----
        var mbox = Mesh.CreateFromBox(
            new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 10)), 1, 1, 1);
        // A single-subdivision mesh box of the same 10-unit cube repeats the Brep in/out and
        // clearance expectations.
        check("L1.37 mesh in/out", mbox != null &&
            Predicates3D.PointInSolid(mbox!, new Point3d(5, 5, 5), 1e-6) &&
            !Predicates3D.PointInSolid(mbox!, new Point3d(15, 5, 5), 1e-6), true, true);
        double clM = Predicates3D.ClearanceToSurface(mbox!, new Point3d(5, 5, 5));
        check("L1.38 mesh clearance centro==5", System.Math.Abs(clM - 5.0) < 1e-6, clM, 5.0);
        // collision mesh-vs-mesh: sovrapposti, contenuto, disgiunti (stessi criteri del Brep)
        var mAapart = Mesh.CreateFromBox(
            new BoundingBox(new Point3d(8, 0, 0), new Point3d(18, 10, 10)), 1, 1, 1);
        // The box spanning x 8..18 overlaps mbox in x 8..10, so a collision, a crossing and a
        // positive third value are expected.
        var (dM1, pM1, nM1) = Predicates3D.SolidsCollide(mbox!, mAapart, 1e-6);
        check("L1.39 mesh collide overlap", dM1 && pM1 && nM1 > 0, $"{dM1}/{pM1}/{nM1}", "T/T/>0");
        var mInside = Mesh.CreateFromBox(
            new BoundingBox(new Point3d(4, 4, 4), new Point3d(6, 6, 6)), 1, 1, 1);
        var (dM2, pM2, _) = Predicates3D.SolidsCollide(mbox!, mInside, 1e-6);
        check("L1.40 mesh collide contenimento (no incroci)", dM2 && !pM2, $"{dM2}/{pM2}", "T/F");
        var mFar = Mesh.CreateFromBox(
            new BoundingBox(new Point3d(30, 0, 0), new Point3d(32, 2, 2)), 1, 1, 1);
        var (dM3, _, _) = Predicates3D.SolidsCollide(mbox!, mFar, 1e-6);
        check("L1.41 mesh collide disgiunti", !dM3, dM3, false);
        // distanza a 3, incluso MISTO (Brep + Mesh)
        var mA = Mesh.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(2, 2, 2)), 1, 1, 1);
        var mB = Mesh.CreateFromBox(new BoundingBox(new Point3d(5, 0, 0), new Point3d(7, 2, 2)), 1, 1, 1);
        double dmm = Predicates3D.MinDistance(new MeshField(mA!), new MeshField(mB!), 6).Item1;
        check("L1.42 mesh min_distance gap==3", System.Math.Abs(dmm - 3.0) < 1e-3, dmm, 3.0);
        double dmix = Predicates3D.MinDistance(new BrepField(sA!), new MeshField(mB!), 6).Item1;
        check("L1.43 MISTO brep-mesh min_distance==3", System.Math.Abs(dmix - 3.0) < 1e-3, dmix, 3.0);
        // GUARDIA (critico): mesh SENZA chiusura -> IsClosedSolid=false
        var mOpen = new Mesh();
        mOpen.Vertices.Add(0f, 0f, 0f); mOpen.Vertices.Add(10f, 0f, 0f);
        mOpen.Vertices.Add(10f, 10f, 0f); mOpen.Vertices.Add(0f, 10f, 0f);
        mOpen.Faces.AddFace(0, 1, 2, 3);
        mOpen.Normals.ComputeNormals();
        check("L1.44 mesh aperta IsClosed=false (guard)",
            !mOpen.IsClosed && !new MeshField(mOpen).IsClosedSolid, mOpen.IsClosed, false);
        // seed mesh: budget, forma, DETERMINISMO bit-exact tra due run
        var sph = Mesh.CreateFromSphere(new Sphere(Point3d.Origin, 5), 224, 224);
        // Seeds is called twice on the same sphere mesh. The counts must match and lie in 9..76,
        // and the first and last points must agree within 1e-12.
        var s1 = new List<Point3d>(Predicates3D.Seeds(sph!)); var s2 = new List<Point3d>(Predicates3D.Seeds(sph!));
        bool seedsOk = s1.Count == s2.Count && s1.Count > 8 && s1.Count <= 76
                       && s1[0].DistanceTo(s2[0]) < 1e-12 && s1[^1].DistanceTo(s2[^1]) < 1e-12;
        check("L1.45 semi mesh budgeted+deterministici", seedsOk, s1.Count, "<=76, 2 run identici");
        // fit sfera target-mesh: cubetto 10x14x12 -> min extent 10 -> raggio 5
        var fit2 = Predicates3D.LargestInscribedSphere(new MeshField(
            Mesh.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 14, 12)), 1, 1, 1)!),
            (IReadOnlyList<SolidField>?)null, null, 0.0, 9, 4);
        check("L1.46 fit mesh-box r==5", System.Math.Abs(fit2.Item2 - 5.0) < 2e-2, fit2.Item2, 5.0);
        // fit sfera su mesh: centro OCCUPATO da un blocco Brep INTERNO escluso (MISTO Brep/Mesh)
        var innerBlock = new List<SolidField> { new BrepField(new Box(Plane.WorldXY,
            new Interval(4, 6), new Interval(4, 6), new Interval(4, 6)).ToBrep()) };
        // A Brep block at 4..6 occupies the centre of the mesh cube, so the fitted radius must
        // drop below 4.5.
        var fit3 = Predicates3D.LargestInscribedSphere(new MeshField(mbox!), innerBlock, null, 0.0, 9, 4);
        check("L1.47 fit mesh con esclusione-brep MISTA r<5",
            fit3.Item2 > 0 && fit3.Item2 < 4.5, fit3.Item2, "0..4.5");
        var packedM = Predicates3D.PackSpheres(new MeshField(mbox!), (IReadOnlyList<SolidField>?)null, 2, 0.0, 0.05, 9, 4);
        bool disjointM = packedM.Count == 2 &&
            packedM[0].Item2 >= packedM[1].Item2 &&
            packedM[0].Item1.DistanceTo(packedM[1].Item1) >= packedM[0].Item2 + packedM[1].Item2 - 2e-2;
        check("L1.48 pack 2 sfere in mesh non-overlap", disjointM, packedM.Count, 2);
        // touch MISTO: conn-Brep vs target-MESH; e penetrazione
        var (tM1, penM1, _) = Predicates3D.TouchCheck(new BrepField(conn), new MeshField(mbox!), 1e-4);
        check("L1.49 touch conn-brep vs target-MESH", tM1 && !penM1, $"touch={tM1} pen={penM1}", "touch=T pen=F");
        var (tM2, penM2, _) = Predicates3D.TouchCheck(new BrepField(connPen), new MeshField(mbox!), 1e-4);
        check("L1.50 penetrazione su target-MESH", tM2 && penM2, $"touch={tM2} pen={penM2}", "touch=T pen=T");

        // The keys passed, failed and results form the report shape that callers receive.
        return new Dictionary<string, object?> { ["passed"] = passed, ["failed"] = failed, ["results"] = results };
    }

    /// <summary>
    /// The first corner is repeated as the fifth point so the polyline closes. The rectangle lies
    /// at z=0 and spans w along x and h along y from (x,y).
    /// </summary>
    private static Curve Rect(double x, double y, double w, double h)
    {
        var pl = new Point3d[] {
            new Point3d(x, y, 0), new Point3d(x + w, y, 0), new Point3d(x + w, y + h, 0),
            new Point3d(x, y + h, 0), new Point3d(x, y, 0) };
        return new Polyline(pl).ToNurbsCurve();
    }
}
