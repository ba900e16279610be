/*
 * Collects every problem in a studio project into one list of ValidationIssue records rather than
 * stopping at the first one. Most findings are errors; a few are warnings: no local adapter, a
 * controller on another subnet, a missing video file, and non-error findings from node validation.
 * Validate works in a fixed order: global output and redundancy settings, then each controller,
 * each mapping, each strip with its layout, then identifiers, performance, remote control, cues,
 * effects, videos, spatial geometry and shows. Effect parameters go through ValidateEffect, which
 * throws ArgumentException on the first bad value; Validate catches that exception, and those from
 * the MappingEngine checks, and records the message as an error. SameSubnet supplies the subnet
 * warning for controllers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace LedMatrixArtNetStudio.Core;

public static class ProjectValidator
{
    /// <summary>
    /// The project is only read. An empty result means no finding. ArgumentException raised by the
    /// helper checks is caught and recorded rather than propagated.
    /// </summary>
    public static List<ValidationIssue> Validate(StudioProject p)
    {
        var issues = new List<ValidationIssue>();
        // Local shorthand, so most checks record an Error. Warnings are added through issues.Add
        // directly.
        void Add(string s) => issues.Add(new(Severity.Error, s));
        // A blank local IP is only a warning. The later subnet check simply does not run when
        // LocalIp fails to parse.
        if (string.IsNullOrWhiteSpace(p.NetworkSettings.LocalIp))
            issues.Add(new(Severity.Warning, "Nincs kiválasztott hálózati adapter. Szimuláció elérhető."));
        if (p.OutputSettings.Fps is < 1 or > 44) Add("A kimeneti FPS 1–44 között legyen.");
        if (!Enum.IsDefined(p.OutputSettings.ArtSyncMode)) Add("Érvénytelen ArtSync mód.");
        // Only controllers whose Node is bound to a NodeId take part. Any number of repeats of one
        // NodeId yields a single error.
        if (p.Controllers.Where(c => c.Node?.NodeId != null).GroupBy(c => c.Node!.NodeId).Any(g => g.Count() > 1))
            Add("Duplikált hardver NodeId a projektben.");
        var redundancy = p.OutputSettings.Redundancy;
        // The Standalone role skips every peer check, because && binds tighter than ||. Any other
        // defined role needs an IPv4 peer that differs from the local IP, a heartbeat port in
        // 1–65535 other than 6454, a takeover delay of 1500–60000 ms and a non-blank key variable
        // name. An undefined role is an error whatever the other fields hold.
        if (!Enum.IsDefined(redundancy.Role) ||
            redundancy.Role != SenderRole.Off && (!IPAddress.TryParse(redundancy.PeerIp, out var redundancyPeer) ||
            redundancyPeer.AddressFamily != AddressFamily.InterNetwork || redundancy.PeerIp == p.NetworkSettings.LocalIp ||
            redundancy.HeartbeatPort is < 1 or > 65535 or 6454 ||
            redundancy.TakeoverDelayMs is < 1500 or > 60000 ||
            string.IsNullOrWhiteSpace(redundancy.KeyEnvironmentVariable)))
            Add("Érvénytelen tartalék küldő beállítás.");
        // Maps each wire universe to the first enabled controller that claimed it, so later
        // clashes are judged against that owner.
        var usedNetworkUniverses = new Dictionary<int, Controller>();
        foreach (var c in p.Controllers)
        {
            // If a controller fails this check, the exception message is recorded and every
            // further check for that controller is skipped, including universe claims and
            // capacity.
            try { MappingEngine.ValidateController(c); }
            catch (ArgumentException exception) { Add(exception.Message); continue; }
            if (c.Node != null && c.Mode != TransmissionMode.Unicast)
                Add($"{c.Name}: LEDStudio node show-adat csak unicast lehet.");
            // An address that does not parse, or is not IPv4, is an error. The subnet warning is
            // raised only when both the local IP and the subnet mask parse.
            if (!IPAddress.TryParse(c.IpAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                Add($"{c.Name}: hibás IPv4 cím.");
            else if (IPAddress.TryParse(p.NetworkSettings.LocalIp, out var local)
                && IPAddress.TryParse(p.NetworkSettings.SubnetMask, out var mask)
                && !SameSubnet(local, ip, mask))
                issues.Add(new(Severity.Warning, $"{c.Name}: az IP-cím másik alhálózatban van."));
            // Disabled controllers claim no universes, so they can never clash.
            if (c.Enabled)
            {
                // Without a node, the universes form one contiguous block. It starts at
                // StartUniverse minus DisplayBase and is PortCount × UniversesPerPort long; for
                // example, StartUniverse 1, DisplayBase 1, 4 ports and 2 universes per port give
                // wire 0–7. With a node, each enabled output is resolved through
                // NodeConfiguration.Source and contributes StartPortAddress onward for
                // UniverseCount universes. Distinct stops outputs that share a range from clashing
                // within the same node.
                var wireUniverses = c.Node == null
                    ? Enumerable.Range(c.StartUniverse - c.DisplayBase, c.PortCount * c.UniversesPerPort)
                    : c.Node.Config.Outputs.Where(o => o.Enabled)
                        .Select(o => NodeConfiguration.Source(c.Node.Config, o))
                        .SelectMany(o => Enumerable.Range(o.StartPortAddress, o.UniverseCount)).Distinct();
                foreach (var universe in wireUniverses)
                {
                    // A repeated universe is allowed only when both this controller and the
                    // earlier owner have nodes that allow mirrored universes. A controller without
                    // a node counts as not allowing it.
                    if (usedNetworkUniverses.TryGetValue(universe, out var existing))
                    {
                        if (!(c.Node?.AllowMirroredUniversesAcrossNodes ?? false) ||
                            !(existing.Node?.AllowMirroredUniversesAcrossNodes ?? false))
                        {
                            Add($"{c.Name}: universe ütközés (wire {universe}).");
                            // Only the first clash per controller is reported, and the rest of its
                            // universes are never registered.
                            break;
                        }
                    }
                    // TryAdd leaves the first owner in place when a mirrored repeat is accepted.
                    usedNetworkUniverses.TryAdd(universe, c);
                }
            }
            if (c.Node != null)
            {
                // Error-severity results from node validation are dropped here; only the other
                // severities are appended.
                issues.AddRange(NodeConfiguration.Validate(c.Node, p.OutputSettings.Fps, false)
                    .Where(i => i.Severity != Severity.Error));
                // Each enabled, non-mirror output needs a mapping on port Index + 1, because
                // outputs are zero-based and mapping ports are one-based. Outputs with the same
                // start address and logical pixel count are checked once, for the lowest index,
                // because OrderBy runs before DistinctBy.
                foreach (var output in c.Node.Config.Outputs.Where(o => o.Enabled && o.MappingMode != NodeMappingMode.Mirror)
                    .OrderBy(o => o.Index).DistinctBy(o => (o.StartPortAddress, o.LogicalPixelCount)))
                {
                    if (!p.Mappings.Any(m => m.ControllerId == c.Id && m.Port == output.Index + 1))
                        Add($"{c.Name}: hiányzó node logikai mapping; alkalmazza a konfigurációt a Node kezelőn.");
                }
            }
            // The sum is taken as long, so large pixel counts cannot overflow before the
            // comparison with the physical limit.
            if (p.Mappings.Where(m => m.ControllerId == c.Id).Sum(m => (long)m.PixelCount) > c.PhysicalMaxPixelsPerController)
                Add($"{c.Name}: fizikai controller-kapacitás túllépve.");
        }
        // Records (controller, port) pairs, so any second mapping on the same physical port is
        // flagged.
        var usedPorts = new HashSet<(Guid ControllerId, int Port)>();
        foreach (var m in p.Mappings)
        {
            // A mapping that names an unknown controller or strip gets one error and skips its
            // remaining checks.
            var c = p.Controllers.Find(c => c.Id == m.ControllerId);
            var s = p.Strips.Find(s => s.Id == m.StripId);
            if (c == null || s == null) { Add("Ismeretlen controller vagy szalag a kiosztásban."); continue; }
            if (!usedPorts.Add((c.Id, m.Port))) Add($"{c.Name}/{m.Port}: duplikált vagy megosztott fizikai port.");
            if (c.Node != null)
            {
                // For node controllers, the mapping must land on an enabled, non-mirror output
                // whose Index equals Port − 1. It must carry exactly that output's
                // LogicalPixelCount, and its strip must be RGB.
                var output = c.Node.Config.Outputs.FirstOrDefault(o => o.Index == m.Port - 1 && o.Enabled && o.MappingMode != NodeMappingMode.Mirror);
                if (output == null || m.PixelCount != output.LogicalPixelCount || s.ColorMode != ColorMode.RGB)
                    Add($"{c.Name}: a logikai mapping nem egyezik a node konfigurációval; alkalmazza a Node kezelőn.");
            }
            // Ports run from 1 to PortCount. The pixel limit per port comes from the controller's
            // Capacity for the strip's colour mode.
            if (m.Port < 1 || m.Port > c.PortCount || m.PixelCount < 1 || m.PixelCount > c.Capacity(s.ColorMode))
                Add($"{c.Name}/{m.Port}: érvénytelen vagy túlterhelt port.");
            // The end of the range is exclusive and the addition is done in long: start 0 with a
            // count equal to the strip's PixelCount is valid, and a start near int.MaxValue cannot
            // wrap around.
            if (m.StripPixelStart < 0 || (long)m.StripPixelStart + m.PixelCount > s.PixelCount)
                Add($"{s.Name}: hibás pixeltartomány.");
        }
        var occupied = new HashSet<(int x, int y)>();
        // When the total exceeds two million, the error is recorded and the per-pixel occupancy
        // scan below is skipped for every strip.
        var totalPixels = p.Strips.Sum(s => (long)s.PixelCount);
        if (totalPixels > 2_000_000) Add("Az MVP legfeljebb 2 millió fizikai pixelt kezel.");
        foreach (var s in p.Strips)
        {
            // Section and colour-order failures are recorded, and checking of the strip continues.
            try { MappingEngine.ValidateSections(s); } catch (ArgumentException exception) { Add(exception.Message); }
            try { MappingEngine.ValidateOrder(s.ColorMode, s.ColorOrder); }
            catch (ArgumentException exception) { Add($"{s.Name}: {exception.Message}"); }
            // An out-of-range pixel count skips the coverage and layout checks for this strip.
            if (s.PixelCount is < 1 or > 2000000) { Add($"{s.Name}: érvénytelen pixelszám."); continue; }
            // Mappings sorted by start must tile the strip with no gap or overlap. For a 300-pixel
            // strip, 0+100 then 100+200 ends with expected at 300 and no error. 0+100 then 150+150
            // reports a gap at 150, even though expected still ends at 300.
            var expected = 0;
            foreach (var m in p.Mappings.Where(m => m.StripId == s.Id).OrderBy(m => m.StripPixelStart))
            {
                if (m.StripPixelStart != expected) Add($"{s.Name}: hiányzó vagy duplikált pixel mapping.");
                expected = m.StripPixelStart + m.PixelCount;
            }
            // Also catches a strip with no mappings, since expected then stays 0.
            if (expected != s.PixelCount) Add($"{s.Name}: a szalag nincs teljesen kiosztva.");
            var layouts = p.Layout.Where(l => l.StripId == s.Id).ToArray();
            // The occupancy scan runs only when exactly one layout entry exists for the strip.
            if (layouts.Length != 1) Add($"{s.Name}: pontosan egy layout szükséges.");
            else
            {
                // The occupied set is shared across all strips, so every pixel's Position must
                // land on a cell that no earlier pixel of any strip has used. Only the first
                // collision per strip is reported.
                var layout = layouts[0];
                if (layout.X < 0 || layout.Y < 0 || layout.X > 2000000 || layout.Y > 2000000)
                    Add($"{s.Name}: érvénytelen layout pozíció.");
                else if (totalPixels <= 2_000_000)
                    for (var i = 0; i < s.PixelCount; i++)
                        if (!occupied.Add(layout.Position(i, s.PixelCount))) { Add($"{s.Name}: több fizikai pixel egy layout cellán."); break; }
            }
        }
        // Flags layout entries whose StripId matches no strip.
        if (p.Layout.Any(l => p.Strips.All(s => s.Id != l.StripId))) Add("A layout ismeretlen fizikai szalagot tartalmaz.");
        // Compares distinct-ID counts with list counts, so duplicate Guids are detected only among
        // controllers and strips.
        if (p.Controllers.Select(c => c.Id).Distinct().Count() != p.Controllers.Count || p.Strips.Select(s => s.Id).Distinct().Count() != p.Strips.Count)
            Add("Duplikált objektumazonosító.");
        if (p.Performance.GpuMinimumPixels is < 1 or > 4_000_000)
            Add("GPU küszöb: 1–4000000 pixel.");
        if (p.Performance.BufferFrames is < 1 or > 120 || p.Performance.BufferMegabytes is < 16 or > 1024)
            Add("Videópuffer: 1–120 képkocka és 16–1024 MB legyen.");
        if (p.RemoteControl.Universe is < 0 or > 32767 || p.RemoteControl.StartChannel is < 1 or > 509)
            Add("Art-Net vezérlés: universe 0–32767, kezdő csatorna 1–509.");
        // An empty SenderIp is accepted and means no address was given. Any other value must parse
        // as IPv4.
        if (p.RemoteControl.SenderIp.Length > 0 &&
            (!IPAddress.TryParse(p.RemoteControl.SenderIp, out var sender) || sender.AddressFamily != AddressFamily.InterNetwork))
            Add("Érvénytelen Art-Net küldő IPv4 cím.");
        // A cue fails if any numeric field is non-finite or out of range, or if its SourceId
        // matches no effect (for Effect cues) or no video (for every other type). All returns true
        // on an empty list, so a cue pointing into an empty collection is flagged.
        foreach (var cue in p.Cues)
            if (cue.Duration <= 0 || !(Math.Abs(cue.Duration) <= double.MaxValue) || cue.SpeedMultiplier <= 0 ||
                !(Math.Abs(cue.SpeedMultiplier) <= double.MaxValue) || !(Math.Abs(cue.FadeIn) <= double.MaxValue) || !(Math.Abs(cue.FadeOut) <= double.MaxValue) ||
                !(Math.Abs(cue.Brightness) <= double.MaxValue) ||
                cue.Brightness is < 0 or > 1 || cue.LoopCount < 1 || cue.FadeIn < 0 || cue.FadeOut < 0 ||
                !(Math.Abs(cue.TotalDuration) <= double.MaxValue) ||
                (cue.Type == CueType.Effect ? p.Effects.All(e => e.Id != cue.SourceId)
                    : p.Videos.All(v => v.Id != cue.SourceId)))
                Add($"{cue.Name}: hibás cue vagy hiányzó forrás.");
        // An ArgumentException from either call becomes a single error prefixed with the effect
        // name, so at most one problem is reported per effect.
        foreach (var effect in p.Effects)
            try { EffectParameterFactory.Create(effect.EffectType); ValidateEffect(effect.Parameters); }
            catch (ArgumentException exception) { Add($"{effect.Name}: {exception.Message}"); }
        foreach (var video in p.Videos)
        {
            if (!(Math.Abs(video.Brightness) <= double.MaxValue) || video.Brightness is < 0 or > 1 || !(Math.Abs(video.Gamma) <= double.MaxValue) ||
                video.Gamma is < .1 or > 5 || video.Rotation is not (0 or 90 or 180 or 270))
                Add($"{video.Name}: érvénytelen videóbeállítás.");
            // Camera sources have no file to check. A missing file for any other source kind is
            // only a warning.
            if (video.SourceKind != VideoSourceKind.Camera && !File.Exists(video.Path))
                issues.Add(new(Severity.Warning, $"{video.Name}: a videófájl nem található: {video.Path}"));
            if (video.SourceKind == VideoSourceKind.Camera &&
                (video.CameraIndex < 0 || video.CaptureWidth < 1 || video.CaptureHeight < 1 ||
                 video.CaptureFps is < 1 or > 120))
                Add($"{video.Name}: érvénytelen kamerabeállítás.");
        }
        issues.AddRange(SpatialGeometry.Validate(p, false));
        // Cue indices are zero-based positions in p.Cues.
        foreach (var show in p.Shows) if (show.CueIndices.Any(i => i < 0 || i >= p.Cues.Count)) Add($"{show.Name}: hibás cue hivatkozás.");
        return issues;
    }
    /// <summary>
    /// Returns normally when every rule holds, and throws ArgumentException at the first rule that
    /// fails. The order is: overlays, shared sizes, type-specific blocks, finiteness of every
    /// double property, common motion values, then colours.
    /// </summary>
    public static void ValidateEffect(EffectParameters p)
    {
        // Both overlays are required; a null overlay throws before any range check.
        foreach (var o in new OverlayTransform[] { p.TextOverlay, p.ImageOverlay })
        {
            if (o == null)
                throw new ArgumentException("Hiányzó szöveg / PNG réteg.");
            // Reflection over the overlay's runtime type rejects NaN and Infinity first. NaN fails
            // every relational pattern, so the range tests below would otherwise let it through.
            foreach (var prop in o.GetType().GetProperties())
                if (prop.PropertyType == typeof(double) && prop.GetValue(o) is double value && !(Math.Abs(value) <= double.MaxValue))
                    throw new ArgumentException("A réteg paraméterei véges számok legyenek.");
            if (o.X is < 0 or > 1 || o.Y is < 0 or > 1 || o.Scale is < .01 or > 20 ||
                o.Opacity is < 0 or > 1 || o.PulseDepth is < 0 or > .95 || o.Amplitude is < 0 or > 1 ||
                o.CycleSeconds <= 0 || Math.Abs(o.TravelSpeed) > 10 ||
                !Enum.IsDefined(o.Animation))
                throw new ArgumentException("Réteg: pozíció/átlátszatlanság/kitérés 0–1, méret 0,01–20, pulzálás 0–0,95, pozitív ciklusidő szükséges.");
        }
        // Both overlays are known to be non-null here because the loop above passed.
        if (p.TextOverlay.FontSize is < .001 or > 2 || p.ImageOverlay.Width is < .001 or > 2 || p.TextOverlay.Text.Length > 4096)
            throw new ArgumentException("Betűméret és PNG szélesség: 0,001–2; szöveg: legfeljebb 4096 karakter.");
        // Each type-specific block applies when p's runtime type matches, and a derived type also
        // matches its base type's block. NaN slips past these patterns until the finiteness scan
        // below.
        if (p is ContentParameters content && (content.CanvasAspect is < .1 or > 10 || content.BackgroundLevel is < 0 or > 1))
            throw new ArgumentException("Tartalomeffekt: képarány 0,1–10; háttér fényereje 0–1.");
        if (p is LavaParameters lava && (lava.CanvasAspect is < .1 or > 10 || lava.BlobScale is < .1 or > 20 ||
            lava.FlowSpeed is < 0 or > 10 || lava.Turbulence is < 0 or > 2 || lava.MorphSpeed is < 0 or > 10 ||
            lava.Heat is < 0 or > 1 || lava.Contrast is < .2 or > 5))
            throw new ArgumentException("Láva: érvénytelen képarány, foltméret, sebesség, hullámzás, izzás vagy kontraszt.");
        if (p is PolygonGridParameters polygon && (polygon.CanvasAspect is < .1 or > 10 ||
            polygon.CellSize is < .1 or > 2 || polygon.Irregularity is < 0 or > .45 ||
            polygon.MorphDepth is < 0 or > .45 || polygon.MorphSeconds <= 0 ||
            polygon.LineWidth is <= 0 or > 1 || polygon.GlowWidth is < 0 or > 1 ||
            polygon.BackgroundLevel is < 0 or > 1 || Math.Abs(polygon.DriftSpeed) > 10))
            throw new ArgumentException("Poligonrács: képarány 0,1–10; cellaméret 0,1–2; szabálytalanság/alakváltozás 0–0,45; pozitív ciklusidő; fényerő/fényudvar 0–1 szükséges.");
        if (p is HoneycombParameters honeycomb && (honeycomb.CanvasAspect is < .1 or > 10 ||
            honeycomb.GlowWidth is < 0 or > 1))
            throw new ArgumentException("Méhsejt: képarány 0,1–10; fényudvar 0–1.");
        // A second block for the same Honeycomb type checks the remaining fields.
        if (p is HoneycombParameters hex && (hex.CellRadius is < .01 or > 2 || hex.LineWidth is <= 0 or > 1 ||
            hex.PulseDepth is < 0 or > .95 || hex.PulseSeconds <= 0 || hex.BackgroundLevel is < 0 or > 1 ||
            Math.Abs(hex.DriftSpeed) > 10))
            throw new ArgumentException("Méhsejt: érvénytelen cellaméret, vonalvastagság, pulzálás, háttér vagy sebesség.");
        // Scans every double property of the concrete type. This is where NaN in a type-specific
        // field, which passed the range patterns above, is rejected.
        foreach (var prop in p.GetType().GetProperties())
            if (prop.PropertyType == typeof(double) && prop.GetValue(p) is double d && !(Math.Abs(d) <= double.MaxValue))
                throw new ArgumentException("Az effekt paraméterei véges számok legyenek.");
        // Size and Spacing have no upper limit here, only a minimum of 1.
        if (p.Speed is < 0 or > 100 || p.Brightness is < 0 or > 1 || p.Size < 1 || p.Spacing < 1)
            throw new ArgumentException("Sebesség: 0–100; fényerő: 0–1; méret és térköz: legalább 1.");
        if (p.PingPongSeconds <= 0 || p.CenterX is < 0 or > 1 || p.CenterY is < 0 or > 1 || p.ShapeTurns <= 0)
            throw new ArgumentException("Érvénytelen mozgásközéppont, ciklusidő vagy sűrűség.");
        if (p is ShapeParameters s && (s.CycleSeconds <= 0 || s.StartRadius < 0 || s.EndRadius <= 0 ||
            s.Thickness <= 0 || s.Aspect <= 0 || s.FanDegrees is <= 0 or > 360 || s.BackgroundLevel is < 0 or > 1))
            throw new ArgumentException("Érvénytelen alakzatméret, ciklusidő, vastagság vagy nyílásszög.");
        if (p is GeneratorParameters g && (g.Aspect is <= 0 or > 100 || g.Count is < 1 or > 64 ||
            g.CycleSeconds <= 0 || g.Scale is <= 0 or > 2 || g.LineWidth is <= 0 or > .5 ||
            g.RadarTrail is <= 0 or > 360 || !Enum.IsDefined(g.Shape) || !Enum.IsDefined(g.Animation)))
            throw new ArgumentException("Shape generátor: érvénytelen darabszám, méret, vastagság vagy ciklusidő.");
        if (p is EqualizerParameters eq && (eq.ChangeSeconds <= 0 || eq.MinimumLevel < 0 || eq.MaximumLevel > 1 ||
            eq.MinimumLevel > eq.MaximumLevel || !Enum.IsDefined(eq.Side)))
            throw new ArgumentException("Equalizer: pozitív ciklusidő és 0–1 közötti növekvő szinthatárok szükségesek.");
        if (p is RandomChaseParameters chase && (chase.CycleSeconds <= 0 || chase.SpeedVariation is < 0 or > 0.95 ||
            chase.TailLength is <= 0 or > 1))
            throw new ArgumentException("Futófény: pozitív ciklusidő, 0–0,95 sebességeltérés és 0–1 csóvahossz szükséges.");
        if (p is RandomSnakeParameters snake && (snake.Count is < 1 or > 32 || snake.Thickness is < 1 or > 256 ||
            snake.Length is < 1 or > 4096 || snake.CellSize is < 1 or > 4096 ||
            snake.StepsPerSecond is <= 0 or > 200))
            throw new ArgumentException("Snake: 1–4096 hossz/cellaméret és 0–200 lépés/s szükséges.");
        if (p is ScannerParameters sc && (sc.StripSpeedVariation is < 0 or > 1))
            throw new ArgumentException("A szalagok sebességeltérése 0–1 közötti legyen.");
        // The three fixed colours are checked first, then every palette entry. All leading '#'
        // characters are stripped, and what remains must be 6 or 8 hex digits: "#FF8800" passes,
        // "#F80" fails on length. Eight digits always fit in a uint.
        foreach (var color in new[] { p.PrimaryColor, p.SecondaryColor, p.TextOverlay.Color }.Concat(p.Palette))
        {
            var h = color.TrimStart('#');
            if (h.Length is not (6 or 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out _))
                throw new ArgumentException("A szín 6 vagy 8 jegyű HEX érték legyen (RRGGBB vagy RRGGBBWW).");
        }
    }
    public static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var aa = a.GetAddressBytes(); var bb = b.GetAddressBytes(); var mm = mask.GetAddressBytes();
        return aa.Length == 4 && bb.Length == 4 && mm.Length == 4 && Enumerable.Range(0, 4).All(i => (aa[i] & mm[i]) == (bb[i] & mm[i]));
    }
}
