/*
 * Runs a subset of simple effects as an ILGPU kernel with one thread per pixel, and declines
 * everything else so the caller can render it on the CPU instead. The constructor creates the
 * context and picks the preferred device, refusing a CPU device, then compiles Render. TryRender
 * maps the effect type to a kind code, packs the parameters into Args, launches the kernel into a
 * device buffer, and copies the result back into packed host words. Any failure disposes every GPU
 * resource, so Available stays false for all later calls and TryRender keeps returning false.
 */
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Runtime;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.Effects;

/// <summary>Optional ILGPU compute path. Failure disables only this acceleration, while CPU rendering remains available.</summary>
public sealed class GpuEffectRenderer : IDisposable
{
    private Context? context;
    private Accelerator? accelerator;
    private MemoryBuffer1D<uint, Stride1D.Dense>? buffer;
    private Action<Index1D, ArrayView<uint>, Args>? kernel;
    private uint[] host = [];

    public string Status { get; private set; } = "CPU";
    public bool Available => accelerator is not null;

    public GpuEffectRenderer()
    {
        try
        {
            context = Context.Create(b => AlgorithmContext.EnableAlgorithms(b.Default()));
            var device = context.GetPreferredDevice(false);
            if (device.AcceleratorType == AcceleratorType.CPU) { Status = "Nincs támogatott GPU; CPU"; return; }
            accelerator = device.CreateAccelerator(context);
            kernel = accelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView<uint>, Args>(Render);
            Status = device.Name;
        }
        catch (Exception ex) { Status = "GPU nem elérhető: " + ex.Message; DisposeResources(); }
    }

    public bool TryRender(EffectPreset preset, double seconds, Span<PixelColor> target, int width, int height)
    {
        var p = preset.Parameters;
        var kind = preset.EffectType switch { "SolidColor" => 0, "Rainbow" => 1, "RainbowSolid" => 2, "Gradient" => 3, "Circle" => 4, "Square" => 5, "Heart" => 6, "FanShape" => 7, "SpiralShape" => 8, _ => -1 };
        // Returns false without touching target for unknown effects, palette use, and motion on
        // the non-shape kinds (0–3). In each of these cases the caller is expected to render
        // normally.
        if (!Available || kernel is null || kind < 0 || p.UsePalette || (kind < 4 && p.Motion != MotionShape.Linear)) return false;
        try
        {
            if (host.Length != target.Length)
            {
                // The device buffer and host array are always reallocated together, so host.Length
                // tracks the buffer size. A resize happens only when the pixel count changes.
                buffer?.Dispose(); buffer = accelerator!.Allocate1D<uint>(target.Length); host = new uint[target.Length];
            }
            var time = MotionField.AnimationTime(seconds, p);
            // For non-shape kinds, TravelDirection adds a fixed quarter-turn multiple to the
            // gradient angle. Cycles only applies to Rainbow, and Vertical only to Gradient.
            var args = new Args
            {
                Kind = kind, Width = width, Height = height, Time = (float)time,
                Brightness = (float)p.Brightness, CenterX = (float)p.CenterX, CenterY = (float)p.CenterY,
                Angle = (float)((p.AngleDegrees + p.TravelDirection switch { MotionDirection.RightToLeft => 180, MotionDirection.TopToBottom => 90, MotionDirection.BottomToTop => 270, _ => 0 }) * Math.PI / 180),
                Primary = Pack(EffectLibrary.ParseColor(p.PrimaryColor)), Secondary = Pack(EffectLibrary.ParseColor(p.SecondaryColor)),
                Cycles = (float)(p is RainbowParameters r ? r.Cycles : 1), Vertical = p is GradientParameters { Vertical: true } ? 1 : 0,
            };
            // The white level replaces the top byte, which is the W channel in Pack's layout.
            if (p is SolidColorParameters s) args.Primary = args.Primary & 0x00FFFFFF | ((uint)s.WhiteLevel << 24);
            // The kernel multiplies Time by .1, so the hue phase becomes time/CycleSeconds. With
            // CycleSeconds 5 and time 2.5, Time is 5 and the hue is 0.5.
            if (p is RainbowSolidParameters q) args.Time = (float)(time / q.CycleSeconds * 10);
            if (p is ShapeParameters sp)
            {
                // Ping-pong clamps to 0..1. Otherwise the double modulo keeps negative times in
                // range, so -0.25 becomes 0.75.
                var ratio = p.PingPong ? Math.Clamp(Math.Abs(time - p.Phase) * 2 / p.PingPongSeconds, 0, 1) : (time / sp.CycleSeconds % 1 + 1) % 1;
                args.Angle = (float)((p.AngleDegrees + sp.RotationSpeed * time) * Math.PI / 180);
                args.Radius = (float)Math.Max(.001, sp.StartRadius + (sp.EndRadius - sp.StartRadius) * ratio);
                args.Thickness = (float)sp.Thickness; args.Aspect = (float)sp.Aspect; args.Turns = (float)p.ShapeTurns;
                // Converting degrees with π/360 stores half the fan in radians, so a 90° fan gives
                // ±π/4 either side of the axis.
                args.Fan = (float)(sp.FanDegrees * Math.PI / 360); args.Filled = sp.Filled ? 1 : 0; args.Background = (float)sp.BackgroundLevel;
            }
            // The launch covers every pixel. CopyToCPU then fills host, which target is rebuilt
            // from.
            kernel(target.Length, buffer!.View, args);
            buffer!.CopyToCPU(host);
            for (var i = 0; i < host.Length; i++)
            {
                var v = host[i];
                target[i] = new PixelColor((byte)(v >> 16), (byte)(v >> 8), (byte)v, (byte)(v >> 24));
            }
            return true;
        }
        catch (Exception ex) { Status = "GPU hiba, CPU tartalék: " + ex.Message; DisposeResources(); return false; }
    }

