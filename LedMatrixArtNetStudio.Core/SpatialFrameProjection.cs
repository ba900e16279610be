/*
 * Turns a fixed 512×256 texture into a pixel buffer the size of the frame mapping, using lookup
 * tables that are built once in the constructor and reused by Apply on every frame. Each target
 * cell first takes the texture pixel at its proportional position. Cells of strips bound to
 * surfaces without an output index are then cleared. Finally, every cell reached by non-mirror
 * spatial pixels gets the average of those pixels' texture samples.
 */
namespace LedMatrixArtNetStudio.Core;

public sealed class SpatialFrameProjection
{
    public const int Width = 512;
    public const int Height = 256;
    /// <summary>
    /// One entry per distinct VirtualIndex, holding the texture indices of every non-mirror pixel
    /// that lands in that cell; Apply averages them.
    /// </summary>
    private readonly (int Cell, int[] Sources)[] samples;
    private readonly int[] fallback;
    private readonly int[] boundCells;
    public SpatialPixel[] Pixels { get; }
    public SpatialSurfaceResult[] Surfaces { get; }

    public SpatialFrameProjection(StudioProject project, FrameMapping mapping, bool previewOnly = false)
    {
        (Pixels, Surfaces) = SpatialGeometry.Compile(project, mapping, previewOnly);
        samples = [.. Pixels.Where(p => !p.Mirror && p.VirtualIndex >= 0).GroupBy(p => p.VirtualIndex)
            .Select(g => (g.Key, g.Select(p => Source(p.U, p.V)).ToArray()))];
        // Strips bound without an OutputIndex; their cells are blanked in Apply, so only cells
        // that a sample writes afterwards show texture.
        var stripIds = project.SpatialScene.Surfaces.SelectMany(s => s.Bindings)
            .Where(b => !b.OutputIndex.HasValue).Select(b => b.StripId).ToHashSet();
        // ToDictionary throws on a duplicate StripId, and the lookup below throws for a bound
        // strip that has no layout entry.
        var layouts = project.Layout.ToDictionary(l => l.StripId);
        boundCells = [.. project.Strips.Where(s => stripIds.Contains(s.Id))
            .SelectMany(s => Enumerable.Range(0, s.PixelCount).Select(i =>
            {
                var p = layouts[s.Id].Position(i, s.PixelCount);
                return p.Y * mapping.Width + p.X;
            }))];
        // Cell i maps to u = x/(Width−1) and v = y/(Height−1); Math.Max keeps a one-pixel-wide or
        // one-pixel-high mapping from dividing by zero. With Width 10, cell 9 gives u = 1, which
        // is texture column 511.
        fallback = [.. Enumerable.Range(0, mapping.Width * mapping.Height).Select(i =>
            Source((i % mapping.Width) / (double)Math.Max(1, mapping.Width - 1),
                (i / mapping.Width) / (double)Math.Max(1, mapping.Height - 1)))];
    }

    /// <summary>
    /// Rounds to the nearest texel and returns a row-major index; u = v = 0.5 gives round(255.5) =
    /// 256 and round(127.5) = 128, so the index is 128·512 + 256 = 65792.
    /// </summary>
    private static int Source(double u, double v) =>
        Math.Clamp((int)Math.Round(v * 255), 0, 255) * Width + Math.Clamp((int)Math.Round(u * 511), 0, 511);

    public void Apply(ReadOnlySpan<PixelColor> texture, Span<PixelColor> target)
    {
        // The texture must be exactly 512×256, and the target must have one entry per mapping
        // cell.
        if (texture.Length != Width * Height || target.Length != fallback.Length) throw new ArgumentException("Hibás térbeli képkockaméret.");
        for (var i = 0; i < target.Length; i++) target[i] = texture[fallback[i]];
        foreach (var cell in boundCells) target[cell] = default;
        // Runs last, so averaged samples overwrite both the fallback colours and the cleared bound
        // cells.
        foreach (var (cell, sources) in samples)
        {
            long r = 0, g = 0, b = 0, w = 0;
            foreach (var i in sources)
            {
                var color = texture[i];
                r += color.R; g += color.G; b += color.B; w += color.W;
            }
            // Integer division truncates each channel, so averaging 255 and 0 gives 127.
            target[cell] = new PixelColor((byte)(r / sources.Length), (byte)(g / sources.Length), (byte)(b / sources.Length), (byte)(w / sources.Length));
        }
    }
}
