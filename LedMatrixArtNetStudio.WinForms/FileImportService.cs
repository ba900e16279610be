/*
 * Turns image and video files into VideoClip entries that carry the source size, the duration and
 * a 160×90 JPEG thumbnail in Base64, and lists candidate files in folders by extension.
 * ImportAsync does the work on a thread-pool task. It opens each path through a still-image or
 * OpenCV capture and collects per-file failures as messages instead of stopping.
 * RefreshMetadataAsync reruns that import for existing clips and copies the fresh values back into
 * them, matching on the full path that ImportAsync stores.
 */
using LedMatrixArtNetStudio.Core;
using OpenCvSharp;

namespace LedMatrixArtNetStudio.WinForms;
public sealed record MediaImportResult(List<VideoClip> Clips, List<string> Errors);

public static class MediaImporter
{
    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".tif", ".tiff" };

    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".m4v", ".webm", ".mpg", ".mpeg" };

    /// <summary>
    /// Unless force is set, only non-effect clips with a missing width, height or thumbnail are
    /// reimported. They are updated in place, and the returned result also carries any per-file
    /// errors.
    /// </summary>
    public static async Task<MediaImportResult> RefreshMetadataAsync(
        IEnumerable<VideoClip> source, bool force = false)
    {
        var clips = source.Where(c => c.SourceKind != VideoSourceKind.Camera &&
            (force || c.SourceWidth <= 0 || c.SourceHeight <= 0 || string.IsNullOrWhiteSpace(c.ThumbnailBase64))).ToArray();
        var result = await ImportAsync(clips.Select(c => c.Path), default);
        foreach (var clip in clips)
        {
            string full;
            // ImportAsync stores Path.GetFullPath, so the same normalisation is needed here to
            // find the match. A path it rejects leaves its clip unchanged.
            try { full = Path.GetFullPath(clip.Path); } catch (ArgumentException) { continue; }
            var fresh = result.Clips.Find(c => string.Equals(c.Path, full, StringComparison.OrdinalIgnoreCase));
            if (fresh != null) { clip.SourceWidth = fresh.SourceWidth; clip.SourceHeight = fresh.SourceHeight; clip.SourceDuration = fresh.SourceDuration; clip.ThumbnailBase64 = fresh.ThumbnailBase64; }
        }
        return result;
    }

    /// <summary>
    /// Both finders skip folders that cannot be accessed and keep files whose extension is in the
    /// set, regardless of case. They return the files sorted case-insensitively.
    /// </summary>
    public static string[] FindImages(string directory, bool recursive)
    {
        IEnumerable<string> raw = Directory.EnumerateFiles(directory, "*", new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true });
        return raw.Where(p => ImageExtensions.Contains(Path.GetExtension(p))).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public static string[] FindVideos(string directory, bool recursive)
    {
        IEnumerable<string> raw = Directory.EnumerateFiles(directory, "*", new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true });
        return raw.Where(p => VideoExtensions.Contains(Path.GetExtension(p))).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static Task<MediaImportResult> ImportAsync(IEnumerable<string> paths, VideoMapping mapping,
        IProgress<string>? progress = null, CancellationToken token = default)
        => Task.Run(() =>
        {
            var clips = new List<VideoClip>();
            var errors = new List<string>();
            // Paths that differ only in case are imported once. Cancellation is checked outside
            // the try block, so it ends the whole task instead of becoming a per-file error.
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(Path.GetFileName(path));
                try
                {
                    bool image = ImageExtensions.Contains(Path.GetExtension(path));
                    using IVideoFrameCapture capture = image
                        ? new StillFrameCapture(path)
                        : new OpenCvFrameCapture(new VideoClip { Path = path }, false, false);
                    if (!capture.IsOpened) throw new IOException("Nem olvasható médiafájl.");
                    double fps = capture.Fps;
                    // Images have no duration, and a video with an unknown frame rate also gets 0
                    // instead of dividing by zero.
                    double duration = image ? 0 : fps > 0 ? capture.FrameCount / fps : 0;
                    using var frame = new Mat();
                    if (!capture.Read(frame) || frame.Empty()) throw new IOException("Nincs dekódolható képkocka.");
                    // The stored size comes from the first frame, read before any seek.
                    int width = frame.Width, height = frame.Height;
                    // For clips longer than a second, the thumbnail is taken 10% of the way in,
                    // capped at 1 s. At 30 fps, a 5 s clip seeks to frame 15 and a 20 s clip seeks
                    // to frame 30. If that read fails, the first frame is kept.
                    if (duration > 1)
                    {
                        capture.Seek((long)(Math.Min(1, duration * .10) * fps));
                        using var seeked = new Mat(); if (capture.Read(seeked) && !seeked.Empty()) seeked.CopyTo(frame);
                    }
                    // The frame is scaled to fit inside 160×90 and centred on a black canvas. A
                    // 1080×1920 portrait frame gets scale min(0.148, 0.047) = 0.047, is resized to
                    // 50×90 and is placed at x = 55.
                    double scale = Math.Min(160.0 / frame.Width, 90.0 / frame.Height);
                    using var resized = new Mat(); Cv2.Resize(frame, resized, new OpenCvSharp.Size(Math.Max(1, (int)(frame.Width * scale)), Math.Max(1, (int)(frame.Height * scale))), interpolation: InterpolationFlags.Linear);
                    using var thumb = new Mat(90, 160, MatType.CV_8UC3, Scalar.Black);
                    using (var roi = new Mat(thumb, new Rect((160 - resized.Width) / 2, (90 - resized.Height) / 2, resized.Width, resized.Height))) resized.CopyTo(roi);
                    // Under Mono, GDI+ and OpenCV share one libjpeg, the one loaded first: GDI+'s in the
                    // program, where OpenCV's JPEG encoder then crashes. So OpenCV hands GDI+ a BMP to
                    // write as JPEG, and only if GDI+ cannot (OpenCV came first) encodes it itself.
                    Cv2.ImEncode(".bmp", thumb, out byte[] bmp); byte[] jpeg;
                    try { using var bitmap = Image.FromStream(new MemoryStream(bmp)); using var stream = new MemoryStream(); bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg); jpeg = stream.ToArray(); }
                    catch (Exception) { Cv2.ImEncode(".jpg", thumb, out jpeg); }
                    clips.Add(new VideoClip
                    {
                        SourceKind = image ? VideoSourceKind.Image : VideoSourceKind.File, Name = Path.GetFileNameWithoutExtension(path),
                        Path = Path.GetFullPath(path), Mapping = mapping, SourceWidth = width, SourceHeight = height,
                        SourceDuration = !double.IsNaN(duration) && !double.IsInfinity(duration) ? duration : 0, ThumbnailBase64 = Convert.ToBase64String(jpeg)
                    });
                }
                catch (Exception ex) { errors.Add($"{Path.GetFileName(path)}: {ex.Message}"); }
            }
            return new MediaImportResult(clips, errors);
        }, token);
}
