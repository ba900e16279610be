/*
 * Stands in for a camera / video capture device, which this machine lacks (the program lists cameras
 * through DirectShow, a Windows-only COM service). Off Windows the camera list names one test source,
 * "Tesztkamera (videófájl)", whose device path is a colour-bar video that this stand-in writes once
 * with OpenCV's VideoWriter (MJPG .avi, 10 s at 30 fps, in the temp folder); the capture code opens
 * that file where it would open the device, and it plays once, as fast as it is read. Compiled into the exe.
 */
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

    /// <summary>True for a clip of the test source; the capture then opens its video file.</summary>
    public static bool Owns(VideoClip clip) => clip.CameraDevicePath == path;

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
