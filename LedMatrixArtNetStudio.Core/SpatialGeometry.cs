/*
 * Turns a project's strips and controller outputs into per-LED positions on 3D surfaces.
 * AvailableOutputs lists every bindable output, and AssignableOutputs and Validate check bindings
 * against that list using BindingKey strings. Validate also checks strip lengths against each
 * surface's route. Geometry is built in layers: SurfacePoint and Point give local positions,
 * Polyline samples them into a path with cumulative scaled lengths, and SolveTurns bisects spiral
 * turns so the path matches the supplied strip length. Compile runs Validate first and throws its
 * first issue. It then walks each path and emits one SpatialPixel per LED that fits.
 */
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

public static class SpatialGeometry
{
    /// <summary>
    /// Lists one output per strip, using its node output's settings when a mapping leads to one. If
    /// any link is missing, it uses the strip's own count and density, group 1, no reverse and
    /// brightness 255. It then adds one entry per enabled mirror output whose source port is
    /// mapped.
    /// </summary>
    public static IReadOnlyList<SpatialOutput> AvailableOutputs(StudioProject project)
    {
        var result = new List<SpatialOutput>();
        foreach (var strip in project.Strips)
        {
            var mapping = project.Mappings.FirstOrDefault(m => m.StripId == strip.Id);
            var node = project.Controllers.Find(c => c.Id == mapping?.ControllerId)?.Node;
            // Mapping ports are one-based and node output indices are zero-based.
            var output = node?.Config.Outputs.FirstOrDefault(o => o.Index == mapping!.Port - 1);
            result.Add(new(new() { StripId = strip.Id }, strip.Name, output?.PhysicalPixelCount ?? strip.PixelCount, output?.PixelsPerMeter ?? strip.LedDensityPerMeter, output?.LedsPerLogicalPixel ?? 1, output?.Reverse ?? false, output?.BrightnessLimit ?? 255, false));
        }
        foreach (var controller in project.Controllers.Where(c => c.Node is not null))
            foreach (var output in controller.Node!.Config.Outputs.Where(o => o.Enabled && o.MappingMode == NodeMappingMode.Mirror))
            {
                var source = NodeConfiguration.Source(controller.Node.Config, output);
                var mapping = project.Mappings.Find(m => m.ControllerId == controller.Id && m.Port == source.Index + 1);
                // A mirror binding also carries ControllerId and OutputIndex, so its key differs
                // from the plain binding of the strip it copies.
                if (mapping is not null) result.Add(new(new() { StripId = mapping.StripId, ControllerId = controller.Id, OutputIndex = output.Index }, $"{controller.Name} / OUT{output.Index + 1} (mirror)", output.PhysicalPixelCount, output.PixelsPerMeter, output.LedsPerLogicalPixel, output.Reverse, output.BrightnessLimit, true));
            }
        return result;
    }

    /// <summary>
    /// Outputs bound on other surfaces are excluded; the owner's own bindings stay selectable, and
    /// a null owner excludes every bound output.
    /// </summary>
    public static IReadOnlyList<SpatialOutput> AssignableOutputs(StudioProject project, SpatialScene scene, Guid? owner)
    {
        var used = scene.Surfaces.Where(s => s.Id != owner).SelectMany(s => s.Bindings).Select(BindingKey).ToHashSet();
        return AvailableOutputs(project).Where(o => !used.Contains(BindingKey(o.Binding))).ToArray();
    }

    /// <summary>
    /// Gives the around-fraction for the index-th of count parallel strips. Rectangle and tunnel
    /// are open, so 3 strips get 0, 0.5 and 1 to reach both edges, and a single strip gets 0.5.
    /// Other shapes close around, where 0 and 1 meet, so they use index/count: 3 strips get 0,
    /// 1/3 and 2/3.
    /// </summary>
    private static double StripFraction(SpatialSurface s, int index, int count)
        => s.Shape is SurfaceShape.Rectangle or SurfaceShape.Tunnel
            ? count == 1 ? 0.5 : (double)index / (count - 1)
            : (double)index / count;

    public static string BindingKey(SpatialBinding b) => $"{b.StripId}:{b.ControllerId}:{b.OutputIndex}";

