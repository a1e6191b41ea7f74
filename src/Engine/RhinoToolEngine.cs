/*
 * Implements the IToolEngine drawing, editing and query operations against the active Rhino
 * document. Each public method runs its body through RhinoUi.Invoke with RhinoUi.DefaultTimeoutMs,
 * gets the document through Doc, works through doc.Objects, reports new or changed IDs to
 * VeldetixContext, and redraws the views. Creation methods share Attr and EnsureLayer for layer
 * placement and NotEmpty to turn a failed add into an exception. Move, Rotate and Scale go through
 * Xform, which replaces the object under a new ID. The query methods at the end return ObjInfo,
 * PropInfo or bounding-box arrays and leave the document unchanged.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Engine;
using Veldetix.Perception;

namespace Veldetix.Engine {

/// <summary>Implementazione di IToolEngine sul documento Rhino attivo; ogni operazione gira nel main thread Rhino.
/// Ogni geometria creata via engine viene taggata ai_created (origin="ai").</summary>
public sealed class RhinoToolEngine : IToolEngine {

    // I tool operano sul documento attivo.
    static RhinoDoc Doc => RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("nessun RhinoDoc attivo");
    /// <summary>
    /// X and Y come from the first two entries, and Z defaults to 0 for two-element input, so [3,4]
    /// becomes (3,4,0); fewer than two entries throws IndexOutOfRangeException.
    /// </summary>
    static Point3d P(double[] v) => new(v[0], v[1], v.Length > 2 ? v[2] : 0);
    /// <summary>
    /// The layer is changed only for a non-empty name, so null or "" keeps the layer that
    /// CreateDefaultAttributes picks; InsertBlock relies on this by passing null.
    /// </summary>
    ObjectAttributes Attr(RhinoDoc doc, string layer) {
        var a = doc.CreateDefaultAttributes();
        if (!string.IsNullOrEmpty(layer)) a.LayerIndex = EnsureLayer(doc, layer);
        return a;
    }
    /// <summary>
    /// Looks the layer up by name and creates it, colored black, only if it is missing, so repeated
    /// calls with the same name reuse one layer.
    /// </summary>
    static int EnsureLayer(RhinoDoc doc, string layer) {
        var lyr = doc.Layers.FindName(layer);
        return lyr is not null ? lyr.Index : doc.Layers.Add(layer, System.Drawing.Color.Black);
    }
    /// <summary>
    /// Turns a Guid.Empty result from an add call into an InvalidOperationException that names the
    /// operation.
    /// </summary>
    static Guid NotEmpty(Guid id, string what) => id != Guid.Empty ? id : throw new InvalidOperationException($"{what}: Guid.Empty");

    public Guid CreateLine(double[] a, double[] b, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var id = doc.Objects.AddLine(new Line(P(a), P(b)), Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddLine");
    }, RhinoUi.DefaultTimeoutMs);

    public Guid CreateCircle(double[] center, double radius, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var id = doc.Objects.AddCircle(new Circle(P(center), radius), Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddCircle");
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Builds a closed five-point polyline in the horizontal plane at the corner's Z; corner (0,0),
    /// width 2, height 1 gives (0,0),(2,0),(2,1),(0,1),(0,0), and negative sizes extend toward -X
    /// or -Y.
    /// </summary>
    public Guid CreateRectangle(double[] corner, double width, double height, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var p0 = P(corner);
        var pl = new Polyline(new[] { p0, new Point3d(p0.X + width, p0.Y, p0.Z), new Point3d(p0.X + width, p0.Y + height, p0.Z), new Point3d(p0.X, p0.Y + height, p0.Z), p0 });
        var id = doc.Objects.AddPolyline(pl, Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddRectangle");
    }, RhinoUi.DefaultTimeoutMs);

    public Guid CreatePolyline(double[][] points, bool closed, string layer, bool allowSelfIntersect) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var pts = new List<Point3d>();
        foreach (var p in points) pts.Add(P(p));
        // Appends the first point only when the last point is more than 1e-9 away, so input that
        // already ends on its start is not doubled.
        if (closed && pts.Count > 0 && pts[0].DistanceTo(pts[^1]) > 1e-9) pts.Add(pts[0]);
        var pl = new Polyline(pts);
        // Unless self-intersection is allowed, the curve is tested with the model tolerance and
        // rejected with SELF_INTERSECT before anything is added to the document.
        if (!allowSelfIntersect) {
            var xings = Rhino.Geometry.Intersect.Intersection.CurveSelf(pl.ToPolylineCurve(), doc.ModelAbsoluteTolerance);
            if (xings != null && xings.Count > 0)
                throw new DslException("SELF_INTERSECT", $"polilinea auto-intersecante ({xings.Count} punti): rifiutata. Usa allow_self_intersect=true se voluto.");
        }
        var id = doc.Objects.AddPolyline(pl, Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddPolyline");
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// The arc lies in a plane parallel to world XY through the center, and angles are measured
    /// from that plane's X axis; 0 to 90 degrees runs from center+(r,0) to center+(0,r).
    /// </summary>
    public Guid CreateArc(double[] center, double radius, double startDeg, double endDeg, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var plane = new Plane(P(center), Vector3d.ZAxis);
        var a = new Arc(new Circle(plane, radius), new Interval(RhinoMath.ToRadians(startDeg), RhinoMath.ToRadians(endDeg)));
        var id = doc.Objects.AddArc(a, Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddArc");
    }, RhinoUi.DefaultTimeoutMs);

    public Guid CreateText(double[] point, string content, double height, string layer, string? font = null) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var plane = new Plane(P(point), Vector3d.ZAxis);
        var dimstyle = doc.DimStyles.Current;
        // A DimensionScale at or below 1e-9 is treated as 1, which keeps the division below from
        // blowing up.
        double dimScale = dimstyle.DimensionScale; if (dimScale <= 1e-9) dimScale = 1;
        var te = TextEntity.Create(content, plane, dimstyle, false, 0, 0);
        // The font is replaced only when FromQuartetProperties finds one; otherwise the dimension
        // style's font stays.
        if (font != null) { var f = Rhino.DocObjects.Font.FromQuartetProperties(font, false, false); if (f != null) te.Font = f; }
        // The height is divided by the style's DimensionScale; height 5 with scale 2 sets
        // TextHeight to 2.5.
        te.TextHeight = height / dimScale;
        var id = doc.Objects.AddText(te, Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddText");
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// The origin is read before transforming because deleteOriginal replaces the object under a
    /// new ID; callers must keep using the returned ID, since the old one no longer exists.
    /// </summary>
    private Guid Xform(Guid id, Transform xf, string what) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var origin = VeldetixContext.ReadOrigin(doc, id);
        var newId = doc.Objects.Transform(id, xf, true);   // deleteOriginal=true → ID NUOVO
        if (newId == Guid.Empty) throw new InvalidOperationException($"{what}: id non trovato {id}");
        VeldetixContext.OnTransformed(id, newId, origin);   // origine propagata al nuovo ID
        doc.Views.Redraw();
        return newId;
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Z of the delta defaults to 0, as in P.
    /// </summary>
    public Guid Move(Guid id, double[] delta) => Xform(id, Transform.Translation(new Vector3d(delta[0], delta[1], delta.Length > 2 ? delta[2] : 0)), "Move");
    /// <summary>
    /// Rotation is about the vertical axis through center; with the right-hand rule about +Z,
    /// positive angles turn counter-clockwise seen from above.
    /// </summary>
    public Guid Rotate(Guid id, double angleDeg, double[] center) => Xform(id, Transform.Rotation(RhinoMath.ToRadians(angleDeg), Vector3d.ZAxis, P(center)), "Rotate");
    public Guid Scale(Guid id, double factor, double[] center) => Xform(id, Transform.Scale(P(center), factor), "Scale");

    /// <summary>
    /// Unlike Xform, the source object stays, and the copy is tagged as AI-created instead of
    /// inheriting the source's origin.
    /// </summary>
    public Guid Copy(Guid id, double[] delta) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var xf = Transform.Translation(new Vector3d(delta[0], delta[1], delta.Length > 2 ? delta[2] : 0));
        var newId = doc.Objects.Transform(id, xf, false);   // deleteOriginal=false → originale + NUOVO ID
        if (newId == Guid.Empty) throw new InvalidOperationException($"Copy: id non trovato {id}");
        VeldetixContext.TagAiCreated(newId);   // nuovo ID → ai_created + origin="ai"
        doc.Views.Redraw();
        return newId;
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Deletes quietly and tells VeldetixContext only when Rhino reports success; the flag is
    /// returned as is.
    /// </summary>
    public bool Delete(Guid id) => RhinoUi.Invoke(() => { var doc = Doc; var ok = doc.Objects.Delete(id, true); if (ok) VeldetixContext.OnDeleted(id); doc.Views.Redraw(); return ok; }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Offsets in the world XY plane with sharp corners and keeps only the first resulting curve;
    /// the copied attributes give it the source's layer, color and linetype.
    /// </summary>
    public Guid Offset(Guid id, double distance) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"Offset: id non trovato {id}");
        if (obj.Geometry is not Curve crv) throw new InvalidOperationException("Offset richiede una curva");
        var parts = crv.Offset(Plane.WorldXY, distance, doc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);
        if (parts == null || parts.Length == 0) throw new InvalidOperationException("Offset non ha prodotto curve");
        var newId = doc.Objects.AddCurve(parts[0], obj.Attributes.Duplicate());
        VeldetixContext.TagAiCreated(newId);
        doc.Views.Redraw();
        return NotEmpty(newId, "Offset");
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Works on a duplicate of the attributes that is written back with ModifyAttributes, creating
    /// the layer if it is missing; the return value is Rhino's success flag.
    /// </summary>
    public bool SetLayer(Guid id, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"SetLayer: id non trovato {id}");
        var attr = obj.Attributes.Duplicate();
        attr.LayerIndex = EnsureLayer(doc, layer);
        var ok = doc.Objects.ModifyAttributes(id, attr, true);
        doc.Views.Redraw();
        return ok;
    }, RhinoUi.DefaultTimeoutMs);

    public bool SetColor(Guid id, int[] rgb) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"SetColor: id non trovato {id}");
        var attr = obj.Attributes.Duplicate();
        // Switching the color source to the object makes the color show regardless of the layer
        // color; rgb needs at least three entries in 0..255, or FromArgb throws.
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        var ok = doc.Objects.ModifyAttributes(id, attr, true);
        doc.Views.Redraw();
        return ok;
    }, RhinoUi.DefaultTimeoutMs);

    public bool SetLinetype(Guid id, string linetype) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"SetLinetype: id non trovato {id}");
        // An unknown linetype throws before the object's attributes are touched.
        var lt = doc.Linetypes.FindName(linetype) ?? throw new InvalidOperationException("linetype assente: " + linetype);
        var attr = obj.Attributes.Duplicate();
        attr.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
        attr.LinetypeIndex = lt.Index;
        var ok = doc.Objects.ModifyAttributes(id, attr, true);
        doc.Views.Redraw();
        return ok;
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// The dimension plane has X along p1→p2 and Y = ZAxis × X, so the offset is measured
    /// horizontally across the segment; p1=(0,0), p2=(10,0) gives Y=(0,1,0) and a dimension line
    /// through (5, offset).
    /// </summary>
    public Guid CreateDimension(double[] p1, double[] p2, double offset, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var a = P(p1);
        var b = P(p2);
        var ab = b - a;
        double len = ab.Length;
        if (len < RhinoMath.ZeroTolerance) throw new DslException("ARG_INVALID", "create_dimension: p1 e p2 coincidono");
        var xAxis = ab; xAxis.Unitize();
        var zc = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
        // For a segment along Z the cross product is zero and cannot be unitized, so world Y is
        // used as the plane's second axis.
        if (!zc.Unitize()) zc = Vector3d.YAxis;   // fallback segmento verticale
        var plane = new Plane(a, xAxis, zc);
        var p1l = new Point2d(0, 0);
        var p2l = new Point2d(len, 0);
        var pointOnDimLine = new Point2d(len / 2.0, offset);
        var dim = new LinearDimension(plane, p1l, p2l, pointOnDimLine);
        dim.DimensionStyleId = doc.DimStyles.Current.Id;
        var id = doc.Objects.AddLinearDimension(dim, Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddLinearDimension");
    }, RhinoUi.DefaultTimeoutMs);

    public Guid CreateHatch(Guid boundaryId, string pattern, double scale, double rotationDeg, string layer) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(boundaryId)
            ?? throw new DslException("ARG_INVALID", $"create_hatch: id non trovato {boundaryId}");
        if (obj.Geometry is not Curve crv)
            throw new DslException("ARG_INVALID", "create_hatch: la boundary deve essere una curva");
        // The boundary must be an existing closed curve; each failure has its own error code.
        if (!crv.IsClosed) throw new DslException("BOUNDARY_OPEN", "create_hatch: la boundary non e' chiusa");
        int pi;
        // With no pattern name, "Solid" is tried first, then the current pattern index if it is in
        // range, and only then a default Solid pattern is added to the document.
        if (string.IsNullOrEmpty(pattern)) {
            pi = doc.HatchPatterns.FindName("Solid")?.Index ?? -1;
            if (pi < 0) { int cur = doc.HatchPatterns.CurrentHatchPatternIndex; pi = (cur >= 0 && cur < doc.HatchPatterns.Count) ? cur : doc.HatchPatterns.Add(HatchPattern.Defaults.Solid); }
        } else {
            var hp = doc.HatchPatterns.FindName(pattern) ?? throw new DslException("ARG_INVALID", "create_hatch: pattern assente '" + pattern + "'");
            pi = hp.Index;
        }
        // A scale at or below zero falls back to 1, and only the first of the created hatches is
        // added.
        var hatches = Hatch.Create(crv, pi, RhinoMath.ToRadians(rotationDeg), scale <= 0 ? 1.0 : scale, doc.ModelAbsoluteTolerance);
        if (hatches == null || hatches.Length == 0)
            throw new DslException("ENGINE", "create_hatch: nessun hatch prodotto (boundary degenere?)");
        // Hatch.Create restituisce un array, non un ID → Doc.Objects.AddHatch
        var id = doc.Objects.AddHatch(hatches[0], Attr(doc, layer));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddHatch");
    }, RhinoUi.DefaultTimeoutMs);

    public Guid InsertBlock(string name, double[] point, double scale, double rotationDeg, Guid[] defineFromIds) => RhinoUi.Invoke(() => {
        var doc = Doc;
        int defIdx;
        // An existing definition with this name is reused and defineFromIds is then ignored;
        // otherwise one is built from duplicated geometry and attributes with the world origin as
        // base point, and the source objects stay in the document.
        var existing = doc.InstanceDefinitions.Find(name);
        if (existing != null) {
            defIdx = existing.Index;
        } else if (defineFromIds.Length > 0) {
            var geos = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();
            foreach (var gid in defineFromIds) {
                var ro = doc.Objects.FindId(gid)
                    ?? throw new DslException("ARG_INVALID", $"insert_block: id non trovato {gid}");
                geos.Add(ro.Geometry.Duplicate());
                attrs.Add(ro.Attributes.Duplicate());
            }
            defIdx = doc.InstanceDefinitions.Add(name, "", Point3d.Origin, geos, attrs);
            if (defIdx < 0) throw new DslException("ENGINE", "insert_block: creazione definizione '" + name + "' fallita");
        } else {
            throw new DslException("ARG_INVALID", "insert_block: definizione '" + name + "' assente e nessun define_from_ids");
        }
        var xf = Transform.Translation(new Vector3d(P(point)));
        // The factors are multiplied on the right, so a point is rotated, then scaled, then moved;
        // with scale 2, rotation 90 and point (10,0), block point (1,0) becomes (0,1), then (0,2),
        // then (10,2). Scales at or below zero are skipped.
        if (scale > 0 && Math.Abs(scale - 1.0) > RhinoMath.ZeroTolerance) xf = xf * Transform.Scale(Point3d.Origin, scale);
        if (Math.Abs(rotationDeg) > RhinoMath.ZeroTolerance) xf = xf * Transform.Rotation(RhinoMath.ToRadians(rotationDeg), Vector3d.ZAxis, Point3d.Origin);
        var id = doc.Objects.AddInstanceObject(defIdx, xf, Attr(doc, null));
        VeldetixContext.TagAiCreated(id);
        doc.Views.Redraw();
        return NotEmpty(id, "AddInstanceObject");
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// Each argument is optional: null leaves that attribute unchanged, while an empty layer or
    /// linetype is also skipped. An empty name, however, is written and clears the name.
    /// </summary>
    public bool ModifyEntity(Guid id, string? layer, int[]? rgb, string? linetype, string? name, bool? visible) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id)
            ?? throw new DslException("ARG_INVALID", $"modify_entity: id non trovato {id}");
        var attr = obj.Attributes.Duplicate();
        if (!string.IsNullOrEmpty(layer)) attr.LayerIndex = EnsureLayer(doc, layer);
        if (rgb != null) {
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.ObjectColor = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }
        if (!string.IsNullOrEmpty(linetype)) {
            // Nothing is written before ModifyAttributes, so an unknown linetype throws with the
            // object still unchanged.
            var lt = doc.Linetypes.FindName(linetype) ?? throw new DslException("ARG_INVALID", "modify_entity: linetype assente '" + linetype + "'");
            attr.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
            attr.LinetypeIndex = lt.Index;
        }
        if (name != null) attr.Name = name;
        if (visible.HasValue) attr.Visible = visible.Value;
        var ok = doc.Objects.ModifyAttributes(id, attr, true);
        doc.Views.Redraw();
        return ok;
    }, RhinoUi.DefaultTimeoutMs);

    /// <summary>
    /// An unknown ID returns a record with the existence flag false instead of throwing. Circles
    /// are checked before points, and any other geometry gets only its CLR type name.
    /// </summary>
    public ObjInfo GetObject(Guid id) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id);
        if (obj is null) return new ObjInfo(false, "", null, null);
        var geo = obj.Geometry;
        if (geo is Curve c && c.TryGetCircle(out var circle))
            return new ObjInfo(true, "Circle", circle.Radius, new[] { circle.Center.X, circle.Center.Y, circle.Center.Z });
        if (geo is Point pt)
            return new ObjInfo(true, "Point", null, new[] { pt.Location.X, pt.Location.Y, pt.Location.Z });
        return new ObjInfo(true, geo.GetType().Name, null, null);
    }, RhinoUi.DefaultTimeoutMs)!;

    public PropInfo GetProperties(Guid id) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id);
        if (obj is null) return new PropInfo(false, "", "", null, null, null, null);
        var geo = obj.Geometry;
        // The bounding box is the accurate one, and the layer name is read through the object's
        // layer index.
        var bb = geo.GetBoundingBox(true);
        var layerName = doc.Layers[obj.Attributes.LayerIndex].Name;
        double? radius = null, length = null;
        // Length is filled for any curve, and radius only when the curve is a circle.
        if (geo is Curve c) {
            length = c.GetLength();
            if (c.TryGetCircle(out var circle)) radius = circle.Radius;
        }
        return new PropInfo(true, TypeName(geo), layerName,
                            new[] { bb.Min.X, bb.Min.Y, bb.Min.Z }, new[] { bb.Max.X, bb.Max.Y, bb.Max.Z },
                            radius, length);
    }, RhinoUi.DefaultTimeoutMs)!;

    /// <summary>
    /// Adds one entry per object enumerated from doc.Objects, with the bounding-box center as
    /// location and no ID, name or radius.
    /// </summary>
    public List<ObjInfo> ListEntities() => RhinoUi.Invoke(() => {
        var doc = Doc;
        var list = new List<ObjInfo>();
        foreach (var ro in doc.Objects) {
            var bb = ro.Geometry.GetBoundingBox(true);
            list.Add(new ObjInfo(true, TypeName(ro.Geometry), null,
                                 new[] { bb.Center.X, bb.Center.Y, bb.Center.Z }));
        }
        return list;
    }, RhinoUi.DefaultTimeoutMs)!;

    public double[] MeasureBBox(Guid id) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"MeasureBBox: id non trovato {id}");
        var bb = obj.Geometry.GetBoundingBox(true);
        // Six values: the minimum corner X, Y, Z followed by the maximum corner X, Y, Z.
        return new[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z };
    }, RhinoUi.DefaultTimeoutMs)!;

    public double[] BBoxCenter(Guid id) => RhinoUi.Invoke(() => {
        var doc = Doc;
        var obj = doc.Objects.FindId(id) ?? throw new InvalidOperationException($"BBoxCenter: id non trovato {id}");
        var bb = obj.Geometry.GetBoundingBox(true);
        return new[] { bb.Center.X, bb.Center.Y, bb.Center.Z };
    }, RhinoUi.DefaultTimeoutMs)!;

    static string TypeName(GeometryBase geo) => Geo.TypeName(geo);
}
}
