/*
 * Feeds the web remote and runs the show board of the main form. CaptureWebState serializes a
 * board and catalog snapshot into one JSON state and hashes every field except status and
 * playback, so captures with the same content but new status or playback text give the same hash.
 * The settings handlers stop the remote, persist WebRemoteOptions and start it again, and
 * ThrowIfWebCommandStale compares a generation counter to drop queued browser commands.
 * ShowBoardView keeps each show as an ordered list of indices into the project's shared cue list,
 * and every add, move or show change rebuilds the tile panel from that list through RefreshBoard.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the full state, its hash, and the hashed fields. The token is only checked inside
    /// WebSources.
    /// </summary>
    private (JsonElement state, string hash, Dictionary<string, JsonElement> fields) CaptureWebState(
        StudioProject media, WebRemoteCatalogSnapshot catalog, string projectName, string status, object playback, CancellationToken token)
    {
        // The board is captured from the media project that was passed in, not from form.project.
        var board = WebRemoteBoard.Capture(media);
        // Web defaults give camelCase names and case-insensitive reading. The anonymous type's
        // names are already camelCase, so they serialize unchanged.
        var state = JsonSerializer.SerializeToElement(new
        {
            revision = catalog.Revision,
            fields = catalog.Fields,
            truncated = catalog.Truncated,
            projectName,
            status,
            boardRevision = board.Revision,
            sources = WebSources(board, media, token),
            shows = board.Shows,
            effectTypes = EffectLibrary.Names.Keys,
            effectDraftVersion = 1,
            effectDrafts = webEffectDrafts,
            effects = media.Effects.Select(e => new { id = e.Id.ToString(), name = e.Name }),
            playback
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Status and playback change constantly and are left out of the hash.
        var fields = state.EnumerateObject()
            .Where(p => p.Name is not ("status" or "playback"))
            .ToDictionary(p => p.Name, p => p.Value);
        // SHA-256 over the UTF-8 JSON of the filtered fields, written as 64 lowercase hex
        // characters. A change to status alone leaves this value unchanged.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fields))).ToLowerInvariant();
        return (state, hash, fields);
    }

    /// <summary>
    /// Has an event handler signature and disposes the QR control's image only when both the
    /// control and its image exist.
    /// </summary>
    private void DisposeWebQrImage(object? sender, EventArgs e)
    {
        webQr?.Image?.Dispose();
    }

    private Task SaveWebRemoteOptionsAsync(CheckBox enabled, CheckBox settings, CheckBox playback, CheckBox hardware)
    {
        // The remote is stopped before the options are replaced, saved and started again, so it
        // always restarts with the new settings.
        StopWebRemote();
        webOptions = new WebRemoteOptions
        {
            Enabled = enabled.Checked,
            AllowSettings = settings.Checked,
            AllowPlayback = playback.Checked,
            AllowOutput = hardware.Checked
        };
        webOptions.Save();
        StartWebRemote();
        return Task.CompletedTask;
    }

    private void DisableWebRemoteIfUnchecked(CheckBox enabled)
    {
        // Only an unchecked box acts here. Turning the remote on waits for an explicit save.
        if (enabled.Checked) return;
        StopWebRemote();
        webOptions.Enabled = false;
        webOptions.Save();
    }

    private Task CopyWebInstallationIdAsync()
    {
        // Does nothing until an installation identity exists.
        if (webIdentity != null) Clipboard.SetText(webIdentity.InstallationId);
        return Task.CompletedTask;
    }

    private Task CopyWebPairCodeAsync()
    {
        // The textbox must exist and hold text, because Clipboard.SetText rejects empty text.
        if (webPairCode?.Text is { Length: > 0 }) Clipboard.SetText(webPairCode.Text);
        return Task.CompletedTask;
    }

    private async Task UnlinkRemoteAsync()
    {
        // Unlinking needs the identity's id and secret to sign the request.
        if (webIdentity == null) return;
        using var client = new WebRemoteClient(webOptions.SiteUrl, webIdentity.InstallationId, webIdentity.Secret);
        await client.SendAsync(new { action = "unlink" });
        // Pairing is cleared only after SendAsync returns without throwing. If the send fails,
        // webPaired keeps its value and no status is shown.
        webPaired = false;
        WebStatus("A profil társítása megszűnt. Új társításhoz kérj új kódot.");
    }

    private void LayoutWebRemotePage(FlowLayoutPanel body, TextBox identity)
    {
        // Usable width is the client width minus 40, never below 260. A width of 800 gives labels
        // 760 and the boxes 430. A width of 200 gives 260 for both.
        var width = Math.Max(260, body.ClientSize.Width - 40);
        foreach (var label in body.Controls.OfType<Label>())
        {
            label.MaximumSize = new Size(width, 0);
        }
        identity.Width = Math.Min(430, width);
        // The pair code box may be missing or already disposed after a page rebuild.
        if (webPairCode is { IsDisposed: false }) webPairCode.Width = Math.Min(430, width);
    }

    // A queued browser command is dropped once the remote restarted, was disabled or the form closes.
    private void ThrowIfWebCommandStale(int generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Only cancelable tokens get the staleness checks, so a command run with
        // CancellationToken.None ignores a generation change. Example: a command queued at
        // generation 3 throws once a restart has raised webGeneration to 4.
        if (token.CanBeCanceled && (generation != webGeneration || !webOptions.Enabled || closing))
        {
            throw new OperationCanceledException(token);
        }
    }

    /// <summary>
    /// Effects are matched by Id only, so an edited copy still counts as the live effect.
    /// </summary>
    private bool IsLiveEffect(EffectPreset e) => e.Id == liveEffect.Id;

    private bool IsOnAirEffect(EffectPreset e) => e.Id == onAirEffect.Id;

    /// <summary>
    /// The payload needs a string "id" property. A missing property or a non-Guid value throws
    /// instead of returning false.
    /// </summary>
    private static bool MatchesWebPayload(EffectPreset e, JsonElement payload)
        => e.Id == Guid.Parse(payload.GetProperty("id").GetString()!);

    private static bool MatchesWebPayload(VideoClip v, JsonElement payload)
        => v.Id == Guid.Parse(payload.GetProperty("id").GetString()!);

    /// <summary>
    /// Returns null when there is no registry or no observation for this controller. The first
    /// match wins.
    /// </summary>
    private NodeObservation? ObservedNode(Controller c)
        => nodeRegistry?.Snapshot.FirstOrDefault(o => o.ControllerId == c.Id);

    // True when the node is unseen, stale, not running, or reports another configuration.
    private bool ControllerNeedsConfiguration(Controller c)
    {
        var observed = ObservedNode(c);
        // Stale means the node has no id, no last-seen time, or was last seen over 5 seconds ago.
        // Seen 6 seconds ago gives true.
        var stale = !c.Node.NodeId.HasValue
            || observed?.LastSeen is not { } seen
            || DateTimeOffset.UtcNow - seen > TimeSpan.FromSeconds(5);
        // The null-forgiving access holds because a non-stale result implies an observation with a
        // LastSeen value.
        if (stale || observed!.State is not (NodeState.READY or NodeState.RUNNING)) return true;
        // A node that is online but runs a configuration whose hash differs from the local config
        // still needs configuring.
        return !string.Equals(observed.Status?.ConfigHash, NodeConfiguration.Hash(c.Node.Config), StringComparison.OrdinalIgnoreCase);
    }

    private static StudioProject ApplyWebBoard(StudioProject detached, string kind, JsonElement payload)
        => WebRemoteBoard.Apply(detached, kind, payload, true);

    /// <summary>
    /// The revision comes from the payload as a string. The AllowOutput option and the hot flag are
    /// passed on to the catalog.
    /// </summary>
    private StudioProject ApplyWebCatalog(StudioProject detached, JsonElement payload, JsonElement changes, bool hot)
        => WebRemoteCatalog.Apply(detached, payload.GetProperty("revision").GetString(), changes, webOptions.AllowOutput, true, hot);

    private sealed partial class ShowBoardView(MainForm form, ComboBox shows, CheckBox advance, Label playMode, FlowLayoutPanel board, TextBox name)
    {
        /// <summary>
        /// These flags are raised around programmatic changes to the combo box and checkbox, so
        /// their change handlers can ignore them.
        /// </summary>
        public bool SyncingShows;
        public bool SyncingAdvance;

        public void SyncShowSelection(object? sender, EventArgs e)
        {
            // Moves the combo box only when the stored index is valid and differs from it, which
            // avoids an extra selection event.
            if (form.showIndex >= 0 && form.showIndex < shows.Items.Count && shows.SelectedIndex != form.showIndex)
            {
                shows.SelectedIndex = form.showIndex;
            }
        }

        public Show CurrentShow()
        {
            // Guarantees at least one show, so asking for the current show can add an empty show
            // to the project.
            if (form.project.Shows.Count == 0)
            {
                form.project.Shows.Add(new Show());
                form.showIndex = 0;
            }
            // Clamps without storing the result. A showIndex of 5 with 3 shows returns show 2
            // while form.showIndex stays 5.
            return form.project.Shows[Math.Clamp(form.showIndex, 0, form.project.Shows.Count - 1)];
        }

        public ClipTile CreateSourceTile(Guid id, CueType type, bool thumbnail = true)
        {
            // A sequence index of -1 marks a library source. DropOnBoard relies on this to tell
            // new sources from moved tiles.
            var tile = new ClipTile { DragData = new ClipDragData(id, type, -1) };
            // An Effect-typed id with no matching effect falls through to the video lookup.
            if (type == CueType.Effect && form.project.Effects.Find(e => e.Id == id) is { } effect)
            {
                tile.Caption = effect.Name;
                tile.Detail = "Effekt • kattintás: hozzáadás";
                // When thumbnail is false, the image and Tag are both skipped.
                if (thumbnail)
                {
                    tile.SetEffectThumbnail(effect);
                    tile.Tag = effect;
                }
                return tile;
            }
            if (form.project.Videos.Find(v => v.Id == id) is { } video)
            {
                tile.IsLive = video.SourceKind == VideoSourceKind.Camera;
                tile.Caption = video.Name;
                tile.Detail = video.SourceKind == VideoSourceKind.Camera ? "Élő bemenet"
                    : video.SourceKind == VideoSourceKind.Image ? "Kép • kattintás: hozzáadás"
                    : "Videó • kattintás: hozzáadás";
                if (thumbnail)
                {
                    tile.SetThumbnail(video.ThumbnailBase64);
                    tile.Tag = video;
                }
            }
            // An id that matches nothing yields a bare tile with no caption.
            return tile;
        }

        public void AddCue(ClipDragData source, int at)
        {
            var cue = new Cue { SourceId = source.SourceId, Type = source.Type };
            if (source.Type == CueType.Effect && form.project.Effects.Find(e => e.Id == source.SourceId) is { } effect)
            {
                cue.Name = effect.Name;
                cue.Duration = effect.DefaultDuration;
                cue.FadeIn = effect.FadeIn;
                cue.FadeOut = effect.FadeOut;
            }
            else if (form.project.Videos.Find(v => v.Id == source.SourceId) is { } video)
            {
                cue.Name = video.Name;
                // Sources without a positive duration, such as images or live inputs, default to
                // 10 seconds.
                cue.Duration = video.SourceDuration > 0d ? video.SourceDuration : 10d;
            }
            else
            {
                // An unknown source adds nothing and leaves the board unrefreshed.
                return;
            }
            form.project.Cues.Add(cue);
            var show = CurrentShow();
            // The cue is appended to the project-wide list, and the show stores its index there.
            // The position is clamped, so at 99 with 3 entries appends at 3.
            show.CueIndices.Insert(Math.Clamp(at, 0, show.CueIndices.Count), form.project.Cues.Count - 1);
            RefreshBoard();
        }

        // Tiles dragged from the board are moved; library sources become new cues.
        public void DropOnBoard(DragEventArgs e, int at)
        {
            if (e.Data?.GetData(typeof(ClipDragData)) is not ClipDragData data) return;
            var show = CurrentShow();
            if (data.SequenceIndex >= 0)
            {
                // A sequence index from an out-of-date tile is ignored.
                if (data.SequenceIndex >= show.CueIndices.Count) return;
                var cueIndex = show.CueIndices[data.SequenceIndex];
                show.CueIndices.RemoveAt(data.SequenceIndex);
                // Removing the tile shifts later positions down by one. Moving b from 1 onto the
                // tile at 3 in [a,b,c,d,e] gives [a,c,b,d,e], so b lands just before d.
                if (at > data.SequenceIndex) at--;
                show.CueIndices.Insert(Math.Clamp(at, 0, show.CueIndices.Count), cueIndex);
                RefreshBoard();
                return;
            }
            AddCue(data, at);
        }

        public void DropAtEnd(object? sender, DragEventArgs e)
        {
            // Passing the count places the item after the last cue.
            DropOnBoard(e, CurrentShow().CueIndices.Count);
        }

        public Cue? BoardCue(int sequence)
        {
            // Uses showIndex without clamping and returns null for a missing show, an out-of-range
            // sequence or a dangling cue index.
            var show = form.project.Shows.ElementAtOrDefault(form.showIndex);
            if (show is null || sequence < 0 || sequence >= show.CueIndices.Count) return null;
            return form.project.Cues.ElementAtOrDefault(show.CueIndices[sequence]);
        }

        public ClipTile CreateBoardTile(int sequence, Cue cue, bool thumbnail = true)
        {
            // The handlers below capture this tile's sequence. That is why every reorder rebuilds
            // all tiles through RefreshBoard.
            var tile = CreateSourceTile(cue.SourceId, cue.Type, thumbnail);
            RefreshClip(tile, sequence, cue);
            tile.AllowDrop = true;
            tile.Click += (_, _) => SelectBoardTile(sequence);
            var menu = new ContextMenuStrip();
            menu.Items.Add("Kocka törlése a show-ból", null, (_, _) => RemoveBoardTile(sequence));
            tile.ContextMenuStrip = menu;
            // The context menu is not owned by the tile, so it is disposed together with it.
            tile.Disposed += (_, _) => menu.Dispose();
            tile.MouseDown += (sender, e) => StartBoardTileDrag(sequence, sender, e);
            tile.DragEnter += ClipDragOver;
            tile.DragOver += ClipDragOver;
            // A drop on a tile inserts at that tile's position, that is, in front of it; the
            // changed show then reaches the engine as a drop on the board does.
            tile.DragDrop += async (_, e) => { DropOnBoard(e, sequence); form.onAirShowIndex = -1; form.MarkDirty(); await form.ExecuteAsync(() => form.RefreshShowContentAsync()); };
            return tile;
        }

        // A click jumps playback to the tile, as the page's note says.
        public void SelectBoardTile(int sequence)
        {
            form.selectedBoardSequence = sequence;
            _ = form.ExecuteAsync(() => form.LaunchBoardCueAsync(sequence));
        }

        // Removes through the cue board's own removal (it stops output if needed), then redraws.
        public async void RemoveBoardTile(int sequence)
        {
            await form.ExecuteAsync(() => form.removeCueTile!(sequence));
            RefreshBoard();
        }

        // A press selects the tile; ClipTile starts the drag itself once the pointer moves.
        public void StartBoardTileDrag(int sequence, object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) form.selectedBoardSequence = sequence;
        }

        public void RefreshBoard()
        {
            board.SuspendLayout();
            // Removing and disposing each control frees handles and thumbnails, which
            // Controls.Clear would not dispose.
            while (board.Controls.Count > 0)
            {
                var control = board.Controls[0];
                board.Controls.Remove(control);
                control.Dispose();
            }
            form.cueBoardTiles.Clear();
            var show = CurrentShow();
            for (var sequence = 0; sequence < show.CueIndices.Count; sequence++)
            {
                var index = show.CueIndices[sequence];
                // Dangling indices are skipped, but the sequence keeps counting, so each tile's
                // sequence still matches its CueIndices position.
                if (index < 0 || index >= form.project.Cues.Count) continue;
                var tile = CreateBoardTile(sequence, form.project.Cues[index]);
                board.Controls.Add(tile);
                form.cueBoardTiles.Add((tile, form.showIndex, sequence));
            }
            // The drop label is always added last and appends to the end of the show.
            var drop = new Label
            {
                Text = "+\nHúzzon ide effektet / videót\na bal oldali könyvtárból",
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(172, 140),
                ForeColor = Color.LightSteelBlue,
                BackColor = Color.FromArgb(28, 38, 53),
                Margin = new Padding(6),
                AllowDrop = true
            };
            drop.DragEnter += ClipDragOver;
            drop.DragDrop += DropAtEnd;
            board.Controls.Add(drop);
            board.ResumeLayout();
        }

        public void ShowSelected(object? sender, EventArgs e)
        {
            // Ignores selection changes raised while the show list is being filled.
            if (SyncingShows) return;
            // A cleared selection (-1) maps to the first show.
            form.showIndex = Math.Max(0, shows.SelectedIndex);
            form.selectedBoardSequence = -1;
            // Setting Checked here would trigger the advance handler, so the flag marks the change
            // as programmatic.
            SyncingAdvance = true;
            advance.Checked = CurrentShow().AutoAdvance;
            SyncingAdvance = false;
            playMode.Text = advance.Checked ? "Sorrend lejátszása" : "Kiválasztott klip ismétlése";
            RefreshBoard();
        }

        public void PropertiesChanged(object? sender, PropertyValueChangedEventArgs e)
        {
            RefreshBoard();
        }

        public Task AddShowAsync()
        {
            // The new show takes its name from the textbox and becomes current before the pages
            // are rebuilt.
            form.project.Shows.Add(new Show { Name = name.Text });
            form.showIndex = form.project.Shows.Count - 1;
            form.BuildPages();
            return Task.CompletedTask;
        }

        public Task PlayAsync()
            => form.LaunchBoardCueAsync(CurrentShow().AutoAdvance ? 0 : Math.Max(0, form.selectedBoardSequence), true);

        public Task PauseAsync()
        {
            form.Pause();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            form.Stop();
            return Task.CompletedTask;
        }
    }
}