    /// <summary>
    /// Every check throws ArgumentException, and the catch at the end turns the first one into the
    /// only reported issue. The used set spans all surfaces, so an output can be bound once per
    /// scene, and total caps LEDs across the whole scene.
    /// </summary>
    public static List<ValidationIssue> Validate(StudioProject project, bool allowUnbound = false)
    {
        var issues = new List<ValidationIssue>();
        var scene = project.SpatialScene;
        if (scene is null || !scene.Enabled) return issues;
        try
        {
            if (scene.Surfaces is null || scene.Surfaces.Count is < 1 or > 100) throw new ArgumentException("1–100 térbeli elem szükséges.");
            var outputs = AvailableOutputs(project).ToDictionary(o => BindingKey(o.Binding));
            var used = new HashSet<string>();
            if (scene.Surfaces.Select(s => s.Id).Distinct().Count() != scene.Surfaces.Count) throw new ArgumentException("Duplikált térbeli azonosító.");
            long total = 0;
            foreach (var surface in scene.Surfaces)
            {
                ValidateSurface(surface);
                // Imported geometry pairs bindings with routes by position. Route i needs
                // ceil(Pixels / Group) logical pixels; for example, Pixels 10 and Group 3 need (10
                // + 2) / 3 = 4.
                if (surface.ImportedGeometry is not null)
                {
                    if (surface.Bindings is null) throw new ArgumentException("Hiányzó importált szalag-hozzárendelés.");
                    surface.ImportedGeometry.Validate();
                    if (surface.Bindings.Count != surface.ImportedGeometry.Routes.Length) throw new ArgumentException(surface.Name + ": az importált útvonalakhoz tartozó szalagokat együtt kell megtartani.");
                    for (var i = 0; i < surface.Bindings.Count; i++)
                    {
                        var key = BindingKey(surface.Bindings[i]);
                        if (!used.Add(key) || !outputs.TryGetValue(key, out var output)) throw new ArgumentException("Hiányzó vagy ismételt importált szalag.");
                        var route = surface.ImportedGeometry.Routes[i];
                        if (output.Count < (route.Pixels + route.Group - 1) / route.Group) throw new ArgumentException("Az importált szalag pixelszáma nem elegendő.");
                    }
                    // For imported surfaces the LED total counts route pixels, not output counts.
                    total += surface.ImportedGeometry.Routes.Sum(r => (long)r.Pixels);
                    if (total > 2_000_000) throw new ArgumentException("Legfeljebb 2 millió fizikai LED támogatott.");
                    continue;
                }
                // Surfaces with no bindings pass only with allowUnbound; Compile then skips them.
                if (surface.Bindings is null || surface.Bindings.Count == 0)
                {
                    if (!allowUnbound) throw new ArgumentException(surface.Name + ": válasszon szalagot.");
                    continue;
                }
                // supplied is the summed strip length in meters (count / density), and outputIndex is the
                // binding index, as in Compile.
                var supplied = 0.0;
                var outputIndex = 0;
                foreach (var binding in surface.Bindings)
                {
                    var key = BindingKey(binding);
                    if (!used.Add(key)) throw new ArgumentException("Egy fizikai szalag csak egy alakzathoz rendelhető.");
                    if (!outputs.TryGetValue(key, out var output)) throw new ArgumentException(surface.Name + ": hiányzó szalag / mirror kimenet; rendelje újra.");
                    // These lower bounds also keep the later divisions by Density and Group away
                    // from zero.
                    if (output.Count < 1 || output.Density < 1 || output.Group < 1) throw new ArgumentException("Pozitív pixelszám és LED/m szükséges.");
                    total += output.Count;
                    supplied += (double)output.Count / output.Density;
                    // In Strips mode each strip must cover its own full run. For example, 60 LEDs
                    // at 30/m give 2 m, so the run at that strip's angle may be at most 2 m plus
                    // 1e-6.
                    if (surface.Path == SurfacePath.Strips)
                    {
                        var available = (double)output.Count / output.Density + 1e-6;
                        var full = Polyline(surface, 0, (2 * Math.PI) * StripFraction(surface, outputIndex, surface.Bindings.Count)).Lengths;
                        if (available < full[^1]) throw new ArgumentException(surface.Name + " / " + output.Name + ": a szalag túl rövid a teljes felületi menethez.");
                    }
                    outputIndex++;
                }
                if (total > 2_000_000) throw new ArgumentException("A térbeli jelenet legfeljebb 2 millió fizikai LED lehet.");
                // Both calls are made only for their exceptions here; the turn or pass count is
                // recomputed in Compile.
                if (surface.Path == SurfacePath.Spiral) SolveTurns(surface, supplied);
                if (surface.Path == SurfacePath.Serpentine) SurfaceRouting.FitPasses(surface, supplied);
            }
        }
        catch (ArgumentException ex) { issues.Add(new(Severity.Error, "Térbeli elrendezés: " + ex.Message)); }
        return issues;
    }

