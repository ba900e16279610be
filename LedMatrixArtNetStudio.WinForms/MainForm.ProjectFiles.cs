/*
 * Runs the studio's main window: opening, saving and autosaving projects, a recent-projects list,
 * rebuilding every tab page, and the video, image and camera library. Opening a project loads it,
 * autosaves the previous one, swaps it in, repairs media paths and thumbnails, resets playback and
 * rebuilds all pages. BuildPages tears down and rebuilds both tab controls. Page sends each page
 * either to the main tabs or to the separate settings window by its title. Closing is cancelled
 * once so that async cleanup can finish, then the form closes itself again.
 */
using System.Text.Json;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using LedMatrixArtNetStudio.ArtNet;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns playback to a fresh state for the current project. Live and on-air values come from
    /// the first effect and first video through Clone, or from a new EffectPreset when there are no
    /// effects. The scroll position is cleared so a new project's library starts at the top.
    /// seekVersion is incremented and never reset, so every reset gives a value that differs from
    /// any earlier one.
    /// </summary>
    private void ResetPlayback()
    {
        DisarmSchedule();
        onAirShowIndex = 0;
        lastImage = null;
        lastVideo = null;
        effectsLive = false; videosLive=false; mediaScroll=Point.Empty; liveEffect = Clone(project.Effects.FirstOrDefault() ?? new EffectPreset());
        liveVideo = project.Videos.FirstOrDefault();
        onAirEffect = Clone(liveEffect);
        onAirVideo = liveVideo is null ? null : Clone(liveVideo);
        showIndex = 0; mode = PlaybackMode.Effect; playing=true; stopped=false; blackout=false;
        seekVersion++; seekSeconds = 0;
    }
    private async Task OpenPathAsync(string path)
    {
        // The load runs first, so a failed load throws before the open project is touched or
        // autosaved.
        var loaded = await ProjectStorage.LoadAsync(path);
        // The autosave still sees the old project because the swap happens on the next line, so
        // the outgoing project's state is written to Autosave.json.
        await AutosaveAsync();
        // Projects imported from the planner get no path, so the next Save prompts for a file
        // instead of overwriting the imported file.
        project = loaded; projectPath = loaded.ImportedFromPlanner ? null : path;
        await RepairMediaAsync();
        ResetPlayback(); await ApplyAsync(); BuildPages(); await AddRecentAsync(path); log.Write("Info", "Projekt megnyitva: " + path);
    }
    private async Task OpenAsync()
    {
        using var d = new OpenFileDialog { Filter="LED projekt / webes csomag (*.json;*.zip)|*.json;*.zip|JSON projekt (*.json)|*.json|Webes ZIP csomag (*.zip)|*.zip", InitialDirectory=ProjectStorage.ProjectsDirectory };
        if (d.ShowDialog(this) == DialogResult.OK) await OpenPathAsync(d.FileName);
    }
    private async Task SaveAsync(bool saveAs)
    {
        // A dialog is shown for Save As and for projects that have no path yet; cancelling it
        // returns without saving and leaves projectPath unchanged.
        if (saveAs || projectPath is null)
        {
            using var d=new SaveFileDialog{Filter="LED projekt (*.json)|*.json", InitialDirectory=ProjectStorage.ProjectsDirectory, FileName="LedProjekt.json"};
            if (d.ShowDialog(this) != DialogResult.OK) return;
            projectPath=d.FileName;
        }
        // ProjectStorage.Clone(project) is what gets written, not the live project object.
        await ProjectStorage.SaveAsync(ProjectStorage.Clone(project), projectPath); await AddRecentAsync(projectPath); log.Write("Info","Projekt mentve: "+projectPath);
    }
    private async Task AutosaveAsync()
    {
        // Smoke-test runs write no autosave file.
        if (smokeTest) return;
        saving = true;
        try
        {
            var snapshot = await CooperativeSnapshot.CopyAsync(project);
            // The save is blocked on inside the worker delegate, so the UI thread only awaits
            // RunAsync and the write happens on webWorker.
            await webWorker.RunAsync(() => { ProjectStorage.SaveAsync(snapshot, Path.Combine(ProjectStorage.ProjectsDirectory, "Autosave.json")).GetAwaiter().GetResult(); return true; });
            log.Write("Debug", "Automatikus mentés.");
        }
        finally
        {
            // Cleared in finally, so a failed snapshot or write still resets saving while the
            // exception passes to the caller.
            saving = false;
        }
    }
    private static string RecentPath => Path.Combine(ProjectStorage.Root, "recent.json");
    private static async Task AddRecentAsync(string path)
    {
        // Removes any case-insensitive match, puts the path first and keeps 12 entries. Example:
        // with recent [A, B, C] and opening "b" where B equals it ignoring case, the result is [b,
        // A, C].
        string[] recent = ReadRecent().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).Prepend(path).Take(12).ToArray();
        await File.WriteAllTextAsync(RecentPath, JsonSerializer.Serialize(recent));
    }
    private static string[] ReadRecent()
    {
        // A missing file, a JSON null or any read or parse error all give an empty list, so a
        // damaged recent.json never stops opening or saving.
        try { return File.Exists(RecentPath) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(RecentPath)) ?? [] : []; } catch { return []; }
    }
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // The first close is cancelled so the awaits below can finish, and a second request
        // during cleanup is cancelled too; closing is set only after cleanup, and the final
        // Close() re-enters, returns at the guard and is no longer cancelled.
        if (closing) return; if (closeRequested) { e.Cancel = true; return; } closeRequested = true; StopWebRemote(); e.Cancel = true; previewTimer.Stop(); uiTimer.Stop(); autosave.Stop(); validationTimer.Stop();
        await ExecuteAsync(async () => { await AutosaveAsync(); if (engine is not null) await engine.DisposeAsync(); engine = null; });
        if (editorEngine is not null) { await editorEngine.DisposeAsync(); editorEngine = null; }
        if (remoteInput is not null) { await remoteInput.DisposeAsync(); remoteInput = null; }
        outputMonitor?.Close();
        if (nodeRegistry is not null) { await nodeRegistry.DisposeAsync(); nodeRegistry = null; }
        // Hidden settings windows would cancel their own close, so closing must be true before
        // settingsWindow.Close is called.
        closing = true; settingsWindow?.Close(); settingsWindow?.Dispose(); log.Dispose(); previewTimer.Dispose(); uiTimer.Dispose(); autosave.Dispose(); validationTimer.Dispose(); webTimer.Dispose(); webWorker.Dispose(); Close();
    }
    /// <summary>
    /// Pages whose title IsSettings accepts go to the settings window; all others go to the main
    /// tabs.
    /// </summary>
    private NavigationPage Page(string title) { var p=new NavigationPage(title){Padding=new Padding(8)}; (IsSettings(title)?settingsPages:tabs).TabPages.Add(p); return p; }
    private static FlowLayoutPanel Toolbar()=>new(){Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(3),WrapContents=true};
    private static Label Note(string text)=>new(){Text=text,Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(8),MaximumSize=new(1300,0)};
    /// <summary>
    /// Editor previews bind to editorEngine and the others to engine; while that engine is null the
    /// preview is created unbound.
    /// </summary>
    private LayoutPreview Preview(bool editor=false){var p=new LayoutPreview();previews.Add(p);if(editor)editorPreviews.Add(p);var source=editor?editorEngine:engine;if(source is not null)p.Bind(PreviewProject(),source);return p;}
    /// <summary>
    /// Each edit stops and restarts validationTimer, so a burst of changes fires validation once,
    /// after the last one.
    /// </summary>
    private PropertyGrid Properties(object value){var g=new PropertyGrid{Dock=DockStyle.Fill,SelectedObject=value,HelpVisible=true,ToolbarVisible=false,PropertySort=PropertySort.NoSort};g.PropertyValueChanged+=(_,_)=>{validationTimer.Stop();validationTimer.Start();};return g;}
    private static DataGridView Grid()=>new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,RowHeadersVisible=false,BackgroundColor=Color.White,ClipboardCopyMode=DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText};
    private void BuildPages()
    {
        // Redraw is suspended on both the form and the settings tabs during the rebuild, and
        // buildingPages is reset in finally even if a page builder throws.
        using var lockScope=new RedrawScope(this); using var settingsLock=new RedrawScope(settingsPages); buildingPages=true;
        try
        {
        // Selection is remembered by tab title, because the pages themselves are disposed and
        // recreated below.
        string selected=tabs.SelectedTab?.Text ?? "Cue rács"; string settingsSelected=settingsPages.SelectedTab?.Text ?? "LED rendszer";
        EnsureSettingsWindow();
        // logText and timing are reused across rebuilds; detaching them first keeps them from
        // being disposed along with their old pages.
        logText.Parent?.Controls.Remove(logText);
        timing.Parent?.Controls.Remove(timing);
        // AutoScrollPosition reports negative offsets while scrolled, so they are negated. The
        // position is kept only when the library belongs to the current project; after a project
        // switch, the reset scroll is used instead.
        if(ReferenceEquals(mediaOwner,project) && mediaLibrary is {IsDisposed:false}) mediaScroll=new(-mediaLibrary.AutoScrollPosition.X,-mediaLibrary.AutoScrollPosition.Y);
        previews.Clear();editorPreviews.Clear();
        foreach(var pages in new[]{tabs,settingsPages}) while(pages.TabPages.Count>0){var p=pages.TabPages[0];pages.TabPages.Remove(p);p.Dispose();}
        BuildCueBoardPage();
        BuildMediaLibraryPage(); BuildMediaLibraryPage(images: true);
        BuildEffectsPage();
        BuildSchedulePage();
        BuildShowPage(); BuildTestPage(); BuildProjectPage(); BuildSystemPage();
        BuildLayoutPage(); BuildSpatialLayoutPage(); BuildDesignerPage(); BuildControllersPage(); BuildNodeManagementPage(); BuildAddressPage(); BuildNetworkPage(); BuildRuntimePage();
        Page("Napló").Controls.Add(logText);
        // If the remembered title no longer exists, the first page is selected.
        tabs.SelectedTab = tabs.TabPages.Cast<NavigationPage>().FirstOrDefault(p=>p.Text==selected) ?? tabs.TabPages[0];
        settingsPages.SelectedTab = settingsPages.TabPages.Cast<NavigationPage>().FirstOrDefault(p=>p.Text==settingsSelected) ?? settingsPages.TabPages[0];
        RebuildNavigation();UpdateEditorPreview();this.Text=AppVersion.Title + " — "+project.Name;
        // Deferred with BeginInvoke so previews fit after layout has given them their final sizes.
        BeginInvoke(new Action(()=>{foreach(var p in previews.Where(p=>p.Visible))p.Fit();}));
        }
        finally { buildingPages=false; }
    }
    private async Task RepairMediaAsync(bool force=false)
    {
        // Camera sources and blank paths are skipped. Relative paths resolve against the project's
        // folder, or against the application folder when the project has no path.
        foreach(var v in project.Videos.Where(v=>v.SourceKind!=VideoSourceKind.Camera && !string.IsNullOrWhiteSpace(v.Path) && !Path.IsPathRooted(v.Path)))
            v.Path=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath)??AppContext.BaseDirectory,v.Path));
        var result=await MediaImporter.RefreshMetadataAsync(project.Videos, force);
        // Each metadata error is both shown to the operator and logged as a warning; the refresh
        // does not stop on them.
        foreach(var error in result.Errors){Report(error);log.Write("Warning",error);}
        if(result.Clips.Count>0)log.Write("Info",$"Bélyegképek helyreállítva: {result.Clips.Count}");
    }
    private void AddVideoMenu(ClipTile tile,VideoClip clip)
    {
        var menu=new ContextMenuStrip();
        menu.Items.Add(clip.SourceKind==VideoSourceKind.Image?"Kép törlése a projektből (cue-kkal együtt)":"Videó törlése a projektből (cue-kkal együtt)",null,async(_,_)=>await DeleteVideoAsync(clip.Id));
        tile.ContextMenuStrip=menu;
        // The menu is not owned by the tile's control tree, so it is disposed along with the tile.
        tile.Disposed+=(_,_)=>menu.Dispose();
    }
    /// <summary>
    /// Builds both the video/camera page and, with images set, the stills page. Only the non-image
    /// page becomes mediaLibrary, so scroll memory applies to that page alone.
    /// </summary>
    private void BuildMediaLibraryPage(bool images=false)
    {
        var page=Page(images?"Képek":"Videó / Kamera");
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1}; root.ColumnStyles.Add(new(SizeType.Absolute,380));root.ColumnStyles.Add(new(SizeType.Absolute,320));root.ColumnStyles.Add(new(SizeType.Percent,100));
        var library=new MediaLibraryPanel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.FromArgb(18,24,34)};
        if(!images){mediaLibrary=library;mediaOwner=project;library.HandleCreated+=RestoreMediaScrollHandler(library);}
        // The images page shows only image clips; the video page shows videos and cameras. The
        // property grid starts on the first matching clip, else any clip, else a blank one.
        var first=project.Videos.FirstOrDefault(v=>(v.SourceKind==VideoSourceKind.Image)==images)??project.Videos.FirstOrDefault();
        var props=Properties(MediaProperties(first??new VideoClip(),images));var preview=Preview(true);
        root.Controls.Add(library,0,0);root.Controls.Add(props,1,0);root.Controls.Add(preview,2,0);
        foreach(var clip in project.Videos.Where(v=>(v.SourceKind==VideoSourceKind.Image)==images))
        {
            // Image tiles show the source size, cameras show a live label, and videos with
            // SourceWidth of zero or less are marked unreadable. Otherwise the tile shows size and
            // duration to one decimal, for example "1920×1080 • 12.5 s".
            var tile=new ClipTile{IsLive=clip.SourceKind==VideoSourceKind.Camera,Caption=clip.Name,
                Detail=images?$"Állókép • {clip.SourceWidth}×{clip.SourceHeight}":clip.SourceKind==VideoSourceKind.Camera?"Élő kamera / videóbemenet":
                    clip.SourceWidth<=0?"Nem olvasható videófájl":$"{clip.SourceWidth}×{clip.SourceHeight} • {clip.SourceDuration:F1} s",
                DragData=new(clip.Id,CueType.Video,-1),Active=liveVideo?.Id==clip.Id};
            tile.SetThumbnail(clip.ThumbnailBase64);AddVideoMenu(tile,clip);tile.Click+=(_,_)=>{liveVideo=clip;props.SelectedObject=MediaProperties(clip,images);foreach(ClipTile other in library.Controls){other.Active=other==tile;other.Invalidate();}VideoEdited(true);};library.Controls.Add(tile);
        }
        props.PropertyValueChanged+=MediaPropertyChangedHandler();
        var buttons=Toolbar();
        buttons.Controls.Add(EditorLiveSwitch(true));buttons.Controls.Add(Button("TAKE / Kimenetre",PlayVideoAsync));
        // SelectedIndex is set from the enum value cast to int, so VideoMapping values must run 0,
        // 1, 2 in Enum.GetValues order.
        var mapping=new ComboBox{Width=150,DropDownStyle=ComboBoxStyle.DropDownList};foreach(var value in Enum.GetValues<VideoMapping>())mapping.Items.Add(new MappingChoice(value));mapping.SelectedIndex=(int)importMapping;mapping.SelectedIndexChanged+=(_,_)=>importMapping=((MappingChoice)mapping.SelectedItem!).Value;
        var recursive=new CheckBox{Text="Almappák is",AutoSize=true};var progress=new Label{AutoSize=true,Padding=new(6)};
        buttons.Controls.Add(Button(images?"Képek importálása":"Videók importálása",()=>ImportMediaFilesAsync(images)));
        buttons.Controls.Add(Button("Teljes mappa importálása",()=>ImportMediaFolderAsync(images,recursive)));
        buttons.Controls.Add(recursive);buttons.Controls.Add(new Label{Text="Import leképezése:",AutoSize=true,Padding=new(3,8,0,0)});buttons.Controls.Add(mapping);
        if(!images)buttons.Controls.Add(Button("Kamera / videóbemenet",AddCameraAsync));buttons.Controls.Add(Button("Szünet",()=>PauseMediaAsync(false)));
        buttons.Controls.Add(Button("Leállítás",()=>PauseMediaAsync(true)));buttons.Controls.Add(Button(images?"Kijelölt kép törlése":"Kijelölt videó törlése",DeleteLiveVideoAsync));buttons.Controls.Add(Button("Bélyegképek frissítése",()=>RepairMediaAsync(true)));buttons.Controls.Add(Button("Igazítás",()=>FitPreviewAsync(preview)));
        // The Note and toolbar are added after the fill-docked root. WinForms docks later-added
        // controls first, so the toolbar ends up on top, the note below it and the root in the
        // remaining space.
        buttons.Controls.Add(progress);page.Controls.Add(root);
        page.Controls.Add(Note("BLIND módban a bélyegképre kattintás csak az előnézetet változtatja. A TAKE gomb teszi kimenetre. Az import képaránya és a klipen kiválasztott leképezés a projektben megmarad. Alap: Nyújtás."+(images?" A kép megjelenítési idejét a Cue tulajdonságainál állítsa.":" Kamerák és capture eszközök ugyanúgy cue-ba tehetők.")));page.Controls.Add(buttons);
    }
    private async Task AddCameraAsync()
    {
        // Device enumeration runs on the thread pool to keep the UI responsive.
        var devices=await Task.Run(CameraDevices.Enumerate);
        if(devices.Count==0){Report("Nem található DirectShow kamera vagy videóbemenet. Csatlakoztassa az eszközt, majd próbálja újra.");return;}
        using var form=new StudioBrandForm{Icon=StudioIcon.Shared,Text="Kamera / élő videóbemenet",Width=560,Height=220,StartPosition=FormStartPosition.CenterParent};
        var combo=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList};combo.Items.AddRange(devices.Cast<object>().ToArray());combo.SelectedIndex=0;
        var ok=new Button{Text="Hozzáadás és élőkép indítása",Dock=DockStyle.Bottom,Height=42,DialogResult=DialogResult.OK};
        form.Controls.Add(combo);form.Controls.Add(Note("Válasszon webkamerát vagy videórögzítő eszközt. A kamera csak a lejátszás indításakor nyílik meg."));form.Controls.Add(ok);
        if(form.ShowDialog(this)!=DialogResult.OK)return;
        var device=(CameraDevice)combo.SelectedItem!;
        // The new camera clip becomes liveVideo directly; BuildPages then creates its tile so it
        // shows as active.
        liveVideo=new VideoClip{Name=device.Name,SourceKind=VideoSourceKind.Camera,CameraIndex=device.Index,CameraDevicePath=device.DevicePath,Mapping=importMapping??VideoMapping.Stretch};
        project.Videos.Add(liveVideo);BuildPages();VideoEdited(true);
    }
    /// <summary>
    /// A self-check for the library panel: it fills a panel with 40 tiles, focuses the first,
    /// scrolls down and runs repeated layout passes. It throws if the panel did not scroll (Y still
    /// zero or above) or if any layout pass moved it back toward the focused tile.
    /// </summary>
    private async Task MediaScrollSmokeAsync()
    {
        using var form=new StudioBrandForm{Icon=StudioIcon.Shared,Width=440,Height=440,ShowInTaskbar=false};
        var panel=new MediaLibraryPanel{Dock=DockStyle.Fill,AutoScroll=true};
        form.Controls.Add(panel);
        for(int n=0;n<40;n++)panel.Controls.Add(new ClipTile{Caption=$"Videó {n+1}"});
        form.Show(this);
        panel.Controls[0].Focus();
        await Task.Delay(50);
        panel.AutoScrollPosition=new Point(0,900);
        int before=panel.AutoScrollPosition.Y;
        if(before>=0)throw new InvalidOperationException("A görgetési próba nem gördült le.");
        for(int i=0;i<20;i++){panel.PerformLayout();await Task.Delay(10);}
        if(panel.AutoScrollPosition.Y!=before)throw new InvalidOperationException("A videókönyvtár visszaugrott a fókuszált forrásra.");
        form.Close();
    }
    /// <summary>
    /// Titles here must match the Page titles exactly; any page whose title is not listed lands in
    /// the main tabs.
    /// </summary>
    private static bool IsSettings(string title) => title is "Projekt" or "Hálózat" or "LED rendszer" or "Controllerek" or "Layout" or "Térbeli elrendezés" or "Node kezelő" or "Címzés / Bekötés" or "Lejátszás / Vezérlés" or "Art-Net bemenet" or "Webes kapcsolat" or "Output monitor";
    private void EnsureSettingsWindow()
    {
        // The window is created once and reused for the life of the form.
        if(settingsWindow!=null)return;
        settingsWindow=new StudioBrandForm{Text="Beállítások — LED Studio",Size=new Size(1320,860),MinimumSize=new Size(1080,700),StartPosition=FormStartPosition.CenterParent,Font=Font,Icon=Icon};
        settingsWindow.Controls.Add(settingsPages);settingsWindow.Controls.Add(settingsNavigation);settingsWindow.Controls.Add(settingsMessage);
        // Closing by the user only hides the window so its pages survive; once the main form sets
        // closing, the close goes through.
        settingsWindow.FormClosing+=(_,e)=>{if(!closing){e.Cancel=true;settingsWindow.Hide();}};
    }
    private void ShowSettings()
    {
        EnsureSettingsWindow();
        if(!settingsWindow!.Visible)settingsWindow.Show(this);
        settingsWindow.Activate();
        // Previews are refit after the window becomes visible, since hidden previews were skipped
        // in BuildPages' deferred fit.
        foreach(var p in previews.Where(p=>p.Visible))p.Fit();
    }
}
