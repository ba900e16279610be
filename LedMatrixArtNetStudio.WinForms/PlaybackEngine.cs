/*
 * Renders one LED frame per tick on a dedicated loop and sends it as Art-Net DMX. Each tick reads
 * the latest command and content snapshot and renders an effect, video, installation test or show
 * cue into the work buffer, plus a 512×256 surface texture when a spatial scene is enabled. It
 * then applies cue brightness, crossfades and fades, and builds the universes for a per-node frame
 * sender or a direct transport. Work and preview buffers are swapped under frameGate so readers
 * always copy a whole frame. A separate worker renders the current effect at monitor resolution,
 * and up to three video decoders are cached by least-recent use.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.Sockets;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using System.Diagnostics.CodeAnalysis;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class PlaybackEngine : IAsyncDisposable
{
    /// <summary>
    /// Render target for sources that go through the spatial projection, fixed at 512×256; it stays
    /// empty when the spatial scene is disabled.
    /// </summary>
    private readonly PixelColor[] spatialTexture = [];
    /// <summary>
    /// Surface-texture counterparts of work, oldFrame and preview. surfaceWork and surfacePreview
    /// swap every frame, and surfaceOld receives the outgoing cue during a crossfade. They stay
    /// empty without a spatial scene, so every loop over them does nothing.
    /// </summary>
    private PixelColor[] surfaceWork = [], surfaceOld = [], surfacePreview = [];
    /// <summary>
    /// Fixed at construction and used for mapping, network, output and performance settings; cue,
    /// effect and video content comes from frameContent instead.
    /// </summary>
    private readonly StudioProject project;
    /// <summary>
    /// Latest snapshot from UpdateContent. The loop copies it into frameContent once at the start
    /// of each frame, so one frame never mixes two snapshots.
    /// </summary>
    private StudioProject playbackContent;
    private StudioProject frameContent;
    private readonly Func<VideoClip, IVideoFrameCapture?>? captureFactory;
    private readonly UdpClient? sharedSocket;
    private readonly StudioLog log;
    private readonly GpuEffectRenderer? gpu;
    /// <summary>
    /// Cleared at the start of every frame and set when the GPU renderer produced the effect, only
    /// to report CPU or GPU in the status line.
    /// </summary>
    private bool usedGpu;
    private readonly bool previewOnly;
    private readonly Task loop;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Has a maximum count of 1 and is released by SetCommand, so a new command cuts short the
    /// loop's wait between frames.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Guards preview, previewRaw and surfacePreview against being read while the loop swaps or
    /// fills them.
    /// </summary>
    private readonly object frameGate = new();
    private PlaybackStatus status = new(0, 0, "", "", 0, 0, 0, 0, string.Empty, -1, -1, string.Empty);
    private readonly Dictionary<string, LedMatrixArtNetStudio.Effects.IEffect> effects = new();
    private readonly EffectOverlayRenderer overlays = new();
    /// <summary>
    /// Decoder cache keyed by clip id. videoUse holds the renderSerial of each decoder's last use,
    /// and retiredVideos holds pending disposals that are awaited at shutdown.
    /// </summary>
    private readonly Dictionary<Guid, VideoDecoder> videos = new();
    private readonly Dictionary<Guid, long> videoUse = new();
    private readonly List<Task> retiredVideos = [];
    /// <summary>
    /// Copied from the command each frame; decoders receive its negation as their paused flag.
    /// </summary>
    private bool framePlaying = true;
    private PixelColor[] preview;
    private PixelColor[] work;
    private PixelColor[] oldFrame;
    private PlaybackCommand command;
    /// <summary>
    /// Per LED pixel, the index of the strip covering it and its 0..1 position along that strip.
    /// Strip effects receive these through EffectContext when rendering without the spatial
    /// projection.
    /// </summary>
    private readonly int[] stripIndices;
    private readonly double[] stripPositions;
    /// <summary>
    /// Monotonic counter bumped whenever a decoder is used or preloaded. It serves as the clock for
    /// least-recently-used eviction and for telling which decoders were used in the current frame.
    /// </summary>
    private long renderSerial;
    /// <summary>
    /// Incremented once per published frame; FrameVersion and RenderFrameId read it atomically.
    /// </summary>
    private long frameVersion;
    /// <summary>
    /// Describes how to build the monitor image from a live camera decoder. The camera image is
    /// scaled by Brightness. During a crossfade it is blended with Blend against either Background,
    /// which is an LED-resolution frame, or OtherCamera when that camera's monitor image is
    /// available.
    /// </summary>
    private sealed record CameraMonitorFrame(
        VideoDecoder Decoder,
        double Brightness,
        PixelColor[]? Background = null,
        double Blend = 1,
        CameraMonitorFrame? OtherCamera = null);
    /// <summary>
    /// frameCamera is rebuilt while a frame renders; it is published to monitorCamera only after
    /// rendering, so CopyCameraMonitor never sees a half-built value.
    /// </summary>
    private CameraMonitorFrame? frameCamera, monitorCamera;
    private readonly object cameraMixGate = new();
    private PixelColor[] cameraOther = [];
    /// <summary>
    /// Copy of the work frame taken before unmapped pixels are masked, refreshed only while an
    /// output view keeps calling RequestOutput.
    /// </summary>
    private PixelColor[] previewRaw;
    private readonly OutputScaleMode outScaleMode;
    private readonly bool outSmooth, correctAspect;
    /// <summary>
    /// Millisecond timestamp of the last RequestOutput. Hi-res rendering, previewRaw copies and camera monitor
    /// requests run only within 1500 ms of it.
    /// </summary>
    private long outputRequestedMs;
    /// <summary>
    /// Monitor render size, clamped to 64..3840 by 64..2160 in the constructor.
    /// </summary>
    private readonly int cw, ch;
    private sealed record HiResRequest(EffectPreset Preset, double Seconds, double Brightness);
    /// <summary>
    /// Latest request for the worker, replaced whole under hiResGate; the worker only reads
    /// snapshots of it.
    /// </summary>
    private HiResRequest? hiRequest;
    private Task? hiWorker;
    /// <summary>
    /// Auto-reset, so several Set calls between two worker waits collapse into one render of the
    /// newest request.
    /// </summary>
    private readonly AutoResetEvent hiWake = new(false);
    private PixelColor[] effectHiRes = [];
    private readonly object hiResGate = new();
    /// <summary>
    /// Not a counter: 1 while effectHiRes holds a frame for the current preset and 0 otherwise,
    /// which HasHiResOutput checks.
    /// </summary>
    private long hiResReady;
    /// <summary>
    /// Reference cache for AspectCorrectedHi. When the same parameters object arrives again, the
    /// corrected copy is reused instead of being rebuilt.
    /// </summary>
    private ShapeParameters? hiShapeKey;
    private ShapeParameters? hiShapeVal;
    private readonly ConcurrentDictionary<Guid, ControllerStatistics> statistics = new();
    private ArtNetTransport? transport;
    private ArtNetFrameSender? nodeSender;
    private readonly SenderRedundancy? redundancy;
    /// <summary>
    /// Sized for a full ArtDmx packet carrying 512 channels and reused for every universe, so no
    /// buffer is allocated per frame.
    /// </summary>
    private readonly byte[] packetScratch = new byte[530];
    public FrameMapping Mapping { get; }
    public SpatialFrameProjection? Spatial { get; }
    /// <summary>
    /// Copies the current LED preview and the 512×256 surface texture as one consistent pair.
    /// Without a spatial projection, the surface is sampled from the LED preview instead. leds must
    /// be at least as long as the preview, or CopyTo throws.
    /// </summary>
    public void CopySpatialFrame(Span<PixelColor> leds, Span<PixelColor> texture)
    {
        if (texture.Length != SpatialFrameProjection.Width * SpatialFrameProjection.Height) throw new ArgumentException("Hibás felületi textúraméret.");
        lock (frameGate)
        {
            preview.AsSpan().CopyTo(leds);
            if (Spatial is not null) surfacePreview.AsSpan().CopyTo(texture);
            else ResampleSurface(preview, texture);
        }
    }

    /// <summary>
    /// Nearest-neighbour scale from the LED grid to 512×256 using integer division. For a 64×32
    /// grid, target x 100 reads column 100*64/512 = 12, and target y 128 reads row 128*32/256 = 16.
    /// </summary>
    void ResampleSurface(ReadOnlySpan<PixelColor> source, Span<PixelColor> target)
    {
        for (var y = 0; y < SpatialFrameProjection.Height; y++)
            for (var x = 0; x < SpatialFrameProjection.Width; x++)
                target[y * SpatialFrameProjection.Width + x] = source[(y * Mapping.Height / SpatialFrameProjection.Height) * Mapping.Width + x * Mapping.Width / SpatialFrameProjection.Width];
    }

    /// <summary>
    /// Applies a cue's brightness or fade factor to the surface texture so it matches the LED
    /// frame; it does nothing when the spatial scene is off.
    /// </summary>
    void ScaleSurface(double factor)
    {
        for (var i = 0; i < surfaceWork.Length; i++) surfaceWork[i] = surfaceWork[i].Scale(factor);
    }
    public long FrameVersion => Interlocked.Read(ref frameVersion);
    public ulong RenderFrameId => (ulong)FrameVersion;
    /// <summary>
    /// Art-Net frame sender drops are reported as 0 while no node sender exists.
    /// </summary>
    public string NetworkDiagnostics => $"Frame: {RenderFrameId}; kihagyott hálózati frame: {nodeSender?.DroppedFrames ?? 0}; küldő: {redundancy?.Status ?? "önálló"}";
    public bool HasCameraMonitor => Volatile.Read(ref monitorCamera)?.Decoder.MonitorReady == true;
    /// <summary>
    /// Reads the published camera record once, so a frame swap during the copy cannot mix two
    /// records. Returns false when there is no camera or its decoder has no monitor image yet.
    /// Otherwise it scales by Brightness and, during a crossfade, mixes in the background. target
    /// is expected to be cw×ch.
    /// </summary>
    public bool CopyCameraMonitor(Span<PixelColor> target)
    {
        var source = Volatile.Read(ref monitorCamera);
        if (source is null || !source.Decoder.CopyMonitor(target)) return false;
        if (source.Brightness != 1) for (var i = 0; i < target.Length; i++) target[i] = target[i].Scale(source.Brightness);
        if (source.Background is not null)
        {
            // cameraOther is one shared scratch buffer, so concurrent callers are serialised here.
            lock (cameraMixGate)
            {
                var secondReady = false;
                if (source.OtherCamera is not null)
                {
                    // Reallocated only when the caller's size changes, so repeated calls at the
                    // same size reuse it.
                    if (cameraOther.Length != target.Length) cameraOther = new PixelColor[target.Length];
                    secondReady = source.OtherCamera.Decoder.CopyMonitor(cameraOther);
                }
                for (var y = 0; y < ch; y++)
                    for (var x = 0; x < cw; x++)
                    {
                        var i = y * cw + x;
                        // Prefers the second camera's image, scaled by its own brightness, and
                        // otherwise samples the LED-resolution background by nearest neighbour.
                        // With cw 1920 and a 64-wide grid, x 960 reads column 960*64/1920 = 32.
                        var background = secondReady
                            ? cameraOther[i].Scale(source.OtherCamera!.Brightness)
                            : source.Background[y * Mapping.Height / ch * Mapping.Width + x * Mapping.Width / cw];
                        // The crossfade code builds Blend as the weight of this camera against the
                        // background. Blend 1 therefore shows only the camera, which is the value
                        // used outside crossfades.
                        target[i] = PixelColor.Lerp(background, target[i], source.Blend);
                    }
            }
        }
        return true;
    }

    public OutputScaleMode OutputScaleMode => outScaleMode;
    public bool OutputSmooth => outSmooth;
    public int HiResWidth => cw;
    public int HiResHeight => ch;
    /// <summary>
    /// True only while a hi-res frame for the current preset exists and an output view has asked
    /// for output within the last 1500 ms.
    /// </summary>
    public bool HasHiResOutput => Volatile.Read(ref hiResReady) != 0 &&
        Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000) - Volatile.Read(ref outputRequestedMs) < 1500;
    /// <summary>
    /// Must be called repeatedly by a visible output view; each call keeps monitor-resolution work
    /// alive for another 1500 ms.
    /// </summary>
    public void RequestOutput() => Volatile.Write(ref outputRequestedMs, Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000));
    /// <summary>
    /// Clears the target rather than copying a partial frame when the sizes differ.
    /// </summary>
    public void CopyPreviewRaw(Span<PixelColor> target)
    {
        lock (frameGate)
            if (previewRaw.Length == target.Length)
                previewRaw.AsSpan().CopyTo(target);
            else target.Clear();
    }
    /// <summary>
    /// Returns a black frame when the caller's size differs from the cw×ch buffer, for example
    /// before the first hi-res frame.
    /// </summary>
    public void CopyHiRes(Span<PixelColor> target)
    {
        lock (hiResGate)
            if (effectHiRes.Length == target.Length)
                effectHiRes.AsSpan().CopyTo(target);
            else target.Clear();
    }
    public PlaybackStatus Status => Volatile.Read(ref status);

    /// <summary>
    /// Builds the mapping, frame buffers, optional spatial projection and GPU renderer, the strip
    /// lookup tables and one instance per library effect. The playback loop starts last, so every
    /// field it reads is already set.
    /// </summary>
    public PlaybackEngine(StudioProject project, StudioLog log, UdpClient? sharedSocket = null,
        bool previewOnly = false, Func<VideoClip, IVideoFrameCapture?>? captureFactory = null)
    {
        this.captureFactory = captureFactory;
        this.previewOnly = previewOnly;
        this.sharedSocket = sharedSocket;
        this.project = project;
        playbackContent = project;
        frameContent = project;
        this.log = log;
        Mapping = new FrameMapping(project);
        preview = new PixelColor[Mapping.Width * Mapping.Height];
        work = new PixelColor[Mapping.Width * Mapping.Height];
        oldFrame = new PixelColor[preview.Length];
        previewRaw = new PixelColor[preview.Length];
        if (project.SpatialScene.Enabled)
        {
            Spatial = new SpatialFrameProjection(project, Mapping);
            spatialTexture = new PixelColor[SpatialFrameProjection.Width * SpatialFrameProjection.Height];
            surfaceWork = new PixelColor[spatialTexture.Length];
            surfaceOld = new PixelColor[spatialTexture.Length];
            surfacePreview = new PixelColor[spatialTexture.Length];
        }
        // The GPU path is set up only when the LED frame reaches the configured pixel threshold;
        // smaller grids always render on the CPU.
        if (project.Performance.GpuEffects && preview.Length >= project.Performance.GpuMinimumPixels)
            gpu = new GpuEffectRenderer();
        stripIndices = new int[preview.Length];
        stripPositions = new double[preview.Length];
        // For every strip that has a layout, records which strip covers each grid pixel and how
        // far along it is. In a 10-pixel strip, pixel 9 gets 9/9 = 1; a 1-pixel strip divides by
        // Max(1, 0) = 1, so its pixel gets 0. Off-grid positions are skipped, where strips overlap
        // the later strip wins, and uncovered pixels keep index 0 at position 0.
        for (var si = 0; si < project.Strips.Count; si++)
        {
            var strip = project.Strips[si];
            var layout = project.Layout.Find(l => l.StripId == strip.Id);
            if (layout is null) continue;
            for (var i = 0; i < strip.PixelCount; i++)
            {
                var (x, y) = layout.Position(i, strip.PixelCount);
                var offset = y * Mapping.Width + x;
                if (offset < 0 || offset >= stripIndices.Length) continue;
                stripIndices[offset] = si;
                stripPositions[offset] = (double)i / Math.Max(1, strip.PixelCount - 1);
            }
        }
        // Starts in effect mode on the project's first effect, or on a default preset when the
        // project has none, with output off until the first SetCommand.
        command = new PlaybackCommand(PlaybackMode.Effect,
            project.Effects.FirstOrDefault() ?? new EffectPreset(), null,
            new TestSettings(), 0, true, false, false, false, 0, 0);
        // Each effect name gets its own instance, so per-effect render state never passes from one
        // effect type to another.
        foreach (var name in EffectLibrary.Names.Keys.ToArray()) effects[name] = EffectLibrary.Create(name);
        var display = project.OutputSettings.Display;
        outScaleMode = display.ScaleMode; outSmooth = display.Smooth; correctAspect = display.CorrectAspect;
        cw = Math.Clamp(display.RenderWidth, 64, 3840);
        ch = Math.Clamp(display.RenderHeight, 64, 2160);
        // A redundancy coordinator exists only for real output: not preview-only, not a dry run,
        // and not the Off role.
        if (!previewOnly && !project.OutputSettings.DryRun &&
            project.OutputSettings.Redundancy.Role != SenderRole.Off)
            redundancy = new SenderRedundancy(project.NetworkSettings.LocalIp, project.OutputSettings.Redundancy);
        loop = PlaybackThread.Start(RunAsync);
    }

    /// <summary>
    /// Publishes the command for the next frame and wakes the loop early. Two callers can both see
    /// CurrentCount 0, so the second Release can exceed the maximum of 1, and that exception is
    /// swallowed.
    /// </summary>
    public void SetCommand(PlaybackCommand next)
    {
        Volatile.Write(ref command, next);
        if (wake.CurrentCount == 0)
            try { wake.Release(); }
            catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// The snapshot takes effect at the start of the next frame, never in the middle of one.
    /// </summary>
    public void UpdateContent(StudioProject snapshot)
    {
        Volatile.Write(ref playbackContent, snapshot);
    }

    /// <summary>
    /// target must be at least the LED frame length, or CopyTo throws.
    /// </summary>
    public void CopyPreview(Span<PixelColor> target)
    {
        lock (frameGate) preview.AsSpan().CopyTo(target);
    }

    public IReadOnlyDictionary<Guid, ControllerStatistics> Statistics => statistics;

    /// <summary>
    /// Renders one effect or video at the given source time into destination. Sources that use the
    /// spatial scene render into the 512×256 texture first and are then projected onto the LEDs.
    /// The texture goes to surfaceOld when destination is oldFrame and to surfaceWork otherwise, so
    /// crossfades can blend both surfaces. It also resets frameCamera and sets it again only for a
    /// live camera.
    /// </summary>
    private void RenderSource(CueType type, Guid id, double seconds,
        Span<PixelColor> destination, EffectPreset? liveEffect = null,
        VideoClip? liveVideo = null, bool forceLoop = false)
    {
        // Videos always use the spatial projection when it exists; effects use it unless they are
        // strip effects, which need the per-strip tables on the LED grid.
        var usesSpatial = Spatial is not null && (type == CueType.Video ||
            !IsStripEffect((liveEffect ?? frameContent.Effects.Find(e => e.Id == id))?.EffectType));
        var sourceDestination = destination;
        var renderWidth = usesSpatial ? SpatialFrameProjection.Width : Mapping.Width;
        var renderHeight = usesSpatial ? SpatialFrameProjection.Height : Mapping.Height;
        if (usesSpatial) destination = spatialTexture;
        // Cleared so that afterwards frameCamera reflects only the source just rendered; the
        // crossfade code reads it between two calls to tell the two cues' cameras apart.
        frameCamera = null;
        destination.Clear();
        if (type == CueType.Effect)
        {
            var preset = liveEffect ?? frameContent.Effects.Find(e => e.Id == id);
            if (preset is not null && effects.TryGetValue(preset.EffectType, out var effect))
            {
                // Uses the GPU when it accepts the preset. The CPU path receives the strip tables
                // only on the LED grid, because they have no meaning on the 512×256 texture.
                if (gpu?.TryRender(preset, seconds, destination, renderWidth, renderHeight) == true) usedGpu = true;
                else effect.Render(TimeSpan.FromSeconds(seconds), destination,
                    new EffectContext(renderWidth, renderHeight, preset.Parameters, usesSpatial ? null : stripIndices,
                        usesSpatial ? null : stripPositions));
                overlays.Render(destination, renderWidth, renderHeight, seconds, preset.Parameters);
            }
        }
        else
        {
            var clip = liveVideo ?? frameContent.Videos.Find(v => v.Id == id);
            if (clip is null) return;
            // A decoder whose source key no longer matches the clip is retired, so a changed
            // source is reopened on the new key below.
            if (videos.TryGetValue(clip.Id, out var existingDecoder) && existingDecoder.SourcePath != clip.SourceKey)
            {
                retiredVideos.Add(existingDecoder.DisposeAsync().AsTask());
                videos.Remove(clip.Id);
                videoUse.Remove(clip.Id);
            }
            if (!videos.TryGetValue(clip.Id, out var decoder))
            {
                // At three cached decoders, the one with the lowest use serial is evicted. On an
                // empty sequence FirstOrDefault yields a default pair whose key is Guid.Empty,
                // which the check below skips.
                if (videos.Count >= 3)
                {
                    var oldest = videoUse.Where(v => v.Value <= renderSerial).OrderBy(v => v.Value).FirstOrDefault().Key;
                    if (oldest != Guid.Empty)
                    {
                        retiredVideos.Add(videos[oldest].DisposeAsync().AsTask());
                        videos.Remove(oldest); videoUse.Remove(oldest);
                    }
                    // Only successful disposals are pruned; faulted or pending tasks stay in the
                    // list until shutdown awaits them.
                    retiredVideos.RemoveAll(task => task.Status == TaskStatus.RanToCompletion);
                }
                // The decoder's output size matches the render target: 512×256 for spatial
                // rendering, the LED grid otherwise.
                decoder = new VideoDecoder(clip, usesSpatial ? SpatialFrameProjection.Width : Mapping.Width,
                    usesSpatial ? SpatialFrameProjection.Height : Mapping.Height, captureFactory, project.Performance);
                videos.Add(clip.Id, decoder);
                log.Write("Info", $"Videó betöltése: {clip.Path}");
            }
            // Marks this decoder as used in the current frame, which protects it from the
            // end-of-frame retirement and from preload eviction.
            videoUse[clip.Id] = ++renderSerial;
            // A live decoder is asked for a cw×ch monitor image only while an output view is
            // requesting output and the engine is not preview-only.
            if (decoder.IsLive && !previewOnly &&
                Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000) - Volatile.Read(ref outputRequestedMs) < 1500)
            {
                decoder.RequestMonitor(cw, ch);
                frameCamera = new CameraMonitorFrame(decoder, 1, null, 1);
            }
            decoder.Read(seconds, clip, destination, !framePlaying, forceLoop);
        }
        // Projects the texture onto the LEDs and keeps it as the surface image. A grid-rendered
        // source is resampled into the surface instead, so the surface view still shows it.
        if (usesSpatial) Spatial!.Apply(destination, sourceDestination);
        if (usesSpatial) destination.CopyTo((sourceDestination.Overlaps(oldFrame) ? surfaceOld : surfaceWork).AsSpan());
        else if (Spatial is not null) ResampleSurface(destination, (sourceDestination.Overlaps(oldFrame) ? surfaceOld : surfaceWork).AsSpan());
    }

    private static bool IsStripEffect(string? name) => name is "Equalizer" or "RandomChase" or "RandomSnake" or "NokiaSnake" or "Scanner";

    /// <summary>
    /// Hands the current effect to the monitor worker. When the worker is not wanted, the request
    /// and the ready flag are cleared. A different preset instance also clears the flag, so a stale
    /// hi-res frame is never reported ready. The worker is started once, lazily, from the loop
    /// thread and woken on every call.
    /// </summary>
    private void RenderHiResOutput(EffectPreset? preset, double seconds, double brightness)
    {
        if (previewOnly || !project.Performance.GpuEffects || preset is null)
        {
            lock (hiResGate)
            {
                Volatile.Write(ref hiRequest, null);
                Volatile.Write(ref hiResReady, 0);
            }
            return;
        }
        lock (hiResGate)
        {
            if (hiRequest?.Preset != preset) Volatile.Write(ref hiResReady, 0);
            Volatile.Write(ref hiRequest, new HiResRequest(preset, seconds, brightness));
        }
        hiWorker ??= Task.Factory.StartNew(RenderMonitor, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        hiWake.Set();
    }

    /// <summary>
    /// Long-running monitor worker with its own GPU renderer, overlay renderer and effect
    /// instances, so it shares nothing with the loop except the request and result fields under
    /// hiResGate. Waiting with a 50 ms timeout lets it notice cancellation without being signalled.
    /// </summary>
    private void RenderMonitor()
    {
        GpuEffectRenderer? localGpu = null;
        var target = new PixelColor[cw * ch];
        using var localOverlays = new EffectOverlayRenderer();
        var localEffects = new Dictionary<string, IEffect>();
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                if (!hiWake.WaitOne(50)) continue;
                var snapshot = Volatile.Read(ref hiRequest);
                if (snapshot is null || cancellation.IsCancellationRequested) continue;
                localGpu ??= new GpuEffectRenderer();
                // Creating the GPU renderer can take time on the first pass, so the request is
                // read again to render the newest one.
                snapshot = Volatile.Read(ref hiRequest);
                if (snapshot is null || cancellation.IsCancellationRequested) continue;
                var preset = snapshot.Preset;
                // When aspect correction is on, shape effects render with a copy whose aspect is
                // adjusted to the monitor size, leaving the shared preset untouched.
                var renderPreset = correctAspect && preset.Parameters is ShapeParameters shaped
                    ? new EffectPreset { EffectType = preset.EffectType, Parameters = AspectCorrectedHi(shaped) }
                    : preset;
                var rendered = localGpu.TryRender(renderPreset, snapshot.Seconds, target, cw, ch);
                // Only these effects have a CPU fallback at monitor size; for any other effect a
                // failed GPU render leaves rendered false and the ready flag drops to 0.
                if (!rendered && preset.EffectType is "Honeycomb" or "PolygonGrid" or "Lava" or "Text" or "Png")
                {
                    if (!localEffects.TryGetValue(preset.EffectType, out var effect))
                        localEffects[preset.EffectType] = effect = EffectLibrary.Create(preset.EffectType);
                    effect.Render(TimeSpan.FromSeconds(snapshot.Seconds), target,
                        new EffectContext(cw, ch, renderPreset.Parameters));
                    rendered = true;
                }
                if (rendered) localOverlays.Render(target, cw, ch, snapshot.Seconds, preset.Parameters);
                if (rendered && snapshot.Brightness != 1)
                    for (var i = 0; i < target.Length; i++) target[i] = target[i].Scale(snapshot.Brightness);
                // Ellenőrzés és csere egy zárban: a fő render közben ne keletkezhessen frame/keret-keveredés.
                lock (hiResGate)
                {
                    // Leaving here releases the lock and discards a frame rendered for a preset
                    // that was replaced meanwhile.
                    if (Volatile.Read(ref hiRequest)?.Preset != preset) continue;
                    if (rendered)
                    {
                        // The swap hands the finished buffer to readers and reuses the old one as
                        // the next target, so no frame is copied; the first allocation exists only
                        // to be swapped out.
                        if (effectHiRes.Length != target.Length) effectHiRes = new PixelColor[target.Length];
                        (effectHiRes, target) = (target, effectHiRes);
                        Volatile.Write(ref hiResReady, 1);
                    }
                    else Volatile.Write(ref hiResReady, 0);
                }
            }
        }
        catch (Exception ex)
        {
            // After any exception the worker exits, the ready flag drops to 0 and the message is
            // logged; the finally block still disposes the local GPU renderer.
            Volatile.Write(ref hiResReady, 0);
            log.Write("Error", "Output monitor GPU: " + ex.Message);
        }
        finally { localGpu?.Dispose(); }
    }

    /// <summary>
    /// Deep-copies the parameters by a JSON round trip through the base type and scales the aspect
    /// by ch/cw; at 1920×1080 an aspect of 1 becomes 0.5625. The copy is cached by source
    /// reference, and only the worker thread calls this, so the cache fields are never shared.
    /// </summary>
    ShapeParameters AspectCorrectedHi(ShapeParameters source)
    {
        if (!ReferenceEquals(hiShapeKey, source))
        {
            hiShapeKey = source;
            var json = System.Text.Json.JsonSerializer.Serialize<EffectParameters>(source, ProjectStorage.Options);
            hiShapeVal = (ShapeParameters)System.Text.Json.JsonSerializer.Deserialize<EffectParameters>(json, ProjectStorage.Options)!;
            hiShapeVal.Aspect = source.Aspect * ((double)ch / cw);
        }
        return hiShapeVal!;
    }

    private async Task RunAsync()
    {
        try
        {
            var clock = Stopwatch.StartNew();
            // last and frameTime measure real time between frames; sourceClock is the playback
            // position; fpsWindow and frameStarted drive the fps count and frame pacing.
            double last = clock.Elapsed.TotalSeconds, sourceClock = 0, fpsWindow = last, frameStarted = last;
            int renderFrames = 0;
            long packets = 0, universePackets = 0;
            // Starts at -1, so the first command's seek version differs and sourceClock is set
            // from its SeekSeconds.
            long seekVersion = -1;
            PlaybackMode? lastMode = null;
            TestSettings? testSettings = null;
            InstallationTest? installationTest = null;
            // jumpTargetCue is the sequence index landed on by a direct jump, whose crossfade and
            // fade-in are skipped; loggedCue is the last cue logged as a change.
            int jumpTargetCue = -1, loggedCue = -1;
            string? senderError = null;
            while (!cancellation.IsCancellationRequested)
            {
                var frameNow = clock.Elapsed.TotalSeconds;
                var frameTime = frameNow - last;
                last = frameNow;
                // Clears the surface buffers every frame, so a source that draws nothing leaves
                // black behind; with no spatial scene they are empty and nothing happens.
                Array.Clear(surfaceWork, 0, surfaceWork.Length); Array.Clear(surfaceOld, 0, surfaceOld.Length);
                frameCamera = null;
                usedGpu = false;
                frameContent = Volatile.Read(ref playbackContent);
                var c = Volatile.Read(ref command);
                framePlaying = c.Playing;
                // Only direct-jump seeks suppress the landing cue's transition; ordinary seeks
                // keep crossfades.
                var seekChanged = c.SeekVersion != seekVersion && c.DirectJump;
                // A mode change restarts the source clock, but a seek arriving in the same frame
                // is applied next and wins.
                if (lastMode != c.Mode)
                {
                    sourceClock = 0;
                    lastMode = c.Mode;
                    loggedCue = -1;
                }
                // A new seek sets the clock and does not advance it that frame. Otherwise the
                // clock advances only while playing, not stopped and not blacked out; at 25 fps it
                // gains about 0.04 s per frame.
                if (c.SeekVersion != seekVersion)
                {
                    sourceClock = Math.Max(0, c.SeekSeconds);
                    seekVersion = c.SeekVersion;
                }
                else if (c.Playing && !c.Stopped && !c.Blackout) sourceClock += frameTime;
                var sourceName = string.Empty;
                var nextName = string.Empty;
                var nextCueIn = 0.0;
                var displayCue = -1;
                // Decoders used during this frame get serials above this value, which is how the
                // eviction and retirement below recognise them as in use.
                var previousVideoSerial = renderSerial;
                EffectPreset? effectForGpu = null;
                var effectGpuTime = sourceClock;
                var effectGpuBrightness = 1.0;
                if (c.Stopped || c.Blackout) Array.Clear(work, 0, work.Length);
                else
                    switch (c.Mode)
                    {
                        case PlaybackMode.Effect:
                            RenderSource(CueType.Effect, c.Effect.Id, sourceClock, work, c.Effect);
                            effectForGpu = c.Effect;
                            effectGpuTime = sourceClock;
                            break;
                        case PlaybackMode.Video:
                            if (c.Video is not null) RenderSource(CueType.Video, c.Video.Id, sourceClock, work, liveVideo: c.Video);
                            else Array.Clear(work, 0, work.Length);
                            break;
                        case PlaybackMode.Test:
                            // The installation test is rebuilt only when a different settings
                            // instance arrives, so it keeps its state while the settings stay the
                            // same.
                            if (!ReferenceEquals(testSettings, c.Test))
                            {
                                installationTest = new InstallationTest(Mapping, project, c.Test);
                                testSettings = c.Test;
                            }
                            installationTest!.Render(sourceClock, work);
                            if (Spatial is not null) ResampleSurface(work, surfaceWork);
                            break;
                        case PlaybackMode.Show:
                            // An out-of-range show index gives null, and the frame stays black.
                            var show = frameContent.Shows.ElementAtOrDefault(c.ShowIndex);
                            if (show is null) { Array.Clear(work, 0, work.Length); break; }
                            // A held sequence loops one cue indefinitely: effects wrap at the cue
                            // duration, and videos get the raw clock with forced looping.
                            // nextCueIn becomes the time until the source restarts.
                            if (c.HeldSequence >= 0)
                            {
                                if (c.HeldSequence >= show.CueIndices.Count) { Array.Clear(work, 0, work.Length); break; }
                                var held = frameContent.Cues[show.CueIndices[c.HeldSequence]];
                                sourceName = held.Name;
                                displayCue = c.HeldSequence;
                                nextName = $"Ismétlés: {held.Name}";
                                var heldTime = held.Type == CueType.Video ? sourceClock : sourceClock % held.Duration;
                                var sourceDuration = held.Type == CueType.Video
                                    ? frameContent.Videos.Find(v => v.Id == held.SourceId)?.SourceDuration ?? held.Duration
                                    : held.Duration;
                                // A video's length is divided by the speed so the countdown is in
                                // real time. A 10 s video at speed 2 lasts 5 s, so at clock 7 the
                                // countdown is 5 - 7 % 5 = 3. An effect wraps at its duration.
                                sourceDuration = Math.Max(0.001, held.Type == CueType.Video ? sourceDuration / held.SpeedMultiplier : sourceDuration);
                                nextCueIn = sourceDuration - sourceClock % sourceDuration;
                                RenderSource(held.Type, held.SourceId, heldTime * held.SpeedMultiplier, work, forceLoop: true);
                                ScaleSurface(held.Brightness);
                                for (var i = 0; i < work.Length; i++) work[i] = work[i].Scale(held.Brightness);
                                // The monitor image comes straight from the decoder, not from
                                // work, so the cue brightness is carried on the camera record as
                                // well.
                                if (frameCamera is not null) frameCamera = frameCamera with { Brightness = held.Brightness };
                                if (held.Type == CueType.Effect)
                                {
                                    effectForGpu = frameContent.Effects.Find(e => e.Id == held.SourceId);
                                    effectGpuTime = heldTime * held.SpeedMultiplier;
                                    effectGpuBrightness = held.Brightness;
                                }
                                break;
                            }
                            // Locate gives the cue under the show clock, its sequence index, its
                            // local time and the time remaining; a finished or empty position
                            // leaves the frame black.
                            var position = ShowTimeline.Locate(show, frameContent.Cues, sourceClock);
                            nextCueIn = position.Remaining;
                            if (position.CueIndex < 0 || position.Finished) { Array.Clear(work, 0, work.Length); break; }
                            var cue = frameContent.Cues[position.CueIndex];
                            sourceName = cue.Name;
                            displayCue = position.SequenceIndex;
                            // A direct jump records the cue it landed on; once playback reaches a
                            // different cue, the mark is cleared and transitions apply again.
                            if (seekChanged) jumpTargetCue = displayCue; else if (jumpTargetCue != displayCue) jumpTargetCue = -1;
                            if (position.SequenceIndex + 1 < show.CueIndices.Count)
                                nextName = frameContent.Cues[show.CueIndices[position.SequenceIndex + 1]].Name;
                            else if (show.LoopShow)
                                nextName = frameContent.Cues[show.CueIndices[0]].Name;
                            // Logs each cue change once, not every frame.
                            if (loggedCue != position.SequenceIndex)
                            {
                                loggedCue = position.SequenceIndex;
                                log.Write("Info", $"Cue váltás: {sourceName}");
                            }
                            // Local time wraps at the cue duration and is then scaled by the
                            // speed; local time 7 with duration 5 and speed 2 renders source time
                            // 4.
                            RenderSource(cue.Type, cue.SourceId, position.LocalTime % cue.Duration * cue.SpeedMultiplier,
                                work);
                            ScaleSurface(cue.Brightness);
                            for (var i = 0; i < work.Length; i++) work[i] = work[i].Scale(cue.Brightness);
                            if (frameCamera is not null) frameCamera = frameCamera with { Brightness = cue.Brightness };
                            if (cue.Type == CueType.Effect)
                            {
                                effectForGpu = frameContent.Effects.Find(e => e.Id == cue.SourceId);
                                effectGpuTime = position.LocalTime % cue.Duration * cue.SpeedMultiplier;
                                effectGpuBrightness = cue.Brightness;
                            }
                            // In a looping show after its first pass, the first cue's predecessor
                            // is the last cue, so the loop point also crossfades.
                            var previousIndex = position.SequenceIndex - 1;
                            if (previousIndex < 0 && show.LoopShow && sourceClock >= show.TotalDuration(frameContent.Cues))
                                previousIndex = show.CueIndices.Count - 1;
                            // Crossfades from the previous cue unless this cue was reached by a
                            // direct jump.
                            if (previousIndex >= 0 && jumpTargetCue != displayCue)
                            {
                                var old = frameContent.Cues[show.CueIndices[previousIndex]];
                                var transition = ShowTimeline.TransitionDuration(old, cue);
                                if (transition > 0 && position.LocalTime < transition)
                                {
                                    // incomingCamera holds the incoming cue's camera, captured before
                                    // the outgoing cue is rendered; outgoingCamera is the outgoing
                                    // cue's camera, taken after RenderSource resets and sets
                                    // frameCamera again.
                                    var incomingCamera = frameCamera;
                                    // The outgoing cue continues past its own end. With duration
                                    // 5, speed 1 and local time 0.5, it renders at source time
                                    // 5.5.
                                    RenderSource(old.Type, old.SourceId, old.Duration * old.SpeedMultiplier + position.LocalTime * old.SpeedMultiplier,
                                        oldFrame);
                                    var outgoingCamera = frameCamera;
                                    // The monitor-resolution view cannot show the blend, so it
                                    // stops receiving an effect, and RenderHiResOutput clears the
                                    // hi-res frame.
                                    effectForGpu = null;
                                    // Fraction of the transition elapsed; a 2 s transition at
                                    // local time 0.5 gives 0.25 weight to the incoming cue.
                                    var blend = position.LocalTime / transition;
                                    // The monitor mix mirrors the LED blend. An incoming camera is
                                    // laid over the outgoing frame, or over the outgoing camera
                                    // when that one has an image, at weight blend. An outgoing
                                    // camera alone is laid over the incoming frame at 1 - blend.
                                    // Without cameras the monitor image is dropped.
                                    if (incomingCamera is not null)
                                        frameCamera = incomingCamera with
                                        {
                                            Background = oldFrame.Select(pixel => pixel.Scale(old.Brightness)).ToArray(),
                                            Blend = blend,
                                            OtherCamera = outgoingCamera is null ? null : outgoingCamera with { Brightness = old.Brightness }
                                        };
                                    else if (outgoingCamera is not null)
                                        frameCamera = outgoingCamera with { Brightness = old.Brightness, Background = work.ToArray(), Blend = 1 - blend };
                                    else frameCamera = null;
                                    for (var i = 0; i < surfaceWork.Length; i++)
                                        surfaceWork[i] = PixelColor.Lerp(surfaceOld[i].Scale(old.Brightness), surfaceWork[i], blend);
                                    // Blends the outgoing frame, at its own brightness, with the
                                    // incoming one; work already carries the incoming cue's
                                    // brightness.
                                    for (var i = 0; i < work.Length; i++)
                                        work[i] = PixelColor.Lerp(oldFrame[i].Scale(old.Brightness), work[i], blend);
                                }
                            }
                            else if (previousIndex < 0 && jumpTargetCue != displayCue && cue.FadeIn > 0 && position.LocalTime < cue.FadeIn)
                            {
                                if (frameCamera is not null) frameCamera = frameCamera with { Brightness = frameCamera.Brightness * position.LocalTime / cue.FadeIn };
                                effectGpuBrightness *= position.LocalTime / cue.FadeIn;
                                ScaleSurface(position.LocalTime / cue.FadeIn);
                                for (var i = 0; i < work.Length; i++) work[i] = work[i].Scale(position.LocalTime / cue.FadeIn);
                            }
                            // A fade-out applies only to the last cue of a non-looping show. With
                            // a total duration of 10, a 2 s fade-out and local time 9, everything
                            // is scaled to (10 - 9) / 2 = 0.5.
                            if (!show.LoopShow && position.SequenceIndex == show.CueIndices.Count - 1 && cue.FadeOut > 0 && cue.TotalDuration - position.LocalTime < cue.FadeOut)
                            {
                                if (frameCamera is not null) frameCamera = frameCamera with { Brightness = frameCamera.Brightness * (cue.TotalDuration - position.LocalTime) / cue.FadeOut };
                                effectGpuBrightness *= (cue.TotalDuration - position.LocalTime) / cue.FadeOut;
                                ScaleSurface((cue.TotalDuration - position.LocalTime) / cue.FadeOut);
                                for (var i = 0; i < work.Length; i++) work[i] = work[i].Scale((cue.TotalDuration - position.LocalTime) / cue.FadeOut);
                            }
                            break;
                    }
                // Preloads the next cue's file video while the current cue plays, so its decoder
                // is ready when the cue starts; live sources are not preloaded.
                if (c.Mode == PlaybackMode.Show && !c.Stopped && c.HeldSequence < 0 && displayCue >= 0)
                {
                    var show = frameContent.Shows[c.ShowIndex];
                    var nextIndex = displayCue + 1;
                    if (nextIndex >= show.CueIndices.Count && show.LoopShow) nextIndex = 0;
                    if (nextIndex < show.CueIndices.Count)
                    {
                        var nextCue = frameContent.Cues[show.CueIndices[nextIndex]];
                        var nextVideo = nextCue.Type == CueType.Video
                            ? frameContent.Videos.Find(v => v.Id == nextCue.SourceId && v.SourceKind == VideoSourceKind.File)
                            : null;
                        if (nextVideo is not null && !videos.ContainsKey(nextVideo.Id) && videos.Count >= 3)
                        {
                            // Only a decoder not used in this frame may be evicted to make room,
                            // so the cue on screen keeps its decoder.
                            var oldest = videoUse.Where(v => v.Value <= previousVideoSerial).OrderBy(v => v.Value).FirstOrDefault();
                            if (oldest.Key != Guid.Empty)
                            {
                                retiredVideos.Add(videos[oldest.Key].DisposeAsync().AsTask());
                                videos.Remove(oldest.Key); videoUse.Remove(oldest.Key);
                            }
                        }
                        if (nextVideo is not null && !videos.ContainsKey(nextVideo.Id) && videos.Count < 3)
                        {
                            videos.Add(nextVideo.Id, new VideoDecoder(nextVideo, Spatial is null ? Mapping.Width : SpatialFrameProjection.Width,
                                Spatial is null ? Mapping.Height : SpatialFrameProjection.Height, captureFactory, project.Performance));
                            videoUse[nextVideo.Id] = ++renderSerial;
                        }
                    }
                }
                // Retires decoders that are live, or any decoder in preview-only mode, when they
                // were not used this frame. It also retires decoders whose clip has left the
                // content and is not the current live video. The && binds tighter than the ||.
                if (videos.Count > 0)
                    foreach (var id in videos.Where(pair =>
                    (pair.Value.IsLive || previewOnly) && videoUse.GetValueOrDefault(pair.Key) <= previousVideoSerial ||
                    !frameContent.Videos.Any(v => v.Id == pair.Key) && c.Video?.Id != pair.Key).Select(pair => pair.Key).ToArray())
                    { retiredVideos.Add(videos[id].DisposeAsync().AsTask()); videos.Remove(id); videoUse.Remove(id); }
                retiredVideos.RemoveAll(task => task.Status == TaskStatus.RanToCompletion);
                // previewRaw is copied before masking, and the hi-res request is sent, only while
                // an output view is asking for output.
                if (!previewOnly && Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000) - Volatile.Read(ref outputRequestedMs) < 1500)
                {
                    lock (frameGate) work.AsSpan().CopyTo(previewRaw);
                    RenderHiResOutput(effectForGpu, effectGpuTime, effectGpuBrightness);
                }
                // Published after all rendering, so CopyCameraMonitor sees the finished camera
                // record of this frame.
                Volatile.Write(ref monitorCamera, frameCamera);
                // Unmapped pixels are masked before the universes are built, so the preview
                // swapped in below also shows them masked.
                Mapping.MaskUnmapped(work);
                if (!previewOnly) Mapping.Build(work);
                if (!previewOnly) universePackets += Mapping.Universes.Length;
                // The sequence byte runs 1..255 and skips 0: frame 254 gives 255, and frame 255
                // wraps to 1.
                if (!previewOnly) foreach (var universe in Mapping.Universes)
                    ArtNetPacket.WriteDmx(packetScratch, universe.WireUniverse,
                        (byte)(renderFrames % 255 + 1),
                        universe.Data.AsSpan(0, universe.PayloadLength));
                // Network output needs a non-preview engine, output enabled in the command, and
                // the project not in dry-run mode; otherwise the senders are torn down below.
                if (!previewOnly && c.Output && !project.OutputSettings.DryRun)
                    try
                    {
                        // With node controllers the configured ArtSync mode is used; otherwise
                        // only the shared-socket mode or none.
                        var sync = project.Controllers.Any(c => c.Node is not null)
                            ? project.OutputSettings.ArtSyncMode
                            : project.OutputSettings.SendArtSync ? ArtSyncMode.UnicastPerNode : ArtSyncMode.Off;
                        if (project.Controllers.Any(controller => controller.Node is not null))
                        {
                            // The node sender is created once and asks the redundancy coordinator
                            // before each transmission, or always transmits when there is none.
                            if (nodeSender is null)
                            {
                                var nodeTransport = new ArtNetTransport(project.NetworkSettings, project.Controllers,
                                    statistics, sharedSocket);
                                nodeTransport.Error += e => log.Write("Error", e);
                                nodeSender = new ArtNetFrameSender(nodeTransport,
                                    Mapping.Universes, sync, () => redundancy?.MayTransmit ?? true);
                            }
                            nodeSender.Submit(Mapping.Universes);
                            senderError = nodeSender.Error;
                        }
                        else
                        {
                            if (transport is null)
                            {
                                transport = new ArtNetTransport(project.NetworkSettings, project.Controllers, statistics, sharedSocket);
                                transport.Error += e => log.Write("Error", e);
                                log.Write("Info", $"Art-Net sender elindult: {project.NetworkSettings.LocalIp}");
                            }
                            // In direct mode a backup that may not transmit skips the send but
                            // still renders and counts the frame.
                            if (redundancy?.MayTransmit ?? true)
                                await transport.SendFrameAsync(Mapping.Universes, sync, cancellation.Token);
                            senderError = null;
                        }
                        packets = statistics.Values.Sum(s => s.PacketsSent);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        if (senderError != ex.Message) log.Write("Error", ex.Message);
                        senderError = ex.Message;
                    }
                else
                {
                    // Output off releases the transport and node sender, so turning it on again
                    // creates fresh ones.
                    if (transport is not null)
                    {
                        transport.Dispose();
                        transport = null;
                        log.Write("Info", "Art-Net sender leállt.");
                    }
                    if (nodeSender is not null) { await nodeSender.DisposeAsync(); nodeSender = null; }
                }
                // Swapping rather than copying publishes the frame; the former preview becomes the
                // next work buffer and is overwritten next frame.
                lock (frameGate)
                {
                    (preview, work) = (work, preview);
                    (surfacePreview, surfaceWork) = (surfaceWork, surfacePreview);
                }
                Interlocked.Increment(ref frameVersion);
                renderFrames++;
                // Frames counted over a window reset every 2 s; 60 frames in 2.0 s gives 30 fps.
                var fps = renderFrames / Math.Max(.001, frameNow - fpsWindow);
                var videoErrors = string.Join("; ", videos.Values.Select(v => v.Error).Where(e => e is not null).Distinct());
                // A sender error takes precedence over decoder errors in the status line.
                Volatile.Write(ref status, new PlaybackStatus(sourceClock, nextCueIn, sourceName, nextName,
                    fps, packets, universePackets, Mapping.Universes.Length,
                    senderError is { Length: > 0 } ? senderError : videoErrors, displayCue, c.ShowIndex,
                    $"Effekt: {(usedGpu ? "GPU / " + gpu!.Status : "CPU")} | GPU: {gpu?.Status ?? (project.Performance.GpuEffects ? "CPU – GPU küszöb alatt" : "kikapcsolva")} | " +
                    string.Join("; ", videos.Values.Select(v => $"{v.Backend} {v.CaptureWidth}×{v.CaptureHeight}, " +
                        $"puffer {v.BufferedFrames}, várakozás {v.BufferMisses}"))));
                if (frameNow - fpsWindow > 2) { renderFrames = 0; fpsWindow = frameNow; }
                // The frame rate is clamped to 1..44, so 25 fps gives a 0.04 s interval.
                var interval = 1.0 / Math.Clamp(project.OutputSettings.Fps, 1, 44);
                // Pacing follows an absolute schedule to avoid drift. When more than one interval
                // behind, it restarts from now instead of running frames back to back to catch up.
                frameStarted += interval;
                var elapsed = clock.Elapsed.TotalSeconds;
                if (frameStarted < elapsed - interval) frameStarted = elapsed;
                var wait = frameStarted - elapsed;
                // Waits out the rest of the interval; SetCommand releases the semaphore to start
                // the next frame early.
                if (wait > 0) wake.Wait(TimeSpan.FromSeconds(wait), cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            log.Write("Error", ex.ToString());
            // Any other exception ends the loop, and its message is kept in the status for the UI.
            Volatile.Write(ref status, Status with { Error = ex.Message });
        }
        finally
        {
            // Cancels and wakes the monitor worker and awaits it before disposing the GPU
            // renderer, overlays, senders, redundancy and decoders. Retired decoder disposals are
            // awaited last.
            cancellation.Cancel();
            hiWake.Set();
            if (hiWorker is not null) await hiWorker;
            gpu?.Dispose();
            overlays.Dispose();
            if (nodeSender is not null) await nodeSender.DisposeAsync();
            if (redundancy is not null) await redundancy.DisposeAsync();
            transport?.Dispose(); transport = null;
            foreach (var v in videos.Values) await v.DisposeAsync();
            await Task.WhenAll(retiredVideos);
        }
    }

    /// <summary>
    /// Cancels the loop and awaits it before disposing the token source and the wait handles,
    /// because the loop and worker use them until they exit.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        cancellation.Cancel();
        await loop;
        cancellation.Dispose();
        wake.Dispose();
        hiWake.Dispose();
    }
}
