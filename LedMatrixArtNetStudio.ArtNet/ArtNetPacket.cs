/*
 * Builds Art-Net packets as raw bytes, each starting with the "Art-Net\0" ID, a little-endian
 * opcode and protocol version 14. It also parses ArtPollReply packets from controllers into
 * DiscoveredDevice records. WriteDmx fills a buffer the caller supplies, so that buffer can be
 * reused for every frame, while Dmx, Poll and Sync allocate new arrays.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Linq;

namespace LedMatrixArtNetStudio.ArtNet;

/// <summary>
/// Art-Net 4 ArtDmx, ArtPoll és ArtSync csomagok.
/// </summary>
public static class ArtNetPacket
{
    public const int Port = 6454;

    /// <summary>
    /// ArtDmx-csomag írása helyreallokáció nélkül.
    /// </summary>
    public static void WriteDmx(Span<byte> packet, int wireUniverse, byte sequence, ReadOnlySpan<byte> dmx)
    {

        if (wireUniverse is < 0 or > 0x7FFF)
            throw new ArgumentOutOfRangeException(nameof(wireUniverse));
        if (dmx.Length < 2 || dmx.Length > 512 || dmx.Length % 2 != 0)
            throw new ArgumentException("DMX hossz: páros, 2–512.");
        if (packet.Length < 18 + dmx.Length) throw new ArgumentException("Rövid packet buffer.");
        // Clearing the header matters when the buffer is reused, because bytes 10 and 13 are not
        // written below.
        packet[..18].Clear();
        "Art-Net\0"u8.CopyTo(packet);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[8..], 0x5000);
        // Byte 10 stays zero, so the version reads as 14 when taken as a big-endian value.
        packet[11] = 14;
        packet[12] = sequence;
        // The 15-bit universe is split low byte first, so 0x123 gives 0x23 and then 0x01.
        packet[14] = (byte)(wireUniverse & 0xFF);
        packet[15] = (byte)((wireUniverse >> 8) & 0x7F);
        // The length is written big-endian, so 512 becomes 0x02, 0x00.
        BinaryPrimitives.WriteUInt16BigEndian(packet[16..], (ushort)dmx.Length);
        dmx.CopyTo(packet[18..]);
    }

    /// <summary>
    /// ArtDmx-csomag létrehozása.
    /// </summary>
    public static byte[] Dmx(int universe, byte sequence, ReadOnlySpan<byte> data)
    {
        // Exactly 18 header bytes plus the data.
        var packet = new byte[18 + data.Length];
        WriteDmx(packet, universe, sequence, data);
        return packet;
    }

    /// <summary>
    /// ArtPoll discovery-csomag létrehozása.
    /// </summary>
    public static byte[] Poll()
    {
        var packet = Header(0x2000);
        packet[13] = 0x10;
        return packet;
    }

    public static byte[] Sync() => Header(0x5200);

    private static byte[] Header(ushort op)
    {
        // Fourteen bytes, zeroed by allocation, cover the ID, the opcode and the version.
        var packet = new byte[14];
        "Art-Net\0"u8.CopyTo(packet);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8), op);
        packet[11] = 14;
        return packet;
    }

    /// <summary>
    /// ArtPollReply feldolgozása.
    /// </summary>
    public static DiscoveredDevice? ParsePollReply(ReadOnlySpan<byte> p)
    {
        // Packets that are too short or are not replies yield null rather than an exception.
        if (p.Length < 207 || !p[..8].SequenceEqual("Art-Net\0"u8) ||
            BinaryPrimitives.ReadUInt16LittleEndian(p[8..]) != 0x2100) return null;
        // Names are fixed-width ASCII fields padded with zero bytes, which are trimmed here.
        var name = Encoding.ASCII.GetString(p.Slice(26, 18)).TrimEnd('\0');
        var description = Encoding.ASCII.GetString(p.Slice(44, 64)).TrimEnd('\0');
        var mac = string.Join(":", p.Slice(201, 6).ToArray().Select(b => b.ToString("X2")));
        // The port count is read big-endian, but at most four ports are described, each by its
        // type byte and the low four bits of its output byte.
        var portCount = BinaryPrimitives.ReadUInt16BigEndian(p[172..]);
        var ports = new List<string>();
        for (var i = 0; i < Math.Min((int)portCount, 4); i++)
            ports.Add($"P{i + 1}: típus 0x{p[174 + i]:X2}, kimenet {p[190 + i] & 0x0F}");
        // The IP comes from bytes 10 to 13, and the bind index is read only when the packet
        // extends past byte 211, otherwise it is 0. OEM is read big-endian, while the manufacturer
        // code is read little-endian.
        return new(new IPAddress(p.Slice(10, 4).ToArray()).ToString(), mac, name, description,
                   p[18], p[19], portCount, string.Join("; ", ports),
                   p.Length > 211 ? p[211] : 0,
                   BinaryPrimitives.ReadUInt16BigEndian(p[20..]),
                   BinaryPrimitives.ReadUInt16LittleEndian(p[24..]),
                   $"{p[16]}.{p[17]}");
    }
}
