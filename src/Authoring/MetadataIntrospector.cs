/*
 * Looks up a type by name and returns its public methods and properties as sorted lists of
 * strings, or found=false with the name as given. Type.GetType is tried first, then the
 * RhinoCommon assembly, then the core library assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetix.Authoring;

/// <summary>Metadata introspection: returns a summary of the public API surface of a RhinoCommon/.NET type —
/// public instance/static method signatures (names + types only, sorted, de-duplicated, at most 150) and public
/// property names with their types.</summary>
public static class MetadataIntrospector
{
    public static Dictionary<string, object?> Inspect(string typeName)
    {
        var type = ResolveType(typeName);
        if (type == null)
            return new Dictionary<string, object?> { ["found"] = false, ["type"] = typeName };

        // IsSpecialName drops property accessors, operators and event add/remove methods. Short
        // type names let Distinct merge overloads whose parameter types differ only by namespace.
        // Take(150) runs after sorting, so methods past the first 150 in alphabetical order are
        // dropped.
        var methods = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
            .Where(m => !m.IsSpecialName)
            .Select(m => $"{m.ReturnType.Name} {m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})")
            .Distinct().OrderBy(s => s).Take(150).ToList();
        var props = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
            .Select(p => $"{p.PropertyType.Name} {p.Name}").Distinct().OrderBy(s => s).ToList();

        return new Dictionary<string, object?>
        {
            ["found"] = true,
            ["type"] = type.FullName,
            ["methods"] = methods.Cast<object?>().ToList(),
            ["properties"] = props.Cast<object?>().ToList(),
        };
    }

    private static Type? ResolveType(string name)
    {
        // A short name such as "Curve" fails here and falls through to the assembly scan.
        var direct = Type.GetType(name);
        if (direct != null) return direct;
        foreach (var asm in new[] { typeof(Rhino.RhinoDoc).Assembly, typeof(object).Assembly })
        {
            // This tries an exact full-name lookup first, then matches the simple name. When
            // several types share a simple name, the first in GetTypes order wins.
            var t = asm.GetType(name) ?? asm.GetTypes().FirstOrDefault(x => x.Name == name || x.FullName == name);
            if (t != null) return t;
        }
        return null;
    }
}
