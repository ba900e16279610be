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
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var tableTab = new TabPage("Igények és kiosztás");
        var geometryTab = new TabPage("Geometria / adatirány");
        var structureTab = new TabPage("Szerkezet");
        tabs.TabPages.AddRange(new[] { tableTab, geometryTab, structureTab });
        var table = new DataGridView { Name = "DesignerTable", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        tableTab.Controls.Add(table);
        var geometry = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        geometryTab.Controls.Add(geometry);
        var structure = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        structureTab.Controls.Add(structure);
        var status = new TextBox { Name = "DesignerSummary", Dock = DockStyle.Bottom, Height = 155, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 650), SplitterDistance = 350 };
        split.Panel1.Controls.Add(props);
        split.Panel2.Controls.Add(tabs);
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
            await Refresh(async () =>
            {
                // Planning runs on a pool thread against a throwaway project that carries only the
                // scene; in planning-only mode a `with` copy with `Enabled = false` is passed, so
                // the local scene keeps its own flag.
                plan = await Task.Run(() => DesignPlanner.Create(new StudioProject
                {
                    SpatialScene = planningOnly.Checked
                        ? scene with { Enabled = false }
                        : scene
                }));
                // Design settings are applied on top of the raw plan before the table and drawings
                // are filled.
                plan = PlannerApply(plan, settings);
                Fill(plan);
            }, $"{plan?.Estimate.StripCount ?? 0} szalag, {plan?.Outputs.Count ?? 0} output");
            // Validation errors do not stop the result from being shown; they are listed in one
            // warning, separated by blank lines.
            if (plan?.ValidationErrors.Count > 0)
                MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, plan.ValidationErrors), "Még nem exportálható állapot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }));
        toolbar.Controls.Add(Button("Alagút terv hozzáadása", async () =>
        {
            await Refresh(() =>
            {
                // Adds nothing when the last surface already has width 3.0, height 0.8 and yaw 90;
                // an empty scene always gets the three surfaces.
                if (scene.Surfaces.Count == 0 || scene.Surfaces.Last().Width != 3.0 || scene.Surfaces.Last().Height != 0.8 || scene.Surfaces.Last().YawDegrees != 90)
                {
                    // Surfaces are chained: each new one starts at the previous surface's
                    // `EndPoint`, and the first starts at the origin when the scene is empty.
                    var start = scene.Surfaces.Count == 0 ? SpatialPoint.Origin : scene.Surfaces.Last().EndPoint;
                    scene.Surfaces.Add(SpatialScene.CreateRectangularSurface("Jobb oldal", start, new SpatialVector(0, 1.5, 0)));
                    scene.Surfaces.Add(SpatialScene.CreateRectangularSurface("Mennyezet", scene.Surfaces[^1].EndPoint, new SpatialVector(0, 0, 0.8)));
                    scene.Surfaces.Add(SpatialScene.CreateRectangularSurface("Bal oldal", scene.Surfaces[^1].EndPoint, new SpatialVector(0, -1.5, 0)));
                    scene.Enabled = true;
                    ReindexDesignerScene(scene);
                    // Mapping is switched on by code, so `filling` keeps the checkbox handler from
                    // replacing the status text set below.
                    filling = true;
                    planningOnly.Checked = false;
                    filling = false;
                    // The tunnel geometry is paired with its matching preset in the local
                    // settings.
                    ApplyPreset(settings, DesignPreset.Tunnel3My);
                    ResetSceneInteraction();
                    ApplySceneButtonState();
                    plan = null;
                    status.Text = "Alagút terv hozzáadva; 1,5 méteres területközzel. Ez nem tükrözés, mert minden felület önálló igényterv-terület.";
                }
                return Task.CompletedTask;
            }, "Alagút");
        }));
        toolbar.Controls.Add(Button("Alakzat méretei", async () =>
        {
            await Refresh(() =>
            {
                // With no surfaces there is nothing to size.
                if (scene.Surfaces.Count == 0)
                    return Task.CompletedTask;
                ReindexDesignerScene(scene);
                var objectIndex = objects.SelectedIndex;
                // The dialog edits a clone, and the scene entry is replaced only on OK, so Cancel
                // leaves the surface untouched.
                using var dialog = new SurfaceDimensionForm(Clone(scene.Surfaces[objectIndex]));
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    scene.Surfaces[objectIndex] = dialog.Surface;
                    // Every geometry edit stamps the scene's version time, as saving does.
                    scene.VersionDate = DateTimeOffset.UtcNow;
                    filling = true;
                    planningOnly.Checked = false;
                    filling = false;
                    ResetSceneInteraction();
                    Fill(plan);
                    ApplySceneButtonState();
                    plan = null;
                    status.Text = "Térbeli méretek frissítve. Kattintson a Számítás gombra.";
                }
                return Task.CompletedTask;
            }, "Alakzat méretei");
        }));
        toolbar.Controls.Add(Button("Tervezési adatok", async () =>
        {
            await Refresh(() =>
            {
                ReindexDesignerScene(scene);
                // The settings must match a known preset; otherwise a warning is shown and the
                // exception stops the rest of this action.
                EnforceDesignPreset(settings);
                if (DesignPresetDefinition.TryFromSettings(settings) is not { } preset)
                {
                    MessageBox.Show(this, "Az igény aktuális értékkészlete nem cél szerinti présre illeszkedik. Válasszon (vagy töltsön be) előre meghatározott préselejet, hogy pontosan meg lehessen különböztetni az attól nagyon erősen különböző gyártókat vagy LED allapokat. Egyedi igény használatakor nem exportál, csak elemez.", "Dekódermodell nincs beállítva", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    throw new InvalidOperationException("Nincs preset-illesztés");
                }
                // Without a computed plan the table opens only in planning-only mode with strips
                // already in the scene.
                if (plan is null && (!planningOnly.Checked || scene.Strips.Count == 0))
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
                scene.VersionDate = DateTimeOffset.UtcNow;
                filling = true;
                planningOnly.Checked = false;
                filling = false;
                // The saved copy always has mapping enabled, whatever the checkbox shows, and
                // `project` receives a further clone so later designer edits stay local.
                var saved = scene with { Enabled = true };
                ReindexDesignerScene(saved);
                project.SpatialScene = Clone(saved);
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
                plan ??= PlannerApply(DesignPlanner.Create(new StudioProject { SpatialScene = scene }), settings);
                Fill(plan);
                // Export is refused while any validation error remains.
                if (plan.ValidationErrors.Count > 0)
                {
                    MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, plan.ValidationErrors), "Még nem exportálható állapot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The file name is typed into an input box, defaulting to a dated name; blank
                // input or cancel aborts.
                string basePath = Microsoft.VisualBasic.Interaction.InputBox("PDF fájl", "Mentés", ReceiptExporter.DateFileName("led-igeny"));
                if (string.IsNullOrWhiteSpace(basePath))
                    return;
                // The path is made absolute and its extension forced to .pdf, so "report.txt"
                // becomes "report.pdf" and "led" becomes "led.pdf".
                string path = Path.ChangeExtension(Path.GetFullPath(basePath), ".pdf");
                ReceiptExporter.CreatePdf(path, plan);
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
            filling = true;
            planningOnly.Checked = false;
            filling = false;
            ResetSceneInteraction();
            ApplySceneButtonState();
        };
        // The toolbar controls write straight into the local settings, with no recalculation.
        mixed.CheckedChanged += (_, _) => settings.AlternateDirection = mixed.Checked;
        spacing.ValueChanged += (_, _) => settings.ParallelSpacingMeters = (double)spacing.Value;
        // After any grid edit the preset rules are enforced again and the toolbar values
        // re-applied, so the grid cannot override spacing or direction; a surface refresh is
        // scheduled only when a surface is selected.
        props.PropertyValueChanged += (_, _) =>
        {
            EnforceDesignPreset(settings);
            settings.AlternateDirection = mixed.Checked;
            settings.ParallelSpacingMeters = (double)spacing.Value;
            if (objects.SelectedIndex >= 0)
                ScheduleSurfaceRefresh();
            ApplySceneButtonState();
        };
        // Invalid stored geometry makes `FillScene` throw `ArgumentException`; its message goes to
        // the status box so the page still opens.
        FillObjectList(null);
        if (scene.Surfaces.Count > 0)
        {
            try
            {
                FillScene();
            }
            catch (ArgumentException ex)
            {
                status.Text = ex.Message;
            }
        }
        // The shared surface-refresh timer is disposed together with this page.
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
                // Suggests "<Safe(name)>-v<Version>.json", so version 3 gives a name ending in
                // "-v3.json".
                using var dialog = new SaveFileDialog { Filter = "LED projekt|*.json", FileName = $"{Safe(project.Name)}-v{project.Version}.json" };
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
                {
                    project = await ProjectStorage.LoadAsync(dialog.FileName);
                    BuildPages();
                }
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
                {
                    project = await ProjectStorage.LoadAsync(value);
                    BuildPages();
                }
            });
        }));
        var preview = Preview(false);
        page.Controls.Add(preview);
        // The totals are computed once while the page is built and change only on the next
        // `BuildPages`.
        page.Controls.Add(Note($"{project.Strips.Sum(s => s.LedCount):N0} pixel  •  {project.Strips.Count} szalag  •  {project.Mappings.Count} lefoglalt port  •  {project.Controllers.Count} controller\nEgy fizikai controller output nem osztható meg két külön LED szalag között.\nMentési könyvtár: {ProjectStorage.ProjectsDirectory}"));
        page.Controls.Add(toolbar);
        toolbar.Controls.Add(Button("Nézet igazítása", async () => { await Refresh(() => Task.Run(preview.Fit), "Nézet az egész layoutra"); }));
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
                // Parsed with the invariant culture, so "62.5" gives 62.5 but "62,5" fails;
                // unparseable or cancelled input leaves the density as it was.
                string result = Microsoft.VisualBasic.Interaction.InputBox("Egyedi LED sűrűség (LED/m)", "LED szalag profil", profile.LedDensityPerMeter.ToString(CultureInfo.InvariantCulture));
                if (double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    profile.LedDensityPerMeter = parsed;
            }
            else
                profile.LedDensityPerMeter = Convert.ToDouble(density.SelectedItem);
            Refresh();
        };
        var ic = new ComboBox { Width = 110, Text = profile.IcType };
        ic.Items.AddRange(new object[] { "UCS", "TM", "LX", "GW", "TLS", "MY", "Custom" });
        // Every text change resets all five support flags on every controller profile by substring
        // match: "GW" sets only `SupportsGw`, "LX/TM" sets two flags, and "Custom" or "UCS" clears
        // all five.
        ic.TextChanged += (_, _) =>
        {
            foreach (var controller in project.ControllerProfiles)
            {
                controller.SupportsGw = ic.Text.Contains("GW");
                controller.SupportsLx = ic.Text.Contains("LX");
                controller.SupportsTm = ic.Text.Contains("TM");
                controller.SupportsTls = ic.Text.Contains("TLS");
                controller.SupportsMy = ic.Text.Contains("MY");
            }
            controllerProperties.Refresh();
        };
        var snake = new CheckBox { Text = "Kígyózó / serpentine", Checked = true, AutoSize = true };
        toolbar.Controls.Add(new Label { Text = "LED/m", AutoSize = true, Padding = new Padding(2, 8, 2, 0) });
        toolbar.Controls.Add(density);
        toolbar.Controls.Add(ic);
        toolbar.Controls.Add(snake);
        var info = Note("");
        // Recomputes the info note and marshals itself onto the UI thread through `Invoke` when
        // called from another thread.
        void Update()
        {
            if (info.InvokeRequired)
            {
                info.Invoke(Update);
                return;
            }

            var preview = MappingEngine.CreatePreview(project);
            var summary = FitReceiptDataForm(MappingEngine.CreateSummary(project));
            // Uses the higher of the client supply voltage and the profiles' minimum; a 5 V client
            // with a 12 V minimum gives 12, while the adjusted uncapped load is always computed
            // with the client voltage as entered.
            var budget = PowerBudgetCalculator.Calculate(
                project.Strips,
                Math.Max(project.Design.ClientPowerSupplyVoltage, MappingEngine.MinimumSupplyVoltage(project.LedStripProfiles)),
                preview,
                adjustedUncappedPowerMilliamperes: PowerBudgetCalculator.CalculateAdjustedUncappedLoadMilliamperes(
                    project.Strips, project.Design.ClientPowerSupplyVoltage, preview));
            // With export disabled on the first profile, a fixed notice replaces the summary and
            // budget text.
            info.Text = project.LedStripProfiles[0].ExportArtNet
                ? DesignModelGuide.GetNotificationSummary(project.LedStripProfiles[0]) + "\n" + summary + "\n" + FitReceiptDataForm(budget.Status)
                : "A szalag exportja le van tiltva. Frissítés nem készíthetett csomagjelenetet.";
        }
        // Strip-profile edits recompute the note and repaint the form; controller-profile edits
        // only recompute the note.
        stripProperties.PropertyValueChanged += (_, _) => { project.LedStripProfiles[0] = profile; Update(); Refresh(); };
        controllerProperties.PropertyValueChanged += (_, _) => Update();
        Update();
        toolbar.Controls.Add(Button("Szalagok újragenerálása és kiosztása", async () =>
        {
            await Run(async () =>
            {
                // Applies first, so the summary describes the regenerated mapping, then rebuilds
                // all pages.
                await ApplyAsync();
                MessageBox.Show(
                    this,
                    Translate(FitReceiptDataForm(MappingEngine.CreateSummary(project))),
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
            var apply = new Button { Text = "Alkalmazás és újrakiosztás", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK };
            dialog.Controls.Add(apply);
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
                row.Direction = y % 2 == 0 ? PixelDirection.LeftToRight : PixelDirection.RightToLeft;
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
