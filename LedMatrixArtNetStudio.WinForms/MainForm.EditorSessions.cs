/*
 * Handles cue stepping in shows, keeps the cue, show and source lists in step with the project,
 * and runs a show-order dialog and a spatial surface editor. The editor works on a draft scene.
 * BuildProject merges that draft into a cloned project. ComputePreview validates the clone and
 * binds a preview projection. ApplyAsync validates again and replaces the form's project. The
 * `filling` flag is raised while lists are refilled in code, so selection and check handlers skip
 * their work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    private sealed partial class CueShowPageState
    {
        public MainForm owner = null!;
        public NavigationPage page = null!;
        public DataGridView grid = null!;
        public PropertyGrid props = null!;
        public ComboBox shows = null!;
        public ComboBox sources = null!;
        public bool webDirty, syncingWebShows;

        /// <summary>
        /// Finds the cue playing now from the elapsed time and moves `delta` positions, clamped to
        /// the show's range. For example, with 4 cues at position 3 and delta +1, the target stays
        /// 3. An empty CueIndices gives Math.Max(0, -1) = 0, so the target is 0. The seek time is
        /// that cue's start, and `seekVersion` is incremented on every step.
        /// </summary>
        internal void StepShowCue(int delta)
        {
            Show? show = owner.project.Shows.ElementAtOrDefault(owner.showIndex);
            if (show is null) return;
            // With no engine, elapsed counts as 0, so the position is found from the start of the
            // show.
            CuePosition position = ShowTimeline.Locate(show, owner.project.Cues, owner.engine?.Status.Elapsed ?? 0d);
            int target = Math.Clamp(position.SequenceIndex + delta, 0, Math.Max(0, show.CueIndices.Count - 1));
            owner.seekSeconds = ShowTimeline.StartOf(show, owner.project.Cues, target);
            owner.seekVersion++;
            // Puts the selected show on air in show mode and disarms the schedule. The command is
            // published only after all state is set.
            owner.onAirShowIndex = owner.showIndex;
            owner.DisarmSchedule();
            owner.mode = PlaybackMode.Show;
            owner.stopped = false;
            owner.playing = true;
            owner.PublishCommand();
        }

        internal Task StepPreviousCueAsync()
        {
            StepShowCue(-1);
            return Task.CompletedTask;
        }

        internal Task StepNextCueAsync()
        {
            StepShowCue(1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The page is marked dirty first. If the page is hidden, the method returns with the flag
        /// still set, so OnWebPageVisibleChanged rebuilds the page when it is shown.
        /// </summary>
        internal void RefreshWebPage()
        {
            if (page.IsDisposed) return;
            webDirty = true;
            if (!page.Visible) return;
            int row = grid.CurrentRow?.Index ?? -1;
            // The property grid is cleared before the grid gets a new BindingList copy, so it
            // never keeps showing an object from the old binding.
            props.SelectedObject = null;
            grid.DataSource = new BindingList<Cue>(owner.project.Cues.ToList());
            // The previous row is restored only if it still exists after the rebind, for example
            // after cues were deleted.
            if (row >= 0 && row < grid.Rows.Count)
            {
                grid.CurrentCell = grid.Rows[row].Cells[0];
                props.SelectedObject = owner.project.Cues[row];
            }
            // The flag stays raised while the show list is refilled and is always lowered in
            // `finally`, even if the refill throws.
            syncingWebShows = true;
            try
            {
                shows.Items.Clear();
                shows.Items.AddRange(owner.project.Shows.Cast<object>().ToArray());
                if (shows.Items.Count > 0)
                    shows.SelectedIndex = Math.Clamp(owner.showIndex, 0, shows.Items.Count - 1);
            }
            finally
            {
                syncingWebShows = false;
            }
            // The selection is kept by Id, not by reference, because the list is refilled. Effects
            // come before videos, and a source that is no longer found falls back to the first
            // item.
            Guid? sourceId = sources.SelectedItem is EffectPreset effect ? effect.Id : (sources.SelectedItem as VideoClip)?.Id;
            sources.Items.Clear();
            sources.Items.AddRange(owner.project.Effects.Cast<object>().Concat(owner.project.Videos).ToArray());
            sources.SelectedItem = sources.Items.Cast<object>().FirstOrDefault(o => o switch
            {
                EffectPreset preset => preset.Id == sourceId,
                VideoClip clip => clip.Id == sourceId,
                _ => false
            });
            if (sources.SelectedIndex < 0 && sources.Items.Count > 0) sources.SelectedIndex = 0;
            webDirty = false;
        }

        internal void OnWebPageVisibleChanged(object? sender, EventArgs e)
        {
            if (webDirty) RefreshWebPage();
        }

        /// <summary>
        /// Produces text such as "Intro: 12.3 s", with the total duration computed from the
        /// project's cues to one decimal place.
        /// </summary>
        internal string FormatShow(Show s) => $"{s.Name}: {s.TotalDuration(owner.project.Cues):F1} s";

        internal async Task PlaySelectedShowAsync()
        {
            // SelectedIndex -1, meaning no selection, maps to the first show. The project is
            // applied before playback starts.
            owner.showIndex = Math.Max(0, shows.SelectedIndex);
            await owner.ApplyAsync();
            owner.Play(PlaybackMode.Show);
        }

        /// <summary>
        /// Acts only on the Delete key. The key press is suppressed so the grid does not run its
        /// own row deletion, and the work goes through ExecuteAsync.
        /// </summary>
        internal async void OnGridKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            await owner.ExecuteAsync(DeleteSelectedCueAsync);
        }

        internal async Task DeleteSelectedCueAsync()
        {
            // The cue comes from the bound row. If it is not found in the project, nothing is
            // deleted.
            if (grid.CurrentRow?.DataBoundItem is not Cue cue) return;
            int index = owner.project.Cues.IndexOf(cue);
            if (index < 0) return;
            // The grid and property grid are detached before the delete, so neither one still
            // references the removed cue.
            props.SelectedObject = null;
            grid.DataSource = null;
            CueEditing.Delete(owner.project, index);
            await owner.CueDeletionAppliedAsync();
            owner.BuildPages();
        }
    }

    /// <summary>
    /// Swaps two positions and leaves all others alone. For example, with index 2 and target 5:
    /// Map(2)=5, Map(5)=2, Map(3)=3. When index equals target, Map returns every value unchanged.
    /// </summary>
    private sealed class IndexSwap
    {
        public int index;
        public int target;

        internal int Map(int i) => i == index ? target : i == target ? index : i;
    }

    private sealed class ShowOrderEdit
    {
        public Show show = null!;
        public TextBox order = null!;
        public StudioBrandForm dialog = null!;
        public CueShowPageState cuePage = null!;

        /// <summary>
        /// Turns comma-separated numbers starting at 1 into zero-based cue indices. For example,
        /// "1, 3,3" becomes [0,2,2]: duplicates are kept and empty entries are skipped. On a parse
        /// or range failure, the box is tinted, the message is stored as the accessible description
        /// and the dialog stays open. The show is left unchanged in that case.
        /// </summary>
        internal void OnAccept(object? sender, EventArgs e)
        {
            try
            {
                List<int> indices = order.Text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim()) - 1).ToList();
                if (indices.Any(i => i < 0 || i >= cuePage.owner.project.Cues.Count))
                    throw new ArgumentException("Érvénytelen cue sorszám.");
                show.CueIndices = indices;
                dialog.Close();
            }
            catch (Exception error)
            {
                order.BackColor = Color.MistyRose;
                order.AccessibleDescription = error.Message;
            }
        }
    }

    private sealed class SpatialEditorSession
    {
        public bool filling;
        public SpatialSurface? current;
        public CheckedListBox outputs = null!;
        public ListBox surfaceList = null!;
        public MainForm form = null!;
        public SpatialScene draft = null!;
        public PropertyGrid properties = null!;
        public SpatialPreview preview = null!;
        public StudioProject draftProject = null!;
        public CheckBox shared = null!;
        public CheckBox enabled = null!;
        public Label summary = null!;
        public Button mode = null!;
        public NavigationPage page = null!;
        public System.Windows.Forms.Timer timer = null!;

        /// <summary>
        /// Stores the checked outputs, in list order, as cloned bindings on the current surface. It
        /// is skipped while the lists are being filled in code, so a refill cannot overwrite the
        /// bindings.
        /// </summary>
        internal void SaveBindings()
        {
            if (!filling && current is not null)
                current.Bindings = outputs.CheckedItems.Cast<SpatialOutput>().Select(o => MainForm.Clone(o.Binding)).ToList();
        }

        internal void ShowCurrentSurface()
        {
            // The previous surface's bindings must be saved before `current` changes.
            SaveBindings();
            current = surfaceList.SelectedItem as SpatialSurface;
            filling = true;
            outputs.Items.Clear();
            List<string> keys = current?.Bindings.Select(binding => SpatialGeometry.BindingKey(binding)).ToList() ?? new List<string>();
            // Bound outputs come first, in their stored binding order. Unbound outputs go last,
            // ranked int.MaxValue, and the stable OrderBy keeps their original order. For example,
            // with keys [B,A] and outputs A,B,C, the list becomes B,A,C with B and A checked.
            var ordered = SpatialGeometry.AssignableOutputs(form.project, draft, current?.Id).OrderBy(o =>
            {
                int position = keys.IndexOf(SpatialGeometry.BindingKey(o.Binding));
                return position >= 0 ? position : int.MaxValue;
            });
            foreach (SpatialOutput output in ordered)
                outputs.Items.Add(output, keys.Contains(SpatialGeometry.BindingKey(output.Binding)));
            properties.SelectedObject = current is null ? null : new SpatialSurfaceEditor(current);
            preview.SelectedSurface = current?.Id;
            preview.Invalidate();
            filling = false;
        }

        internal void ReloadSurfaces()
        {
            // The selection is restored by Id, and falls back to the first surface. `current` is
            // set to null before ShowCurrentSurface so its SaveBindings does not write the list
            // that is about to be discarded.
            Guid? selected = current?.Id;
            filling = true;
            surfaceList.Items.Clear();
            surfaceList.Items.AddRange(draft.Surfaces.Cast<object>().ToArray());
            surfaceList.SelectedItem = draft.Surfaces.FirstOrDefault(s => s.Id == selected) ?? draft.Surfaces.FirstOrDefault();
            filling = false;
            current = null;
            ShowCurrentSurface();
            preview.Bind(draftProject, form.engine, null);
            preview.UpdateScene(true);
        }

        /// <summary>
        /// Never changes the live project: it returns a cloned project holding a clone of the
        /// draft. `forceEnabled` lets a preview run even when the Enabled box is unchecked.
        /// </summary>
        internal StudioProject BuildProject(bool forceEnabled = false)
        {
            SaveBindings();
            draft.SharedProjection = shared.Checked;
            StudioProject result = ProjectStorage.Clone(form.project);
            result.SpatialScene = MainForm.Clone(draft);
            result.SpatialScene.Enabled = forceEnabled || enabled.Checked;
            result.SpatialScene.SharedProjection = shared.Checked;
            return result;
        }

        internal void ComputePreview()
        {
            // Validation runs on the enabled candidate, and only the first issue is shown.
            StudioProject candidate = BuildProject(true);
            List<ValidationIssue> issues = SpatialGeometry.Validate(candidate, true);
            if (issues.Count > 0)
            {
                summary.Text = issues[0].Message;
                return;
            }
            // The frame mapping is built from a copy with the spatial scene disabled, while the
            // projection itself uses the candidate.
            StudioProject source = ProjectStorage.Clone(candidate);
            source.SpatialScene.Enabled = false;
            var projection = new SpatialFrameProjection(candidate, new FrameMapping(source), true);
            preview.Bind(draftProject, form.engine, projection);
            summary.Text = "TERVEZET — a jelenlegi lejátszó képe az új felületen. A LED-kimenet Alkalmazás után változik.\n"
                + string.Join("; ", projection.Surfaces.Select(s =>
                    $"{draft.Surfaces.Find(d => d.Id == s.SurfaceId)?.Name}: {s.Length:F2} m, {s.Turns:F2} menet, {s.PhysicalPixels} LED, {s.ReservedPixels} tartalék"));
        }

        internal void OnSharedChanged(object? sender, EventArgs e)
        {
            draft.SharedProjection = shared.Checked;
            preview.UpdateScene(false);
            if (current is not null) ComputePreview();
        }

        internal Task ResetProjectionAsync()
        {
            if (current is not null)
            {
                // A new editor wrapper makes the property grid show the reset projection.
                current.Projection = SurfaceProjection.Surface;
                properties.SelectedObject = new SpatialSurfaceEditor(current);
                ComputePreview();
            }
            return Task.CompletedTask;
        }

        internal Task AddSurfaceAsync()
        {
            SaveBindings();
            current = new SpatialSurface { Projection = SurfaceProjection.Surface, Name = $"Alakzat {draft.Surfaces.Count + 1}" };
            draft.Surfaces.Add(current);
            ReloadSurfaces();
            return Task.CompletedTask;
        }

        internal Task RemoveSurfaceAsync()
        {
            if (current is not null)
            {
                // The output list is cleared under `filling` with `current` set to null, so no
                // bindings are saved back onto the removed surface.
                draft.Surfaces.Remove(current);
                current = null;
                filling = true;
                outputs.Items.Clear();
                filling = false;
                ReloadSurfaces();
            }
            return Task.CompletedTask;
        }

        internal Task ComputePreviewAsync()
        {
            ComputePreview();
            return Task.CompletedTask;
        }

        internal async Task ApplyAsync()
        {
            // Only issues of Error severity block the apply; warnings pass. The messages are
            // joined into a single exception.
            StudioProject candidate = BuildProject(false);
            ValidationIssue[] errors = ProjectValidator.Validate(candidate).Where(i => i.Severity == Severity.Error).ToArray();
            if (errors.Length != 0)
                throw new ArgumentException(string.Join(Environment.NewLine, errors.Select(issue => issue.Message)));
            // The projection is built and thrown away, so any exception it raises stops the apply
            // before the form's project is replaced.
            if (candidate.SpatialScene.Enabled)
                _ = new SpatialFrameProjection(candidate, new FrameMapping(candidate), false);
            form.project = candidate;
            await form.ApplyAsync();
            form.BuildPages();
            form.SelectPage("Térbeli elrendezés");
        }

        internal void OnModeClick(object? sender, EventArgs e)
        {
            preview.PlacementMode = !preview.PlacementMode;
            mode.Text = preview.PlacementMode ? "Mód: alakzatok elhelyezése" : "Mód: 3D körbejárás";
            preview.Invalidate();
        }

        internal void OnSurfaceClicked(Guid id)
        {
            surfaceList.SelectedItem = draft.Surfaces.Find(s => s.Id == id);
        }

        internal void OnSurfaceEdited(Guid id)
        {
            properties.Refresh();
            summary.Text = "Módosított jelenet. A LED-minták újraszámítása: Előnézet kiszámítása; mentés: Alkalmazás, majd projekt mentése.";
        }

        internal Task CycleViewModeAsync()
        {
            // Cycles through three view modes by their numeric value: 0→1→2→0.
            preview.ViewMode = (SpatialViewMode)(((int)preview.ViewMode + 1) % 3);
            preview.Invalidate();
            return Task.CompletedTask;
        }

        internal Task FitAsync()
        {
            preview.Fit();
            return Task.CompletedTask;
        }

        internal Task MoveOutputUpAsync()
        {
            // Does nothing for the top item or when nothing is selected. Removing and reinserting
            // loses the check state, so it is captured first and restored afterwards. SaveBindings
            // then stores the new order.
            int index = outputs.SelectedIndex;
            if (index > 0)
            {
                object item = outputs.Items[index];
                bool isChecked = outputs.GetItemChecked(index);
                outputs.Items.RemoveAt(index);
                outputs.Items.Insert(index - 1, item);
                outputs.SetItemChecked(index - 1, isChecked);
                outputs.SelectedIndex = index - 1;
                SaveBindings();
            }
            return Task.CompletedTask;
        }

        internal void OnSurfaceSelected(object? sender, EventArgs e)
        {
            if (!filling) ShowCurrentSurface();
        }

        internal void OnPropertyChanged(object? sender, PropertyValueChangedEventArgs e)
        {
            // A rename reloads the surface list so the item text changes.
            if (e.ChangedItem?.PropertyDescriptor?.Name == "Name")
            {
                SaveBindings();
                ReloadSurfaces();
            }
            properties.SelectedObject = current is null ? null : new SpatialSurfaceEditor(current);
            properties.Refresh();
            surfaceList.Invalidate();
            // An ArgumentException from the scene update or the preview is shown in the summary,
            // and the generic status text is skipped.
            try
            {
                preview.UpdateScene(false);
                if (current?.Bindings.Count > 0) ComputePreview();
            }
            catch (ArgumentException error)
            {
                summary.Text = error.Message;
                return;
            }
            summary.Text = "Módosított terv. Számítsa újra az előnézetet, majd alkalmazza.";
        }

        internal void OnOutputChecked(object? sender, ItemCheckEventArgs e)
        {
            if (filling || current is null) return;
            // ItemCheck fires before the state changes, so the item being toggled takes its value
            // from e.NewValue and all other items from GetItemChecked.
            current.Bindings = outputs.Items.Cast<SpatialOutput>()
                .Where((o, i) => i == e.Index ? e.NewValue == CheckState.Checked : outputs.GetItemChecked(i))
                .Select(o => MainForm.Clone(o.Binding))
                .ToList();
            // The preview is recomputed later through BeginInvoke, after the check change is done.
            // It is skipped if the page has been disposed by then.
            if (page.IsHandleCreated) page.BeginInvoke(new Action(RecomputeIfAlive));
        }

        internal void RecomputeIfAlive()
        {
            if (!page.IsDisposed) ComputePreview();
        }

        internal void OnTimerTick(object? sender, EventArgs e)
        {
            // Frames are refreshed only while the preview is visible.
            if (preview.Visible) preview.RefreshFrame();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            timer.Dispose();
        }
    }
}
