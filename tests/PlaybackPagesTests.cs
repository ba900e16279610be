/*
 * Tests of the playback pages behind the licence gate (issue 6): Effektek, Cue rács, Cue-listák /
 * Időzítés, Cue / Show, Teszt, and playback to Art-Net. MainForm is created the way
 * StudioStartupContext creates it after a valid licence, on the shared UI thread, with the app-data
 * folder in a temporary folder. The pages are driven through their own controls; modal dialogs are
 * answered by a timer. Art-Net output goes to a listener on 127.0.0.16:6454 that stands in for the node.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

/// <summary>
/// Joins the collection defined in MainFormTests, which turns off parallel runs, so these form
/// tests never share the UI thread with other MainForm tests at the same time.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class PlaybackPagesTests
{
    /// <summary>
    /// Covers the palette, the text and PNG overlays, parameter validation and saving, updating,
    /// loading and timing presets on the effects page.
    /// </summary>
    [Fact]
    public void EffectsPageEditsOverlaysAndPresets() => Run(s =>
    {
        // BuildPages is called after the palette is set so the page lists these two colours.
        s.Live.Parameters.Palette = ["FF0000", "0000FF"];
        s.Call("BuildPages");
        s.Open("Effektek");
        s.Controls<ListBox>().Single(l => l.Items.Contains("FF0000")).SelectedIndex = 0;
        s.Click("−");
        // Reads the private command of the preview engine to show that the removed colour reached
        // the preview, not only the list.
        Assert.Equal(["0000FF"], ((PlaybackCommand)typeof(PlaybackEngine).GetField("command", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(s.Get<PlaybackEngine>("editorEngine"))!).Effect.Parameters.Palette);
        // Picks the effect by its position among the EffectLibrary.Names keys, so the list must
        // show them in that order.
        s.Library().SelectedIndex = EffectLibrary.Names.Keys.ToList().IndexOf("Text");
        s.Controls<TextBox>().Single(t => t.Name == "EffectTextInput").Text = "Szia";
        // Typing into the text field sets the overlay text and also turns the overlay on.
        Assert.Equal(("Szia", true), (s.Live.Parameters.TextOverlay.Text, s.Live.Parameters.TextOverlay.Enabled));
        s.Library().SelectedIndex = EffectLibrary.Names.Keys.ToList().IndexOf("Lava");
        // The text field exists only while the Text effect is selected.
        Assert.Empty(s.Controls<TextBox>().Where(t => t.Name == "EffectTextInput"));
        Assert.Equal("Lava", s.Live.EffectType);
        // Moving compares two preview frames taken 400 ms apart.
        Assert.True(s.Moving("editorEngine"), "Az effekt előnézete nem mozog.");
        var grid = s.Controls<PropertyGrid>().Single(g => g.SelectedObject is LavaParameters);
        // A heat of 5 produces a validation error for the lava effect; .5 is then set so later
        // steps start from a value that passes.
        s.Edit(grid, "Heat", 5d);
        Assert.Contains(s.Messages, m => m.StartsWith("Hiba: Láva:"));
        s.Edit(grid, "Heat", .5);
        var png = Png(Color.Lime);
        // Answer is set up before the button that opens the dialog, because the modal dialog
        // blocks Click until it closes.
        s.Answer("Szöveg és átlátszó PNG", dialog =>
        {
            // The multi-line text box of the dialog holds the overlay text.
            All(dialog).OfType<TextBox>().Single(t => t.AcceptsReturn).Text = "LED";
            var image = All(dialog).OfType<PropertyGrid>().Single(g => g.SelectedObject is ImageOverlayParameters);
            var overlay = (ImageOverlayParameters)image.SelectedObject;
            overlay.PngBase64 = png; overlay.Enabled = true; overlay.Width = 1;
            All(dialog).OfType<Button>().Single(b => b.Text == "Alkalmazás").PerformClick();
        });
        s.Click("Szöveg / PNG…");
        Assert.Equal(("LED", true), (s.Live.Parameters.TextOverlay.Text, s.Live.Parameters.ImageOverlay.Enabled));
        // More than a third of the preview pixels must turn green from the lime PNG.
        s.Until(() => s.Frame("editorEngine").Count(p => p.G > 150 && p.R < 80 && p.B < 80) > s.Frame("editorEngine").Length / 3);
        s.Controls<TextBox>().Single(t => t.Text == "Saját effekt").Text = "Próba";
        s.Click("Mentés presetként");
        // The newly saved preset is expected to be the last one in the project.
        var saved = s.Project.Effects.Last();
        Assert.Equal(("Próba", "Lava", "LED"), (saved.Name, saved.EffectType, saved.Parameters.TextOverlay.Text));
        s.Presets().SelectedItem = saved;
        Assert.Same(saved, s.Presets().SelectedItem);
        s.Edit(s.Controls<PropertyGrid>().Single(g => g.SelectedObject is LavaParameters), "Heat", .7);
        s.Click("Preset frissítése");
        // The preset is looked up again by Id, so the check reads the stored value, not a stale
        // reference.
        Assert.Equal(.7, ((LavaParameters)s.Project.Effects.Single(e => e.Id == saved.Id).Parameters).Heat);
        // Switches away from Lava first, so loading the preset has to bring Lava back.
        s.Library().SelectedIndex = EffectLibrary.Names.Keys.ToList().IndexOf("Rainbow");
        s.Presets().SelectedItem = s.Project.Effects.Single(e => e.Id == saved.Id);
        s.Click("Preset betöltése");
        Assert.Equal(("Lava", .7), (s.Live.EffectType, ((LavaParameters)s.Live.Parameters).Heat));
        s.Presets().SelectedItem = s.Project.Effects.Single(e => e.Id == saved.Id);
        // The timing dialog is closed with Close; the assertion then expects the 20 s duration on
        // the stored preset.
        s.Answer("Preset időzítése", dialog =>
        {
            var timing = All(dialog).OfType<PropertyGrid>().Single();
            s.Edit(timing, "DefaultDuration", 20d);
            dialog.Close();
        });
        s.Click("Preset időzítése");
        Assert.Equal(20, s.Project.Effects.Single(e => e.Id == saved.Id).DefaultDuration);
    });

    /// <summary>
    /// Pure rendering check without a form: a white PNG at half opacity over a solid colour.
    /// </summary>
    [Fact]
    public void HalfOpaqueOverlayBlendsHalfwayOverTheEffect()
    {
        using var overlays = new EffectOverlayRenderer();
        var parameters = new SolidColorParameters { Brightness = 1 };
        (parameters.ImageOverlay.PngBase64, parameters.ImageOverlay.Enabled, parameters.ImageOverlay.Width, parameters.ImageOverlay.Opacity) = (Png(Color.White), true, 1, .5);
        // A 16×16 frame stored row by row, so pixel (8, 8) is at 8 * 16 + 8 = 136.
        var frame = new PixelColor[16 * 16];
        overlays.Render(frame, 16, 16, 0, parameters);
        // Half of 255 is about 128, so red must land between 115 and 140.
        Assert.InRange(frame[8 * 16 + 8].R, 115, 140);
    }

    [Fact]
    public void OverlayDialogRemovesThePngWhileItIsOpen() => Run(s =>
    {
        s.Open("Effektek");
        var image = s.Live.Parameters.ImageOverlay;
        (image.PngBase64, image.FileName, image.Enabled) = (Png(Color.Lime), "zold.png", true);
        bool? removedWhileOpen = null;
        s.Answer("Szöveg és átlátszó PNG", dialog =>
        {
            // The second tab of the dialog holds the PNG controls.
            All(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
            All(dialog).OfType<Button>().Single(b => b.Text == "PNG eltávolítása").PerformClick();
            // Pumps messages for 300 ms so the removal can reach the dialog's grid before it is
            // read.
            s.Wait(300);
            removedWhileOpen = ((ImageOverlayParameters)All(dialog).OfType<PropertyGrid>().Single(g => g.SelectedObject is ImageOverlayParameters).SelectedObject).FileName == "";
            All(dialog).OfType<Button>().Single(b => b.Text == "Alkalmazás").PerformClick();
        });
        s.Click("Szöveg / PNG…");
        Assert.True(removedWhileOpen);
        // After Apply, the live overlay has no file name, no PNG data and is turned off.
        Assert.Equal(("", "", false), (s.Live.Parameters.ImageOverlay.FileName, s.Live.Parameters.ImageOverlay.PngBase64, s.Live.Parameters.ImageOverlay.Enabled));
    });

    [Fact]
    public void CueBoardAddsLaunchesReordersAndSwitchesShows() => Run(s =>
    {
        s.Open("Cue rács");
        var show = s.Project.Shows[0];
        // A negative SequenceIndex marks a library tile; clicking it adds a cue to the show.
        var source = s.Controls<ClipTile>().First(t => t.DragData is { SequenceIndex: < 0, Type: CueType.Effect });
        s.Raise(source, "OnClick", EventArgs.Empty);
        s.Raise(source, "OnClick", EventArgs.Empty);
        // Two clicks add two cues to the demo's one, and playback moves to the last one, position
        // 2.
        s.Until(() => show.CueIndices.Count == 3 && s.Engine.Status.SequenceIndex == 2);
        Assert.Equal(0, s.Get<int>("onAirShowIndex"));
        // The last tile dragged onto the first one goes in front of it; the engine gets the new order.
        s.Drop(s.BoardTiles()[0], s.BoardTiles()[2].DragData!);
        Assert.Equal([2, 0, 1], show.CueIndices);
        // The engine holds its own playback content, which must get the same new order.
        s.Until(() => s.EngineContent.Shows[0].CueIndices.SequenceEqual([2, 0, 1]));
        // With [2, 0, 1], tile 0 is cue 2 and tile 2 is cue 1; dropping cue 2 onto cue 1 puts it
        // just before it, giving [0, 2, 1].
        s.Drop(s.BoardTiles()[2], s.BoardTiles()[0].DragData!);
        Assert.Equal([0, 2, 1], show.CueIndices);
        // Position 1 now holds cue 2, so clicking it plays cue 2's name at sequence index 1.
        s.Raise(s.BoardTiles()[1], "OnClick", EventArgs.Empty);
        s.Until(() => s.Engine.Status.SequenceIndex == 1 && s.Engine.Status.CurrentCue == s.Project.Cues[2].Name);
        var advance = s.Controls<CheckBox>().Single(c => c.Text == "Automatikus léptetés");
        advance.Checked = false;
        Assert.False(show.AutoAdvance);
        s.Controls<TextBox>().Single(t => t.Text == "Új show").Text = "Második";
        s.Click("Új üres show");
        // The new show is selected and starts with automatic advance on, whatever the previous
        // show had.
        Assert.Equal(("Második", 1, true), (s.Project.Shows[1].Name, s.Get<int>("showIndex"), advance.Checked));
        Assert.Empty(s.BoardTiles());
        // The show selector is the only combo with two entries; going back to show 0 shows its
        // three tiles and its automatic advance, which is off.
        s.Controls<ComboBox>().Single(c => c.Items.Count == 2).SelectedIndex = 0;
        s.Until(() => s.BoardTiles().Length == 3);
        Assert.False(advance.Checked);
        s.Click("PLAY");
        Assert.True(s.Get<bool>("playing"));
        s.Click("Szünet");
        Assert.False(s.Get<bool>("playing"));
        s.Click("STOP");
        Assert.True(s.Get<bool>("stopped"));
        // A left mouse-down selects the tile at position 1 (cue 2) for deletion.
        s.Raise(s.BoardTiles()[1], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        s.Click("Kijelölt kocka törlése");
        // Removing cue 2 from [0, 2, 1] leaves [0, 1].
        Assert.Equal([0, 1], show.CueIndices);
        Assert.Equal(2, s.BoardTiles().Length);
    });

    [Fact]
    public void ScheduleStartsAListAfterThePreviousAndAtItsClockTime() => Run(s =>
    {
        s.Open("Cue-listák / Időzítés");
        // The first combo that lists shows holds the cue lists.
        var lists = s.Controls<ComboBox>().First(c => c.Items.OfType<Show>().Any());
        // Adds the selected list as the first schedule entry.
        s.Click("Lista az időzítéshez");
        s.Controls<TextBox>().Single(t => t.Text == "Új Cue-lista").Text = "Esti lista";
        s.Click("Lista másolása");
        // The copied list becomes the selected one.
        var evening = (Show)lists.SelectedItem!;
        evening.AutoAdvance = true;
        // The copy becomes schedule entry 1.
        s.Click("Lista az időzítéshez");
        var rows = s.Controls<DataGridView>().Single();
        // Moving the grid's current cell to row 1 puts that entry into the property grid.
        rows.CurrentCell = rows.Rows[1].Cells[1];
        var row = s.Controls<PropertyGrid>().Single(g => g.SelectedObject is ShowScheduleEntry);
        Assert.Same(s.Project.Schedule[1], row.SelectedObject);
        s.Edit(row, "Trigger", ScheduleTrigger.Clock);
        // The clock time is 4 s ahead, in the HH:mm:ss form.
        s.Edit(row, "ClockTime", DateTime.Now.AddSeconds(4).ToString("HH:mm:ss"));
        s.Click("Időzítő indítása");
        // The first entry goes on air and plays when the scheduler starts.
        s.Until(() => s.Get<int>("onAirShowIndex") == 0 && s.Get<bool>("playing"));
        Assert.StartsWith("Időzítő BE", s.Controls<Label>().Single(l => l.Text.StartsWith("Időzítő")).Text);
        // The evening list has to come on air within 10 s, once its clock time passes.
        s.Until(() => s.Get<int>("onAirShowIndex") == s.Project.Shows.IndexOf(evening), 10);
        Assert.NotNull(s.Get<object?>("scheduler"));
    });

    [Fact]
    public void ShowPageBuildsAShowAndStepsThroughItsCues() => Run(s =>
    {
        s.Open("Cue / Show");
        // The source combo is the one that lists effect presets.
        var sources = s.Controls<ComboBox>().Single(c => c.Items.OfType<EffectPreset>().Any());
        sources.SelectedItem = s.Project.Effects[0];
        s.Click("Cue hozzáadása");
        // Two added cues plus the demo's one make three, and the new ones play the chosen effect.
        s.Click("Cue hozzáadása");
        var cues = s.Project.Cues;
        Assert.Equal((3, CueType.Effect, s.Project.Effects[0].Id), (cues.Count, cues[2].Type, cues[2].SourceId));
        cues[1].Name = "Második"; cues[2].Name = "Harmadik";
        // The expected new show plays all three cues in library order.
        s.Click("Show létrehozása");
        var show = s.Project.Shows[^1];
        Assert.Equal([0, 1, 2], show.CueIndices);
        s.Click("Show lejátszása");
        // The new show is last in the list, and playback must be on air from its first cue.
        s.Until(() => s.Get<int>("onAirShowIndex") == s.Project.Shows.Count - 1 && s.Engine.Status.SequenceIndex == 0);
        s.Click("Következő cue");
        s.Until(() => s.Engine.Status.CurrentCue == "Második");
        s.Click("Következő cue");
        s.Until(() => s.Engine.Status.CurrentCue == "Harmadik");
        s.Click("Előző cue");
        s.Until(() => s.Engine.Status.CurrentCue == "Második");
        // Moving a library cue keeps every show playing the same cues.
        var grid = s.Controls<DataGridView>().Single();
        // Row 2 is "Harmadik"; moving it up swaps library cues 1 and 2.
        grid.CurrentCell = grid.Rows[2].Cells[1];
        s.Click("Fel");
        Assert.Equal(("Harmadik", "Második"), (cues[1].Name, cues[2].Name));
        // The show's indices are rewritten to follow the moved cues, so it still plays effect,
        // "Második", "Harmadik"; the demo show's [0] stays the same.
        Assert.Equal([0, 2, 1], show.CueIndices);
        Assert.Equal([0], s.Project.Shows[0].CueIndices);
    });

    [Fact]
    public void EveryTestPatternAndScopeRendersOntoTheOutput() => Run(s =>
    {
        s.Open("Teszt");
        var settings = s.Controls<PropertyGrid>().Single(g => g.SelectedObject is TestSettings);
        // The page's layout preview must be bound to the output engine, not the editor preview.
        Assert.Same(s.Engine, typeof(LayoutPreview).GetProperty("BoundEngine", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(s.Controls<LayoutPreview>().Single()));
        // The number of distinct virtual pixels that have at least one route; System scope with a
        // full pattern should light exactly these.
        var mapped = s.Engine.Mapping.Routes.Select(r => r.VirtualIndex).Distinct().Count();
        // A pixel counts as lit when it is not all zero.
        int Lit(PixelColor[] frame) => frame.Count(p => p != default);
        s.Edit(settings, "Scope", TestScope.System);
        foreach (TestPattern pattern in Enum.GetValues(typeof(TestPattern)))
        {
            s.Edit(settings, "Pattern", pattern);
            s.Click("Teszt indítása");
            // Waits three new frames so the frame read afterwards shows the new pattern, not the
            // previous one.
            s.Frames(3);
            var frame = s.Frame("engine");
            // Black lights none, SinglePixel and PixelCounter one, Chase fewer than 10, Red every
            // mapped pixel in pure red, and the rest every mapped pixel.
            Assert.True(pattern switch
            {
                TestPattern.Black => Lit(frame) == 0,
                TestPattern.SinglePixel or TestPattern.PixelCounter => Lit(frame) == 1,
                TestPattern.Chase => Lit(frame) is > 0 and < 10,
                TestPattern.Red => Lit(frame) == mapped && frame.All(p => p == default || p == new PixelColor(255, 0, 0)),
                _ => Lit(frame) == mapped,
            }, pattern + ": " + Lit(frame));
        }
        // White makes every pixel in the chosen scope count as lit.
        s.Edit(settings, "Pattern", TestPattern.White);
        var counts = new Dictionary<TestScope, int>();
        foreach (TestScope scope in Enum.GetValues(typeof(TestScope)))
        {
            s.Edit(settings, "Scope", scope);
            s.Click("Teszt indítása");
            s.Frames(3);
            counts[scope] = Lit(s.Frame("engine"));
            Assert.True(counts[scope] > 0, scope + " nem világít.");
        }
        // System lights every mapped pixel and Pixel exactly one; a port is expected to light no
        // more than its controller.
        Assert.Equal((mapped, 1), (counts[TestScope.System], counts[TestScope.Pixel]));
        Assert.True(counts[TestScope.Port] <= counts[TestScope.Controller]);
    });

    [Fact]
    public void PlaybackSendsChangingArtDmxUntilBlackoutAndStopAndNothingInDryRun() => Run(s =>
    {
        // Binds the Art-Net UDP port 6454 on that loopback address so the packets sent to the
        // controllers arrive here.
        using var node = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.16"), 6454));
        // The output adapter and local address are set to loopback so sending stays on this
        // machine.
        s.Project.NetworkSettings = new() { AdapterName = "lo", LocalIp = "127.0.0.1", SubnetMask = "255.0.0.0" };
        foreach (var controller in s.Project.Controllers) controller.IpAddress = "127.0.0.16";
        s.Get<CheckBox>("dryRun").Checked = false;
        // Waits until the toggle's operation has finished and the project setting has followed it.
        s.Until(() => s.Get<SemaphoreSlim>("operation").CurrentCount == 1 && !s.Project.OutputSettings.DryRun);
        s.Get<CheckBox>("output").Checked = true;
        s.Open("Cue rács");
        s.Click("PLAY");
        var playing = Receive(s, node);
        // Frames are compared by their Base64 text; more than three different ones means the
        // output changes over time.
        Assert.True(playing.Select(Convert.ToBase64String).Distinct().Count() > 3, "Az ArtDmx keretek nem változnak. " + s.State);
        Assert.True(playing.Any(frame => frame.Any(b => b != 0)), s.State);
        s.Click("BLACKOUT");
        // During blackout every received DMX byte must be zero.
        Assert.All(Receive(s, node), frame => Assert.All(frame, b => Assert.Equal(0, b)));
        s.Click("Blackout feloldása");
        Assert.True(Receive(s, node).Any(frame => frame.Any(b => b != 0)), s.State);
        s.Click("STOP");
        // After STOP the frames that still arrive must be all zero.
        Assert.All(Receive(s, node), frame => Assert.All(frame, b => Assert.Equal(0, b)));
        s.Get<CheckBox>("dryRun").Checked = true;
        s.Until(() => s.Get<SemaphoreSlim>("operation").CurrentCount == 1 && s.Project.OutputSettings.DryRun);
        s.Get<CheckBox>("output").Checked = true;
        s.Click("PLAY");
        // In dry run nothing reaches the socket, even with output turned on.
        Assert.Empty(Receive(s, node));
    });

    /// <summary>
    /// The DMX data of the ArtDmx packets of the lowest universe that arrive in 600 ms, after 200 ms
    /// for the last command to reach the engine and the packets sent before it are dropped.
    /// </summary>
    static List<byte[]> Receive(Studio s, UdpClient node)
    {
        // Pumps for 200 ms so the last command reaches the engine before reading starts.
        s.Wait(200);
        // Drops the packets already queued, which may come from before the command.
        while (node.Available > 0) { IPEndPoint? from = null; node.Receive(ref from); }
        var frames = new List<(int Universe, byte[] Data)>();
        var clock = Stopwatch.StartNew();
        // Collects for 600 ms, pumping messages every 20 ms.
        while (clock.ElapsedMilliseconds < 600)
        {
            s.Wait(20);
            while (node.Available > 0)
            {
                IPEndPoint? from = null; var p = node.Receive(ref from);
                // Keeps only packets longer than the 18-byte ArtDmx header whose opcode bytes at 8
                // and 9 read 0x5000, low byte first.
                if (p.Length <= 18 || p[8] != 0x00 || p[9] != 0x50) continue;
                // The universe is little-endian in bytes 14–15; the data length is big-endian in
                // bytes 16–17, so 0x02, 0x00 means 512 bytes taken from offset 18.
                frames.Add((p[14] | p[15] << 8, p.Skip(18).Take(p[16] << 8 | p[17]).ToArray()));
            }
        }
        // Only the lowest universe is returned; the result is empty if no ArtDmx packet arrived.
        return [.. frames.Where(f => f.Universe == frames.Min(m => m.Universe)).Select(f => f.Data)];
    }

    // ----- shared driving code -----

    static string Png(Color color)
    {
        // An 8×8 bitmap of one colour, returned as Base64 PNG data for the overlay parameters.
        using var bitmap = new Bitmap(8, 8);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Every descendant of root, depth-first, each control before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Runs on the shared UI thread with 240 s in total, with the app-data folder in a temporary
    /// home.
    /// </summary>
    static void Run(Action<Studio> body) => UiThread.Run(() => TempAppData.Run(_ =>
    {
        var ready = false; string? failed = null;
        // No progress callback; the other two callbacks record when loading has finished or why it
        // failed.
        var form = new MainForm(false, false, null, () => ready = true, message => failed = message);
        try
        {
            form.Show();
            // Studio is created before the wait because Until pumps messages through it.
            var studio = new Studio(form);
            studio.Until(() => ready || failed != null, 120);
            Assert.Null(failed);
            body(studio);
        }
        finally { form.Close(); }
    }), 240);

    /// <summary>The main window as a person uses it: pages found by title, controls by their text.</summary>
    sealed class Studio(MainForm form)
    {
        /// <summary>
        /// Instance members only, for MainForm's and the engine's private fields and methods.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Private)!.GetValue(form)!;
        public object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, Private)!.Invoke(form, args);
        public StudioProject Project => Get<StudioProject>("project");
        public EffectPreset Live => Get<EffectPreset>("liveEffect");
        public string[] Messages => [.. Get<ListBox>("validation").Items.Cast<object>().Select(i => i.ToString()!)];
        public Control Page => Get<NavigationPages>("tabs").SelectedTab!;

        public PlaybackEngine Engine => Get<PlaybackEngine>("engine");
        /// <summary>
        /// The engine's own project content, which is what it actually plays.
        /// </summary>
        public StudioProject EngineContent => (StudioProject)typeof(PlaybackEngine).GetField("playbackContent", Private)!.GetValue(Engine)!;

        /// <summary>
        /// Pumps once, which lets the page build before its controls are looked up.
        /// </summary>
        public void Open(string title) { Call("SelectPage", title); Pump(); }
        /// <summary>
        /// Protected Control handlers are called by reflection, then the test waits for the
        /// operation gate.
        /// </summary>
        public void Raise(Control control, string handler, EventArgs args) { typeof(Control).GetMethod(handler, Private)!.Invoke(control, [args]); Idle(); }
        /// <summary>
        /// Board tiles have a position of 0 or more and are sorted by it, so an array index is a
        /// show position.
        /// </summary>
        public ClipTile[] BoardTiles() => [.. Controls<ClipTile>().Where(t => t.DragData is { SequenceIndex: >= 0 }).OrderBy(t => t.DragData!.SequenceIndex)];

        /// <summary>Drops the dragged tile's data onto a tile, as the mouse would.</summary>
        public void Drop(ClipTile target, ClipDragData dragged)
            => Raise(target, "OnDragDrop", new DragEventArgs(new DataObject(dragged), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Move));

        /// <summary>Lets queued work and the operation gate settle.</summary>
        public void Idle() { Wait(50); Until(() => Get<SemaphoreSlim>("operation").CurrentCount == 1); }
        /// <summary>
        /// Searches only the selected page.
        /// </summary>
        public IEnumerable<T> Controls<T>() => All(Page).OfType<T>();
        /// <summary>
        /// The effect library list is the one with exactly as many items as EffectLibrary.Names.
        /// </summary>
        public ListBox Library() => Controls<ListBox>().Single(l => l.Items.Count == EffectLibrary.Names.Count);
        /// <summary>
        /// The preset combo is the one bound to a List&lt;EffectPreset&gt;.
        /// </summary>
        public ComboBox Presets() => Controls<ComboBox>().Single(c => c.DataSource is List<EffectPreset>);

        /// <summary>Clicks a button of the current page and waits until its action has finished.</summary>
        public void Click(string text)
        {
            // Page buttons come first, so a page button wins over another form button with the
            // same text; transport buttons outside the page are still found.
            var button = Controls<Button>().Concat(All(form).OfType<Button>()).First(b => b.Text == text);
            button.PerformClick();
            // The page either disables the button while its action runs or rebuilds and disposes
            // it.
            Until(() => button.IsDisposed || button.Enabled);
            // Then waits for the operation gate, so async work started by the click has finished.
            Until(() => Get<SemaphoreSlim>("operation").CurrentCount == 1);
        }

        /// <summary>Sets a property as the grid would and raises the grid's change event.</summary>
        public void Edit(PropertyGrid grid, string property, object value)
        {
            // Plain reflection, so the property must be a real public property of the selected
            // object's type.
            var target = grid.SelectedObject!; var info = target.GetType().GetProperty(property)!; var old = info.GetValue(target);
            info.SetValue(target, value);
            // OnPropertyValueChanged is protected, so it is raised by reflection with the old
            // value, as the grid would after a user edit.
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", Private)!.Invoke(grid, [new PropertyValueChangedEventArgs(null, old)]);
            Pump();
        }

        /// <summary>Answers the next modal window with this title once it shows.</summary>
        public void Answer(string title, Action<Form> act)
        {
            // A 50 ms UI timer is used because it keeps ticking inside the modal dialog's message
            // loop.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible) is not Form dialog) return;
                // Stops and disposes the timer before acting, so each call answers only one
                // window.
                timer.Stop(); timer.Dispose(); act(dialog);
            };
            timer.Start();
        }

        public PixelColor[] Frame(string engine)
        {
            var source = Get<PlaybackEngine>(engine);
            // One entry per mapping cell, row by row, which CopyPreview fills with the current
            // preview.
            var frame = new PixelColor[source.Mapping.Width * source.Mapping.Height];
            source.CopyPreview(frame);
            return frame;
        }

        public bool Moving(string engine)
        {
            // Waits 300 ms first, then compares two frames taken 400 ms apart.
            Wait(300); var first = Frame(engine); Wait(400);
            // True if any pixel differs between the two frames.
            return !first.SequenceEqual(Frame(engine));
        }

        /// <summary>
        /// FrameVersion goes up with rendered frames, so this waits for count frames after the
        /// call.
        /// </summary>
        public void Frames(int count) { var start = Engine.FrameVersion; Until(() => Engine.FrameVersion >= start + count); }
        public void Wait(int milliseconds) { var clock = Stopwatch.StartNew(); while (clock.ElapsedMilliseconds < milliseconds) Pump(); }
        /// <summary>
        /// DoEvents runs queued messages, and the 5 ms sleep keeps the loop from spinning.
        /// </summary>
        static void Pump() { Application.DoEvents(); Thread.Sleep(5); }

        /// <summary>The playback state, for failure messages.</summary>
        public string State => $"{Get<PlaybackMode>("mode")} playing={Get<bool>("playing")} stopped={Get<bool>("stopped")} blackout={Get<bool>("blackout")} show={Get<int>("onAirShowIndex")} " +
            $"{Engine.Status} | {string.Join(" | ", Messages)}";

        /// <summary>
        /// The compiler fills in the caller's source line, and the timeout message names it
        /// together with the playback state.
        /// </summary>
        public void Until(Func<bool> done, int seconds = 20, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException($"Lejárt a várakozás ({line}. sor). {State}");
                // Pumps between checks, so UI work and async continuations keep running while the
                // test waits.
                Pump();
            }
        }
    }
}
