/*
 * Renders named procedural generators into a frame buffer, choosing the drawing mode from the
 * effect's name and its GeneratorParameters. Render first builds one entry per instance (position,
 * size, fade and rotation), derived from the animation time and the instance index. It then visits
 * every pixel and computes a coverage alpha and a colour position named hue. Fixed field outlines,
 * radar, line patterns and shape outlines each have their own formula for these. Shape outlines
 * use signed distances from Segment, Box and Outline, and the result is coloured from the palette
 * or a primary/secondary blend.
 */
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.Effects;

/// <summary>Fast procedural generators: shapes, rain rings, radar, line patterns and sport pitches.</summary>
public sealed class GeneratorEffect(string name) : IEffect
{
    public string Name { get; } = name;

    private static double Mod(double x) => x - Math.Floor(x);

    // Cheap stateless integer value noise for regenerative motion with no per-effect memory allocation.
    private static double Noise(long n, int seed)
    {
        // Wrapping arithmetic is intended: the multiplications overflow on purpose, and the shifts
        // and XORs scramble the bits so that neighbouring n and seed values give unrelated
        // results. The right shift and the final factor turn the mixed bits into a fraction, which
        // callers stretch into a margin inside 0..1.
        unchecked
        {
            var v = (ulong)n * 0x9E3779B97F4A7C15UL + (uint)seed;
            v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
            v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
            return ((v ^ (v >> 31)) >> 11) * (1.0 / 9007199254740992.0);
        }
    }

    private static readonly double[] Goals = [0.06, 0.94];
    private static readonly double[] Blues = [0.28, 0.72];
    private static readonly double[] FaceOff = [0.3, 0.7];

