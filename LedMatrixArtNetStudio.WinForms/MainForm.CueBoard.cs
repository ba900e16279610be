/*
 * Rebuilds the selected show's cue board and the library tile panel from the project data, reusing
 * existing tiles and disposing of those whose clip or cue is gone. A play-mode change is stored on
 * the show and, during show playback, relaunches the current cue. Deleting a cue edits the show's
 * cue list and then requests a rebuild. The rebuild sets syncingAdvance while it writes the
 * checkbox itself, and it restores layout, scroll and enabled state in finally.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>Főablak és a kijelző-, jelenet-, klip- és hálózati vezérlés.</summary>
public sealed partial class MainForm : Form
{
    // Controls of the cue-board page that the rebuild reads (shows and props: MainForm.SectionsAndCues.cs).
    private NavigationPage page = null!;
    private FlowLayoutPanel board = null!, sources = null!;
    private CheckBox advance = null!;
    private Label playMode = null!;
    private bool syncingAdvance, syncingShows;

    private ShowBoardView Board() => new(this, shows, advance, playMode, board, null!);

    // Gives the tile the effect's rendered frame or the clip's stored thumbnail.
    private Task LoadTileThumbnailAsync(ClipTile tile, Guid id, CueType type)
    {
        if (type == CueType.Effect && project.Effects.Find(e => e.Id == id) is { } effect) tile.SetEffectThumbnail(effect);
        else tile.SetThumbnail(project.Videos.Find(v => v.Id == id)?.ThumbnailBase64 ?? "");
        return Task.CompletedTask;
    }

    // Lets the UI thread paint between the tiles of a long rebuild.
    private static Task PaceRebuildAsync() => Task.Delay(1);

    private async void OnPlayModeChanged(object? sender, EventArgs e)
    {
        // The rebuild sets syncingAdvance while it copies the show's AutoAdvance into the
        // checkbox, so that programmatic change does not relaunch a cue.
        if (!syncingAdvance)
        {
            await ExecuteAsync(ApplyPlayModeAsync);
        }
    }

    private async Task ApplyPlayModeAsync()
    {
        CurrentShow().AutoAdvance = advance.Checked;
        playMode.Text = advance.Checked ? "Sorrend lejátszása" : "Kiválasztott klip ismétlése";
        if (mode == PlaybackMode.Show && !stopped)
        {
            bool previousPlaying = playing;
            // The engine's sequence index is preferred over the board selection and clamped to the
            // cue range; with 5 cues an index of 7 becomes 4, and Math.Max keeps the upper bound
            // at 0 when the show has no cues.
            int current = Math.Clamp(engine?.Status.SequenceIndex ?? selectedBoardSequence, 0, Math.Max(0, CurrentShow().CueIndices.Count - 1));
            await LaunchBoardCueAsync(current, true);
            // The playing flag is saved before the relaunch and restored after it, so switching
            // mode keeps the earlier playing or paused state.
            playing = previousPlaying;
            PublishCommand();
        }
    }

    private async Task DeleteCueAsync(int sequence)
    {
        Show current = CurrentShow();
        // An out-of-range sequence leaves the show unchanged.
        if (sequence < 0 || sequence >= current.CueIndices.Count)
            return;

        current.CueIndices.RemoveAt(sequence);
        // The property grid is cleared because it may still show the removed cue.
        props.SelectedObject = null;
        await CueDeletionAppliedAsync();
        Board().RefreshBoard();
    }

    private async Task AutosaveCueBoardAsync()
    {
        await AutosaveAsync();
        // The log line is written only after the save has completed.
        log.Write("Info", "Cue-rács automatikusan mentve.");
    }

    private async Task RebuildBoardAsync(CancellationToken token)
    {
        if (page.IsDisposed)
            return;
        // AutoScrollPosition reads back negative offsets but is set with positive ones, so both
        // values are negated here and can be restored unchanged in finally.
        Point boardScroll = new(-board.AutoScrollPosition.X, -board.AutoScrollPosition.Y);
        Point gridScroll = new(-sources.AutoScrollPosition.X, -sources.AutoScrollPosition.Y);
        // The panels are disabled and their layout suspended for the whole awaited rebuild, so no
        // clicks or relayouts happen on half-updated tiles.
        board.Enabled = sources.Enabled = shows.Enabled = props.Enabled = false;
        board.SuspendLayout(); sources.SuspendLayout();
        try
        {
            syncingShows = true;
            try
            {
                shows.BeginUpdate();
                shows.Items.Clear();
                shows.Items.AddRange(project.Shows.Cast<object>().ToArray());
                if (shows.Items.Count > 0)
                    shows.SelectedIndex = Math.Clamp(showIndex, 0, shows.Items.Count - 1);
                // With an empty show list, SelectedIndex is -1, so showIndex falls back to 0.
                showIndex = Math.Max(0, shows.SelectedIndex);
            }
            finally
            {
                shows.EndUpdate();
                syncingShows = false;
            }

            syncingAdvance = true;
            advance.Checked = CurrentShow().AutoAdvance;
            syncingAdvance = false;
            playMode.Text = advance.Checked ? "Sorrend lejátszása" : "Kiválasztott klip ismétlése";

            var keep = new HashSet<(Guid Id, CueType Type)>();
            // Tiles are matched on the pair of id and type, so an effect and a video with the same
            // Guid still get separate tiles.
            foreach ((Guid id, CueType type) in project.Effects.Select(e => (e.Id, CueType.Effect)).Concat(project.Videos.Select(v => (v.Id, CueType.Video))).ToArray())
            {
                keep.Add((id, type));
                var tile = sources.Controls.OfType<ClipTile>().FirstOrDefault(t => t.DragData is not null && t.DragData.SourceId == id && t.DragData.Type == type);
                if (tile is null)
                {
                    tile = Board().CreateSourceTile(id, type, false);
                    // Clicking a library tile appends its cue after the last cue of whichever show
                    // is current at click time.
                    tile.Click += (_, _) => Board().AddCue(tile.DragData!, CurrentShow().CueIndices.Count);
                    if (type == CueType.Video)
                    {
                        VideoClip? v = project.Videos.Find(x => x.Id == id);
                        if (v is not null)
                            AddVideoMenu(tile, v);
                    }
                    sources.Controls.Add(tile);
                }
                // The caption is refreshed on reused tiles too, so renamed clips show their new
                // name.
                tile.Caption = type == CueType.Effect
                    ? project.Effects.Find(e => e.Id == id)!.Name
                    : project.Videos.Find(v => v.Id == id)!.Name;

                await LoadTileThumbnailAsync(tile, id, type);
                tile.Invalidate();
                await PaceRebuildAsync();
            }

            // Eltűnt klipek sablonjainak eltávolítása
            foreach (ClipTile t in sources.Controls.OfType<ClipTile>().ToArray())
            {
                ClipDragData? data = t.DragData;
                if (data is not null && !keep.Contains((data.SourceId, data.Type)))
                {
                    sources.Controls.Remove(t);
                    t.Dispose();
                    await PaceRebuildAsync();
                }
            }

            // Board tiles are reused by position: extra tiles are disposed from the end, and the
            // remaining ones are reconfigured for their new cue. A cue index that resolves to no
            // cue gets no tile, as in RefreshBoard, so tiles counts only the resolved ones.
            int count = CurrentShow().CueIndices.Count;
            int tiles = Enumerable.Range(0, count).Count(i => Board().BoardCue(i) is not null);

            // Kartyák száma a jelenet méretét követi.
            while (cueBoardTiles.Count > tiles)
            {
                (ClipTile old, int _, int _) = cueBoardTiles[^1];
                cueBoardTiles.RemoveAt(cueBoardTiles.Count - 1);
                board.Controls.Remove(old);
                old.Dispose();
                await PaceRebuildAsync();
            }
            for (int i = 0, slot = 0; i < count; i++)
            {
                Cue? cue = Board().BoardCue(i);
                if (cue is null)
                    continue;
                ClipTile? tile = slot < cueBoardTiles.Count ? cueBoardTiles[slot].Tile : null;
                if (tile is null)
                {
                    tile = Board().CreateBoardTile(i, cue, false);
                    board.Controls.Add(tile);
                    // SetChildIndex keeps the control order equal to the cue order.
                    board.Controls.SetChildIndex(tile, slot);
                    cueBoardTiles.Add((tile, showIndex, i));
                }
                RefreshClip(tile, i, cue);
                cueBoardTiles[slot++] = (tile, showIndex, i);
                await LoadTileThumbnailAsync(tile, cue.SourceId, cue.Type);
                await PaceRebuildAsync();
            }

            // The selection is pulled back inside the shortened list; a selection of 6 with 4 cues
            // becomes 3.
            selectedBoardSequence = Math.Min(selectedBoardSequence, count - 1);
            props.SelectedObject = Board().BoardCue(selectedBoardSequence);
        }
        finally
        {
            // Layout is resumed before the saved scroll offsets are set, so they apply to the
            // rebuilt content.
            if (!page.IsDisposed)
            {
                board.ResumeLayout();
                sources.ResumeLayout();
                board.AutoScrollPosition = boardScroll;
                sources.AutoScrollPosition = gridScroll;
                board.Enabled = sources.Enabled = shows.Enabled = props.Enabled = true;
            }
        }
    }
}
