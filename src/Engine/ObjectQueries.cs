using Rhino;
using Rhino.Geometry;
using Veldetix.Core;
using Veldetix.Perception;

namespace Veldetix.Engine;

/// <summary>
/// Risultati delle query sugli oggetti del modello Rhino.
/// </summary>
public sealed record ObjInfo(bool Found, string Type,
                             double? Radius = null, double[]? Point = null);
/// <summary>
/// Every measure is nullable, so callers must null-check each field, not just Found.
/// </summary>
public sealed record PropInfo(bool Found, string Type, string? Layer,
                              double[]? BBoxMin, double[]? BBoxMax,
                              double? Radius, double? Length);
