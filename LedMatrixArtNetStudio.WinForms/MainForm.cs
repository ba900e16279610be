/*
 * Edits from the effect and video editors drive a separate preview engine, and when that editor's
 * LIVE switch is on they are also copied into the on-air state and published to the main playback
 * engine. The cue board page builds clip tiles from the project's effects and videos. It lets the
 * operator add, reorder, launch, pause, stop and delete cues in the current show. After every
 * structural change it validates a snapshot of the content and pushes it to the running engine.
 * The fields showIndex, onAirShowIndex, selectedBoardSequence and heldBoardSequence tie the page's
 * handlers to playback state. onAirShowIndex records which show was launched and is reset to -1
 * after the current show's cues or advance mode change.
 */
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Text.Json;
namespace LedMatrixArtNetStudio.WinForms;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Renders only the editor previews, so edits made in BLIND mode are shown without going
    /// through the main engine.
    /// </summary>
    private PlaybackEngine? editorEngine;
    /// <summary>
    /// Each preview is rebound in UpdateEditorPreview to either this editor engine or the main
    /// engine, depending on whether the edited video matches what is on air.
    /// </summary>
    private readonly HashSet<LayoutPreview> editorPreviews = [];
    /// <summary>
    /// Effect last sent to output; liveEffect is the instance being edited and only reaches this
    /// field through a clone while effects are LIVE.
    /// </summary>
    private EffectPreset onAirEffect = new();
    private Action? refreshEffectLayers;
    private VideoClip? onAirVideo;
    /// <summary>
    /// effectsLive and videosLive mirror the LIVE/BLIND switches of the two editors; editorPlaying
    /// is the preview transport state.
    /// </summary>
    private bool effectsLive, videosLive, editorPlaying;
    private bool editorStopped;
    /// <summary>
    /// Source key last previewed; a change increments draftSeek, which is passed to the editor
    /// engine as its seek version so the preview restarts on the new source.
    /// </summary>
    private string draftSource = "";
    private long draftSeek;
    /// <summary>
    /// Each board tile with the show and sequence index it represents, used to highlight the cue
    /// that is currently playing.
    /// </summary>
    private readonly List<(ClipTile Tile, int Show, int Sequence)> cueBoardTiles = [];
    private Label? cueBoardStatus;
    private Func<CancellationToken, Task>? syncWebCueBoard;
    /// <summary>
    /// -1 means no tile is selected; the selection is cleared after pause, stop, deletion and page
    /// activation.
    /// </summary>
    private int selectedBoardSequence = -1;
    /// <summary>
    /// Sequence last launched from the board, used by PLAY when nothing is selected; -1 means none.
    /// </summary>
    private int heldBoardSequence = -1;
    private Func<int, Task>? removeCueTile;
    private Form? aboutWindow;
    private StudioProject project;
    private readonly StudioLog log;
    private PlaybackEngine? engine;
    private readonly NavigationPages tabs;
    private readonly ListBox validation;
    private readonly TextBox logText;
    private readonly ToolStripStatusLabel statusLabel;
    private readonly List<LayoutPreview> previews;
    private readonly System.Windows.Forms.Timer previewTimer;
    private readonly System.Windows.Forms.Timer uiTimer;
    private readonly System.Windows.Forms.Timer autosave;
    private readonly System.Windows.Forms.Timer validationTimer;
    private readonly SemaphoreSlim operation;
    private readonly CheckBox output;
    private readonly CheckBox dryRun;
    private readonly Label timing;
    private EffectPreset liveEffect;
    private VideoClip? liveVideo;
    private TestSettings testSettings;
    private PlaybackMode mode;
    private bool playing;
    private bool stopped;
    private bool blackout;
    private bool updating;
    private bool closing;
    private bool closeRequested;
    private bool saving;
    private int showIndex;
    private int onAirShowIndex;
    /// <summary>
    /// Incremented whenever seekSeconds holds a new seek position for the next published command.
    /// </summary>
    private long seekVersion;
    private double seekSeconds;
    private bool directCueJump;
    private string? projectPath;
    private string? lastRuntimeError;
    private long previousPackets;
    private DateTime packetSample;
    private double packetRate;
    private DataGridView? statisticsGrid;
    private DataTable? statisticsTable;
    private readonly bool smokeTest;
    private readonly bool featureSmokeTest;
    private readonly Action<int, string>? startupProgress;
    private readonly Action? startupReady;
    private readonly Action<string>? startupFailed;
    private bool startupComplete;
    private readonly ConcurrentQueue<string> pendingLogs;
    private MediaLibraryPanel? mediaLibrary;
    private Point mediaScroll;
    private StudioProject? mediaOwner;
    private VideoMapping? importMapping;
    private readonly NavigationPages settingsPages;
    private readonly FlowLayoutPanel navigation;
    private readonly FlowLayoutPanel settingsNavigation;
    private Form? settingsWindow;
    private readonly Label settingsMessage;
    private NodeRegistry? nodeRegistry;
    private DataGridView? nodeStatusGrid;
    private Guid? selectedNode;
    private bool nodeOutputApproved;
    private bool nodeMaintenance;
    private Action? refreshEffectColors;
    private bool buildingPages;
    private VideoClip? lastVideo;
    private VideoClip? lastImage;
    private ArtNetControlInput? remoteInput;
    private string? remoteError;
    private OutputMonitor? outputMonitor;
    private readonly AppSettings appSettings;
    private bool processingRemote;
    private Label? performanceLabel;
    private Label? remoteStatus;
    private ShowScheduler? scheduler;
    private ShowScheduleEntry[]? armedSchedule;
    private readonly Stopwatch scheduleClock;
    private Label? scheduleStatus;
    private bool scheduleBusy;
    private bool scheduleDispatch;
    private Func<Task>? deleteCueSelection;
    private Action? syncWebShowPage;
    private Func<Task>? applySpatialDraft;
    private readonly ConcurrentDictionary<Guid, (string Key, string Hash, string Base64)> webThumbnails;
    private int webThumbnailCursor;
    private readonly WebRemoteWorker webWorker;
    private System.Windows.Forms.Button? webRefreshViews;
    private WebRemoteOptions? webOptions;
    private WebRemoteIdentity? webIdentity;
    private WebRemoteClient? webClient;
    private readonly System.Windows.Forms.Timer webTimer;
    private CancellationTokenSource? webCancellation;
    private bool webBusy;
    private bool webRegistered;
    private bool webPaired;
    private bool webCommandExecuting;
    private string? webSnapshotKey;
    private DateTime webFullPollAt;
    private int webGeneration;
    private Mutex? webMutex;
    private bool webMutexOwned;
    private Label? webStatus;
    private TextBox? webPairCode;
    private PictureBox? webQr;
    private string? webMessage;
    private readonly WebRemoteWorker runtimeQueue = new();
    /// <summary>
    /// Creates the shared controls and timers and wires the handlers the parts define; the form stays
    /// hidden until InitializeAsync, run on Load, has built the pages and called ready.
    /// </summary>
    public MainForm(bool smokeTest, bool featureSmokeTest, Action<int, string>? progress, Action? ready, Action<string>? failed)
    {
        this.smokeTest = smokeTest; this.featureSmokeTest = featureSmokeTest; startupProgress = progress; startupReady = ready; startupFailed = failed;
        pendingLogs = new(); log = new(); log.Written += Log; operation = new(1, 1); previews = []; appSettings = AppSettings.Load(); scheduleClock = Stopwatch.StartNew();
        webThumbnails = new(); webWorker = new(); webOptions = WebRemoteOptions.Load(); importMapping = VideoMapping.Stretch;
        project = StudioProject.Demo(); liveEffect = Clone(project.Effects.FirstOrDefault() ?? new EffectPreset()); testSettings = new();
        tabs = new(); settingsPages = new(); validation = new() { Dock = DockStyle.Bottom, Height = 64 };
        navigation = new() { Dock = DockStyle.Left, Width = 172, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(6) };
        settingsNavigation = new() { Dock = DockStyle.Left, Width = 182, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(6) };
        logText = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false };
        timing = new() { AutoSize = true, Padding = new(8) }; settingsMessage = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new(8), AutoEllipsis = true };
        statusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        output = new() { Text = "Art-Net kimenet", AutoSize = true, Padding = new(6, 9, 6, 0) }; dryRun = new() { Text = "Szimuláció", AutoSize = true, Checked = true, Padding = new(6, 9, 6, 0) };
        previewTimer = new() { Interval = 40 }; uiTimer = new() { Interval = 250 }; autosave = new() { Interval = 120_000 }; validationTimer = new() { Interval = 400 }; webTimer = new() { Interval = 2000 };
        previewTimer.Tick += RedrawPreviews; uiTimer.Tick += Tick; autosave.Tick += Auto_Tick; validationTimer.Tick += ValidationTimer_Tick;
        MenuStrip menu = new();
        menu.Items.Add(new ToolStripMenuItem("Fájl", null, new ToolStripMenuItem("Új projekt", null, async (_, _) => await ExecuteAsync(NewProject)), new ToolStripMenuItem("Megnyitás…", null, async (_, _) => await ExecuteAsync(OpenAsync)), new ToolStripMenuItem("Mentés", null, async (_, _) => await ExecuteAsync(Save)), new ToolStripMenuItem("Mentés másként…", null, async (_, _) => await ExecuteAsync(() => SaveAsync(true))), new ToolStripMenuItem("Újratöltés", null, Initialize_Click)));
        menu.Items.Add(new ToolStripMenuItem("Beállítások", null, new ToolStripMenuItem("Beállítások…", null, (_, _) => ShowSettings()), new ToolStripMenuItem("Art-Net bemenet…", null, ArtNetInputClicked), new ToolStripMenuItem("Output monitor…", null, OutputMonitorClicked)));
        menu.Items.Add(new ToolStripMenuItem("Súgó", null, new ToolStripMenuItem("Használati útmutató (F1)", null, Help), new ToolStripMenuItem("Névjegy", null, About)));
        FlowLayoutPanel bar = Toolbar();
        Button monitor = new() { Text = "Output monitor ▾", AutoSize = true, Height = 34, Margin = new(3) }; AttachOutputMenu(monitor);
        webRefreshViews = Button("További szerkesztőnézetek frissítése", RefreshEditorViews); webRefreshViews.Visible = false;
        bar.Controls.AddRange([Button("BLACKOUT", Blackout), Button("Blackout feloldása", ClearBlackout), output, dryRun, monitor, webRefreshViews]);
        StatusStrip status = new(); status.Items.Add(statusLabel);
        Controls.Add(tabs); Controls.Add(navigation); Controls.Add(validation); Controls.Add(bar); Controls.Add(menu); Controls.Add(status); MainMenuStrip = menu;
        Text = AppVersion.Title; Size = new(1500, 950); MinimumSize = new(1100, 700); StartPosition = FormStartPosition.CenterScreen; Icon = StudioIcon.Shared; KeyPreview = true; Opacity = 0;
        tabs.SelectedIndexChanged += Page_Changed; settingsPages.SelectedIndexChanged += SettingsPage_Changed; output.CheckedChanged += Output_CheckedChanged; dryRun.CheckedChanged += Dry_CheckedChanged;
        KeyDown += ShortcutKey; FormClosing += OnClosing; Load += Initialize_Click;
    }
    /// <summary>
    /// The show at showIndex, clamped into range; a project without shows gets an empty one.
    /// </summary>
    private Show CurrentShow()
    {
        if (project.Shows.Count == 0) project.Shows.Add(new Show());
        return project.Shows[Math.Clamp(showIndex, 0, project.Shows.Count - 1)];
    }
    /// <summary>
    /// A structural edit restarts the validation timer, so a burst of edits is validated once.
    /// </summary>
    private void MarkDirty() { validationTimer.Stop(); validationTimer.Start(); }
    private void UpdateEditorPreview()
    {
        if (editorEngine is null) return;
        // With invalid parameters the method returns without sending a command, so the previews
        // keep rendering the last valid state.
        try { ProjectValidator.ValidateEffect(liveEffect.Parameters); }
        catch (ArgumentException) { return; }
        // The video/camera and image pages both preview a video source; any other page previews
        // the effect type.
        bool videoPage = tabs.SelectedTab?.Text is "Videó / Kamera" or "Képek";
        string source = videoPage ? (liveVideo?.SourceKey ?? "") : liveEffect.EffectType;
        if (source != draftSource) { draftSource = source; draftSeek++; }
        bool editorPage = videoPage || tabs.SelectedTab?.Text is "Effektek";
        // True only when video output is LIVE in video mode and the edited clip serialises to the
        // same JSON as the on-air clip; the previews then show the main engine instead of
        // rendering the same content a second time.
        bool videoAligned = videoPage && videosLive && mode == PlaybackMode.Video && engine is not null && liveVideo is not null && onAirVideo is not null && JsonSerializer.Serialize(liveVideo) == JsonSerializer.Serialize(onAirVideo);
        foreach (LayoutPreview preview in editorPreviews)
        {
            PlaybackEngine active = videoAligned ? engine! : editorEngine;
            if (!ReferenceEquals(preview.BoundEngine, active)) preview.Bind(PreviewProject(), active);
        }
        // The editor engine is told to stop when the editor was stopped, when no editor page is
        // visible, or when the previews mirror the main engine, so it never renders for an
        // invisible or duplicated view.
        editorEngine.SetCommand(new(videoPage ? PlaybackMode.Video : PlaybackMode.Effect, Clone(liveEffect), liveVideo is null ? null : Clone(liveVideo), new(), 0, editorPlaying, (editorStopped || !editorPage) || videoAligned, false, false, draftSeek, 0, false, -1));
    }
    private void EffectEdited(bool select = false)
    {
        // The layer list is refreshed before validation, so the UI reflects the edit even when the
        // parameters are rejected.
        refreshEffectLayers?.Invoke();
        try { ProjectValidator.ValidateEffect(liveEffect.Parameters); }
        catch (ArgumentException exception) { Report(exception.Message); return; }
        // The preview always resumes after a valid edit; output is touched only while effects are
        // LIVE.
        editorPlaying = true; editorStopped = false; UpdateEditorPreview(); if (!effectsLive) return;
        // With select set, output switches to effect mode; otherwise the on-air copy changes only
        // if output is already playing an effect.
        if (select) { Play(PlaybackMode.Effect); return; }
        if (mode == PlaybackMode.Effect) { onAirEffect = Clone(liveEffect); PublishCommand(); }
    }
    private void VideoEdited(bool select = false)
    {
        // Unlike EffectEdited, no parameter validation runs before the edit reaches preview or
        // output.
        editorPlaying = true; editorStopped = false; UpdateEditorPreview(); if (!videosLive) return;
        if (select) { Play(PlaybackMode.Video); return; }
        if (mode == PlaybackMode.Video) { onAirVideo = liveVideo is null ? null : Clone(liveVideo); PublishCommand(); }
    }
    private CheckBox EditorLiveSwitch(bool video)
    {
        CheckBox check = new() { Text = (video ? videosLive : effectsLive) ? "LIVE – szerkesztés a kimeneten" : "BLIND – csak előnézet", AutoSize = true, Checked = video ? videosLive : effectsLive, Padding = new(4, 7, 4, 0) };
        // The label and the matching LIVE flag are updated together, then the previews are rebound
        // because videoAligned depends on videosLive.
        check.CheckedChanged += (_, _) => { check.Text = check.Checked ? "LIVE – szerkesztés a kimeneten" : "BLIND – csak előnézet"; if (video) videosLive = check.Checked; else effectsLive = check.Checked; UpdateEditorPreview(); };
        return check;
    }
    private void PauseEditor(bool video, bool stop = false)
    {
        // Pausing or stopping the editor affects the real output only when that editor is LIVE; in
        // BLIND mode only the preview transport changes.
        if ((video ? videosLive : effectsLive)) { if (stop) Stop(); else Pause(); }
        editorPlaying = false; editorStopped = stop; UpdateEditorPreview();
    }
    private async Task ContentEditorSmokeAsync(string directory)
    {
        SelectPage("Effektek");
        // The library list is identified as the only ListBox on the page containing a "Honeycomb"
        // entry.
        ListBox library = Descendants(tabs.SelectedTab!).OfType<ListBox>().Single(l => l.Items.Cast<object>().Any(item => item is KeyValuePair<string, string> pair && pair.Key == "Honeycomb"));
        foreach (string type in new[] { "Text", "Png", "Honeycomb", "PolygonGrid", "Lava", "Text" })
        {
            library.SelectedIndex = library.Items.Cast<object>().ToList().FindIndex(item => item is KeyValuePair<string, string> pair && pair.Key == type);
            if (liveEffect.EffectType != type) throw new InvalidOperationException("A tartalomeffekt nem választható ki.");
            if (type == "Text")
            {
                TextBox text = Descendants(tabs.SelectedTab!).OfType<TextBox>().Single(t => t.Name == "EffectTextInput");
                text.Text = "LED STUDIO\r\nÁrvíztűrő";
                // Typing must set both the overlay text and its enabled flag, otherwise the test
                // throws.
                if (liveEffect.Parameters.TextOverlay.Text != text.Text || !liveEffect.Parameters.TextOverlay.Enabled) throw new InvalidOperationException("A közvetlen szövegbevitel nem frissíti az effektet.");
            }
            CheckBox enabled = Descendants(tabs.SelectedTab!).OfType<CheckBox>().Single(c => c.Name == "EffectTextEnabled"); enabled.Checked = false;
            if (liveEffect.Parameters.TextOverlay.Enabled) throw new InvalidOperationException("A szöveg nem kapcsolható ki.");
            // Editing the text while the overlay is disabled must leave it disabled.
            if (type == "Text") { Descendants(tabs.SelectedTab!).OfType<TextBox>().Single(t => t.Name == "EffectTextInput").Text += " teszt"; if (liveEffect.Parameters.TextOverlay.Enabled) throw new InvalidOperationException("A szöveg szerkesztése visszakapcsolta a réteget."); }
            // The delay gives the previews time to render before the form is captured to a PNG in
            // directory.
            enabled.Checked = true; await Task.Delay(150);
            foreach (LayoutPreview preview in editorPreviews) { preview.Fit(); preview.RefreshFrame(); }
            using Bitmap image = new(Width, Height);
            this.DrawWithChildren(image, new(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "Content-" + type + ".png"));
        }
        CheckBox off = Descendants(tabs.SelectedTab!).OfType<CheckBox>().Single(c => c.Name == "EffectTextEnabled"); off.Checked = false;
        // With the overlay switched off, selecting every other effect type must keep both the flag
        // and the checkbox off.
        foreach (string type in EffectLibrary.Names.Keys.Where(k => k != "Text"))
        {
            library.SelectedIndex = library.Items.Cast<object>().ToList().FindIndex(item => item is KeyValuePair<string, string> pair && pair.Key == type);
            if (liveEffect.Parameters.TextOverlay.Enabled || off.Checked) throw new InvalidOperationException("Effektváltás visszakapcsolta a szöveget: " + type);
        }
    }
    private void UpdateCueBoard(PlaybackStatus status)
    {
        foreach ((var tile, int show, int sequence) in cueBoardTiles)
        {
            if (tile.IsDisposed) continue;
            // A tile is active only in show mode while not stopped and when both its show and
            // sequence match the engine status; only tiles whose state changed are repainted.
            bool active = mode == PlaybackMode.Show && !stopped && status.ShowIndex == show && status.SequenceIndex == sequence;
            if (active != tile.Active) { tile.Active = active; tile.Invalidate(); }
        }
        if (cueBoardStatus is not null && !cueBoardStatus.IsDisposed) cueBoardStatus.Text = $"Aktív: {status.CurrentCue}   Következő: {status.NextCue}   Hátralévő: {status.Remaining:F1} s";
    }
    private async Task RefreshShowContentAsync(CancellationToken token = default)
    {
        // Only effects, videos, cues and shows are copied, so validation and the engine update
        // work on a snapshot the UI can keep editing.
        StudioProject snapshot = await CooperativeSnapshot.CopyAsync(new StudioProject { Effects = project.Effects, Videos = project.Videos, Cues = project.Cues, Shows = project.Shows }, token);
        // Validation runs on the web worker; only error-severity issues block the update, joined
        // into one ArgumentException with one message per line.
        ValidationIssue[] errors = await webWorker.RunAsync(() => ProjectValidator.Validate(snapshot).Where(i => i.Severity == Severity.Error).ToArray(), token);
        // Checked after validation so a cancelled refresh never reaches the engine.
        token.ThrowIfCancellationRequested();
        if (errors.Length > 0) throw new ArgumentException(string.Join("\n", errors.Select(e => e.Message)));
        // Without an engine the full apply path is used; otherwise only the content is swapped.
        if (engine is null) await ApplyAsync(); else engine.UpdateContent(snapshot);
    }
    private async Task LaunchBoardCueAsync(int sequence, bool clearBlackout = true)
    {
        // An unknown show or an out-of-range sequence returns without changing any state.
        if (project.Shows.ElementAtOrDefault(showIndex) is not Show show || sequence < 0 || sequence >= show.CueIndices.Count) return;
        // A manual launch disarms the schedule; launches made during schedule dispatch keep it
        // armed.
        if (!scheduleDispatch) DisarmSchedule();
        onAirShowIndex = showIndex; heldBoardSequence = sequence; selectedBoardSequence = sequence;
        await RefreshShowContentAsync();
        // With auto-advance the seek goes to the cue's start on the show timeline; otherwise the
        // single clip starts from 0. Incrementing seekVersion and setting directCueJump marks this
        // as a new jump for the published command.
        seekSeconds = show.AutoAdvance ? ShowTimeline.StartOf(show, project.Cues, sequence) : 0d; seekVersion++; directCueJump = true;
        mode = PlaybackMode.Show; playing = true; stopped = false; if (clearBlackout) blackout = false;
        PublishCommand();
        log.Write("Info", $"Cue-rács indítás: {show.Name} / {sequence + 1}");
    }
    private async Task CueDeletionAppliedAsync()
    {
        selectedBoardSequence = -1;
        // Deleting a cue shifts the sequence indices, so show playback is stopped before the
        // content is refreshed.
        if (mode == PlaybackMode.Show) Stop();
        await RefreshShowContentAsync();
    }
    private void BuildCueBoardPage()
    {
        cueBoardTiles.Clear();
        NavigationPage page = Page("Cue rács");
        // Three columns: a 212-pixel source list, the board filling the middle, and a 320-pixel
        // property panel.
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 212));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        FlowLayoutPanel sources = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.FromArgb(19, 26, 36) };
        FlowLayoutPanel board = new() { Dock = DockStyle.Fill, AutoScroll = true, AllowDrop = true, BackColor = Color.FromArgb(12, 17, 25) };
        Panel properties = new() { Dock = DockStyle.Fill };
        PropertyGrid cueProps = Properties(new Cue());
        cueProps.Height = 290; cueProps.Dock = DockStyle.Bottom;
        properties.Controls.Add(Preview(false)); properties.Controls.Add(cueProps);
        root.Controls.Add(sources, 0, 0); root.Controls.Add(board, 1, 0); root.Controls.Add(properties, 2, 0);
        FlowLayoutPanel controls = Toolbar();
        ComboBox showList = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
        showList.Items.AddRange(project.Shows.Cast<object>().ToArray());
        page.Activated += delegate
        {
            selectedBoardSequence = -1;
            // The held cue survives page activation only while show mode is still playing.
            if (mode != PlaybackMode.Show) heldBoardSequence = -1;
            // Fire-and-forget refresh, so activating the page does not wait for validation.
            _ = RefreshShowContentAsync();
        };
        if (showList.Items.Count > 0) showList.SelectedIndex = Math.Clamp(showIndex, 0, showList.Items.Count - 1);
        controls.Controls.Add(showList);
        TextBox name = new() { Text = "Új show", Width = 150 };
        controls.Controls.Add(name);
        CheckBox advance = new() { Text = "Automatikus léptetés", AutoSize = true, Checked = CurrentShow().AutoAdvance, Padding = new(4, 7, 4, 0) };
        controls.Controls.Add(advance);
        Label playMode = new() { AutoSize = true, Padding = new(4, 7, 4, 0), Text = advance.Checked ? "Sorrend lejátszása" : "Kiválasztott klip ismétlése" };
        controls.Controls.Add(playMode);
        ShowBoardView view = new(this, showList, advance, playMode, board, name);
        bool syncingAdvance = false, syncingShows = false;
        advance.CheckedChanged += delegate
        {
            playMode.Text = advance.Checked ? "Sorrend lejátszása" : "Kiválasztott klip ismétlése";
            // syncingAdvance is set while the checkbox is changed programmatically, so those
            // changes skip the show update.
            if (syncingAdvance) return;
            Show show = CurrentShow(); bool wasAutomatic = show.AutoAdvance;
            if (wasAutomatic == advance.Checked) return;
            // Elapsed time is captured only when this show is the one on air and is actively
            // playing.
            double? elapsed = onAirShowIndex == showIndex && engine is not null && playing && !stopped ? engine.Status.Elapsed : null;
            show.AutoAdvance = advance.Checked;
            if (onAirShowIndex == showIndex)
            {
                onAirShowIndex = -1;
                // When leaving auto-advance, the seek comes from the status position helper using
                // elapsed plus one second; when entering it, the seek is the timeline start of the
                // cue now playing, so the sequence continues from that cue.
                if (elapsed is double time) { seekSeconds = wasAutomatic ? ShowTimeline.Locate(show, project.Cues, time + 1d).LocalTime : LedMatrixArtNetStudio.Effects.ShowTimeline.StartOf(show, project.Cues, engine!.Status.SequenceIndex); seekVersion++; }
            }
            PublishCommand();
            MarkDirty();
        };
        removeCueTile = async sequence =>
        {
            Show show = CurrentShow();
            if (sequence < 0 || sequence >= show.CueIndices.Count) return;
            // Output stops if the playing cue is at or after the removed index, because its index
            // would shift.
            if (onAirShowIndex == showIndex && engine is not null && playing && !stopped && engine.Status.SequenceIndex >= sequence) Stop();
            await Task.Delay(120);
            show.CueIndices.RemoveAt(sequence); onAirShowIndex = -1; showIndex = Math.Clamp(showIndex, 0, project.Shows.Count - 1);
            // Example: removing sequence 2 of three leaves two cues and selects Clamp(1, -1, 1) =
            // 1; removing sequence 0 gives Clamp(-1, -1, 1) = -1, so nothing is selected.
            selectedBoardSequence = Math.Clamp(sequence - 1, -1, show.CueIndices.Count - 1);
            SelectPage("Cue rács"); MarkDirty();
            try { await RefreshShowContentAsync(); }
            catch (Exception exception) { Report(exception.Message); }
        };
        foreach (EffectPreset effect in project.Effects)
        {
            ClipTile tile = view.CreateSourceTile(effect.Id, CueType.Effect, true);
            // Clicking a source tile appends a cue to the current show, refreshes the content and
            // then launches that new last cue.
            tile.Click += async (_, _) => { view.AddCue(new(effect.Id, CueType.Effect), CurrentShow().CueIndices.Count); Cue cue = project.Cues[^1]; DisarmSchedule(); await RefreshShowContentAsync(); selectedBoardSequence = -1; heldBoardSequence = -1; await LaunchBoardCueAsync(CurrentShow().CueIndices.Count - 1); cueProps.SelectedObject = cue; };
            sources.Controls.Add(tile);
        }
        foreach (VideoClip clip in project.Videos)
        {
            ClipTile tile = view.CreateSourceTile(clip.Id, CueType.Video, true); AddVideoMenu(tile, clip);
            tile.Click += async (_, _) => { view.AddCue(new(clip.Id, CueType.Video), CurrentShow().CueIndices.Count); Cue cue = project.Cues[^1]; DisarmSchedule(); await RefreshShowContentAsync(); selectedBoardSequence = -1; heldBoardSequence = -1; await LaunchBoardCueAsync(CurrentShow().CueIndices.Count - 1); cueProps.SelectedObject = cue; };
            sources.Controls.Add(tile);
        }
        board.DragEnter += ClipDragOver; board.DragOver += ClipDragOver;
        board.DragDrop += async (_, args) =>
        {
            // A drop on a tile is handled by that tile (it inserts in front of it); a drop on empty
            // board space appends at the end. Board tiles move, library sources become new cues.
            view.DropAtEnd(board, args); onAirShowIndex = -1;
            MarkDirty();
            try { await RefreshShowContentAsync(); }
            catch (Exception exception) { Report(exception.Message); }
        };
        // The advance checkbox is synced to the newly selected show without triggering its handler,
        // and the board is redrawn with that show's cues.
        showList.SelectedIndexChanged += async (_, _) => { if (syncingShows) return; showIndex = showList.SelectedIndex; syncingAdvance = true; advance.Checked = project.Shows[showIndex].AutoAdvance; syncingAdvance = false; await RefreshShowContentAsync(); SelectPage("Cue rács"); view.RefreshBoard(); };
        syncWebCueBoard = async token =>
        {
            // The project is replaced only while the runtime gate is held, so runtime work never
            // sees a half-swapped project.
            await runtimeQueue.Gate.WaitAsync(token);
            try
            {
                // The project carried by a remote command built for the current show index is
                // round-tripped through JSON with the remote client's options, then copied
                // cooperatively.
                StudioProject fresh = JsonSerializer.Deserialize<StudioProject>(JsonSerializer.Serialize(new RemoteCommand(Guid.Empty, project, 0, "", true, true, showIndex).Project), WebRemoteClient.JsonOptions)!;
                project = await CooperativeSnapshot.CopyAsync(fresh, token);
            }
            finally { runtimeQueue.Gate.Release(); }
            Invoke(() =>
            {
                // Validation and re-rendering run on the UI thread; an error throws out of Invoke
                // to the caller.
                ValidationIssue[] errors = ProjectValidator.Validate(project).Where(i => i.Severity == Severity.Error).ToArray();
                if (errors.Length > 0) throw new ArgumentException(string.Join("\n", errors.Select(e => e.Message)));
                // Both syncing flags are raised so the programmatic selection and checkbox changes
                // skip their handlers. The list is refilled first, as shows may have been added.
                syncingShows = true;
                showList.Items.Clear();
                showList.Items.AddRange(project.Shows.ToArray<object>());
                showList.SelectedIndex = showIndex;
                syncingAdvance = true;
                advance.Checked = project.Shows[showIndex].AutoAdvance;
                syncingAdvance = false;
                syncingShows = false;
                SelectPage("Cue rács");
                view.RefreshBoard();
            });
        };
        // Every property edit is saved back to the cue and the board is rebuilt so its tiles show
        // the new values.
        cueProps.PropertyValueChanged += (_, _) => { MarkDirty(); SelectPage("Cue rács"); view.RefreshBoard(); };
        // A blank name becomes "Show N+1"; with two shows it is "Show 3". The show list is rebuilt
        // while syncingShows is set, so the new selection does not rerun the selection handler.
        controls.Controls.Add(Button("Új üres show", async () => { string label = string.IsNullOrWhiteSpace(name.Text) ? "Show " + (project.Shows.Count + 1) : name.Text; project.Shows.Add(new Show { Name = label, Description = "", CueIndices = [], AutoAdvance = true }); name.Text = ""; await RefreshShowContentAsync(); showIndex = project.Shows.Count - 1; SelectPage("Cue rács"); syncingAdvance = true; advance.Checked = project.Shows[showIndex].AutoAdvance; syncingAdvance = false; syncingShows = true; showList.Items.Clear(); showList.Items.AddRange(project.Shows.ToArray<object>()); showList.SelectedIndex = showIndex; syncingShows = false; view.RefreshBoard(); MarkDirty(); }));
        // PLAY launches the selected tile, else the held one, else the first cue; with selection
        // -1 and held 3, sequence 3 is launched.
        controls.Controls.Add(Button("PLAY", () => LaunchBoardCueAsync(selectedBoardSequence >= 0 ? selectedBoardSequence : heldBoardSequence >= 0 ? heldBoardSequence : 0)));
        // Output is paused only when it is playing a show.
        controls.Controls.Add(Button("Szünet", async () => { selectedBoardSequence = -1; if (mode == PlaybackMode.Show) Pause(); await RefreshShowContentAsync(); }));
        // STOP also disarms the schedule and clears both the selection and the held cue, so a
        // later PLAY starts from the first cue.
        controls.Controls.Add(Button("STOP", async () => { DisarmSchedule(); selectedBoardSequence = -1; heldBoardSequence = -1; Stop(); await RefreshShowContentAsync(); }));
        controls.Controls.Add(Button("Kijelölt kocka törlése", async () =>
        {
            Show show = CurrentShow();
            if (selectedBoardSequence < 0 || selectedBoardSequence >= show.CueIndices.Count) return;
            // The sequence is taken now, so a click during the delay below cannot change it.
            int sequence = selectedBoardSequence;
            // Deletion runs while both the web worker gate and the runtime gate are held, so
            // remote commands and runtime work cannot act on the list during removal.
            await LedMatrixArtNetStudio.Core.CueDeletionGate.RunAsync(webWorker.Gate, runtimeQueue.Gate, async token =>
            {
                if (onAirShowIndex == showIndex && engine is not null && playing && !stopped && engine.Status.SequenceIndex >= sequence) Stop();
                await Task.Delay(120, token);
                // The list is changed on the UI thread; the refresh afterwards uses the gate's
                // token.
                Invoke(() =>
                {
                    show.CueIndices.RemoveAt(sequence);
                    onAirShowIndex = -1; selectedBoardSequence = -1;
                    SelectPage("Cue rács"); MarkDirty(); view.RefreshBoard();
                });
                await RefreshShowContentAsync(token);
            });
        }));
        controls.Controls.Add(Button("Show mentése", Save));
        cueBoardStatus = new() { AutoSize = true, Dock = DockStyle.Bottom, Padding = new(6) };
        page.Controls.Add(root); page.Controls.Add(cueBoardStatus); page.Controls.Add(Note("Balról kattintással vagy húzással adhat klipet a show-hoz. A kockákat húzással rendezheti át. Egy kockára kattintva azonnal oda ugrik a lejátszás, az automatikus léptetés állapotától függően továbbhalad, vagy a kiválasztott klipet ismétli. Jobb kattintás: törlés.")); page.Controls.Add(controls);
        // Initial render; later renders follow show changes, property edits and remote syncs.
        view.RefreshBoard();
    }
}