    /// <summary>
    /// Throws at the first failed range. LED start and end heights must lie between 0 and
    /// WallHeight.
    /// </summary>
    public static void ValidateSurface(SpatialSurface s)
    {
        if (!Enum.IsDefined(s.MountSide) || !Enum.IsDefined(s.ProjectionPlane) || new[] { s.LedStartHeight, s.LedEndHeight }.Any(v => !(Math.Abs(v) <= double.MaxValue) || v < 0) || s.LedStartHeight > s.WallHeight || s.LedEndHeight > s.WallHeight)
            throw new ArgumentException("A LED kezdő/végmagassága 0 és a láb magassága között legyen.");
        if (new[] { s.ScaleX, s.ScaleY, s.ScaleZ }.Any(v => !(Math.Abs(v) <= double.MaxValue) || v is < 0.01 or > 100))
            throw new ArgumentException("A tengelyenkénti nyújtás 0,01 és 100 között legyen.");
        if (!Enum.IsDefined(s.Shape) || !Enum.IsDefined(s.Path) || !Enum.IsDefined(s.Projection) ||
            !(Math.Abs(s.Height) <= double.MaxValue) || s.Height <= 0 || s.Height > 10000 ||
            !(Math.Abs(s.Circumference) <= double.MaxValue) || s.Circumference <= 0 || s.Circumference > 10000 ||
            new[] { s.StartAngle, s.OffsetX, s.OffsetY, s.OffsetZ, s.RotationX, s.RotationY, s.RotationZ }.Any(v => !(Math.Abs(v) <= double.MaxValue) || Math.Abs(v) > 100000))
            throw new ArgumentException("Érvénytelen alakzat vagy méret (0–10000 méter).");
        if (new[] { s.Width, s.Depth, s.RoofRadius }.Any(v => !(Math.Abs(v) <= double.MaxValue) || v <= 0 || v > 10000) || !(Math.Abs(s.WallHeight) <= double.MaxValue) || s.WallHeight < 0 || s.WallHeight > 10000)
            throw new ArgumentException("A szélesség, hossz és sugár pozitív legyen; az oldalfal magassága nem lehet negatív.");
    }

    /// <summary>
    /// u is the fraction around the shape and v runs from the top (v = 0) to the base (v = 1). The
    /// radius comes from the circumference, and by default the radius grows linearly with v.
    /// </summary>
    public static Vector3 SurfacePoint(SpatialSurface s, double u, double v)
    {
        var angle = (2 * Math.PI) * u;
        var radius = s.Circumference / (2 * Math.PI);
        var y = s.EffectiveHeight * (1 - v);
        var horizontal = radius * v;
        if (s.Shape == SurfaceShape.Rectangle) return new((float)(s.Width * (u - .5)), (float)(s.Height * (1 - v)), 0);
        // The tunnel cross-section is unrolled as left wall up, semicircular roof, then right wall
        // down, with v spread along Depth. With WallHeight 2 and RoofRadius 1, u = 0.5 gives a ≈
        // 3.57, which lands on the roof apex (0, 3).
        if (s.Shape == SurfaceShape.Tunnel)
        {
            var half = Math.PI * s.RoofRadius;
            var perimeter = 2 * s.WallHeight + half;
            var a = Math.Clamp(u, 0, 1) * perimeter;
            double cx; double cy;
            if (a < s.WallHeight) { cx = -s.RoofRadius; cy = a; }
            else if (a <= s.WallHeight + half)
            {
                var r = Math.PI - (a - s.WallHeight) / s.RoofRadius;
                cx = s.RoofRadius * Math.Cos(r); cy = s.WallHeight + s.RoofRadius * Math.Sin(r);
            }
            else { cx = s.RoofRadius; cy = perimeter - a; }
            return new((float)cx, (float)cy, (float)(s.Depth * (v - .5)));
        }
        if (s.Shape == SurfaceShape.Sphere)
        { horizontal = radius * Math.Sin(Math.PI * v); y = radius * (1 + Math.Cos(Math.PI * v)); }
        if (s.Shape == SurfaceShape.Cylinder) horizontal = radius;
        // Dividing by max(|cos|, |sin|) pushes the circle out onto a square whose half-side at v =
        // 1 is Circumference / 8, so its perimeter equals Circumference.
        if (s.Shape == SurfaceShape.Pyramid) horizontal = s.Circumference / 8 * v / Math.Max(Math.Abs(Math.Cos(angle)), Math.Abs(Math.Sin(angle)));
        return new((float)(horizontal * Math.Cos(angle)), (float)y, (float)(horizontal * Math.Sin(angle)));
    }

