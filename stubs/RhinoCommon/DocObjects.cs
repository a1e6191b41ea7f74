// Stand-in for RhinoCommon (a CAD system's SDK; not served): document objects, attributes, layers, linetypes,
// hatch patterns, dimension styles, instance definitions, groups and their tables.
// Only the members src/ calls, written from its callers. The tables are exact (plain lists, indexes, names);
// the default document holds the "Default" layer, the usual linetypes and hatch patterns and one dimension style.
using System.Collections;
using Color = System.Drawing.Color;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? doc.CreateDefaultAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; internal set; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        internal bool Selected;

        /// <summary>Selects or deselects; returns 1 when the state changed, else 0.</summary>
        public int Select(bool on)
        {
            // The result here is 1 whenever the selection state changes, so a successful deselect
            // also gives 1, and an object that is already selected gives 0. Rhino's Select reports
            // the state that results instead: 0 for not selected, 1 for selected and 2 for
            // selected persistently. This stub also selects objects whose attributes are hidden,
            // which Rhino does not select.
            if (Selected == on || Document == null) return 0;
            Selected = on;
            Document.RaiseSelect(on);
            return 1;
        }
    }

    public partial class ObjectAttributes
    {
        private Dictionary<string, string> _user = new();

        public int LayerIndex { get; set; }
        public string Name { get; set; } = "";
        public bool Visible { get; set; } = true;
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _user.Remove(key); else _user[key] = value;
            return true;
        }

        public string GetUserString(string key) => _user.TryGetValue(key, out var v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var d = (ObjectAttributes)MemberwiseClone();
            d._user = new Dictionary<string, string>(_user);
            return d;
        }
    }

    public partial class Layer
    {
        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Color Color { get; set; } = Color.Black;
    }

    public partial class Linetype
    {
        internal string Name;
        public int Index { get; internal set; }
    }

    public partial class HatchPattern
    {
        internal string Name = "";
        public int Index { get; internal set; } = -1;

        public static class Defaults
        {
            public static HatchPattern Solid => new() { Name = "Solid" };
        }
    }

    public partial class DimensionStyle
    {
        public Guid Id { get; } = Guid.NewGuid();
        public double DimensionScale { get; set; } = 1;
        internal double TextHeight = 1;
    }

    public partial class InstanceDefinition
    {
        internal string Name;
        public int Index { get; internal set; }
        internal List<GeometryBase> Geometry = new();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();
        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Adds a copy of the geometry as a new object and raises AddRhinoObject.</summary>
        private Guid Add(GeometryBase g, ObjectAttributes a)
        {
            if (g == null) return Guid.Empty;
            var o = new RhinoObject(_doc, g, a?.Duplicate());
            _objects.Add(o);
            _doc.RaiseAdd(o);
            return o.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => Add(new Point(point), attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes = null) => Add(new LineCurve(line), attributes);
        public Guid AddCircle(Circle circle, ObjectAttributes attributes = null) => Add(new ArcCurve(circle), attributes);
        public Guid AddArc(Arc arc, ObjectAttributes attributes = null) => Add(new ArcCurve(arc), attributes);
        public Guid AddPolyline(Polyline polyline, ObjectAttributes attributes = null) => Add(polyline.ToPolylineCurve(), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve?.Duplicate(), attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes = null) => Add(text?.Duplicate(), attributes);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes = null) => Add(dot?.Duplicate(), attributes);
        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes = null) => Add(dimension?.Duplicate(), attributes);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes = null) => Add(hatch?.Duplicate(), attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh?.Duplicate(), attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep?.Duplicate(), attributes);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes = null) => Add(surface?.Duplicate(), attributes);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes = null) => Add(extrusion?.Duplicate(), attributes);
        public Guid AddSubD(SubD subD, ObjectAttributes attributes = null) => Add(subD?.Duplicate(), attributes);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes = null) => Add(cloud?.Duplicate(), attributes);

        /// <summary>A reference to an instance definition, placed by the transform.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry(def, instanceXform), attributes);
        }

        public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);

        public bool Delete(RhinoObject obj, bool quiet) => obj != null && Delete(obj.Id, quiet);

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindId(objectId);
            if (o == null) return false;
            if (o.Selected) o.Select(false);
            _objects.Remove(o);
            _doc.RaiseDelete(o);
            o.Document = null;
            return true;
        }

        /// <summary>Transforms a copy of the object into a new object with a new id: with deleteOriginal the new
        /// object replaces the old one (ReplaceRhinoObject), else it is added beside it (AddRhinoObject).</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            if (o == null) return Guid.Empty;
            var g = o.Geometry.Duplicate();
            if (!g.Transform(xform)) return Guid.Empty;
            if (!deleteOriginal) return Add(g, o.Attributes);
            // The replacing object gets a fresh id here, while in Rhino the transformed object
            // that replaces the original keeps the original's id.
            var n = new RhinoObject(_doc, g, o.Attributes.Duplicate());
            _objects[_objects.IndexOf(o)] = n;
            if (o.Selected) o.Select(false);
            o.Document = null;
            _doc.RaiseReplace(o, n);
            return n.Id;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var o = FindId(objectId);
            if (o == null || newAttributes == null) return false;
            o.Attributes = newAttributes.Duplicate();
            _doc.RaiseModify(o);
            return true;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();
    }

    public sealed partial class LayerTable
    {
        private readonly List<Layer> _layers = new();
        internal LayerTable() => Add(new Layer { Name = "Default" });

        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        internal int CurrentLayerIndex;

        public Layer FindName(string layerName) => _layers.Find(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds the layer; -1 when the name is empty or taken.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || FindName(layer.Name) != null) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings == null || this[layerIndex] == null) return false;
            newSettings.Index = layerIndex;
            newSettings.Id = _layers[layerIndex].Id;
            _layers[layerIndex] = newSettings;
            return true;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }
    }

    public sealed partial class LinetypeTable
    {
        private readonly List<Linetype> _items = new();
        internal LinetypeTable()
        {
            foreach (var n in new[] { "Continuous", "Border", "Center", "DashDot", "Dashed", "Dots", "Hidden" })
                _items.Add(new Linetype { Name = n, Index = _items.Count });
        }

        public Linetype FindName(string name) => _items.Find(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class HatchPatternTable
    {
        private readonly List<HatchPattern> _items = new();
        internal HatchPatternTable()
        {
            foreach (var n in new[] { "Solid", "Hatch1", "Hatch2", "Hatch3", "Grid", "Plus", "Squares" })
                Add(new HatchPattern { Name = n });
        }

        public int Count => _items.Count;
        public int CurrentHatchPatternIndex { get; }
        public HatchPattern FindName(string name) => _items.Find(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(HatchPattern pattern)
        {
            if (pattern == null || string.IsNullOrEmpty(pattern.Name) || FindName(pattern.Name) != null) return -1;
            pattern.Index = _items.Count;
            _items.Add(pattern);
            return pattern.Index;
        }
    }

    public sealed partial class DimStyleTable
    {
        public DimensionStyle Current { get; } = new();
    }

    public sealed partial class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> _items = new();

        internal InstanceDefinition this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public InstanceDefinition Find(string instanceDefinitionName) => _items.Find(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a definition from copies of the geometry, moved so that basePoint is the definition's origin.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            // This stub does not keep the description or the attributes. Rhino stores the
            // description on the definition and applies each attributes entry to its piece of
            // geometry.
            if (string.IsNullOrEmpty(name) || Find(name) != null || geometry == null) return -1;
            var def = new InstanceDefinition { Name = name, Index = _items.Count };
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            foreach (var g in geometry)
            {
                var d = g.Duplicate();
                d.Transform(toOrigin);
                def.Geometry.Add(d);
            }
            if (def.Geometry.Count == 0) return -1;
            _items.Add(def);
            return def.Index;
        }
    }

    public sealed partial class GroupTable
    {
        private readonly List<Guid[]> _groups = new();

        /// <summary>
        /// This stub stores only the list of ids and does not record the group in the objects'
        /// attributes, whereas Rhino adds each listed object to the new group.
        /// </summary>
        public int Add(IEnumerable<Guid> objectIds)
        {
            _groups.Add(objectIds.ToArray());
            return _groups.Count - 1;
        }
    }
}
