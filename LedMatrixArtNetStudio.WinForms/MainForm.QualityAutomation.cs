/*
 * Runs a self-test that imports a generated still image, chains two cue lists and switches pages,
 * then writes a text report. Also shows a borderless startup window with progress and error
 * states, and records frames from each attached camera into a JSON report. Video capture devices
 * are listed through COM and numbered in enumeration order. ResolveIndex reuses that numbering, so
 * a clip saved with a device path is matched to whatever position that device holds now.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms.VisualStyles;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;
#pragma warning disable CA1416 // The Windows WinForms project intentionally targets Windows only.

public sealed partial class MainForm : Form
{
    private async Task RunQualityAutomationAsync(string directory)
    {
        GeneratorGallery.Save(Path.Combine(directory, "Shape-generatorok.png"));
        // Exactly one clip is expected from the single PNG, and the check on the next line throws
        // otherwise.
        MediaImportResult imported = await MediaImporter.ImportAsync(new[] { Path.Combine(directory, "Shape-generatorok.png") }, VideoMapping.Stretch, null, CancellationToken.None).ConfigureAwait(true);
        if (imported.Clips.Count != 1) throw new InvalidOperationException("Állókép importhiba.");
        project.Videos.AddRange(imported.Clips);
        Show second = new() { Name = "Második Cue-lista", CueIndices = new() { 0 } };
        project.Shows.Add(second);
        // Each list runs for 0.25 s, so the 300 ms waits below are each long enough to pass one
        // list's limit.
        project.Schedule = new() { new() { ShowId = project.Shows[0].Id, RunSeconds = .25 }, new() { ShowId = second.Id, RunSeconds = .25 } };
        armedSchedule = project.Schedule.Select(Clone).ToArray();
        // The scheduler is built from armedSchedule, the Clone results, not from project.Schedule
        // itself.
        scheduler = new(armedSchedule, project.Shows, project.Cues, DateTime.Now, scheduleClock.Elapsed.TotalSeconds);
        // operation is released while the schedule ticks run and awaited again before
        // DisarmSchedule, so the method ends holding it.
        operation.Release();
        Exception? listError = null;
        // Three ticks trace the chain: the first starts list one, the tick after 300 ms must show
        // the second list on air, and the tick after another 300 ms must find playback stopped.
        try { await TickScheduleAsync().ConfigureAwait(true); await Task.Delay(300).ConfigureAwait(true); await TickScheduleAsync().ConfigureAwait(true); if (onAirShowIndex != project.Shows.IndexOf(second)) throw new InvalidOperationException("A Cue-listák nem váltottak egymás után."); await Task.Delay(300).ConfigureAwait(true); await TickScheduleAsync().ConfigureAwait(true); if (!stopped) throw new InvalidOperationException("A lista időkorlátja nem állította le a lejátszást."); } catch (Exception ex) { listError = ex; }
        await operation.WaitAsync().ConfigureAwait(true);
        DisarmSchedule();
        // The failure is rethrown only after the schedule is disarmed, and Capture keeps its
        // original stack trace.
        if (listError is not null) ExceptionDispatchInfo.Capture(listError).Throw();
        // With the timing test done, the entries get longer run times and a delay, and the second
        // list gains the imported image as a 10 s cue.
        project.Schedule[0].RunSeconds = 30;
        project.Schedule[1].RunSeconds = 20; project.Schedule[1].DelaySeconds = 2;
        project.Cues.Add(new() { Name = "Állókép", Type = CueType.Video, SourceId = imported.Clips[0].Id, Duration = 10 });
        second.CueIndices.Add(project.Cues.Count - 1);
        showIndex = 0; BuildPages(); Play(PlaybackMode.Effect);
        PlaybackEngine engineAtStart = engine;
        List<double> navigationTimes = new();
        string[] pages = { "Effektek", "Képek", "Videó / Kamera", "Cue rács" };
        // 32 switches over four pages show each page eight times; any change to the engine
        // instance fails the test.
        for (int i = 0; i < 32; i++)
        {
            var timer = Stopwatch.StartNew();
            SelectPage(pages[i % pages.Length]);
            navigationTimes.Add(timer.Elapsed.TotalMilliseconds);
            await Task.Delay(5).ConfigureAwait(true);
            if (!ReferenceEquals(engine, engineAtStart)) throw new InvalidOperationException("A nézetváltás újraindította a kimenetet.");
        }
        string qualityPath = Path.Combine(directory, "extended-test.txt");
        // The warm average skips the first 8 timings, the first two passes over the four pages.
        // BLIND is true only when neither effectsLive nor videosLive is set.
        await File.WriteAllTextAsync(qualityPath, $"Images imported; two cue lists chained and stopped; navigation kept output engine. Navigation average={navigationTimes.Average():F1} ms; max={navigationTimes.Max():F1} ms; warm average={navigationTimes.Skip(8).Average():F1} ms; BLIND={!effectsLive && !videosLive}.").ConfigureAwait(true);
    }
}

/// <summary>
/// Borderless startup window: SetProgress shows the normal 300×370 layout, and ShowError grows it
/// to 430 high with exit and optional retry buttons.
/// </summary>
internal sealed class BootForm : Form
{
    /// <summary>
    /// Raised when Retry is clicked; the form itself does nothing else on retry.
    /// </summary>
    internal event EventHandler? RetryRequested;
    private readonly PictureBox logo = new() { Dock = DockStyle.Top, Height = 300, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label status = new() { Dock = DockStyle.Top, Height = 52, Padding = new(12, 9, 12, 0), TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Top, Height = 8, Maximum = 100 };
    private readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Visible = false };
    private readonly Button retry = new Button { Text = "Újrapróbálás", AutoSize = true };
    internal BootForm()
    {
        StudioIcon.Configure(this);
        Text = "LedMatrix Art-Net Studio – indítás"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.None; ClientSize = new(300, 370); BackColor = Color.FromArgb(3, 24, 48); ForeColor = Color.White; Font = new("Segoe UI", 9F); ShowInTaskbar = true;
        using Image source = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "boot-logo.png"));
        // The logo is drawn into a new Bitmap so the loaded file image can be disposed right away;
        // Dispose frees this copy.
        logo.Image = new Bitmap(source);
        var exit = new Button { Text = "Kilépés", AutoSize = true }; exit.Click += (_, _) => Close();
        retry.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        actions.Controls.Add(exit); actions.Controls.Add(retry);
        // Docked controls are laid out with the last added first, so the logo sits on top, then
        // the progress bar, then the status text, with the buttons docked at the bottom.
        Controls.Add(actions); Controls.Add(status); Controls.Add(progress); Controls.Add(logo);
        SetProgress(0, "Indítás…");
    }
    internal void SetProgress(int value, string text)
    {
        // Value is clamped to the bar's 0–100 range, for example 130 becomes 100. The height and
        // size that ShowError set are put back here.
        progress.Value = Math.Clamp(value, 0, 100); status.Text = text; status.Height = 52; actions.Visible = false; ClientSize = new(300, 370);
        Refresh();
    }
    internal void ShowError(string text, bool showRetry)
    {
        // The status label grows from 52 to 80, and the window grows by 60, to make room for the
        // longer text and the button row.
        status.Text = text; status.Height = 80; retry.Visible = showRetry; actions.Visible = true; ClientSize = new(300, 430);
        Refresh();
    }
    protected override void Dispose(bool disposing) { if (disposing) logo.Image?.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Opens each enumerated device at 1920×1080, sampling into a 16×9 grid.
/// </summary>
public static class CameraCaptureProbe
{
    public static async Task RunAsync()
    {
        string directory = Path.Combine(AppContext.BaseDirectory, "camera-test");
        Directory.CreateDirectory(directory);
        List<object> results = new();
        foreach (CameraDevice device in CameraDevices.Enumerate())
        {
            VideoClip clip = new() { Name = device.Name, SourceKind = VideoSourceKind.Camera, CameraIndex = device.Index, CameraDevicePath = device.DevicePath, CaptureWidth = 1920, CaptureHeight = 1080 };
            await using VideoDecoder decoder = new(clip, 16, 9, null, null);
            decoder.RequestMonitor(1920, 1080);
            // 144 is 16 × 9, the grid size passed to the decoder.
            PixelColor[] pixels = new PixelColor[144];
            Stopwatch timer = Stopwatch.StartNew();
            // Polls every 50 ms until 6 s pass, 30 frames are decoded or the decoder reports an
            // error, so at most about 120 reads.
            while (timer.ElapsedMilliseconds < 6000 && decoder.DecodedFrameCount < 30 && decoder.Error is null) { decoder.RequestMonitor(1920, 1080); decoder.Read(0, clip, pixels, false, false); await Task.Delay(50); }
            results.Add(new { device.Index, device.Name, Frames = decoder.DecodedFrameCount, decoder.CaptureWidth, decoder.CaptureHeight, decoder.MonitorReady, ElapsedMs = timer.ElapsedMilliseconds, decoder.Error, Success = decoder.DecodedFrameCount > 0 });
            // The file is rewritten after every device, so it holds all results gathered so far;
            // with no devices, "[]" is written instead.
            string output = Path.Combine(directory, "result.json");
            string json = System.Text.Json.JsonSerializer.Serialize(results, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(output, json);
        }
        if (results.Count == 0) await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), "[]");
    }
}

public sealed record CameraDevice(int Index, string Name, string DevicePath)
{
    /// <summary>
    /// Example: a device named Cam at index 0 prints as "Cam (#0)".
    /// </summary>
    public override string ToString() => $"{Name} (#{Index})";
}

public static class CameraDevices
{
    /// <summary>
    /// Returns an empty list if the class enumerator returns a nonzero HRESULT or no enumerator.
    /// </summary>
    public static List<CameraDevice> Enumerate()
    {
        var result = new List<CameraDevice>();
        object? enumerator = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? monikerEnum = null;
        // DirectShow exists only on Windows; elsewhere the test source of the camera stand-in (stubs/TestCamera) is listed.
        if (!OperatingSystem.IsWindows()) return TestCameraSource.List();
        try
        {
            enumerator = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86"), true)!)!;
            Guid category = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
            if (((ICreateDevEnum)enumerator).CreateClassEnumerator(ref category, out monikerEnum, 0) != 0 || monikerEnum is null) return result;
            var monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            int index = 0;
            // Next returns 0 while a moniker was fetched; index counts monikers in enumeration
            // order, starting at 0.
            while (monikerEnum.Next(1, monikers, IntPtr.Zero) == 0)
            {
                object? property = null;
                try
                {
                    Guid propertyIid = typeof(IPropertyBag).GUID; monikers[0].BindToStorage(null, null, ref propertyIid, out property);
                    var bag = (IPropertyBag)property!;
                    bag.Read("FriendlyName", out object nameValue, IntPtr.Zero);
                    bag.Read("DevicePath", out object pathValue, IntPtr.Zero);
                    // A null name falls back to a numbered label, and a null path becomes an empty
                    // string. Read's HRESULTs are ignored.
                    result.Add(new(index, nameValue?.ToString() ?? $"Videóbemenet {index}", Convert.ToString(pathValue) ?? ""));
                }
                finally { if (property is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(property); System.Runtime.InteropServices.Marshal.ReleaseComObject(monikers[0]); index++; }
            }
        }
        finally
        {
            // Both COM objects are released on every path, including the early return.
            if (monikerEnum is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(monikerEnum);
            if (enumerator is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(enumerator);
        }
        return result;
    }
    public static int ResolveIndex(VideoClip clip)
    {
        // Clips without a stored path keep their saved index. Otherwise the device is looked up
        // again by path, ignoring case, and an IOException is thrown if it is not attached.
        if (string.IsNullOrWhiteSpace(clip.CameraDevicePath)) return clip.CameraIndex;
        CameraDevice? match = Enumerate().Find(d => string.Equals(d.DevicePath, clip.CameraDevicePath, StringComparison.OrdinalIgnoreCase));
        return (match ?? throw new IOException("A kiválasztott kamera/videóbemenet nem csatlakozik: " + clip.Name)).Index;
    }
    /// <summary>
    /// PreserveSig on these members returns HRESULTs as ints instead of throwing, which is why
    /// callers compare results with 0.
    /// </summary>
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum { [PreserveSig] int CreateClassEnumerator([In] ref Guid category, out System.Runtime.InteropServices.ComTypes.IEnumMoniker enumerator, int flags); }
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag { [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value, nint errorLog); [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref object value); }
}

#pragma warning restore CA1416
