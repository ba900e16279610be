/*
 * Hands frames from the renderer to a background worker that sends them through an
 * ArtNetTransport, so Submit never waits on the network. Each frame is copied into one of three
 * preallocated slot sets. A shared lock guards the pending and sending slot indexes. A frame
 * submitted before the previous one was sent replaces it and is counted as dropped.
 */
using LedMatrixArtNetStudio.Core;
using System.Linq;

namespace LedMatrixArtNetStudio.ArtNet;

public sealed class ArtNetFrameSender : IAsyncDisposable
{
    /// <summary>
    /// Three copies of the universe layout; at any time at most one is being sent and at most one
    /// is pending.
    /// </summary>
    private readonly UniverseBuffer[][] slots;
    private readonly ArtNetTransport transport;
    private readonly ArtSyncMode syncMode;
    private readonly Func<bool>? canTransmit;
    private readonly object gate = new();
    /// <summary>
    /// Binary wake signal with a maximum count of one.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task worker;
    /// <summary>
    /// Slot indexes, where -1 means none.
    /// </summary>
    private int pending = -1;
    private int sending = -1;
    private long dropped;
    private string error = "";

    public long DroppedFrames => Interlocked.Read(ref dropped);
    public string Error => Volatile.Read(ref error);

    public ArtNetFrameSender(ArtNetTransport transport, UniverseBuffer[] layout, ArtSyncMode syncMode, Func<bool>? canTransmit = null)
    {
        this.transport = transport;
        this.syncMode = syncMode;
        this.canTransmit = canTransmit;
        slots = [.. Enumerable.Range(0, 3).Select(_ => layout.Select(u =>
            new UniverseBuffer(u.Controller, u.WireUniverse, u.PayloadLength)).ToArray())];
        worker = Task.Run(RunAsync);
    }

    public void Submit(UniverseBuffer[] source)
    {
        lock (gate)
        {
            if (cancellation.IsCancellationRequested) return;
            var target = pending;
            // An unsent pending frame is overwritten in place and counted as dropped. Otherwise
            // the first slot not being sent is chosen, so the slot the worker is sending is never
            // written.
            if (target >= 0) Interlocked.Increment(ref dropped);
            else for (var index = 0; index < slots.Length; index++)
                if (index != sending) { target = index; break; }
            // The source must have the same number of universes as the layout given to the
            // constructor.
            if (source.Length != slots[target].Length)
                throw new ArgumentException("Megváltozott frame plan.");
            for (var index = 0; index < source.Length; index++)
                source[index].Data.AsSpan(0, source[index].PayloadLength).CopyTo(slots[target][index].Data);
            pending = target;
            // Releasing only at count zero avoids exceeding the maximum count of one, and one wake
            // is enough because the worker takes only the latest frame.
            if (wake.CurrentCount == 0) wake.Release();
        }
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                await wake.WaitAsync(cancellation.Token);
                lock (gate)
                {
                    if (pending < 0) continue;
                    sending = pending;
                    pending = -1;
                }
                try
                {
                    // With no canTransmit callback every frame is sent; a frame that is skipped
                    // still clears Error.
                    if (canTransmit?.Invoke() ?? true)
                        await transport.SendFrameAsync(slots[sending], syncMode, cancellation.Token);
                    Volatile.Write(ref error, "");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { Volatile.Write(ref error, ex.Message); }
                finally { lock (gate) sending = -1; }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        cancellation.Cancel();
        await worker;
        // The transport is disposed only after the worker has stopped using it.
        transport.Dispose();
        cancellation.Dispose();
        wake.Dispose();
    }
}
