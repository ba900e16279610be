/*
 * Immutable value records for spatial rendering: per-output strip settings, one entry per placed
 * pixel with its 3D position and UV coordinates, and per-surface length and pixel totals.
 */
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

public sealed record SpatialOutput(SpatialBinding Binding, string Name, int Count, int Density, int Group, bool Reverse, int Brightness, bool Mirror);
public readonly record struct SpatialPixel(Guid SurfaceId, Guid StripId, int PhysicalPixel, int LogicalPixel, Vector3 Position, double U, double V, int VirtualIndex, bool Mirror, int Brightness, string PathKey, Vector3 Normal = default);
public sealed record SpatialSurfaceResult(Guid SurfaceId, double Length, double Turns, int PhysicalPixels, int ReservedPixels);
