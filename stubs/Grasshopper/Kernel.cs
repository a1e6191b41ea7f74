// Stand-in for Grasshopper (Rhino's visual-programming host; not served): the kernel - documents, objects,
// parameters, components. Only the members src/ (by reflection, GhInProcess) and the host's _Grasshopper command
// call, written from those callers. Exact in kind: a definition is objects wired source -> recipient;
// NewSolution solves each object after the ones it draws from; a component matches its inputs item by item
// (longest list). Approximate: data trees are one flat branch; every solution recomputes every object (the same
// answer as recomputing only the expired ones); nothing is drawn, so CreateAttributes has no layout to make.
using System.Collections;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { primary }

    /// <summary>One item of data; ScriptVariable gives the plain value a script would see.</summary>
    public sealed class GH_Goo
    {
        internal GH_Goo(object value) => Value = value;
        internal object Value { get; }
        public object ScriptVariable() => Value;
    }

    /// <summary>A parameter's data: one flat branch of items.</summary>
    public sealed class GH_Structure
    {
        internal readonly List<GH_Goo> Items = new();
        public void Clear() => Items.Clear();
        public IEnumerable<GH_Goo> AllData(bool skipNulls) => Items.Where(i => !skipNulls || i?.Value != null).ToList();
    }

    public abstract class GH_DocumentObject
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        internal GH_Document Document { get; set; }

        /// <summary>No canvas: there is nothing to lay out.</summary>
        public void CreateAttributes() { }

        public void ExpireSolution(bool recompute)
        {
            if (recompute) Document?.NewSolution(false);
        }

        internal abstract IEnumerable<GH_DocumentObject> Upstream();
        internal abstract void Solve();
    }

    public abstract class GH_Param : GH_DocumentObject
    {
        internal readonly List<GH_Param> Sources = new();
        internal GH_Component Owner;
        public GH_Structure PersistentData { get; } = new();
        public GH_Structure VolatileData { get; } = new();

        /// <summary>Wires this parameter to draw its data from <paramref name="source"/>.</summary>
        public void AddSource(GH_Param source) => Sources.Add(source);

        /// <summary>Replaces the persistent data; values this parameter cannot convert are left out.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values) if (Cast(v) is { } c) PersistentData.Items.Add(new GH_Goo(c));
        }

        /// <summary>The value converted to this parameter's type, or null.</summary>
        internal abstract object Cast(object value);
        internal virtual double[] Pack(object value) => throw new NotSupportedException($"{GetType().Name}: data not kept in a user object");
        internal virtual object Unpack(double[] a) => throw new NotSupportedException($"{GetType().Name}: data not kept in a user object");

        internal override IEnumerable<GH_DocumentObject> Upstream() => Sources.Select(s => (GH_DocumentObject)s.Owner ?? s);

        internal override void Solve()
        {
            if (Owner != null) return;   // an output: its component fills it
            VolatileData.Clear();
            var from = Sources.Count > 0 ? Sources.SelectMany(s => s.VolatileData.Items).ToList() : PersistentData.Items;
            foreach (var g in from) if (Cast(g.Value) is { } c) VolatileData.Items.Add(new GH_Goo(c));
        }
    }

    public sealed class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new();
        public List<GH_Param> Output { get; } = new();
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        public GH_ComponentParamServer Params { get; } = new();
        public abstract Guid ComponentGuid { get; }

        /// <summary>One solution: one value per input (in order), one value (or null) per output.</summary>
        protected abstract object[] SolveInstance(object[] inputs);

        protected void AddInput(GH_Param p, string name, string nick, params object[] defaults)
        {
            p.Name = name; p.NickName = nick;
            if (defaults.Length > 0) p.SetPersistentData(defaults);
            Params.Input.Add(p);
        }

        protected void AddOutput(GH_Param p, string name, string nick)
        {
            p.Name = name; p.NickName = nick; p.Owner = this;
            Params.Output.Add(p);
        }

        internal override IEnumerable<GH_DocumentObject> Upstream() => Params.Input.SelectMany(p => p.Upstream());

        internal override void Solve()
        {
            foreach (var p in Params.Input) p.Solve();
            foreach (var p in Params.Output) p.VolatileData.Clear();
            var lists = Params.Input.Select(p => p.VolatileData.Items).ToList();
            if (lists.Any(l => l.Count == 0)) return;   // an input without data: no solution
            int n = lists.Max(l => l.Count);
            for (int i = 0; i < n; i++)
            {
                var outs = SolveInstance(lists.Select(l => l[Math.Min(i, l.Count - 1)].Value).ToArray());
                for (int k = 0; k < outs.Length; k++)
                    if (outs[k] != null) Params.Output[k].VolatileData.Items.Add(new GH_Goo(outs[k]));
            }
        }

        /// <summary>The state a user object keeps: nickname and each input's persistent data.</summary>
        internal byte[] Write()
        {
            var inputs = Params.Input.Select(p => new SavedInput(p.Name, p.NickName,
                p.PersistentData.Items.Select(g => p.Pack(g.Value)).ToList())).ToList();
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new SavedComponent(ComponentGuid, NickName, inputs));
        }

        internal static GH_Component Read(byte[] data)
        {
            var s = System.Text.Json.JsonSerializer.Deserialize<SavedComponent>(data);
            var c = Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => p.Guid == s.Guid)?.CreateInstance() as GH_Component
                    ?? throw new InvalidOperationException($"component {s.Guid} is not installed");
            c.NickName = s.NickName ?? c.NickName;
            foreach (var si in s.Inputs ?? new())
                if (c.Params.Input.FirstOrDefault(p => p.Name == si.Name) is { } p)
                {
                    p.NickName = si.NickName ?? p.NickName;
                    p.SetPersistentData(si.Data.Select(p.Unpack).ToArray());
                }
            return c;
        }

        private sealed record SavedInput(string Name, string NickName, List<double[]> Data);
        private sealed record SavedComponent(Guid Guid, string NickName, List<SavedInput> Inputs);
    }

    public sealed class GH_Document : IDisposable
    {
        private readonly List<GH_DocumentObject> _objects = new();

        public bool Enabled { get; set; } = true;
        public IReadOnlyList<GH_DocumentObject> Objects => _objects;
        public int ObjectCount => _objects.Count;

        public bool AddObject(GH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || obj.Document != null) return false;
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
            obj.Document = this;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Solves every object after the objects it draws from (a disabled document does not solve).</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            var done = new HashSet<GH_DocumentObject>();
            void SolveAfterSources(GH_DocumentObject o)
            {
                if (!done.Add(o)) return;
                foreach (var up in o.Upstream()) SolveAfterSources(up);
                o.Solve();
            }
            foreach (var o in _objects.ToList()) SolveAfterSources(o);
        }

        public void Dispose()
        {
            foreach (var o in _objects) o.Document = null;
            _objects.Clear();
            Instances.DocumentServer.Remove(this);
        }
    }

    public sealed class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _docs = new();
        public int Count => _docs.Count;
        public GH_Document this[int index] => _docs[index];
        public void AddDocument(GH_Document doc) { if (!_docs.Contains(doc)) _docs.Add(doc); }
        internal void Remove(GH_Document doc) => _docs.Remove(doc);
        public IEnumerator<GH_Document> GetEnumerator() => _docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_Param
    {
        internal override object Cast(object v) => v switch
        {
            double d => d,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => null,
        };
        internal override double[] Pack(object v) => new[] { (double)v };
        internal override object Unpack(double[] a) => a[0];
    }

    public sealed class Param_Plane : GH_Param
    {
        internal override object Cast(object v) => v is Plane p ? p : null;
        internal override double[] Pack(object v) => v is Plane p ? new[]
            { p.Origin.X, p.Origin.Y, p.Origin.Z, p.XAxis.X, p.XAxis.Y, p.XAxis.Z, p.YAxis.X, p.YAxis.Y, p.YAxis.Z } : null;
        internal override object Unpack(double[] a) =>
            new Plane(new Point3d(a[0], a[1], a[2]), new Vector3d(a[3], a[4], a[5]), new Vector3d(a[6], a[7], a[8]));
    }

    public sealed class Param_Circle : GH_Param
    {
        internal override object Cast(object v) => v is Circle c ? c : null;
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A number slider: its value, kept within [Minimum, Maximum], is its data.</summary>
    public sealed class GH_NumberSlider : Parameters.Param_Number
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 10;
        internal decimal CurrentValue { get; private set; }

        public void SetSliderValue(decimal value) => CurrentValue = Math.Clamp(value, Minimum, Maximum);

        internal override IEnumerable<GH_DocumentObject> Upstream() => Enumerable.Empty<GH_DocumentObject>();

        internal override void Solve()
        {
            VolatileData.Clear();
            VolatileData.Items.Add(new GH_Goo((double)CurrentValue));
        }
    }
}
