/*
 * Spatial scene switch, surface list and projection-sharing flag of a project.
 */
namespace LedMatrixArtNetStudio.Core;
public sealed class SpatialScene
{
    public bool Enabled { get; set; }
    public List<SpatialSurface> Surfaces { get; set; } = [];
    public bool SharedProjection { get; set; }
}
