/*
 * Tests of the "Videó / Kamera" and "Képek" pages behind the licence gate (issue 7): MainForm is created the way
 * StudioStartupContext creates it after a valid licence, on the shared UI thread, with the app-data folder in a
 * temporary folder. Videos are written here with OpenCV's VideoWriter (MJPG .avi), pictures with GDI+, and they come in
 * through the pages' import methods, which the file and folder dialogs hand their paths to. The camera is the camera
 * stand-in (stubs/TestCamera). The self-tests go through Program.RunDiagnosticsAsync as the startup calls it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using OpenCvSharp;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

/// <summary>
/// Joins the collection defined in MainFormTests, which turns off parallel runs, so these form
/// tests never run at the same time as the other MainForm tests.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class MediaClipsTests
{
    /// <summary>
    /// Static is included because the same flags also find the static Program.RunDiagnosticsAsync
    /// in the self-test, as well as MainForm's private instance fields and methods.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    [Fact]
    public void FilesAndAFolderImportAsClipsWhoseEditsAndDeletionReachTheProject() => Run((form, dir) =>
    {
        // A 64×36 clip of 50 frames at 25 fps, so its expected duration below is 50 / 25 = 2.0 s.
        var video = Video(dir, "piros", Scalar.Red);
        // A file with a video extension but text content; the assertions expect it to produce one
        // validation message and no clip.
        File.WriteAllText(Path.Combine(dir, "hibas.avi"), "nem videó");
        Directory.CreateDirectory(Path.Combine(dir, "kepek", "al"));
        Picture(Path.Combine(dir, "kepek", "zold-kek.png"), ImageFormat.Png);
        Picture(Path.Combine(dir, "kepek", "al", "foto.jpg"), ImageFormat.Jpeg);
        File.WriteAllText(Path.Combine(dir, "kepek", "leiras.txt"), "");
        // The second argument false sends both paths down the video import.
        Import(form, [video, Path.Combine(dir, "hibas.avi")], false);
        // Imports the pictures that FindImages returns for the folder with true, including the one
        // in the "al" sub-folder; the .txt file is not among the clips the assertion expects.
        Import(form, MediaImporter.FindImages(Path.Combine(dir, "kepek"), true), true);
        // The same video path a second time; the expected list still holds "piros" only once, so a
        // repeated import adds no second clip.
        Import(form, [video], false);
        var project = Get<StudioProject>(form, "project");
        // Pictures come in as 40×20 with duration 0; the expected order puts "foto" from the
        // sub-folder before "zold-kek".
        Assert.Equal([("piros", VideoSourceKind.File, 64, 36, 2.0), ("foto", VideoSourceKind.Image, 40, 20, 0), ("zold-kek", VideoSourceKind.Image, 40, 20, 0)],
            project.Videos.Select(v => (v.Name, v.SourceKind, v.SourceWidth, v.SourceHeight, v.SourceDuration)));
        Assert.All(project.Videos, v =>
        {
            // Every clip carries a JPEG thumbnail; FF D8 is the JPEG start-of-image marker, and
            // the expected size is 160×90.
            var jpeg = Convert.FromBase64String(v.ThumbnailBase64);
            // Only the one of OpenCV and GDI+ that loaded first in this process reads JPEG (see FileImportService).
            using var decoded = Cv2.ImDecode(jpeg, ImreadModes.Color);
            // An empty Mat means OpenCV could not decode it, so GDI+ reads the size instead.
            var size = decoded.Empty() ? Image.FromStream(new MemoryStream(jpeg)).Size : new System.Drawing.Size(decoded.Width, decoded.Height);
            Assert.Equal((0xFF, 0xD8, new System.Drawing.Size(160, 90)), (jpeg[0], jpeg[1], size));
        });
        // Single with a predicate asserts that exactly one message names the broken file.
        Assert.Single(Get<ListBox>(form, "validation").Items.Cast<object>(), m => m.ToString()!.Contains("hibas.avi"));

        Open(form, "Videó / Kamera");
        // The video tile shows its name, then its size and its duration with one decimal.
        Assert.Equal([$"piros {64}×{36} • {2.0:F1} s"], Tiles(form).Select(t => t.Caption + " " + t.Detail));
        // OnClick is protected, so Raise calls it by reflection; selecting the tile puts that clip
        // into the page's property grid for Edit.
        Raise(Tiles(form)[0], "OnClick");
        Edit(form, "Rotation", 90);
        Assert.Equal(90, project.Videos[0].Rotation);
        Open(form, "Képek");
        // The pictures page lists only the two image clips, in project order.
        Assert.Equal(["foto Állókép • 40×20", "zold-kek Állókép • 40×20"], Tiles(form).Select(t => t.Caption + " " + t.Detail));
        // Tile 1 is "zold-kek", which is project.Videos[2], so the flip below lands on that clip.
        Raise(Tiles(form)[1], "OnClick");
        Edit(form, "FlipHorizontal", true);
        Assert.True(project.Videos[2].FlipHorizontal);

        // Cues 1 and 3 play the picture; deleting it takes them along and renumbers the show.
        var picture = project.Videos[2].Id;
        // With the demo's cue at index 0, the cues become [effect, picture, video, picture].
        project.Cues.AddRange([new() { SourceId = picture, Type = CueType.Video }, new() { Name = "videó", SourceId = project.Videos[0].Id, Type = CueType.Video }, new() { SourceId = picture, Type = CueType.Video }]);
        project.Shows[0].CueIndices.AddRange([1, 2, 3]); // the demo show plays cue 0
        // Deletes the picture still selected from the tile click above.
        Click(form, "Kijelölt kép törlése");
        Assert.Equal(["piros", "foto"], project.Videos.Select(v => v.Name));
        // Both picture cues are gone and the video cue moves from index 2 to 1, so the show's [0,
        // 1, 2, 3] becomes [0, 1].
        Assert.Equal([CueType.Effect, CueType.Video], project.Cues.Select(c => c.Type));
        Assert.Equal([0, 1], project.Shows[0].CueIndices);
        Assert.Equal("videó", project.Cues[1].Name);
    });

    [Fact]
    public void VideoAndPictureCuesAndTakesRenderTheirFramesBlindAndLive() => Run((form, dir) =>
    {
        // One red video and one picture whose left half is green and right half blue.
        Import(form, [Video(dir, "piros", Scalar.Red)], false);
        Import(form, [Picture(Path.Combine(dir, "zold-kek.png"), ImageFormat.Png)], true);
        Assert.Equal(2, Get<StudioProject>(form, "project").Videos.Count);
        Open(form, "Cue rács");
        // A tile with a negative SequenceIndex is a library tile, not a board cue; it is matched
        // to the clip by SourceId.
        Raise(Tiles(form).First(t => t.DragData is { Type: CueType.Video, SequenceIndex: < 0 } && t.DragData.SourceId == Get<StudioProject>(form, "project").Videos[0].Id), "OnClick");
        // Share above .9 means more than 90% of the output pixels count as red.
        Until(() => Share(Frame(form, "engine"), Red) > .9);
        // Clicking the picture's tile should replace the red video on the output with green and
        // blue halves.
        Raise(Tiles(form).First(t => t.DragData is { Type: CueType.Video, SequenceIndex: < 0 } && t.DragData.SourceId == Get<StudioProject>(form, "project").Videos[1].Id), "OnClick");
        Until(() => Halves(form, "engine") == (Green, Blue));

        // BLIND: a clicked clip plays in the page preview only; TAKE puts it on the output.
        Open(form, "Videó / Kamera");
        // On this page the clip plays in "editorEngine" only; the next assertions check that
        // "engine" still shows the picture.
        Raise(Tiles(form)[0], "OnClick");
        Until(() => Share(Frame(form, "editorEngine"), Red) > .9);
        Assert.Equal(Blue, Halves(form, "engine").Right);
        // Click waits until the button is enabled again and the operation gate is free.
        Click(form, "TAKE / Kimenetre");
        Until(() => Share(Frame(form, "engine"), Red) > .9);
        // LIVE: property edits reach the output at once.
        Page(form).OfType<CheckBox>().Single(c => c.Text.StartsWith("BLIND")).Checked = true;
        // Brightness 0 should leave at least 99% of the output pixels at zero in all three
        // channels.
        Edit(form, "Brightness", 0d);
        Until(() => Share(Frame(form, "engine"), c => c.R + c.G + c.B == 0) > .99);

        Open(form, "Képek");
        // The pictures page holds one tile, the green and blue picture.
        Raise(Tiles(form)[0], "OnClick");
        Click(form, "TAKE / Kimenetre");
        Until(() => Halves(form, "engine") == (Green, Blue));
        Edit(form, "FlipHorizontal", true);
        // A horizontal flip swaps the two halves on the output.
        Until(() => Halves(form, "engine") == (Blue, Green));
    });

    [Fact]
    public void TheStandInCameraBecomesALiveClipThatPlays() => Run((form, dir) =>
    {
        Open(form, "Videó / Kamera");
        // Pressing the camera button opens a modal dialog that blocks Click, so this timer,
        // ticking inside the dialog's message loop, finds the dialog and presses its add button.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Kamera / élő videóbemenet" && f.Visible) is not Form dialog) return;
            // Stopped before clicking so that later ticks do not press the button again.
            timer.Stop(); All(dialog).OfType<Button>().Single(b => b.Text == "Hozzáadás és élőkép indítása").PerformClick();
        };
        timer.Start();
        Click(form, "Kamera / videóbemenet");
        // Single asserts that the camera is the only clip.
        var camera = Get<StudioProject>(form, "project").Videos.Single();
        Assert.Equal((VideoSourceKind.Camera, "Tesztkamera (videófájl)", 0), (camera.SourceKind, camera.Name, camera.CameraIndex));
        Assert.Equal("Élő kamera / videóbemenet", Tiles(form).Single().Detail);
        // Dividing each channel by 100 gives buckets 0 to 2, so (255, 0, 0) becomes (2, 0, 0);
        // four or more distinct buckets means the preview shows varied frames, not one flat
        // colour.
        Until(() => Frame(form, "editorEngine").Select(c => (c.R / 100, c.G / 100, c.B / 100)).Distinct().Count() >= 4);
        Click(form, "TAKE / Kimenetre");
        Until(() => Frame(form, "engine").Select(c => (c.R / 100, c.G / 100, c.B / 100)).Distinct().Count() >= 4);
    });

    [Fact]
    public async Task VideoPlaybackAndCameraSelfTestsWriteTheirJson()
    {
        // No form is needed here, so the test makes its own temporary folder for the video.
        var dir = Path.Combine(Path.GetTempPath(), "ledstudio-media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var video = Video(dir, "teszt", Scalar.Red);
            // The first two self-tests take the video path, and the camera test takes no argument.
            foreach (var args in new[] { ["--video-performance-self-test", video], ["--playback-performance-self-test", video], new[] { "--camera-self-test" } })
                Assert.True(await (Task<bool>)typeof(MainForm).Assembly.GetType("LedMatrixArtNetStudio.WinForms.Program")!.GetMethod("RunDiagnosticsAsync", Private)!.Invoke(null, [args])!);
            // The self-tests write their results under the application's base directory, and the
            // files are read from there.
            JsonElement Json(string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file))).RootElement;
            var decode = Json("performance-test/video.json").EnumerateArray().First();
            Assert.Equal((64, 36, 49), (decode.GetProperty("Width").GetInt32(), decode.GetProperty("Height").GetInt32(), decode.GetProperty("Frames").GetInt32()));
            var playback = Json("performance-test/playback.json");
            // The JSON text is the failure message, so a failing run shows the whole result.
            Assert.True(playback.GetProperty("Samples").GetInt32() > 100 && playback.GetProperty("ExactFrames").GetInt32() > 0, playback.ToString());
            var camera = Json("camera-test/result.json").EnumerateArray().Single();
            Assert.True(camera.GetProperty("Success").GetBoolean() && camera.GetProperty("CaptureWidth").GetInt32() == 320, camera.ToString());
        }
        finally { Directory.Delete(dir, true); }
    }

    // ----- media, frames and driving -----

    static readonly Func<PixelColor, bool> Red = c => c.R > 200 && c.G < 60 && c.B < 60;
    /// <summary>
    /// Pure colours to compare with the thresholded quarters that Halves returns.
    /// </summary>
    static readonly Color Green = Color.FromArgb(0, 255, 0), Blue = Color.FromArgb(0, 0, 255);

    /// <summary>A 64×36 MJPG video of one colour, 50 frames at 25 fps.</summary>
    static string Video(string dir, string name, Scalar colour)
    {
        var path = Path.Combine(dir, name + ".avi");
        // FourCC MJPG at 25 fps; OpenCvSharp's Size takes width then height.
        using var writer = new VideoWriter(path, FourCC.MJPG, 25, new OpenCvSharp.Size(64, 36));
        // Mat takes rows (height) first, so 36, 64 is a 64×36 frame; Scalar channels are in BGR
        // order.
        using var frame = new Mat(36, 64, MatType.CV_8UC3, colour);
        for (int i = 0; i < 50; i++) writer.Write(frame);
        return path;
    }

    /// <summary>A 40×20 picture, green on the left half, blue on the right. Only the one of GDI+ and OpenCV
    /// that loaded first in this process writes JPEG (see FileImportService), so GDI+ tries first.</summary>
    static string Picture(string path, ImageFormat format)
    {
        // In OpenCV's BGR order Scalar(255, 0, 0) is blue, so the whole picture starts blue.
        using var image = new Mat(20, 40, MatType.CV_8UC3, new Scalar(255, 0, 0));
        // Rect(x, y, width, height) covers the left 20 of the 40 columns, which turn green.
        image[new Rect(0, 0, 20, 20)].SetTo(new Scalar(0, 255, 0));
        // Encodes to PNG with OpenCV, reloads it through GDI+ and saves it in the requested
        // format; if any step throws, ImWrite saves it instead and picks the format from the
        // extension.
        try { Cv2.ImEncode(".png", image, out var png); using var bitmap = Image.FromStream(new MemoryStream(png)); bitmap.Save(path, format); }
        catch (Exception) { Cv2.ImWrite(path, image); }
        return path;
    }

    static PixelColor[] Frame(MainForm form, string engine)
    {
        var source = Get<PlaybackEngine>(form, engine);
        // One entry per cell of the engine's mapping, row by row, which CopyPreview fills with the
        // current preview.
        var frame = new PixelColor[source.Mapping.Width * source.Mapping.Height];
        source.CopyPreview(frame);
        return frame;
    }

    /// <summary>
    /// The fraction of pixels that pass the test; 900 of 1000 gives .9.
    /// </summary>
    static double Share(PixelColor[] frame, Func<PixelColor, bool> test) => frame.Count(test) / (double)frame.Length;

    /// <summary>The colour of the left and right quarters of the LED frame, when one colour fills each.</summary>
    static (Color Left, Color Right) Halves(MainForm form, string engine)
    {
        var frame = Frame(form, engine); int width = Get<PlaybackEngine>(form, engine).Mapping.Width;
        // Uses only the outer quarter columns: with width 16, the left one is columns 0–3 (i % 16
        // < 4) and the right one 12–15. Channels above 150 become 255, the rest 0. A quarter with
        // more than one resulting colour gives Color.Empty, which matches neither Green nor Blue.
        Color Quarter(bool left) { var colours = frame.Where((_, i) => left ? i % width < width / 4 : i % width >= width - width / 4).Select(c => Color.FromArgb(c.R > 150 ? 255 : 0, c.G > 150 ? 255 : 0, c.B > 150 ? 255 : 0)).Distinct().ToArray(); return colours.Length == 1 ? colours[0] : Color.Empty; }
        return (Quarter(true), Quarter(false));
    }

    /// <summary>
    /// Reads a private field of MainForm by name; a wrong name throws instead of returning null.
    /// </summary>
    static T Get<T>(MainForm form, string field) => (T)typeof(MainForm).GetField(field, Private)!.GetValue(form)!;
    /// <summary>
    /// Every descendant of root, depth-first, each control before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// Only the selected tab of "tabs" is searched, so lookups find controls of the open page.
    /// </summary>
    static IEnumerable<Control> Page(MainForm form) => All(Get<NavigationPages>(form, "tabs").SelectedTab!);
    static ClipTile[] Tiles(MainForm form) => [.. Page(form).OfType<ClipTile>()];

    /// <summary>
    /// SelectPage is private, so it is called by reflection, then messages are pumped for 50 ms so
    /// the page can build.
    /// </summary>
    static void Open(MainForm form, string title) { typeof(MainForm).GetMethod("SelectPage", Private)!.Invoke(form, [title]); Wait(50); }
    static void Raise(Control control, string handler) { typeof(Control).GetMethod(handler, Private)!.Invoke(control, [EventArgs.Empty]); Idle(control.FindForm() as MainForm); }

    static void Import(MainForm form, string[] files, bool images)
    {
        // Explicit parameter types pick the ImportMediaAsync overload that takes paths and the
        // image flag.
        var task = (Task)typeof(MainForm).GetMethod("ImportMediaAsync", Private, null, [typeof(IEnumerable<string>), typeof(bool)], null)!.Invoke(form, [files, images])!;
        // The import continues on this UI thread, so messages must be pumped while waiting; a
        // blocking wait would never finish. It allows up to 60 s.
        Until(() => task.IsCompleted, 60);
        // GetResult rethrows any exception from the import so the test fails with it.
        task.GetAwaiter().GetResult();
    }

    /// <summary>Clicks a button of the open page and waits until its action has finished.</summary>
    static void Click(MainForm form, string text)
    {
        var button = Page(form).OfType<Button>().First(b => b.Text == text);
        button.PerformClick();
        // The page either disables the button while its action runs or rebuilds and disposes it,
        // so either sign ends the wait.
        Until(() => button.IsDisposed || button.Enabled);
        Idle(form);
    }

    /// <summary>Sets a property of the page's media grid as the grid would, and raises the grid's change event.</summary>
    static void Edit(MainForm form, string property, object value)
    {
        // Finds the grid that shows a clip, or an object that describes its own properties.
        var grid = Page(form).OfType<PropertyGrid>().Single(g => g.SelectedObject is VideoClip or ICustomTypeDescriptor);
        // TypeDescriptor also finds properties an ICustomTypeDescriptor provides, which plain
        // reflection would miss; the old value is kept for the event.
        var descriptor = TypeDescriptor.GetProperties(grid.SelectedObject!)[property]!; var old = descriptor.GetValue(grid.SelectedObject);
        descriptor.SetValue(grid.SelectedObject, value);
        // OnPropertyValueChanged is protected, so it is raised by reflection with the old value,
        // as the grid would after a user edit.
        typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", Private)!.Invoke(grid, [new PropertyValueChangedEventArgs(null, old)]);
        Idle(form);
    }

    /// <summary>
    /// Waits until the form's "operation" semaphore is back at count 1, so no page action is still
    /// running.
    /// </summary>
    static void Idle(MainForm? form) { Wait(50); if (form != null) Until(() => Get<SemaphoreSlim>(form, "operation").CurrentCount == 1); }
    /// <summary>
    /// Pumps messages while it waits, so timers, BeginInvoke calls and async continuations on this
    /// thread keep running.
    /// </summary>
    static void Wait(int milliseconds) { var clock = Stopwatch.StartNew(); while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); } }

    /// <summary>
    /// The compiler fills in the caller's source line, and the timeout message shows where the wait
    /// was made.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 20, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException($"Lejárt a várakozás ({line}. sor).");
            // Pumps and sleeps 5 ms between checks, so the condition is re-checked while UI work
            // goes on.
            Application.DoEvents(); Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Runs on the shared UI thread with 240 s in total, with the app-data folder in a temporary
    /// home.
    /// </summary>
    static void Run(Action<MainForm, string> body) => UiThread.Run(() => TempAppData.Run(home =>
    {
        // The home folder is created first because the tests write their media files into it.
        Directory.CreateDirectory(home);
        var ready = false; string? failed = null;
        // No progress callback; the other two callbacks record when loading has finished or why it
        // failed.
        var form = new MainForm(false, false, null, () => ready = true, message => failed = message);
        try
        {
            // Show, not Application.Run, so the body keeps control and pumps messages itself
            // through Until and Wait.
            form.Show();
            // Loading the project can take a while, so up to 120 s is allowed.
            Until(() => ready || failed != null, 120);
            Assert.Null(failed);
            body(form, home);
        }
        finally { form.Close(); }
    }), 240);
}
