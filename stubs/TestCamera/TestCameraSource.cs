/*
 * Stands in for a camera / video capture device, which this machine lacks (the program lists cameras
 * through DirectShow, a Windows-only COM service). Off Windows the camera list names one test source,
 * "Tesztkamera (videófájl)", whose device path is a colour-bar video that this stand-in writes once
 * with OpenCV's VideoWriter (MJPG .avi, 10 s at 30 fps, in the temp folder). Like a camera, it gives
 * frames at its own rate for as long as it is open: each opening gets a named pipe into which a
 * thread writes the video's frames as an MJPEG stream, looped and paced at the video's frame rate,
 * until the reader closes it. Compiled into the exe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LedMatrixArtNetStudio.Core;
using OpenCvSharp;

namespace LedMatrixArtNetStudio.WinForms;

internal static class TestCameraSource
{
    static readonly string path = Path.Combine(Path.GetTempPath(), "LedMatrixArtNetStudio-tesztkamera.avi");

    /// <summary>The camera list off Windows: the test source, its video written on first use.</summary>
    public static List<CameraDevice> List()
    {
        if (!File.Exists(path)) Write();
        return [new(0, "Tesztkamera (videófájl)", path)];
    }

    /// <summary>True for a clip of the test source; the capture then opens it through Open.</summary>
    public static bool Owns(VideoClip clip) => clip.CameraDevicePath == path;

    static byte[][]? frames;
    static int fps;

    [DllImport("libc")]
    static extern int mkfifo(string path, int mode);

    /// <summary>Opens the live stream: a new pipe, its writer thread, and FFmpeg reading it without
    /// the probe that would first buffer seconds of frames.</summary>
    public static VideoCapture Open()
    {
        lock (path)
        {
            if (frames is null)
            {
                List();
                using var video = new VideoCapture(path);
                using var frame = new Mat();
                List<byte[]> encoded = [];
                while (video.Read(frame) && !frame.Empty()) encoded.Add(frame.ImEncode(".jpg"));
                (frames, fps) = (encoded.ToArray(), video.Fps > 0 ? (int)Math.Round(video.Fps) : 30);
            }
            string pipe = Path.Combine(Path.GetTempPath(), $"LedMatrixArtNetStudio-tesztkamera-{Guid.NewGuid():N}.mjpg");
            if (mkfifo(pipe, 0x180) != 0) throw new IOException("A tesztkamera csatornája nem hozható létre: " + pipe);
            new Thread(() => Stream(pipe, frames, fps)) { IsBackground = true, Name = "Tesztkamera" }.Start();
            string? options = Environment.GetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS");
            Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", $"analyzeduration;0|probesize;32|framerate;{fps}");
            try { return new VideoCapture(pipe, VideoCaptureAPIs.FFMPEG); }
            finally { Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", options); File.Delete(pipe); }
        }
    }

    /// <summary>Writes one JPEG each frame time, round and round, until the reader has gone.</summary>
    static void Stream(string pipe, byte[][] frames, int fps)
    {
        try
        {
            using var stream = new FileStream(pipe, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            var clock = Stopwatch.StartNew();
            for (long n = 0; ; n++)
            {
                stream.Write(frames[n % frames.Length], 0, frames[n % frames.Length].Length);
                int wait = (int)((n + 1) * 1000 / fps - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }
        catch (IOException) { }
    }

    /// <summary>Eight colour bars that roll one bar width a second, with the frame number; written
    /// under a unique name and moved in place, so a second process never reads a half-written file.</summary>
    static void Write()
    {
        string part = path + "." + Guid.NewGuid().ToString("N") + ".avi";
        Scalar[] bars = [Scalar.White, Scalar.Yellow, Scalar.Cyan, Scalar.Lime, Scalar.Magenta, Scalar.Red, Scalar.Blue, Scalar.Black];
        using (var writer = new VideoWriter(part, FourCC.MJPG, 30, new OpenCvSharp.Size(320, 180)))
            for (int i = 0; i < 300; i++)
            {
                using var frame = new Mat(180, 320, MatType.CV_8UC3, Scalar.Black);
                int shift = i * 40 / 30;
                for (int b = -1; b < 8; b++) frame.Rectangle(new Rect(b * 40 + shift % 40, 0, 40, 150), bars[((b - shift / 40) % 8 + 8) % 8], -1);
                frame.PutText($"TESZTKAMERA {i:D3}", new OpenCvSharp.Point(8, 172), HersheyFonts.HersheySimplex, .5, Scalar.White);
                writer.Write(frame);
            }
        try { File.Move(part, path); } catch (IOException) { File.Delete(part); }
    }
}
