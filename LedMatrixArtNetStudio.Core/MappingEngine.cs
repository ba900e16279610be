/*
 * Addressing rules between strips and controllers: creates controllers and strips from their
 * profiles, checks controller, address-section and colour-order settings (throwing
 * ArgumentException with a Hungarian message), lays every strip's address sections onto controller
 * ports, and gives the universe and DMX channel of each mapped pixel. A port carries one mapping;
 * without a node its universes follow each other from StartUniverse, and a node output carries
 * 170 RGB pixels per universe from its start port-address.
 */
using System.Net;
using System.Net.Sockets;

namespace LedMatrixArtNetStudio.Core;

public static class MappingEngine
{
    /// <summary>
    /// pixel counts from the start of the mapping in wire order. For example, RGB on 512-channel
    /// universes holds 170 pixels each, so pixel 170 of port 2 at StartUniverse 1, DisplayBase 1
    /// and 6 universes per port is display universe 8, wire 7, channel 1.
    /// </summary>
    public static PixelAddress Address(Controller controller, PortMapping mapping, ColorMode mode, int pixel)
    {
        if (controller.Node is { } node)
        {
            var output = node.Config.Outputs.FirstOrDefault(o => o.Index == mapping.Port - 1) ?? throw new ArgumentException($"{controller.Name}: nincs {mapping.Port}. node kimenet.");
            var wire = NodeConfiguration.Source(node.Config, output).StartPortAddress + pixel / 170;
            return new(controller.Id, mapping.Port, wire, wire, pixel % 170 * 3 + 1);
        }
        var perUniverse = controller.ChannelsPerUniverse / (int)mode;
        var display = controller.StartUniverse + (mapping.Port - 1) * controller.UniversesPerPort + pixel / perUniverse;
        return new(controller.Id, mapping.Port, display, display - controller.DisplayBase, pixel % perUniverse * (int)mode + 1);
    }

    /// <summary>
    /// Rebuilds the mappings of every strip not driven by a node: each address section, or the
    /// whole strip when it has none, goes onto the next free port, split where a port or the
    /// controller is full. Controllers are filled in list order and new ones are created from the
    /// first controller profile when they run out. Node controllers keep their mappings.
    /// </summary>
    public static void AutoMap(StudioProject project)
    {
        var nodeControllers = project.Controllers.Where(c => c.Node != null).Select(c => c.Id).ToHashSet();
        var mappings = project.Mappings.Where(m => nodeControllers.Contains(m.ControllerId)).ToList();
        var targets = project.Controllers.Where(c => c.Node == null).ToList();
        int target = 0, port = 1; long used = 0;
        foreach (var strip in project.Strips.Where(s => mappings.All(m => m.StripId != s.Id)))
        {
            ValidateSections(strip);
            int start = 0, segment = 0;
            foreach (var section in strip.AddressSections.Count == 0 ? [new StripAddressSection { EndPixel = strip.PixelCount }] : strip.AddressSections)
                while (start < section.EndPixel)
                {
                    if (target == targets.Count)
                    {
                        var created = CreateController(project.ControllerProfiles[0], project.Controllers.Count, project.Controllers.Count == 0 ? null : project.Controllers.Max(c => c.StartUniverse - c.DisplayBase + c.PortCount * c.UniversesPerPort));
                        ValidateController(created);
                        if (created.Capacity(strip.ColorMode) < 1) throw new ArgumentException($"{created.Name}: a controller profil nem fogad {strip.ColorMode} pixelt.");
                        project.Controllers.Add(created); targets.Add(created);
                    }
                    var controller = targets[target];
                    var count = (int)Math.Min(Math.Min(section.EndPixel - start, controller.Capacity(strip.ColorMode)), controller.PhysicalMaxPixelsPerController - used);
                    if (port > controller.PortCount || count < 1)
                    { target++; port = 1; used = 0; continue; }
                    mappings.Add(new(controller.Id, port++, strip.Id, ++segment, start, count, section.Direction));
                    start += count; used += count;
                }
        }
        project.Mappings = mappings;
    }

