/*
 * Drives Grasshopper from inside the Rhino process entirely through reflection on the loaded
 * Grasshopper assembly, so nothing here binds to Grasshopper types at compile time. Run sets
 * sliders on the open definition and solves it; RunInstantiated builds a throwaway document around
 * one component or .ghuser and solves that. Both read output items through the same
 * unwrap-and-classify path: numbers, booleans and strings go into a per-output value list, and
 * geometry is baked into the active RhinoDoc, with the new object ids collected and tagged.
 * Separate entry points write, list and snapshot .ghuser files in the default UserObjects folder.
 * The private Prop, CallByName and SetProp helpers are the single point where reflection lookups
 * happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Veldetix.Core;
using Rhino;
using Rhino.Geometry;

namespace Veldetix.Gh
{
    /// <summary>
    /// Integrazione Grasshopper IN-PROCESS. Veldetix gira GIÀ dentro il processo di Rhino/GH:
    /// per leggere/risolvere la definizione attiva basta l'API del processo.
    ///
    /// Tutto via REFLECTION sull'assembly `Grasshopper` già caricato: senza GH in sessione le chiamate
    /// falliscono con errori GH_* dichiarati invece di rompere il caricamento dell'assembly.
    /// </summary>
    public static class GhInProcess
    {
        /// <summary>
        /// Imposta gli input (slider per NickName), risolve la soluzione e legge gli output per NickName.
        /// Copre slider numerici; le geometrie in output sono bakate nel RhinoDoc attivo.
        /// </summary>
        public static GhResult Run(Dictionary<string, object> inputs, List<string> outputs)
        {
            // Resolved before any input is touched, so a missing Grasshopper or definition fails
            // before any slider changes.
            var gh = GetActiveGhDocument();
            var objects = Prop(gh, "Objects") as System.Collections.IEnumerable
                          ?? throw new DslException("GH_NO_DOCUMENT", "GH_Document senza Objects accessibili");
            // Objects is materialised once, so every input and output lookup below scans the same
            // list.
            var docObjects = objects.Cast<object>().ToList();

            // 1) set input: solo slider per NickName (set TIPIZZATO: «6» stringa non accettata)
            foreach (var kv in inputs)
            {
                // The pattern matches only a boxed double. A boxed int such as 6 also takes the
                // throwing branch, not only the string "6".
                double number = kv.Value switch
                {
                    double d => d,
                    _ => throw new DslException("GH_INPUT_TYPE", $"input '{kv.Key}': lo slice A accetta solo numeri (slider)"),
                };
                // Match needs both the NickName (case-insensitive) and a runtime type name
                // containing GH_NumberSlider. If several sliders share a nickname, only the first
                // in document order is set.
                var slider = docObjects.FirstOrDefault(o => NickEquals(o, kv.Key) && (o.GetType().FullName ?? "").Contains("GH_NumberSlider"))
                             ?? throw new DslException("GH_INPUT_NOT_FOUND", $"nessuno slider con NickName '{kv.Key}' nella definizione aperta");
                // The slider takes a decimal. Converting a NaN, an infinity or a double beyond
                // decimal range throws OverflowException here, before the slider changes.
                CallByName(slider, "SetSliderValue", (decimal)number);
                // Passing false expires the slider without recomputing now. The single NewSolution
                // call below then recomputes once, after every slider has its new value.
                CallByName(slider, "ExpireSolution", false);
            }

            // 2) risolvi
            try { CallByName(gh, "NewSolution", false); }
            catch (Exception ex) { throw new DslException("GH_SOLVE_FAILED", $"NewSolution: {ex.InnerException?.Message ?? ex.Message}"); }

            // 3) leggi output per NickName + BAKE delle geometrie: le geometrie vanno nel RhinoDoc
            //    e si restituisce il loro Guid.
            var result = new GhResult();
            // Checked only after solving, so a missing RhinoDoc still leaves the new slider values
            // and solution in the definition.
            var rhinoDoc = RhinoDoc.ActiveDoc
                           ?? throw new DslException("GH_NO_RHINODOC", "nessun RhinoDoc attivo per il bake");
            foreach (var name in outputs)
            {
                // Only top-level objects whose type exposes a VolatileData property qualify, such
                // as parameters and panels. A component that merely has the same nickname is
                // passed over, and the first qualifying object wins.
                var param = docObjects.FirstOrDefault(o => NickEquals(o, name) && o.GetType().GetProperty("VolatileData") is not null)
                            ?? throw new DslException("GH_OUTPUT_NOT_FOUND", $"nessun parametro/panel top-level con NickName '{name}' (output)");
                var volatileData = Prop(param, "VolatileData")
                                   ?? throw new DslException("GH_OUTPUT_EMPTY", $"output '{name}' senza VolatileData");
                // AllData yields the solved items of every branch in one flat sequence. If the
                // call returns something that is not enumerable, the output becomes an empty list
                // instead of an error.
                var branches = CallByName(volatileData, "AllData", true) as System.Collections.IEnumerable
                               ?? Enumerable.Empty<object>();
                // Reuses the list if the same name appears twice in outputs, so a repeated name
                // appends the values a second time rather than replacing them.
                var values = result.Values.TryGetValue(name, out var existing) ? existing : (result.Values[name] = new List<object>());
                foreach (var branch in branches)
                    {
                        if (branch is null) continue;
                        // Each item is a Grasshopper goo wrapper. ScriptVariable unwraps it to the
                        // plain .NET or RhinoCommon value that ClassifyAndBake switches on.
                        ClassifyAndBake(CallByName0(branch, "ScriptVariable"), rhinoDoc, result, values);
                    }
                }
            // TAG: gli oggetti bakati sono "AI-created"
            foreach (var gid in result.Ids) VeldetixContext.TagAiCreated(gid);
            // Redraw happens only when at least one object was baked. Scalar-only results leave
            // the viewport untouched.
            if (result.Ids.Count > 0) rhinoDoc.Views.Redraw();
            return result;
        }

        /// <summary>
        /// Istanzia un componente (proxy caricato o .ghuser) in un GH_Document temporaneo, imposta gli input
        /// per Name/NickName (i Param_Plane non impostati ricevono WorldXY), risolve e legge gli output
        /// (tutti se <paramref name="outputs"/> è vuoto). Le geometrie sono bakate nel RhinoDoc attivo.
        /// </summary>
        public static GhResult RunInstantiated(string compRef, Dictionary<string, object> inputs, List<string> outputs)
        {
            // Fails early with GH_NOT_LOADED when no assembly named Grasshopper (any case) is
            // loaded in the domain.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase))
                      ?? throw new DslException("GH_NOT_LOADED", "Grasshopper non e' caricato (apri Grasshopper)");
            var component = InstantiateByRefOrFile(asm, compRef);
            var docType = asm.GetType("Grasshopper.Kernel.GH_Document") ?? throw new DslException("GH_REFLECTION", "GH_Document type assente");
            // A fresh document, separate from whatever is open on the canvas. The finally block
            // below disposes it on every exit path, including thrown errors.
            var ghDoc = Activator.CreateInstance(docType) ?? throw new DslException("GH_REFLECTION", "GH_Document non istanziabile");
            // Set through a null-conditional, so if the property is missing the document is simply
            // left as constructed.
            ghDoc.GetType().GetProperty("Enabled")?.SetValue(ghDoc, true);
            try
            {
                // Attributes are created before the component is added to the document.
                CallByName(component, "CreateAttributes");
                // Appends at the current end of the document. For a new document ObjectCount is 0,
                // which gives index 0.
                var index = Prop(ghDoc, "ObjectCount") is int count ? count : 0;
                CallByName(ghDoc, "AddObject", component, false, index);
                var pars = Prop(component, "Params")
                           ?? throw new DslException("GH_REFLECTION", $"'{compRef}' senza Params (non ha I/O componibile)");
                var inParams = (Prop(pars, "Input") as System.Collections.IEnumerable)?.Cast<object>().ToList()
                               ?? throw new DslException("GH_REFLECTION", "Params.Input assente");

                // Collects the Name of every parameter given explicitly, so the WorldXY default
                // below skips them. It is case-insensitive like the lookup.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in inputs)
                {
                    // A key may match either the parameter's Name or its NickName. Only the first
                    // matching input is set.
                    var param = inParams.FirstOrDefault(o => NameOrNickEquals(o, kv.Key))
                                ?? throw new DslException("GH_INPUT_NOT_FOUND", $"input '{kv.Key}' assente in '{compRef}'");
                    SetPersistent(param, kv.Value);
                    // Stores the canonical Name even when the key matched the NickName. The
                    // default loop compares by Name only. Example: key "P" matching a plane input
                    // named "Plane" still records "Plane", so that input keeps its given value.
                    set.Add(Prop(param, "Name") as string ?? kv.Key);
                }

                // default: i piani non impostati diventano WorldXY
                foreach (var p in inParams)
                {
                    // Parameters without a readable Name map to the empty string, which never
                    // matches a recorded key.
                    var paramName = Prop(p, "Name") as string ?? "";
                    // Identification is by substring of the runtime type name, so any parameter
                    // type whose full name contains Param_Plane gets the WorldXY default.
                    if (!set.Contains(paramName) && (p.GetType().FullName ?? "").Contains("Param_Plane"))
                        SetPersistent(p, Plane.WorldXY);
                }

                // Here true is passed to both calls, unlike Run. The temporary document has only
                // this component, and it must be expired and solved before its outputs hold data.
                CallByName(component, "ExpireSolution", true);
                try { CallByName(ghDoc, "NewSolution", true); }
                catch (Exception ex) { throw new DslException("GH_SOLVE_FAILED", $"NewSolution: {ex.InnerException?.Message ?? ex.Message}"); }

                var result = new GhResult();
                // Checked after the solve and before any output is read, so a missing RhinoDoc
                // throws inside the try and the finally still disposes the temporary document.
                var rhinoDoc = RhinoDoc.ActiveDoc
                               ?? throw new DslException("GH_NO_RHINODOC", "nessun RhinoDoc attivo per il bake");
                // A component with no Output collection yields an empty result rather than an
                // error.
                var outParams = (Prop(pars, "Output") as System.Collections.IEnumerable)?.Cast<object>().ToList()
                                ?? new List<object>();
                // Null or empty outputs both mean every output parameter is read.
                var wanted = outputs != null && outputs.Count > 0 ? outputs : null;
                foreach (var op in outParams)
                {
                    // Results are keyed by Name even when the caller asked by NickName. Parameters
                    // without a Name fall under "out", and parameters with equal names share one
                    // list.
                    var outName = Prop(op, "Name") as string ?? "out";
                    // A requested name that matches no output is silently skipped here, unlike
                    // Run, which throws GH_OUTPUT_NOT_FOUND.
                    if (wanted != null && !wanted.Any(w => NameOrNickEquals(op, w))) continue;
                    var volatileData = Prop(op, "VolatileData");
                    // Outputs without volatile data are skipped rather than reported as empty.
                    if (volatileData == null) continue;
                    var branches = CallByName(volatileData, "AllData", true) as System.Collections.IEnumerable
                                   ?? Enumerable.Empty<object>();
                    var values = result.Values.TryGetValue(outName, out var existing) ? existing : (result.Values[outName] = new List<object>());
                    foreach (var branch in branches)
                    {
                        if (branch is null) continue;
                        ClassifyAndBake(CallByName0(branch, "ScriptVariable"), rhinoDoc, result, values);
                    }
                }
                foreach (var gid in result.Ids) VeldetixContext.TagAiCreated(gid);
                if (result.Ids.Count > 0) rhinoDoc.Views.Redraw();
                return result;
            }
            finally
            {
                // Any error from Dispose is swallowed so it cannot hide the result or the original
                // exception from the try block.
                try { CallByName(ghDoc, "Dispose"); } catch { }
            }
        }

        /// <summary>
        /// Scrive un .ghuser (categoria veldetix) nella cartella UserObjects di default a partire da un
        /// componente caricato (per nome o guid), poi lo rilegge per verificarne dati e categoria.
        /// </summary>
        public static CreateUoResult CreateUserObject(string compRef, string name, string subCategory, string? description, string? nickName)
        {
            // Only the name is validated up front. A whitespace subCategory or nickName falls back
            // to a default below.
            if (string.IsNullOrWhiteSpace(name)) throw new DslException("ARG_INVALID", "create_userobject: nome vuoto");
            var asm = GhAssembly();
            var proxy = FindProxy(asm, compRef);
            // The probe is a live instance of the component. Its guid becomes BaseGuid, and its
            // state is serialised into the user object.
            var probe = CallByName(proxy, "CreateInstance") ?? throw new DslException("GH_REFLECTION", "CreateInstance ha dato null");
            CallByName(probe, "CreateAttributes");
            // If ComponentGuid is missing or not a Guid, BaseGuid ends up Guid.Empty instead of
            // failing.
            var guid = Prop(probe, "ComponentGuid") is Guid g ? g : Guid.Empty;

            var folder = asm.GetType("Grasshopper.Folders")?.GetProperty("DefaultUserObjectFolder", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string
                         ?? throw new DslException("GH_REFLECTION", "DefaultUserObjectFolder non risolto");
            var uoType = asm.GetType("Grasshopper.Kernel.GH_UserObject") ?? throw new DslException("GH_REFLECTION", "GH_UserObject type assente");
            var uo = Activator.CreateInstance(uoType) ?? throw new DslException("GH_REFLECTION", "GH_UserObject non istanziabile");
            // Copies the probe's serialised data into the new user object. The round-trip check
            // later reads that data back as the Data byte array.
            CallByName(uo, "SetDataFromObject", probe);

            // Description is a mutable object on the user object. The SetProp calls below change
            // it in place.
            var desc = Prop(uo, "Description") ?? throw new DslException("GH_REFLECTION", "UserObject.Description null");
            SetProp(desc, "Category", "veldetix");
            // An empty or whitespace subCategory becomes "Robohino". The returned result applies
            // the same rule so that both agree.
            SetProp(desc, "SubCategory", string.IsNullOrWhiteSpace(subCategory) ? "Robohino" : subCategory);
            SetProp(desc, "Name", name);
            SetProp(desc, "NickName", string.IsNullOrWhiteSpace(nickName) ? name : nickName);
            if (description != null) SetProp(desc, "Description", description);
            // SetProp silently ignores properties that do not exist, so none of these assignments
            // fails on a missing member.
            SetProp(uo, "BaseGuid", guid);
            var exposureEnum = asm.GetType("Grasshopper.Kernel.GH_Exposure");
            // The value "primary" is parsed against the enum found at run time. If that enum type
            // is absent, Exposure is left unset.
            if (exposureEnum != null) SetProp(uo, "Exposure", Enum.Parse(exposureEnum, "primary"));
            // The icon is optional: any failure reading or assigning it is ignored, and the file
            // is saved without it.
            try { var icon = Prop(proxy, "Icon"); if (icon != null) SetProp(uo, "Icon", icon); } catch { }

            // Plain concatenation, so the result depends on the folder string already ending in a
            // directory separator.
            var uoPath = string.Concat(folder, name, ".ghuser");
            // Builds the folder prefix with exactly one trailing separator so the containment
            // check cannot match a sibling folder that merely starts with the same characters.
            var folderFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)) + Path.DirectorySeparatorChar;
            // Rejects names that resolve outside the folder. Example: folder C:\UO\ and name ..\x
            // give C:\UO\..\x.ghuser, which resolves to C:\x.ghuser; that path does not start with
            // C:\UO\, so it throws before anything is written.
            if (!Path.GetFullPath(uoPath).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase))
                throw new DslException("ARG_INVALID", $"create_userobject: nome '{name}' non valido (il file deve restare nella cartella UserObjects)");
            SetProp(uo, "Path", uoPath);
            // Only a boxed true counts as success. A null return or a non-bool also throws
            // GH_USEROBJECT_SAVE_FAILED.
            if (!(CallByName(uo, "SaveToFile") is bool saved && saved))
                throw new DslException("GH_USEROBJECT_SAVE_FAILED", $"SaveToFile ha ritornato false per '{uoPath}'");

            // Round-trip: ri-leggi il file e verifica che abbia dati e la categoria veldetix.
            int dataLen = 0;
            string category = "";
            try
            {
                // Reloading through the path constructor checks what actually reached disk, not
                // the in-memory object.
                var check = Activator.CreateInstance(uoType, uoPath);
                if (check != null)
                {
                    // A missing or non-byte-array Data property counts as length 0, which fails
                    // the check below.
                    dataLen = (Prop(check, "Data") as byte[])?.Length ?? 0;
                    var checkDesc = Prop(check, "Description");
                    category = (checkDesc != null ? Prop(checkDesc, "Category") as string : null) ?? "";
                }
            }
            catch (Exception ex)
            {
                // Load errors are re-thrown with the inner message. At this point the file has
                // already been written and is left in place.
                throw new DslException("GH_USEROBJECT_VERIFY_FAILED", $"round-trip del .ghuser fallito: {ex.InnerException?.Message ?? ex.Message}");
            }
            // Both conditions must hold: non-empty data and a category of veldetix in any case.
            if (dataLen <= 0 || !string.Equals(category, "veldetix", StringComparison.OrdinalIgnoreCase))
                throw new DslException("GH_USEROBJECT_VERIFY_FAILED", $"round-trip incoerente (dataLen={dataLen}, category='{category}')");

            return new CreateUoResult
            {
                Created = true,
                Name = name,
                Category = "veldetix",
                SubCategory = string.IsNullOrWhiteSpace(subCategory) ? "Robohino" : subCategory,
                Path = uoPath,
                DataLen = dataLen,
                BaseGuid = guid,
            };
        }

        /// <summary>
        /// Pure check that never throws. The other entry points throw GH_NOT_LOADED instead.
        /// </summary>
        public static bool IsGrasshopperLoaded() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => string.Equals(a.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase));

        /// <summary>UserObject di categoria veldetix nella cartella UserObjects di default; cache per file + mtime.</summary>
        public static List<GhUserObjectInfo> ListVeldetixUserObjects()
        {
            // Returns veldetix-category entries from the default UserObjects folder. Results are
            // memoised in the static _uoCache, keyed by full path and last-write ticks.
            var asm = GhAssembly();
            var type = asm.GetType("Grasshopper.Kernel.GH_UserObject") ?? throw new DslException("GH_REFLECTION", "GH_UserObject type assente");
            var folder = asm.GetType("Grasshopper.Folders")?.GetProperty("DefaultUserObjectFolder", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string
                         ?? throw new DslException("GH_REFLECTION", "DefaultUserObjectFolder non risolto");
            var list = new List<GhUserObjectInfo>();
            // A missing folder yields an empty list without touching the cache.
            if (!Directory.Exists(folder)) return list;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fi in new DirectoryInfo(folder).GetFiles("*.ghuser"))
            {
                // Every file on disk is recorded, including non-veldetix and unreadable ones, so
                // the prune step below keeps their cache entries.
                seen.Add(fi.FullName);
                var ticks = fi.LastWriteTimeUtc.Ticks;
                // A hit needs the same path and identical UTC last-write ticks. Touching a file
                // forces a reparse on the next call.
                if (_uoCache.TryGetValue(fi.FullName, out var cached) && cached.Ticks == ticks)
                {
                    // Cached null entries mark files that are not veldetix or failed to load. They
                    // are skipped without being opened again.
                    if (cached.Info != null) list.Add(cached.Info);
                    continue;
                }
                // Each file is loaded through the path constructor. Load errors are caught and
                // cached as null like any other non-match.
                GhUserObjectInfo? info = null;
                try
                {
                    var uo = Activator.CreateInstance(type, fi.FullName);
                    var desc = uo != null ? Prop(uo, "Description") : null;
                    var category = desc != null ? Prop(desc, "Category") as string : null;
                    // The category comparison is case-insensitive and matches the category that
                    // CreateUserObject writes.
                    if (desc != null && string.Equals(category, "veldetix", StringComparison.OrdinalIgnoreCase))
                    {
                        // Name falls back to the file name without its extension when
                        // Description.Name is missing.
                        info = new GhUserObjectInfo
                        {
                            Name = Prop(desc, "Name") as string ?? Path.GetFileNameWithoutExtension(fi.FullName),
                            SubCategory = Prop(desc, "SubCategory") as string,
                            NickName = Prop(desc, "NickName") as string,
                            Description = Prop(desc, "Description") as string,
                        };
                    }
                }
                catch { info = null; }
                // Stored whether or not info is null, so each file is parsed at most once per
                // modification time.
                _uoCache[fi.FullName] = (ticks, info);
                if (info != null) list.Add(info);
            }
            // Every file seen in this pass now has a cache entry. A cache larger than seen
            // therefore means some entries belong to files that no longer exist.
            if (_uoCache.Count > seen.Count)
            {
                // The key list is copied with ToList before removal, because the dictionary cannot
                // be changed while it is being enumerated.
                foreach (var key in _uoCache.Keys.Where(k => !seen.Contains(k)).ToList()) _uoCache.Remove(key);
            }
            return list;
        }

        /// <summary>Snapshot dei .ghuser nella cartella UserObjects di default (nome file + mtime).
        /// Vuoto se Grasshopper non è caricato o la cartella non esiste.</summary>
        public static HashSet<string> UserObjectSnapshot()
        {
            // Each entry is "file name|last-write ticks", for example "Box.ghuser|12345".
            // Comparing two snapshots with set operations shows files that were added, deleted or
            // rewritten.
            var snap = new HashSet<string>(StringComparer.Ordinal);
            string? folder;
            // Any failure here, including Grasshopper not loaded, yields an empty snapshot instead
            // of an exception.
            try { folder = GhAssembly().GetType("Grasshopper.Folders")?.GetProperty("DefaultUserObjectFolder", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string; }
            catch { return snap; }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return snap;
            try
            {
                // Only the file name is stored, not the path. Ordinal comparison makes a change in
                // letter case count as a different entry.
                foreach (var fi in new DirectoryInfo(folder).GetFiles("*.ghuser")) snap.Add(fi.Name + "|" + fi.LastWriteTimeUtc.Ticks.ToString());
            }
            catch { /* I/O transitorio: snapshot incompleto */ }
            return snap;
        }

        /// <summary>
        /// Classifica un valore di output: scalari e stringhe nel bucket, geometrie BAKATE nel
        /// RhinoDoc con il Guid in <see cref="GhResult.Ids"/>.
        /// </summary>
        private static void ClassifyAndBake(object? val, RhinoDoc doc, GhResult res, List<object> bucket)
        {
            // Order matters. The RhinoCommon struct cases are tested before the GeometryBase
            // catch-all, and anything unmatched falls through to its ToString text.
            switch (val)
            {
                case null: break;
                // All numeric kinds are stored as double, so callers see one numeric type.
                // Example: a boxed int 3 becomes 3.0.
                case double d: bucket.Add(d); break;
                case int i: bucket.Add((double)i); break;
                case long l: bucket.Add((double)l); break;
                // Converting decimal to double cannot overflow but may lose precision.
                case decimal dec: bucket.Add((double)dec); break;
                case bool b: bucket.Add(b); break;
                case string s: bucket.Add(s); break;
                case Point3d pt:
                    // Struct geometry has no GeometryBase form, so each kind is added through its
                    // own dedicated call.
                    res.Ids.Add(doc.Objects.AddPoint(pt)); break;
                case Line line:
                    res.Ids.Add(doc.Objects.AddLine(line)); break;
                case Circle circle:
                    res.Ids.Add(doc.Objects.AddCircle(circle)); break;
                case Arc arc:
                    res.Ids.Add(doc.Objects.AddArc(arc)); break;
                case Polyline poly:
                    res.Ids.Add(doc.Objects.AddPolyline(poly)); break;
                case Rectangle3d rect:
                    // A rectangle is baked as a closed polyline, not as a rectangle object.
                    res.Ids.Add(doc.Objects.AddPolyline(rect.ToPolyline())); break;
                case GeometryBase geo:
                    {
                        var gid = BakeGeometry(doc, geo);
                        // A GeometryBase that BakeGeometry does not handle leaves a placeholder
                        // string naming the type in the value list, so the output still shows
                        // something.
                        if (gid != Guid.Empty) res.Ids.Add(gid);
                        else bucket.Add($"<{geo.GetType().Name} non bakabile>");
                        break;
                    }
                default:
                    // Any other value, for example a vector, is stored as its ToString text.
                    bucket.Add(val.ToString());
                    break;
            }
        }

        /// <summary>
        /// Both comparisons are case-insensitive. A missing Name or NickName counts as no match
        /// rather than an error.
        /// </summary>
        private static bool NameOrNickEquals(object param, string key) =>
            string.Equals(Prop(param, "Name") as string, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Prop(param, "NickName") as string, key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Imposta il valore PERSISTENTE di un param (quello che un componente GH usa come input).
        /// SetPersistentData dipende dal tipo del param → reflection; un param senza SetPersistentData
        /// → GH_INPUT_SET errore tipizzato.
        /// </summary>
        private static void SetPersistent(object param, object value)
        {
            // Takes the first public SetPersistentData overload with one parameter. Its argument
            // is an array holding the single value, built at the end of this method.
            var setter = param.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "SetPersistentData" && m.GetParameters().Length == 1);
            if (setter == null) throw new DslException("GH_INPUT_SET", $"il param '{Prop(param, "Name")}' non supporta SetPersistentData");
            // svuota prima il persistente
            var pd = param.GetType().GetProperty("PersistentData")?.GetValue(param);
            // Clearing first means the single value below is the only persistent item, rather than
            // being added beside older data. A parameter without PersistentData or Clear skips
            // this step.
            pd?.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "Clear" && m.GetParameters().Length == 0)?.Invoke(pd, null);
            // The outer array is the Invoke argument list; the inner array is the one argument,
            // holding the single value.
            setter.Invoke(param, new object[] { new object[] { value } });
        }

        /// <summary>Bake di una GeometryBase nel RhinoDoc attivo; Guid.Empty se tipo non supportato.</summary>
        private static Guid BakeGeometry(RhinoDoc doc, GeometryBase g) => g switch
        {
            Point p => doc.Objects.AddPoint(p.Location),
            Curve c => doc.Objects.AddCurve(c),
            Brep b => doc.Objects.AddBrep(b),
            Mesh m => doc.Objects.AddMesh(m),
            Extrusion e => doc.Objects.AddExtrusion(e),
            Surface s => doc.Objects.AddSurface(s),
            _ => Guid.Empty,
        };

        /// <summary>`Grasshopper.Instances.ActiveCanvas.Document` via reflection, con fallback sul DocumentServer.</summary>
        private static object GetActiveGhDocument()
        {
            // Looks up the loaded Grasshopper assembly the same way GhAssembly does, with its own
            // error message.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase))
                      ?? throw new DslException("GH_NOT_LOADED", "Grasshopper non e' caricato in questo processo Rhino (apri Grasshopper)");
            var instancesT = asm.GetType("Grasshopper.Instances") ?? throw new DslException("GH_NOT_LOADED", "tipo Grasshopper.Instances non risolto");
            // No canvas, or a canvas without a document, leaves doc null and moves on to the
            // fallback.
            var canvas = instancesT.GetProperty("ActiveCanvas", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
            var doc = canvas != null ? Prop(canvas, "Document") : null;
            if (doc is null)
            {
                // fallback: il primo GH_Document nel DocumentServer
                var server = instancesT.GetProperty("DocumentServer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                if (server != null)
                {
                    // Enumeration is tried first. The first non-null element becomes the document.
                    if (server is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var d in enumerable) { if (d != null) { doc = d; break; } }
                    }
                    // Used only when enumeration found nothing: the indexer get_Item(int) is tried
                    // at index 0.
                    if (doc is null && Prop(server, "Count") is int cnt && cnt > 0)
                    {
                        doc = server.GetType().GetMethod("get_Item", new[] { typeof(int) })?.Invoke(server, new object[] { 0 });
                    }
                }
            }
            return doc ?? throw new DslException("GH_NO_DOCUMENT", "nessuna definizione Grasshopper aperta NEL PROCESSO di Veldetix (l'integrazione in-process richiede Veldetix e GH nello stesso processo Rhino)");
        }

        /// <summary>
        /// NickName only, case-insensitive. Objects without a readable NickName never match.
        /// </summary>
        private static bool NickEquals(object docObject, string nick) =>
            string.Equals(Prop(docObject, "NickName") as string, nick, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null both for a missing property and for a property whose value is null. Callers
        /// cannot tell these apart.
        /// </summary>
        private static object? Prop(object o, string name) => o.GetType().GetProperty(name)?.GetValue(o);
        /// <summary>
        /// Picks the first public instance method with a matching name and argument count, ignoring
        /// parameter types. When overloads share a count, reflection order decides which one runs.
        /// </summary>
        private static object? CallByName(object o, string name, params object[] args)
        {
            // A missing method throws GH_REFLECTION naming the method and arity, instead of
            // returning null.
            var method = o.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length)
                ?? throw new DslException("GH_REFLECTION", $"metodo {name}({args.Length}) assente su {o.GetType().Name}");
            try { return method.Invoke(o, args); }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Re-throws the real inner exception with its original stack, so callers and their
                // error messages see the Grasshopper error, not the reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                throw; // non raggiungibile: Capture+Throw lancia, ma il compilatore lo vuole
            }
        }
        /// <summary>
        /// Zero-argument form of CallByName.
        /// </summary>
        private static object? CallByName0(object o, string name) => CallByName(o, name);

        /// <summary>
        /// A missing property is ignored silently. Callers that need a value to be set must check
        /// it afterwards.
        /// </summary>
        private static void SetProp(object o, string name, object value) => o.GetType().GetProperty(name)?.SetValue(o, value);

        /// <summary>
        /// Shared lookup of the Grasshopper assembly by simple name, any case. Throws GH_NOT_LOADED
        /// when it is absent.
        /// </summary>
        private static Assembly GhAssembly() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase))
            ?? throw new DslException("GH_NOT_LOADED", "Grasshopper non e' caricato in questo processo Rhino (apri Grasshopper)");

        /// <summary>Proxy per nome (Desc.Name) o guid tra i caricati nel ComponentServer.</summary>
        private static object FindProxy(Assembly asm, string compRef)
        {
            // Used only by CreateUserObject: it matches loaded proxies and never falls back to
            // .ghuser files.
            var instances = asm.GetType("Grasshopper.Instances") ?? throw new DslException("GH_NOT_LOADED", "Grasshopper.Instances assente");
            var server = instances.GetProperty("ComponentServer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                         ?? throw new DslException("GH_NOT_LOADED", "ComponentServer assente");
            var proxies = Prop(server, "ObjectProxies") as System.Collections.IEnumerable
                          ?? throw new DslException("GH_REFLECTION", "ObjectProxies assente");
            // A reference that parses as a Guid is matched only by guid, never by name, even if no
            // proxy has that guid.
            bool isGuid = Guid.TryParse(compRef, out var g);
            foreach (var p in proxies)
            {
                // Proxies whose Guid property is missing or not a Guid are skipped.
                if (isGuid) { if (!(Prop(p!, "Guid") is Guid pg)) continue; if (pg != g) continue; return p!; }
                var desc = Prop(p!, "Desc");
                // Name matching is case-insensitive, and the first proxy in server order wins.
                if (desc != null && string.Equals(Prop(desc, "Name") as string, compRef, StringComparison.OrdinalIgnoreCase)) return p!;
            }
            throw new DslException("GH_PROXY_NOT_FOUND", $"nessun componente/UserObject '{compRef}' nel ComponentServer");
        }

        /// <summary>Istanza per ref: proxy caricato nel ComponentServer (per nome o guid) oppure, per nome,
        /// un file .ghuser nella cartella UserObjects. I proxy vincono sui file.</summary>
        private static object InstantiateByRefOrFile(Assembly asm, string compRef)
        {
            var instances = asm.GetType("Grasshopper.Instances") ?? throw new DslException("GH_NOT_LOADED", "Grasshopper.Instances assente");
            var server = instances.GetProperty("ComponentServer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                         ?? throw new DslException("GH_NOT_LOADED", "ComponentServer assente");
            var proxies = Prop(server, "ObjectProxies") as System.Collections.IEnumerable
                          ?? throw new DslException("GH_REFLECTION", "ObjectProxies assente");
            // Uses the same guid-or-name rule as FindProxy, but it returns a new instance and, for
            // names only, also searches .ghuser files.
            bool isGuid = Guid.TryParse(compRef, out var g);
            foreach (var p in proxies)
            {
                bool match;
                if (isGuid) match = Prop(p!, "Guid") is Guid pg && pg == g;
                else
                {
                    var desc = Prop(p!, "Desc");
                    match = desc != null && string.Equals(Prop(desc, "Name") as string, compRef, StringComparison.OrdinalIgnoreCase);
                }
                // The first matching proxy is instantiated straight away, so a loaded component
                // always takes precedence over a file with the same name.
                if (match) return CallByName(p!, "CreateInstance") ?? throw new DslException("GH_REFLECTION", "CreateInstance ha dato null");
            }
            // Guid references never reach the file search. A guid that matches no proxy goes
            // straight to the final error.
            if (!isGuid)
            {
                var uoFile = FindUserObjectFileByName(asm, compRef);
                // The matched user object creates its component through InstantiateObject.
                if (uoFile != null) return CallByName(uoFile, "InstantiateObject") ?? throw new DslException("GH_REFLECTION", "InstantiateObject (dal file) ha dato null");
            }
            throw new DslException("GH_PROXY_NOT_FOUND", $"'{compRef}' non trovato: ne' come proxy caricato in Grasshopper, ne' come .ghuser nella cartella UserObjects.");
        }

        /// <summary>Risolve un .ghuser in DefaultUserObjectFolder per Description.Name (case-insensitive) SENZA Reload.</summary>
        private static object? FindUserObjectFileByName(Assembly asm, string name)
        {
            // Each .ghuser file in the folder is loaded in turn until one matches, without any
            // caching.
            var type = asm.GetType("Grasshopper.Kernel.GH_UserObject") ?? throw new DslException("GH_REFLECTION", "GH_UserObject type assente");
            var folder = asm.GetType("Grasshopper.Folders")?.GetProperty("DefaultUserObjectFolder", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string;
            // A missing or empty folder path means no match, not an error.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            foreach (var f in Directory.GetFiles(folder, "*.ghuser"))
            {
                try
                {
                    var uo = Activator.CreateInstance(type, f);
                    var desc = uo != null ? Prop(uo, "Description") : null;
                    // Returns the loaded user object itself; the caller instantiates from it. The
                    // first file whose Description.Name matches, in any case, wins.
                    if (desc != null && string.Equals(Prop(desc, "Name") as string, name, StringComparison.OrdinalIgnoreCase)) return uo;
                }
                catch { /* file non valido → skip */ }
            }
            // Null tells InstantiateByRefOrFile to throw GH_PROXY_NOT_FOUND.
            return null;
        }

        /// <summary>
        /// Static and shared by every call of ListVeldetixUserObjects in the process. Values are
        /// the last-write ticks and the parsed info, with null meaning not a veldetix user object.
        /// </summary>
        private static readonly Dictionary<string, (long Ticks, GhUserObjectInfo? Info)> _uoCache = new();

        /// <summary>
        /// Result shared by Run and RunInstantiated.
        /// </summary>
        public sealed class GhResult
        {
            /// <summary>
            /// Ids of baked objects in the order they were added across all outputs. Each one is
            /// tagged as AI-created before the result is returned.
            /// </summary>
            public List<Guid> Ids { get; } = new();
            /// <summary>
            /// Values hold scalars, strings and placeholder text per output name. Baked geometry
            /// appears only in Ids, not here.
            /// </summary>
            public Dictionary<string, List<object>> Values { get; } = new();
        }

        /// <summary>
        /// Returned only after the file has been saved and reloaded successfully.
        /// </summary>
        public sealed class CreateUoResult
        {
            /// <summary>
            /// Always set to true when returned, since failures throw instead.
            /// </summary>
            public bool Created { get; set; }
            public string Name { get; set; } = "";
            public string Category { get; set; } = "veldetix";
            public string? SubCategory { get; set; }
            public string Path { get; set; } = "";
            /// <summary>
            /// Length of the serialised data read back from the saved file, always greater than 0
            /// in a returned result.
            /// </summary>
            public int DataLen { get; set; }
            /// <summary>
            /// Guid of the component the user object was built from, or Guid.Empty if it could not
            /// be read.
            /// </summary>
            public Guid BaseGuid { get; set; }
        }

        /// <summary>
        /// Item returned by ListVeldetixUserObjects, built from the description stored in a .ghuser
        /// file.
        /// </summary>
        public sealed class GhUserObjectInfo
        {
            /// <summary>
            /// Falls back to the file name without extension when the description has no name.
            /// </summary>
            public string Name { get; set; } = "";
            public string? SubCategory { get; set; }
            /// <summary>
            /// May be null when the description does not provide it.
            /// </summary>
            public string? NickName { get; set; }
            /// <summary>
            /// May be null when the description does not provide it.
            /// </summary>
            public string? Description { get; set; }
        }
    }
}