    /// <summary>
    /// Arc lengths are measured on scaled points, so strip lengths are matched against the
    /// stretched shape.
    /// </summary>
    public static Vector3 Scaled(SpatialSurface s, Vector3 p) => p * new Vector3((float)s.ScaleX, (float)s.ScaleY, (float)s.ScaleZ);

    public static Vector3 ToWorld(SpatialSurface s, Vector3 point)
    {
        // Vector3.Transform multiplies a row vector, so the X rotation is applied first, then Y,
        // then Z. Scaling comes before the rotation and the offset after it.
        var rotation = Matrix4x4.CreateRotationX((float)(s.RotationX * Math.PI / 180)) *
                       Matrix4x4.CreateRotationY((float)(s.RotationY * Math.PI / 180)) *
                       Matrix4x4.CreateRotationZ((float)(s.RotationZ * Math.PI / 180));
        return Vector3.Transform(Scaled(s, point), rotation) + new Vector3((float)s.OffsetX, (float)s.OffsetY, (float)s.OffsetZ);
    }

    public static (double, double) ProjectionUv(SpatialSurface s, Vector3 local, double u, double v)
    {
        if (s.Shape == SurfaceShape.Rectangle) return (Math.Clamp(.5 + local.X / s.Width, 0, 1), Math.Clamp(1 - local.Y / s.Height, 0, 1));
        // Front mapping projects onto a flat width: Circumference / 4 for a pyramid side, 2 ×
        // RoofRadius for a tunnel, and the diameter Circumference / π otherwise. A disc takes v
        // from Z instead of height.
        if (s.Projection == SurfaceProjection.Front || (s.Shape == SurfaceShape.Disc && s.Projection == SurfaceProjection.Surface))
        {
            var width = s.Shape == SurfaceShape.Pyramid ? s.Circumference / 4 : s.Shape == SurfaceShape.Tunnel ? s.RoofRadius * 2 : s.Circumference / Math.PI;
            return (Math.Clamp(.5 + local.X / width, 0, 1), Math.Clamp(s.Shape == SurfaceShape.Disc ? .5 + local.Z / width : 1 - local.Y / s.EffectiveHeight, 0, 1));
        }
        return (Math.Clamp(u, 0, 1), Math.Clamp(v, 0, 1));
    }

    /// <summary>
    /// t runs from 0 to 1 along the path, and angle is in turns: the start angle plus the strip
    /// offset plus turns × t.
    /// </summary>
    public static Vector3 Point(SpatialSurface s, double t, double turns, double angleOffset = 0)
    {
        var angle = s.StartAngle / 360 + angleOffset / (2 * Math.PI) + turns * t;
        if (s.Shape == SurfaceShape.Rectangle)
        {
            if (s.Path == SurfacePath.Strips) return SurfacePoint(s, angleOffset / (2 * Math.PI), t);
            // The rectangle spiral is square and grows outward from the centre with t. At t = 1
            // and angle 0 it reaches (Width / 2, Height / 2).
            var rad = angle * (2 * Math.PI); var c = Math.Cos(rad); var si = Math.Sin(rad);
            var d = Math.Max(Math.Abs(c), Math.Abs(si));
            return new((float)(s.Width / 2 * t * c / d), (float)(s.Height / 2 + s.Height / 2 * t * si / d), 0);
        }
        if (s.Shape == SurfaceShape.Tunnel)
        {
            if (s.Path == SurfacePath.Strips) return SurfaceRouting.LedPoint(s, t, angleOffset / (2 * Math.PI));
            // The tunnel spiral zigzags across the cross-section: turns × t modulo 2 folds into a
            // triangle wave. For example, turns 3 and t 0.5 give 1.5, so u = 0.5.
            var u = turns * t % 2;
            return SurfaceRouting.LedPoint(s, u <= 1 ? u : 2 - u, t);
        }
        return SurfacePoint(s, angle, t);
    }

