/*
 * Stores and reads an object's origin tag as a user string under Key.
 */
using System;
using Rhino;
using Rhino.DocObjects;

namespace Veldetix.Perception;

/// <summary>Read/write della tag di proveniance nel UserString 'veldetix.origin' di ogni oggetto Rhino.</summary>
public static class Provenance
{
    public const string Key = "veldetix.origin";

    /// <summary>
    /// Does nothing when the id is not found. Otherwise it writes a duplicated attribute set back
    /// through ModifyAttributes.
    /// </summary>
    public static void Write(RhinoDoc doc, Guid id, OriginTag tag)
    {
        var obj = doc.Objects.FindId(id);
        if (obj == null) return;
        var attrs = obj.Attributes.Duplicate();
        attrs.SetUserString(Key, tag.ToString());
        doc.Objects.ModifyAttributes(id, attrs, true);
    }

    public static OriginTag Read(RhinoObject obj)
    {
        var s = obj?.Attributes?.GetUserString(Key);
        // Returns Baseline when the object, its attributes or the string is missing, or the text
        // is not a tag name.
        return Enum.TryParse<OriginTag>(s, out var t) ? t : OriginTag.Baseline;
    }

    public static OriginTag Read(RhinoDoc doc, Guid id)
    {
        var obj = doc.Objects.FindId(id);
        return obj != null ? Read(obj) : OriginTag.Baseline;
    }
}
