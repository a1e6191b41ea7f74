// Stand-in for Grasshopper (Rhino's visual-programming host; not served): the application's servers, folders,
// user objects and the one installed component. Only the members src/ (by reflection, GhInProcess) and the host's
// _Grasshopper command call, written from those callers.
// - Circle (category Curve): a Plane and a Radius in, the circle of that radius on that plane out (exact).
// - A .ghuser file is the stand-in's own format: UTF-8 JSON with the description, base guid, exposure and the
//   object's data (the component guid, nickname and its inputs' persistent data) in base64. The icon is not kept.
// - Folders.DefaultUserObjectFolder is ApplicationData/Grasshopper/UserObjects/, created when asked for.
using System.Drawing;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; } = new();
        public static GH_DocumentServer DocumentServer { get; } = new();
        public static GH_ComponentServer ComponentServer { get; } = new();
    }

    public static class Folders
    {
        public static string DefaultUserObjectFolder =>
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Grasshopper", "UserObjects")).FullName + Path.DirectorySeparatorChar;
    }
}

namespace Grasshopper.GUI.Canvas
{
    public sealed class GH_Canvas
    {
        public GH_Document Document { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public sealed class GH_InstanceDescription
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    /// <summary>An installed object type: its description and a factory.</summary>
    public sealed class GH_ObjectProxy
    {
        private readonly Func<GH_DocumentObject> _create;
        internal GH_ObjectProxy(Guid guid, GH_InstanceDescription desc, Func<GH_DocumentObject> create) { Guid = guid; Desc = desc; _create = create; }
        public Guid Guid { get; }
        public GH_InstanceDescription Desc { get; }
        /// <summary>The stand-in's components have no icon.</summary>
        public Bitmap Icon => null;
        public GH_DocumentObject CreateInstance() => _create();
    }

    public sealed class GH_ComponentServer
    {
        public IReadOnlyList<GH_ObjectProxy> ObjectProxies { get; } = new[]
        {
            new GH_ObjectProxy(Components.CircleComponent.Id, new GH_InstanceDescription
                { Name = "Circle", NickName = "Cir", Description = "Circle of a radius on a plane", Category = "Curve", SubCategory = "Primitive" },
                () => new Components.CircleComponent()),
        };
    }

    /// <summary>A user object: a described, saved copy of one component with its persistent input data.</summary>
    public sealed class GH_UserObject
    {
        public GH_UserObject() { }

        /// <summary>Reads a .ghuser file.</summary>
        public GH_UserObject(string path)
        {
            Path = path;
            var f = JsonSerializer.Deserialize<UserObjectFile>(File.ReadAllBytes(path));
            Description.Name = f.Name; Description.NickName = f.NickName; Description.Description = f.Description;
            Description.Category = f.Category; Description.SubCategory = f.SubCategory;
            BaseGuid = f.BaseGuid;
            Exposure = Enum.Parse<GH_Exposure>(f.Exposure);
            Data = Convert.FromBase64String(f.Data ?? "");
        }

        public GH_InstanceDescription Description { get; } = new();
        public Guid BaseGuid { get; set; }
        public GH_Exposure Exposure { get; set; }
        public Bitmap Icon { get; set; }
        public string Path { get; set; }
        public byte[] Data { get; private set; } = Array.Empty<byte>();

        public void SetDataFromObject(object obj) =>
            Data = (obj as GH_Component ?? throw new ArgumentException("only components become user objects")).Write();

        public bool SaveToFile()
        {
            if (string.IsNullOrEmpty(Path) || Data.Length == 0) return false;
            var d = Description;
            var f = new UserObjectFile(d.Name, d.NickName, d.Description, d.Category, d.SubCategory, BaseGuid, Exposure.ToString(), Convert.ToBase64String(Data));
            try { File.WriteAllBytes(Path, JsonSerializer.SerializeToUtf8Bytes(f)); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public GH_DocumentObject InstantiateObject() => GH_Component.Read(Data);

        private sealed record UserObjectFile(string Name, string NickName, string Description, string Category,
            string SubCategory, Guid BaseGuid, string Exposure, string Data);
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>Circle: Plane (P) and Radius (R, default 1) in, Circle (C) out; no circle for a radius not above 0.</summary>
    public sealed class CircleComponent : GH_Component
    {
        internal static readonly Guid Id = new("5c1a2e4b-7d3f-4a8e-9b61-0f2c8d7e3a94");

        public CircleComponent()
        {
            Name = "Circle"; NickName = "Cir";
            AddInput(new Param_Plane(), "Plane", "P");
            AddInput(new Param_Number(), "Radius", "R", 1.0);
            AddOutput(new Param_Circle(), "Circle", "C");
        }

        public override Guid ComponentGuid => Id;

        protected override object[] SolveInstance(object[] inputs) =>
            new object[] { (double)inputs[1] > 0 ? new Circle((Plane)inputs[0], (double)inputs[1]) : null };
    }
}
