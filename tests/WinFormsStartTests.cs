/*
 * Tests of the start path in front of the licence gate. The licence service is a closed port on
 * the loopback address and the key store a registry path that holds nothing, so no key exists and
 * nothing may pass: the activation dialog answers an empty key with its own message and a key with
 * the service-unreachable message, and a headless start ends with exit code 1 instead of waiting
 * at the dialog. Media import and the playback probe read through OpenCV (a video written here).
 * The start classes are internal, so they are reached by name. UiThread, which every Form test in
 * this project needs under Mono, is at the end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

public class WinFormsStartTests
{
    [Fact]
    public void ActivationWithUnreachableServiceLetsNothingPass() => UiThread.Run(() =>
    {
        var store = (RegistryLicenceStore)New("RegistryLicenceStore", @"Software\LedMatrixArtNetStudio.Tests\" + Guid.NewGuid().ToString("N"));
        using var form = (Form)New("LicenceActivationForm", null, UnreachableSession(store));
        form.Show();
        Assert.Equal("Adja meg a licenckulcsot.", Activate(form, ""));
        Assert.StartsWith("A licencszolgáltatás nem érhető el.", Activate(form, "ABCD-1234"));
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        Assert.Null(store.Load());
    });

    [Fact]
    public void HeadlessStartWithoutLicenceEndsWithExitCode1() => UiThread.Run(() =>
    {
        var store = New("RegistryLicenceStore", @"Software\LedMatrixArtNetStudio.Tests\" + Guid.NewGuid().ToString("N"));
        try
        {
            using var context = (ApplicationContext)New("StudioStartupContext", new[] { "--smoke-test" }, UnreachableSession(store));
            Application.Run(context);
            Assert.Equal(1, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; }
    });

    [Fact]
    public async Task ImportReadsVideoAndImageAndReportsUnreadableFiles()
    {
        var video = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
        try
        {
            using (var writer = new OpenCvSharp.VideoWriter(video, OpenCvSharp.FourCC.MJPG, 25, new OpenCvSharp.Size(64, 36)))
                for (int i = 0; i < 50; i++) { using var frame = new OpenCvSharp.Mat(36, 64, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.Red); writer.Write(frame); }
            var result = await MediaImporter.ImportAsync([video, Path.Combine(AppContext.BaseDirectory, "Assets", "boot-logo.png"), video + ".mp4"], VideoMapping.Fit);
            Assert.Equal([(VideoSourceKind.File, 64, 2.0), (VideoSourceKind.Image, 300, 0.0)], result.Clips.Select(c => (c.SourceKind, c.SourceWidth, c.SourceDuration)));
            Assert.All(result.Clips, c => Assert.NotEmpty(c.ThumbnailBase64));
            Assert.Single(result.Errors);
        }
        finally { File.Delete(video); }
    }

    [Fact]
    public async Task PlaybackProbeOfUnreadableVideoFailsWithReadError()
    {
        var probe = typeof(MainForm).Assembly.GetType("LedMatrixArtNetStudio.WinForms.PerformanceProbe")!;
        var run = (Task)probe.GetMethod("RunPlaybackAsync")!.Invoke(null, [Path.Combine(Path.GetTempPath(), "nincs-ilyen.mp4")])!;
        await Assert.ThrowsAsync<IOException>(() => run);
    }

    static object UnreachableSession(object store)
        => New("LicenceSession", new LicenceClient(new HttpClient(), new Uri("https://127.0.0.1:1/api/check-license.php")), store);

    static object New(string type, params object?[] args) => Activator.CreateInstance(
        typeof(MainForm).Assembly.GetType("LedMatrixArtNetStudio.WinForms." + type)!,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null)!;

    /// <summary>Types the key, clicks Aktiválás, waits for the answer and returns the status text.</summary>
    static string Activate(Form form, string key)
    {
        T Field<T>(string name) => (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        Field<TextBox>("keyInput").Text = key;
        var activate = Field<Button>("activate");
        activate.PerformClick();
        var clock = Stopwatch.StartNew();
        while (!activate.Enabled && clock.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
        return Field<Label>("status").Text;
    }
}

/// <summary>Points the app-data folder (XDG_CONFIG_HOME under Mono) at a fresh temporary folder for one body.</summary>
public static class TempAppData
{
    public static void Run(Action<string> body)
    {
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var home = Path.Combine(Path.GetTempPath(), "ledstudio-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try { body(home); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); try { Directory.Delete(home, true); } catch (IOException) { } }
    }
}

/// <summary>
/// Runs Form tests one at a time on one STA thread shared by the whole test process. Mono's
/// WinForms ties await continuations (WindowsFormsSynchronizationContext posts through one static
/// control) and Application.ExitThread (a quit posted to one process-wide window) to the first UI
/// thread of the process, so a Form test on any other thread hangs.
/// </summary>
public static class UiThread
{
    static readonly BlockingCollection<Action> queue = new();
    // An exception thrown in a UI event fails the running body; unhandled, Mono would show a modal dialog.
    static Exception? uiFailure;
    // Made on the UI thread, so a timed-out body's open dialogs can be closed there and the next body runs.
    static Control? marshal;

    static UiThread()
    {
        Application.ThreadException += (_, e) => uiFailure ??= e.Exception;
        var thread = new Thread(() => { marshal = new Control(); _ = marshal.Handle; foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>A body still running after the timeout (counted from its start) fails the test.</summary>
    public static void Run(Action body, int seconds = 60)
    {
        Exception? failure = null;
        // Not disposed: a body that overran the timeout still sets them later.
        var started = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        // The last body's garbage is finalized before the next starts, so little GDI+ is freed on the finalizer
        // thread while a window draws (under Mono, a run once aborted on a double free in libgdiplus font code there).
        queue.Add(() => { GC.Collect(); GC.WaitForPendingFinalizers(); started.Set(); uiFailure = null; try { body(); failure = uiFailure; } catch (Exception ex) { failure = uiFailure ?? ex; } finally { done.Set(); } });
        started.Wait(TimeSpan.FromMinutes(10));
        if (done.Wait(TimeSpan.FromSeconds(seconds))) { if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw(); return; }
        marshal!.BeginInvoke(new Action(() => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) dialog.Close(); }));
        throw new TimeoutException("A felület nem válaszolt (kattintásra vár?).");
    }
}
