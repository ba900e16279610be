/*
 * Builds the main window's designer, project, LED-system, layout and controller pages, each as a
 * page with a toolbar, property grids and buttons whose handlers change the shared `project`
 * field. Most changes take effect through `ApplyAsync`, and structural changes then call
 * `BuildPages` so every page is rebuilt from the new project object. The designer page is the
 * exception: it edits clones of the scene and design settings and writes them back only when the
 * plan is saved to the project. Riskier rewrites (strip edits, auto-remapping) run on a
 * `ProjectStorage.Clone` copy, and that copy replaces `project` only after the mapping succeeds.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm
{
    /// <summary>
    /// Local state captured by the handlers below: `scene` and `settings` are private copies,
    /// `plan` caches the last computed plan and is reset to null after any geometry or mode change,
    /// and `filling` mutes handlers while code changes controls itself.
    /// </summary>
    private void BuildDesignerPage()
    {
        var page = Page("Tervező");
        // Cloning keeps designer edits out of `project.SpatialScene` until the save button copies
        // the scene back.
        var scene = Clone(project.SpatialScene);
        var settings = Clone(project.Design);
        var toolbar = Toolbar();
        var objects = new ComboBox { Name = "DesignerObjects", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DisplayMember = "Name" };
        var mixed = new CheckBox { Text = "Vegyes adatirány / középen végződő pár", AutoSize = true };
        var spacing = new NumericUpDown { Name = "DesignerSpacing", DecimalPlaces = 3, Minimum = .01M, Maximum = 1000, Increment = .05M, Value = .25M, Width = 95 };
        toolbar.Controls.Add(objects);
        toolbar.Controls.Add(new Label { Text = "Szalagtávolság (m)", AutoSize = true, Padding = new Padding(5, 9, 0, 0) });
        toolbar.Controls.Add(spacing);
        toolbar.Controls.Add(mixed);

        // The grid starts on the design settings; choosing a surface in `objects` rebinds it to
        // that surface.
        var props = Properties(settings);
        props.Name = "DesignerSettings";
        props.HelpVisible = true;
        var designerTabs = new TabControl { Dock = DockStyle.Fill };
        var tableTab = new TabPage("Igények és kiosztás");
        var geometryTab = new TabPage("Geometria / adatirány");
        var structureTab = new TabPage("Szerkezet");
        designerTabs.TabPages.AddRange(new[] { tableTab, geometryTab, structureTab });
        var table = new DataGridView { Name = "DesignerTable", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        tableTab.Controls.Add(table);
        var geometry = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        geometryTab.Controls.Add(geometry);
        var structure = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        structureTab.Controls.Add(structure);
        var status = new TextBox { Name = "DesignerSummary", Dock = DockStyle.Bottom, Height = 155, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 650), SplitterDistance = 350 };
        split.Panel1.Controls.Add(props);
        split.Panel2.Controls.Add(designerTabs);
        split.Panel2.Controls.Add(status);
        // Starts checked exactly when the stored scene has spatial mapping disabled.
        var planningOnly = new CheckBox
        {
            Text = "Csak terv (térbeli leképezés kikapcsolva)",
            Checked = !scene.Enabled,
            AutoSize = true,
            Padding = new Padding(5)
        };
        toolbar.Controls.Add(planningOnly);
        // Set to true around programmatic changes to `planningOnly.Checked` so its handler does
        // not wipe `plan` or overwrite the status text written right after.
        var filling = false;
        DesignPlan? plan = null;
        // The surface refresh recalculates the plan shortly after the last edit.
        var surfaceRefresh = new System.Windows.Forms.Timer { Interval = 400 };
        surfaceRefresh.Tick += (_, _) => { surfaceRefresh.Stop(); try { RecalculatePlan(); } catch (ArgumentException ex) { status.Text = ex.Message; } };
        // A user toggle discards the cached plan, so the next calculation uses the new mode.
        planningOnly.CheckedChanged += (_, _) =>
        {
            if (filling)
                return;
            plan = null;
            status.Text = planningOnly.Checked
                ? "Térbeli leképezés kikapcsolva; a szerkesztő beállítása megmarad. Kattintson a Számítás gombra."
                : "Térbeli leképezés bekapcsolva. Kattintson a Számítás gombra.";
        };
        toolbar.Controls.Add(Button("Számítás", async () =>
        {
            await RunLogged(async () =>
            {
                // Planning runs on a pool thread on the local scene and design settings; invalid
                // input throws, and the button reports it. The table and drawings are then filled.
                plan = await Task.Run(() => DesignPlanner.Calculate(scene, settings));
                Fill(plan);
            }, "Tervező: számítás");
            // The counts are read after the plan is computed.
            status.Text = $"{plan?.Surfaces.Sum(s => s.Runs.Length) ?? 0} szalag, {plan?.Ports ?? 0} output";
        }));
        toolbar.Controls.Add(Button("Alagút terv hozzáadása", async () =>
        {
            await RunLogged(() =>
            {
                // Adds nothing when the last surface is already a tunnel; an empty scene always gets
                // one. Its strips are separate arches, so each run fits one output.
                if (scene.Surfaces.LastOrDefault()?.Shape != SurfaceShape.Tunnel)
                {
                    scene.Surfaces.Add(new SpatialSurface { Name = "Alagút", Shape = SurfaceShape.Tunnel, Path = SurfacePath.Strips });
                    scene.Enabled = true;
                    // Mapping is switched on by code, so `filling` keeps the checkbox handler from
                    // replacing the status text set below.
                    filling = true;
                    planningOnly.Checked = false;
                    filling = false;
                    FillObjectList(null);
                    plan = null;
                    status.Text = "Alagút terv hozzáadva. Kattintson a Számítás gombra.";
                }
                return Task.CompletedTask;
            }, "Alagút");
        }));
        toolbar.Controls.Add(Button("Alakzat méretei", async () =>
        {
            await RunLogged(() =>
            {
                // With no surfaces there is nothing to size.
                if (scene.Surfaces.Count == 0)
                    return Task.CompletedTask;
                var objectIndex = objects.SelectedIndex;
                // The dialog edits a clone, and the scene entry is replaced only on OK, so Cancel
                // leaves the surface untouched.
                var surface = Clone(scene.Surfaces[objectIndex]);
                using var dialog = new StudioBrandForm { Icon = StudioIcon.Shared, Text = "Alakzat méretei", Width = 500, Height = 560, StartPosition = FormStartPosition.CenterParent };
                dialog.Controls.Add(Properties(new SpatialSurfaceEditor(surface)));
                dialog.Controls.Add(new Button { Text = "Alkalmazás", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK });
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    scene.Surfaces[objectIndex] = surface;
                    filling = true;
                    planningOnly.Checked = false;
                    filling = false;
                    Fill(plan);
                    plan = null;
                    status.Text = "Térbeli méretek frissítve. Kattintson a Számítás gombra.";
                }
                return Task.CompletedTask;
            }, "Alakzat méretei");
        }));
        toolbar.Controls.Add(Button("Tervezési adatok", async () =>
        {
            await RunLogged(() =>
            {
                // Without a computed plan the table opens only in planning-only mode with surfaces
                // already in the scene.
                if (plan is null && (!planningOnly.Checked || scene.Surfaces.Count == 0))
                {
                    MessageBox.Show(this, "Előbb tervezzen csatlakozó szalagú alakzatot, vagy adjon hozzá integrált szalagcsatlakozású alakzatot.", "Hibás igény", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    throw new InvalidOperationException("Szalagcsatlakozó panel nincs jelenetben.");
                }
                using var dialog = new Form { Text = "Tervezési adatok alakzatonként" };
                var grid = Grid();
                // The table is built from the plan, which may still be null on the planning-only
                // path, and from the scene.
                grid.DataSource = DesignerTable(plan, scene);
                dialog.Controls.Add(grid);
                dialog.ShowDialog(this);
                return Task.CompletedTask;
            }, "Tervezési adatok alakzatonként");
        }));
        toolbar.Controls.Add(Button("Terv mentése a projektbe", async () =>
        {
            await Run(async () =>
            {
                filling = true;
                planningOnly.Checked = false;
                filling = false;
                // The saved copy always has mapping enabled, whatever the checkbox shows, and
                // `project` receives a further clone so later designer edits stay local.
                var saved = Clone(scene);
                saved.Enabled = true;
                project.SpatialScene = saved;
                project.Design = Clone(settings);
                // The applied scene is in memory only; the log line and status tell the user to
                // save the project file too.
                await ApplyAsync();
                log.Write("Info", "Terv elmentve a projektapplikációban. A megtartáshoz mentse most a projektet!");
                status.Text = "Az igényterv bekerült az applikációba. Folytassa a Layout / Kiosztás oldallal, majd mentse a projektet.";
            });
        }));
        toolbar.Controls.Add(Button("PDF mentése", async () =>
        {
            await Run(async () =>
            {
                // Reuses the cached plan, or computes one here on the UI thread from the scene as
                // it stands, without the planning-only override that the calculate button uses.
                plan ??= DesignPlanner.Calculate(scene, settings);
                Fill(plan);
                // The file name is chosen in a save dialog, defaulting to a dated name; cancel
                // aborts.
                using var save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = $"led-igeny-{DateTime.Now:yyyyMMdd-HHmm}.pdf" };
                if (save.ShowDialog(this) != DialogResult.OK)
                    return;
                // The path is made absolute and its extension forced to .pdf, so "report.txt"
                // becomes "report.pdf" and "led" becomes "led.pdf".
                string path = Path.ChangeExtension(Path.GetFullPath(save.FileName), ".pdf");
                DesignPdf.Export(plan, path);
                log.Write("Info", $"PDF vázlat mentve: {path}");
                MessageBox.Show(this, "A PDF tartalma: input paraméterek, számított szalaghossz, output időtartam, portterhelés, a virtuális LED padlótérkép, beszerzési lista, controller méretezés, free-cooling ajánlat és csatlakozási anyagok.", "PDF elkészült", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }));
        page.Controls.Add(split);
        page.Controls.Add(Note("Az alkalmazott jelenetből készülő igényterv. A térbeli szerkesztés változtatásait előbb alkalmazza. Terv mentése után a Projekt oldalon mentse a projektfájlt is.\nA 2 m / 0,5 m / 45° állítható felhasználói feltétel; a mennyiségi vázlat nem statikai igazolás. A teljes vágási / kimeneti lista a PDF-ben szerepel."));
        page.Controls.Add(toolbar);
        // Switching surface stops any pending surface refresh so it cannot act on the wrong
        // surface, then points the property grid at the chosen surface.
        objects.SelectedIndexChanged += (_, _) =>
        {
            if (filling)
                return;
            surfaceRefresh.Stop();
            if (objects.SelectedIndex >= 0)
                props.SelectedObject = scene.Surfaces[objects.SelectedIndex];
            LoadToolbar();
            filling = true;
            planningOnly.Checked = false;
            filling = false;
        };
        // The toolbar controls show the selected surface's values and write straight into it, with
        // no recalculation.
        mixed.CheckedChanged += (_, _) => { if (objects.SelectedIndex >= 0) scene.Surfaces[objects.SelectedIndex].MixedDirection = mixed.Checked; };
        spacing.ValueChanged += (_, _) => { if (objects.SelectedIndex >= 0) scene.Surfaces[objects.SelectedIndex].Planning.Spacing = (double)spacing.Value; };
        // After any grid edit a surface refresh is scheduled, only when a surface is selected.
        props.PropertyValueChanged += (_, _) =>
        {
            if (objects.SelectedIndex >= 0)
                ScheduleSurfaceRefresh();
        };
        // The helpers below fill the object list, the table and the drawings from the local scene.
        void ScheduleSurfaceRefresh() { surfaceRefresh.Stop(); surfaceRefresh.Start(); }
        void FillObjectList(Guid? selected) { filling = true; objects.Items.Clear(); objects.Items.AddRange([.. scene.Surfaces]); objects.SelectedIndex = Math.Max(scene.Surfaces.FindIndex(s => s.Id == selected), Math.Min(0, scene.Surfaces.Count - 1)); filling = false; LoadToolbar(); }
        void LoadToolbar() { if (objects.SelectedIndex >= 0 && scene.Surfaces[objects.SelectedIndex] is { } surface) { mixed.Checked = surface.MixedDirection; spacing.Value = Math.Clamp((decimal)surface.Planning.Spacing, spacing.Minimum, spacing.Maximum); } }
        void RecalculatePlan() { plan = DesignPlanner.Calculate(scene, settings); Fill(plan); }
        void Fill(DesignPlan? p) { table.DataSource = DesignerTable(p, scene); if (p?.Surfaces.FirstOrDefault() is { } first) { ReplaceImage(geometry, DesignDrawings.Geometry(first)); ReplaceImage(structure, DesignDrawings.Structure(first, settings)); } }
        // One row per surface of the scene, with the plan's figures when a plan exists.
        static DataTable DesignerTable(DesignPlan? p, SpatialScene s)
        {
            var t = new DataTable();
            foreach (var column in new[] { "Alakzat", "Szalaghossz (m)", "LED", "Kimenet", "Controller" }) t.Columns.Add(column);
            for (int i = 0; i < s.Surfaces.Count; i++) { var sp = p?.Surfaces.ElementAtOrDefault(i); t.Rows.Add(s.Surfaces[i].Name, sp?.Length.ToString("F2"), sp?.Pixels, sp?.Ports, sp?.Controllers); }
            return t;
        }
        // Invalid stored geometry makes `RecalculatePlan` throw `ArgumentException`; its message goes to
        // the status box so the page still opens.
        FillObjectList(null);
        if (scene.Surfaces.Count > 0)
        {
            try
            {
                RecalculatePlan();
            }
            catch (ArgumentException ex)
            {
                status.Text = ex.Message;
            }
        }
        // The surface-refresh timer is disposed together with this page.
        page.Disposed += (_, _) => surfaceRefresh.Dispose();
    }

    /// <summary>
    /// Holds project identity and file handling; loading replaces `project` wholesale and rebuilds
    /// every page, so nothing bound to the old object survives.
    /// </summary>
    private void BuildProjectPage()
    {
        var page = Page("Projekt");
        var toolbar = Toolbar();
        var name = new TextBox { Text = project.Name, Width = 260 };
        // The name is written into the project on every keystroke, with no apply step.
        name.TextChanged += (_, _) => project.Name = name.Text;
        toolbar.Controls.Add(new Label { Text = "Projekt neve", AutoSize = true, Padding = new Padding(4, 8, 4, 0) });
        toolbar.Controls.Add(name);
        toolbar.Controls.Add(Button("Mentés másként", async () =>
        {
            await Run(async () =>
            {
                // Suggests "<name without invalid file-name characters>-v<ProjectFileVersion>.json",
                // so version 3 gives a name ending in "-v3.json".
                using var dialog = new SaveFileDialog { Filter = "LED projekt|*.json", FileName = $"{string.Concat(project.Name.Split(Path.GetInvalidFileNameChars()))}-v{project.ProjectFileVersion}.json" };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                await ProjectStorage.SaveAsync(project, dialog.FileName);
                log.Write("Info", $"Projekt elmentve: {dialog.FileName}");
            });
        }));
        toolbar.Controls.Add(Button("Autosave visszaállítása", async () =>
        {
            await Run(async () =>
            {
                using var dialog = new OpenFileDialog { Filter = "LED projekt|*.json" };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await OpenPathAsync(dialog.FileName);
            });
        }));
        var recent = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        // The most recent entry is preselected when the list is not empty.
        recent.Items.AddRange(ReadRecent());
        if (recent.Items.Count > 0)
            recent.SelectedIndex = 0;
        toolbar.Controls.Add(recent);
        toolbar.Controls.Add(Button("Legutóbbi megnyitása", async () =>
        {
            await Run(async () =>
            {
                // No selection gives an empty path, which fails `File.Exists`, so nothing is
                // opened; neither is a file that has since been deleted.
                string value = recent.SelectedItem?.ToString() ?? "";
                if (File.Exists(value))
                    await OpenPathAsync(value);
            });
        }));
        var preview = Preview(false);
        page.Controls.Add(preview);
        // The totals are computed once while the page is built and change only on the next
        // `BuildPages`.
        page.Controls.Add(Note($"{project.Strips.Sum(s => s.PixelCount):N0} pixel  •  {project.Strips.Count} szalag  •  {project.Mappings.Count} lefoglalt port  •  {project.Controllers.Count} controller\nEgy fizikai controller output nem osztható meg két külön LED szalag között.\nMentési könyvtár: {ProjectStorage.ProjectsDirectory}"));
        page.Controls.Add(toolbar);
        toolbar.Controls.Add(Button("Nézet igazítása", async () => { await RunLogged(() => { preview.Fit(); return Task.CompletedTask; }, "Nézet az egész layoutra"); }));
    }

    /// <summary>
    /// Edits the first strip profile and the first controller profile, so both lists must have at
    /// least one entry or indexing `[0]` throws.
    /// </summary>
    private void BuildSystemPage()
    {
        var page = Page("LED rendszer");
        var stripProperties = Properties(project.LedStripProfiles[0]);
        var controllerProperties = Properties(project.ControllerProfiles[0]);
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1200, 650), SplitterDistance = 420 };
        split.Panel1.Controls.Add(stripProperties);
        split.Panel1.Controls.Add(Note("LED szalag profil — a Tulajdonságok mezői szerkeszthetők."));
        split.Panel2.Controls.Add(controllerProperties);
        split.Panel2.Controls.Add(Note("Controller alapértelmezések — az újonnan létrehozott controllerekhez."));
        var toolbar = Toolbar();
        var profile = project.LedStripProfiles[0];
        var density = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
        // Fixed densities plus a custom entry that asks for a free value.
        density.Items.AddRange(new object[] { 30, 50, 60, 70, 72, 96, 120, 144, "Egyedi…" });
        density.SelectedItem = profile.LedDensityPerMeter;
        density.SelectedIndexChanged += (_, _) =>
        {
            if (density.SelectedItem?.ToString() == "Egyedi…")
            {
                // Parsed as a whole number with the invariant culture, so "62" gives 62 but "62.5"
                // fails; unparseable or cancelled input leaves the density as it was.
                string result = Microsoft.VisualBasic.Interaction.InputBox("Egyedi LED sűrűség (LED/m)", "LED szalag profil", profile.LedDensityPerMeter.ToString(CultureInfo.InvariantCulture));
                if (int.TryParse(result, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                    profile.LedDensityPerMeter = parsed;
            }
            else
                profile.LedDensityPerMeter = Convert.ToInt32(density.SelectedItem);
            Refresh();
        };
        var ic = new ComboBox { Width = 110, Text = profile.IcType };
        ic.Items.AddRange(new object[] { "UCS", "TM", "LX", "GW", "TLS", "MY", "Custom" });
        // Every text change sets the strip profile's driver IC type.
        ic.TextChanged += (_, _) =>
        {
            profile.IcType = ic.Text;
            stripProperties.Refresh();
        };
        var snake = new CheckBox { Text = "Kígyózó / serpentine", Checked = true, AutoSize = true };
        toolbar.Controls.Add(new Label { Text = "LED/m", AutoSize = true, Padding = new Padding(2, 8, 2, 0) });
        toolbar.Controls.Add(density);
        toolbar.Controls.Add(ic);
        toolbar.Controls.Add(snake);
        var info = Note("");
        // Recomputes the info note and marshals itself onto the UI thread through `Invoke` when
        // called from another thread.
        void UpdateInfo()
        {
            if (info.InvokeRequired)
            {
                info.Invoke(UpdateInfo);
                return;
            }

            // The mapping summary, then the strips' DC load at the design's watts per metre and
            // supply voltage.
            var meters = project.Strips.Sum(s => s.PixelCount / (double)Math.Max(1, s.LedDensityPerMeter));
            info.Text = $"{project.Strips.Sum(s => s.PixelCount):N0} pixel • {project.Strips.Count} szalag • {project.Mappings.Count} port • {project.Controllers.Count} controller\n{meters:F1} m LED • {meters * project.Design.WattsPerMeter:F0} W • {meters * project.Design.WattsPerMeter / project.Design.Voltage:F1} A @ {project.Design.Voltage:F0} V";
        }
        // Strip-profile edits recompute the note and repaint the form; controller-profile edits
        // only recompute the note.
        stripProperties.PropertyValueChanged += (_, _) => { project.LedStripProfiles[0] = profile; UpdateInfo(); Refresh(); };
        controllerProperties.PropertyValueChanged += (_, _) => UpdateInfo();
        UpdateInfo();
        toolbar.Controls.Add(Button("Szalagok újragenerálása és kiosztása", async () =>
        {
            await Run(async () =>
            {
                // Regenerates the strips from the profile (every second row reversed when
                // serpentine is checked) and maps them, then applies, so the summary describes the
                // regenerated mapping, and rebuilds all pages.
                MappingEngine.CreateStrips(project, profile, false);
                for (int y = 0; y < project.Layout.Count; y++) project.Layout[y].Direction = snake.Checked && y % 2 == 1 ? PixelDirection.Reverse : PixelDirection.Forward;
                MappingEngine.AutoMap(project);
                await ApplyAsync();
                UpdateInfo();
                MessageBox.Show(
                    this,
                    info.Text,
                    "Dekóder max. 630 fénypont érvényesítve",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                BuildPages();
            });
        }));
        page.Controls.Add(split);
        page.Controls.Add(info);
        page.Controls.Add(toolbar);
    }

    /// <summary>
    /// Runs a page action; the label names it in the log.
    /// </summary>
    private async Task RunLogged(Func<Task> action, string label) { await action(); log.Write("Info", label); }
    private static Task Run(Func<Task> action) => action();

    private void BuildLayoutPage()
    {
        var page = Page("Layout");
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1200, 600), SplitterDistance = 360 };
        var grid = Grid();
        // The binding list wraps `project.Layout` itself, so grid edits change the project's
        // layout entries directly.
        grid.DataSource = new BindingList<StripLayout>(project.Layout);
        // With an empty layout the grid is bound to a fresh `StripLayout` that belongs to no
        // project.
        var properties = Properties(project.Layout.FirstOrDefault() ?? new StripLayout());
        properties.Dock = DockStyle.Bottom;
        properties.Height = 260;
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentRow?.DataBoundItem is StripLayout selected)
                properties.SelectedObject = selected;
        };
        split.Panel1.Controls.Add(grid);
        split.Panel1.Controls.Add(properties);
        var preview = Preview(false);
        split.Panel2.Controls.Add(preview);
        var toolbar = Toolbar();
        toolbar.Controls.Add(Button("Layout alkalmazása", async () => { await ApplyAsync(); grid.Refresh(); }));
        toolbar.Controls.Add(Button("Szalag adatainak szerkesztése", async () =>
        {
            // Nothing happens unless a row is selected and its strip id still exists in
            // `project.Strips`.
            if (grid.CurrentRow?.DataBoundItem is not StripLayout selected)
                return;
            var strip = project.Strips.Find(s => s.Id == selected.StripId);
            if (strip is null)
                return;
            // The dialog edits a clone; Cancel leaves the strip untouched.
            var draft = Clone(strip);
            using var dialog = new StudioBrandForm { Icon = StudioIcon.Shared, Text = "Szalag adatai", Width = 500, Height = 530, StartPosition = FormStartPosition.CenterParent };
            dialog.Controls.Add(Properties(draft));
            dialog.Controls.Add(new Button { Text = "Alkalmazás és újrakiosztás", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK });
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Changes go into a cloned project and are auto-mapped there; `project` is
                // replaced only after `AutoMap` returns, so if it throws the current project stays
                // as it was.
                var candidate = ProjectStorage.Clone(project);
                candidate.Strips[candidate.Strips.FindIndex(s => s.Id == draft.Id)] = draft;
                // The layout row's name follows the edited strip's name.
                candidate.Layout.Find(l => l.StripId == draft.Id)!.Name = draft.Name;
                MappingEngine.AutoMap(candidate);
                project = candidate;
                await ApplyAsync();
                BuildPages();
            }
        }));
        toolbar.Controls.Add(Button("Kígyózó sorok", async () =>
        {
            // Lays the rows out as a serpentine: each row goes to X 0 and Y equal to its index,
            // horizontal, with row 0 left to right, row 1 right to left, row 2 left to right
            // again.
            for (int y = 0; y < project.Layout.Count; y++)
            {
                var row = project.Layout[y];
                row.X = 0;
                row.Y = y;
                row.Orientation = StripOrientation.Horizontal;
                row.Direction = y % 2 == 0 ? PixelDirection.Forward : PixelDirection.Reverse;
            }
            await ApplyAsync();
            grid.Refresh();
            properties.Refresh();
        }));
        toolbar.Controls.Add(Button("Nézet igazítása", () => { preview.Fit(); return Task.CompletedTask; }));
        page.Controls.Add(split);
        page.Controls.Add(Note("X/Y: virtuális cellapozíció. A tulajdonságokban módosítsa a tájolást és irányt, majd alkalmazza. A sorok a preview-ban a jobb olvashatóságért magasítva látszanak."));
        page.Controls.Add(toolbar);
    }

    private void BuildControllersPage()
    {
        var page = Page("Controllerek");
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1200, 600), SplitterDistance = 650 };
        var grid = Grid();
        // Bound to the live controller list, so grid edits change the project's controllers
        // directly.
        grid.DataSource = new BindingList<Controller>(project.Controllers);
        var props = Properties(project.Controllers.FirstOrDefault() ?? new Controller());
        grid.SelectionChanged += (_, _) => { if (grid.CurrentRow?.DataBoundItem is Controller c) props.SelectedObject = c; };
        split.Panel1.Controls.Add(grid);
        split.Panel2.Controls.Add(props);
        // The statistics table and grid are fields, recreated on every build, so only the current
        // page's table is referenced.
        statisticsTable = new DataTable();
        statisticsTable.Columns.Add("Controller");
        statisticsTable.Columns.Add("Küldött csomagok", typeof(long));
        statisticsTable.Columns.Add("Utolsó küldés");
        statisticsTable.Columns.Add("Hibák száma", typeof(long));
        statisticsTable.Columns.Add("Utolsó hiba");
        statisticsGrid = Grid();
        statisticsGrid.DataSource = statisticsTable;
        statisticsGrid.Dock = DockStyle.Bottom;
        statisticsGrid.Height = 170;
        split.Panel1.Controls.Add(statisticsGrid);
        var toolbar = Toolbar();
        toolbar.Controls.Add(Button("Controller hozzáadása", () =>
        {
            // The next start is the highest wire end over all controllers: start 1, base 1, 8
            // ports × 4 universes gives 0 + 32 = 32. With no controllers `null` is passed, and the
            // new controller's index is the current count.
            int? next = project.Controllers.Count == 0 ? null : project.Controllers.Max(c => c.StartUniverse - c.DisplayBase + c.PortCount * c.UniversesPerPort);
            project.Controllers.Add(MappingEngine.CreateController(project.ControllerProfiles[0], project.Controllers.Count, next));
            log.Write("Info", "Controller hozzáadva.");
            BuildPages();
            return Task.CompletedTask;
        }));
        toolbar.Controls.Add(Button("Kijelölt törlése", async () =>
        {
            if (grid.CurrentRow?.DataBoundItem is Controller controller)
            {
                // Removal is remapped in the live project, not a clone, before applying and
                // rebuilding.
                project.Controllers.Remove(controller);
                MappingEngine.AutoMap(project);
                await ApplyAsync();
                BuildPages();
            }
        }));
        toolbar.Controls.Add(Button("Automatikus újrakiosztás", async () =>
        {
            // Remapping runs on a clone off the UI thread, and the project is swapped only when it
            // finishes.
            var candidate = ProjectStorage.Clone(project);
            await Task.Run(() => MappingEngine.AutoMap(candidate));
            project = candidate;
            await ApplyAsync();
            BuildPages();
        }));
        toolbar.Controls.Add(Button("Címek és beállítások alkalmazása", async () => { await ApplyAsync(); BuildPages(); }));
        toolbar.Controls.Add(Button("Küldési statisztika", () =>
        {
            // Controllers with no statistics entry are skipped; with no engine only the tab switch
            // happens.
            if (engine is not null)
                foreach (var controller in project.Controllers)
                {
                    if (!engine.Statistics.TryGetValue(controller.Id, out var item))
                        continue;
                    // Each statistics item is locked while its fields are read, so the logged
                    // count, time and error belong together.
                    lock (item)
                        log.Write("Info", $"{controller.Name}: {item.PacketsSent} csomag; utolsó: {item.LastPacketSent}; hibák: {item.ErrorCount}; {item.LastError}");
                }
            // Switches the main tab control to its last page.
            tabs.SelectedIndex = tabs.TabCount - 1;
            return Task.CompletedTask;
        }));
        page.Controls.Add(split);
        page.Controls.Add(Note("A módosítások az Alkalmazás után érvényesek. A kezdő universe kijelzési érték; a wire cím = kijelzés − számozási alap. A kimenet alkalmazáskor kikapcsol."));
        page.Controls.Add(toolbar);
    }
}
