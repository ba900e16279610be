/*
 * Streams frames of universe buffers to lighting controllers over UDP port 6454, optionally
 * followed by sync packets, and polls the subnet for nodes. The transport resolves each controller
 * to a unicast or subnet-broadcast endpoint once, in its constructor. It builds the per-universe
 * packets on the first send of a given buffer array. On every send it copies in the current data,
 * stamps a running sequence number and updates that controller's statistics. Discovery is
 * separate: it opens its own socket, broadcasts a poll and gathers replies for a fixed time.
 */
using LedMatrixArtNetStudio.Core;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed class ControllerStatistics
{
    public DateTimeOffset? LastPacketSent { get; set; }
    public long PacketsSent { get; set; }
    public long ErrorCount { get; set; }
    public string LastError { get; set; } = "";
}

public sealed class ArtNetTransport : IDisposable
{
    /// <summary>
    /// May be shared between transports; entries already present are kept and only missing
    /// controller ids are added.
    /// </summary>
    public ConcurrentDictionary<Guid, ControllerStatistics> Statistics { get; }
    private readonly UdpClient client;
    /// <summary>
    /// Only a socket this class created is bound and later disposed; a shared socket is used as
    /// given.
    /// </summary>
    private readonly bool ownsSocket;
    private readonly Dictionary<Guid, IPEndPoint> targets;
    private readonly IPEndPoint[] syncTargets;
    private readonly IPEndPoint broadcast;
    private readonly byte[] sync = ArtNetPacket.Sync();
    private readonly HashSet<Guid> failed = [];
    /// <summary>
    /// Keyed by array identity, not content, so only the very same array instance reuses its
    /// planned packets.
    /// </summary>
    private readonly Dictionary<UniverseBuffer[], PlannedPacket[]> plans = new();
    private byte sequence;

    public event Action<string>? Error;
    public ArtNetTransport(NetworkSettings settings, IEnumerable<Controller> controllers,
        ConcurrentDictionary<Guid, ControllerStatistics>? statistics = null, UdpClient? sharedSocket = null)
    {
        Statistics = statistics ?? new();
        // Rejects a local IP that no active adapter holds, before any socket is created.
        if (!NetworkAdapters.GetActive().Any(n => n.Address == settings.LocalIp))
            throw new ArgumentException("A kiválasztott IPv4 cím nem tartozik aktív helyi adapterhez.");
        ownsSocket = sharedSocket == null;
        client = sharedSocket ?? new UdpClient(AddressFamily.InterNetwork);
        client.EnableBroadcast = true;
        try
        {
            if (ownsSocket)
                client.Client.Bind(new IPEndPoint(IPAddress.Parse(settings.LocalIp), ArtNetPacket.Port));
            broadcast = new IPEndPoint(NetworkAdapters.Broadcast(settings.LocalIp, settings.SubnetMask), ArtNetPacket.Port);
            // All broadcast-mode controllers share the subnet broadcast endpoint; every other
            // controller's IpAddress is parsed as a unicast address, so an invalid one throws here.
            targets = controllers.ToDictionary(c => c.Id, c => c.Mode == TransmissionMode.Broadcast
                ? broadcast : new IPEndPoint(IPAddress.Parse(c.IpAddress), ArtNetPacket.Port));
            // Sync goes to each enabled controller's own address, broadcast-mode ones included;
            // Distinct keeps one endpoint per repeated IP.
            syncTargets = controllers.Where(c => c.Enabled).Select(c => new IPEndPoint(IPAddress.Parse(c.IpAddress), ArtNetPacket.Port)).Distinct().ToArray();
        }
        catch
        {
            // A failed bind or an invalid address closes an owned socket before the exception
            // propagates.
            if (ownsSocket) client.Dispose();
            throw;
        }
        client.Client.SendBufferSize = 1024 * 1024;
        foreach (Guid id in targets.Keys) Statistics.TryAdd(id, new());
    }

    private PlannedPacket Plan(UniverseBuffer u)
    {
        // Throws KeyNotFoundException for a universe whose controller was not passed to the
        // constructor.
        var endpoint = targets[u.Controller.Id];
        byte[] bytes = ArtNetPacket.Dmx(u.WireUniverse, 1, u.Data.AsSpan(0, u.PayloadLength));
        return new PlannedPacket(u, endpoint, Statistics[u.Controller.Id], bytes);
    }