    /// <summary>
    /// Samples at least 4096 segments and 256 per turn, so turns above 1024 exceed the 262,144 cap.
    /// Points stay unscaled, while Lengths accumulate scaled distances.
    /// </summary>
    private static (Vector3[] Points, double[] Lengths) Polyline(SpatialSurface s, double turns, double angle = 0)
    {
        if (s.Path == SurfacePath.Serpentine) return SurfaceRouting.Curve(s, SurfaceRouting.Serpentine(s, Math.Max(1, (int)turns)));
        var segments = Math.Max(4096, (int)Math.Ceiling(turns * 256));
        if (segments > 262_144) throw new ArgumentException("Túl sűrű spirál; legfeljebb 1024 menet támogatott.");
        var points = new Vector3[segments + 1]; var lengths = new double[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            points[i] = Point(s, (double)i / segments, turns, angle);
            if (i > 0) lengths[i] = lengths[i - 1] + Vector3.Distance(Scaled(s, points[i - 1]), Scaled(s, points[i]));
        }
        return (points, lengths);
    }

    public static double PathLength(SpatialSurface s, double turns) => Polyline(s, turns).Lengths[^1];

    /// <summary>
    /// Doubles the upper bound until its path is long enough or reaches 1024, then does 35
    /// bisections. This relies on path length growing with turns, and zero turns is the shortest
    /// path allowed.
    /// </summary>
    public static double SolveTurns(SpatialSurface s, double length)
    {
        ValidateSurface(s);
        if (!(Math.Abs(length) <= double.MaxValue) || length + 1e-6 < PathLength(s, 0)) throw new ArgumentException(s.Name + ": a szalaghossz nem éri el a legrövidebb felületi utat.");
        double low = 0, high = 1;
        while (PathLength(s, high) < length && high < 1024) high *= 2;
        if (PathLength(s, high) + 1e-5 < length) throw new ArgumentException("A szalaghosszhoz több mint 1024 menet szükséges.");
        for (var i = 0; i < 35; i++) { var middle = (low + high) / 2; if (PathLength(s, middle) < length) low = middle; else high = middle; }
        return (low + high) / 2;
    }

