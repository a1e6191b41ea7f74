/*
 * Registers DSL verbs that create, edit, delete and list Rhino lights, and that set the document's
 * sun, skylight and ground plane. Each creation verb builds a Light through Base, which applies
 * intensity and colour. It then sets style and geometry from its arguments and hands the light to
 * AddLight, which inserts it into the active document and returns its index, id and style. Edit,
 * delete and list verbs address lights by their position in the document light table, so indices
 * returned by one call are the ones later calls use. Every verb that changes the document redraws
 * the views afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Veldetix.Core;

namespace Veldetix.Dsl;

// Luci + sun/skylight/ground plane. Tutto in RhinoUi.Invoke.
public static class LightVerbs
{
    public static void Register(DslVocabulary v)
    {
        v.Register("light_point", (a, _) =>
        {
            var lt = Base(a);
            lt.LightStyle = LightStyle.WorldPoint;
            lt.Location = Args.Pt3(a, "location");
            return AddLight(lt);
        });

        v.Register("light_spot", (a, _) =>
        {
            var lt = Base(a);
            lt.LightStyle = LightStyle.WorldSpot;
            lt.Location = Args.Pt3(a, "location");
            var target = Args.Pt3(a, "target");
            // The direction is the vector from location to target, so its length is the distance
            // between them: location (0,0,10) and target (0,0,0) give (0,0,-10), pointing straight
            // down.
            lt.Direction = target - lt.Location;
            if (a.ContainsKey("angle"))
            {
                // angle is given in degrees and stored in radians, e.g. 45 becomes about 0.785;
                // when absent the light keeps its default spot angle.
                lt.SpotAngleRadians = Args.Num(a, "angle") * System.Math.PI / 180.0;
            }
            return AddLight(lt);
        });

        v.Register("light_directional", (a, _) =>
        {
            var lt = Base(a);
            lt.LightStyle = LightStyle.WorldDirectional;
            // Location is optional for this style and falls back to the world origin; the
            // direction vector sets where the light shines.
            lt.Location = a.ContainsKey("location") ? Args.Pt3(a, "location") : Point3d.Origin;
            lt.Direction = Args.Vec3(a, "direction");
            return AddLight(lt);
        });

        v.Register("light_rectangular", (a, _) =>
        {
            var lt = Base(a);
            lt.LightStyle = LightStyle.WorldRectangular;
            lt.Location = Args.Pt3(a, "corner");
            // The corner plus the length and width vectors span the rectangle: corner (0,0,3),
            // length (2,0,0) and width (0,1,0) give a 2 by 1 panel at height 3.
            lt.Length = Args.Vec3(a, "length");
            lt.Width = Args.Vec3(a, "width");
            return AddLight(lt);
        });

        v.Register("light_linear", (a, _) =>
        {
            var lt = Base(a);
            lt.LightStyle = LightStyle.WorldLinear;
            lt.Location = Args.Pt3(a, "from");
            // Length is stored as a vector, not an end point: from (1,0,0) to (4,0,0) gives length
            // (3,0,0).
            lt.Length = Args.Pt3(a, "to") - lt.Location;
            return AddLight(lt);
        });

        v.Register("light_modify", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var i = Args.Int(a, "index");
            // Rejects indices outside the light table before touching it, so a bad index surfaces
            // as ARG_INVALID.
            if (i < 0 || i >= doc.Lights.Count)
            {
                throw new DslException("ARG_INVALID", $"light index fuori range: {i}");
            }
            // Changes go onto a duplicate of the stored geometry, which Modify then writes back at
            // the same index; any key that is absent leaves its current value.
            var geo = (Light)doc.Lights[i].LightGeometry.Duplicate();
            if (a.ContainsKey("intensity"))
            {
                geo.Intensity = Args.Num(a, "intensity");
            }
            var rgb = Rgb(a, "color");
            if (rgb != null)
            {
                geo.Diffuse = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            }
            if (a.ContainsKey("enabled"))
            {
                // Only read when the key is present, so the true fallback never switches a light
                // on by omission.
                geo.IsEnabled = Args.BoolOr(a, "enabled", true);
            }
            doc.Lights.Modify(i, geo);
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("ok", true), ("index", (double)i));
        }));

        v.Register("light_delete", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var i = Args.Int(a, "index");
            // The result of the deletion is passed back as is, so deleted tells the caller whether
            // anything was removed.
            var ok = doc.Lights.Delete(i, quiet: true);
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("deleted", ok), ("index", (double)i));
        }));

        v.Register("list_lights", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var list = new List<object>();
            // Walks every slot up to Count, so the reported index matches what light_modify and
            // light_delete expect.
            for (var i = 0; i < doc.Lights.Count; i++)
            {
                var lo = doc.Lights[i];
                var geo = lo.LightGeometry;
                list.Add(GeoHelp.Dict(
                    ("index", (double)i),
                    ("id", lo.Id.ToString()),
                    ("style", geo.LightStyle.ToString()),
                    ("enabled", geo.IsEnabled),
                    ("intensity", geo.Intensity)));
            }
            return (object)GeoHelp.Dict(("lights", list), ("count", (double)doc.Lights.Count));
        }));

        v.Register("sun_set", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var sun = doc.Lights.Sun;
            // Enabled defaults to true, so calling sun_set without it turns the sun on;
            // skylight_set and ground_plane_set behave the same way.
            sun.Enabled = Args.BoolOr(a, "enabled", true);
            if (a.ContainsKey("intensity"))
            {
                sun.Intensity = Args.Num(a, "intensity");
            }
            // Explicit azimuth or altitude takes precedence over a geographic position: manual
            // control is switched on and only the given angle changes, while the other keeps its
            // current value.
            if (a.ContainsKey("azimuth") || a.ContainsKey("altitude"))
            {
                sun.ManualControlOn = true;
                if (a.ContainsKey("azimuth"))
                {
                    sun.Azimuth = Args.Num(a, "azimuth");
                }
                if (a.ContainsKey("altitude"))
                {
                    sun.Altitude = Args.Num(a, "altitude");
                }
            }
            else if (a.ContainsKey("latitude") && a.ContainsKey("longitude"))
            {
                // Geographic mode needs both latitude and longitude; year, month, day, hour and
                // minute each fall back to a fixed default, seconds are always zero, and the time
                // is treated as local.
                var dt = new System.DateTime((int)Args.NumOr(a, "year", 2026),
                    (int)Args.NumOr(a, "month", 6), (int)Args.NumOr(a, "day", 21),
                    (int)Args.NumOr(a, "hour", 12), (int)Args.NumOr(a, "minute", 0), 0,
                    System.DateTimeKind.Local);
                // Manual control is turned off so the sun follows the computed position instead of
                // stored angles.
                sun.ManualControlOn = false;
                sun.SetPosition(dt, Args.Num(a, "latitude"), Args.Num(a, "longitude"));
            }
            doc.Views.Redraw();
            // Azimuth and altitude are read back from the sun, so the response reports the
            // resulting angles in either mode.
            return (object)GeoHelp.Dict(("enabled", sun.Enabled), ("azimuth", sun.Azimuth), ("altitude", sun.Altitude));
        }));

        v.Register("skylight_set", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var sky = doc.Lights.Skylight;
            sky.Enabled = Args.BoolOr(a, "enabled", true);
            if (a.ContainsKey("shadow_intensity"))
            {
                sky.ShadowIntensity = Args.Num(a, "shadow_intensity");
            }
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("enabled", sky.Enabled));
        }));

        v.Register("ground_plane_set", (a, _) => RhinoUi.Invoke(() =>
        {
            var doc = Doc();
            var gp = doc.GroundPlane;
            gp.Enabled = Args.BoolOr(a, "enabled", true);
            if (a.ContainsKey("altitude"))
            {
                // Altitude is only changed when given; otherwise the plane keeps its current
                // height.
                gp.Altitude = Args.Num(a, "altitude");
            }
            doc.Views.Redraw();
            return (object)GeoHelp.Dict(("enabled", gp.Enabled), ("altitude", gp.Altitude));
        }));
    }

    /// <summary>
    /// Fails with ENGINE when Rhino has no active document; every verb goes through it before
    /// touching the document.
    /// </summary>
    private static RhinoDoc Doc() => RhinoDoc.ActiveDoc
        ?? throw new DslException("ENGINE", "nessun RhinoDoc attivo");

    private static Light Base(Dictionary<string, object> a)
    {
        // Shared starting point for the creation verbs: intensity defaults to 1.0, the light
        // starts enabled, and colour is applied only when Rgb yields a triple. It runs on the
        // calling thread; only AddLight goes through RhinoUi.Invoke.
        var lt = new Light
        {
            Intensity = Args.NumOr(a, "intensity", 1.0),
            IsEnabled = true,
        };
        var rgb = Rgb(a, "color");
        if (rgb != null)
        {
            lt.Diffuse = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }
        return lt;
    }

    private static object AddLight(Light lt) => RhinoUi.Invoke(() =>
    {
        var doc = Doc();
        var idx = doc.Lights.Add(lt);
        // A negative index from the light table means the add did not happen, and it is turned
        // into an ENGINE error.
        if (idx < 0)
        {
            throw new DslException("ENGINE", "light: add fallito");
        }
        doc.Views.Redraw();
        // The id is read back from the stored table entry rather than from the local Light.
        return (object)GeoHelp.Dict(
            ("index", (double)idx),
            ("id", doc.Lights[idx].Id.ToString()),
            ("style", lt.LightStyle.ToString()));
    });

    private static int[] Rgb(Dictionary<string, object> a, string key)
    {
        // Returns null when the key is missing, the value is not a List<object>, or it holds fewer
        // than three items; callers then leave the colour untouched. Extra items are converted but
        // ignored. A value that cannot convert to int throws, and components outside 0–255 make
        // Color.FromArgb throw.
        if (!a.TryGetValue(key, out var raw) || raw is not List<object> l || l.Count < 3)
        {
            return null;
        }
        return l.Select(x => System.Convert.ToInt32(x)).ToArray();
    }
}