    private sealed record PlannedPacket(UniverseBuffer Buffer, IPEndPoint Target, ControllerStatistics Statistics, byte[] Bytes);

    public Task SendFrameAsync(UniverseBuffer[] universes, bool sendSync, CancellationToken token)
        => SendFrameAsync(universes, sendSync ? ArtSyncMode.UnicastPerNode : ArtSyncMode.Off, token);

    public async Task SendFrameAsync(UniverseBuffer[] universes, ArtSyncMode syncMode, CancellationToken token)
    {
        // The first call with a new array plans every universe; later calls with that instance reuse
        // the packets and copy in the current data.
        if (!plans.TryGetValue(universes, out var packets))
        {
            packets = universes.Select(Plan).ToArray();
            plans[universes] = packets;
        }
        // A socket error skips that controller's remaining packets for this frame only; the set is
        // emptied each frame, so the controller is tried again next time.
        failed.Clear();
        for (int i = 0; i < packets.Length; i++)
        {
            var packet = packets[i];
            Guid id = packet.Buffer.Controller.Id;
            if (failed.Contains(id)) continue;
            try
            {
                // One counter serves all controllers and advances per packet; after 255 it wraps
                // to 1, so byte 12 never carries zero.
                packet.Bytes[12] = sequence = (byte)(sequence % 255 + 1);
                packet.Buffer.Data.AsSpan(0, packet.Buffer.PayloadLength).CopyTo(packet.Bytes.AsSpan(18));
                await client.SendAsync(packet.Bytes, packet.Target, token).ConfigureAwait(false);
                packet.Statistics.LastPacketSent = DateTimeOffset.UtcNow;
                packet.Statistics.PacketsSent++;
                // Cancellation ends the frame after the current packet and skips sync entirely.
                if (token.IsCancellationRequested) return;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (SocketException ex)
            {
                failed.Add(id);
                packet.Statistics.ErrorCount++;
                packet.Statistics.LastError = ex.Message;
                Error?.Invoke($"{packet.Buffer.Controller.IpAddress}: {ex.Message}");
            }
        }
        // Broadcast sends one sync to the subnet broadcast after the data; UnicastPerNode sends one
        // to each sync target unless cancelled.
        if (syncMode == ArtSyncMode.Broadcast) await SendSyncAsync(broadcast, token).ConfigureAwait(false);
        else if (syncMode == ArtSyncMode.UnicastPerNode && !token.IsCancellationRequested)
            foreach (IPEndPoint endpoint in syncTargets)
                await SendSyncAsync(endpoint, token).ConfigureAwait(false);
    }

    private async Task SendSyncAsync(IPEndPoint endpoint, CancellationToken token)
    {
        // Socket errors only raise Error and leave every controller's statistics untouched;
        // cancellation still propagates to the caller.
        try { await client.SendAsync(sync, endpoint, token).ConfigureAwait(false); }
        catch (SocketException ex) { Error?.Invoke($"ArtSync: {ex.Message}"); }
    }

    public void Dispose()
    {
        if (ownsSocket) client.Dispose();
    }
}

public static class ArtNetDiscovery
{
    public static async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(NetworkSettings network, TimeSpan duration, CancellationToken token)
    {
        // Listens on the chosen local IP and port 6454, which is where the replies arrive.
        using var client = new UdpClient(new IPEndPoint(IPAddress.Parse(network.LocalIp), ArtNetPacket.Port));
        client.EnableBroadcast = true;
        var broadcast = new IPEndPoint(NetworkAdapters.Broadcast(network.LocalIp, network.SubnetMask), ArtNetPacket.Port);
        await client.SendAsync(ArtNetPacket.Poll(), broadcast, token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The duration limits the whole receive loop, not the wait for each reply.
        timeout.CancelAfter(duration);
        var found = new Dictionary<string, DiscoveredDevice>();
        try
        {
            while (true)
            {
                var result = await client.ReceiveAsync(timeout.Token);
                if (ArtNetPacket.ParsePollReply(result.Buffer) is { } device)
                {
                    // Packets that do not parse as poll replies are ignored, and the reported IP
                    // is replaced by the address the reply came from.
                    device = device with { Ip = result.RemoteEndPoint.Address.ToString() };
                    // Keyed by sender address, short name and bind index, so a repeated reply
                    // replaces the earlier entry.
                    found[device.Ip + ":" + device.ShortName + ":" + device.BindIndex] = device;
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        return [.. found.Values];
    }
}
