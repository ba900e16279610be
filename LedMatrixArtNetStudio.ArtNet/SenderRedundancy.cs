/*
 * Runs a UDP heartbeat link between a primary and a standby sender on one port. A send loop emits
 * a signed 73-byte datagram every 500 ms. A receive loop accepts only datagrams from the
 * configured peer that pass the HMAC, time-window and per-session sequence checks, and valid
 * primary heartbeats update lastPrimaryMs. MayTransmit is always true for the primary; a standby
 * turns active once no valid primary heartbeat has arrived for TakeoverDelayMs, provided its
 * receive loop has not failed.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LedMatrixArtNetStudio.Core;
using System.Security.Cryptography;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed class SenderRedundancy : IAsyncDisposable
{
    /// <summary>
    /// A new random id per instance gives a restarted peer a fresh sequence under a new session.
    /// </summary>
    private readonly Guid session = Guid.NewGuid();
    private readonly SenderRedundancySettings settings;
    private readonly UdpClient socket;
    private readonly IPEndPoint peer;
    private readonly byte[] key;
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task sender;
    private readonly Task receiver;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Stopwatch time of the last valid primary heartbeat; starting at 0 makes a standby wait
    /// TakeoverDelayMs after construction before it may transmit.
    /// </summary>
    private long lastPrimaryMs;
    private bool receiverHealthy = true;
    private string error = "";
    public string Status => settings.Role + " / " + (MayTransmit ? "aktív" : "várakozik") + (error.Length > 0 ? " / " + error : "");

    /// <summary>
    /// Example: with TakeoverDelayMs 1500 and the last primary heartbeat at 10000 ms, a standby may
    /// transmit from 11500 ms onward.
    /// </summary>
    public bool MayTransmit => settings.Role == SenderRole.Primary
        || (Volatile.Read(ref receiverHealthy) && clock.ElapsedMilliseconds - Interlocked.Read(ref lastPrimaryMs) >= settings.TakeoverDelayMs);

    public SenderRedundancy(string localIp, SenderRedundancySettings settings, string? sharedKey = null)
    {
        this.settings = NodeJson.Clone(settings);
        // An explicit key takes precedence over the environment variable.
        string secret = sharedKey ?? Environment.GetEnvironmentVariable(settings.KeyEnvironmentVariable) ?? "";
        if (Encoding.UTF8.GetByteCount(secret) < 32)
            throw new ArgumentException("A tartalék küldőhöz legalább 32 byte hosszú közös kulcs kell a megadott környezeti változóban.");
        // Hashing yields a fixed 32-byte HMAC key whatever the secret's length.
        key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        peer = new IPEndPoint(IPAddress.Parse(settings.PeerIp), settings.HeartbeatPort);
        // Binds the local address on the same port used to reach the peer, so both sides share one
        // port setting.
        socket = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), settings.HeartbeatPort));
        sender = Task.Run(SendAsync);
        receiver = Task.Run(ReceiveAsync);
    }

    private async Task SendAsync()
    {
        ulong sequence = 0;
        try
        {
            do
            {
                // Layout: 8-byte prefix, 16-byte session id at 8, big-endian sequence at 24, Unix
                // millisecond timestamp at 32, role byte at 40, then the 32-byte HMAC of bytes 0
                // to 40 at 41, for 73 bytes in all.
                var datagram = new byte[73];
                "LSTU-HB1"u8.CopyTo(datagram);
                session.ToByteArray().CopyTo(datagram, 8);
                // Pre-increment makes the first sequence 1, which passes the receiver's
                // strictly-greater check.
                BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(24), ++sequence);
                BinaryPrimitives.WriteInt64BigEndian(datagram.AsSpan(32), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                datagram[40] = (byte)settings.Role;
                new HMACSHA256(key).ComputeHash(datagram, 0, 41).CopyTo(datagram, 41);
                // A send failure is shown in Status while the loop continues, and the next
                // successful send clears it.
                try { await socket.SendAsync(datagram, peer, cancellation.Token); Volatile.Write(ref error, ""); }
                catch (SocketException ex) { Volatile.Write(ref error, ex.Message); }
            }
            while (await Task.Delay(500, cancellation.Token).ContinueWith(t => !t.IsCanceled));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    private async Task ReceiveAsync()
    {
        var lastSequenceBySession = new Dictionary<Guid, ulong>();
        try
        {
            while (true)
            {
                UdpReceiveResult result;
                try { result = await socket.ReceiveAsync(cancellation.Token); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                var data = result.Buffer;
                // Source, length and prefix checks run before the HMAC is computed.
                if (!result.RemoteEndPoint.Equals(peer) || data.Length != 73 || !data.AsSpan(0, 8).SequenceEqual("LSTU-HB1"u8))
                    continue;
                byte[] expected = new HMACSHA256(key).ComputeHash(data, 0, 41);
                if (!CryptographicOperations.FixedTimeEquals(expected, data.AsSpan(41)))
                    continue;
                long stamp = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(32));
                // Drops heartbeats whose timestamp differs from the local clock by more than 5 s
                // either way, so the two hosts' clocks must agree within that.
                if (Math.Abs((double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - stamp) > 5000) continue;
                Guid id = new(data.AsSpan(8, 16).ToArray());
                ulong sequence = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(24));
                // Within a session each sequence must exceed the last one seen, so replayed or
                // reordered datagrams are dropped.
                if (lastSequenceBySession.TryGetValue(id, out ulong previous) && sequence <= previous) continue;
                // When more than eight sessions are tracked, a new session clears the table; this
                // bounds its size, and the cleared sessions then start fresh.
                if (lastSequenceBySession.Count > 8 && !lastSequenceBySession.ContainsKey(id)) lastSequenceBySession.Clear();
                lastSequenceBySession[id] = sequence;
                // Only heartbeats with the primary role reset the takeover timer.
                if (data[40] == (byte)SenderRole.Primary) Interlocked.Exchange(ref lastPrimaryMs, clock.ElapsedMilliseconds);
            }
        }
        // Under Mono a receive cut short by the stop can also end as ObjectDisposedException.
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException && cancellation.IsCancellationRequested) { }
        catch (SocketException ex)
        {
            // The receiver stays unhealthy from then on, so a standby never becomes active
            // afterwards.
            Volatile.Write(ref receiverHealthy, false);
            Volatile.Write(ref error, ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        cancellation.Cancel();
        // Both loops finish before the socket is closed.
        await Task.WhenAll(sender, receiver);
        socket.Dispose();
        // Clears the key bytes once no loop can use them.
        CryptographicOperations.ZeroMemory(key);
        cancellation.Dispose();
    }
}
