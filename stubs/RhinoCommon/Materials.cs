// Stand-in for RhinoCommon (a CAD system's SDK; not served): materials (standard and physically based), the
// materials table and the render settings. Only the members src/ calls, written from its callers. Values are kept
// as given (texture paths are recorded, not loaded); nothing is rendered.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    public partial class Material
    {
        public const double MaxShine = 255.0;
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.FromArgb(128, 128, 128);
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public bool IsDeleted { get; internal set; }
        internal string BitmapTexture, BumpTexture;
        private PhysicallyBasedMaterial _pbr;

        public bool SetBitmapTexture(string filename) { BitmapTexture = filename; return !string.IsNullOrEmpty(filename); }
        public bool SetBumpTexture(string filename) { BumpTexture = filename; return !string.IsNullOrEmpty(filename); }

        /// <summary>Turns the material into a PBR one, its base colour from the diffuse colour.</summary>
        public void ToPhysicallyBased()
        {
            var c = DiffuseColor;
            _pbr ??= new PhysicallyBasedMaterial
            {
                BaseColor = new Color4f(c.R / 255f, c.G / 255f, c.B / 255f, 1f - (float)Transparency),
                Roughness = 1 - Shine / MaxShine,
            };
        }

        /// <summary>Null until ToPhysicallyBased.</summary>
        public PhysicallyBasedMaterial PhysicallyBased => _pbr;

        public sealed class PhysicallyBasedMaterial
        {
            public Color4f BaseColor { get; set; }
            public double Metallic { get; set; }
            public double Roughness { get; set; }
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class MaterialTable
    {
        private readonly List<Material> _list = new();
        public int Count => _list.Count;
        public Material this[int index] => _list[index];

        public int Add(Material material)
        {
            _list.Add(material);
            return _list.Count - 1;
        }
    }
}

namespace Rhino.Render
{
    public partial class RenderSettings
    {
        public Size ImageSize { get; set; } = new Size(640, 480);
        public Color BackgroundColorTop { get; set; } = Color.White;
        public Color BackgroundColorBottom { get; set; } = Color.White;
        internal RenderSettings Copy() => (RenderSettings)MemberwiseClone();
    }
}