    /// <summary>
    /// Packs colours as W, R, G, B from the high byte to the low byte. The kernel and the unpacking
    /// loop rely on this order.
    /// </summary>
    private static uint Pack(PixelColor c) => ((uint)c.W << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
    private static float Clamp(float n) => XMath.Min(1, XMath.Max(0, n));
    /// <summary>
    /// Multiplies each byte separately and truncates the result.
    /// </summary>
    private static uint Scale(uint c, float b) => (((uint)((c >> 24 & 255) * b)) << 24) | (((uint)((c >> 16 & 255) * b)) << 16) | (((uint)((c >> 8 & 255) * b)) << 8) | (uint)((c & 255) * b);
    /// <summary>
    /// Blends all four bytes, white included, independently. Halfway between 0 and 200 gives 100.
    /// </summary>
    private static uint Lerp(uint a, uint b, float t)
    {
        uint output = 0;
        for (var s = 0; s <= 24; s += 8)
        {
            var from = (float)(a >> s & 255); var to = (float)(b >> s & 255);
            output |= (uint)(from + (to - from) * t) << s;
        }
        return output;
    }
    private static uint Hue(float phase)
    {
        // Splits the hue wheel into six sectors, with f rising and q falling across each one.
        // Phase 0.25 gives h 1.5, i 1 and f 127, which yields R 128, G 255, B 0 and no white.
        var h = (phase % 1 + 1) % 1 * 6; var i = (int)h; var f = (uint)(255 * (h - i)); var q = 255 - f;
        return i switch { 0 => (255u << 16) | (f << 8), 1 => (q << 16) | 0xFF00, 2 => 0xFF00 | f, 3 => (q << 8) | 0xFF, 4 => (f << 16) | 0xFF, _ => (255u << 16) | q };
    }
    private static void Render(Index1D index, ArrayView<uint> output, Args p)
    {
        var i = (int)index;
        // Coordinates run from 0 at the first column to 1 at the last. A single-row frame uses y
        // .5 to avoid dividing by zero.
        var x = (float)(i % p.Width) / XMath.Max(1, p.Width - 1); var y = p.Height == 1 ? .5f : (float)(i / p.Width) / (p.Height - 1);
        var cos = XMath.Cos(p.Angle); var sin = XMath.Sin(p.Angle);
        var rx = (x - p.CenterX) * cos + (y - p.CenterY) * sin;
        var hue = (rx + .5f) * p.Cycles; var color = p.Primary;
        if (p.Kind == 1) color = Hue(hue + p.Time * .1f);
        if (p.Kind == 2) color = Hue(p.Time * .1f);
        if (p.Kind == 3) color = Lerp(p.Primary, p.Secondary, Clamp(p.Vertical == 1 ? (p.Height == 1 ? 0f : y) : rx + .5f));
        if (p.Kind >= 4)
        {
            // Local units span two per screen width, y is flipped so up is positive, and dividing
            // by Aspect stretches the shape horizontally.
            var ux = 2 * (x - p.CenterX) / p.Aspect; var uy = 2 * (p.CenterY - y);
            var lx = ux * cos - uy * sin; var ly = ux * sin + uy * cos;
            var r = XMath.Sqrt(lx * lx + ly * ly); var angle = XMath.Atan2(ly, lx);
            var dist = r - p.Radius;
            if (p.Kind == 5) dist = XMath.Max(XMath.Abs(lx), XMath.Abs(ly)) - p.Radius;
            if (p.Kind == 6) { var hx = lx / p.Radius; var hy = ly / p.Radius - .12f; var body = (XMath.Abs(hx) + XMath.Abs(hy + .2f) - .7f) / XMath.Sqrt(2); var left = XMath.Sqrt((hx + .35f) * (hx + .35f) + (hy - .15f) * (hy - .15f)) - XMath.Sqrt(.245f); var right = XMath.Sqrt((hx - .35f) * (hx - .35f) + (hy - .15f) * (hy - .15f)) - XMath.Sqrt(.245f); dist = XMath.Min(body, XMath.Min(left, right)) * p.Radius; }
            // Outside the ±Fan wedge, the angular excess is scaled by the radius so it behaves
            // like a distance. This cuts the circle down to a sector.
            if (p.Kind == 7) dist = XMath.Max(dist, (XMath.Abs(angle) - p.Fan) * XMath.Max(.01f, r));
            // theta is the spiral's angle at radius r, and a pixel is near the arm when its angle
            // matches theta. Dividing by the sqrt term corrects the spacing between neighbouring
            // turns.
            if (p.Kind == 8) { var theta = r / XMath.Max(.01f, p.Radius) * p.Turns * 2 * XMath.PI; dist = XMath.Max(dist, 2 * XMath.Abs(XMath.Sin((angle - theta) / 2)) * XMath.Max(r, .01f) / XMath.Sqrt(1 + theta * theta) - p.Thickness / 2); }
            // half is about one pixel in these units and sets the width of the antialiased edge.
            var half = XMath.Max(.002f, 2f / p.Width);
            // A distance of 0 gives alpha 0.5, and one half-pixel inside gives 1. Outlines measure
            // from the stroke centre, while filled shapes and spirals use the signed distance.
            var alpha = Clamp(.5f - (p.Filled == 1 || p.Kind == 8 ? dist : XMath.Abs(dist) - p.Thickness / 2) / half);
            // The background is Secondary dimmed by the Background level, blended toward Primary
            // by coverage.
            color = Lerp(Scale(p.Secondary, p.Background), p.Primary, alpha);
        }
        output[i] = Scale(color, p.Brightness);
    }
    /// <summary>
    /// Nulling accelerator is what makes Available report false after any failure.
    /// </summary>
    private void DisposeResources() { buffer?.Dispose(); buffer = null; accelerator?.Dispose(); accelerator = null; context?.Dispose(); context = null; }
    public void Dispose() => DisposeResources();
    /// <summary>
    /// Args is passed to every thread by value, and fields that a kind does not use keep their
    /// default zero.
    /// </summary>
    public struct Args { public int Kind, Width, Height, Vertical, Filled; public uint Primary, Secondary; public float Time, Brightness, Cycles, CenterX, CenterY, Angle, Radius, Thickness, Aspect, Turns, Fan, Background; }
}
