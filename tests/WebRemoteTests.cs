/*
 * Tests of the web link ("Webes kapcsolat") behind the licence gate: MainForm is created the way
 * StudioStartupContext creates it after a valid licence, with web-remote.json pointing SiteUrl at
 * the service stand-in (stubs/WebRemoteStub) on 127.0.0.1. The page's own buttons pair and unlink;
 * commands are queued in the stand-in and their acks read back from it. The app-data folder is a
 * temporary one for each run.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Stubs;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

[Collection(nameof(MainFormTests))]
public sealed class WebRemoteTests
{
    /// <summary>
    /// Fragment shared by the board commands: the boardRevision placeholder and show index 0,
    /// inserted after an opening brace.
    /// </summary>
    const string Board = "\"boardRevision\":\"${boardRevision}\",\"show\":0";

    [Fact]
    public void EveryCommandKindRunsInTheStudioAndIsAcknowledged() => WithPairedStudio(true, (stub, form) =>
    {
        Assert.NotNull(stub.Registration);
        // The single Image source is the picture imported during setup; its id is used for
        // video.select.
        var picture = (string)stub.Snapshot!["sources"]!.AsArray().Single(s => (string?)s!["kind"] == "Image")!["id"]!;
        (string Kind, string Payload)[] commands =
        [
            ("effect.create", "{\"revision\":\"${revision}\",\"type\":\"${effectTypes.0}\"}"),
            ("show.create", "{\"boardRevision\":\"${boardRevision}\",\"name\":\"Távoli show\"}"),
            ("show.options", "{" + Board + ",\"autoAdvance\":true,\"loopShow\":true}"),
            ("cue.add", "{" + Board + ",\"id\":\"${sources.0.id}\"}"),
            ("cue.move", "{" + Board + ",\"sequence\":2,\"to\":1}"),
            ("cue.update", "{" + Board + ",\"sequence\":1,\"name\":\"Nyitó\",\"duration\":5,\"fadeIn\":0,\"fadeOut\":0,\"speedMultiplier\":1,\"brightness\":1,\"loopCount\":1}"),
            ("cue.remove", "{" + Board + ",\"sequence\":2}"),
            ("settings.patch", "{\"revision\":\"${revision}\",\"changes\":{\"Name\":\"Távoli projekt\"}}"),
            ("output.set", "{\"enabled\":false}"),
            ("effect.select", "{\"effect\":\"${sources.0.id}\"}"),
            ("video.select", "{\"video\":\"" + picture + "\"}"),
            ("playback.play", "{}"), ("playback.pause", "{}"), ("playback.seek", "{\"seconds\":1}"),
            ("playback.blackout", "{\"enabled\":true}"), ("playback.blackout", "{\"enabled\":false}"), ("playback.stop", "{}"),
            ("cue.launch", "{" + Board + ",\"sequence\":1}"),
        ];
        // Each command is run in turn, and its acknowledgement is awaited before the next one is
        // sent; a failure names the kind and the returned message.
        foreach (var (kind, payload) in commands)
        {
            var (success, message) = Run(stub, kind, payload);
            Assert.True(success, kind + ": " + message);
        }
        Until(() => (string?)stub.Snapshot?["projectName"] == "Távoli projekt");
        var show = stub.Snapshot!["shows"]![0]!;
        Assert.Equal("Nyitó", (string?)show["cues"]![0]!["name"]);
        // Of the two cues in show 0, the move and update name one "Nyitó", and removing sequence 2
        // leaves just that one.
        Assert.Single(show["cues"]!.AsArray());
        Assert.True((bool)show["autoAdvance"]!);
        // The show created from the web is added to the existing show.
        Assert.Equal(2, stub.Snapshot["shows"]!.AsArray().Count);
    });

    [Fact]
    public void AShowCreatedFromTheWebIsListedAndLaunchedOnTheBoard() => WithPairedStudio(false, (stub, form) =>
    {
        // Each payload fragment is placed after the boardRevision placeholder; the cue and launch
        // commands target show 1, the show just created.
        foreach (var (kind, payload) in new[] { ("show.create", "\"name\":\"Webes show\""), ("cue.add", "\"show\":1,\"id\":\"${sources.0.id}\""), ("cue.launch", "\"show\":1,\"sequence\":1"), ("show.options", "\"show\":0,\"autoAdvance\":true,\"loopShow\":true") })
        {
            var (success, message) = Run(stub, kind, "{\"boardRevision\":\"${boardRevision}\"," + payload + "}");
            Assert.True(success, kind + ": " + message);
        }
        var board = Field<NavigationPages>(form, "tabs").TabPages.Cast<NavigationPage>().Single(p => p.Text == "Cue rács");
        // Waits until the board's show selector lists both shows and has show 1 selected after the
        // launch.
        Until(() => All(board).OfType<ComboBox>().Single(c => c.Items.OfType<Show>().Any()) is { Items.Count: 2, SelectedIndex: 1 });
        Assert.Single(All(board).OfType<ClipTile>().Where(t => t.DragData is { SequenceIndex: >= 0 }));
    });

    [Fact]
    public void DisallowedAndReplayedCommandsAreRefused() => WithPairedStudio(false, (stub, form) =>
    {
        // Setup disallowed output control for this test, so the command is refused with that exact
        // message.
        Assert.Equal((false, "A kimenet távoli vezérlése helyben tiltott."), Run(stub, "output.set", "{\"enabled\":true}"));
        var first = stub.Enqueue("playback.stop");
        Until(() => first.Ack.IsCompleted);
        Assert.True(first.Ack.Result.Success, first.Ack.Result.Message);
        // Sending the first command's id again must be acknowledged as a replay, not run a second
        // time.
        var replay = stub.Enqueue("playback.stop", "{}", first.Id);
        Until(() => replay.Ack.IsCompleted);
        Assert.Equal((false, "Már feldolgozott parancs; nem ismételtük meg."), replay.Ack.Result);
        Click(form, "Társítás leválasztása a profilról");
        Assert.False(stub.Paired);
    });

    static (bool Success, string Message) Run(WebRemoteStub stub, string kind, string payload)
    {
        var queued = stub.Enqueue(kind, payload);
        Until(() => queued.Ack.IsCompleted);
        return queued.Ack.Result;
    }

    /// <summary>
    /// Starts the stand-in on a free loopback port, saves the link's options pointing at it (output
    /// control as asked) in a fresh app-data folder, imports one picture (a source with a
    /// thumbnail), opens MainForm and pairs through the page's button.
    /// </summary>
    static void WithPairedStudio(bool allowOutput, Action<WebRemoteStub, MainForm> body) => TempAppData.Run(home =>
    {
        UiThread.Run(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using var stub = new WebRemoteStub(port);
            WebRemoteIdentity.Load();
            new WebRemoteOptions { Enabled = true, SiteUrl = stub.Site, AllowSettings = true, AllowPlayback = true, AllowOutput = allowOutput }.Save();
            var picture = Path.Combine(home, "kep.png");
            // The 32 by 16 orange PNG is imported below as an image source with a thumbnail.
            using (var bitmap = new Bitmap(32, 16)) { using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Orange); bitmap.Save(picture, ImageFormat.Png); }
            var ready = false; string? failed = null;
            var form = new MainForm(false, false, null, () => ready = true, message => failed = message);
            form.Show();
            try
            {
                Until(() => ready || failed != null);
                Assert.Null(failed);
                // Invokes the non-public ImportMediaAsync with the picture's path and true, and
                // waits for its task.
                var import = (Task)typeof(MainForm).GetMethod("ImportMediaAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [new[] { picture }, true])!;
                Until(() => import.IsCompleted);
                Click(form, "Új párosítási kód és QR-kód (15 perc)");
                Assert.True(stub.Paired);
                Assert.Equal(stub.PairCode, Field<TextBox>(form, "webPairCode").Text);
                Assert.NotNull(Field<PictureBox>(form, "webQr").Image);
                Until(() => stub.Snapshot != null && stub.Thumbnails.Count > 0);
                body(stub, form);
            }
            finally { form.Close(); Until(() => form.IsDisposed); }
        }, 180);
    });

    static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Selecting the page by title makes its controls live in the settings window, which is then
    /// searched for buttons.
    /// </summary>
    static Control Window(MainForm form)
    {
        typeof(MainForm).GetMethod("SelectPage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, ["Webes kapcsolat"]);
        return Field<Control>(form, "settingsWindow");
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Clicks a button of the web page and waits until its action has finished.</summary>
    static void Click(MainForm form, string text)
    {
        var button = All(Window(form)).OfType<Button>().Single(b => b.Text == text);
        button.PerformClick();
        Until(() => button.IsDisposed || button.Enabled);
    }

    static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Every wait here has a fixed 30-second limit; DoEvents keeps the form and its
            // callbacks running while polling.
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
            Application.DoEvents(); Thread.Sleep(10);
        }
    }
}
