/*
 * Registers DSL verbs that answer 3D spatial questions about Rhino geometry passed by handle or
 * id: inside tests, clearance, solid collision and minimum distance, sphere fitting and packing,
 * edge gaps and contact checks. A second group of verbs reads and writes the current work plane
 * and a registry of named planes kept in VeldetixContext. Each verb receives an argument
 * dictionary and returns a result dictionary whose counts are cast to double. The private helpers
 * turn arguments into Brep or SolidField and throw DslException ARG_INVALID when the shape is
 * unsupported or not closed. TouchGate, when enabled, refuses listed mutating operations on
 * entities whose recorded origin the touch policy does not allow.
 */
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Perception;
using Veldetix.Spatial;

namespace Veldetix.Dsl;

/// <summary>Vocabolario spaziale 3D (predicati dentro/fuori solidi, clearance, collisioni solidi,
/// distanza solidi), volumetrico e frame (piano di lavoro riferimento corrente).</summary>
internal static class Spatial3DVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("point_in_solid", (a, ctx) =>
        {
            // SolidFieldOf rejects open geometry, so a point is only ever classified against a
            // closed Brep or Mesh.
            var sf = SolidFieldOf(a, "id");
            // When "points" is present it wins over "point" and the result is a list of booleans
            // in input order plus its count; otherwise a single boolean is returned.
            if (a.ContainsKey("points"))
            {
                var inside = Args.VecList(a, "points").Select(p => (object)sf.Inside(P(p))).ToList();
                return new Dictionary<string, object> { ["inside"] = inside, ["count"] = (double)inside.Count };
            }
            var pt = Args.Vec(a, "point");
            return new Dictionary<string, object> { ["inside"] = sf.Inside(P(pt)) };
        });

        v.Register("clearance_to_surface", (a, ctx) =>
        {
            // AnyFieldOf skips the closure check, so open surfaces and meshes can still be
            // measured; only the sign needs a closed solid.
            var sf = AnyFieldOf(a, "id");
            var pt = P(Args.Vec(a, "point"));
            var closest = sf.Closest(pt);
            double dist = pt.DistanceTo(closest);
            var res = new Dictionary<string, object> { ["distance"] = dist, ["closest"] = new[] { closest.X, closest.Y, closest.Z } };
            // For a closed solid, a point 2 units inside gives distance 2 and signed_distance -2;
            // for open input the result carries no signed_distance key at all.
            if (sf.IsClosedSolid)
            {
                bool inside = sf.Inside(pt);
                res["signed_distance"] = inside ? -dist : dist;   // negativa se il punto e' dentro il solido
            }
            return res;
        });

        v.Register("solids_collide", (a, ctx) =>
        {
            var ga = Args.Geom(a, "id_a");
            var gb = Args.Geom(a, "id_b");
            // Comparing the two "is Mesh" flags rejects exactly the mixed pairs: two meshes or two
            // non-meshes pass through.
            if ((ga is Mesh) != (gb is Mesh))
                throw new DslException("ARG_INVALID", "coppia mista Brep-Mesh non supportata in solids_collide (nessuna API nativa di incrocio): " +
                    "converti esplicitamente con mesh_from_brep, oppure usa min_distance_solid + point_in_solid");
            (bool collide, bool crossing, int n) r;
            // Both meshes must be closed before the mesh overload runs, with the error naming the
            // offending argument key.
            if (ga is Mesh ma && gb is Mesh mb)
            {
                RequireClosedMesh(ma, "id_a");
                RequireClosedMesh(mb, "id_b");
                r = Predicates3D.SolidsCollide(ma, mb, GeoHelp.Tol);
            }
            else
            {
                // Neither argument is a Mesh here, so SolidOf converts each to Brep and requires
                // IsSolid.
                r = Predicates3D.SolidsCollide(SolidOf(a, "id_a"), SolidOf(a, "id_b"), GeoHelp.Tol);
            }
            return new Dictionary<string, object>
            {
                ["collide"] = r.collide, ["crossing"] = r.crossing, ["curve_count"] = (double)r.n,
            };
        });

        v.Register("min_distance_solid", (a, ctx) =>
        {
            var ga = Args.Geom(a, "id_a");
            var gb = Args.Geom(a, "id_b");
            // Neither side is a Mesh, so both are handled as Breps.
            if (!(ga is Mesh) && !(gb is Mesh))
            {
                // Brep-Brep: contatto vero => 0; altrimenti distanza minima tra i bordi.
                var ba = GeoHelp.AsBrep(ga);
                var bb = GeoHelp.AsBrep(gb);
                // The collision test runs only when both Breps are solid; open Breps skip it and
                // go straight to the edge-based minimum distance.
                if (ba.IsSolid && bb.IsSolid && Predicates3D.SolidsCollide(ba, bb, GeoHelp.Tol).collide)
                    return new Dictionary<string, object> { ["distance"] = 0.0, ["collide"] = true };
                var (d0, pa, pb) = Predicates3D.MinDistanceSolid(ba, bb);
                return new Dictionary<string, object>
                {
                    ["distance"] = d0, ["point_a"] = new[] { pa.X, pa.Y, pa.Z }, ["point_b"] = new[] { pb.X, pb.Y, pb.Z }, ["collide"] = false,
                };
            }
            // almeno una Mesh
            if (ga is Mesh ma && gb is Mesh mb && ma.IsClosed && mb.IsClosed
                && Predicates3D.SolidsCollide(ma, mb, GeoHelp.Tol).collide)
                return new Dictionary<string, object> { ["distance"] = 0.0, ["collide"] = true };
            // Reached with at least one Mesh: two closed colliding meshes already returned 0,
            // every other case, including mixed Brep-Mesh and open meshes, is measured between
            // fields with no closure requirement.
            var (d, pA, pB) = Predicates3D.MinDistance(FieldOf(ga, "id_a"), FieldOf(gb, "id_b"));
            return new Dictionary<string, object>
            {
                ["distance"] = d, ["point_a"] = new[] { pA.X, pA.Y, pA.Z }, ["point_b"] = new[] { pB.X, pB.Y, pB.Z }, ["collide"] = false,
            };
        });
    }

    /// <summary>Vocabolario volumetrico: sfera inscritta, packing di sfere, coppie di spigoli, contatto.
    /// I risultati sono solo dizionari, senza effetti collaterali.</summary>
    public static void RegisterVolumetric(DslVocabulary v)
    {
        v.Register("free_volume_fit", (a, ctx) =>
        {
            var solid = SolidFieldOf(a, "solid");
            var excl = ExcludeFields(a);
            double clearance = Args.NumOr(a, "clearance", 0.0);
            // The grid resolution is truncated by the int cast, so 9.7 becomes 9; the default is
            // 9.
            int grid = (int)Args.NumOr(a, "grid", 9);
            var (c, r) = Predicates3D.LargestInscribedSphere(solid, excl, clearance: clearance, grid: grid);
            // A non-positive radius means no sphere fits, and the result then holds only found =
            // false with no center or radius.
            if (r <= 0) return new Dictionary<string, object> { ["found"] = false };
            return new Dictionary<string, object>
            {
                ["found"] = true,
                ["center"] = new[] { c.X, c.Y, c.Z },
                ["radius"] = r,
            };
        });

        v.Register("pack_spheres", (a, ctx) =>
        {
            var container = SolidFieldOf(a, "solid");
            var excl = ExcludeFields(a);
            // Defaults are at most 8 spheres, zero clearance, minimum radius 0.05 and grid 9; max
            // and grid are truncated to int.
            int max = (int)Args.NumOr(a, "max", 8);
            double clearance = Args.NumOr(a, "clearance", 0.0);
            double minRadius = Args.NumOr(a, "min_radius", 0.05);
            int grid = (int)Args.NumOr(a, "grid", 9);
            var spheres = Predicates3D.PackSpheres(container, excl, max, clearance, minRadius, grid);
            return new Dictionary<string, object>
            {
                ["count"] = (double)spheres.Count,
                ["spheres"] = spheres.Select(s => (object)new Dictionary<string, object>
                {
                    ["center"] = new[] { s.Center.X, s.Center.Y, s.Center.Z },
                    ["radius"] = s.Radius,
                }).ToList(),
            };
        });

        v.Register("edge_gap_pairs", (a, ctx) =>
        {
            // AsBrep is used without a solid check, so open Breps can be compared edge by edge.
            var ba = GeoHelp.AsBrep(Args.Geom(a, "id_a"));
            var bb = GeoHelp.AsBrep(Args.Geom(a, "id_b"));
            int maxPairs = (int)Args.NumOr(a, "max_pairs", 4);
            var pairs = Predicates3D.EdgeGapPairs(ba, bb, maxPairs);
            return new Dictionary<string, object>
            {
                ["count"] = (double)pairs.Count,
                ["pairs"] = pairs.Select(p => (object)new Dictionary<string, object>
                {
                    // Edge indices are cast to double like every other number in the result
                    // dictionaries.
                    ["edge_a"] = (double)p.EdgeA,
                    ["edge_b"] = (double)p.EdgeB,
                    ["gap"] = p.Gap,
                    ["point_a"] = new[] { p.PointA.X, p.PointA.Y, p.PointA.Z },
                    ["point_b"] = new[] { p.PointB.X, p.PointB.Y, p.PointB.Z },
                }).ToList(),
            };
        });

        v.Register("touch_check", (a, ctx) =>
        {
            var container = AnyFieldOf(a, "id");
            // A targets value that is not a List<object> becomes null and is reported as missing,
            // the same as an empty list.
            var targets = Args.Raw(a, "targets") as List<object>;
            if (targets == null || targets.Count == 0)
                throw new DslException("ARG_MISSING", "targets: lista di handle/id solidi");
            // The default tolerance is the larger of GeoHelp.Tol and 1e-4: with Tol 0.001 it stays
            // 0.001, with Tol 1e-6 it becomes 1e-4.
            double tol = Args.NumOr(a, "tol", Math.Max(GeoHelp.Tol, 1e-4));
            var results = new List<object>();
            // allTouch starts true and is ANDed, anyPenetration starts false and is ORed; since an
            // empty list is rejected above, all_touch is never true by default.
            bool allTouch = true, anyPenetration = false;
            foreach (var t in targets)
            {
                // Each element is wrapped in a one-key dictionary so Args.Geom resolves it exactly
                // as it resolves a named argument.
                var tGeom = Args.Geom(new Dictionary<string, object> { ["t"] = t }, "t");
                var tField = FieldOf(tGeom, "targets");
                // The first open target aborts the whole verb, so no partial results are returned.
                if (!tField.IsClosedSolid) throw new DslException("ARG_INVALID", "targets: ogni target deve essere un solido chiuso");
                var (touches, penetrates, distance) = Predicates3D.TouchCheck(container, tField, tol);
                allTouch &= touches; anyPenetration |= penetrates;
                results.Add(new Dictionary<string, object>
                {
                    ["touches"] = touches, ["penetrates"] = penetrates, ["distance"] = distance,
                });
            }
            return new Dictionary<string, object>
            {
                ["all_touch"] = allTouch,
                ["any_penetration"] = anyPenetration,
                ["targets"] = results,
            };
        });
    }

    // === helper volumetrico ===

    // Raccoglie l'argomento "exclude": List<object> di handle/id solidi -> List<SolidField>.
    // Null/assente -> null (PackSpheres/LargestInscribedSphere gestiscono null come "nessun escluso").
    private static List<SolidField>? ExcludeFields(Dictionary<string, object> a)
    {
        // A non-list value for "exclude" is treated as absent rather than raising an error.
        var raw = a.TryGetValue("exclude", out var ex) ? ex as List<object> : null;
        if (raw == null || raw.Count == 0) return null;
        var fields = new List<SolidField>();
        foreach (var e in raw)
        {
            // Same one-key wrapping as in touch_check, so each excluded entry is resolved through
            // Args.Geom.
            var g = Args.Geom(new Dictionary<string, object> { ["e"] = e }, "e");
            var sf = FieldOf(g, "exclude");
            if (!sf.IsClosedSolid) throw new DslException("ARG_INVALID", "exclude: ogni escluso deve essere un solido chiuso");
            fields.Add(sf);
        }
        return fields;
    }

    /// <summary>Frame di riferimento corrente (piano di lavoro): SET/GET/CLEAR + registro nomi
    /// SAVE_AS/USE + LIST_PLANES. Stato in VeldetixContext.</summary>
    public static void RegisterFrame(DslVocabulary v)
    {
        // set_work_plane: 4 varianti (plane | origin+normal | 3 punti | nome salvato) + save_as.
        v.Register("set_work_plane", (a, ctx) =>
        {
            Plane pl;
            // The order of these checks sets precedence: a string "name" wins over "plane", then
            // "points", then origin+normal.
            if (a.TryGetValue("name", out var nv) && nv is string nm)
            {
                if (!VeldetixContext.NamedPlanes.TryGetValue(nm, out pl))
                    throw new DslException("ARG_INVALID",
                        $"piano '{nm}' non nel registro (list_planes per vedere i nomi)");
            }
            else if (a.ContainsKey("plane"))
            {
                pl = Args.PlaneOr(a, "plane", Plane.Unset);
                if (!pl.IsValid) throw new DslException("ARG_INVALID",
                    "plane: dict {origin,normal}|{origin,xaxis,yaxis} non valido");
            }
            else if (a.ContainsKey("points"))
            {
                var pts = Args.VecList(a, "points");
                // Only the first three points are used; extra points are ignored.
                if (pts.Length < 3) throw new DslException("ARG_INVALID", "points: servono 3 punti");
                pl = new Plane(P(pts[0]), P(pts[1]), P(pts[2]));
                if (!pl.IsValid) throw new DslException("ARG_INVALID", "points: collineari, piano degenere");
            }
            else if (a.ContainsKey("origin") && a.ContainsKey("normal"))
            {
                // The normal goes through P so a two-element array gets z = 0 before becoming a
                // Vector3d.
                pl = new Plane(P(Args.Vec(a, "origin")), new Vector3d(P(Args.Vec(a, "normal"))));
                if (!pl.IsValid) throw new DslException("ARG_INVALID",
                    "origin/normal: piano non valido (normale nulla?)");
            }
            else throw new DslException("ARG_MISSING", "serve plane | origin+normal | points(3) | name");

            // save_as overwrites any plane already stored under that name and an empty name is
            // ignored; combined with "name" it copies a saved plane under a second name.
            if (a.TryGetValue("save_as", out var sv) && sv is string save && save.Length > 0)
                VeldetixContext.NamedPlanes[save] = pl;
            VeldetixContext.SetWorkFrame(new PlaneFrame(pl));
            return FrameDict();
        });

        v.Register("get_work_plane", (a, ctx) => FrameDict());

        v.Register("clear_work_plane", (a, ctx) =>
        {
            // Passing null makes the context fall back to its default frame, which FrameDict then
            // reports with default = true.
            VeldetixContext.SetWorkFrame(null);   // torna Default
            return FrameDict();
        });

        // Names come back sorted, and "active" embeds the same dictionary get_work_plane returns.
        v.Register("list_planes", (a, ctx) => new Dictionary<string, object>
        {
            ["names"] = VeldetixContext.NamedPlanes.Keys.OrderBy(n => n).Cast<object>().ToList(),
            ["count"] = (double)VeldetixContext.NamedPlanes.Count,
            ["active"] = FrameDict(),
        });
    }

    /// <summary>
    /// Reports the active frame's kind, whether it is the default, its origin and its Z axis as the
    /// normal; the X and Y axes are not returned.
    /// </summary>
    private static Dictionary<string, object> FrameDict()
    {
        var f = VeldetixContext.WorkFrame;
        var pl = f.Plane;
        return new Dictionary<string, object>
        {
            ["kind"] = f.Kind, ["default"] = VeldetixContext.WorkFrameIsDefault,
            ["origin"] = new[] { pl.Origin.X, pl.Origin.Y, pl.Origin.Z },
            ["normal"] = new[] { pl.ZAxis.X, pl.ZAxis.Y, pl.ZAxis.Z },
        };
    }

    /// <summary>
    /// Two-element arrays get z = 0; arrays shorter than two elements fail on indexing.
    /// </summary>
    private static Point3d P(double[] v) => new(v[0], v[1], v.Length > 2 ? v[2] : 0);

    /// <summary>
    /// Used where a verb needs a Brep solid specifically, as in the Brep-Brep branch of
    /// solids_collide.
    /// </summary>
    private static Brep SolidOf(Dictionary<string, object> a, string key)
    {
        var b = GeoHelp.AsBrep(Args.Geom(a, key));
        if (!b.IsSolid) throw new DslException("ARG_INVALID",
            $"{key}: il Brep non e' un solido chiuso - i predicati dentro/fuori richiedono chiusura " +
            "(diagnosi: brep_check / brep_naked_edges)");
        return b;
    }

    /// <summary>
    /// TryOf returning null means the geometry type is unsupported; the closure message then names
    /// the diagnostic verb matching Mesh or Brep input.
    /// </summary>
    private static SolidField SolidFieldOf(Dictionary<string, object> a, string key)
    {
        var g = Args.Geom(a, key);
        var sf = SolidField.TryOf(g);
        if (sf == null) throw new DslException("ARG_INVALID", $"{key}: atteso solido Brep/Mesh, ricevuto {g.GetType().Name}");
        if (!sf.IsClosedSolid)
            throw new DslException("ARG_INVALID", g is Mesh
                ? $"{key}: la Mesh non e' chiusa - i predicati dentro/fuori richiedono chiusura (diagnosi: mesh_check)"
                : $"{key}: il Brep non e' un solido chiuso - i predicati dentro/fuori richiedono chiusura " +
                  "(diagnosi: brep_check / brep_naked_edges)");
        return sf;
    }

    /// <summary>Argomento geometria -> SolidField (Brep/Surface/Mesh), SENZA controllo di
    /// chiusura: per predicati di solo contatto/distanza.
    /// I predicati dentro/fuori restano su SolidFieldOf.</summary>
    private static SolidField AnyFieldOf(Dictionary<string, object> a, string key)
        => FieldOf(Args.Geom(a, key), key);

    /// <summary>
    /// The key appears only in the error message, which is why callers pass names like "targets" or
    /// "exclude" for list elements.
    /// </summary>
    private static SolidField FieldOf(GeometryBase g, string key)
        => SolidField.TryOf(g) ?? throw new DslException("ARG_INVALID",
            $"{key}: atteso Brep/Surface/Mesh, ricevuto {g.GetType().Name}");

    /// <summary>
    /// Mesh-only counterpart of the closure check in SolidFieldOf, used where the caller already
    /// holds typed Mesh values.
    /// </summary>
    private static void RequireClosedMesh(Mesh m, string key)
    {
        if (!m.IsClosed)
            throw new DslException("ARG_INVALID",
                $"{key}: la Mesh non e' chiusa - i predicati dentro/fuori richiedono chiusura (diagnosi: mesh_check)");
    }
}

