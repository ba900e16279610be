/*
 * The frame source the decoder, the importer and the probes read from, and its OpenCV form. A
 * file opens by path, through FFmpeg or, with the auto flag, any backend OpenCV picks, asking for
 * hardware decoding when requested. A camera opens by the index CameraDevices resolves (DirectShow
 * on Windows, so the numbering matches the device list) with the clip's capture size and rate.
 */
using LedMatrixArtNetStudio.Core;
using OpenCvSharp;

namespace LedMatrixArtNetStudio.WinForms;

public interface IVideoFrameCapture : IDisposable
{
    string Backend { get; }
    bool IsOpened { get; }
    double Fps { get; }
    double FrameCount { get; }
    bool Read(Mat destination);
    void Seek(long frame);
}

public sealed class OpenCvFrameCapture : IVideoFrameCapture
{
    private readonly VideoCapture capture;

    public OpenCvFrameCapture(VideoClip clip, bool hardwareVideo, bool autoBackend)
    {
        if (clip.SourceKind == VideoSourceKind.Camera)
        {
            // The camera stand-in's test source (stubs/TestCamera) is opened as its live stream.
            capture = TestCameraSource.Owns(clip) ? TestCameraSource.Open() : new VideoCapture(CameraDevices.ResolveIndex(clip), OperatingSystem.IsWindows() ? VideoCaptureAPIs.DSHOW : VideoCaptureAPIs.ANY);
            // Zero means the device's own default is kept.
            if (clip.CaptureWidth > 0) capture.Set(VideoCaptureProperties.FrameWidth, clip.CaptureWidth);
            if (clip.CaptureHeight > 0) capture.Set(VideoCaptureProperties.FrameHeight, clip.CaptureHeight);
            if (clip.CaptureFps > 0) capture.Set(VideoCaptureProperties.Fps, clip.CaptureFps);
        }
        else capture = new VideoCapture(clip.Path, autoBackend ? VideoCaptureAPIs.ANY : VideoCaptureAPIs.FFMPEG,
            [(int)VideoCaptureProperties.HwAcceleration, (int)(hardwareVideo ? VideoAccelerationType.Any : VideoAccelerationType.None)]);
        Backend = !capture.IsOpened() ? "OpenCV (nem nyitható meg)"
            : "OpenCV " + capture.GetBackendName() + (capture.Get(VideoCaptureProperties.HwAcceleration) > 0 ? " + hardveres dekódolás" : "");
    }

    public string Backend { get; }
    public bool IsOpened => capture.IsOpened();
    public double Fps => capture.Fps;
    public double FrameCount => capture.FrameCount;
    public bool Read(Mat destination) => capture.Read(destination);
    public void Seek(long frame) => capture.Set(VideoCaptureProperties.PosFrames, frame);
    public void Dispose() => capture.Dispose();
}
