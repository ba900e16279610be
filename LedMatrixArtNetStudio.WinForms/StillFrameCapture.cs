/*
 * Serves one colour image, loaded at construction, as a one-frame clip. Each Read copies it again,
 * Seek does nothing, and if loading failed both IsOpened and Read are false.
 */
using OpenCvSharp;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class StillFrameCapture : IVideoFrameCapture
{
    private readonly Mat image;
    public StillFrameCapture(string path)
    {
        image = Cv2.ImRead(path, ImreadModes.Color);
        // Under Mono, GDI+ and OpenCV share one libjpeg, the one loaded first; when that is GDI+'s,
        // as in the program, OpenCV reads no JPEG, so GDI+ decodes it and hands OpenCV a BMP.
        if (image.Empty() && File.Exists(path))
            try { using var bitmap = new Bitmap(path); using var bmp = new MemoryStream(); bitmap.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp); image = Cv2.ImDecode(bmp.ToArray(), ImreadModes.Color); }
            catch (Exception) { }
    }
    public string Backend => "Állókép / képkocka-cache";
    public bool IsOpened => !image.Empty();
    public double Fps => 1;
    public double FrameCount => 1;
    public bool Read(Mat destination)
    {
        if (image.Empty()) return false;
        image.CopyTo(destination);
        return true;
    }
    public void Seek(long frame) { }
    public void Dispose() => image.Dispose();
}
