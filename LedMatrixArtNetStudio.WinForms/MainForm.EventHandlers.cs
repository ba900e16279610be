/*
 * Connects the studio window to a web remote service and routes its menu, shortcut, timer and
 * output-switch events. CreateWebPairAsync registers the installation, sends a random pairing code
 * and shows it as a QR link. On each tick, WebRemoteTickAsync sends either a full poll with a
 * project snapshot, at most once a second, or a lighter receive request. When a command comes
 * back, the tick authorizes, claims, executes and acknowledges it. Shared fields (webGeneration,
 * webBusy, the operation semaphore, closing) let a tick drop its work when the web settings change
 * or the window closes, while static helpers convert colors and refresh clip tiles.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;
using QRCoder;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Needs the web connection applied first, because both the client and its cancellation source
    /// come from it; otherwise it throws a message meant for the user.
    /// </summary>
    private async Task CreateWebPairAsync()
    {
        if (!webOptions.Enabled || webClient is null || webCancellation is null)
            throw new InvalidOperationException("Előbb engedélyezd és alkalmazd a webes kapcsolatot.");
        // Client and token are captured once, so every await below keeps using the same connection
        // even if the fields are replaced meanwhile.
        var client = webClient;
        var token = webCancellation.Token;
        await EnsureWebRegistered(client, token);
        // Sixteen random bytes become a 32-character lowercase hex code, which is sent to the
        // service and later placed after the # of the link.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var reply = await client.SendAsync(new { action = "pair", code }, token);
        if (!reply.GetProperty("enabled").GetBoolean())
            throw new InvalidOperationException("A webes szolgáltatás ki van kapcsolva.");
        var link = new Uri(WebRemoteClient.NormalizeSite(webOptions.SiteUrl),
            "profile-apps.php?installation=" + webIdentity.InstallationId + "#pair=" + code);
        // The PNG bytes are decoded and then copied into a new Bitmap, so the kept image does not
        // depend on the stream and image disposed when the method ends.
        using var stream = new MemoryStream(PngByteQRCodeHelper.GetQRCode(link.AbsoluteUri, QRCodeGenerator.ECCLevel.Q, 8, true));
        using var image = Image.FromStream(stream);
        var bitmap = new Bitmap(image);
        // The old picture is disposed before it is replaced; if the control is gone, the fresh
        // bitmap is disposed instead so it is not leaked.
        if (webQr is { IsDisposed: false })
        {
            webQr.Image?.Dispose();
            webQr.Image = bitmap;
        }
        else
            bitmap.Dispose();
        if (webPairCode is { IsDisposed: false })
            webPairCode.Text = code;
        WebStatus("A párosítási kód 15 percig használható. Olvasd be a QR-kódot, vagy másold be az azonosítót és kódot a saját profilodba.");
    }

    /// <summary>
    /// Returns at once while an earlier tick is still running, the window is closing, the web
    /// feature is off or the operation semaphore is taken, so ticks never overlap.
    /// </summary>
    private async Task WebRemoteTickAsync()
    {
        if (webBusy || closing || !webOptions.Enabled || webClient is null || webCancellation is null || operation.CurrentCount == 0)
            return;
        webBusy = true;
        // The generation is remembered so that replies arriving after the web settings changed are
        // discarded rather than applied.
        var generation = webGeneration;
        var client = webClient;
        var token = webCancellation.Token;
        try
        {
            await EnsureWebRegistered(client, token);
            // A full poll happens once at least one second has passed; resetting webFullPollAt to
            // default forces the next tick to be full.
            var full = DateTime.UtcNow - webFullPollAt >= TimeSpan.FromSeconds(1);
            var snapshotKey = webSnapshotKey;
            JsonElement response;
            if (full)
            {
                var (snapshot, key, views) = await WebSnapshotAsync(token);
                snapshotKey = key;
                // Building the snapshot is awaited, so the state is checked again before anything
                // is sent.
                if (generation != webGeneration || closing || !webOptions.Enabled)
                    return;
                // Views travel only when the new snapshot key differs from the last one the server
                // accepted, otherwise null; playback and status are always sent.
                response = await client.SendAsync(new
                {
                    action = "poll",
                    version = AppVersion.Current,
                    capabilities = new
                    {
                        settings = webOptions.AllowSettings,
                        playback = webOptions.AllowPlayback,
                        output = webOptions.AllowOutput
                    },
                    snapshot = snapshotKey == webSnapshotKey ? null : views,
                    snapshotKey,
                    playback = snapshot.GetProperty("playback"),
                    status = snapshot.GetProperty("status")
                }, token);
                webFullPollAt = DateTime.UtcNow;
            }
            else
                response = await client.SendAsync(new { action = "receive" }, token);

            if (generation != webGeneration || !webOptions.Enabled || closing)
                return;
            if (!response.GetProperty("enabled").GetBoolean())
            {
                webTimer.Interval = 2000;
                WebStatus("A webes funkciót a superadmin kikapcsolta.");
                return;
            }
            // The timer drops to 250 ms only when some remote permission is on and the server asks
            // for exactly 250. Any other value, or a missing property, falls back to 2000 ms.
            webTimer.Interval = (webOptions.AllowPlayback || webOptions.AllowSettings || webOptions.AllowOutput) &&
                response.TryGetProperty("pollIntervalMs", out var interval) && interval.GetInt32() == 250 ? 250 : 2000;
            // The key is committed only after a good response, so a failed poll resends the views
            // next time.
            webSnapshotKey = snapshotKey;
            webPaired = response.GetProperty("paired").GetBoolean();
            var owner = webPaired ? response.GetProperty("owner").GetProperty("name").GetString() ?? "" : "";
            WebStatus(webPaired
                ? "Profilhoz társítva: " + owner + " · Utolsó kapcsolat: " + DateTime.Now.ToString("HH:mm:ss")
                : "Online; nincs profilhoz társítva. Kérj párosítási kódot.");
            // With no pending command, the tick only uploads thumbnails.
            if (response.GetProperty("command").ValueKind == JsonValueKind.Null)
            {
                await UploadWebThumbnailsAsync(response, client, token);
                return;
            }

            var command = response.GetProperty("command");
            var id = command.GetProperty("id").GetString();
            var success = false;
            string message;
            // Running the command holds the same semaphore whose free count is checked on entry
            // here and in Auto_Tick.
            await operation.WaitAsync(token);
            try
            {
                // The server confirms the command again right before it runs. A late revocation, a
                // settings change or a shutdown becomes a failed acknowledgement instead of an
                // execution.
                var authorization = await client.SendAsync(new { action = "authorize", id }, token);
                if (generation != webGeneration || !webOptions.Enabled || closing ||
                    !authorization.GetProperty("enabled").GetBoolean() ||
                    !authorization.GetProperty("authorized").GetBoolean())
                    throw new InvalidOperationException("A parancs időközben lejárt vagy visszavonták.");
                // Claim runs on webWorker with the normalized site and the numeric id. A false
                // result means this id was already processed, so a repeated delivery is
                // acknowledged as failed and not run twice; a non-numeric id makes long.Parse
                // throw, which is also reported in the ack.
                if (!await webWorker.RunAsync(() => webIdentity.Claim(
                        WebRemoteClient.NormalizeSite(webOptions.SiteUrl).AbsoluteUri, long.Parse(id)), token))
                    throw new InvalidOperationException("Már feldolgozott parancs; nem ismételtük meg.");
                await ExecuteWebCommandAsync(command.GetProperty("kind").GetString(), command.GetProperty("payload"), token);
                success = true;
                message = "Végrehajtva: " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the ack and ends up swallowed by the outer handler.
                throw;
            }
            catch (Exception error)
            {
                message = error.Message;
            }
            finally
            {
                operation.Release();
            }
            // The message is cut to at most 500 characters; for example, a 720-character error
            // sends only its first 500.
            await client.SendAsync(new { action = "ack", id, success, message = message.Substring(0, Math.Min(500, message.Length)) }, token);
            log.Write(success ? "Info" : "Warning", "Webes parancs #" + id + ": " + message);
            // Clearing the poll time makes the next tick send a fresh full snapshot showing the
            // command's effect.
            webFullPollAt = default;
            await UploadWebThumbnailsAsync(response, client, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            // Only failures from the current generation change state; stale ones from a replaced
            // connection are ignored. Clearing the key and poll time forces a full poll with views
            // once the connection recovers.
            if (generation == webGeneration)
            {
                webSnapshotKey = "";
                webFullPollAt = default;
                webTimer.Interval = 2000;
                WebStatus("Webes kapcsolat: " + failure.Message);
            }
        }
        finally
        {
            // Reset in finally so that an exception or early return never blocks later ticks.
            webBusy = false;
        }
    }

    private async Task ExecuteWebCommandAsync(string kind, JsonElement payload, CancellationToken token = default)
    {
        // The earlier value is restored rather than false, so nested calls keep the flag set until
        // the outermost call finishes.
        var previous = webCommandExecuting;
        webCommandExecuting = true;
        try
        {
            await HandleWebCommandCoreAsync(kind, payload, token);
        }
        finally
        {
            webCommandExecuting = previous;
        }
    }

    /// <summary>
    /// Built once per process, with one draft description for each entry of EffectLibrary.Names.
    /// </summary>
    private static readonly WebRemoteEffectDefinition[] webEffectDrafts = EffectLibrary.Names
        .Select(e => WebRemoteEffectDraft.Describe(e.Key, e.Value))
        .ToArray();

    private Task NewProject() => NewProjectAsync();

    private Task Save() => SaveAsync(false);

    private void ArtNetInputClicked(object? s, EventArgs e) => SelectPage("Art-Net bemenet");

    private void OutputMonitorClicked(object? s, EventArgs e) => SelectPage("Output monitor");

    private Task RefreshEditorViews()
    {
        BuildPages();
        webRefreshViews.Visible = false;
        return Task.CompletedTask;
    }

    private Task Blackout()
    {
        // The flag takes effect only through PublishCommand; ClearBlackout reverses it the same
        // way.
        blackout = true;
        PublishCommand();
        log.Write("Info", "BLACKOUT");
        return Task.CompletedTask;
    }

    private Task ClearBlackout()
    {
        blackout = false;
        PublishCommand();
        return Task.CompletedTask;
    }

    private void Help(object? s, EventArgs e) => OpenHelp();

    private void About(object? s, EventArgs e) => ShowAbout();

    private void ShortcutKey(object? sender, KeyEventArgs e)
    {
        // F1 is marked handled and its key press suppressed so the focused control does not also
        // act on it; other keys pass through untouched.
        if (e.KeyCode == Keys.F1)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            OpenHelp();
        }
    }

    /// <summary>
    /// Lines are only queued here, never written directly.
    /// </summary>
    private void Log(string line) => pendingLogs.Enqueue(line);

    private void Output_CheckedChanged(object? sender, EventArgs e)
    {
        // The updating flag keeps changes made by code from being treated as user actions.
        if (!updating)
        {
            // Live (non-dry-run) output needs a local IP; without one the switch is turned back
            // off before publishing, so the published state is off.
            if (output.Checked && !project.OutputSettings.DryRun && string.IsNullOrWhiteSpace(project.NetworkSettings.LocalIp))
            {
                output.Checked = false;
                Report("Válasszon aktív hálózati adaptert a Hálózat lapon.");
            }
            PublishCommand();
        }
    }
    private async void Dry_CheckedChanged(object? sender, EventArgs e)
    {
        if (!updating)
        {
            project.OutputSettings.DryRun = dryRun.Checked;
            await ExecuteAsync(ApplyAsync);
        }
    }
    private void Page_Changed(object? sender, EventArgs e) => OnEditorPageChanged();
    private void SettingsPage_Changed(object? sender, EventArgs e) => HighlightNavigation();
    private void RedrawPreviews(object? sender, EventArgs e) { foreach (var preview in previews) preview.RefreshFrame(); }
    /// <summary>
    /// The order is UI update, then remote handling, then schedule, each awaited before the next
    /// one starts.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        UpdateUi();
        await HandleRemoteAsync();
        await TickScheduleAsync();
    }
    private async void Auto_Tick(object? sender, EventArgs e)
    {
        // Autosave is skipped, not queued, while saving, closing or while the operation semaphore
        // is taken.
        if (!saving && !closing && operation.CurrentCount > 0)
            await ExecuteAsync(AutosaveAsync);
    }

    private async void ValidationTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped first so each start triggers exactly one validation.
        validationTimer.Stop();
        await ExecuteAsync(async () =>
        {
            // Validation runs on a copy away from the UI thread, and the list is refilled
            // afterwards with each severity's converter text.
            var snapshot = await CooperativeSnapshot.CopyAsync(project, default, false);
            var issues = await Task.Run(() => ProjectValidator.Validate(snapshot));
            validation.Items.Clear();
            foreach (var issue in issues)
                validation.Items.Add(TypeDescriptor.GetConverter(typeof(Severity)).ConvertToString(issue.Severity) + ": " + issue.Message);
        });
    }

    private async void Initialize_Click(object? s, EventArgs e) => await ExecuteAsync(InitializeAsync);

    /// <summary>
    /// Returns true when the node's applied configuration cannot be confirmed as current. That is
    /// the case with no node id, no sighting within 5 seconds, a config hash that differs from the
    /// controller's (compared ignoring case), or a state of applying or invalid configuration.
    /// </summary>
    private bool NodeUnconfirmed(Controller controller)
    {
        var observation = nodeRegistry?.Snapshot
            .FirstOrDefault(o => o.ControllerId == controller.Id);
        var current = controller.Node.NodeId.HasValue &&
            observation?.LastSeen is { } seen && DateTimeOffset.UtcNow - seen <= TimeSpan.FromSeconds(5) &&
            string.Equals(observation.Status?.ConfigHash, NodeConfiguration.Hash(controller.Node.Config),
                StringComparison.OrdinalIgnoreCase);
        // When current is true the observation is non-null, so its State is read only in that
        // case.
        return !current || observation.State is NodeState.UPDATING or NodeState.CONFIG_MISMATCH;
    }

    internal static Color AppColor(string hex)
    { var c = EffectLibrary.ParseColor(hex); return Color.FromArgb(c.R, c.G, c.B); }
    /// <summary>
    /// Gives uppercase RRGGBB without alpha; for example, Color(255,16,0) gives FF1000.
    /// </summary>
    internal static string AppHex(Color c) => $"{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Walks depth-first, yielding each parent before its children and leaving out the root itself.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var inner in Descendants(child)) yield return inner;
        }
    }

    internal static void ClipDragOver(object? sender, DragEventArgs e)
    {
        // A tile with a sequence index of 0 or more moves; a negative index copies.
        e.Effect = e.Data?.GetData(typeof(ClipDragData)) is ClipDragData data
            ? (data.SequenceIndex >= 0 ? DragDropEffects.Move : DragDropEffects.Copy) : DragDropEffects.None;
    }

    internal static void RefreshClip(ClipTile tile, int sequence, Cue cue)
    {
        // The sequence number is zero-based, so index 4 is shown as 05.
        tile.Caption = $"{sequence + 1:00}  {cue.Name}";
        tile.Detail = $"▶ {cue.TotalDuration:F1} s   Fade {cue.FadeIn:F1}/{cue.FadeOut:F1}";
        tile.DragData = new ClipDragData(cue.SourceId, cue.Type, sequence);
        tile.Invalidate();
    }

    /// <summary>
    /// The old image is disposed only after the new one is set, so the box never holds a disposed
    /// bitmap.
    /// </summary>
    internal static void ReplaceImage(PictureBox target, Bitmap value)
    {
        var previous = target.Image;
        target.Image = value;
        previous?.Dispose();
    }

    /// <summary>
    /// Polls the engine every 40 ms for up to 6 seconds until any texture pixel is non-black, then
    /// throws with the engine error if all pixels are still black.
    /// </summary>
    private async Task SpatialInitializationAsync()
    {
        var total = engine.Mapping.Width * engine.Mapping.Height;
        var spatial = new PixelColor[total];
        var texture = new PixelColor[SpatialFrameProjection.Width * SpatialFrameProjection.Height];
        var deadline = DateTime.UtcNow.AddSeconds(6);
        do
        {
            await Task.Delay(40);
            engine.CopySpatialFrame(spatial, texture);
        } while (!texture.Any(c => c.R > 0 || c.G > 0 || c.B > 0) && DateTime.UtcNow < deadline);
        if (!texture.Any(c => c.R > 0 || c.G > 0 || c.B > 0))
            throw new InvalidOperationException("A felületi kép fekete: " + engine.Status.Error);
        foreach (var preview in settingsPages.SelectedTab.Controls.Find("SpatialPreview", true).OfType<SpatialPreview>())
            preview.RefreshFrame();
        await Task.Delay(50);
    }

    private sealed record MappingChoice(VideoMapping Value)
    {
        /// <summary>
        /// Stretch and Fit have their own labels; every other mapping value shows the third label.
        /// </summary>
        public override string ToString() => Value switch
        {
            VideoMapping.Stretch => "Nyújtás",
            VideoMapping.Fit => "Arányos beillesztés",
            _ => "Kitöltés / vágás"
        };
    }
}
