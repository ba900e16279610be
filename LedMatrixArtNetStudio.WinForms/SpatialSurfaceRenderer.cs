/*
 * Rasterizes textured triangle meshes in software into a reused bitmap. It uses an orthographic
 * camera turned by yaw then pitch, a per-pixel depth buffer in which larger camera-space Z is
 * nearer, and a per-pixel surface id. Render sets the size, centre, camera and scale that Project,
 * Visible, Pick, Facing and ScreenDelta then read. Before the first render, width and height are
 * zero, so Pick returns null and Visible returns false.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.CompilerServices;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class SpatialSurfaceRenderer : IDisposable
{
    private Bitmap? bitmap;
    private float[] depth = [];
    private Guid[] owners = [];
    private int width, height;
    private Vector3 center;
    private Matrix4x4 camera;
    private double scale;

    /// <summary>
    /// Positive when the rotated normal points towards +Z, the side that wins the depth test;
    /// Render skips inside-mounted triangles for which this is positive.
    /// </summary>
    public float Facing(Vector3 normal) => Vector3.TransformNormal(normal, camera).Z;
    public Guid? Pick(int x, int y) => x < 0 || y < 0 || x >= width || y >= height ||
        owners[y * width + x] == Guid.Empty ? null : owners[y * width + x];
    /// <summary>
    /// Divides the pixel drag by pixels per unit, flips Y because screen rows grow downward, then
    /// undoes the camera rotation. At scale 200, a dx of 100 becomes half a unit along the camera's
    /// X axis.
    /// </summary>
    public Vector3 ScreenDelta(float dx, float dy)
    {
        Matrix4x4.Invert(camera, out var inverse);
        return Vector3.TransformNormal(new Vector3((float)(dx / Math.Max(.001, scale)),
            (float)(-dy / Math.Max(.001, scale)), 0), inverse);
    }
    public (float U, float V, float Z) Project(Vector3 position)
    {
        var value = Vector3.Transform(position - center, camera);
        return ((float)(width * .5 + value.X * scale), (float)(height * .5 - value.Y * scale), value.Z);
    }
    /// <summary>
    /// Compares against the last depth buffer with a bias of 0.012 / (scale / width). At width 720
    /// and scale 360, a point may lie 0.024 behind the stored depth and still count as visible.
    /// </summary>
    public bool Visible(Vector3 position)
    {
        var value = Project(position);
        int x = (int)value.U, y = (int)value.V;
        return x >= 0 && y >= 0 && x < width && y < height &&
            value.Z >= depth[y * width + x] - 0.012 / Math.Max(.001, scale / width);
    }
    /// <summary>
    /// Returns the renderer's own bitmap, the same instance while the size is unchanged. It is
    /// disposed on a size change or on Dispose, so callers must neither keep it nor dispose it.
    /// </summary>
    public unsafe Bitmap Render(IReadOnlyList<SpatialMesh> meshes, ReadOnlySpan<PixelColor> texture,
        int w, int h, Vector3 origin, double extent, double yaw, double pitch, double zoom, bool untextured = false)
    {
        if (texture.Length != SpatialFrameProjection.Width * SpatialFrameProjection.Height) throw new ArgumentException("512 × 256 felületi textúra szükséges.");
        w = Math.Clamp(w, 1, 720);
        h = Math.Clamp(h, 1, 540);
        if (bitmap is null || width != w || height != h)
        {
            bitmap?.Dispose();
            bitmap = new Bitmap(width = w, height = h, PixelFormat.Format32bppPArgb);
            depth = new float[w * h];
            owners = new Guid[w * h];
        }
        center = origin;
        camera = Matrix4x4.CreateRotationY((float)yaw) * Matrix4x4.CreateRotationX((float)pitch);
        // Pixels per world unit, fitting extent into 90% of the shorter side: 720 × 540 with
        // extent 2 and zoom 1 gives 243.
        scale = .9 * Math.Min(width, height) / Math.Max(.01, extent) * zoom;
        depth.AsSpan().Fill(float.NegativeInfinity);
        owners.AsSpan().Fill(Guid.Empty);
        var lockedBitmap = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < h; y++)
            {
                var row = (int*)((byte*)lockedBitmap.Scan0 + y * lockedBitmap.Stride);
                for (int x = 0; x < w; x++) row[x] = unchecked((int)0xFF0F141D);
            }
            foreach (var mesh in meshes)
            {
                var projected = mesh.Vertices.Select(v => Project(v.Position)).ToArray();
                foreach (var tri in mesh.Triangles)
                {
                    var a = projected[tri.A]; var b = projected[tri.B]; var c = projected[tri.C];
                    // Twice the triangle's signed screen area. Near zero means the triangle
                    // projects to a line or point, and skipping it keeps the barycentric divisions
                    // below finite.
                    float denom = (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
                    if (Math.Abs(denom) < 0.000001f) continue;
                    int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.U, Math.Min(b.U, c.U))));
                    int maxX = Math.Min(w - 1, (int)Math.Ceiling(Math.Max(a.U, Math.Max(b.U, c.U))));
                    int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.V, Math.Min(b.V, c.V))));
                    int maxY = Math.Min(h - 1, (int)Math.Ceiling(Math.Max(a.V, Math.Max(b.V, c.V))));
                    var A = mesh.Vertices[tri.A]; var B = mesh.Vertices[tri.B]; var C = mesh.Vertices[tri.C];
                    var normal = Vector3.Cross(B.Position - A.Position, C.Position - A.Position);
                    if (normal.LengthSquared() < .000000000000001f) continue;
                    normal = Vector3.TransformNormal(Vector3.Normalize(normal), camera);
                    if (mesh.Side == MountSide.Inside && normal.Z > 0) continue;
                    double shade = 0.75 + .25 * Math.Abs(normal.Z);
                    for (int y = minY; y <= maxY; y++)
                    {
                        var row = (int*)((byte*)lockedBitmap.Scan0 + y * lockedBitmap.Stride);
                        for (int x = minX; x <= maxX; x++)
                        {
                            float px = x + .5f, py = y + .5f;
                            float alpha = ((px - a.U) * (c.V - a.V) - (py - a.V) * (c.U - a.U)) / denom;
                            float beta = ((b.U - a.U) * (py - a.V) - (b.V - a.V) * (px - a.U)) / denom;
                            float gamma = 1 - alpha - beta;
                            // alpha weights vertex B, beta weights C and gamma weights A. The
                            // small negative tolerance fills pixels centred exactly on a shared
                            // edge, so neighbouring triangles leave no gaps.
                            if (gamma < -.00001f || alpha < -.00001f || beta < -.00001f) continue;
                            float z = gamma * a.Z + alpha * b.Z + beta * c.Z;
                            int o = y * w + x;
                            // With an orthographic camera, Z interpolated linearly in screen space
                            // is exact. Equal depth overwrites, so the later triangle wins ties
                            // and owns the pixel.
                            if (z < depth[o]) continue;
                            depth[o] = z;
                            owners[o] = mesh.SurfaceId;
                            double u = gamma * A.U + alpha * B.U + beta * C.U;
                            double v = gamma * A.V + alpha * B.V + beta * C.V;
                            int tx = Math.Clamp((int)Math.Round(u * 511), 0, 511);
                            int ty = Math.Clamp((int)Math.Round(v * 255), 0, 255);
                            var color = untextured ? new PixelColor(25, 32, 43, 0) : texture[ty * SpatialFrameProjection.Width + tx];
                            // W is added to each colour channel, capped at 255, then shaded: R 200
                            // with W 100 and shade 0.8 gives 204.
                            int r = (int)(Math.Min(255, color.R + color.W) * shade);
                            int g = (int)(Math.Min(255, color.G + color.W) * shade);
                            int blue = (int)(Math.Min(255, color.B + color.W) * shade);
                            row[x] = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | blue);
                        }
                    }
                }
            }
        }
        finally { bitmap.UnlockBits(lockedBitmap); }
        return bitmap;
    }
    public void Dispose() { bitmap?.Dispose(); bitmap = null; }
}
