/*
 * Runs one long-lived background worker that pulls frames from a capture and maps each one into a
 * width×height PixelColor array through rotation, flip, fit, gamma and brightness. Each Read posts
 * the wanted playback time and copies out at once. For file sources the worker keeps a cache of
 * mapped frames from the wanted index forward and decodes the first one that is absent; for live
 * devices it double-buffers front and back. The cache, front and timing fields are shared under
 * gate, and live previews at a caller-chosen size are shared under monitorGate.
 */
using LedMatrixArtNetStudio.Core;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class VideoDecoder : IAsyncDisposable
{
    /// <summary>
    /// These are the clip properties that change mapped pixels. When they differ from
    /// cacheSettings, the worker empties the cache and Read ignores cached frames.
    /// </summary>
    private readonly record struct FrameSettings(int Rotation, bool FlipH, bool FlipV, VideoMapping Mapping, double Gamma, double Brightness);
    private readonly Task worker;
    private readonly CancellationTokenSource cancellation = new();
    private readonly object gate = new();
    /// <summary>
    /// Read replaces this whole request and the worker reads it on every loop pass, so only the
    /// newest request matters.
    /// </summary>
    private Request request;
    /// <summary>
    /// Previews are published only for live sources, and only while this request is under 1500 ms
    /// old.
    /// </summary>
    private MonitorRequest? monitorRequest;
    private volatile bool monitorReady;
    private readonly object monitorGate = new();
    private PixelColor[] monitorFront = [];
    private PixelColor[] monitorBack = [];
    public int CaptureWidth { get; private set; }
    public int CaptureHeight { get; private set; }
    public bool MonitorReady => monitorReady;
    /// <summary>
    /// Callers must repeat this at least every 1.5 s, or the tick stamp expires and previews stop.
    /// </summary>
    public void RequestMonitor(int width, int height) => Volatile.Write(ref monitorRequest, new(width, height, Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000)));
    /// <summary>
    /// Returns false until a first preview exists, or when the destination length differs from the
    /// last requested width×height.
    /// </summary>
    public bool CopyMonitor(Span<PixelColor> destination) { lock (monitorGate) { if (!MonitorReady || monitorFront.Length != destination.Length) return false; monitorFront.AsSpan().CopyTo(destination); return true; } }
    public string? Error { get; private set; }
    public string SourcePath { get; }
    public bool IsLive { get; }
    private readonly int width;
    private readonly int height;
    private readonly Func<VideoClip, IVideoFrameCapture> captureFactory;
    private readonly PerformanceSettings performance;
    /// <summary>
    /// Holds mapped file frames keyed by frame index. Only the window ahead of the current position
    /// is kept.
    /// </summary>
    private readonly Dictionary<long, PixelColor[]> cache = new();
    private long decodedFrameCount;
    public long DecodedFrameCount => Interlocked.Read(ref decodedFrameCount);
    private PixelColor[] front;
    private PixelColor[] back;
    /// <summary>
    /// FrameAt uses these defaults until the worker learns the real rate and count. A count of 0
    /// means the length is unknown.
    /// </summary>
    private double sourceFps = 30;
    private long sourceCount;
    private FrameSettings? cacheSettings;
    /// <summary>
    /// Stays -1 until a cached frame is shown. Live sources never set frontIndex, so for them it
    /// stays -1.
    /// </summary>
    public long PresentedFrame { get; private set; } = -1;
    private long frontIndex = -1;
    public string Backend { get; private set; } = "Betöltés…";

    public VideoDecoder(VideoClip clip, int width, int height, Func<VideoClip, IVideoFrameCapture>? captureFactory = null, PerformanceSettings? performance = null)
    {
        this.performance = performance ?? new();
        this.width = width;
        this.height = height;
        SourcePath = clip.SourceKey;
        IsLive = clip.SourceKind == VideoSourceKind.Camera;
        // Still images get a StillFrameCapture. Every other source, devices included, opens
        // through OpenCV with the performance flags.
        this.captureFactory = captureFactory ?? (c => c.SourceKind == VideoSourceKind.Image ? new StillFrameCapture(c.Path) : new OpenCvFrameCapture(c, this.performance.HardwareVideo, this.performance.AutoVideoBackend));
        front = new PixelColor[width * height];
        back = new PixelColor[width * height];
        // Seeds a request at time zero so the worker has a clip to open before the first Read.
        request = new Request(0, clip);
        // LongRunning gives the blocking decode loop its own thread.
        worker = Task.Factory.StartNew(Decode, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Never waits for the worker. On a cache miss it copies the previous front again. The
    /// destination must be at least width×height long.
    /// </summary>
    public void Read(double seconds, VideoClip clip, Span<PixelColor> destination, bool paused = false, bool forceLoop = false)
    {
        Volatile.Write(ref request, new(seconds, clip, paused, forceLoop));
        lock (gate)
        {
            // At 30 fps and 2.5 s the index is 75. With 60 frames it wraps to 15 when looping and
            // holds at 59 otherwise.
            var index = FrameAt(seconds, clip.Loop || forceLoop);
            if (!IsLive && cacheSettings == Settings(clip) && cache.TryGetValue(index, out var frame))
            {
                front = frame;
                frontIndex = index;
            }
            front.AsSpan().CopyTo(destination);
            PresentedFrame = frontIndex;
        }
    }

    private long FrameAt(double seconds, bool repeat)
    {
        var index = (long)Math.Max(0, Math.Floor(seconds * sourceFps));
        if (sourceCount <= 0) return index;
        return repeat ? index % sourceCount : Math.Min(index, sourceCount - 1);
    }

    private static FrameSettings Settings(VideoClip c)
        => new(c.Rotation, c.FlipHorizontal, c.FlipVertical, c.Mapping, c.Gamma, c.Brightness);

    public int BufferedFrames { get; private set; }
    public long BufferMisses { get; private set; }

    private void Decode()
    {
        try
        {
            // The capture is opened once from the starting request. Later clips change settings
            // and looping but never the source.
            using var capture = captureFactory(request.Clip);
            var live = IsLive;
            Backend = capture.Backend;
            if (!capture.IsOpened) throw new IOException("A videóforrás nem nyitható meg: " + request.Clip.Name);
            using var source = new Mat();
            using var rotated = new Mat();
            using var scaled = new Mat();
            using var monitorRotated = new Mat();
            using var monitorScaled = new Mat();
            // Maps the same source Mat a second time at the preview size, then swaps buffers under
            // monitorGate so CopyMonitor never sees a half-written frame. An overflowing size
            // throws, which ends the worker with Error set.
            void PublishMonitor(VideoClip clip)
            {
                var r = Volatile.Read(ref monitorRequest);
                if (!live || r is null || Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000) - r.Tick >= 1500) return;
                var size = checked(r.Width * r.Height);
                if (monitorBack.Length != size) monitorBack = new PixelColor[size];
                MapFrame(source, monitorRotated, monitorScaled, clip, monitorBack, r.Width, r.Height);
                lock (monitorGate)
                {
                    (monitorFront, monitorBack) = (monitorBack, monitorFront);
                    monitorReady = true;
                }
            }
            var sourceFps = capture.Fps;
            if (double.IsNaN(sourceFps) || double.IsInfinity(sourceFps) || sourceFps <= 0) sourceFps = 30;
            var sourceCount = !double.IsInfinity(capture.FrameCount) && capture.FrameCount > 0 ? (long)capture.FrameCount : 0;
            long current = -1;
            // The window is the smaller of the frame limit and the memory budget at 4 bytes per
            // pixel, minus one, clamped to 1–120. For example, 64 MB at 128×64 gives 2048−1 =
            // 2047, so a BufferFrames of 60 wins.
            var bufferFrames = (int)Math.Clamp(Math.Min(performance.BufferFrames, performance.BufferMegabytes * 1024L * 1024L / ((long)width * height * 4L) - 1), 1, 120);
            lock (gate) { this.sourceFps = sourceFps; this.sourceCount = sourceCount; }
            var retained = new HashSet<long>();
            var missing = new List<long>(bufferFrames);
            var stale = new List<long>(bufferFrames);
            int failedReads = 0;
            // Remembers the index already counted, so one stall counts as a single miss.
            long missedIndex = -1;
            while (!cancellation.IsCancellationRequested)
            {
                var r = Volatile.Read(ref request);
                var clip = r.Clip;
                var settings = Settings(clip);
                lock (gate)
                {
                    if (cacheSettings != settings)
                    {
                        cache.Clear();
                        cacheSettings = settings;
                    }
                }
                // A paused live source keeps its last frame. It fills a preview only if none is
                // published yet, then polls every 15 ms.
                if (live && r.Paused)
                {
                    if (!source.Empty() && !MonitorReady) PublishMonitor(clip);
                    cancellation.Token.WaitHandle.WaitOne(15);
                    continue;
                }
                var index = (long)Math.Max(0, Math.Floor(r.Seconds * sourceFps));
                var repeat = clip.Loop || r.ForceLoop;
                if (!live && sourceCount > 0) index = repeat ? index % sourceCount : Math.Min(index, sourceCount - 1);
                var seekIndex = index;
                PixelColor[]? evicted = null;
                if (!live)
                {
                    retained.Clear(); missing.Clear(); stale.Clear();
                    // Builds the window by wrapping when looping and stopping at the end
                    // otherwise. For example, 100 frames at index 98 with a window of 4 gives 98,
                    // 99, 0, 1 when looping, or just 98, 99. The set drops repeats when the window
                    // exceeds the length.
                    for (int i = 0; i < bufferFrames; i++)
                    {
                        var q = index + i;
                        if (sourceCount > 0)
                        {
                            if (!repeat && q >= sourceCount) break;
                            q %= sourceCount;
                        }
                        if (retained.Add(q)) missing.Add(q);
                    }
                    // A value of -1 means every wanted frame is already cached.
                    seekIndex = -1;
                    lock (gate)
                    {
                        if (cache.TryGetValue(index, out var cached)) { front = cached; frontIndex = index; }
                        else if (missedIndex != index) { BufferMisses++; missedIndex = index; }
                        foreach (var key in cache.Keys) if (!retained.Contains(key)) stale.Add(key);
                        foreach (var key in stale)
                        {
                            var old = cache[key];
                            cache.Remove(key);
                            // One stale array that is not on display is kept and overwritten by
                            // the next decode.
                            if (old != front) evicted ??= old;
                        }
                        foreach (var q in missing)
                            if (!cache.ContainsKey(q)) { seekIndex = q; break; }
                        BufferedFrames = cache.Count;
                    }
                    if (seekIndex < 0) { cancellation.Token.WaitHandle.WaitOne(4); continue; }
                    // Short forward gaps of at most half a second of frames (and at least 2) are
                    // closed by reading and discarding frames; any other jump calls Seek. For
                    // example, with current at 10 and seekIndex at 14 it reads 11–13, and no Seek
                    // follows.
                    if (seekIndex > current + 1 && seekIndex - current <= Math.Max(2, sourceFps / 2))
                        for (; current + 1 < seekIndex && !cancellation.IsCancellationRequested; current++) if (!capture.Read(source)) break;
                    if (seekIndex != current + 1) capture.Seek(seekIndex);
                }
                // Failed reads are retried every 20 ms. After 30 in a row Error is set, and the
                // next good frame clears it.
                if (!capture.Read(source) || source.Empty())
                {
                    if (++failedReads >= 30) Error = "Nem érkezik dekódolható képkocka: " + clip.Name;
                    cancellation.Token.WaitHandle.WaitOne(20);
                    continue;
                }
                failedReads = 0; Error = null; current = seekIndex;
                CaptureWidth = source.Width; CaptureHeight = source.Height;
                // File frames get a fresh or recycled array because each one stays in the cache.
                // Live frames reuse back and then swap.
                var target = !live ? (evicted ?? new PixelColor[width * height]) : back;
                MapFrame(source, rotated, scaled, clip, target);
                if (live)
                {
                    lock (gate) (front, back) = (back, front);
                }
                else lock (gate)
                {
                    cache[seekIndex] = target;
                    BufferedFrames = cache.Count;
                    // Only the frame for the current time goes on display; read-ahead frames only
                    // fill the cache.
                    if (seekIndex == index) { front = target; frontIndex = seekIndex; }
                }
                PublishMonitor(clip);
                Interlocked.Increment(ref decodedFrameCount);
                if (live) cancellation.Token.WaitHandle.WaitOne(1);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex) { Error = ex.Message; }
    }

    /// <summary>
    /// Uses the preview size when one is given and the decoder size otherwise. Pixels the image
    /// does not cover stay black.
    /// </summary>
    private unsafe void MapFrame(Mat source, Mat rotated, Mat scaled, VideoClip clip, PixelColor[] target, int targetWidth = 0, int targetHeight = 0)
    {
        int tw = targetWidth > 0 ? targetWidth : width, th = targetHeight > 0 ? targetHeight : height;
        var src = source;
        // Rotations other than 90, 180 and 270 leave the source unchanged.
        switch (clip.Rotation) { case 90: Cv2.Rotate(source, rotated, RotateFlags.Rotate90Clockwise); break; case 180: Cv2.Rotate(source, rotated, RotateFlags.Rotate180); break; case 270: Cv2.Rotate(source, rotated, RotateFlags.Rotate90Counterclockwise); break; }
        if (clip.Rotation is 90 or 180 or 270) src = rotated;
        if (clip.FlipHorizontal || clip.FlipVertical) { Cv2.Flip(src, rotated, clip.FlipHorizontal && clip.FlipVertical ? FlipMode.XY : clip.FlipHorizontal ? FlipMode.Y : FlipMode.X); src = rotated; }
        // Fill covers the target and crops; Stretch ignores aspect; other mappings fit inside with
        // bars. For example, 1920×1080 into 128×64 gives 128×72 with 4 rows cropped top and bottom
        // under Fill, and 114×64 with 7 bar columns each side otherwise.
        var scale = clip.Mapping == VideoMapping.Fill ? Math.Max((double)tw / src.Width, (double)th / src.Height) : Math.Min((double)tw / src.Width, (double)th / src.Height);
        int scaledWidth = clip.Mapping == VideoMapping.Stretch ? tw : Math.Max(1, (int)Math.Round(src.Width * scale));
        int scaledHeight = clip.Mapping == VideoMapping.Stretch ? th : Math.Max(1, (int)Math.Round(src.Height * scale));
        // OpenCV resizes only images of up to 4 million scaled pixels. Larger ones are sampled
        // straight from src by the bilinear path below.
        bool prescale = (long)scaledWidth * scaledHeight <= 4_000_000;
        if (prescale) Cv2.Resize(src, scaled, new OpenCvSharp.Size(scaledWidth, scaledHeight), interpolation: scaledWidth < src.Width && scaledHeight < src.Height ? InterpolationFlags.Area : InterpolationFlags.Linear);
        double ratioX = (double)src.Width / scaledWidth, ratioY = (double)src.Height / scaledHeight;
        int left = (tw - scaledWidth) / 2, top = (th - scaledHeight) / 2;
        double gamma = Math.Clamp(clip.Gamma, .1, 5), brightness = Math.Clamp(clip.Brightness, 0, 1);
        // The table is rebuilt only when the clamped values change; the NaN starting values force
        // the first build. For example, gamma 2 and brightness 0.5 map input 64 to about 63.9
        // before ToByte.
        if (gamma != lutGamma || brightness != lutBrightness)
        {
            for (int i = 0; i < 256; i++) lut[i] = PixelColor.ToByte(Math.Pow(i / 255.0, 1 / gamma) * 255 * brightness);
            (lutGamma, lutBrightness) = (gamma, brightness);
        }
        // Clearing first leaves bars and cropped margins black.
        Array.Clear(target, 0, target.Length);
        var image = prescale ? scaled : src;
        var data = image.DataPointer;
        var stride = image.Step();
        var channels = image.Channels();
        for (int y = Math.Max(0, top); y < Math.Min(th, top + scaledHeight); y++)
            for (int x = Math.Max(0, left); x < Math.Min(tw, left + scaledWidth); x++)
            {
                if (prescale)
                {
                    var p = data + (y - top) * stride + (x - left) * channels;
                    // Bytes 2, 1 and 0 are passed in that order, reversing OpenCV's BGR layout.
                    // Single-channel images repeat their byte.
                    target[y * tw + x] = channels >= 3 ? new PixelColor(lut[p[2]], lut[p[1]], lut[*p], 0) : new PixelColor(lut[*p], lut[*p], lut[*p], 0);
                    continue;
                }
                // Maps the pixel centre back into src, clamped to its edges. For example, a ratio
                // of 15 at column 0 gives fx = 7.
                double fx = Math.Clamp((x - left + .5) * ratioX - .5, 0, src.Width - 1);
                double fy = Math.Clamp((y - top + .5) * ratioY - .5, 0, src.Height - 1);
                int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, src.Width - 1), y1 = Math.Min(y0 + 1, src.Height - 1);
                byte Sample(int c)
                {
                    double wx = fx - x0, wy = fy - y0;
                    double top = data[y0 * stride + x0 * channels + c] * (1 - wx) + data[y0 * stride + x1 * channels + c] * wx;
                    double bottom = data[y1 * stride + x0 * channels + c] * (1 - wx) + data[y1 * stride + x1 * channels + c] * wx;
                    return lut[(int)Math.Round(top * (1 - wy) + bottom * wy)];
                }
                target[y * tw + x] = channels >= 3 ? new(Sample(2), Sample(1), Sample(0), 0) : new(Sample(0), Sample(0), Sample(0), 0);
            }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first, then awaits so the worker releases its Mats and capture, and disposes the
        // token source last.
        cancellation.Cancel();
        await worker;
        cancellation.Dispose();
    }

    private sealed record Request(double Seconds, VideoClip Clip, bool Paused = false, bool ForceLoop = false);
    private sealed record MonitorRequest(int Width, int Height, long Tick);
    /// <summary>
    /// Only MapFrame uses this table, on the worker thread, for both frames and previews.
    /// </summary>
    private readonly byte[] lut = new byte[256];
    private double lutGamma = double.NaN, lutBrightness = double.NaN;
}
