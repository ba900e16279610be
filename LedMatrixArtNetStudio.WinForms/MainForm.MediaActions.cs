/*
 * Small helpers of the main window that the rest of the form hands to LINQ queries, menus, dialogs
 * and property grids. They separate images from videos by source kind, build cue keys, turn
 * controllers into universe numbers, keep only error messages and filter remote-state JSON. Play,
 * pause, preview fitting and live-clip deletion return tasks so they can be used wherever an
 * awaitable action is expected. Media comes in through a file or folder dialog and goes on to
 * ImportMediaAsync, while a path edit in the property grid repairs media before the pages are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.ArtNet;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    // ---- Listák, kulcsok ----
    static (Guid, CueType) EffectCue(EffectPreset e) => (e.Id, CueType.Effect);
    static (Guid, CueType) VideoCue(VideoClip v) => (v.Id, CueType.Video);
    static IEnumerable<string> PlanNotes(SurfacePlan s) => s.Notes;
    static long StripPixels(LedStrip s) => s.PixelCount;

    /// <summary>
    /// Capture sources are skipped, so only clips that have a file path are listed.
    /// </summary>
    static IEnumerable<string> FilePaths(IEnumerable<VideoClip> clips) =>
        clips.Where(v => v.SourceKind != VideoSourceKind.Camera).Select(v => v.Path);

    static IEnumerable<int> ControllerUniverses(Controller c)
    {
        // With a node, universes come from each enabled output's resolved source as a run from its
        // start port address; for example start 10 with count 3 gives 10, 11 and 12.
        if (c.Node != null)
            return c.Node.Config.Outputs
                .Where(o => o.Enabled)
                .Select(o => NodeConfiguration.Source(c.Node.Config, o))
                .SelectMany(o => Enumerable.Range(o.StartPortAddress, o.UniverseCount));
        // Without a node the range is contiguous: StartUniverse 1, DisplayBase 1, 4 ports and 2
        // universes per port give 0 through 7.
        return Enumerable.Range(c.StartUniverse - c.DisplayBase, c.PortCount * c.UniversesPerPort);
    }

    static Task<NodeInfo> ReadNodeInfo(NodeManagementClient client) => client.GetInfoAsync(default);
    static Task<NodeConfig> ReadNodeConfig(NodeManagementClient client) => client.GetConfigAsync(default);
    static string DeviceIp(DiscoveredDevice d) => d.Ip;
    static bool IsScheduleEnabled(ShowScheduleEntry e) => e.Enabled;
    static int OneBased(int i) => i + 1;

    static IEnumerable<string> ErrorMessages(IEnumerable<ValidationIssue> issues) =>
        issues.Where(i => i.Severity == Severity.Error).Select(e => e.Message);

    static SpatialBinding CloneBinding(SpatialOutput o) => Clone(o.Binding);
    static Guid RemoteSourceId(WebRemoteSource s) => Guid.Parse(s.Id);
    static Guid EffectId(EffectPreset e) => e.Id;
    static Guid VideoId(VideoClip v) => v.Id;
    static object EffectOption(EffectPreset e) => new { id = e.Id.ToString(), name = e.Name };

    // ---- Távvezérlő állapot (JSON) ----
    static Dictionary<string, JsonElement> ExtraStateProperties(JsonElement state) =>
        state.EnumerateObject()
            .Where(p => p.Name is not ("status" or "playback"))
            .ToDictionary(p => p.Name, p => p.Value);

    /// <summary>
    /// The StartsWith checks are case-sensitive, so the dotted prefixes must match exactly.
    /// </summary>
    static bool IsProjectProperty(JsonProperty c) =>
        c.Name == "Name" || c.Name.StartsWith("Effects.") || c.Name.StartsWith("Cues.") || c.Name.StartsWith("Shows.");

    static bool IsCueOrShowProperty(JsonProperty c) =>
        c.Name.StartsWith("Cues.") || c.Name.StartsWith("Shows.");

    /// <summary>
    /// A controller counts only when it is both enabled and attached to a node.
    /// </summary>
    static bool IsManagedController(Controller c) => c.Enabled && c.Node != null;

    static Func<VideoClip, bool> HasId(Guid id) => v => v.Id == id;

    // ---- Klip helyi menü ----
    EventHandler DeleteClipHandler(VideoClip clip) =>
        async (_, _) => await ExecuteAsync(() => DeleteVideoAsync(clip.Id));

    static EventHandler DisposeMenuHandler(ContextMenuStrip menu) => (_, _) => menu.Dispose();

    // ---- Médiaoldal (videók / képek) ----
    EventHandler RestoreMediaScrollHandler(MediaLibraryPanel library) =>
        (_, _) => BeginInvoke(() =>
        {
            // The restore is queued with BeginInvoke, so it runs later on the UI thread, when the
            // panel may already be disposed.
            if (!library.IsDisposed)
                library.AutoScrollPosition = mediaScroll;
        });

    /// <summary>
    /// This is false for every clip when no video is live, and also when the live clip is of the
    /// other kind.
    /// </summary>
    Func<VideoClip, bool> IsLiveMedia(bool images) =>
        v => (v.SourceKind == VideoSourceKind.Image) == images && v.Id == liveVideo?.Id;

    static Func<VideoClip, bool> IsMediaKind(bool images) =>
        v => (v.SourceKind == VideoSourceKind.Image) == images;

    /// <summary>
    /// Images are shown in the grid through the ImageClipProperties wrapper, while videos show the
    /// clip object itself.
    /// </summary>
    static object MediaProperties(VideoClip clip, bool images) =>
        images ? new ImageClipProperties(clip) : clip;

    PropertyValueChangedEventHandler MediaPropertyChangedHandler() => async (_, e) =>
    {
        // Only a Path change repairs media and rebuilds the pages, in that order, inside
        // ExecuteAsync; any other edit just marks the video edited.
        if (e.ChangedItem?.PropertyDescriptor?.Name == "Path")
            await ExecuteAsync(async () =>
            {
                await RepairMediaAsync(true);
                BuildPages();
                VideoEdited(false);
            });
        else
            VideoEdited(false);
    };

    Task PlayVideoAsync()
    {
        Play(PlaybackMode.Video);
        return Task.CompletedTask;
    }

    EventHandler MappingChangedHandler(ComboBox mapping) =>
        (_, _) => importMapping = ((MappingChoice)mapping.SelectedItem!).Value;

    static Action<string> ImportProgress(Label progress) => s =>
    {
        // Progress can arrive after the label is gone, so updates to a disposed label are dropped.
        if (!progress.IsDisposed)
            progress.Text = "Import: " + s;
    };

    async Task ImportMediaFilesAsync(bool images)
    {
        using var d = new OpenFileDialog
        {
            Filter = images ? "Képek|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.tif;*.tiff" : "Videók|*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.m4v;*.webm;*.mpg;*.mpeg",
            Multiselect = true
        };
        if (d.ShowDialog(this) == DialogResult.OK)
            await ImportMediaAsync(d.FileNames, images);
    }

    Task ImportMediaAsync(IEnumerable<string> files, bool images) =>
        new MediaLibraryPage { owner = this, progress = new Label() }.ImportFilesAsync(files.ToArray());

    async Task ImportMediaFolderAsync(bool images, CheckBox recursive)
    {
        using var d = new FolderBrowserDialog { Description = images ? "A képeket tartalmazó mappa" : "A videókat tartalmazó mappa" };
        if (d.ShowDialog(this) == DialogResult.OK)
        {
            // The checkbox and the chosen path are read on the UI thread before Task.Run, so the
            // background search touches no controls.
            bool recurse = recursive.Checked;
            string folder = d.SelectedPath;
            var files = await Task.Run(() => images ? MediaImporter.FindImages(folder, recurse) : MediaImporter.FindVideos(folder, recurse));
            await ImportMediaAsync(files, images);
        }
    }

    Task PauseMediaAsync(bool reset)
    {
        PauseEditor(true, reset);
        return Task.CompletedTask;
    }

    /// <summary>
    /// When nothing is live, no deletion happens and a completed task is returned.
    /// </summary>
    Task DeleteLiveVideoAsync() =>
        liveVideo == null ? Task.CompletedTask : DeleteVideoAsync(liveVideo.Id);

    async Task RepairMediaAndSaveAsync()
    {
        // Media is repaired before the autosave, so the saved project holds the repaired paths,
        // and the pages are rebuilt last.
        await RepairMediaAsync(true);
        await AutosaveAsync();
        BuildPages();
    }

    static Task FitPreviewAsync(LayoutPreview preview)
    {
        preview.Fit();
        return Task.CompletedTask;
    }
}
