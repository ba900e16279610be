/*
 * Tests of the project-file functions and the LED set-up pages of the main window (issue 5), used as a
 * person would: the Fájl menu, the settings pages "Projekt", "LED rendszer", "Layout", "Controllerek",
 * "Címzés / Bekötés" and "Hálózat", their buttons, grids and the file and message dialogs (answered by
 * a timer while they are open). MainForm is created as StudioStartupContext creates it after a valid
 * licence, on the shared UI thread, with the app-data folder in a temporary folder. The "Hálózat" page
 * discovers the Art-Net node stand-in (stubs/ArtNetNodeStub) on a loopback address.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

/// <summary>
/// Drives the main window as a user would, through its menus, page buttons, property grids and
/// mouse handlers, and after each step checks the project object, the playback mapping, files on
/// disk and the validation list. Every test goes through With, which builds a Studio on the UI
/// thread inside a temporary app-data folder and disposes it at the end. Studio reads the window's
/// private fields by reflection and waits for the window's operation semaphore to be released
/// before a test asserts. File dialogs are answered from a queue that Menu and Click fill before
/// they click, so paths must be passed in the order the dialogs appear. A modal dialog met with an
/// empty queue is cancelled, and a message box gets its first button clicked and its text recorded
/// in Messages.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class ProjectPagesTests
{
    [Fact]
    public void ProjectsAreCreatedOpenedSavedAutosavedAndRemembered() => With(s =>
    {
        // Builds a demo project with three strips, regenerated and auto-mapped, so that the
        // mapping height of 3 checked below shows the file was loaded rather than the demo.
        var other = s.Write("Masik.json", p => { p.Name = "Másik"; p.LedStripProfiles[0].StripCount = 3; MappingEngine.CreateStrips(p, p.LedStripProfiles[0], false); MappingEngine.AutoMap(p); });
        s.Menu("Fájl", "Megnyitás…", other);
        Assert.Equal("Másik", s.Project.Name);
        Assert.Equal(other, s.Field<string>("projectPath"));
        Assert.Equal(3, s.Engine.Mapping.Height);
        // Opening another file is expected to leave the previously open demo project in
        // Autosave.json in the projects folder.
        Assert.Equal(StudioProject.Demo().Name, Load(Path.Combine(s.Projects, "Autosave.json")).Name);
        // recent.json sits one folder above the projects folder and lists paths as a JSON string
        // array; the file just opened must be at index 0.
        Assert.Equal(other, JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(s.Projects, "..", "recent.json")))![0]);

        // The Projekt page's name box is found by its current text, so this has to run while the
        // name is still "Másik"; Save then writes back to the path the file was opened from.
        s.Find<TextBox>(s.Open("Projekt"), t => t.Text == "Másik").Text = "Átnevezett";
        s.Menu("Fájl", "Mentés");
        Assert.Equal("Átnevezett", Load(other).Name);
        var copy = Path.Combine(s.Projects, "Masolat.json");
        s.Menu("Fájl", "Mentés másként…", copy);
        // Save as moves the current path to the copy, so the later "Legutóbbi megnyitása" is
        // expected to reopen this copy rather than the first file.
        Assert.Equal(copy, s.Field<string>("projectPath"));

        s.Menu("Fájl", "Új projekt");
        Assert.Equal("Új LED projekt", s.Project.Name);
        Assert.Null(s.Field<string?>("projectPath"));
        s.Click(s.Open("Projekt"), "Legutóbbi megnyitása");
        Assert.Equal("Átnevezett", s.Project.Name);
        Assert.Equal(copy, s.Field<string>("projectPath"));

        // A planner export opens without a path, so the next save asks for a file.
        var planner = Path.Combine(s.Projects, "terv.zip");
        // A zip holding a single project.json entry with PlannerJson, which the open dialog
        // accepts like a project file.
        using (var zip = ZipFile.Open(planner, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("project.json").Open())) w.Write(PlannerJson);
        s.Menu("Fájl", "Megnyitás…", planner);
        Assert.True(s.Project.ImportedFromPlanner);
        Assert.Equal("Terv", s.Project.Name);
        Assert.Null(s.Field<string?>("projectPath"));
        var saved = Path.Combine(s.Projects, "Terv.json");
        // Because projectPath is null after the planner import, Save opens a file dialog, and it
        // is answered with this path. The route in PlannerJson declares 6 pixels with group 2, and
        // the saved strip is expected to hold 3.
        s.Menu("Fájl", "Mentés", saved);
        Assert.Equal(3, Load(saved).Strips[0].PixelCount);
    });

    [Fact]
    public void DamagedFilesAreReportedAndTheOpenProjectStays() => With(s =>
    {
        // Remembers the demo's path so the test can confirm the window still points at it after
        // three failed opens.
        var path = s.Field<string>("projectPath");
        // Nulling Controllers gives a file that is valid JSON but fails the completeness check,
        // the first of three error kinds.
        var broken = s.Write("Hianyos.json", p => p.Controllers = null!);
        s.Menu("Fájl", "Megnyitás…", broken);
        Assert.Contains("Hiba: Hiányos projektfájl.", s.Errors());
        var zip = Path.Combine(s.Projects, "rossz.zip");
        // An archive whose only entry has an unexpected name, reported as an unknown or duplicate
        // file in the package.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("virus.exe");
        s.Menu("Fájl", "Megnyitás…", zip);
        Assert.Contains("Hiba: Ismeretlen vagy ismétlődő fájl a tervezőcsomagban.", s.Errors());
        // Truncated JSON with an unterminated string; Errors keeps only "Hiba:" lines, so a count
        // of 3 means each of the three failed opens added exactly one.
        File.WriteAllText(broken, "{\"Name\": \"fél");
        s.Menu("Fájl", "Megnyitás…", broken);
        Assert.Equal(3, s.Errors().Count);
        Assert.Equal(StudioProject.Demo().Name, s.Project.Name);
        Assert.Equal(path, s.Field<string>("projectPath"));
    });

    [Fact]
    public void LedSystemProfileEditsRegenerateStripsAndAreSaved() => With(s =>
    {
        var page = s.Open("LED rendszer");
        // Edit sets the value through the type descriptor and raises the grid's change event,
        // which is what the page reacts to.
        s.Edit(s.Find<PropertyGrid>(page, g => g.SelectedObject is LedStripProfile), nameof(LedStripProfile.StripCount), 4);
        s.Edit(s.Find<PropertyGrid>(page, g => g.SelectedObject is ControllerProfile), nameof(ControllerProfile.PortsPerController), 2);
        // The density combo is found by its "Egyedi…" item and the IC combo by its "UCS" item;
        // density is chosen as an int item, while the IC type is typed in as text.
        s.Find<ComboBox>(page, c => c.Items.Contains("Egyedi…")).SelectedItem = 30;
        s.Find<ComboBox>(page, c => c.Items.Contains("UCS")).Text = "TM";
        s.Click(page, "Szalagok újragenerálása és kiosztása");
        Assert.Equal(4, s.Project.Strips.Count);
        Assert.All(s.Project.Strips, strip => Assert.Equal((30, "TM"), (strip.LedDensityPerMeter, strip.IcType)));
        // The four regenerated strips alternate direction, starting forward.
        Assert.Equal([PixelDirection.Forward, PixelDirection.Reverse, PixelDirection.Forward, PixelDirection.Reverse], s.Project.Layout.Select(l => l.Direction));
        // As with the three strips of the first test, the mapping height follows the strip count.
        Assert.Equal(4, s.Engine.Mapping.Height);
        s.Menu("Fájl", "Mentés");
        var saved = Load(s.Field<string>("projectPath"));
        // All four edited values must survive a save and reload.
        Assert.Equal((4, 30, "TM", 2), (saved.LedStripProfiles[0].StripCount, saved.LedStripProfiles[0].LedDensityPerMeter, saved.LedStripProfiles[0].IcType, saved.ControllerProfiles[0].PortsPerController));
    });

    [Fact]
    public void LayoutMovesAndEditsStripsAndThePreviewZoomsPansAndShowsAddresses() => With(s =>
    {
        var page = s.Open("Layout");
        var grid = s.Find<DataGridView>(page, _ => true);
        // Selecting row 1 makes the page's property grid show Layout[1], which the following
        // lookup relies on.
        grid.CurrentCell = grid.Rows[1].Cells[0];
        var row = s.Project.Layout[1];
        s.Edit(s.Find<PropertyGrid>(page, g => g.SelectedObject == row), nameof(StripLayout.X), 5);
        s.Click(page, "Layout alkalmazása");
        var strip = s.Project.Strips.Single(x => x.Id == row.StripId);
        // A route's virtual index is row * width + column, so after X is set to 5 the strip's
        // first logical pixel sits at row.Y * Width + 5; for example, Y 1 with width 40 gives 45.
        Assert.Contains(s.Engine.Mapping.Routes, r => r.StripId == strip.Id && r.LogicalPixel == 0 && r.VirtualIndex == row.Y * s.Engine.Mapping.Width + 5);

        // Queued before the edit button is clicked; the dialog that button opens runs this action,
        // which edits the draft strip in its grid and applies it.
        s.Dialog(dialog =>
        {
            var draft = (LedStrip)s.Find<PropertyGrid>(dialog, _ => true).SelectedObject;
            draft.Name = "Bal fal"; draft.PixelCount = 50;
            s.Find<Button>(dialog, b => b.Text == "Alkalmazás és újrakiosztás").PerformClick();
        });
        // The grid is looked up again and row 1 reselected, so the edit button acts on the same
        // strip that was moved above.
        grid = s.Find<DataGridView>(page, _ => true);
        grid.CurrentCell = grid.Rows[1].Cells[0];
        s.Click(page, "Szalag adatainak szerkesztése");
        Assert.Equal(("Bal fal", 50), (s.Project.Strips[1].Name, s.Project.Strips[1].PixelCount));
        Assert.Equal("Bal fal", s.Project.Layout[1].Name);
        // Together, the strip's mapping rows must cover exactly its new 50 pixels.
        Assert.Equal(50, s.Project.Mappings.Where(m => m.StripId == strip.Id).Sum(m => m.PixelCount));

        var preview = s.Find<LayoutPreview>(s.Open("Layout"), _ => true);
        float Zoom() => s.Field<float>("zoom", preview);
        var before = Zoom();
        // One wheel notch (delta 120) is expected to multiply the zoom by 1.2, compared to three
        // decimal places.
        s.Mouse(preview, "OnMouseWheel", MouseButtons.None, 300, 200, 120);
        Assert.Equal(before * 1.2f, Zoom(), 3);
        var panX = s.Field<float>("panX", preview);
        // A middle-button drag of 40 pixels along x must shift panX by the same 40.
        s.Mouse(preview, "OnMouseDown", MouseButtons.Middle, 300, 200);
        s.Mouse(preview, "OnMouseMove", MouseButtons.Middle, 340, 200);
        s.Mouse(preview, "OnMouseUp", MouseButtons.Middle, 340, 200);
        Assert.Equal(panX + 40, s.Field<float>("panX", preview), 3);
        var rowAspect = s.Field<float>("rowAspect", preview);
        // The pointer is placed at the centre of a cell: x = panX + 5.5 * zoom is the middle of
        // column 5, and y = panY + (Y + 0.5) * zoom * rowAspect is the middle of the strip's row.
        // That cell is logical pixel 0 of "Bal fal", shown 1-based as "Pixel 1".
        s.Mouse(preview, "OnMouseMove", MouseButtons.None, (int)(s.Field<float>("panX", preview) + 5.5f * Zoom()), (int)(s.Field<float>("panY", preview) + (row.Y + .5f) * Zoom() * rowAspect));
        Assert.StartsWith("Bal fal • Pixel 1\n", s.Field<string>("lastTip", preview));
    });

    [Fact]
    public void ControllersAreAddedFromTheProfileEditedAndShowSendStatistics() => With(s =>
    {
        var page = s.Open("Controllerek");
        var count = s.Project.Controllers.Count;
        var last = s.Project.Controllers[count - 1];
        // The new controller takes the next number and starts at the first universe after the last
        // one; for example, a last controller starting at 0 with 4 ports of 2 universes gives 8.
        s.Click(page, "Controller hozzáadása");
        // The page is reopened so that later lookups see its current controls.
        page = s.Open("Controllerek");
        var added = s.Project.Controllers[count];
        Assert.Equal($"Controller {count + 1}", added.Name);
        Assert.Equal(last.StartUniverse + last.PortCount * last.UniversesPerPort, added.StartUniverse);
        foreach (var c in s.Project.Controllers) c.IpAddress = "127.0.0.2";
        s.Project.NetworkSettings.LocalIp = "127.0.0.1"; s.Project.NetworkSettings.SubnetMask = "255.0.0.0";
        s.Project.OutputSettings.DryRun = false;
        s.Click(page, "Címek és beállítások alkalmazása");
        page = s.Open("Controllerek");
        // Checking the output box starts sending; the wait lasts until the second column of the
        // first statistics row is above 0.
        s.Field<CheckBox>("output").Checked = true;
        var table = s.Field<DataTable>("statisticsTable");
        s.Until(() => table.Rows.Count > 0 && (long)table.Rows[0][1] > 0);
        // There must be one statistics row per controller, in project order.
        Assert.Equal(s.Project.Controllers.Select(c => c.Name), table.Rows.Cast<DataRow>().Select(r => (string)r[0]));
        s.Click(page, "Küldési statisztika");
        // The statistics button is expected to log an Info line with a nonzero count for the first
        // controller and to switch to the Napló tab.
        Assert.Contains(s.Log, l => l.Contains($"[Info] {s.Project.Controllers[0].Name}: ") && !l.Contains(": 0 csomag"));
        Assert.Equal("Napló", s.Field<NavigationPages>("tabs").SelectedTab!.Text);
    });

    [Fact]
    public void AddressSectionsTablesAndExportsShowTheSameData() => With(s =>
    {
        var page = s.Open("Címzés / Bekötés");
        var strip = s.Project.Strips[0];
        // The box takes metres, so 20 / density puts the break at pixel 20; for example, 60 LEDs
        // per metre gives 0.333… m, which is 20 pixels.
        s.Find<NumericUpDown>(page, _ => true).Value = (decimal)(20.0 / strip.LedDensityPerMeter);
        s.Click(page, "Szemből osztott → ←");
        // Unchecked so that only the selected strip gets sections, which the "1 szalag" message
        // confirms.
        s.Find<CheckBox>(page, c => c.Text == "Összes szalagra").Checked = false;
        s.Click(page, "Szakaszok alkalmazása");
        // Two sections result: forward up to pixel 20, then reversed up to the strip's pixel
        // count.
        Assert.Equal([(20, PixelDirection.Forward), (strip.PixelCount, PixelDirection.Reverse)], strip.AddressSections.Select(x => (x.EndPixel, x.Direction)));
        Assert.Equal("1 szalag szakasszal osztva.", s.Messages.Single());
        // Automatic mode replaces the sections with one forward section over the whole strip.
        s.Click(page, "Automatikus (töréspont nélkül)");
        s.Click(page, "Szakaszok alkalmazása");
        Assert.Equal([(strip.PixelCount, PixelDirection.Forward)], strip.AddressSections.Select(x => (x.EndPixel, x.Direction)));

        s.Click(page, "Portkiosztás");
        var ports = Path.Combine(s.Projects, "ports.csv");
        s.Click(page, "CSV export", ports);
        var bytes = File.ReadAllBytes(ports);
        // The exported file starts with the UTF-8 byte order mark; the text after it must match
        // AddressTables.Csv of the port table.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        var csv = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        Assert.Equal(AddressTables.Csv(AddressTables.Ports(s.Project).DefaultView), csv);
        // One header line plus one line per mapping row, with empty lines ignored.
        Assert.Equal(s.Project.Mappings.Count + 1, csv.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.StartsWith("\"Controller\";\"Controller IP\";", csv);
        s.Click(page, "Összes másolása");
        // The clipboard holds the same text as the file, without the byte order mark.
        Assert.Equal(csv, Clipboard.GetText());
        s.Click(page, "Bekötési terv");
        var wiring = Path.Combine(s.Projects, "bekotes.txt");
        s.Click(page, "Telepítési lista export", wiring);
        Assert.Equal(AddressTables.Wiring(s.Project), File.ReadAllText(wiring));
    });

    [Fact]
    public void NetworkPageListsAdaptersAndDiscoversTheStandInNode() => With(s =>
    {
        var page = s.Open("Hálózat");
        // The adapter grid is recognised by its data source type; selecting the loopback row makes
        // the button take its address and mask.
        var adapters = s.Find<DataGridView>(page, g => g.DataSource is NetworkAdapter[]);
        var loopback = adapters.Rows.Cast<DataGridViewRow>().Single(r => ((NetworkAdapter)r.DataBoundItem).Address == "127.0.0.1");
        adapters.CurrentCell = loopback.Cells[0];
        s.Click(page, "Kijelölt adapter használata");
        Assert.Equal(("127.0.0.1", "255.0.0.0"), (s.Project.NetworkSettings.LocalIp, s.Project.NetworkSettings.SubnetMask));
        // Starts the node executable under mono with its own address and the loopback broadcast
        // address; standard output is redirected so the test can wait on it.
        using var node = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "ArtNetNodeStub.exe")}\" 127.0.0.2 127.255.255.255") { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // Reading one line blocks until the node has printed something, before discovery
            // starts.
            node.StandardOutput.ReadLine();
            page = s.Open("Hálózat");
            s.Click(page, "Art-Net eszközök keresése");
            var found = s.Find<DataGridView>(page, g => g.DataSource is List<DiscoveredDevice>);
            // Exactly one device must be discovered, with the address and short name the node was
            // started with.
            var device = Assert.Single((List<DiscoveredDevice>)found.DataSource);
            Assert.Equal(("127.0.0.2", "Stub node"), (device.Ip, device.ShortName));
            var count = s.Project.Controllers.Count;
            s.Click(page, "Talált eszköz hozzáadása");
            // The device is appended as the last controller, taking its short name and IP.
            Assert.Equal(("Stub node", "127.0.0.2"), (s.Project.Controllers[count].Name, s.Project.Controllers[count].IpAddress));
        }
        finally { node.Kill(); }
    });

    /// <summary>
    /// LoadAsync runs on a pool thread and the UI thread blocks on its Result, so the load's
    /// continuations never wait for the blocked UI thread.
    /// </summary>
    static StudioProject Load(string path) => Task.Run(() => ProjectStorage.LoadAsync(path)).Result;

    /// <summary>
    /// A minimal planner package: one rectangle object with one triangle of geometry and one route.
    /// </summary>
    static readonly string PlannerJson = JsonSerializer.Serialize(new
    {
        schema = "ledstudio.planner", version = 1, name = "Terv",
        objects = new[] { new { shape = "rectangle", name = "Fal", density = 60 } },
        geometry = new[] { new
        {
            vertices = new[] { new double[] { 0, 0, 0, 0, 0 }, new double[] { 1, 0, 0, 1, 0 }, new double[] { 0, 1, 0, 0, 1 } },
            triangles = new[] { new[] { 0, 1, 2 } },
            routes = new[] { new { pixels = 6, group = 2, points = new[] { new double[] { 0, 0, 0, 0, 0, 0, 0, 1 }, new double[] { 1, 0, 0, 1, 0, 0, 0, 1 } } } }
        } }
    });

    /// <summary>Opens the main window in a fresh app-data folder on the shared UI thread.</summary>
    static void With(Action<Studio> body) => UiThread.Run(() => TempAppData.Run(_ => { using var s = new Studio(); body(s); }), 180);

    /// <summary>
    /// The window as a person uses it. While a modal dialog is open a timer answers it: a file
    /// dialog with the next queued path, a message box with its first button, any other dialog
    /// with the next queued action.
    /// </summary>
    sealed class Studio : IDisposable
    {
        readonly MainForm form;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it keeps firing inside a modal dialog's
        /// message loop every 50 ms.
        /// </summary>
        readonly System.Windows.Forms.Timer answer = new() { Interval = 50 };
        /// <summary>
        /// Holds file paths (strings) and dialog actions (Action&lt;Form&gt;) in the order the
        /// dialogs will appear.
        /// </summary>
        readonly Queue<object> answers = new();
        /// <summary>
        /// Every line written to the window's StudioLog, used for failure messages and the
        /// statistics check.
        /// </summary>
        public readonly List<string> Log = [];
        /// <summary>
        /// The text of each message box answered, in order.
        /// </summary>
        public readonly List<string> Messages = [];
        public string Projects => ProjectStorage.ProjectsDirectory;

        public Studio()
        {
            // Set by the startup callbacks passed to MainForm below; the constructor waits on
            // them.
            var ready = false; string? failed = null;
            form = new MainForm(false, false, null, () => ready = true, message => failed = message);
            // Each dialog is answered only once; otherwise a tick that arrives before the queued
            // answer runs would answer the same dialog again.
            var handled = new HashSet<Form>();
            answer.Tick += (_, _) =>
            {
                // The last open form that is modal, visible and not yet handled is taken as the
                // dialog currently waiting.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !handled.Contains(f));
                if (dialog is null) return;
                handled.Add(dialog);
                // Answers run after the tick, so a dialog they open is answered by a later tick.
                dialog.BeginInvoke(new Action(() =>
                {
                    // The message box is recognised by its type name; its text comes from the
                    // private msgbox_text field, falling back to the title.
                    if (dialog.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add(dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string ?? dialog.Text);
                        All(dialog).OfType<Button>().First().PerformClick();
                        return;
                    }
                    // With an empty queue, next is null and the dialog is cancelled.
                    var next = answers.Count == 0 ? null : answers.Dequeue();
                    if (next is Action<Form> act) act(dialog);
                    else if (next is string path)
                    {
                        // Mono's dialog opens in the desktop folder, missing here; the home folder is picked first.
                        var home = All(dialog).FirstOrDefault(c => c.Text == "Personal");
                        if (home != null) typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(home, [EventArgs.Empty]);
                        // The file-name box is the editable ComboBox of exactly that type; the
                        // exact type check skips derived combo boxes in the dialog.
                        All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                        All(dialog).OfType<Button>().First(b => b.Text is "Save" or "Open").PerformClick();
                    }
                    else dialog.DialogResult = DialogResult.Cancel;
                }));
            };
            answer.Start();
            // Subscribed before Show so that log lines written during startup are captured too.
            Field<StudioLog>("log").Written += Log.Add;
            form.Show();
            // Blocks until startup reports ready or failed; a failure message fails the test.
            Until(() => ready || failed != null);
            Assert.Null(failed);
        }

        /// <summary>
        /// Reads a private instance field of the form, or of owner when one is given; a wrong name
        /// makes GetField return null and the call throw.
        /// </summary>
        public T Field<T>(string name, object? owner = null) => (T)(owner ?? form).GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner ?? form)!;
        public StudioProject Project => Field<StudioProject>("project");
        public PlaybackEngine Engine => Field<PlaybackEngine>("engine");
        /// <summary>
        /// Only validation lines starting "Hiba:" count as errors; warnings are ignored.
        /// </summary>
        public List<string> Errors() => Field<ListBox>("validation").Items.Cast<object>().Select(i => i.ToString()!).Where(i => i.StartsWith("Hiba:")).ToList();
        /// <summary>
        /// Depth-first over all descendants, with each parent before its children.
        /// </summary>
        public IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
        /// <summary>
        /// First throws if no control of type T matches, so a missing button or grid fails the test
        /// at once.
        /// </summary>
        public T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

        /// <summary>A project file written beside the app's own projects.</summary>
        public string Write(string name, Action<StudioProject> change)
        {
            // Starts from the demo project so only the change under test differs.
            var project = StudioProject.Demo(); change(project);
            var path = Path.Combine(Projects, name);
            // Serialized with the app's own options so the file reads like one the app saved.
            File.WriteAllText(path, JsonSerializer.Serialize(project, ProjectStorage.Options));
            return path;
        }

        /// <summary>Shows a settings page through the program's own navigation.</summary>
        public Control Open(string title)
        {
            // Uses the window's own page selection; DoEvents then lets the page build its controls
            // before they are searched.
            typeof(MainForm).GetMethod("SelectPage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [title]);
            Application.DoEvents();
            return All(Field<NavigationPages>("settingsPages")).OfType<NavigationPage>().Single(p => p.Text == title);
        }

        /// <summary>
        /// Queues an action for the next non-message dialog; it must be queued before the click
        /// that opens that dialog.
        /// </summary>
        public void Dialog(Action<Form> act) => answers.Enqueue(act);

        /// <summary>Clicks a menu item; paths answer the file dialogs it opens, in order.</summary>
        public void Menu(string menu, string item, params string[] paths)
        {
            // Paths are queued before the click, because the dialog opens while PerformClick is
            // running.
            foreach (var p in paths) answers.Enqueue(p);
            var top = (ToolStripMenuItem)form.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == menu);
            top.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
            Idle();
        }

        /// <summary>Clicks a page button and waits until its action has finished.</summary>
        public void Click(Control page, string text, params string[] paths)
        {
            foreach (var p in paths) answers.Enqueue(p);
            // Errors from before the click are kept so that only errors this click adds fail the
            // test, with the logged error lines as the message.
            var before = Errors();
            var button = Find<Button>(page, b => b.Text == text && b.Visible);
            button.PerformClick();
            // The button is assumed disabled while its action runs; waiting ends once it is
            // enabled again or has been disposed by a page rebuild.
            Until(() => button.IsDisposed || button.Enabled);
            Idle();
            Assert.True(!Errors().Except(before).Any(), string.Join("\n", Log.Where(l => l.Contains("[Error]"))));
        }

        /// <summary>Sets a property the way the property grid does and raises its change event.</summary>
        public void Edit(PropertyGrid grid, string property, object value)
        {
            var descriptor = TypeDescriptor.GetProperties(grid.SelectedObject)[property]!;
            // The old value is passed in the event args, as the grid does itself.
            var old = descriptor.GetValue(grid.SelectedObject);
            descriptor.SetValue(grid.SelectedObject, value);
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(grid, [new PropertyValueChangedEventArgs(null, old)]);
        }

        /// <summary>
        /// Calls the control's protected mouse handler directly with the given position; delta is
        /// only used for the wheel.
        /// </summary>
        public void Mouse(Control control, string handler, MouseButtons buttons, int x, int y, int delta = 0) =>
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [new MouseEventArgs(buttons, 0, x, y, delta)]);

        void Idle()
        {
            // A semaphore count of 1 means no window operation is running.
            Until(() => Field<SemaphoreSlim>("operation").CurrentCount == 1);
            Application.DoEvents();
        }

        public void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Fails with a timeout after 30 seconds instead of hanging the shared UI thread.
                if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
                // DoEvents keeps the answer timer and the window's message processing running
                // while the test waits.
                Application.DoEvents(); Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // The timer is disposed first, so no dialog raised while closing gets answered; the
            // method then waits until the form is disposed.
            answer.Dispose();
            form.Close(); Until(() => form.IsDisposed);
        }
    }
}
