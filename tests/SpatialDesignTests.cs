/*
 * Tests of the "Térbeli elrendezés" settings page and the "Tervező" page behind the licence gate (issue 8).
 * MainForm is created the way StudioStartupContext creates it after a valid licence, on the shared UI thread,
 * with the app-data folder in a temporary folder, and the pages are driven through their own controls: surfaces
 * of every shape are added, edited in the property grid and dragged in the preview; the preview's views draw;
 * an applied spatial scene projects a playing effect onto the LEDs; the designer plans a tunnel and exports the
 * PDF through its save dialog, and poppler renders and reads it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.WinForms;
using Xunit;

namespace LedMatrixArtNetStudio.Tests;

/// <summary>
/// Sharing the MainFormTests collection keeps xUnit from running these tests in parallel with the
/// other main-window tests, which use the same UI thread and temporary app-data folder.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class SpatialDesignTests
{
    [Fact]
    public void SurfacesOfEveryShapeAreAddedEditedAndDragged() => Run(s =>
    {
        s.Open("Térbeli elrendezés");
        var grid = s.Named<PropertyGrid>("SpatialProperties");
        var preview = s.Named<SpatialPreview>("SpatialPreview");
        // One surface is added per SurfaceShape value. Each is pushed along X by 12 times the
        // enum's integer value, so a shape with value 3 sits at OffsetX 36 and the surfaces stand
        // apart in the preview.
        var shapes = Enum.GetValues(typeof(SurfaceShape)).Cast<SurfaceShape>().ToArray();
        foreach (var shape in shapes)
        {
            s.Click("Alakzat hozzáadása");
            s.Edit(grid, "Shape", shape);
            s.Edit(grid, "OffsetX", 12.0 * (int)shape);
        }
        // The page's list keeps the surfaces in the order they were added, so the shape sequence
        // must match the enum order exactly.
        var surfaces = s.Named<ListBox>("SpatialSurfaces").Items.Cast<SpatialSurface>().ToArray();
        Assert.Equal(string.Join(",", shapes), string.Join(",", surfaces.Select(x => x.Shape)));
        Assert.All(s.Meshes(preview), m => Assert.NotEmpty(m.Triangles));
        // The grid still holds the last added surface, and Depth must be among the properties its
        // descriptors expose.
        Assert.Contains("Depth", TypeDescriptor.GetProperties(grid.SelectedObject!).Cast<PropertyDescriptor>().Select(p => p.Name));
        // Editing on the page leaves the project's scene empty; only the apply button, used in
        // another test, writes it.
        Assert.Empty(s.Project.SpatialScene.Surfaces);

        s.Click("Mód: 3D körbejárás");
        // The last surface carries the highest enum value.
        var tunnel = surfaces.Last();
        var before = (tunnel.OffsetX, tunnel.OffsetY, tunnel.OffsetZ);
        s.Drag(preview, tunnel.Id, 30, -20);
        // Comparing the whole tuple lets a move on any axis pass.
        Assert.NotEqual(before, (tunnel.OffsetX, tunnel.OffsetY, tunnel.OffsetZ));
        Assert.StartsWith("Módosított jelenet", s.Named<Label>("SpatialSummary").Text);
        // A 20-pixel horizontal drag with the rotate tool gives RotationY 10, that is half a unit
        // per pixel from a starting rotation of 0.
        preview.EditTool = "Forgatás";
        s.Drag(preview, tunnel.Id, 20, 0);
        Assert.Equal(10, tunnel.RotationY, 6);
        // With the stretch tool the same 20-pixel drag multiplies X and Z by exp(0.12), about
        // 1.1275, from a starting scale of 1; Y is not checked.
        preview.EditTool = "Nyújtás";
        s.Drag(preview, tunnel.Id, 20, 0);
        Assert.Equal(Math.Exp(.12), tunnel.ScaleX, 6);
        Assert.Equal(Math.Exp(.12), tunnel.ScaleZ, 6);
    });

    [Fact]
    public void PreviewDrawsTheSurfaceTheSourceImageAndTheLeds() => Run(s =>
    {
        // Playing an effect first gives the surface a changing source image to show.
        s.Call("Play", PlaybackMode.Effect);
        var preview = s.BoundSurface();
        s.Click("Előnézet kiszámítása");
        // The summary label's text is the failure message, so a failed calculation shows why.
        Assert.True(preview.PointCount > 0, s.Named<Label>("SpatialSummary").Text);
        var image = Snapshot(preview);
        s.Orbit(preview, 60, 0);
        var orbited = Snapshot(preview);
        // The view button cycles modes, so the first click gives the UV view and the second the
        // LED view, as the next assertion confirms.
        s.Click("Felület / Szalagok / UV");
        var uv = Snapshot(preview);
        s.Click("Felület / Szalagok / UV");
        var leds = Snapshot(preview);
        Assert.Equal(SpatialViewMode.Leds, preview.ViewMode);
        // Colour counts: the Rainbow image covers the surface, the flat source image fills its frame, the LED view
        // keeps a dark surface with coloured dots.
        Color[] Pixels(Bitmap b) => [.. Enumerable.Range(0, b.Width * b.Height).Select(i => b.GetPixel(i % b.Width, i / b.Width))];
        // A pixel counts as colourful when its saturation is above 0.5 and its brightness above
        // 0.2, which leaves out the dark background and grey shading.
        int Colourful(Bitmap b) => Pixels(b).Count(c => c.GetSaturation() > .5 && c.GetBrightness() > .2);
        var area = preview.Width * preview.Height;
        // At least a twentieth of the area must be colourful; on a 400 by 300 preview that is
        // 6,000 of 120,000 pixels.
        Assert.InRange(Colourful(image), area / 20, area);
        // A 60-pixel orbit must change at least a fiftieth of the pixels, 2,400 on the same
        // preview.
        Assert.InRange(Pixels(image).Zip(Pixels(orbited), (a, b) => a != b).Count(d => d), area / 50, area);
        Assert.InRange(Colourful(uv), area / 2, area);
        // The LED view needs at least 50 coloured dots but no more than half the surface view's
        // colourful pixels.
        Assert.InRange(Colourful(leds), 50, Colourful(image) / 2);
    });

    [Fact]
    public void AppliedSceneProjectsThePlayingEffectOntoTheLeds() => Run(s =>
    {
        s.BoundSurface();
        s.Named<CheckBox>("SpatialEnabled").Checked = true;
        s.Click("Térbeli elrendezés alkalmazása");
        Assert.True(s.Project.SpatialScene.Enabled);
        var spatial = s.Engine.Spatial!;
        s.Call("Play", PlaybackMode.Effect);
        // The LED buffer follows the mapping's size; the test sizes the texture at 512 by 256.
        var leds = new PixelColor[s.Engine.Mapping.Width * s.Engine.Mapping.Height]; var texture = new PixelColor[512 * 256];
        // Copies frames until any texel is not black, which shows the engine has rendered the
        // effect into the texture.
        s.Until(() => { s.Engine.CopySpatialFrame(leds, texture); return texture.Any(c => c.R + c.G + c.B > 0); });
        var projected = new PixelColor[leds.Length];
        // Projecting the copied texture again with the scene's own Apply must reproduce the LED
        // frame exactly.
        spatial.Apply(texture, projected);
        Assert.Equal(projected, leds);
        Assert.NotEmpty(spatial.Pixels);
        // Every pixel that maps to a virtual LED must have received a non-default colour.
        Assert.All(spatial.Pixels.Where(p => p.VirtualIndex >= 0), p => Assert.NotEqual(default, leds[p.VirtualIndex]));
    });

    [Fact]
    public void DesignerPlansATunnelAndExportsThePdf() => Run(s =>
    {
        s.Open("Tervező");
        s.Edit(s.Named<PropertyGrid>("DesignerSettings"), "Density", 30);
        s.Click("Alagút terv hozzáadása");
        s.Click("Számítás");
        // The plan yields exactly one table row; its cells are read as strings: the plan kind, a
        // strip length that the PDF must repeat, and a number that the PDF shows in grouped form.
        var row = s.Named<DataGridView>("DesignerTable").Rows.Cast<DataGridViewRow>().Single().Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString()).ToArray();
        Assert.Equal("Alagút", row[0]);
        // Both counts must be positive integers without leading zeros.
        Assert.Matches(@"^[1-9]\d* szalag, [1-9]\d* output$", s.Named<TextBox>("DesignerSummary").Text);
        var folder = Path.Combine(Path.GetTempPath(), "ledstudio-pdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // The handlers are registered before the click because the save dialog runs its own
            // modal loop and Click does not return until the export ends. The first one skips the
            // confirmation window so that it catches the save dialog.
            s.Answer(f => f.Modal && f.Text != "PDF elkészült", dialog =>
            {
                // The first editable combo box is taken as the file-name field; the name is given
                // without an extension, and the file is expected as terv.pdf.
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Path.Combine(folder, "terv");
                ((Button)dialog.AcceptButton!).PerformClick();
            });
            s.Answer(f => f.Text == "PDF elkészült", dialog => dialog.Close());
            s.Click("PDF mentése");
            var pdf = Path.Combine(folder, "terv.pdf");
            // pdfinfo prints a line that starts with "Pages:"; the number after those six
            // characters is parsed, and int.Parse accepts the leading spaces.
            var pages = int.Parse(Tool("pdfinfo", $"\"{pdf}\"").Split('\n').Single(l => l.StartsWith("Pages:")).Substring(6));
            // At 50 dpi pdftoppm writes one page*.png per page, so the count must match pdfinfo.
            Tool("pdftoppm", $"-png -r 50 \"{pdf}\" \"{Path.Combine(folder, "page")}\"");
            Assert.Equal(pages, Directory.GetFiles(folder, "page*.png").Length);
            var text = Tool("pdftotext", $"\"{pdf}\" -");
            // Whitespace is collapsed because pdftotext may break the phrase across lines.
            Assert.Contains($"Geometriai szalaghossz {row[1]} m", System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " "));
            // The third cell is formatted with N0 under the current culture, so a value of 1234 is
            // searched as "1,234" in an English culture.
            Assert.Contains(int.Parse(row[2]!).ToString("N0"), text);
        }
        finally { Directory.Delete(folder, true); }
        s.Click("Terv mentése a projektbe");
        Assert.Equal(30, s.Project.Design.Density);
        // A stored spacing shows in the toolbar, so nudging it starts from the stored value.
        s.Project.SpatialScene.Surfaces.Single().Planning.Spacing = .5;
        s.Call("BuildPages");
        s.Open("Tervező");
        Assert.Equal(.5m, s.Named<NumericUpDown>("DesignerSpacing").Value);
    });

    /// <summary>
    /// Runs a poppler tool, fails the test on a non-zero exit and returns its standard output.
    /// </summary>
    static string Tool(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Standard output is read to its end before waiting, so a large output cannot fill the
        // pipe and stall the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    static Bitmap Snapshot(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
        return bitmap;
    }

    /// <summary>
    /// Each test runs on the shared UI thread within a fresh temporary app-data folder and has 240
    /// seconds to finish.
    /// </summary>
    static void Run(Action<Studio> body) => UiThread.Run(() => TempAppData.Run(_ =>
    {
        var ready = false; string? failed = null;
        // The ready and failure callbacks only set flags; the wait below polls them.
        var form = new MainForm(false, false, null, () => ready = true, message => failed = message);
        try
        {
            // Show rather than Application.Run: Until pumps the messages, so the body can drive
            // the form step by step.
            form.Show();
            var studio = new Studio(form);
            studio.Until(() => ready || failed != null, 120);
            Assert.Null(failed);
            body(studio);
        }
        finally { form.Close(); }
    }), 240);

    /// <summary>
    /// Depth first: each child comes before its own descendants, and the root is left out.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>The main window as a person uses it: pages by title, controls by name or text.</summary>
    sealed class Studio(MainForm form)
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        public static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Private)!.GetValue(owner)!;
        public object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, Private)!.Invoke(form, args);
        public StudioProject Project => Get<StudioProject>(form, "project");
        public PlaybackEngine Engine => Get<PlaybackEngine>(form, "engine");
        string[] Messages => [.. Get<ListBox>(form, "validation").Items.Cast<object>().Select(i => i.ToString()!)];
        /// <summary>
        /// A visible selected settings page takes precedence; otherwise the selected main tab is
        /// used.
        /// </summary>
        Control Page => (Get<NavigationPages>(form, "settingsPages").SelectedTab is { Visible: true } settings ? settings : null) ?? Get<NavigationPages>(form, "tabs").SelectedTab!;

        public void Open(string title) { Call("SelectPage", title); Pump(); }
        /// <summary>
        /// Single throws unless exactly one control of that type has the name.
        /// </summary>
        public T Named<T>(string name) where T : Control => All(Page).OfType<T>().Single(c => c.Name == name);
        public SpatialMesh[] Meshes(SpatialPreview preview) => Get<SpatialMesh[]>(preview, "meshes");

        /// <summary>Clicks a button of the current page and waits until its action has finished.</summary>
        public void Click(string text)
        {
            // The button is first disabled while its action runs; the wait ends when it is enabled
            // again or has been disposed.
            var button = All(Page).OfType<Button>().First(b => b.Text == text);
            var before = Messages.Length;
            button.PerformClick();
            Until(() => button.IsDisposed || button.Enabled);
            // Only messages added by this click are checked for an error prefix.
            Assert.DoesNotContain(Messages.Skip(before), m => m.StartsWith("Hiba"));
        }

        /// <summary>Sets a property through the grid's descriptors and raises the grid's change event.</summary>
        public void Edit(PropertyGrid grid, string property, object value)
        {
            // Going through TypeDescriptor sets the value the way the grid itself would.
            var target = grid.SelectedObject!; var descriptor = TypeDescriptor.GetProperties(target)[property]!; var old = descriptor.GetValue(target);
            descriptor.SetValue(target, value);
            // Invoking the protected OnPropertyValueChanged raises PropertyValueChanged, so the
            // page's handler reacts as it does to a user edit.
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", Private)!.Invoke(grid, [new PropertyValueChangedEventArgs(null, old)]);
            Pump();
        }

        /// <summary>Opens the spatial page and adds a surface with every output bound to it.</summary>
        public SpatialPreview BoundSurface()
        {
            Open("Térbeli elrendezés");
            Click("Alakzat hozzáadása");
            var outputs = Named<CheckedListBox>("SpatialOutputs");
            // Checks every output so that all of them are bound to the new surface.
            for (var i = 0; i < outputs.Items.Count; i++) outputs.SetItemChecked(i, true);
            Pump();
            return Named<SpatialPreview>("SpatialPreview");
        }

        /// <summary>Drags with the left button across the preview, outside placement mode.</summary>
        public void Orbit(SpatialPreview preview, int dx, int dy)
        {
            // Calls the protected mouse handlers directly, pressing at (100, 100) and releasing
            // after the offset.
            void Mouse(string name, int x, int y) => typeof(Control).GetMethod(name, Private)!.Invoke(preview, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);
            Mouse("OnMouseDown", 100, 100); Mouse("OnMouseMove", 100 + dx, 100 + dy); Mouse("OnMouseUp", 100 + dx, 100 + dy);
            Pump();
        }

        /// <summary>Paints the preview, finds a screen point on the surface and drags it with the left button.</summary>
        public void Drag(SpatialPreview preview, Guid surface, int dx, int dy)
        {
            // Refresh paints synchronously, so the renderer's pick results match the current view.
            preview.Refresh();
            var renderer = Get<SpatialSurfaceRenderer>(preview, "renderer");
            int w = Get<int>(preview, "renderW"), h = Get<int>(preview, "renderH"), canvas = Get<int>(preview, "canvasH");
            // Scans every render pixel for the surface's id; with no hit the index below is out of
            // range and the test fails.
            var hits = (from x in Enumerable.Range(0, w) from y in Enumerable.Range(0, h) where renderer.Pick(x, y) == surface select (x, y)).ToList();
            var (px, py) = hits[hits.Count / 2];
            // Maps the middle hit's pixel centre to control coordinates: with a render width of
            // 200 on a 400-wide control, px 50 gives x 101, and y is scaled by the canvas height
            // plus a fixed 32-pixel offset.
            var at = new Point((int)((px + .5) * preview.Width / w), 32 + (int)((py + .5) * canvas / h));
            void Mouse(string name, int x, int y) => typeof(Control).GetMethod(name, Private)!.Invoke(preview, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);
            Mouse("OnMouseDown", at.X, at.Y); Mouse("OnMouseMove", at.X + dx, at.Y + dy); Mouse("OnMouseUp", at.X + dx, at.Y + dy);
            Pump();
        }

        /// <summary>Answers the next window that matches, once it shows.</summary>
        public void Answer(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // A Forms timer ticks on the UI thread, including inside a modal dialog's loop, so it
            // can reach a dialog that blocks the click that opened it.
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f != form && match(f)) is not Form dialog) return;
                // The timer stops and is disposed at the first match, so each call answers exactly
                // one window; until then it keeps ticking.
                timer.Stop(); timer.Dispose(); act(dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// The short sleep keeps the polling loops from spinning at full load.
        /// </summary>
        static void Pump() { Application.DoEvents(); Thread.Sleep(5); }

        public void Until(Func<bool> done, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The timeout message carries all validation messages, which shows why the wait
                // failed.
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("Lejárt a várakozás. " + string.Join(" | ", Messages));
                Pump();
            }
        }
    }
}
