using System;
using System.Collections.Generic;
using System.Linq;
using Veldetix.Core;

namespace Veldetix.Authoring;

/// <summary>In-client integration test for the authoring engine. It exercises the parts that can only be proven
/// against the live plugin: per-tool storage (and idempotency), the lifecycle flags, the catalog gate, the
/// blocked-namespace scan, tool versioning + rollback, the DispatchCache (compile->save->load->invoke, explicit
/// invalidation, stable instance, flag-op no-reload, not-found), the reference-geometry store round-trip,
/// loft/boolean/mesh/sweep1 reconstruction, and $ref addressing.
/// Returns a dictionary with the passed/failed counts and the per-test results.</summary>
public static class AuthoringSelfTest
{
    public static Dictionary<string, object> Run()
    {
        var results = new List<object>();
        int passed = 0, failed = 0;
        // Records one result row; any non-null got is stored as text so the returned dictionary
        // holds no live objects.
        void check(string n, bool ok, object got = null) { if (ok) passed++; else failed++; results.Add(new Dictionary<string, object> { ["test"] = n, ["pass"] = ok, ["got"] = got?.ToString() }); }

        try
        {
            // Clears any leftover from an earlier run, which would otherwise stop the first save
            // from being version 1. It is allowed to fail when nothing exists yet.
            try { ToolRegistryStore.Archive("SELFTEST_TMP"); } catch { }

            // Storage + idempotency
            var s1 = ToolRegistryStore.Save("SELFTEST_TMP", "public class Tool { public static string Run(){ return \"v1\"; } }", "d", "ad");
            // A fresh name must start at version 1 with Created set.
            check("L1.1 first save v1", s1.Version == 1 && s1.Created, s1.Version);
            // Saving byte-identical source again must neither add a version nor report Created.
            var s1b = ToolRegistryStore.Save("SELFTEST_TMP", "public class Tool { public static string Run(){ return \"v1\"; } }", "d", "ad");
            check("L1.1b idempotent (no bump)", s1b.Version == 1 && !s1b.Created, s1b.Created);
            var s2 = ToolRegistryStore.Save("SELFTEST_TMP", "public class Tool { public static string Run(){ return \"v2\"; } }", "d", "ad");
            check("L1.2 changed -> v2", s2.Version == 2 && s2.Created, s2.Version);

            // Versioning / rollback
            ToolRegistryStore.Rollback("SELFTEST_TMP", 1);
            // Rollback changes only the stored current source, so the check compares source text
            // and does not invoke anything.
            check("L1.3 rollback current==v1", ToolRegistryStore.GetSource("SELFTEST_TMP") == "public class Tool { public static string Run(){ return \"v1\"; } }");

            // Promotion flags + catalog gate
            PromotionManager.Register(ToolRegistryStore.LoadManifest("SELFTEST_TMP")!, true);
            // The Register call above is needed: the catalog gate also requires the registered
            // flag, not only the promoted one.
            PromotionManager.Promote("SELFTEST_TMP"); check("L1.4 promote -> in catalog", PromotionManager.IsInCatalog("SELFTEST_TMP"));
            PromotionManager.Disable("SELFTEST_TMP"); check("L1.5 disable -> out of catalog", !PromotionManager.IsInCatalog("SELFTEST_TMP"));
            // Re-enabling first means the next check fails only because of the demote, not because
            // the tool is still disabled.
            PromotionManager.Enable("SELFTEST_TMP");
            PromotionManager.Demote("SELFTEST_TMP"); check("L1.4b demote -> out of catalog", !PromotionManager.IsInCatalog("SELFTEST_TMP"));

            // ns scan (the kernel of L1.7)
            check("L1.7 blocked-ns scan (System.IO)", RoslynCompiler.IsBlocked("using System.IO;"));
            // Control case: a source with no blocked namespace must pass, or the blocked check
            // above proves nothing.
            check("L1.7b clean source not blocked", !RoslynCompiler.IsBlocked("public class Tool{}"));

            // gh_ingest: the generated wrapper passes the ns gate and has the core's own Tool/Run shape.
            var wrapper = Gh.GhIngestVerb.BuildWrapperSource("MyTool");
            check("L1.13 wrapper GH non bloccato (ns gate)", !RoslynCompiler.IsBlocked(wrapper), wrapper);
            check("L1.14 wrapper ben formato (Tool/Run/RunInstantiated)",
                  wrapper.Contains("class Tool") && wrapper.Contains("static string Run()") && wrapper.Contains("RunInstantiated"));
            var wrapper2 = Gh.GhIngestVerb.BuildWrapperSource("a\"b\\c");
            // The name a"b\c must appear in the wrapper as the escaped literal a\"b\\c. The test
            // also requires that the escaping produces no blocked text.
            check("L1.15 nome escaped -> non bloccato + literal corretto", !RoslynCompiler.IsBlocked(wrapper2) && wrapper2.Contains("a\\\"b\\\\c"), wrapper2);
            // Expected mapping: the space and '(' each become '_', and the trailing ')' leaves no
            // character.
            check("L1.16 marker + sanitize", Gh.GhIngestVerb.SanitizeName("Divergence (avg)") == "Divergence__avg");

            // Reference geometry store: put a live RhinoCommon object, get it back by ref.
            var refId = Engine.GeometryStore.Put(new Rhino.Geometry.LineCurve(new Rhino.Geometry.Point3d(0,0,0), new Rhino.Geometry.Point3d(1,0,0)));
            check("L1.17 store put->get round-trip", Engine.GeometryStore.TryGet(refId, out var stored) && stored is Rhino.Geometry.Curve);
            // stored comes from the TryGet above; a LineCurve is expected to be named "Line", not
            // "Curve".
            check("L1.17b kind naming (Line)", Perception.Geo.TypeName(stored) == "Line");

            // Reconstruction: the heavier primitives run for real (RhinoCommon only), with deterministic results.
            var r1 = Rhino.Geometry.Curve.CreateInterpolatedCurve(new[] { new Rhino.Geometry.Point3d(0,0,0), new Rhino.Geometry.Point3d(3,2,0), new Rhino.Geometry.Point3d(7,2,0), new Rhino.Geometry.Point3d(10,0,0) }, 3);
            var r2 = Rhino.Geometry.Curve.CreateInterpolatedCurve(new[] { new Rhino.Geometry.Point3d(0,0,5), new Rhino.Geometry.Point3d(3,2,5), new Rhino.Geometry.Point3d(7,2,5), new Rhino.Geometry.Point3d(10,0,5) }, 3);
            var loft = Rhino.Geometry.Brep.CreateFromLoft(new[] { r1, r2 }, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.Point3d.Unset, Rhino.Geometry.LoftType.Normal, false);
            // The null and length guards come before loft[0], so a failed loft is a failed check
            // rather than an exception.
            check("L1.18 loft -> brep valido", loft != null && loft.Length > 0 && loft[0].IsValid, loft?.Length);
            check("L1.18b brep kind", loft != null && loft.Length > 0 && Perception.Geo.TypeName(loft[0]) == "Brep");

            var b1 = Rhino.Geometry.Brep.CreateFromBox(new Rhino.Geometry.BoundingBox(0,0,0, 2,2,2));
            var b2 = Rhino.Geometry.Brep.CreateFromBox(new Rhino.Geometry.BoundingBox(1,1,1, 3,3,3));
            // The boxes overlap in the unit cube from (1,1,1) to (2,2,2), so the union has a real
            // intersection to resolve at tolerance 0.001.
            var uni = Rhino.Geometry.Brep.CreateBooleanUnion(new[] { b1, b2 }, 0.001);
            check("L1.19 boolean_union -> brep", uni != null && uni.Length > 0 && uni[0].IsValid, uni?.Length);

            var msh = Rhino.Geometry.Mesh.CreateFromBox(new Rhino.Geometry.BoundingBox(0,0,0, 1,1,1), 1,1,1);
            check("L1.20 mesh_box -> mesh valido", msh != null && msh.IsValid && Perception.Geo.TypeName(msh) == "Mesh");

            var railS1 = new Rhino.Geometry.LineCurve(new Rhino.Geometry.Point3d(0,0,0), new Rhino.Geometry.Point3d(0,0,10));
            var profS1 = new Rhino.Geometry.ArcCurve(new Rhino.Geometry.Circle(Rhino.Geometry.Plane.WorldXY, 1));
            var swept = Rhino.Geometry.Brep.CreateFromSweep(railS1, profS1, false, 0.001);
            check("L1.21 sweep1 -> brep", swept != null && swept.Length > 0);

            // store remove (ref lifecycle)
            Engine.GeometryStore.Remove(refId);
            // After Remove, the same ref must no longer resolve.
            check("L1.22 store remove", !Engine.GeometryStore.TryGet(refId, out _));

            // $ref addressing on a handle list (0-based + negative last)
            var refCtx = new Dictionary<string, object?> { ["x"] = new Dictionary<string, object?> {
                ["handles"] = new List<object?> { "g1", "g2", "g3" } } };
            // The path is split on dots and list indices are 0-based, so ".1" selects the second
            // handle, "g2".
            var rref = Dsl.Json.ResolveRefs(new Dictionary<string, object?> { ["$ref"] = "x.handles.1" }, refCtx);
            check("L1.23 $ref indice lista", rref as string == "g2", rref);
            // A negative index counts from the end: -1 gives the last handle, "g3".
            var rneg = Dsl.Json.ResolveRefs(new Dictionary<string, object?> { ["$ref"] = "x.handles.-1" }, refCtx);
            check("L1.23b $ref indice negativo (-1=ultimo)", rneg as string == "g3", rneg);

            // Cache lifecycle directly against the collectible store.
            try { ToolRegistryStore.Archive("SELFTEST_CACHE"); } catch { }
            // Drops any entry still resident from an earlier run, so the first GetOrLoad below has
            // to build from the new bytes.
            VeldetixContext.DispatchCache?.Evict("SELFTEST_CACHE");

            SaveAndCompile("SELFTEST_CACHE", "public class Tool { public static string Run(){ return \"cv1\"; } }");
            var l1 = VeldetixContext.DispatchCache!.GetOrLoad("SELFTEST_CACHE");
            // Invoker runs twice here, once for the check and once for the reported value.
            check("L1.8 cache hit ritorna v1", l1.Invoker.Invoke()?.ToString() == "cv1", l1.Invoker.Invoke());
            var l1b = VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE");
            // Reference equality proves the second call was a cache hit and not a rebuild.
            check("L1.8b 2o get = stessa istanza (cached)", ReferenceEquals(l1, l1b));

            var oldHash = l1.Hash;
            // Saving new bytes fires the registry's OnBytesChanged event, which evicts the entry,
            // so the next GetOrLoad rebuilds.
            SaveAndCompile("SELFTEST_CACHE", "public class Tool { public static string Run(){ return \"cv2\"; } }");
            var l2 = VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE");
            check("L1.9 re-save invalida -> v2", l2.Invoker.Invoke()?.ToString() == "cv2", l2.Invoker.Invoke());
            check("L1.9b hash cambiato", l2.Hash != oldHash, l2.Hash);

            // L1.10 rollback: roll the source back to v1 and recompile from the current source -> same v1 hash -> reloaded.
            ToolRegistryStore.Rollback("SELFTEST_CACHE", 1);
            var rbSrc = ToolRegistryStore.GetSource("SELFTEST_CACHE")!;
            // Rollback restores only the source. The bytes must be recompiled and saved, and the
            // manifest re-registered, so the live hash matches the rebuilt entry.
            var rbArt = VeldetixContext.Compiler!.Compile(rbSrc, "SELFTEST_CACHE");
            VeldetixContext.ToolRegistry!.Save("SELFTEST_CACHE", rbArt.Bytes);
            PromotionManager.Register(ToolRegistryStore.LoadManifest("SELFTEST_CACHE")!, true);
            var l3 = VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE");
            check("L1.10 rollback (per hash) -> v1", l3.Invoker.Invoke()?.ToString() == "cv1", l3.Invoker.Invoke());

            // L1.11 flag-op: promote + disable + enable write no bytes -> no reload, stable instance.
            var beforeFlag = VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE");
            // These calls write flags only. The stable-instance check holds only while flag
            // changes leave the manifest hash unchanged, because a different hash makes GetOrLoad
            // rebuild.
            PromotionManager.Promote("SELFTEST_CACHE"); PromotionManager.Disable("SELFTEST_CACHE"); PromotionManager.Enable("SELFTEST_CACHE");
            var afterFlag = VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE");
            check("L1.11 flag-op = nessun reload (stessa istanza)", ReferenceEquals(beforeFlag, afterFlag));

            // L1.12 delete -> TOOL_NOT_FOUND. delete() archives the tool (storage gone) -> GetOrLoad throws.
            PromotionManager.Delete("SELFTEST_CACHE");
            bool notFound = false;
            // Any exception counts as not found; the error code is not inspected.
            try { VeldetixContext.DispatchCache.GetOrLoad("SELFTEST_CACHE"); }
            catch { notFound = true; }
            check("L1.12 delete -> GetOrLoad lancia TOOL_NOT_FOUND", notFound);
        }
        finally
        {
            // Runs even when a check throws. Each delete is wrapped on its own, so one failure
            // neither skips the other nor replaces the original exception.
            try { PromotionManager.Delete("SELFTEST_TMP"); } catch { }
            try { PromotionManager.Delete("SELFTEST_CACHE"); } catch { }
        }

        return new Dictionary<string, object> { ["passed"] = passed, ["failed"] = failed, ["results"] = results };
    }

    /// <summary>Test helper: save source -> compile -> save bytes -> register (so it is dispatchable).</summary>
    internal static void SaveAndCompile(string nm, string src)
    {
        // Order matters. Saving the source writes the manifest. Saving the bytes evicts any cached
        // dispatch. Registering last publishes the new hash that GetOrLoad compares against.
        ToolRegistryStore.Save(nm, src, "d", "ad");
        var a = VeldetixContext.Compiler!.Compile(src, nm);
        VeldetixContext.ToolRegistry!.Save(nm, a.Bytes);
        PromotionManager.Register(ToolRegistryStore.LoadManifest(nm)!, true);
    }
}
