// Stand-in for RhinoCommon (a CAD system's SDK; not served): RTree, Point, PointCloud.
// Only the members src/ calls, written from its callers. RTree is a plain list of boxes searched by overlap.
namespace Rhino.Geometry
{
    /// <summary>
    /// There is no Cancel member here, so a Search cannot be stopped from its callback.
    /// RhinoCommon's RTreeEventArgs has Cancel to end a search early.
    /// </summary>
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
    }

    public partial class RTree
    {
        readonly List<(BoundingBox Box, int Id)> _items = new();
        public bool Insert(BoundingBox box, int elementId) { _items.Add((box, elementId)); return true; }
        public bool Remove(BoundingBox box, int elementId)
        {
            int i = _items.FindIndex(e => e.Id == elementId && e.Box.Min == box.Min && e.Box.Max == box.Max);
            if (i < 0) return false;
            _items.RemoveAt(i); return true;
        }
        /// <summary>Calls back for every element whose box overlaps (touching counts) the given box.</summary>
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            bool any = false;
            foreach (var (b, id) in _items.ToList())
                if (b.Min.X <= box.Max.X && b.Max.X >= box.Min.X && b.Min.Y <= box.Max.Y && b.Max.Y >= box.Min.Y
                    && b.Min.Z <= box.Max.Z && b.Max.Z >= box.Min.Z)
                { any = true; callback(this, new RTreeEventArgs(id)); }
            return any;
        }
    }

    public partial class Point
    {
        internal Point() { }
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override GeometryBase Duplicate() => new Point(Location);
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new(Location, Location);
        public override bool IsValid => Location.IsValid;
    }

    public partial class PointCloud
    {
        internal readonly List<Point3d> Points = new();
        internal PointCloud() { }
        internal PointCloud(IEnumerable<Point3d> points) { Points.AddRange(points); }
        internal int Count => Points.Count;
        internal void Add(Point3d point) => Points.Add(point);
        internal Point3d[] GetPoints() => Points.ToArray();
        public override GeometryBase Duplicate() => new PointCloud(Points);
        public override bool Transform(Transform xform) { for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i]; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => Points.Count == 0 ? BoundingBox.Empty : new BoundingBox(Points);
    }
}
