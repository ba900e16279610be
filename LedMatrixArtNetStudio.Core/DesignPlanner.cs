/*
 * Turns a spatial scene and design settings into a DesignPlan. For each surface it samples strip
 * routes in world space, counts LEDs from the polyline length, and packs each route, or its two
 * halves, onto controller outputs. The controller, port and universe counters run across all
 * surfaces, so the order of scene.Surfaces decides the addressing. Tunnel surfaces also get frame,
 * guy-line and load estimates, and every surface collects installation notes. PowerSegments takes
 * a finished SurfacePlan and splits its runs into feed branches, using the same per-section LED
 * capacity as Calculate.
 */
using System.Numerics;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// All caps (100 surfaces, 20000 routes, 10 million LEDs) are checked during the surface loop. A
/// failing input throws ArgumentException partway through, and no partial plan is returned.
/// </summary>
public static class DesignPlanner
{
    /// <summary>Throws before arithmetic when planner-supplied numeric limits are invalid.</summary>
    public static void Validate(DesignSettings d)
    { if (new[] { d.ReelLength, d.WattsPerMeter, d.Voltage, d.SupplyWatts, d.SupplyUtilization, d.Efficiency, d.InjectionLength, d.BranchAmps, d.CableArea, d.MaxDropPercent, d.MaxSpan, d.BraceSpacing }.Any(x => !(Math.Abs(x) <= double.MaxValue) || x < .000001 || x > 100000) || d.SupplyUtilization > 1 || d.Efficiency > 1 || d.GuyAngle <= 5 || d.GuyAngle >= 85 || !(Math.Abs(d.GuyAngle) <= double.MaxValue) || new[] { d.Hours, d.CableLength, d.AnchorClearance, d.LedKgPerMeter, d.FrameKgPerMeter, d.ExtraKg, d.LateralPressure, d.RoofLoad }.Any(x => !(Math.Abs(x) <= double.MaxValue) || x < 0 || x > 100000) || d.Density is < 1 or > 1000 || d.Channels is not (3 or 4) || d.Group is < 1 or > 1000 || d.PixelsPerPort is < 1 or > 100000 || d.Ports is < 1 or > 128 || d.UniversesPerController is < 1 or > 32768 || d.Rails is < 2 or > 1000) throw new ArgumentException("Érvénytelen tervezési adat. Pozitív véges méretek, 3/4 csatorna és 0–1 hatásfok/terhelési arány szükséges."); }
    /// <summary>Generates a design only when the complete workload fits every configured hard limit.</summary>
    public static DesignPlan Calculate(SpatialScene scene, DesignSettings d)
    {
        // Imported geometry is rejected before the settings are even validated, so this message
        // wins over any settings error.
        if (scene.Surfaces.Any(s => s.ImportedGeometry != null)) throw new ArgumentException("Webes terv: az importált LED-utak és vetítés a Térbeli elrendezés / Lejátszás oldalon használhatók. A műszaki igénytervet a forrás JSON-t visszatöltve a webes tervezőben szerkessze és exportálja; a program nem számolja újra más geometriára.");
        // Both feed-length limits must hold at least one LED. For example, 5 A × 12 V / 14.4 W/m
        // gives 4.17 m, which is 250 LEDs at 60/m.
        Validate(d); if (scene.Surfaces.Count is < 1 or > 100) throw new ArgumentException("1–100 alakzat szükséges a tervhez."); if (d.InjectionLength * d.Density < 1 || d.BranchAmps * d.Voltage / d.WattsPerMeter * d.Density < 1) throw new ArgumentException("Egy betáplálási szakaszhoz legalább egy fizikai LED tervezhető hossza szükséges.");
        // These counters are never reset per surface, so the outputs of a later surface continue
        // on the controller where the previous surface stopped.
        var surfaces = new List<SurfacePlan>(); int controller = 1, port = 1, universe = 0; long ledsTotal = 0; int physicalRunTotal = 0;
        foreach (var s in scene.Surfaces)
        {
            SpatialGeometry.ValidateSurface(s); double gap = s.Planning.Spacing; if (!(Math.Abs(gap) <= double.MaxValue) || gap < .01 || gap > 1000) throw new ArgumentException($"{s.Name}: a szalagtávolság 0,01–1000 m legyen.");
            // Rectangles spread runs across their scaled width and tunnels along their scaled
            // depth; other shapes use the sampled perimeter. Closed cylinders and arches get one
            // extra run because their runs are placed at row/(runs−1), so both ends of the arc are
            // occupied. For example, a perimeter of 6.28 m with a 0.5 m gap gives ceil(12.57) + 1
            // = 14 runs. The 9998 check runs before the int cast.
            double perimeter = s.Shape switch { SurfaceShape.Rectangle => s.Width * s.ScaleX, SurfaceShape.Tunnel => s.Depth * s.ScaleZ, _ => Perimeter(s) }; bool closedArch = s.Shape is SurfaceShape.Cylinder or SurfaceShape.Tunnel; if (perimeter / gap > 9998) throw new ArgumentException($"{s.Name}: túl sok szalagút; növelje a távolságot."); int runs = (int)Math.Ceiling(perimeter / gap) + (closedArch ? 1 : 0); runs = Math.Max(closedArch ? 2 : 3, runs); if (runs > 10000) throw new ArgumentException($"{s.Name}: legfeljebb 10000 szalagút tervezhető; növelje a távolságot.");
            var routes = new List<Vector3[]>(); var notes = new List<string>();
            if (s.Path == SurfacePath.Serpentine)
            {
                if (runs > 1024) throw new ArgumentException($"{s.Name}: legfeljebb 1024 párhuzamos menet támogatott; növelje a szalagtávolságot.");
                var all = SurfaceRouting.Serpentine(s, runs);
                // Each run uses 129 consecutive points from the serpentine. Every run except the
                // last also takes the first point of the next run, so the bridge between runs is
                // counted in its length.
                for (int run = 0; run < Math.Min(1024, runs); run++) { var part = all.Skip(run * 129).Take(129).ToList(); if (run + 1 < Math.Min(1024, runs)) part.Add(all[(run + 1) * 129]); routes.Add(part.Select(p => SpatialGeometry.ToWorld(s, p)).ToArray()); }
                notes.Add("Párhuzamos menetek: az átkötés valós szalaghossz, minden teljes menethez hozzászámítva. A rendelkezésre álló szalagból levonandó.");
            }
            else if (s.Path == SurfacePath.Spiral)
            {
                // For discs the axis is the scaled radius, circumference/2π times the larger of
                // ScaleX and ScaleZ, so the gap limits the radial pitch.
                double axisLength = s.Shape == SurfaceShape.Tunnel ? s.Depth * s.ScaleZ : s.Shape == SurfaceShape.Disc ? s.Circumference / (2 * Math.PI) * Math.Max(s.ScaleX, s.ScaleZ) : s.EffectiveHeight * s.ScaleY;
                double turns = Math.Max(1, Math.Ceiling(axisLength / gap)); if (turns > 1024) throw new ArgumentException($"{s.Name}: a terv legfeljebb 1024 menetet támogat.");
                // At least 2048 steps are used, or 128 per turn when there are more than 16 turns.
                // For example, 20 turns give 2560 steps, which is 2561 points along one continuous
                // route.
                int steps = Math.Max(2048, (int)turns * 128); routes.Add(Enumerable.Range(0, steps + 1).Select(i => SpatialGeometry.ToWorld(s, SpatialGeometry.Point(s, (double)i / steps, turns, 0))).ToArray());
                notes.Add("Spirál: a megadott távolság a magassági / alagút-hosszirányú / korong-sugárirányú menetemelkedés felső korlátja; nem állandó felületi merőleges távolság.");
            }
            else for (int row = 0; row < runs; row++) { double u = (double)row / (closedArch ? runs - 1 : runs); if (!closedArch) u = PerimeterFraction(s, u); routes.Add(Enumerable.Range(0, 257).Select(i => SpatialGeometry.ToWorld(s, s.Shape == SurfaceShape.Tunnel ? SurfaceRouting.LedPoint(s, i / 256d, u) : SpatialGeometry.SurfacePoint(s, u + s.StartAngle / 360.0, i / 256.0))).ToArray()); }
            // Reversal flips every route in place before lengths and addresses are computed, so
            // pixel 1 ends up at the former end point.
            if (s.Reverse) foreach (var r in routes) Array.Reverse(r);
            var runList = new List<PlanRun>(); var outputs = new List<PlanOutput>();
            // This is the feed section length rounded down to whole LEDs, and the 1e-9 keeps an
            // exact product such as 249.9999999 from dropping to 249. pixelsPerUniverse is the
            // number of pixels per 512-channel universe: 170 for RGB and 128 for RGBW, by integer
            // division.
            double sectionLength = Math.Floor(Math.Min(d.InjectionLength, d.BranchAmps * d.Voltage / d.WattsPerMeter) * d.Density + 1e-9) / d.Density; physicalRunTotal += routes.Count; if (physicalRunTotal > 20000) throw new ArgumentException("Egy igényterv legfeljebb 20000 szalagutat tartalmazhat."); int pixelsPerUniverse = 512 / d.Channels;
            // The long product avoids int overflow. It also means a single output may use the
            // whole universe budget of a controller, e.g. 4 × 170 × 1 = 680 pixels.
            int maxPortPixels = Math.Min(d.PixelsPerPort, (int)Math.Min(int.MaxValue, (long)d.UniversesPerController * pixelsPerUniverse * d.Group));
            for (int ri = 0; ri < routes.Count; ri++)
            {
                // Pixel count is ceil(length × density) with a 1e-6 tolerance, so 300.0000004
                // becomes 300 rather than 301. A route of zero length still counts as one LED.
                var route = routes[ri]; double length = route.Zip(route.Skip(1), (a, b) => Vector3.Distance(a, b)).Sum(); if (length * d.Density > 10000000) throw new ArgumentException("Egy szalagút legfeljebb 10 millió LED lehet."); int pixels = Math.Max(1, (int)Math.Ceiling(length * d.Density - 1e-6)); int usedPx = 0, usedCh = 0, usedU = 0, outputCount = 0; ledsTotal += pixels; if (ledsTotal > 10000000) throw new ArgumentException("Egy igényterv legfeljebb 10 millió fizikai LED lehet.");
                bool splitRun = pixels > maxPortPixels; if (splitRun && (!s.MixedDirection || pixels > 2L * maxPortPixels)) throw new ArgumentException($"{s.Name} / S{ri + 1}: {pixels} LED-es teljes út nem fér {maxPortPixels} LED-es kimenetre. Középen végződő szalag alapból tiltott. Növelje a kimeneti kapacitást, válasszon párhuzamos meneteket, vagy legfeljebb két kimenethez engedélyezze a vegyes irányt (két szélről induló, középen végződő pár).");
                // A dual-feed run is split at ceil(P/2). Two segments remain the maximum.
                int step = splitRun ? (pixels + 1) / 2 : pixels;
                for (int start = 0; start < pixels; )
                {
                    // logicalPixels is ceil(count/Group), the number of addressed pixels, and
                    // unisNeeded is that number divided by pixels per universe, rounded up. For
                    // example, 300 LEDs at Group 1 in RGB need 2 universes; at Group 3 they need
                    // 100 addresses and 1 universe.
                    int count = Math.Min(step, pixels - start); int logicalPixels = (count + d.Group - 1) / d.Group; int unisNeeded = (logicalPixels + pixelsPerUniverse - 1) / pixelsPerUniverse;
                    // maxPortPixels caps unisNeeded at UniversesPerController, so a fresh
                    // controller can always take the section.
                    if (port > d.Ports || universe + unisNeeded > d.UniversesPerController) { controller++; port = 1; universe = 0; }
                    // A split run inverts only its second half. Otherwise, mixed direction inverts
                    // every odd-indexed route (S2, S4, …).
                    bool invertedSection = splitRun ? start > 0 : s.MixedDirection && (ri & 1) != 0;
                    // An inverted section records the run's last pixel as its start because it is
                    // fed from the far end. For example, 301 pixels split into 1–151 forward and
                    // 150 pixels starting at 301.
                    outputs.Add(new(ri + 1, ++outputCount, invertedSection ? pixels : start + 1, count, logicalPixels, logicalPixels * d.Channels, controller, port++, universe, unisNeeded, invertedSection));
                    // The used* totals are per run, while universe is the running offset on the
                    // current controller.
                    usedPx += logicalPixels; usedCh += logicalPixels * d.Channels; usedU += unisNeeded; universe += unisNeeded;
                    start += step;
                }
                // The last value is the number of feed sections, ceil(pixels / LEDs per section),
                // e.g. 300 LEDs with 250 per section gives 2.
                runList.Add(new(ri + 1, route, length, pixels, usedPx, usedCh, outputCount, usedU, (pixels + (int)Math.Round(sectionLength * d.Density) - 1) / (int)Math.Round(sectionLength * d.Density)));
            }
            notes.Add(s.MixedDirection ? "Vegyes adatirány: váltakozó irányú csíkok; túl hosszú teljes út két szélről táplált, középen végződő, fordított címzésű párra osztható. Az adatkimeneti táblázat jelöli az irányt." : "Végpontszabály: teljes felületi útvonalak, közbenső / alakzatközepi adatszalag-vég nélkül.");
            notes.Add("Szerelés: " + (s.MountSide == MountSide.Inside ? "belső" : "külső") + " felület.");
            StructurePlan? structure = null;
            if (s.Shape == SurfaceShape.Tunnel)
            {
                double depth = s.Depth * s.ScaleZ, span = 2 * s.RoofRadius * s.ScaleX, rise = s.EffectiveHeight * s.ScaleY;
                // This check runs before the Math.Ceiling results are cast to int below.
                if (depth / d.MaxSpan > 10000 || depth / d.BraceSpacing > 10000) throw new ArgumentException("Legfeljebb 10000 szerkezeti támaszköz tervezhető; növelje az osztást.");
                int bays = (int)Math.Ceiling(depth / d.MaxSpan);
                int ribBays = (int)Math.Ceiling(depth / d.BraceSpacing);
                double archLen = ArchLength(s);
                // Ribs and the Z=0 start bow belong to two different z-stations
                // and therefore must not be deduplicated against each other.
                int uniqueArches = new[] { Enumerable.Range(0, bays + 1).Select(i => Math.Round(i * depth / bays, 6)), Enumerable.Range(0, ribBays + 1).Select(i => Math.Round(i * depth / ribBays, 6)) }.SelectMany(z => z).Distinct().Count();
                // Frame stations from both spacings are merged after rounding to 6 decimals. For
                // example, a depth of 12 m with MaxSpan 5 gives 0, 4, 8, 12, and BraceSpacing 3
                // gives 0, 3, 6, 9, 12, so 7 distinct arches. Rails add full-depth lengths on top
                // of that.
                double tube = uniqueArches * archLen + d.Rails * depth;
                // guyH is the horizontal reach of a guy line at GuyAngle and guyLength its length.
                // A 4 m rise at 45° gives 4 m and 5.66 m.
                double guyH = rise / Math.Tan(d.GuyAngle * Math.PI / 180), guyLength = rise / Math.Sin(d.GuyAngle * Math.PI / 180);
                // Weight is LED metres (pixels/density) times LedKgPerMeter, plus tube length
                // times FrameKgPerMeter, plus ExtraKg. The two force terms are side area times
                // LateralPressure and plan area times RoofLoad.
                structure = new(bays + 1, uniqueArches, depth / bays, depth / ribBays, tube, d.Rails * bays, guyH, guyLength, 2 * (bays + 1), span, rise, depth, runList.Sum(r => r.Pixels / (double)d.Density) * d.LedKgPerMeter + tube * d.FrameKgPerMeter + d.ExtraKg, rise * depth * d.LateralPressure, span * depth * d.RoofLoad);
                // The anchor must lie beyond half the span plus the clearance; with a 6 m span and
                // 1 m clearance, guyH must be at least 4 m.
                if (guyH < span / 2 + d.AnchorClearance) notes.Add("ÜTKÖZÉS: a megadott kikötési szög mellett a horgony túl közel kerül az alagúthoz. Módosítsa a szöget vagy a geometriát.");
                if (span > d.MaxSpan) notes.Add("Az alagút szélessége meghaladja a megadott áthidalási korlátot: külön méretezett ív / közbenső alátámasztás szükséges. A darabolás önmagában nem alátámasztás.");
                notes.Add("Szerkezeti mennyiségek: teljes ívek és hosszirányú rudak geometriai becslése. Csomópontok, talpak, horgonyok, kikötők tömege nincs automatikusan benne; adja az egyéb tömeghez.");
                if (s.RotationX != 0 || s.RotationZ != 0) notes.Add("Döntött alagút: az álló alagútra számított szerkezeti vázlat nem igazolja a döntött szerkezet terheit és kikötését.");
            }
            else notes.Add("Ehhez az alakzathoz LED- és villamos anyagterv készül; szerkezeti csomópont- és tartóméretezés nincs meghatározva.");
            notes.Add("A vezérlők kiosztása igényterv; a tényleges vezérlő protokollját, frissítési sebességét és gyártói kimeneti korlátait külön ellenőrizni kell.");
            surfaces.Add(new(s, runList.ToArray(), outputs.ToArray(), structure, notes.ToArray()));
        }
        return new(d, surfaces.ToArray());
    }
    /// <summary>
    /// Runs are split into branches of the same whole-LED capacity as sectionLength, and the last
    /// branch takes the remainder. For example, 600 LEDs with capacity 250 give 250, 250 and 100.
    /// The fifth element is the branch length in metres, and amps are length × W/m / V: 100 LEDs at
    /// 60/m at 14.4 W/m on 12 V draw 2 A. Because this is an iterator, the capacity check throws
    /// only when enumeration begins.
    /// </summary>
    public static IEnumerable<(int Run,int Branch,int StartPixel,int Pixels,double Meters,double Amps)> PowerSegments(SurfacePlan s,DesignSettings d){int capacity=(int)Math.Floor(Math.Min(d.InjectionLength,d.BranchAmps*d.Voltage/d.WattsPerMeter)*d.Density+1e-9);if(capacity<1)throw new ArgumentException("Túl kicsi betáplálási szakasz.");foreach(var run in s.Runs)for(int start=0,branch=1;start<run.Pixels;branch++){int count=Math.Min(capacity,run.Pixels-start);double length=count/(double)d.Density;yield return(run.Index,branch,start+1,count,length,length*d.WattsPerMeter/d.Voltage);start+=capacity;}}
    /// <summary>
    /// Builds cumulative arc length over 1024 samples starting at StartAngle, at v = .5 for spheres
    /// and 1 otherwise. It then maps a length fraction back to a parameter by binary search and
    /// linear interpolation. If the target falls 30% of the way between samples 600 and 601, the
    /// result is 600.3/1024. The result excludes the StartAngle offset, which the caller adds back.
    /// </summary>
    private static double PerimeterFraction(SpatialSurface s,double fraction){double v=s.Shape==SurfaceShape.Sphere?.5:1;Span<double> cumulative=stackalloc double[1025];Vector3 previous=SpatialGeometry.Scaled(s,SpatialGeometry.SurfacePoint(s,s.StartAngle/360.0,v));for(int i=1;i<=1024;i++){Vector3 point=SpatialGeometry.Scaled(s,SpatialGeometry.SurfacePoint(s,i/1024.0+s.StartAngle/360.0,v));cumulative[i]=cumulative[i-1]+Vector3.Distance(previous,point);previous=point;}double target=cumulative[^1]*fraction;int index=cumulative.BinarySearch(target);if(index>=0)return index/1024.0;index=Math.Clamp(~index,1,1024);return((index-1)+(target-cumulative[index-1])/Math.Max(1e-12,cumulative[index]-cumulative[index-1]))/1024.0;}
    /// <summary>
    /// The arch length is a 1025-point scaled polyline along u at v = 0, so its accuracy depends on
    /// the 1024 segments.
    /// </summary>
    private static double ArchLength(SpatialSurface s) => Enumerable.Range(0,1024).Sum(i=>Vector3.Distance(SpatialGeometry.Scaled(s,SpatialGeometry.SurfacePoint(s,i/1024.0,0)),SpatialGeometry.Scaled(s,SpatialGeometry.SurfacePoint(s,(i+1)/1024.0,0))));
    private static double Perimeter(SpatialSurface s)
    {
        double v = s.Shape == SurfaceShape.Sphere ? .5 : 1;
        // Unlike PerimeterFraction, sampling starts at u = 0 without the StartAngle offset; the
        // full 0–1 loop gives the same total either way.
        return Enumerable.Range(0, 1024).Sum(i => Vector3.Distance(SpatialGeometry.Scaled(s, SpatialGeometry.SurfacePoint(s, i / 1024.0, v)), SpatialGeometry.Scaled(s, SpatialGeometry.SurfacePoint(s, (i + 1) / 1024.0, v))));
    }
}
