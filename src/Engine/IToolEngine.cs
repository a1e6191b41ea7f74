namespace Veldetix.Engine;

/// <summary>Le operazioni sul documento Rhino (implementate da RhinoToolEngine).</summary>
public interface IToolEngine {
    /// <summary>
    /// Points are arrays of two or three numbers; RhinoToolEngine reads a missing third component
    /// as z = 0.
    /// </summary>
    Guid CreateLine(double[] a, double[] b, string layer);
    Guid CreateCircle(double[] center, double radius, string layer);
    Guid CreateRectangle(double[] corner, double width, double height, string layer);
    Guid CreatePolyline(double[][] points, bool closed, string layer, bool allowSelfIntersect);
    Guid CreateArc(double[] center, double radius, double startDeg, double endDeg, string layer);
    Guid CreateText(double[] point, string content, double height, string layer, string? font = null);
    /// <summary>
    /// Move, Rotate and Scale replace the object, so the returned id differs from the input id and
    /// must be used from then on.
    /// </summary>
    Guid Move(Guid id, double[] delta);
    Guid Rotate(Guid id, double angleDeg, double[] center);
    Guid Scale(Guid id, double factor, double[] center);
    Guid Copy(Guid id, double[] delta);
    bool Delete(Guid id);
    Guid Offset(Guid id, double distance);
    bool SetLayer(Guid id, string layer);
    bool SetColor(Guid id, int[] rgb);
    bool SetLinetype(Guid id, string linetype);
    Guid CreateDimension(double[] p1, double[] p2, double offset, string layer);
    Guid CreateHatch(Guid boundaryId, string pattern, double scale, double rotationDeg, string layer);
    Guid InsertBlock(string name, double[] point, double scale, double rotationDeg, Guid[] defineFromIds);
    /// <summary>
    /// A null argument leaves that attribute as it is.
    /// </summary>
    bool ModifyEntity(Guid id, string? layer, int[]? rgb, string? linetype, string? name, bool? visible);
    ObjInfo GetObject(Guid id);
    PropInfo GetProperties(Guid id);
    List<ObjInfo> ListEntities();
    double[] MeasureBBox(Guid id);
    double[] BBoxCenter(Guid id);
}
