/*
 * Handles the preset and video commands of the main form. Applying a preset puts a clone of it
 * into the live effect. Updating a preset, or saving it under a new name, clones the live effect
 * back into the project, then autosaves and rebuilds the pages. Deleting a video stops playback
 * where needed and removes the video's cues, then refreshes the show content, publishes, autosaves
 * and rebuilds.
 */
using System.Collections.Concurrent;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
private Task ApplyPreset(ComboBox presets)
{
if (presets.SelectedItem is EffectPreset preset)
{
liveEffect = Clone(preset);
BuildPages();
EffectEdited(true);
}
return Task.CompletedTask;
}

private async Task UpdatePresetAsync(ComboBox presets)
{
if (presets.SelectedItem is not EffectPreset saved)
return;
var updated = Clone(liveEffect);
// Only the effect settings come from the live effect; the saved preset's identity, name, default
// duration and fades are kept.
updated.Id = saved.Id;
updated.Name = saved.Name;
updated.DefaultDuration = saved.DefaultDuration;
updated.FadeIn = saved.FadeIn;
updated.FadeOut = saved.FadeOut;
project.Effects[project.Effects.FindIndex(p => p.Id == saved.Id)] = updated;
await AutosaveAsync();
BuildPages();
}

private async Task SavePresetAsAsync(TextBox name)
{
var preset = Clone(liveEffect);
// A fresh Id keeps the copy from sharing the Id it inherited from the live effect.
preset.Id = Guid.NewGuid();
preset.Name = name.Text;
project.Effects.Add(preset);
await AutosaveAsync();
BuildPages();
}

private Task ShowPresetTiming(ComboBox presets)
{
if (presets.SelectedItem is EffectPreset preset)
{
using var dialog = new StudioBrandForm
{
Icon = StudioIcon.Shared,
Text = "Preset időzítése",
Width = 460,
Height = 500,
StartPosition = FormStartPosition.CenterParent
};
dialog.Controls.Add(Properties(preset));
dialog.ShowDialog(this);
}
return Task.CompletedTask;
}

private void AttachOutputMenu(Button monitorButton)
{
monitorButton.Click += (_, _) => ShowOutputMenu(monitorButton);
}

private async Task DeleteVideoAsync(Guid id)
{
if (!project.Videos.Any(v => v.Id == id))
return;
// In show mode, playback stops even when this video is not the live one.
if (mode == PlaybackMode.Show || liveVideo?.Id == id)
Stop();
// Walks backwards, so deleting the cue at i leaves the lower indices still to visit unchanged.
for (var i = project.Cues.Count - 1; i >= 0; i--)
{
if (project.Cues[i].Type == CueType.Video && project.Cues[i].SourceId == id)
CueEditing.Delete(project, i);
}
project.Videos.RemoveAll(v => v.Id == id);
if (liveVideo?.Id == id)
liveVideo = null;
selectedBoardSequence = -1;
await RefreshShowContentAsync(CancellationToken.None);
PublishCommand();
await AutosaveAsync();
BuildPages();
log.Write("Info", "Videó és a rá hivatkozó cue-k törölve a projektből. A forrásfájl megmaradt.");
}
}
