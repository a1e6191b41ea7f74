/*
 * Registers DSL verbs that add Standard or physically based materials to the active document's
 * material table, assign a material by index to an object or a layer, and list the table. Creation
 * verbs return the table index and the assign verbs take that same index, so a material is created
 * first and assigned afterwards. Each verb obtains the document through Doc, which fails with
 * ENGINE when no document is open.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Veldetix.Core;

namespace Veldetix.Dsl;

// Materiali (Standard + PBR) e assegnazione. Tutto in RhinoUi.Invoke.
public static class MaterialVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("material_create", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            // The name falls back to a fixed default when absent; nothing here makes names unique.
            var mat = new Material { Name = Args.StrOpt(a, "name") ?? "VeldetixMaterial" };
            var rgb = Rgb(a, "color");
            if (rgb != null)
            {
                mat.DiffuseColor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            }
            if (a.ContainsKey("gloss"))
            {
                // gloss is a fraction scaled to the shine range: 0.5 gives half of
                // Material.MaxShine and 1 gives the maximum.
                mat.Shine = Args.Num(a, "gloss") * Material.MaxShine;
            }
            if (a.ContainsKey("transparency"))
            {
                mat.Transparency = Args.Num(a, "transparency");
            }
            var tex = Args.StrOpt(a, "texture");
            if (tex != null)
            {
                // texture and bump are passed to the material as given, as bitmap and bump texture
                // file names.
                mat.SetBitmapTexture(tex);
            }
            var bump = Args.StrOpt(a, "bump");
            if (bump != null)
            {
                mat.SetBumpTexture(bump);
            }
            // The table index is returned unchanged and is the value that material_assign and
            // material_assign_layer take.
            var idx = doc.Materials.Add(mat);
            return (object)GeoHelp.Dict(("index", (double)idx), ("name", mat.Name));
        }));

        v.Register("material_pbr", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var mat = new Material { Name = Args.StrOpt(a, "name") ?? "VeldetixPBR" };
            // The material is converted first so that PhysicallyBased exposes the PBR settings
            // edited below.
            mat.ToPhysicallyBased();
            var pbr = mat.PhysicallyBased;
            var rgb = Rgb(a, "base_color");
            if (rgb != null)
            {
                // Byte channels are scaled to 0–1 floats with full alpha: 255,128,0 becomes 1,
                // about 0.502, 0, 1.
                pbr.BaseColor = new Color4f(rgb[0] / 255f, rgb[1] / 255f, rgb[2] / 255f, 1f);
            }
            if (a.ContainsKey("metallic"))
            {
                pbr.Metallic = Args.Num(a, "metallic");
            }
            if (a.ContainsKey("roughness"))
            {
                pbr.Roughness = Args.Num(a, "roughness");
            }
            var idx = doc.Materials.Add(mat);
            return (object)GeoHelp.Dict(("index", (double)idx), ("name", mat.Name), ("pbr", true));
        }));

        v.Register("material_assign", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var id = Args.Guid(a, "id");
            var mi = Args.Int(a, "material_index");
            var ro = doc.Objects.FindId(id);
            if (ro == null)
            {
                throw new DslException("ARG_INVALID", $"material_assign: id non trovato {id}");
            }
            var attr = ro.Attributes.Duplicate();
            // The material source is switched to the object so the index set next is used instead
            // of the layer's material.
            attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            attr.MaterialIndex = mi;
            // Attributes are edited on a copy and written back with ModifyAttributes.
            doc.Objects.ModifyAttributes(id, attr, true);
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("ok", true), ("id", id.ToString()), ("material_index", (double)mi));
        }));

        v.Register("material_assign_layer", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var ln = Args.Str(a, "layer");
            var layer = doc.Layers.FindName(ln)
                ?? throw new DslException("ARG_INVALID", "layer assente: " + ln);
            layer.RenderMaterialIndex = Args.Int(a, "material_index");
            // The changed layer is committed at its own index; a missing layer name already failed
            // above with ARG_INVALID.
            doc.Layers.Modify(layer, layer.Index, true);
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("ok", true), ("layer", layer.Name));
        }));

        v.Register("list_materials", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var list = new List<object>();
            for (var i = 0; i < doc.Materials.Count; i++)
            {
                var m = doc.Materials[i];
                // Deleted slots are skipped, so indices can have gaps and count is the number of
                // live materials, not Materials.Count.
                if (m.IsDeleted)
                {
                    continue;
                }
                list.Add(GeoHelp.Dict(
                    ("index", (double)i),
                    ("name", m.Name),
                    ("diffuse", new double[] { m.DiffuseColor.R, m.DiffuseColor.G, m.DiffuseColor.B })));
            }
            return (object)GeoHelp.Dict(("materials", list), ("count", (double)list.Count));
        }));
    }

    private static RhinoDoc Doc() => RhinoDoc.ActiveDoc
        ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");

    private static int[] Rgb(Dictionary<string, object> a, string key)
    {
        if (!a.TryGetValue(key, out var raw) || raw is not List<object> l || l.Count < 3)
        {
            return null;
        }
        return l.Select(x => System.Convert.ToInt32(x)).ToArray();
    }
}
