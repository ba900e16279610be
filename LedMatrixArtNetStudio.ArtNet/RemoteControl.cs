/*
 * Listens on a UDP socket for ArtDmx packets from a lighting desk. It decodes four consecutive
 * channels of one universe into a cue number, a trigger and a blackout flag. ArtNetControlParser
 * does the decoding, and ArtNetControlInput runs the receive loop on a background task. The loop
 * publishes results through two integer fields, which the Take methods swap back to -1 when the
 * caller reads them.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.ArtNet;

/// <summary>
/// Cue is read from two channels as a big-endian value, so it ranges from 0 to 65535.
/// </summary>
public sealed record RemoteFrame(int Cue, byte Trigger, bool Blackout);

public static class ArtNetControlParser
{
    /// <summary>
    /// Returns null for invalid settings, a packet that is not ArtDmx or is too short, an odd or
    /// out-of-range data length, a different universe, or data that ends too early. For
    /// StartChannel 1 and channel values 0x01, 0x2C, 5, 200 the result is cue 300, trigger 5 and
    /// blackout true, because blackout needs the fourth channel at 128 or above.
    /// </summary>
    public static RemoteFrame? Parse(ReadOnlySpan<byte> data, RemoteControlSettings settings)
    {
        if (settings.Universe is < 0 or > 0x7FFF ||
            settings.StartChannel is < 1 or > 509 ||
            data.Length < 18 ||
            !data[..8].SequenceEqual("Art-Net\0"u8) ||
            BinaryPrimitives.ReadUInt16LittleEndian(data[8..]) != 0x5000 ||
            BinaryPrimitives.ReadUInt16BigEndian(data[10..]) < 14)
                return null;
        var length = BinaryPrimitives.ReadUInt16BigEndian(data[16..]);
        // StartChannel is 1-based, so the last check keeps all four channels inside the data;
        // StartChannel 509 needs a length of 512.
        if (length is < 2 or > 512 || length % 2 != 0 ||
            data.Length < 18 + length ||
            BinaryPrimitives.ReadUInt16LittleEndian(data[14..]) != settings.Universe ||
            length < settings.StartChannel + 3)
                return null;
        var values = data.Slice(18 + settings.StartChannel - 1, 4);
        return new RemoteFrame(BinaryPrimitives.ReadUInt16BigEndian(values), values[2], values[3] >= 128);
    }
}

/// <summary>
/// Starts receiving as soon as it is constructed, and Packets counts only frames that passed the
/// sender filter and parsing.
/// </summary>
public sealed class ArtNetControlInput : IAsyncDisposable
{
    public UdpClient Socket { get; }
    public string Error { get; private set; }
    public long Packets { get; private set; }
    private readonly CancellationTokenSource stop = new();
    private readonly Task receiveLoop;
    private int cue = -1;
    private int blackout = -1;

    public ArtNetControlInput(string localIp, RemoteControlSettings settings, int port = ArtNetPacket.Port)
    {
        Socket = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), port))
        { EnableBroadcast = true };
        receiveLoop = Task.Run(async () =>
        {
            RemoteFrame? previous = null;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var packet = await Socket.ReceiveAsync(stop.Token);
                    // An empty SenderIp accepts packets from any address.
                    if (settings.SenderIp.Length > 0 && packet.RemoteEndPoint.Address.ToString() != settings.SenderIp) continue;
                    var frame = ArtNetControlParser.Parse(packet.Buffer, settings);
                    if (frame is null) continue;
                    // Blackout is published only on the first frame or when it differs from the
                    // previous accepted frame, so a desk that keeps resending the same value does
                    // not repeat the command.
                    if (previous is null || frame.Blackout != previous.Blackout)
                        Interlocked.Exchange(ref blackout, frame.Blackout ? 1 : 0);
                    // A cue fires only when cue and trigger are both nonzero and either one
                    // differs from the last frame. Holding the trigger at the same value does not
                    // refire the cue, but dropping it to zero and raising it again does. A cue
                    // that has not been taken yet is overwritten by a newer one.
                    if (frame.Cue > 0 && frame.Trigger > 0 &&
                        (previous is null || previous.Trigger != frame.Trigger || previous.Cue != frame.Cue))
                            Interlocked.Exchange(ref cue, frame.Cue);
                    previous = frame;
                    Packets++;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { Error = ex.Message; }
        });
    }
    /// <summary>
    /// Each cue is returned only once, because this clears the field to -1; -1 means no cue is
    /// pending.
    /// </summary>
    public int TakeCue() => Interlocked.Exchange(ref cue, -1);

    /// <summary>
    /// Returns 1 or 0 for a pending blackout change, or -1 if there is none.
    /// </summary>
    public int TakeBlackout() => Interlocked.Exchange(ref blackout, -1);

    /// <summary>
    /// Fogadott cue- és blackout-kérések átvétele.
    /// </summary>
    public (int Cue, int Blackout) TakeCommands() => (TakeCue(), TakeBlackout());

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // The loop must finish before the socket is disposed, so that no receive is still running
        // on it.
        await receiveLoop;
        Socket.Dispose();
        stop.Dispose();
    }
}
