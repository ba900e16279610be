/*
 * Builds triangle meshes with per-vertex texture coordinates for spatial surfaces, either from
 * imported planner geometry or by sampling each surface on a grid. Scene creates all meshes first
 * and then takes one bounding box over every vertex. Surfaces that use world projection, or all
 * surfaces when the scene shares a projection, get their UVs recomputed from that common box.
 * Surfaces with their own projection keep the UVs that Create produced.
 */
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

public readonly record struct SpatialVertex(Vector3 Position, double U, double V);
public readonly record struct SpatialTriangle(int A, int B, int C);

public sealed record SpatialMesh(Guid SurfaceId, SpatialVertex[] Vertices, SpatialTriangle[] Triangles, MountSide Side = MountSide.Outside)
{
    /// <summary>
    /// If no vertices are given, the result stays at float.MaxValue for Min and float.MinValue for
    /// Max.
    /// </summary>
    public static (Vector3 Min, Vector3 Max) Bounds(IEnumerable<SpatialMesh> meshes)
    {
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        foreach (var v in meshes.SelectMany(m => m.Vertices)) { min = Vector3.Min(min, v.Position); max = Vector3.Max(max, v.Position); }
        return (min, max);
    }

    public static SpatialMesh[] Scene(SpatialScene scene)
    {
        var meshes = scene.Surfaces.Select(s => Create(s)).ToArray();
        if (meshes.Length == 0) return meshes;
        var bounds = Bounds(meshes);
        return [.. meshes.Select(m =>
        {
            // Finds the source surface by id; with duplicate ids the first match wins.
            var s = scene.Surfaces.First(s => s.Id == m.SurfaceId);
            if (!scene.SharedProjection && s.Projection != SurfaceProjection.World) return m;
            // A shared projection forces the XY plane on every surface and ignores each surface's
            // own plane.
            var plane = scene.SharedProjection ? ProjectionPlane.XY : s.ProjectionPlane;
            return m with { Vertices = [.. m.Vertices.Select(v => v with { U = SurfaceRouting.WorldUv(v.Position, bounds, plane).U,
                V = SurfaceRouting.WorldUv(v.Position, bounds, plane).V })] };
        })];
    }

    public static SpatialMesh Create(SpatialSurface surface, int columns = 64, int rows = 32)
    {
        SpatialGeometry.ValidateSurface(surface);
        // Imported geometry bypasses the grid, and columns and rows are not checked; elements 3
        // and 4 of each planner vertex become U and V, and the first three indices of each planner
        // triangle become its corners.
        if (surface.ImportedGeometry is { } planner)
        {
            planner.Validate();
            return new(surface.Id, [.. planner.Vertices.Select(p => new SpatialVertex(SpatialGeometry.ToWorld(surface, PlannerExchange.Position(p)), p[3], p[4]))],
                [.. planner.Triangles.Select(t => new SpatialTriangle(t[0], t[1], t[2]))],
                surface.MountSide);
        }
        // Both bounds are checked together, but the exception always names columns.
        if (columns is < 4 or > 256 || rows is < 4 or > 256) throw new ArgumentOutOfRangeException(nameof(columns));
        var vertices = new List<SpatialVertex>();
        var triangles = new List<SpatialTriangle>();
        // Two wall heights plus a half-circle roof. With WallHeight 2 and RoofRadius 1 this is
        // about 7.14, so the extra tunnel samples fall at about 0.28 and 0.72.
        var perimeter = 2 * surface.WallHeight + Math.PI * surface.RoofRadius;
        var samples = Enumerable.Range(0, columns + 1).Select(i => (double)i / columns).ToList();
        if (surface.Shape == SurfaceShape.Tunnel) { samples.Add(surface.WallHeight / perimeter); samples.Add(1 - surface.WallHeight / perimeter); }
        // Adds columns at the odd eighths whatever columns is.
        if (surface.Shape == SurfaceShape.Pyramid) samples.AddRange([0.125, 0.375, 0.625, 0.875]);
        // Distinct removes extra samples that coincide with grid samples; with 64 columns, 0.125
        // is already 8/64. As a result, columnCount can exceed columns + 1.
        var localUs = samples.Distinct().Order().ToArray();
        var columnCount = localUs.Length;
        // Vertices are stored row-major, so the vertex at (x, y) has index y·columnCount + x.
        for (var y = 0; y <= rows; y++) for (var x = 0; x < columnCount; x++)
        {
            var u = localUs[x]; var v = (double)y / rows;
            var p = SpatialGeometry.SurfacePoint(surface, u, v);
            var (projectedU, projectedV) = SpatialGeometry.ProjectionUv(surface, p, u, v);
            // Inside-mounted cylindrical surfaces have U mirrored.
            if (surface.MountSide == MountSide.Inside && surface.Projection == SurfaceProjection.Surface) projectedU = 1 - projectedU;
            vertices.Add(new(SpatialGeometry.ToWorld(surface, p), projectedU, projectedV));
        }
        for (var y = 0; y < rows; y++) for (var x = 0; x < columnCount - 1; x++)
        {
            // a and b lie on row y, c and d directly below them on row y+1.
            var a = y * columnCount + x; var b = a + 1; var c = a + columnCount; var d = c + 1;
            // These two shapes get the opposite triangle winding from all other shapes.
            if (surface.Shape is SurfaceShape.Pyramid or SurfaceShape.Tunnel) { triangles.Add(new(a, c, b)); triangles.Add(new(b, c, d)); }
            else { triangles.Add(new(a, b, c)); triangles.Add(new(b, d, c)); }
        }
        return new(surface.Id, vertices.ToArray(), triangles.ToArray(), surface.MountSide);
    }
}