/// <summary>Gate di modifica: per le operazioni mutanti sull'entita' indicata da "id" interroga
/// la touch-policy in base all'origine registrata nella mappa mentale.
/// Denied/RequiresApproval -> DslException TOUCH_DENIED. MiddlewareBlocking = false disattiva il gate.</summary>
public static class TouchGate
{
    /// <summary>
    /// Read by Enforce on every call; setting it to false makes Enforce return before any check.
    /// </summary>
    public static bool MiddlewareBlocking = true;
    public static bool ExecBlocking = false;

    /// <summary>
    /// Ordinal comparison makes the lookup case-sensitive, so "Move" is not gated while "move" is.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Gated =
        new(System.StringComparer.Ordinal) { "move", "rotate_entity", "scale_entity", "delete", "offset", "set_layer", "set_color", "set_linetype" };

    public static bool IsGated(string op) => Gated.Contains(op);

    /// <summary>
    /// Returns silently when the gate is off, the op is not listed, "id" is missing, not a string
    /// or not a GUID, or no map exists.
    /// </summary>
    public static void Enforce(string op, System.Collections.Generic.Dictionary<string, object> args)
    {
        if (!MiddlewareBlocking) return;   // gate disattivato
        if (!Gated.Contains(op)) return;
        var idRaw = args.TryGetValue("id", out var x) ? x as string : null;
        if (idRaw is null || !System.Guid.TryParse(idRaw, out var id)) return;
        var map = Veldetix.Core.VeldetixContext.Map; if (map is null) return;
        // An id absent from the map gets OriginTag.Unknown, leaving the decision to
        // TouchPermissionPolicy.
        OriginTag origin = map.TryGet(id, out var rec) ? rec.Origin : OriginTag.Unknown;
        var decision = TouchPermissionPolicy.Check(origin);
        if (decision == TouchDecision.Denied)
            throw new DslException("TOUCH_DENIED", $"{op}: entita' Frozen, modifica negata (id {id}).");
        // Denied and RequiresApproval both throw TOUCH_DENIED with different messages; any other
        // decision lets the operation proceed.
        if (decision == TouchDecision.RequiresApproval)
            // MVP: approvazione = auto-deny finche' non esiste canale di approvazione.
            throw new DslException("TOUCH_DENIED",
                $"{op}: entita' {origin} richiede approvazione - MVP auto-deny (id {id}). " +
                "Hint: e' geometria utente/baseline; l'AI puo' modificare solo cio' che ha creato (AiCreated).");
    }
}
