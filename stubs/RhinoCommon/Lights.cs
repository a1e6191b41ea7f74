// Stand-in for RhinoCommon (a CAD system's SDK; not served): lights, the lights table, sun, skylight and ground
// plane. Only the members src/ calls, written from its callers. Lights keep their values (nothing is lit).
// Sun.SetPosition uses the standard approximate solar-position formula (NOAA's Fourier series for declination
// and equation of time); a Local/Unspecified time is read in the zone of the longitude (round(lon/15) hours).
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.Geometry
{
    public enum LightStyle { WorldPoint, WorldDirectional, WorldSpot, WorldLinear, WorldRectangular }

    public partial class Light
    {
        public LightStyle LightStyle { get; set; }
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = new Vector3d(0, 0, -1);
        public Vector3d Length { get; set; }
        public Vector3d Width { get; set; }
        public double SpotAngleRadians { get; set; } = Math.PI / 4;
        public double Intensity { get; set; } = 1;
        public Color Diffuse { get; set; } = Color.White;
        public bool IsEnabled { get; set; } = true;

        public override GeometryBase Duplicate() => (Light)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            Location = xform * Location; Direction = xform * Direction; Length = xform * Length; Width = xform * Width;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = new BoundingBox(Location, Location);
            if (LightStyle is LightStyle.WorldLinear or LightStyle.WorldRectangular)
                foreach (var p in new[] { Location + Length, Location + Width, Location + Length + Width })
                    bb.Union(new BoundingBox(p, p));
            return bb;
        }
    }
}

namespace Rhino.DocObjects
{
    public sealed class LightObject
    {
        internal LightObject(Light light) => LightGeometry = light;
        public Guid Id { get; } = Guid.NewGuid();
        public Light LightGeometry { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class LightTable
    {
        private readonly List<LightObject> _list = new();
        public int Count => _list.Count;
        public LightObject this[int index] => _list[index];
        public Sun Sun { get; } = new Sun();
        public Skylight Skylight { get; } = new Skylight();

        public int Add(Light light)
        {
            if (light == null) return -1;
            _list.Add(new LightObject((Light)light.Duplicate()));
            return _list.Count - 1;
        }

        public bool Modify(int index, Light newSettings)
        {
            if (index < 0 || index >= _list.Count || newSettings == null) return false;
            _list[index].LightGeometry = (Light)newSettings.Duplicate();
            return true;
        }

        public bool Delete(int index, bool quiet)
        {
            if (index < 0 || index >= _list.Count) return false;
            _list.RemoveAt(index);
            return true;
        }
    }
}

namespace Rhino.Render
{
    public partial class Sun
    {
        public bool Enabled { get; set; }
        public double Intensity { get; set; } = 1;
        public bool ManualControlOn { get; set; }
        /// <summary>Degrees clockwise from north.</summary>
        public double Azimuth { get; set; }
        /// <summary>Degrees above the horizon.</summary>
        public double Altitude { get; set; }

        /// <summary>Places the sun by date and place; under manual control the manual angles stay.</summary>
        public void SetPosition(DateTime when, double latitude, double longitude)
        {
            if (ManualControlOn) return;
            var utc = when.Kind == DateTimeKind.Utc ? when : when.AddHours(-Math.Round(longitude / 15));
            double hour = utc.TimeOfDay.TotalHours, rad = Math.PI / 180;
            double g = 2 * Math.PI / 365 * (utc.DayOfYear - 1 + (hour - 12) / 24);
            double eqt = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                                   - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g)
                          + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
            double ha = ((hour * 60 + eqt + 4 * longitude) / 4 - 180) * rad, lat = latitude * rad;
            double sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(ha);
            Altitude = Math.Asin(Math.Clamp(sinAlt, -1, 1)) / rad;
            double az = Math.Atan2(Math.Sin(ha), Math.Cos(ha) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) / rad + 180;
            Azimuth = (az % 360 + 360) % 360;
        }
    }

    public partial class Skylight
    {
        public bool Enabled { get; set; }
        public double ShadowIntensity { get; set; } = 1;
    }

    public partial class GroundPlane
    {
        public bool Enabled { get; set; }
        public double Altitude { get; set; }
    }
}
