/*
 * Tests of the Art-Net input, the playback/control settings with sender redundancy, and the output
 * monitor, behind the licence gate: MainForm (or PlaybackEngine) is created directly and run on the
 * shared UI thread under Xvfb, with the app-data folder pointed at a temporary folder. All traffic
 * stays on loopback: the desk is a UdpClient sending ArtDmx to 127.0.0.1, and the redundancy peer
 * listens on 127.0.0.2.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

/// <summary>
/// Shares the MainFormTests collection, so xUnit runs these tests one at a time with the other
/// MainForm tests instead of in parallel.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class ControlOutputTests
{
    /// <summary>
    /// Reaches both public and non-public instance members, because the tests read MainForm's
    /// fields and call its protected handlers directly.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// A misspelt field name fails here with a NullReferenceException, not with a clear message,
    /// and a null field value casts only when T is a reference or nullable type.
    /// </summary>
    static T Get<T>(object owner, string name) => (T)owner.GetType().GetField(name, Any)!.GetValue(owner)!;
    /// <summary>
    /// Exceptions thrown by the invoked method arrive wrapped in a TargetInvocationException, and
    /// GetMethod throws if the name is overloaded.
    /// </summary>
    static object? Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, Any)!.Invoke(owner, args);

    static void InHome(Action body) => TempAppData.Run(_ => body());

    /// <summary>Starts MainForm as StudioStartupContext does after a valid licence, runs body once it is ready, then closes it.</summary>
    static void WithMainForm(Func<MainForm, Task> body)
    {
        Exception? error = null; string? failed = null;
        UiThread.Run(() =>
        {
            MainForm? form = null;
            // The form is declared before it is assigned because both callbacks close over it, so
            // neither may fire inside the constructor, where form is still null. The ready
            // callback posts the body through BeginInvoke, so the body runs on the form's own
            // message loop.
            form = new MainForm(false, false, null, () => form!.BeginInvoke(new Action(async () =>
            {
                // Whatever the body throws is kept for the test thread, and the form is closed
                // either way, so Application.Run returns.
                try { await body(form!); } catch (Exception ex) { error = ex; }
                form!.Close();
            })), message => { failed = message; form!.BeginInvoke(new Action(form.Close)); });
            Application.Run(form);
        }, 180);
        // A startup failure reported through the second callback is checked first, so it is the
        // failure the test shows.
        Assert.Null(failed);
        // Rethrows the UI-thread exception with its original stack trace.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static async Task Until(Func<bool> condition, string what, int seconds = 8)
    {
        // The condition is tested before the deadline, so a condition that becomes true at the
        // last moment still passes. Polling every 50 ms for the default 8 s makes about 160
        // checks.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > until) throw new TimeoutException(what);
    }

    /// <summary>
    /// Single throws if no settings tab, or more than one tab, has this title.
    /// </summary>
    static NavigationPage SettingsPage(MainForm form, string title) => Get<NavigationPages>(form, "settingsPages").TabPages.Single(p => p.Text == title);
    /// <summary>
    /// Walks the tree depth first, yielding each control before its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// Raises the Click event through the protected OnClick. Single requires exactly one button
    /// with this text anywhere on the page.
    /// </summary>
    static void Click(Control page, string text) => Call(All(page).OfType<Button>().Single(b => b.Text == text), "OnClick", EventArgs.Empty);

    [Fact]
    public void ArtNetInputFromLoopbackDeskLaunchesCueAndBlacksOut() => InHome(() => WithMainForm(async form =>
    {
        var project = Get<StudioProject>(form, "project");
        var page = SettingsPage(form, "Art-Net bemenet");
        ((RemoteControlSettings)All(page).OfType<PropertyGrid>().First().SelectedObject).Enabled = true;
        var adapters = All(page).OfType<ComboBox>().First(c => c.Items.OfType<NetworkAdapter>().Any());
        // Binds the input to the loopback adapter, because the desk below sends to 127.0.0.1.
        adapters.SelectedItem = adapters.Items.OfType<NetworkAdapter>().First(a => a.Address == "127.0.0.1");
        Click(page, "Bemenet alkalmazása");
        await Until(() => Get<ArtNetControlInput?>(form, "remoteInput") is not null, "A bemenet nem indult el.");
        Assert.Equal("127.0.0.1", project.NetworkSettings.LocalIp);
        // Before any packet the mode is not Show, so the later wait proves that the packet changed
        // it.
        Assert.NotEqual(PlaybackMode.Show, Get<PlaybackMode>(form, "mode"));
        using var desk = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, ArtNetPacket.Port);
        var start = project.RemoteControl.StartChannel;
        // Builds DMX data that ends at the fourth channel from start, with every earlier channel
        // zero. For start 1 and Channels(1, 0) this gives [0, 1, 1, 0]: index start-1 is the first
        // channel, and index start+2 is the blackout channel.
        byte[] Channels(byte trigger, byte black) { var data = new byte[start + 3]; data[start - 1] = 0; data[start] = 1; data[start + 1] = trigger; data[start + 2] = black; return data; }
        // Cue 1 with a trigger launches the first cue of the active show on the grid.
        await desk.SendAsync(ArtNetPacket.Dmx(project.RemoteControl.Universe, 1, Channels(1, 0)), target);
        await Until(() => Get<PlaybackMode>(form, "mode") == PlaybackMode.Show && Get<int>(form, "heldBoardSequence") == 0, "A cue nem indult el.");
        Assert.False(Get<bool>(form, "blackout"));
        // The fourth channel at 255 blacks the output out.
        await desk.SendAsync(ArtNetPacket.Dmx(project.RemoteControl.Universe, 2, Channels(1, 255)), target);
        await Until(() => Get<bool>(form, "blackout"), "A blackout nem érkezett meg.");
        // Awaits the form's colour wait with a predicate that holds only for the default
        // PixelColor, so the blackout must reach the output itself.
        await (Task)Call(form, "WaitColorAsync", new Func<PixelColor, bool>(c => c == default))!;
    }));

    [Fact]
    public void PerformanceSettingsApplyToTheEngine() => InHome(() => WithMainForm(async form =>
    {
        var page = SettingsPage(form, "Lejátszás / Vezérlés");
        // Before the change the engine reports that it is below the GPU threshold.
        Assert.Contains("GPU küszöb alatt", Get<PlaybackEngine>(form, "engine").Status.Performance);
        ((PerformanceSettings)All(page).OfType<PropertyGrid>().First().SelectedObject).GpuEffects = false;
        Get<StudioProject>(form, "project").OutputSettings.Fps = 5;
        var before = Get<PlaybackEngine>(form, "engine");
        Click(page, "Beállítások alkalmazása");
        // Applying the settings replaces the engine, so the wait needs a new instance that also
        // reports the GPU as switched off.
        await Until(() => Get<PlaybackEngine?>(form, "engine") is { } now && now != before && now.Status.Performance.Contains("GPU: kikapcsolva"), "A GPU-beállítás nem jutott el a motorhoz.");
        await Task.Delay(2500);
        // The 2.5 s pause gives the new engine time to measure its rate. The range 1 to 6 allows
        // for measurement spread around the 5 fps set above.
        Assert.InRange(Get<PlaybackEngine>(form, "engine").Status.Fps, 1, 6);
    }));

    [Fact]
    public void StandbySenderTransmitsOnlyAfterThePrimaryHeartbeatStops() => InHome(() =>
    {
        var previousKey = Environment.GetEnvironmentVariable("LEDSTUDIO_REDUNDANCY_KEY");
        // Sets a fresh 64-hex-digit value made from two GUIDs; the finally block restores the
        // previous value even when the test fails.
        Environment.SetEnvironmentVariable("LEDSTUDIO_REDUNDANCY_KEY", Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
        // Runs the async body on the thread pool and blocks on it.
        try { Task.Run(StandbyTakesOverAsync).GetAwaiter().GetResult(); }
        finally { Environment.SetEnvironmentVariable("LEDSTUDIO_REDUNDANCY_KEY", previousKey); }
    });

    static async Task StandbyTakesOverAsync()
    {
        // This machine's instance is the standby on 127.0.0.1; the primary's coordinator runs on
        // 127.0.0.2, the only other loopback address a second sender can bind here.
        var project = StudioProject.Demo();
        project.NetworkSettings.LocalIp = "127.0.0.1"; project.NetworkSettings.SubnetMask = "255.0.0.0";
        foreach (var controller in project.Controllers) controller.IpAddress = "127.0.0.2";
        project.OutputSettings.DryRun = false;
        project.OutputSettings.Redundancy = new() { Role = SenderRole.Standby, PeerIp = "127.0.0.2", TakeoverDelayMs = 1500 };
        // The test is only meaningful if the validator accepts this redundancy setup without
        // errors.
        Assert.DoesNotContain(ProjectValidator.Validate(project), issue => issue.Severity == Severity.Error);
        // The primary is created before the engine, so the standby sees a live peer from its
        // start.
        var primary = new SenderRedundancy("127.0.0.2", new() { Role = SenderRole.Primary, PeerIp = "127.0.0.1", TakeoverDelayMs = 1500 });
        using var log = new StudioLog();
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var engine = new PlaybackEngine(project, log, socket);
        try
        {
            engine.SetCommand(new(PlaybackMode.Effect, project.Effects[0], null!, new TestSettings(), 0, true, false, false, true, 0, 0));
            await Task.Delay(2500);
            Assert.True(engine.Status.Fps > 0);
            Assert.Equal(0, engine.Status.Packets);
            // Frames are rendered, but no packet leaves while the primary is alive.
            Assert.EndsWith("Standby / várakozik", engine.NetworkDiagnostics);
            // Stopping the primary should let the standby take over after the 1500 ms takeover
            // delay, well inside Until's 8 s.
            await primary.DisposeAsync();
            await Until(() => engine.Status.Packets > 0, "A tartalék küldő nem vette át a küldést.");
        }
        finally { await engine.DisposeAsync(); }
    }

    [Fact]
    public void OutputMonitorAutoStartsOnTheChosenScreenDrawsAndClosesOnEsc() => InHome(() =>
    {
        Screen screen = null!;
        // Screens are read on the UI thread, and the last one is chosen.
        UiThread.Run(() => screen = Screen.AllScreens.Last());
        // Saved before MainForm is created, so the form finds the auto-start settings when it
        // starts.
        new AppSettings { OutputMonitorAutoStart = true, OutputMonitorDisplay = screen.DeviceName }.Save();
        WithMainForm(async form =>
        {
            var monitor = Get<OutputMonitor?>(form, "outputMonitor")!;
            Assert.NotNull(monitor);
            Assert.True(monitor.Visible);
            Assert.Equal(screen.Bounds, monitor.Bounds);
            // Samples every seventh pixel in reading order: i*7 becomes x = i*7 % width and y =
            // i*7 / width. A 320x180 frame gives 8228 samples, and the wait ends at the first one
            // that is not black.
            await Until(() => Get<Bitmap?>(monitor, "bitmap") is { } frame && Enumerable.Range(0, frame.Width * frame.Height / 7).Any(i => frame.GetPixel(i * 7 % frame.Width, i * 7 / frame.Width).ToArgb() != Color.Black.ToArgb()), "A monitor nem rajzolta ki a képet.");
            Call(monitor, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            // Checked right after the key, so Escape must dispose the monitor synchronously.
            Assert.True(monitor.IsDisposed);
        });
    });
}
