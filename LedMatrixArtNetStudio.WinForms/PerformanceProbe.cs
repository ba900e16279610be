/*
 * Runs three timing tests and writes each result as indented JSON into a performance-test folder
 * beside the executable. playback.json comes from live VideoDecoder reads, video.json from raw
 * OpenCV decode speed, and gpu.json from CPU versus GPU effect rendering. Each method builds its
 * own objects, measures with a Stopwatch and writes its file last.
 */
using System.Diagnostics;
using System.Text.Json;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using OpenCvSharp;

namespace LedMatrixArtNetStudio.WinForms;

internal static class PerformanceProbe
{
    public static async Task RunPlaybackAsync(string path)
    {
        var clip = new VideoClip { Path = path, Loop = true };
        using var metadata = new OpenCvFrameCapture(clip, false, false);
        double fps = metadata.Fps; long count = (long)metadata.FrameCount;
        // The samples below wrap by the frame count and divide by the rate, so both must be known.
        if (count <= 0 || !(fps > 0)) throw new IOException("A videó nem nyitható meg, vagy hossza / képkockasebessége nem olvasható: " + path);
        // The decoder output is 300×8, matching the pixel buffer below. The wait gives it up to 10
        // s to buffer 12 frames before timing starts.
        await using var decoder = new VideoDecoder(clip, 300, 8, null, new PerformanceSettings { HardwareVideo = false });
        var warmUpDeadline = DateTime.UtcNow.AddSeconds(10);
        while (decoder.BufferedFrames < 12 && DateTime.UtcNow < warmUpDeadline) await Task.Delay(10);
        var pixels = new PixelColor[300 * 8];
        var clock = Stopwatch.StartNew();
        int samples = 0, exact = 0; double age = 0, maxAge = 0;
        while (clock.Elapsed.TotalSeconds < 6)
        {
            double program = clock.Elapsed.TotalSeconds;
            // A sample is taken about every 23 ms for 6 s. Each one compares the frame the decoder
            // presents with the frame the elapsed time calls for, wrapped by the frame count
            // because the clip loops.
            long desired = (long)(program * fps) % count;
            decoder.Read(program, clip, pixels, false, false);
            if (decoder.PresentedFrame == desired) exact++;
            // Lag is the forward distance from the presented frame to the desired frame, in
            // milliseconds. At 30 fps with 300 frames, desired 5 and presented 298 give (5 − 298 +
            // 300) % 300 = 7 frames, about 233 ms.
            double lag = ((desired - decoder.PresentedFrame + count) % count) / fps * 1000;
            age += lag; maxAge = Math.Max(maxAge, lag); samples++;
            await Task.Delay(23);
        }
        string folder = Path.Combine(AppContext.BaseDirectory, "performance-test"); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "playback.json");
        string json = JsonSerializer.Serialize(new
        {
            Samples = samples,
            ExactFrames = exact,
            MeanFrameAgeMs = age / samples,
            MaxFrameAgeMs = maxAge,
            decoder.BufferMisses,
            decoder.DecodedFrameCount
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(file, json);
    }

    public static async Task RunVideoAsync(string path)
    {
        var rows = new List<object>();
        // Mode 0 decodes without hardware, mode 1 requests hardware, and mode 2 requests it with
        // the auto flag. A file that cannot be opened still gets a row, with an error.
        foreach (int mode in new[] { 0, 1, 2 })
        {
            bool hardwareRequested = mode != 0;
            bool auto = mode == 2;
            var clip = new VideoClip { Path = path, Name = Path.GetFileName(path) };
            using var capture = new OpenCvFrameCapture(clip, hardwareRequested, auto);
            using var frame = new Mat();
            if (!capture.IsOpened) { rows.Add(new { HardwareRequested = hardwareRequested, Auto = auto, Error = "Nem nyitható meg" }); continue; }
            // The first read only supplies the size and is left out of the timing. Up to 60 more
            // frames are timed, and the 1 ms floor keeps DecodeFps finite.
            capture.Read(frame); int width = frame.Width, height = frame.Height;
            int read = 0; var clock = Stopwatch.StartNew();
            while (read < 60 && capture.Read(frame)) read++;
            rows.Add(new { HardwareRequested = hardwareRequested, Auto = auto, capture.Backend, Width = width, Height = height, Frames = read, DecodeFps = read / Math.Max(.001, clock.Elapsed.TotalSeconds) });
        }
        string folder = Path.Combine(AppContext.BaseDirectory, "performance-test"); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "video.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static async Task RunGpuAsync()
    {
        var rows = new List<object>();
        using var gpu = new GpuEffectRenderer();
        foreach (int count in new[] { 2_400, 65_536, 1_048_576 })
        {
            // The three sizes are 300×8, 1024×64 and 1024×1024.
            int width = count == 2_400 ? 300 : 1_024, height = count / width;
            var gpuPixels = new PixelColor[count]; var cpuPixels = new PixelColor[count];
            var preset = new EffectPreset { EffectType = "Circle", Parameters = new ShapeParameters { Brightness = 1, StartRadius = .3, EndRadius = 1.5 } };
            var effect = EffectLibrary.Create(preset.EffectType);
            effect.Render(TimeSpan.FromSeconds(1), cpuPixels, new(width, height, preset.Parameters));
            bool available = gpu.TryRender(preset, 1, gpuPixels, width, height);
            // GPU accuracy is the largest difference in any R, G or B channel against the CPU
            // render of the same frame at 1 s. A value of −1 means the GPU renderer was
            // unavailable.
            int gpuDifference = available ? gpuPixels.Zip(cpuPixels, (a, b) => Math.Max(Math.Abs(a.R - b.R),
                Math.Max(Math.Abs(a.G - b.G), Math.Abs(a.B - b.B)))).Max() : -1;
            // Both paths are then timed over 12 renders and averaged. GpuMs stays null when the
            // GPU could not render.
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < 12; i++) effect.Render(TimeSpan.FromSeconds(1), cpuPixels, new(width, height, preset.Parameters));
            double cpu = clock.Elapsed.TotalMilliseconds / 12;
            double? gpuTime = null;
            if (available)
            {
                clock.Restart();
                for (int i = 0; i < 12; i++) gpu.TryRender(preset, 1, gpuPixels, width, height);
                gpuTime = clock.Elapsed.TotalMilliseconds / 12;
            }
            rows.Add(new { Pixels = count, CpuMs = cpu, GpuMs = gpuTime, MaxChannelError = gpuDifference });
        }
        string folder = Path.Combine(AppContext.BaseDirectory, "performance-test");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "gpu.json");
        string json = JsonSerializer.Serialize(new { gpu.Available, gpu.Status, Measurements = rows }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(file, json);
    }
}