    public static (SpatialPixel[] Pixels, SpatialSurfaceResult[] Results) Compile(StudioProject project, FrameMapping mapping, bool allowUnbound = false)
    {
        var scene = project.SpatialScene;
        if (scene is null || !scene.Enabled) return ([], []);
        var issues = Validate(project, allowUnbound);
        if (issues.Count > 0) throw new ArgumentException(issues[0].Message);
        var outputs = AvailableOutputs(project).ToDictionary(o => BindingKey(o.Binding));
        var strips = project.Strips.ToDictionary(s => s.Id);
        var layouts = project.Layout.ToDictionary(l => l.StripId);
        var pixels = new List<SpatialPixel>(); var results = new List<SpatialSurfaceResult>();
        // Bounds are computed once for the whole scene, so World and shared projections use one
        // common box.
        var spatialBounds = SpatialMesh.Bounds(SpatialMesh.Scene(scene));
        foreach (var surface in scene.Surfaces)
        {
            if (surface.Bindings.Count == 0) continue;
            if (surface.ImportedGeometry is not null) { PlannerExchange.Compile(surface, outputs, strips, layouts, mapping, pixels, results, spatialBounds, scene.SharedProjection); continue; }
            var routedOutputs = surface.Bindings.Select(b => outputs[BindingKey(b)]).ToArray();
            var supplied = routedOutputs.Sum(o => (double)o.Count / o.Density);
            // Strips mode uses 0 turns, because each strip gets its own single run from Polyline.
            var turns = surface.Path == SurfacePath.Spiral ? SolveTurns(surface, supplied) : surface.Path == SurfacePath.Serpentine ? SurfaceRouting.FitPasses(surface, supplied) : 0;
            var sharedPath = Polyline(surface, turns);
            // usedLength is the path length, in meters, already used by earlier strips, so
            // spiral and serpentine strips are laid end to end in binding order.
            double usedLength = 0, coveredLength = 0;
            var first = pixels.Count;
            for (var outputIndex = 0; outputIndex < routedOutputs.Length; outputIndex++)
            {
                var output = routedOutputs[outputIndex];
                var strip = strips[output.Binding.StripId]; var layout = layouts[strip.Id];
                var stripLength = (double)output.Count / output.Density;
                var path = surface.Path == SurfacePath.Strips
                    ? Polyline(surface, 0, (2 * Math.PI) * StripFraction(surface, outputIndex, routedOutputs.Length))
                    : sharedPath;
                // coveredLength sums the path length actually covered; a strip past the path's end
                // adds 0.
                coveredLength += surface.Path == SurfacePath.Strips
                    ? path.Lengths[^1]
                    : Math.Min(stripLength, Math.Max(0, path.Lengths[^1] - usedLength));
                // Only LEDs whose centres fit on the remaining path are placed. The 1e-5 tolerance
                // keeps an exact fit from being dropped by rounding.
                var routedLeds = surface.Path == SurfacePath.Strips
                    ? Math.Min(output.Count, (int)Math.Floor(path.Lengths[^1] * output.Density + 1e-5))
                    : Math.Min(output.Count, Math.Max(0, (int)Math.Floor((path.Lengths[^1] - usedLength) * output.Density + 1e-5)));
                var key = BindingKey(output.Binding);
                for (var i = 0; i < routedLeds; i++)
                {
                    // LEDs sit at their centres; at 30/m the first is 1/60 m from the strip start.
                    var t = surface.Path == SurfacePath.Strips ? (i + .5) / output.Density : usedLength + (i + .5) / output.Density;
                    // MixedDirection reverses every odd strip in Strips mode, and XOR with surface
                    // Reverse flips that choice back.
                    if (surface.Reverse ^ (surface.MixedDirection && surface.Path == SurfacePath.Strips && (outputIndex & 1) != 0)) t = path.Lengths[^1] - t;
                    // A negative BinarySearch result is the complement of the next larger index.
                    // After clamping, found - 1 and found bound the segment holding t.
                    var found = Array.BinarySearch(path.Lengths, t); if (found < 0) found = ~found;
                    found = Math.Clamp(found, 1, path.Points.Length - 1);
                    // The 1e-12 floor avoids dividing by zero on a zero-length segment.
                    var f = (t - path.Lengths[found - 1]) / Math.Max(1e-12, path.Lengths[found] - path.Lengths[found - 1]);
                    var local = Vector3.Lerp(path.Points[found - 1], path.Points[found], (float)f);
                    var uv = SurfaceRouting.Coordinates(surface, local); var (u, v) = ProjectionUv(surface, local, uv.U, uv.V);
                    // Mirroring u for inside mounting keeps the image unmirrored when seen from
                    // inside.
                    if (surface.MountSide == MountSide.Inside && surface.Projection == SurfaceProjection.Surface) u = 1 - u;
                    // Cable projection ignores geometry: u follows the LED along its strip and v
                    // the strip's binding order.
                    if (surface.Projection == SurfaceProjection.Cable) { u = (i + .5) / output.Count; v = (outputIndex + .5) / routedOutputs.Length; }
                    // LEDs are grouped into logical pixels, and Reverse numbers them from the far
                    // end. With Count 10 and Group 3 there are 4 logical pixels, so reversed LED 0
                    // maps to 3.
                    var rawLogical = i / output.Group; if (output.Reverse) rawLogical = (output.Count + output.Group - 1) / output.Group - 1 - rawLogical;
                    // Logical pixels beyond the strip's PixelCount get no layout position and
                    // matrix index -1.
                    var valid = rawLogical < strip.PixelCount; var position = valid ? layout.Position(rawLogical, strip.PixelCount) : (-1, -1);
                    // The normal is taken from the local point before local is replaced by its
                    // world position.
                    var normal = SurfaceRouting.WorldNormal(surface, local);
                    local = ToWorld(surface, local);
                    // A shared projection overrides per-surface UV and always projects on the XY
                    // plane.
                    if (scene.SharedProjection || surface.Projection == SurfaceProjection.World)
                    {
                        var world = SurfaceRouting.WorldUv(local, spatialBounds, scene.SharedProjection ? ProjectionPlane.XY : surface.ProjectionPlane);
                        u = world.U; v = world.V;
                    }
                    // The matrix index is row-major: y × Width + x.
                    pixels.Add(new(surface.Id, strip.Id, i, rawLogical, local, Math.Clamp(u, 0, 1), Math.Clamp(v, 0, 1), valid ? position.Item2 * mapping.Width + position.Item1 : -1, output.Mirror, output.Brightness, key, normal));
                }
                usedLength += stripLength;
            }
            // Each result stores covered length, turns, placed LEDs and the LEDs left unplaced out
            // of the bound outputs' total count.
            results.Add(new(surface.Id, coveredLength, turns, pixels.Count - first, routedOutputs.Sum(o => o.Count) - (pixels.Count - first)));
        }
        return (pixels.ToArray(), results.ToArray());
    }
}
