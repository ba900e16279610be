/*
 * Drives startup, playback commands and live status for the studio window. Startup loads a recent
 * project or the demo, repairs media and clones the first effect into separate live and on-air
 * copies. ApplyAsync then validates a snapshot and rebuilds the output engine, a dry-run editor
 * engine and the optional Art-Net control input. Play, Pause and Stop change the shared playback
 * fields, and PublishCommand packs them with cloned presets into one engine command. A
 * timer-driven UpdateUi drains queued log lines and refreshes status, packet rate and controller
 * statistics, while ExecuteAsync runs button actions one at a time and reports their failures.
 */
namespace LedMatrixArtNetStudio.WinForms;

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Timers start only after ApplyAsync and BuildPages, so UpdateUi sees either a built engine or
    /// null after failed validation, which it reports; in smoke-test mode the method then runs the
    /// scripted GUI checks and closes the form.
    /// </summary>
    async Task InitializeAsync()
    {
        startupProgress?.Invoke(50, "Projekt és beállítások betöltése…");
        // Yielding lets the window process the progress message before the next block of work
        // runs.
        await Task.Yield();
        if (featureSmokeTest)
            project = await FeatureSmokeProject.CreateAsync(Path.Combine(AppContext.BaseDirectory, "feature-smoke-test"));
        Directory.CreateDirectory(ProjectStorage.ProjectsDirectory);
        var demo = Path.Combine(ProjectStorage.ProjectsDirectory, "Demo.json");
        // The demo file is written only when it is absent, so an existing Demo.json is never
        // overwritten; smoke runs write nothing here.
        if (!File.Exists(demo) && !smokeTest) await ProjectStorage.SaveAsync(project, demo);
        projectPath = demo;
        if (!smokeTest)
        {
            // The first recent path that still exists wins, falling back to the demo; smoke runs
            // skip this so their in-memory project is kept.
            var path = ReadRecent().FirstOrDefault(File.Exists) ?? demo;
            try
            {
                project = await ProjectStorage.LoadAsync(path);
                projectPath = path;
            }
            catch (Exception ex)
            {
                // On a load failure the previous project and the demo path stay in use, and only a
                // warning is logged.
                log.Write("Warning", "Indításkor demó használata: " + ex.Message);
            }
        }
        startupProgress?.Invoke(65, "Médiaforrások előkészítése…");
        await Task.Yield();
        await RepairMediaAsync(false);
        // With no effects a default preset is used; onAirEffect is a separate copy so editing
        // liveEffect changes nothing on air until Play.
        liveEffect = Clone(project.Effects.FirstOrDefault() ?? new EffectPreset());
        onAirEffect = Clone(liveEffect);
        startupProgress?.Invoke(78, "Lejátszó és LED-leképezés indítása…");
        await ApplyAsync();
        startupProgress?.Invoke(90, "Kezelőfelület felépítése…");
        await Task.Yield();
        BuildPages();
        PerformLayout();
        startupComplete = true;
        startupProgress?.Invoke(100, "Betöltés kész");
        ShowInTaskbar = true;
        // The form stays hidden until here, after the pages are built.
        Opacity = 1;
        StudioIcon.Refresh(this);
        Refresh();
        startupReady?.Invoke();
        uiTimer.Start();
        previewTimer.Start();
        autosave.Start();
        log.Write("Info", "Demó betöltve. Kimenet KI. Szimuláció BE.");
        TryAutoOpenOutputMonitor();
        InitializeWebRemote();
        if (smokeTest)
        {
            // The start view must be the cue grid tab, with exactly 9 main tabs and 12 settings
            // pages including the two named pages.
            if (tabs.SelectedTab?.Text != "Cue rács" || tabs.TabCount is not 9
                || settingsPages.TabCount != 12
                || !settingsPages.TabPages.Cast<NavigationPage>().Any(p => p.Text == "Node kezelő")
                || !settingsPages.TabPages.Cast<NavigationPage>().Any(p => p.Text == "Címzés / Bekötés"))
                throw new InvalidOperationException("Hibás kezdőnézet vagy beállítás-navigáció.");
            // The delay gives the engine time to render; the check then needs at least one
            // non-black pixel.
            await Task.Delay(1200);
            // One entry per mapped pixel, for example a 32 by 16 mapping gives 512 entries.
            var frame = new PixelColor[engine.Mapping.Width * engine.Mapping.Height];
            engine.CopyPreview(frame);
            if (!frame.Any(c => c.R > 0 || c.G > 0 || c.B > 0)) throw new InvalidOperationException("A preview fekete.");
            var dir = Path.Combine(AppContext.BaseDirectory, "smoke-test");
            Directory.CreateDirectory(dir);
            using (var bmp = new Bitmap(Width, Height))
            {
                this.DrawWithChildren(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(Path.Combine(dir, "gui.png"));
                using var about = CreateAboutWindow();
                about.Show(this);
                await Task.Delay(100);
                using (var aboutBmp = new Bitmap(about.Width, about.Height))
                {
                    about.DrawWithChildren(aboutBmp, new Rectangle(Point.Empty, aboutBmp.Size));
                    aboutBmp.Save(Path.Combine(dir, "about.png"));
                }
            }
            await SpatialLayoutSmokeAsync(dir);
            await NodeManagementSmokeAsync(dir);
            await ContentEditorSmokeAsync(dir);
            if (featureSmokeTest)
            {
                var features = Path.Combine(AppContext.BaseDirectory, "feature-smoke-test");
                await RuntimeSmokeAsync(features);
                await RunQualityAutomationAsync(features);
                StripEffectGallery.Save(Path.Combine(features, "Uj-szalageffektek.png"));
                ShapePreviewGallery.Save(Path.Combine(features, "Alakzatok.png"));
                if (project.Videos.Any(v => v.SourceWidth <= 0 || string.IsNullOrEmpty(v.ThumbnailBase64)))
                    throw new InvalidOperationException("A régi videók bélyegkép-helyreállítása hibás.");
                // Each page is selected and captured; some titles first start matching playback so
                // the screenshot shows live content.
                foreach (var title in new[] { "Cue rács", "Videó / Kamera", "Képek", "Effektek", "Cue-listák / Időzítés", "Cue / Show", "Teszt", "Napló", "Projekt", "LED rendszer", "Controllerek", "Címzés / Bekötés", "Layout", "Hálózat", "Lejátszás / Vezérlés", "Art-Net bemenet", "Output monitor" })
                {
                SelectPage(title);
                if (title == "Cue rács") await LaunchBoardCueAsync(1, true);
                if (title == "Videó / Kamera")
                {
                    liveVideo = project.Videos[0];
                    Play(PlaybackMode.Video);
                }
                if (title == "Képek")
                {
                    liveVideo = project.Videos.First(v => v.SourceKind is VideoSourceKind.Image);
                    Play(PlaybackMode.Video);
                }
                if (title == "Effektek")
                {
                    // Pages are rebuilt after replacing liveEffect so the editors show the Circle
                    // effect.
                    liveEffect = Clone(project.Effects.First(e => e.EffectType == "Circle"));
                    BuildPages();
                    Play(PlaybackMode.Effect);
                }
                await Task.Delay(350);
                foreach (var preview in previews) if (preview.Visible) { preview.Fit(); preview.RefreshFrame(); }
                // Settings pages live in the separate settings window, so that window is captured
                // instead of the main form.
                var window = IsSettings(title) ? settingsWindow! : this;
                using (var bmp = new Bitmap(window.Width, window.Height))
                {
                    window.DrawWithChildren(bmp, new Rectangle(0, 0, window.Width, window.Height));
                    // Titles become file names, so "Cue / Show" is saved as "Cue-Show.png".
                    bmp.Save(Path.Combine(features, (title == "Output monitor" ? "Output-monitor-beallitasok" : title.Replace(" / ", "-").Replace(" ", "-")) + ".png"));
                    if (title == "Címzés / Bekötés")
                    {
                        // Single throws unless the page holds exactly one nested NavigationPages
                        // control.
                        var inner = settingsPages.SelectedTab!.Controls.OfType<NavigationPages>().Single();
                        for (var i = 0; i < inner.TabCount; i++)
                        {
                            inner.SelectedIndex = i;
                            await Task.Delay(50);
                            using var subbmp = new Bitmap(window.Width, window.Height);
                            window.DrawWithChildren(subbmp, new Rectangle(Point.Empty, subbmp.Size));
                            subbmp.Save(Path.Combine(features, $"Cimzes-{i}.png"));
                        }
                    }
                }
                }
                using (var about = CreateAboutWindow())
                {
                    about.Show(this);
                    await Task.Delay(100);
                    using var bmp = new Bitmap(about.Width, about.Height);
                    about.DrawWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
                    bmp.Save(Path.Combine(features, "Nevjegy.png"));
                }
                // The help file must exist and contain the expected credit text.
                if (!File.Exists(HelpPath) || !File.ReadAllText(HelpPath).Contains("Kovács Béla"))
                    throw new InvalidOperationException("A súgó vagy a névjegy hiányos.");
                SelectPage("Cue rács");
                // Every grid tile must carry a context menu with exactly one item.
                if (cueBoardTiles.Any(t => t.Item1.ContextMenuStrip is null || t.Item1.ContextMenuStrip.Items.Count != 1))
                    throw new InvalidOperationException("Hiányzó cue helyi menü.");
                var libraryCount = project.Cues.Count;
                var sequenceCount = project.Shows[showIndex].CueIndices.Count;
                // Removing the tile of a cue that is playing must keep the cue library intact,
                // shorten the show sequence by one and leave playback stopped.
                await LaunchBoardCueAsync(0, true);
                // The engine reports the launch only after its next frame; the removal must find
                // the cue playing, so it waits for that report (at most 2 s).
                for (var wait = 0; wait < 100 && engine.Status.SequenceIndex != 0; wait++) await Task.Delay(20);
                await removeCueTile(0);
                if (project.Cues.Count != libraryCount || project.Shows[showIndex].CueIndices.Count != sequenceCount - 1 || !stopped)
                    throw new InvalidOperationException("Hibás rácstörlés vagy aktív lejátszás.");
                // Deleting a video must remove it and exactly one cue from the project, while its
                // source file stays on disk.
                var removedVideo = project.Videos[0];
                var beforeVideoDelete = project.Cues.Count;
                await DeleteVideoAsync(removedVideo.Id);
                if (project.Videos.Any(v => v.Id == removedVideo.Id) || project.Cues.Count != beforeVideoDelete - 1 || !File.Exists(removedVideo.Path))
                    throw new InvalidOperationException("Hibás projektvideó-törlés.");
                SelectPage("Cue / Show");
                var deleted = 0;
                // Cues are deleted one at a time down to the last; a deletion that does not shrink
                // the list throws, which also keeps the loop from running forever.
                while (project.Cues.Count > 0)
                {
                    var before = project.Cues.Count;
                    await deleteCueSelection();
                    if (project.Cues.Count != before - 1) throw new InvalidOperationException("Cue törlés nem változtatta a listát.");
                    deleted++;
                    await Task.Delay(30);
                }
                // After everything is deleted, no show may still hold cue indices.
                if (project.Shows.Any(s => s.CueIndices.Count > 0))
                    throw new InvalidOperationException("Törlés után hibás show hivatkozás.");
                await File.WriteAllTextAsync(Path.Combine(features, "deletion-test.txt"), $"GUI cue-list deletion OK: {deleted} cues, including last item; all show references valid. Grid context menu and active tile removal OK. Video thumbnail recovery and project-only video deletion OK.");
                await File.WriteAllTextAsync(Path.Combine(features, "result.txt"), $"Feature GUI OK; sources={project.Videos.Count}; cues={project.Cues.Count}; sections={project.Mappings.Count}; camera devices={CameraDevices.Enumerate().Count}; UDP={engine.Status.Packets}");
            }
            await File.WriteAllTextAsync(Path.Combine(dir, "result.txt"), $"GUI OK; pixels={frame.Length}; generated={engine.Status.GeneratedPackets}; UDP={engine.Status.Packets}");
            // Closing the form ends the smoke run once the result files are written.
            Close();
        }
    }

    /// <summary>
    /// The operation semaphore makes actions run one after another; a second click waits until the
    /// first action finishes. An action that runs inside another one (a button of a dialog that
    /// an action opened) passes exclusive false and does not wait for it.
    /// </summary>
    async Task ExecuteAsync(Func<Task> action, bool exclusive = true)
    {
        if (exclusive) await operation.WaitAsync();
        try { await action(); }
        catch (Exception ex)
        {
            Report(ex.Message);
            log.Write("Error", ex.ToString());
            // Before startup completes, the failure is also passed to the startup callback.
            if (!startupComplete) startupFailed?.Invoke(ex.Message);
            if (smokeTest)
            {
                Environment.ExitCode = 1;
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "smoke-error.txt"), ex.ToString());
                // The close is queued with BeginInvoke so it runs after the current handler has
                // unwound.
                BeginInvoke(new Action(Close));
            }
        }
        finally { if (exclusive) operation.Release(); }
    }

    void Report(string message)
    {
        validation.Items.Add("Hiba: " + message);
        // Scrolls to the newest entry; Math.Max keeps the index at zero for an empty list.
        validation.TopIndex = Math.Max(0, validation.Items.Count - 1);
    }

    Button Button(string text, Func<Task> action, bool exclusive = true)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 34, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(3) };
        // The button stays disabled while its action runs so repeated clicks cannot queue it
        // twice, and it is re-enabled only if it has not been disposed meanwhile.
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try { await ExecuteAsync(action, exclusive); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
        return button;
    }

    /// <summary>
    /// A JSON round trip with the project options gives a deep copy, carrying only what those
    /// options serialise.
    /// </summary>
    static T Clone<T>(T value) where T : notnull =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value, ProjectStorage.Options), ProjectStorage.Options)!;

    async Task ApplyAsync()
    {
        // Validation runs on a snapshot off the UI thread, so edits made meanwhile do not affect
        // the result.
        var snapshot = await CooperativeSnapshot.CopyAsync(project);
        var issues = await Task.Run(() => ProjectValidator.Validate(snapshot));
        validation.Items.Clear();
        foreach (var issue in issues) validation.Items.Add(TypeDescriptor.GetConverter(typeof(Severity)).ConvertToString(issue.Severity) + ": " + issue.Message);
        // The updating flag suppresses change handlers while every apply forces output off.
        updating = true; output.Checked = false; dryRun.Checked = project.OutputSettings.DryRun; updating = false;
        // Old engines are disposed before the error check, so a configuration with errors leaves
        // engine null, which UpdateUi reports.
        if (engine is not null) { await engine.DisposeAsync(); engine = null; }
        if (editorEngine is not null) { await editorEngine.DisposeAsync(); editorEngine = null; }
        if (remoteInput is not null) { await remoteInput.DisposeAsync(); remoteInput = null; }
        if (issues.Any(i => i.Severity == Severity.Error)) return;
        await RestartNodeRegistryAsync();
        remoteError = "";
        if (project.RemoteControl.Enabled)
            try
            {
                var remote = project.RemoteControl;
                if (string.IsNullOrWhiteSpace(project.NetworkSettings.LocalIp))
                    throw new ArgumentException("A parancsfogadáshoz válasszon hálózati adaptert.");
                // The control universe must not match any output wire universe; for example,
                // control on universe 5 while an output uses 5 fails, and only the remote input is
                // skipped while the engine is still built.
                if (new FrameMapping(snapshot).Universes.Any(u => u.WireUniverse == remote.Universe))
                    throw new ArgumentException("A vezérlő universe ütközik a kimenettel.");
                // The settings are cloned so later edits do not reach the running input.
                remoteInput = new ArtNetControlInput(project.NetworkSettings.LocalIp, Clone(remote));
            }
            catch (Exception ex) { remoteError = ex.Message; Report("Art-Net bemenet: " + ex.Message); log.Write("Error", remoteError); }
        engine = await Task.Run(() => new PlaybackEngine(snapshot, log, remoteInput?.Socket));
        // The editor engine gets its own copy with dry run on, GPU effects off and remote control
        // off, so editor previews are kept apart from live output.
        var editorProject = await CooperativeSnapshot.CopyAsync(snapshot);
        editorProject.OutputSettings.DryRun = true;
        editorProject.Performance.GpuEffects = false;
        editorProject.RemoteControl.Enabled = false;
        editorEngine = await Task.Run(() => new PlaybackEngine(editorProject, log, null, true));
        foreach (var preview in previews)
            preview.Bind(snapshot, editorPreviews.Contains(preview) ? editorEngine : engine);
        UpdateEditorPreview();
        PublishCommand();
        log.Write("Info", $"Universe mapping: {project.Strips.Count} szalag, {project.Mappings.Count} port, {project.Controllers.Count} controller.");
    }

    void PublishCommand()
    {
        CheckNodeOutputReadiness();
        // Invalid on-air parameters are reported and no command is sent, so the engine keeps its
        // previous command.
        try { ProjectValidator.ValidateEffect(onAirEffect.Parameters); }
        catch (ArgumentException ex) { Report(ex.Message); return; }
        // The command carries clones of the presets. The held sequence is passed only in Show mode
        // when the selected show has AutoAdvance off, otherwise -1; an out-of-range show index
        // also gives -1 because ElementAtOrDefault returns null.
        engine?.SetCommand(new(mode, Clone(onAirEffect), onAirVideo is null ? null : Clone(onAirVideo), Clone(testSettings), onAirShowIndex, playing, stopped, blackout, output.Checked, seekVersion, seekSeconds, directCueJump, mode == PlaybackMode.Show && project.Shows.ElementAtOrDefault(onAirShowIndex)?.AutoAdvance == false ? heldBoardSequence : -1));
        UpdateEditorPreview();
    }

    void Play(PlaybackMode selected)
    {
        // Calls made by the scheduler keep the schedule armed; any manual call disarms it.
        if (!scheduleDispatch) DisarmSchedule();
        if (selected == PlaybackMode.Show) onAirShowIndex = showIndex;
        // ValidateEffect throws before onAirEffect is replaced, so an invalid preset leaves the
        // effect on air unchanged.
        if (selected == PlaybackMode.Effect) { ProjectValidator.ValidateEffect(liveEffect.Parameters); onAirEffect = Clone(liveEffect); }
        if (selected == PlaybackMode.Video) onAirVideo = liveVideo is null ? null : Clone(liveVideo);
        directCueJump = false;
        // Position resets when the mode changes or playback resumes after Stop; incrementing
        // seekVersion makes the engine take the new seekSeconds, while Pause then Play in the same
        // mode keeps position.
        if (mode != selected || stopped) { seekSeconds = 0; seekVersion++; }
        mode = selected; playing = true; stopped = false; blackout = false;
        PublishCommand(); log.Write("Info", "Lejátszás indul: " + selected);
    }
    void Pause() { if (!scheduleDispatch) DisarmSchedule(); playing = false; PublishCommand(); }
    /// <summary>
    /// Stop also bumps seekVersion, so the next Play starts from zero.
    /// </summary>
    void Stop() { if (!scheduleDispatch) DisarmSchedule(); stopped = true; playing = false; seekSeconds = 0; seekVersion++; PublishCommand(); log.Write("Info", "Lejátszás leállt."); }
    void UpdateUi()
    {
        UpdateNodeStatus();
        settingsMessage.Text = validation.Items.Count > 0 ? string.Join("  •  ", validation.Items.Cast<object>().Take(3)) : "A beállítások érvényesek.";
        while (pendingLogs.TryDequeue(out var line))
        {
            // Once the log exceeds 150,000 characters, only the last 80,000 are kept.
            if (logText.TextLength > 150_000) logText.Text = logText.Text[^80_000..];
            logText.AppendText(line + Environment.NewLine);
        }
        // Without an engine, status, cue board and statistics are not refreshed.
        if (engine is null) { statusLabel.Text = "Érvénytelen konfiguráció — javítsa a validációs hibákat, majd Alkalmazás."; return; }
        var status = engine.Status;
        if (performanceLabel is not null && !performanceLabel.IsDisposed) performanceLabel.Text = status.Performance + "\nArt-Net bemenet: " + (remoteInput is null ? (remoteError.Length == 0 ? "KI" : remoteError) : $"{remoteInput.Packets} csomag {remoteInput.Error}");
        var now = DateTime.UtcNow;
        if (performanceLabel is not null && !performanceLabel.IsDisposed) performanceLabel.Text += "\n" + engine.NetworkDiagnostics;
        if (remoteStatus is not null && !remoteStatus.IsDisposed) remoteStatus.Text = $"Fogadás: {(remoteInput is null ? "KI" : "BE")} • {project.NetworkSettings.LocalIp}:{ArtNetPacket.Port} • {remoteInput?.Packets ?? 0} csomag\n{remoteError} {remoteInput?.Error}";
        UpdateCueBoard(status);
        // The rate is sampled at most once a second; for example, 4,500 new packets over 1.5 s
        // gives 3,000 packets/s, and Math.Max keeps it at zero if the counter drops after a
        // rebuild.
        if ((now - packetSample).TotalSeconds >= 1)
        {
            packetRate = Math.Max(0, status.Packets - previousPackets) / (now - packetSample).TotalSeconds;
            previousPackets = status.Packets; packetSample = now;
            // The table is rebuilt only while the statistics grid is visible.
            if (statisticsGrid?.Visible == true && statisticsTable is not null)
            {
                statisticsTable.Rows.Clear();
                foreach (var controller in project.Controllers)
                {
                    if (engine.Statistics.TryGetValue(controller.Id, out var stats))
                        lock (stats)
                        {
                            statisticsTable.Rows.Add(controller.Name, stats.PacketsSent,
                                stats.LastPacketSent?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "",
                                stats.ErrorCount, stats.LastError);
                        }
                    else
                        statisticsTable.Rows.Add(controller.Name, 0, "", 0, "");
                }
            }
        }
        // Art-Net shows as on only when output is checked and dry run is off.
        statusLabel.Text = $"{project.NetworkSettings.AdapterName} {project.NetworkSettings.LocalIp}  |  Art-Net {(output.Checked && !dryRun.Checked ? "BE" : "KI")}  |  {status.Fps:F1} FPS  |  {status.UniverseCount} universe  |  {packetRate:F0} csomag/s  |  {status.GeneratedPackets:N0} generált  |  {status.CurrentCue}  |  {project.Controllers.Count} controller";
        timing.Text = $"Eltelt: {TimeSpan.FromSeconds(status.Elapsed):hh\\:mm\\:ss}  Hátralévő: {TimeSpan.FromSeconds(status.Remaining):hh\\:mm\\:ss}  Aktuális: {status.CurrentCue}  Következő: {status.NextCue}";
        // Each distinct runtime error is reported once, not on every tick.
        if (status.Error.Length > 0 && status.Error != lastRuntimeError) { Report(status.Error); lastRuntimeError = status.Error; }
    }

    /// <summary>
    /// The current project is autosaved before being replaced; projectPath is cleared because the
    /// new project has no file yet.
    /// </summary>
    async Task NewProjectAsync()
    {
        await AutosaveAsync();
        project = StudioProject.Demo();
        project.Name = "Új LED projekt";
        projectPath = null;
        ResetPlayback();
        await ApplyAsync();
        BuildPages();
    }
}
