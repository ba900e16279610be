/*
 * The project root and its show content: StudioProject holds every list and settings object a
 * project file carries, Show orders cues by index into the shared cue list, Cue plays one effect or
 * video source, and VideoClip describes a file, image or camera source. Demo builds a ready-to-run
 * starter project. ValidationIssue is one finding of ProjectValidator, and PlaybackMode names what
 * the playback engine is showing.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// Lists are created with the object, and a new project has one profile of each kind, one effect and
/// one empty show, so callers may index the first of each.
/// </summary>
public sealed class StudioProject
{
    public string Name { get; set; } = "LED projekt";
    /// <summary>
    /// 3 is the first version no feature gate in ProjectStorage.SaveAsync raises to, so a new project
    /// starts there.
    /// </summary>
    public int ProjectFileVersion { get; set; } = 3;
    // A default element cannot be written, so the source is stored only for planner imports.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public JsonElement PlannerSource { get; set; }
    public bool ImportedFromPlanner { get; set; }
    public List<ControllerProfile> ControllerProfiles { get; set; } = [new()];
    public List<LedStripProfile> LedStripProfiles { get; set; } = [new()];
    public List<Controller> Controllers { get; set; } = [];
    public List<LedStrip> Strips { get; set; } = [];
    public List<StripLayout> Layout { get; set; } = [];
    public List<PortMapping> Mappings { get; set; } = [];
    public List<EffectPreset> Effects { get; set; } = [new()];
    public List<VideoClip> Videos { get; set; } = [];
    public List<Cue> Cues { get; set; } = [];
    public List<Show> Shows { get; set; } = [new() { Name = "Show 1", AutoAdvance = true }];
    public List<ShowScheduleEntry> Schedule { get; set; } = [];
    public NetworkSettings NetworkSettings { get; set; } = new();
    public OutputSettings OutputSettings { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public RemoteControlSettings RemoteControl { get; set; } = new();
    public DesignSettings Design { get; set; } = new();
    public SpatialScene SpatialScene { get; set; } = new();

    /// <summary>
    /// Strips from the first strip profile, mapped onto generated controllers, with the default effect
    /// as the only cue of the first show.
    /// </summary>
    public static StudioProject Demo()
    {
        var project = new StudioProject { Name = "Demó projekt" };
        MappingEngine.CreateStrips(project, project.LedStripProfiles[0], false);
        MappingEngine.AutoMap(project);
        project.Cues.Add(new Cue { Name = project.Effects[0].Name, SourceId = project.Effects[0].Id });
        project.Shows[0].CueIndices.Add(0);
        return project;
    }
}

/// <summary>
/// CueIndices are 0-based positions in the project's Cues list; one cue may appear several times.
/// </summary>
public sealed class Show
{
    [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    [DisplayName("Név")] public string Name { get; set; } = "Show";
    [DisplayName("Leírás")] public string Description { get; set; } = "";
    [DisplayName("Automatikus léptetés")] public bool AutoAdvance { get; set; } = true;
    [DisplayName("Lista ismétlése")] public bool LoopShow { get; set; }
    [Browsable(false)] public List<int> CueIndices { get; set; } = [];
    /// <summary>
    /// The cues play end to end, so the list lasts the sum of their total durations; indices outside
    /// the cue list add nothing.
    /// </summary>
    public double TotalDuration(IReadOnlyList<Cue> cues) => CueIndices.Where(i => i >= 0 && i < cues.Count).Sum(i => cues[i].TotalDuration);
    public override string ToString() => Name;
}

/// <summary>
/// Plays the effect or video whose Id is SourceId; times are in seconds.
/// </summary>
public sealed class Cue
{
    [DisplayName("Név")] public string Name { get; set; } = "Cue";
    [Browsable(false)] public Guid SourceId { get; set; }
    [DisplayName("Forrás típusa")] public CueType Type { get; set; }
    [DisplayName("Időtartam (s)")] public double Duration { get; set; } = 10;
    [DisplayName("Beúszás (s)")] public double FadeIn { get; set; }
    [DisplayName("Kiúszás (s)")] public double FadeOut { get; set; }
    [DisplayName("Ismétlések száma")] public int LoopCount { get; set; } = 1;
    [DisplayName("Sebességszorzó")] public double SpeedMultiplier { get; set; } = 1;
    [DisplayName("Fényerő (0–1)")] public double Brightness { get; set; } = 1;
    /// <summary>
    /// Playback wraps time at Duration, so each loop is one full Duration.
    /// </summary>
    [DisplayName("Teljes időtartam (s)")] public double TotalDuration => Duration * LoopCount;
    public override string ToString() => Name;
}

/// <summary>
/// A video file, a still image or a camera. Capture values apply to cameras only.
/// </summary>
public sealed class VideoClip
{
    [Browsable(false)] public Guid Id { get; set; } = Guid.NewGuid();
    [DisplayName("Név")] public string Name { get; set; } = "Videó";
    [DisplayName("Fájl")] public string Path { get; set; } = "";
    [DisplayName("Forrás típusa")] public VideoSourceKind SourceKind { get; set; }
    [DisplayName("Illesztés")] public VideoMapping Mapping { get; set; }
    [Browsable(false)] public string ThumbnailBase64 { get; set; } = "";
    [DisplayName("Forrás szélessége")] public int SourceWidth { get; set; }
    [DisplayName("Forrás magassága")] public int SourceHeight { get; set; }
    [DisplayName("Forrás hossza (s)")] public double SourceDuration { get; set; }
    [DisplayName("Forgatás (0/90/180/270)")] public int Rotation { get; set; }
    [DisplayName("Vízszintes tükrözés")] public bool FlipHorizontal { get; set; }
    [DisplayName("Függőleges tükrözés")] public bool FlipVertical { get; set; }
    [DisplayName("Ismétlés")] public bool Loop { get; set; }
    [DisplayName("Gamma (0,1–5)")] public double Gamma { get; set; } = 1;
    [DisplayName("Fényerő (0–1)")] public double Brightness { get; set; } = 1;
    [DisplayName("Kamera sorszáma")] public int CameraIndex { get; set; }
    [Browsable(false)] public string? CameraDevicePath { get; set; }
    [DisplayName("Kamera szélesség")] public int CaptureWidth { get; set; } = 1280;
    [DisplayName("Kamera magasság")] public int CaptureHeight { get; set; } = 720;
    [DisplayName("Kamera FPS (1–120)")] public int CaptureFps { get; set; } = 30;
    /// <summary>
    /// Identifies what a decoder has open: the camera for camera sources, else the file path.
    /// </summary>
    [Browsable(false), JsonIgnore] public string SourceKey => SourceKind == VideoSourceKind.Camera ? $"camera:{CameraIndex}:{CameraDevicePath}" : Path;
    public override string ToString() => Name;
}

public sealed record ValidationIssue(Severity Severity, string Message);

public enum PlaybackMode
{
    Effect = 0,
    Video = 1,
    Test = 2,
    Show = 3,
}
