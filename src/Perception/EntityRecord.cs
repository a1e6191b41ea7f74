/*
 * Mutable record for one mapped Rhino object: id, bounding box, type name, layer and origin tag.
 */
using System;
using Rhino.Geometry;

namespace Veldetix.Perception;

public sealed class EntityRecord
{
    public Guid Id { get; set; }
    /// <summary>
    /// Fixed at construction; it keys the spatial index entry.
    /// </summary>
    public int Tag { get; }
    public BoundingBox Bbox { get; set; }
    public string EntityType { get; set; }
    public string LayerName { get; set; }
    public OriginTag Origin { get; set; }

    public EntityRecord(Guid id, int tag, BoundingBox bbox, string type, string layer, OriginTag origin)
    {
        Id = id; Tag = tag; Bbox = bbox; EntityType = type; LayerName = layer; Origin = origin;
    }
}