    /// <summary>
    /// nextWireUniverse is the first wire universe no existing controller uses, or null for the
    /// first controller, which starts at the profile's start universe. The IP address counts up
    /// from the profile's by index.
    /// </summary>
    public static Controller CreateController(ControllerProfile profile, int index, int? nextWireUniverse)
    {
        var ip = profile.DefaultControllerIp;
        if (IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes(); var value = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]) + (uint)index;
            ip = new IPAddress([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]).ToString();
        }
        return new()
        {
            Name = $"Controller {index + 1}", IpAddress = ip, DisplayBase = profile.DisplayBase,
            StartUniverse = nextWireUniverse is int wire ? wire + profile.DisplayBase : profile.DefaultStartUniverseDisplay,
            UniversesPerPort = profile.DefaultUniversesPerPort, ChannelsPerUniverse = profile.DefaultChannelsPerUniverse, PortCount = profile.PortsPerController,
            PhysicalMaxPixelsPerPort = profile.PhysicalMaxPixelsPerPort, PhysicalMaxPixelsPerController = profile.PhysicalMaxPixelsPerController
        };
    }

    /// <summary>
    /// Adds StripCount strips of the profile, each with a horizontal layout row below the existing
    /// ones; without append the strips, layout and mappings are replaced.
    /// </summary>
    public static void CreateStrips(StudioProject project, LedStripProfile profile, bool append)
    {
        if (!append) { project.Strips.Clear(); project.Layout.Clear(); project.Mappings.Clear(); }
        var y = project.Layout.Select(l => l.Y + (l.Orientation == StripOrientation.Vertical ? project.Strips.Find(s => s.Id == l.StripId)?.PixelCount ?? 1 : 1)).DefaultIfEmpty(0).Max();
        for (var i = 0; i < profile.StripCount; i++)
        {
            var strip = new LedStrip { Number = project.Strips.Count + 1, Name = $"Szalag {project.Strips.Count + 1}", LedDensityPerMeter = profile.LedDensityPerMeter, PixelCount = profile.PixelCount, ColorMode = profile.ColorMode, ColorOrder = profile.ColorOrder, IcType = profile.IcType };
            project.Strips.Add(strip);
            project.Layout.Add(new StripLayout { StripId = strip.Id, Name = strip.Name, X = 0, Y = y + i });
        }
    }

    public static void ValidateController(Controller c)
    {
        if (c.PortCount < 1 || c.UniversesPerPort < 1 || c.ChannelsPerUniverse is < 3 or > 512 || c.DisplayBase is not (0 or 1) || c.StartUniverse < c.DisplayBase ||
            c.PhysicalMaxPixelsPerPort < 1 || c.PhysicalMaxPixelsPerController < 1 || !Enum.IsDefined(c.Mode))
            throw new ArgumentException($"{c.Name}: érvénytelen port-, universe-, csatorna- vagy pixelbeállítás.");
        if ((long)c.StartUniverse - c.DisplayBase + (long)c.PortCount * c.UniversesPerPort > 32768)
            throw new ArgumentException($"{c.Name}: a wire universe legfeljebb 32767 lehet.");
    }

    /// <summary>
    /// Sections end at ascending 1-based pixels and the last one at the strip's end; no sections
    /// means one forward run.
    /// </summary>
    public static void ValidateSections(LedStrip strip)
    {
        var previous = 0;
        foreach (var section in strip.AddressSections)
        {
            if (section.EndPixel <= previous || !Enum.IsDefined(section.Direction))
                throw new ArgumentException($"{strip.Name}: a címzési szakaszok vége növekvő, 1-től számolt pixel legyen.");
            previous = section.EndPixel;
        }
        if (strip.AddressSections.Count > 0 && previous != strip.PixelCount)
            throw new ArgumentException($"{strip.Name}: az utolsó címzési szakasz a szalag végén ({strip.PixelCount}. pixel) záruljon.");
    }

    /// <summary>
    /// The order names each channel of the mode once: RGB modes use R, G, B and RGBW adds W.
    /// </summary>
    public static void ValidateOrder(ColorMode mode, string order)
    {
        var upper = order.ToUpperInvariant();
        if (!Enum.IsDefined(mode) || upper.Length != (int)mode || upper.Distinct().Count() != upper.Length || upper.Any(c => !"RGBW"[..(int)mode].Contains(c)))
            throw new ArgumentException("A csatornasorrend a színmód csatornáinak (RGB / RGBW) egy sorrendje legyen.");
    }
}