    /// <summary>
    /// Returns the distance from (x, y) to the segment from A to B.
    /// </summary>
    private static double Segment(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax; var dy = by - ay;
        // r projects the point onto the segment and is clamped to 0..1, so points beyond either
        // end measure to the nearest endpoint. The 1e-12 floor stops a zero-length segment from
        // dividing by zero.
        var r = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / Math.Max(1e-12, dx * dx + dy * dy), 0, 1);
        return Math.Sqrt(Math.Pow(x - ax - r * dx, 2) + Math.Pow(y - ay - r * dy, 2));
    }

    /// <summary>
    /// Gives a box distance that is negative inside and positive outside, with half-extents w and
    /// h. Because it takes the larger axis excess instead of a Euclidean distance, it is exact only
    /// along the axes.
    /// </summary>
    private static double Box(double x, double y, double w, double h) => Math.Max(Math.Abs(x) - w, Math.Abs(y) - h);

    /// <summary>
    /// Returns a signed distance to the shape boundary, where negative means inside (Line and Box
    /// have their own sign conventions). Callers compare it against half the line width.
    /// </summary>
    private static double Outline(GeneratorShape shape, double x, double y, double size)
    {
        if (shape == GeneratorShape.Line) return Segment(x, y, -size, 0, size, 0);
        if (shape == GeneratorShape.Box) return Box(x, y, size, size);
        if (shape == GeneratorShape.Ring) return Math.Sqrt(x * x + y * y) - size;
        if (shape == GeneratorShape.Heart)
        {
            var nx = x / size; var ny = (-y / size) - 0.12;
            var body = (Math.Abs(nx) + Math.Abs(ny + 0.2) - 0.7) / Math.Sqrt(2);
            var lobes = Math.Min(Math.Sqrt(Math.Pow(Math.Abs(nx) - 0.35, 2) + Math.Pow(ny - 0.15, 2)), Math.Sqrt(Math.Pow(Math.Abs(nx) + 0.35, 2) + Math.Pow(ny - 0.15, 2))) - Math.Sqrt(0.245);
            return Math.Min(body, lobes) * size;
        }
        // Triangle uses three vertices. Star and every other shape use ten; only Star pulls its
        // odd vertices in to 0.45 of size, giving five points.
        var points = shape == GeneratorShape.Triangle ? 3 : 10;
        var distance = double.MaxValue;
        var inside = false;
        for (var i = 0; i < points; i++)
        {
            var radiusI = shape == GeneratorShape.Star && i % 2 != 0 ? size * 0.45 : size;
            // previous wraps around, so vertex 0 links to vertex points-1 and the polygon closes.
            var previous = (points + i - 1) % points;
            var radiusP = shape == GeneratorShape.Star && previous % 2 != 0 ? size * 0.45 : size;
            var ax = Math.Cos(i * Math.PI * 2 / points - Math.PI / 2) * radiusI;
            var ay = Math.Sin(i * Math.PI * 2 / points - Math.PI / 2) * radiusI;
            var bx = Math.Cos(previous * Math.PI * 2 / points - Math.PI / 2) * radiusP;
            var by = Math.Sin(previous * Math.PI * 2 / points - Math.PI / 2) * radiusP;
            distance = Math.Min(distance, Segment(x, y, ax, ay, bx, by));
            // This is an even-odd ray cast. Each edge that crosses the horizontal line through y,
            // to the right of the point, flips inside. An odd number of crossings marks the point
            // as interior.
            if ((ay > y) != (by > y) && x < (bx - ax) * (y - ay) / (by - ay) + ax) inside = !inside;
        }
        return inside ? -distance : distance;
    }

    public void Render(TimeSpan time, Span<PixelColor> frame, EffectContext context)
    {
        var parameters = (GeneratorParameters)context.Parameters;
        var t = MotionField.AnimationTime(time.TotalSeconds, parameters);
        var cycle = t / parameters.CycleSeconds;
        var primary = EffectLibrary.ParseColor(parameters.PrimaryColor);
        var secondary = EffectLibrary.ParseColor(parameters.SecondaryColor);
        var palette = parameters.Palette.Select(EffectLibrary.ParseColor).ToArray();
        var instances = new (double X, double Y, double Size, double Fade, double Cos, double Sin)[parameters.Count];
        for (var i = 0; i < parameters.Count; i++)
        {
            // Instances are staggered evenly through the cycle. With Count 4, instance 1 is a
            // quarter cycle ahead of instance 0.
            var phase = cycle + (double)i / parameters.Count;
            var life = Mod(phase);
            var angle = (parameters.AngleDegrees + parameters.RotationSpeed * t + i * 360.0 / parameters.Count) * Math.PI / 180;
            var randomByLife = Name == "RainRings" || parameters.Animation == GeneratorMotion.RandomPosition;
            // regenIndex goes up by one each time an instance's phase passes an integer. This
            // gives Noise a new key for each life, so a random or RainRings instance moves to a
            // fresh spot without stored state. The keys index*137+i*2 and +1 keep x and y apart.
            var regenIndex = (long)Math.Floor(phase);
            var x = parameters.CenterX; var y = parameters.CenterY;
            if (randomByLife) { x = 0.08 + 0.84 * Noise(regenIndex * 137 + i * 2, parameters.Seed); y = 0.08 + 0.84 * Noise(regenIndex * 137 + i * 2 + 1, parameters.Seed); }
            else if (parameters.Animation == GeneratorMotion.Orbit || parameters.Count > 1 && parameters.Animation == GeneratorMotion.Still) { x += Math.Cos(angle) * .30; y += Math.Sin(angle) * .30; }
            else if (parameters.Animation == GeneratorMotion.Drift) { x = Mod(life + i * .618); y = 0.1 + 0.8 * Noise(i, parameters.Seed); }
            // RainRings and Linear sizes grow with life from 0 to 1. The .001 floor keeps the
            // outline from collapsing to a point.
            var size = parameters.Scale * .5 * (Name == "RainRings" || parameters.Animation == GeneratorMotion.Expand ? Math.Max(.001, life) : 1);
            // RainRings fade as they grow: life 0 gives 1, and life 0.75 gives 0.25^1.5 ≈ 0.125.
            var alpha = Name == "RainRings" ? Math.Pow(1 - life, 1.5) : 1;
            instances[i] = (x, y, size, alpha, Math.Cos(angle), Math.Sin(angle));
        }
        for (var i = 0; i < frame.Length; i++)
        {
            // Maps the pixel centre to 0..1. With Width 4, column 0 gives 0.125 and column 3 gives
            // 0.875.
            var x = (i % context.Width + .5) / context.Width; var y = (i / context.Width + .5) / context.Height;
            if (parameters.TravelDirection == MotionDirection.RightToLeft) x = 1 - x;
            if (parameters.TravelDirection == MotionDirection.BottomToTop) y = 1 - y;
            double alpha = 0, hue = 0;
            if (Name is "FootballPitch" or "HockeyRink")
            {
                var rx = x - .5; var ry = y - .5;
                // Taking the absolute box distance turns the filled rectangle into a border line.
                var b = Math.Abs(Box(rx, ry, .44, .40));
                // On the rink, the square border is replaced by a rounded rectangle with a corner
                // radius of .08.
                if (Name == "HockeyRink") { var ex = Math.Abs(rx) - 0.36; var ey = Math.Abs(ry) - 0.32; b = Math.Abs(Math.Sqrt(Math.Pow(Math.Max(0, ex), 2) + Math.Pow(Math.Max(0, ey), 2)) + Math.Min(Math.Max(ex, ey), 0) - .08); }
                b = Math.Min(b, Segment(x, y, .5, .1, .5, .9)); b = Math.Min(b, Math.Abs(Math.Sqrt(rx * rx + ry * ry) - .12));
                if (Name == "FootballPitch") foreach (var gx in Goals) { var xs = gx < .5 ? 1 : -1; b = Math.Min(b, Segment(x, y, gx, .28, gx + xs * .14, .28)); b = Math.Min(b, Segment(x, y, gx + xs * .14, .28, gx + xs * .14, .72)); b = Math.Min(b, Segment(x, y, gx, .72, gx + xs * .14, .72)); }
                else foreach (var bx in Blues) { b = Math.Min(b, Segment(x, y, bx, .1, bx, .9)); foreach (var fy in FaceOff) b = Math.Min(b, Math.Abs(Math.Sqrt(Math.Pow(x - bx, 2) + Math.Pow(y - fy, 2)) - .075)); }
                // Pixels within half the line width of any line are lit. On the rink, lines
                // outside the centre band use hue 1, which is the secondary end.
                alpha = b <= parameters.LineWidth / 2 ? 1 : 0; hue = Name == "HockeyRink" && Math.Abs(rx) > 0.12 ? 1 : 0;
            }
            else if (Name == "Radar")
            {
                var rx = (x - parameters.CenterX) / parameters.Aspect; var ry = y - parameters.CenterY;
                var r = Math.Sqrt(rx * rx + ry * ry); var angular = Math.Atan2(ry, rx) / (Math.PI * 2);
                // sweep is how far behind the rotating beam a pixel lies, as a fraction of a turn.
                // With RadarTrail 90, trail is 0.25, and a pixel 0.1 behind gets alpha 1 -
                // 0.1/0.25 = 0.6.
                var sweep = Mod(cycle - angular); var trail = parameters.RadarTrail / 360;
                alpha = r < .46 && sweep < trail ? 1 - sweep / trail : 0;
                // Range rings every 1/8 of radius and the two axis lines stay at a minimum glow of
                // 0.2 under the sweep.
                if (r < .46 && (Math.Abs(Mod(r * 8) - .5) < parameters.LineWidth * 8 || Math.Abs(rx) < parameters.LineWidth / 3 || Math.Abs(ry) < parameters.LineWidth / 3)) alpha = Math.Max(alpha, .2);
                hue = r * 2;
            }
            else if (Name is "LaserLines" or "ZigzagLines" or "TunnelLines")
            {
                var a = parameters.AngleDegrees * Math.PI / 180; var u = (x - .5) * Math.Cos(a) + (y - .5) * Math.Sin(a); var v = -(x - .5) * Math.Sin(a) + (y - .5) * Math.Cos(a);
                // axis is the stripe coordinate. Tunnel uses the square (Chebyshev) radius for
                // nested squares, and zigzag bends u by a triangle wave along v.
                var axis = Name == "TunnelLines" ? Math.Max(Math.Abs(u), Math.Abs(v)) * 2 : Name == "ZigzagLines" ? u + Math.Abs(Mod((v + .5) * 3) - .5) * .5 : u;
                // Stripes repeat Count times per unit of axis and move as cycle grows. Brightness
                // fades over a width set by LineWidth and is capped at .9, so the gap between
                // stripes always stays dark.
                var offset = Mod(axis * parameters.Count - cycle); alpha = Math.Max(0, 1 - offset / Math.Min(.9, parameters.LineWidth * parameters.Count * 4)); hue = Mod(axis + cycle * .1);
            }
            else
            for (var j = 0; j < instances.Length; j++)
            {
                var (cx, cy, size, fade, cos, sin) = instances[j];
                var dx = (x - cx) / parameters.Aspect; var dy = y - cy;
                var contour = Outline(Name == "RainRings" ? GeneratorShape.Ring : parameters.Shape, dx * cos + dy * sin, -dx * sin + dy * cos, size);
                var hit = parameters.Filled && Name != "RainRings" ? contour <= parameters.LineWidth / 2 : Math.Abs(contour) <= parameters.LineWidth / 2;
                var v = hit ? fade : 0;
                // The brightest instance wins the pixel, and its index spreads hue over 0..1
                // (instance 0 → 0, last → 1).
                if (v > alpha) { alpha = v; hue = (double)j / Math.Max(1, parameters.Count - 1); }
            }
            // hue selects the palette position or the primary-to-secondary blend, and alpha times
            // Brightness sets the intensity.
            var final = parameters.UsePalette && palette.Length > 0 ? MotionField.PaletteColor(palette, hue, false) : PixelColor.Lerp(primary, secondary, hue);
            frame[i] = final.Scale(alpha * parameters.Brightness);
        }
    }
}
