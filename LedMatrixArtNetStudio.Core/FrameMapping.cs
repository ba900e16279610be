/*
 * Turns a validated project into a fixed routing table from virtual matrix cells to DMX channels,
 * then fills the universe buffers from each rendered frame. The constructor sizes the matrix from
 * the strip layouts, creates one buffer per controller wire universe and records one route per
 * mapped pixel. Build and MaskUnmapped then reuse that state on every frame, using row-major
 * frames of exactly Width times Height pixels.
 */
namespace LedMatrixArtNetStudio.Core;

/// <summary>Egy DMX-univerzum bufferje.</summary>
public sealed class UniverseBuffer
{
    public UniverseBuffer(Controller controller, int wireUniverse, int payloadLength = 512)
    {
        Controller = controller;
        WireUniverse = wireUniverse;
        // Data is always 512 bytes, while PayloadLength only records how much of it is used and
        // must be even and between 2 and 512, or the constructor throws.
        Data = new byte[512];
        if (payloadLength < 2 || payloadLength > 512 || payloadLength % 2 != 0) throw new ArgumentOutOfRangeException(nameof(payloadLength));
        PayloadLength = payloadLength;
    }

    public Controller Controller { get; }
    public int WireUniverse { get; }
    public byte[] Data { get; }
    public int PayloadLength { get; }
}

/// <summary>
/// VirtualIndex is the row-major cell index, UniverseIndex indexes Universes, ChannelOffset is the
/// zero-based first byte in that buffer, and each letter of Order picks the colour written to one
/// successive byte.
/// </summary>
public readonly record struct PixelRoute(int VirtualIndex, int UniverseIndex, int ChannelOffset, string Order, Guid StripId, int LogicalPixel, int Port);

public sealed class FrameMapping
{
    public int Width { get; }
    public int Height { get; }
    public UniverseBuffer[] Universes { get; }
    public PixelRoute[] Routes { get; }

    public FrameMapping(StudioProject project)
    {
        var errors = ProjectValidator.Validate(project).Where(i => i.Severity == Severity.Error).ToArray();
        if (errors.Length != 0) throw new ArgumentException(string.Join(Environment.NewLine, errors.Select(e => e.Message)));
        int width = 1, height = 1;
        foreach (var strip in project.Strips)
        {
            var layout = project.Layout.Single(l => l.StripId == strip.Id);
            // A horizontal strip spans PixelCount columns from X, so X = 3 with 10 pixels needs
            // width 13; checked arithmetic throws OverflowException instead of wrapping.
            width = Math.Max(width, checked(layout.X + (layout.Orientation == StripOrientation.Horizontal ? strip.PixelCount : 1)));
            height = Math.Max(height, checked(layout.Y + (layout.Orientation == StripOrientation.Vertical ? strip.PixelCount : 1)));
        }
        if ((long)width * height > 4_000_000) throw new ArgumentException("A virtuális mátrix legfeljebb 4 millió cellát tartalmazhat. Helyezze közelebb a szalagokat.");
        Width = width; Height = height;
        var universeList = new List<UniverseBuffer>();
        var lookup = new Dictionary<(Guid Controller, int Wire), int>();
        foreach (var controller in project.Controllers)
        {
            if (controller.Node is { } node)
            {
                foreach (var output in node.Config.Outputs.Where(o => o.Enabled).Select(o => NodeConfiguration.Source(node.Config, o)).DistinctBy(o => o.Index))
                    for (int u = 0; u < output.UniverseCount; u++)
                    {
                        int wire = output.StartPortAddress + u;
                        // If two outputs share a wire universe, the first one keeps its buffer and
                        // payload length.
                        if (!lookup.ContainsKey((controller.Id, wire)))
                        {
                            // Legfeljebb 170 LED fér egy üzenetbe (510 csatorna); az utolsó üzenet levágott hosszú.
                            int payload = Math.Min(170, output.LogicalPixelCount - u * 170) * 3;
                            // An odd byte count is rounded up to even for UniverseBuffer, so 5
                            // pixels give 15 bytes sent as 16; with 400 pixels, u = 2 carries 60
                            // pixels, which is 180 bytes.
                            payload += payload & 1;
                            lookup.Add((controller.Id, wire), universeList.Count);
                            universeList.Add(new(controller, wire, payload));
                        }
                    }
                continue;
            }
            for (int p = 0; p < controller.PortCount * controller.UniversesPerPort; p++)
            {
                // Other controllers get PortCount × UniversesPerPort full-length universes
                // numbered from StartUniverse minus DisplayBase, and Dictionary.Add throws if a
                // number repeats for one controller.
                int wire = controller.StartUniverse - controller.DisplayBase + p;
                lookup.Add((controller.Id, wire), universeList.Count); universeList.Add(new(controller, wire));
            }
        }
        Universes = universeList.ToArray();
        var routes = new List<PixelRoute>();
        foreach (var mapping in project.Mappings)
        {
            var strip = project.Strips.Single(s => s.Id == mapping.StripId);
            var controller = project.Controllers.Single(c => c.Id == mapping.ControllerId);
            var layout = project.Layout.Single(l => l.StripId == strip.Id);
            for (int i = 0; i < mapping.PixelCount; i++)
            {
                var address = MappingEngine.Address(controller, mapping, strip.ColorMode, i);
                int logical = mapping.StripPixelStart + (mapping.Direction == PixelDirection.Reverse ? mapping.PixelCount - 1 - i : i);
                var location = layout.Position(logical, strip.PixelCount);
                // The 1-based DMX channel becomes a 0-based index, node controllers always use RGB
                // order, and the lookup throws if the wire universe has no buffer.
                routes.Add(new(location.Y * width + location.X, lookup[(controller.Id, address.WireUniverse)], address.DmxChannel - 1, controller.Node is null ? strip.ColorOrder.ToUpperInvariant() : "RGB", strip.Id, logical, mapping.Port));
            }
        }
        Routes = routes.ToArray();
        // The mask is built only when some cell has no route; otherwise it stays null and
        // MaskUnmapped changes nothing.
        if (Routes.Select(r => r.VirtualIndex).Distinct().Count() != Width * Height) { occupied = new bool[Width * Height]; foreach (var route in Routes) occupied[route.VirtualIndex] = true; }
    }

    public void Build(ReadOnlySpan<PixelColor> frame)
    {
        if (frame.Length != Width * Height) throw new ArgumentException("Hibás framebuffer méret.");
        foreach (var universe in Universes) universe.Data.AsSpan().Clear();
        foreach (var route in Routes)
        {
            var color = frame[route.VirtualIndex]; var buffer = Universes[route.UniverseIndex].Data;
            // Buffers were zeroed first, so unwritten channels send zero; a letter outside R, G, B
            // and W writes zero, and a later route on the same byte overwrites an earlier one.
            for (int i = 0; i < route.Order.Length; i++)
                buffer[route.ChannelOffset + i] = route.Order[i] switch
                {
                    'R' => color.R,
                    'G' => color.G,
                    'B' => color.B,
                    'W' => color.W,
                    _ => (byte)0
                };
        }
    }

    private readonly bool[]? occupied;

    /// <summary>Beállítja a fekete színt minden nem hozzárendelt cellára.</summary>
    public void MaskUnmapped(Span<PixelColor> frame)
    {
        if (occupied is null) return;
        for (int i = 0; i < occupied.Length; i++) if (!occupied[i]) frame[i] = default;
    }
}
