/*
 * Stand-in for an Art-Net LED node, so that a person can watch the studio's Art-Net output arrive on
 * this machine. It listens on UDP 6454 at a loopback address (127.0.0.2 unless given) and on that
 * network's broadcast address, answers ArtPoll with an ArtPollReply, and prints each ArtDmx
 * universe it gets (sequence, length and the first channels, at most twice a second per
 * universe) and the ArtSync count.
 * Start: mono ArtNetNodeStub.exe [ip, default 127.0.0.2] [broadcast, default 127.255.255.255]
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LedMatrixArtNetStudio.Stubs;

public static class ArtNetNodeStub
{
    public static void Main(string[] args)
    {
        var ip = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.2");
        var sockets = new List<UdpClient> { new(new IPEndPoint(ip, 6454)) };
        // A socket bound to one unicast address gets no broadcasts on Linux, so ArtPoll sent to the
        // subnet broadcast needs its own socket.
        try { sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Parse(args.Length > 1 ? args[1] : "127.255.255.255"), 6454))); }
        catch (SocketException ex) { Console.WriteLine("Broadcast nem figyelhető: " + ex.Message); }
        Console.WriteLine($"Art-Net node stand-in: {ip}:6454; Ctrl+C stops.");
        var printed = new Dictionary<int, DateTime>();
        var counts = new Dictionary<int, long>();
        Task.WaitAll([.. sockets.Select(socket => Task.Run(async () =>
        {
            while (true)
            {
                var result = await socket.ReceiveAsync();
                var p = result.Buffer;
                if (p.Length < 12 || Encoding.ASCII.GetString(p, 0, 8) != "Art-Net\0") continue;
                var op = p[8] | p[9] << 8;
                lock (printed)
                {
                    if (op == 0x2000) { sockets[0].Send(Reply(ip), 239, new IPEndPoint(result.RemoteEndPoint.Address, 6454)); Console.WriteLine($"ArtPoll {result.RemoteEndPoint} -> ArtPollReply"); }
                    else if (op == 0x5200 || op == 0x5000 && p.Length >= 18)
                    {
                        // ArtSync is counted and throttled under key -1.
                        int universe = op == 0x5200 ? -1 : p[14] | p[15] << 8, length = op == 0x5200 ? 0 : p[16] << 8 | p[17];
                        counts[universe] = counts.TryGetValue(universe, out var n) ? n + 1 : 1;
                        if (printed.TryGetValue(universe, out var last) && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(500)) continue;
                        printed[universe] = DateTime.UtcNow;
                        Console.WriteLine(universe < 0 ? $"ArtSync {result.RemoteEndPoint} #{counts[universe]}"
                            : $"ArtDmx universe {universe} seq {p[12]} len {length} #{counts[universe]}: {string.Join(" ", p.Skip(18).Take(Math.Min(12, length)))}");
                    }
                }
            }
        }))]);
    }

    /// <summary>ArtPollReply, 239 bytes: one output port on universe 0, short and long name.</summary>
    private static byte[] Reply(IPAddress ip)
    {
        var r = new byte[239];
        Encoding.ASCII.GetBytes("Art-Net\0").CopyTo(r, 0);
        r[8] = 0x00; r[9] = 0x21;
        ip.GetAddressBytes().CopyTo(r, 10);
        r[14] = 0x36; r[15] = 0x19;
        r[16] = 1; r[17] = 0;
        Encoding.ASCII.GetBytes("Stub node").CopyTo(r, 26);
        Encoding.ASCII.GetBytes("LedMatrix Art-Net Studio stand-in node").CopyTo(r, 44);
        r[173] = 1; r[174] = 0x80; r[182] = 0x80;
        new byte[] { 0x02, 0, 0, 0, 0, 0x02 }.CopyTo(r, 201);
        ip.GetAddressBytes().CopyTo(r, 207); r[211] = 1;
        return r;
    }
}
