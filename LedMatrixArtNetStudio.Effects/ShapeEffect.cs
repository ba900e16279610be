/*
 * Draws one animated shape into every framebuffer pixel by computing a signed distance to the
 * shape's edge. The shape is picked by the name given at construction. Each frame derives a phase,
 * a radius and a rotation from the animation time. Each pixel is then mapped into centred, rotated
 * coordinates, and its edge distance becomes an antialiased blend between background and shape
 * colour.
 */
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.Effects;

public sealed class ShapeEffect(string name) : IEffect
{
    private readonly string kind = name;
    public string Name => kind;
    public void Render(TimeSpan time, Span<PixelColor> framebuffer, EffectContext context)
    {
        var parameters = context.Parameters as ShapeParameters ?? new ShapeParameters();
        var seconds = MotionField.AnimationTime(time.TotalSeconds, parameters);
        // Ping-pong maps the distance from Phase onto 0..1 and holds at 1. Otherwise the double
        // modulo keeps the cycle fraction positive: seconds -0.5 with CycleSeconds 2 gives -0.25,
        // then 0.75.
        var phase = parameters.PingPong
            ? Math.Clamp(Math.Abs(seconds - parameters.Phase) * 2 / parameters.PingPongSeconds, 0, 1)
            : ((seconds / parameters.CycleSeconds % 1) + 1) % 1;
        // The floor of .001 keeps the Heart case's division by radius finite.
        var radius = Math.Max(.001, parameters.StartRadius + ((parameters.EndRadius - parameters.StartRadius) * phase));
        var angle = (parameters.AngleDegrees + parameters.RotationSpeed * seconds) * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var primary = EffectLibrary.ParseColor(parameters.PrimaryColor);
        var background = EffectLibrary.ParseColor(parameters.SecondaryColor).Scale(parameters.BackgroundLevel);
        var palette = parameters.Palette.Select(EffectLibrary.ParseColor).ToArray();
        // Roughly two pixel widths in normalised units, so a 100-wide frame gets 0.02.
        var aaWidth = Math.Max(0.002, 2.0 / Math.Max(1, context.Width));
        for (var i = 0; i < framebuffer.Length; i++)
        {
            var u = (double)(i % context.Width) / Math.Max(1, context.Width - 1);
            // A single-row frame samples the vertical middle, which also avoids dividing by zero.
            var v = context.Height == 1 ? .5 : (double)(i / context.Width) / (context.Height - 1);
            var x = 2 * (u - parameters.CenterX) / parameters.Aspect;
            // Flipped so that y grows upward; x is divided by Aspect to correct stretching.
            var y = 2 * (parameters.CenterY - v);
            var rx = (x * cos) - (y * sin);
            var ry = (x * sin) + (y * cos);
            var polarRadius = Math.Sqrt((rx * rx) + (ry * ry));
            var polarAngle = Math.Atan2(ry, rx);
            // Negative values are inside the shape, positive values outside.
            var signed = kind switch
            {
                "Square" => Math.Max(Math.Abs(rx), Math.Abs(ry)) - radius,
                "Heart" => HeartDistance(rx / radius, ry / radius) * radius,
                "FanShape" => Math.Max(polarRadius - radius, (Math.Abs(polarAngle) - parameters.FanDegrees * Math.PI / 360) * Math.Max(.01, polarRadius)),
                "SpiralShape" => Math.Max(polarRadius - radius, 2 * Math.Abs(Math.Sin((polarAngle - polarRadius / Math.Max(.01, radius) * parameters.ShapeTurns * Math.PI * 2) / 2)) * Math.Max(polarRadius, .01) / Math.Sqrt(1 + Math.Pow(polarRadius / Math.Max(.01, radius) * parameters.ShapeTurns * Math.PI * 2, 2)) - parameters.Thickness / 2),
                _ => polarRadius - radius
            };
            // Spiral already subtracts its own thickness; other outlines become a band of
            // Thickness around the edge.
            var distance = kind == "SpiralShape" ? signed : parameters.Filled ? signed : Math.Abs(signed) - parameters.Thickness / 2;
            // Distance 0 gives half coverage, and -aaWidth/2 or less gives full coverage.
            var coverage = Math.Clamp(.5 - distance / aaWidth, 0, 1);
            var color = parameters.UsePalette && palette.Length > 0
                ? MotionField.PaletteColor(palette, polarAngle / (2 * Math.PI) + seconds * .1, true)
                : primary;
            framebuffer[i] = PixelColor.Lerp(background, color, coverage).Scale(parameters.Brightness);
        }
    }
    /// <summary>
    /// Heart distance is taken in radius-normalised space as the nearer of a diagonal V-shaped
    /// bound and two round lobes.
    /// </summary>
    private static double HeartDistance(double x, double y)
    {
        y -= .12;
        var body = (Math.Abs(x) + Math.Abs(y + .2) - .7) / Math.Sqrt(2);
        var bulb = Math.Sqrt(Math.Pow(Math.Abs(x) - .35, 2) + Math.Pow(y - .15, 2)) - Math.Sqrt(.245);
        return Math.Min(body, bulb);
    }
}
