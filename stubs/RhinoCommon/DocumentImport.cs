// Stand-in for RhinoCommon (a CAD system's SDK; not served): Wavefront OBJ reading and the built-in Import command.
// Only "v x y z" and "f a b c ..." lines are read (indices 1-based or negative, "a/t/n" forms allowed); faces of more
// than four corners are fanned into triangles. Other lines (normals, texture coordinates, groups) are skipped.
using System.Globalization;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.FileIO
{
    public static partial class FileObj
    {
        /// <summary>The mesh of an OBJ file; null when it holds no face.</summary>
        internal static Mesh ReadMesh(string path)
        {
            var m = new Mesh();
            int nv = 0, nf = 0;
            foreach (var raw in File.ReadLines(path))
            {
                var t = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (t[0] == "v" && t.Length >= 4)
                {
                    m.Vertices.Add((float)D(t[1]), (float)D(t[2]), (float)D(t[3]));
                    nv++;
                }
                else if (t[0] == "f" && t.Length >= 4)
                {
                    var ix = t.Skip(1).Select(s => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture)).Select(i => i < 0 ? nv + i : i - 1).ToArray();
                    if (ix.Any(i => i < 0 || i >= nv)) throw new FormatException("OBJ: face index out of range: " + raw);
                    if (ix.Length == 4) m.Faces.AddFace(ix[0], ix[1], ix[2], ix[3]);
                    else for (int k = 1; k + 1 < ix.Length; k++) m.Faces.AddFace(ix[0], ix[k], ix[k + 1], ix[k + 1]);
                    nf++;
                }
            }
            return nf > 0 ? m : null;
        }

        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }
}

namespace Rhino.Commands
{
    /// <summary>Import: reads the path, adds the file's mesh to the document (a user's object), then raises
    /// EndOpenDocument with merge, as Rhino does after an import.</summary>
    internal sealed class ImportCommand : Command
    {
        public override string EnglishName => "Import";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string path = null;
            var r = RhinoGet.GetString("Name of the file to import", false, ref path);
            if (r != Result.Success) return r;
            if (doc == null || !File.Exists(path) || !path.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("Unable to import " + path);
                return Result.Failure;
            }
            Mesh mesh;
            try { mesh = FileIO.FileObj.ReadMesh(path); }
            catch (FormatException ex) { RhinoApp.WriteLine(ex.Message); return Result.Failure; }
            if (mesh == null) { RhinoApp.WriteLine("No geometry in " + path); return Result.Failure; }
            var id = doc.Objects.AddMesh(mesh);
            doc.RaiseEndOpen();
            RhinoApp.WriteLine($"1 mesh imported from {Path.GetFileName(path)} ({id})");
            return Result.Success;
        }
    }
}
