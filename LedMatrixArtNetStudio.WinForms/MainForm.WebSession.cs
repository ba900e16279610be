/*
 * Two jobs of the main window live here. The first is a self-check that swaps in a cloned project
 * with spatial surfaces, renders the spatial and designer pages, saves screenshots and project
 * files into a folder, checks counts, and then restores the original project. The second is the
 * web remote link. It builds the pairing and permission page, starts and stops a session guarded
 * by a per-installation named mutex, and captures snapshots of catalog, board, playback and
 * thumbnails for the service. The session state is shared: webClient, webCancellation,
 * webGeneration, webRegistered and the webThumbnails cache with its cursor. Thumbnail hashes
 * produced by WebSources are what UploadWebThumbnailsAsync later matches against the service's
 * missing list.
 */
using System.Diagnostics;
using System.Reflection;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Every stage writes a PNG or JSON file into directory, and any failed expectation throws
    /// InvalidOperationException. The finally block always puts back the original project,
    /// reapplies it and rebuilds the pages, even when a check throws halfway.
    /// </summary>
    private async Task SpatialLayoutSmokeAsync(string directory)
    {
        var original = project;
        try
        {
            // The converter is registered before the save and load round-trips below.
            HungarianEnumConverter.Register();
            // Only the clone is mutated from here on, so the user's project, kept in original, is
            // untouched until the finally block reinstates it. The checks below are counted for the
            // eight-strip demo, so the four-strip feature-test project is swapped for the demo.
            project = featureSmokeTest ? StudioProject.Demo() : ProjectStorage.Clone(project);
            // One enabled surface is bound to every strip, so the preview is expected to hold one
            // point for each pixel of every strip.
            project.SpatialScene = new SpatialScene
            {
                Enabled = true,
                Surfaces = [new SpatialSurface
                {
                    Name = "Karácsonyfa – próba",
                    Bindings = project.Strips.Select(s => new SpatialBinding { StripId = s.Id }).ToList()
                }]
            };
            // The order matters: the engine gets the scene first, then the settings pages are
            // rebuilt and the spatial page selected, then a frame is rendered. The preview check
            // needs both the page controls and engine.Spatial to exist.
            await ApplyAsync(); BuildPages(); SelectPage("Térbeli elrendezés"); await SpatialInitializationAsync();
            var preview = settingsPages.SelectedTab!.Controls.Find("SpatialPreview", true).OfType<SpatialPreview>().Single();
            // Example: strips of 100 and 50 pixels require PointCount to be exactly 150.
            if (preview.PointCount != project.Strips.Sum(s => s.PixelCount) || engine?.Spatial is null)
                throw new InvalidOperationException("Hibás térbeli előnézet.");
            preview.RefreshFrame();
            using (var bitmap = new Bitmap(settingsWindow!.Width, settingsWindow.Height))
            {
                settingsWindow.DrawWithChildren(bitmap, new(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, "spatial-layout.png"));
            }
            // After Invalidate, the 50 ms wait gives the control a chance to repaint in UV mode
            // before it is captured.
            preview.UvView = true; preview.Invalidate(); await Task.Delay(50);
            using (var bitmap = new Bitmap(preview.Width, preview.Height))
            { preview.DrawWithChildren(bitmap, new(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(directory, "spatial-uv.png")); }
            // applySpatialDraft is the delegate left by the page builder. It is invoked with the
            // null-forgiving operator, so it must have been set by BuildPages above.
            await applySpatialDraft!(); await Task.Delay(50);
            if (!project.SpatialScene.Enabled) throw new InvalidOperationException("A térbeli szerkesztő nem alkalmazta a jelenetet.");
            var path = Path.Combine(directory, "spatial-project.json");
            await ProjectStorage.SaveAsync(project, path);
            var loaded = await ProjectStorage.LoadAsync(path);
            // The single-surface save is expected to reload as file version 4. The multi-surface,
            // shared-projection save further down is expected to reload as 5.
            if (loaded.ProjectFileVersion != 4 || !loaded.SpatialScene.Enabled) throw new InvalidOperationException("Hibás térbeli projektmentés.");
            project.SpatialScene.Surfaces[0].Shape = SurfaceShape.Sphere;
            await ApplyAsync(); BuildPages(); SelectPage("Térbeli elrendezés"); await SpatialInitializationAsync();
            using (var bitmap = new Bitmap(settingsWindow.Width, settingsWindow.Height))
            {
                settingsWindow.DrawWithChildren(bitmap, new(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, "spatial-sphere-surface.png"));
            }
            // Each strip gets a fresh binding. The first four go to the sphere, the next two to
            // the rectangle and the rest to the tunnel. The list counts checked at the end (2,
            // then 6 with 4 checked) match a project of eight strips split 4/2/2.
            var bindings = project.Strips.Select(s => new SpatialBinding { StripId = s.Id }).ToArray();
            project.SpatialScene.Surfaces =
            [
                new() { Name = "Gömb", Shape = SurfaceShape.Sphere, OffsetX = -3, Bindings = [.. bindings.Take(4)] },
                new() { Name = "Téglalap", Shape = SurfaceShape.Rectangle, Width = 2, Height = 2, OffsetX = 0, RotationY = -15, Bindings = [.. bindings.Skip(4).Take(2)] },
                new() { Name = "Alagút", Shape = SurfaceShape.Tunnel, RoofRadius = .75, WallHeight = .5, Depth = 3, OffsetX = 3, RotationY = 20, Bindings = [.. bindings.Skip(6)] }
            ];
            project.SpatialScene.SharedProjection = true;
            await ApplyAsync(); BuildPages(); SelectPage("Térbeli elrendezés"); await SpatialInitializationAsync();
            using (var bitmap = new Bitmap(settingsWindow.Width, settingsWindow.Height))
            {
                settingsWindow.DrawWithChildren(bitmap, new(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, "spatial-multi-surface.png"));
            }
            await ProjectStorage.SaveAsync(project, Path.Combine(directory, "spatial-multi-project.json"));
            if ((await ProjectStorage.LoadAsync(Path.Combine(directory, "spatial-multi-project.json"))).ProjectFileVersion != 5)
                throw new InvalidOperationException("A többalakzatos jelenet mentése hibás.");
            // PixelsPerPort is set directly without ApplyAsync, and the rebuilt designer table
            // must then have exactly three rows.
            project.Design.PixelsPerPort = 10000;
            BuildPages(); SelectPage("Tervező"); await Task.Delay(100);
            var designer = tabs.SelectedTab!;
            if (designer.Text != "Tervező" || designer.Controls.Find("DesignerTable", true).OfType<DataGridView>().Single().Rows.Count != 3)
                throw new InvalidOperationException("Hibás Tervező oldal / mennyiségi tábla.");
            // The designer sits in the main window's tabs rather than the settings window, so the
            // whole form is captured.
            using (var bitmap = new Bitmap(Width, Height))
            {
                this.DrawWithChildren(bitmap, new(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory, "designer.png"));
            }
            SelectPage("Térbeli elrendezés");
            var list = settingsPages.SelectedTab!.Controls.Find("SpatialSurfaces", true).OfType<ListBox>().Single();
            var available = settingsPages.SelectedTab.Controls.Find("SpatialOutputs", true).OfType<CheckedListBox>().Single();
            // Selecting the rectangle repopulates the output list. Only two items are expected,
            // its own two strips, because every other strip is already bound to another surface.
            list.SelectedIndex = 1;
            if (available.Items.Count != 2)
                throw new InvalidOperationException("A már más alakzathoz rendelt szalag újra választható.");
            // Unchecking both rectangle strips frees them. The 200 ms wait gives the page time to
            // update the preview before the point count is read.
            for (int index = 0; index < available.Items.Count; index++) available.SetItemChecked(index, false);
            await Task.Delay(200);
            // A surface that lost all its strips must not empty the preview, because the other
            // surfaces still have LEDs.
            if (settingsPages.SelectedTab.Controls.Find("SpatialPreview", true).OfType<SpatialPreview>().Single().PointCount == 0)
                throw new InvalidOperationException("A részleges szalag-hozzárendelés elrejtette a többi alakzat LED-jeit.");
            // Back on the sphere, six strips are expected (its own four plus the two freed ones),
            // and four of them should still be checked.
            list.SelectedIndex = 0;
            if (available.Items.Count != 6 || available.CheckedItems.Count != 4)
                throw new InvalidOperationException("A feloldott szalag vagy az alakzat-hozzárendelés elveszett.");
        }
        finally { project = original; await ApplyAsync(); BuildPages(); SelectPage("Cue rács"); }
    }

    /// <summary>
    /// At most four thumbnails are refreshed per call, visited round-robin through
    /// webThumbnailCursor, and the loop stops early once 40 ms have passed. It always returns a
    /// descriptor for every board source, carrying whatever hash is currently cached.
    /// </summary>
    private object[] WebSources(WebRemoteBoardSnapshot board, StudioProject media, CancellationToken token)
    {
        // Cache entries for sources that left the board are dropped, so the cache only holds
        // current items. Guid.Parse throws on an Id that is not a GUID.
        var ids = board.Sources.Select(item => Guid.Parse(item.Id)).ToHashSet();
        foreach (var id in webThumbnails.Keys.Where(id => !ids.Contains(id)).ToArray())
            webThumbnails.TryRemove(id, out _);
        var effects = media.Effects.ToDictionary(item => item.Id);
        var videos = media.Videos.ToDictionary(item => item.Id);
        var timer = Stopwatch.StartNew();
        // Math.Min keeps the loop from running when the board is empty, which also avoids a modulo
        // by zero. Example: with ten sources and the cursor at 8, the call visits 8, 9, 0 and 1.
        for (var attempt = 0; attempt < Math.Min(4, board.Sources.Count); attempt++)
        {
            token.ThrowIfCancellationRequested();
            // The cursor is post-incremented and reset to 0 once it reaches the count. The modulo
            // still keeps the index in range if the board shrank since the last call.
            var source = board.Sources[webThumbnailCursor++ % board.Sources.Count];
            if (webThumbnailCursor >= board.Sources.Count)
                webThumbnailCursor = 0;
            var id = Guid.Parse(source.Id);
            effects.TryGetValue(id, out var effect);
            videos.TryGetValue(id, out var video);
            // The cache key is built from what the picture depends on: the effect type plus its
            // serialized parameters, or the video's stored thumbnail, or an empty string. The JPEG
            // is decoded again only when that key changes.
            var content = (effect is null
                ? video?.ThumbnailBase64 ?? ""
                : effect.EffectType + JsonSerializer.Serialize(effect.Parameters, ProjectStorage.Options));
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
            if (!webThumbnails.TryGetValue(id, out var cached) || cached.Key != key)
            {
                var jpeg = WebRemoteThumbnail.Decode(effect, video);
                // An empty JPEG stores an empty hash and empty data. UploadWebThumbnailsAsync
                // skips such entries because it requires non-empty Base64.
                var hash = jpeg.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant();
                webThumbnails[id] = (key, hash, jpeg.Length == 0 ? "" : Convert.ToBase64String(jpeg));
            }
            // The budget is checked after the work, so at least one source is processed per call
            // even when encoding is slow.
            if (timer.ElapsedMilliseconds >= 40)
                break;
        }
        // A source with no cache entry yet reports the default tuple's hash until a later call
        // encodes it.
        return board.Sources.Select(source =>
        {
            var id = Guid.Parse(source.Id);
            webThumbnails.TryGetValue(id, out var image);
            return new
            {
                source.Id,
                source.Kind,
                source.Name,
                thumbnailHash = image.Hash
            };
        }).ToArray();
    }

    /// <summary>
    /// Nothing happens unless the reply carries missingThumbnails. At most eight distinct hashes
    /// are sent per reply, and the rest wait for later replies that still list them.
    /// </summary>
    private async Task UploadWebThumbnailsAsync(JsonElement response, WebRemoteClient client, CancellationToken token)
    {
        if (!response.TryGetProperty("missingThumbnails", out var missing)) return;
        var wanted = missing.EnumerateArray().Select(hash => hash.GetString()).ToHashSet();
        var uploads = webThumbnails.Values
            .Where(item => wanted.Contains(item.Hash) && item.Base64.Length > 0)
            .DistinctBy(item => item.Hash)
            .Take(8)
            .Select(item => new { hash = item.Hash, data = item.Base64 })
            .ToArray();
        if (uploads.Length > 0)
            await client.SendAsync(new { action = "thumbnails", images = uploads }, token);
    }

    /// <summary>
    /// The message is kept in webMessage so a rebuilt page's label starts with the latest text. The
    /// label itself is only touched while it is alive.
    /// </summary>
    private void WebStatus(string text)
    {
        webMessage = text;
        if (webStatus is not null && !webStatus.IsDisposed)
            webStatus.Text = text;
    }

    /// <summary>
    /// The identity is loaded lazily, and not at all in self-check mode. When Load reports a newly
    /// created identity, a saved Enabled flag is switched off and persisted. A load failure also
    /// disables the link and shows the error.
    /// </summary>
    private void BuildWebRemotePage()
    {
        var page = Page("Webes kapcsolat");
        if (webIdentity is null && !smokeTest)
        {
            try
            {
                webIdentity = WebRemoteIdentity.Load();
                if (webIdentity.Created && webOptions.Enabled)
                {
                    webOptions.Enabled = false;
                    webOptions.Save();
                }
            }
            catch (Exception exception)
            {
                webOptions.Enabled = false;
                WebStatus("A webes azonosító nem olvasható: " + exception.Message);
            }
        }
        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        var enabled = new CheckBox { Text = "Webes profilkapcsolat és parancsfogadás engedélyezve", AutoSize = true, Checked = webOptions.Enabled };
        var settings = new CheckBox { Text = "Beállítások módosítása a profilból", AutoSize = true, Checked = webOptions.AllowSettings };
        var playback = new CheckBox { Text = "Lejátszás, effektek, cue-k és blackout vezérlése", AutoSize = true, Checked = webOptions.AllowPlayback };
        var hardware = new CheckBox { Text = "Art-Net kimenet és hálózati / fizikai kiosztási beállítások távoli vezérlése", AutoSize = true, Checked = webOptions.AllowOutput };
        var identity = new TextBox { Width = 430, ReadOnly = true, Text = webIdentity?.InstallationId ?? "Teszt / nem elérhető" };
        webPairCode = new TextBox { Width = 430, ReadOnly = true };
        webQr = new PictureBox { Width = 280, Height = 280, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        // The QR bitmap is disposed together with its picture box.
        webQr.Disposed += (_, _) => webQr.Image?.Dispose();
        webStatus = new Label { AutoSize = true, MaximumSize = new Size(850, 0), Padding = new Padding(0, 10, 0, 10), Text = webMessage };
        body.Controls.Add(Note("A funkcióhoz a weboldali superadminnak is élesítenie kell a szolgáltatást. A kapcsolat csak kifelé, HTTPS-en működik. Kikapcsolva nincs automatikus hálózati kapcsolat. A program licenckezelését ez nem módosítja."));
        body.Controls.Add(enabled);
        body.Controls.Add(settings);
        body.Controls.Add(playback);
        body.Controls.Add(hardware);
        // Permissions only count when the link is enabled, and output control also needs settings
        // control. Example: enabled with settings off and hardware on saves AllowOutput as false.
        // Any running session is stopped before the new values take effect and restarted after
        // them.
        body.Controls.Add(Button("Kapcsolati beállítások alkalmazása", async () =>
        {
            webOptions.Enabled = enabled.Checked;
            webOptions.AllowSettings = enabled.Checked && settings.Checked;
            webOptions.AllowPlayback = enabled.Checked && playback.Checked;
            webOptions.AllowOutput = enabled.Checked && hardware.Checked;
            if (!webOptions.AllowSettings)
                webOptions.AllowOutput = false;
            webOptions.Save();
            StopWebRemote();
            if (webOptions.Enabled)
            {
                // Unchecking here also fires CheckedChanged, which clears the three permission
                // boxes on screen. The saved flags were already captured above. Enabled is
                // persisted as true only after the local confirmation, which also checks the
                // boxes again as saved; a refusal saves it as false.
                enabled.Checked = false;
                WebStatus("A beállítások elmentődtek. A távoli beküldött módosításhoz most külön helyben megjelenített megerősítés szükséges.");
                var confirmed = MessageBox.Show(this, "Az engedélyezett parancsfogadásnál weboldalit ismeretlen késleltetéssel közvetített, időbélyeg nélküli kérés is érvényesíthető, így egy kifogott kérés később, más elrendezésnél is végrehajtódhat. Csak olyan saját állomáson, megbízható webes fiókkal használd, amelynél tudatosan elfogadod ezt az időmentesség-kezelési korlátot. Jelenleg nincs hatékony visszavonás.", "Távoli beállítás-módosítás engedélyezése", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
                if (confirmed)
                {
                    webOptions.Enabled = true;
                    webOptions.Save();
                    enabled.Checked = true; settings.Checked = webOptions.AllowSettings; playback.Checked = webOptions.AllowPlayback; hardware.Checked = webOptions.AllowOutput;
                }
                else
                {
                    webOptions.Enabled = false;
                    webOptions.Save();
                    WebStatus("A beállítás elmentődött. A távoli hálózati kapcsolat ki van kapcsolva, mert nem lett megerősítve.");
                }
            }
            else
            {
                WebStatus(webOptions.AllowSettings ? "A beállítások elmentődtek; a webes profilkapcsolat ki van kapcsolva." : "A beállítások elmentődtek; minden webes parancs ki van kapcsolva.");
            }
            // Application settings are saved separately from webOptions.Save, after either branch.
            appSettings.Save();
            if (webOptions.Enabled) StartWebRemote();
        }));
        // Clearing the master box clears the permission boxes, mirroring the rule applied when the
        // options are saved.
        enabled.CheckedChanged += (_, _) =>
        {
            if (!enabled.Checked)
            {
                settings.Checked = false;
                playback.Checked = false;
                hardware.Checked = false;
            }
        };
        body.Controls.Add(new Label { Text = "Egyedi telepítési azonosító", AutoSize = true });
        body.Controls.Add(identity);
        body.Controls.Add(Button("Azonosító másolása", () => { Clipboard.SetText(identity.Text); return Task.CompletedTask; }));
        body.Controls.Add(Button("Új párosítási kód és QR-kód (15 perc)", CreateWebPairAsync));
        body.Controls.Add(new Label { Text = "Egyszer használható párosítási kód", AutoSize = true });
        body.Controls.Add(webPairCode);
        body.Controls.Add(Button("Párosítási kód másolása", () => { Clipboard.SetText(webPairCode.Text); return Task.CompletedTask; }));
        body.Controls.Add(webQr);
        body.Controls.Add(Button("Társítás leválasztása a profilról", UnlinkRemoteAsync));
        body.Controls.Add(webStatus);
        body.Controls.Add(Note("A weben: Saját profil → Telepített alkalmazásaim. A QR-kód megnyitja a társítási oldalt; belépés után a Társítás gombbal add hozzá. Az azonosító önmagában nem elég, a párosítási kódot is meg kell adni. A QR-kódban nincs eszközhitelesítési titok. A konfiguráció alkalmazása leállítja az Art-Net kimenetet; a webes kimenetindításhoz külön helyi engedély szükséges."));
        // Padding here is the form's own, since it is unqualified. Each control keeps at least 320
        // px of width. The same sizing is applied once right away because Resize may not fire for
        // the initial size.
        body.Resize += (_, _) => { foreach (Control control in body.Controls) control.Width = Math.Max(320, body.ClientSize.Width - Padding.Horizontal); };
        page.Controls.Add(body);
        foreach (Control control in body.Controls) control.Width = Math.Max(320, body.ClientSize.Width - Padding.Horizontal);
    }

    /// <summary>
    /// The tick handler is attached once. The session is not started in self-check mode.
    /// </summary>
    private void InitializeWebRemote()
    {
        webTimer.Tick += async (_, _) => await WebRemoteTickAsync();
        if (!smokeTest) StartWebRemote();
    }
    /// <summary>
    /// Without the enabled flag nothing is created. The Local mutex named by installation id lets
    /// only one window in the session run the link. WaitOne(0) never blocks, and an abandoned mutex
    /// counts as acquired.
    /// </summary>
    private void StartWebRemote()
    {
        if (!webOptions.Enabled) { WebStatus("A webes kapcsolat ki van kapcsolva."); return; }
        try
        {
            webIdentity ??= WebRemoteIdentity.Load();
            webMutex = new Mutex(false, "Local\\LEDStudio-WebRemote-" + webIdentity.InstallationId);
            bool owned;
            try { owned = webMutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                webMutex.Dispose();
                webMutex = null;
                WebStatus("A webes kapcsolatot már egy másik programablak kezeli.");
                return;
            }
            webMutexOwned = true;
            // Client, cancellation source, registration flag and generation are all reset
            // together, so the timer always starts against a new session. Any failure runs
            // StopWebRemote to release whatever was already created.
            webClient = new WebRemoteClient(webOptions.SiteUrl, webIdentity.InstallationId, webIdentity.Secret);
            webCancellation = new CancellationTokenSource();
            webRegistered = false;
            webGeneration++;
            webTimer.Start();
            WebStatus("Kapcsolódás a webes szolgáltatáshoz…");
        }
        catch (Exception exception)
        {
            StopWebRemote();
            WebStatus(exception.Message);
        }
    }
    private void StopWebRemote()
    {
        // Bumping webGeneration first means any value captured under the previous session no
        // longer matches. The mutex is released only when this window owns it, and is then
        // disposed in every case.
        webGeneration++;
        webTimer.Stop();
        webCancellation?.Cancel();
        webCancellation?.Dispose();
        webCancellation = null;
        webClient?.Dispose();
        webClient = null;
        webRegistered = false;
        if (webMutex is not null)
        {
            if (webMutexOwned) webMutex.ReleaseMutex();
            webMutexOwned = false;
            webMutex.Dispose();
            webMutex = null;
        }
        WebStatus("A webes kapcsolat ki van kapcsolva.");
    }
    /// <summary>
    /// The catalog, the media copy and the playback fields are read from live state before the
    /// background step.
    /// </summary>
    private async Task<(JsonElement Catalog, string Signature, Dictionary<string, JsonElement> Content)> WebSnapshotAsync(CancellationToken token)
    {
        var catalog = WebRemoteCatalog.Capture(project, webOptions.AllowSettings, webOptions.AllowOutput);
        var media = await CooperativeSnapshot.CopyAsync(new StudioProject
        {
            Effects = project.Effects,
            Videos = project.Videos,
            Cues = project.Cues,
            Shows = project.Shows
        }, token);
        var playbackStatus = engine?.Status;
        // Example: in Show mode with SequenceIndex 0, sequence becomes 1. If the engine status is
        // null, show is null and sequence is (−1)+1 = 0. When not in Show mode, or when stopped,
        // show is −1 and sequence is 0.
        var playback = new
        {
            mode = mode.ToString(),
            playing,
            stopped,
            blackout,
            output = output.Checked,
            show = mode == PlaybackMode.Show && !stopped ? playbackStatus?.ShowIndex : -1,
            sequence = mode == PlaybackMode.Show && !stopped ? (playbackStatus?.SequenceIndex ?? -1) + 1 : 0,
            elapsed = playbackStatus?.Elapsed ?? 0,
            remaining = playbackStatus?.Remaining ?? 0,
            current = playbackStatus?.CurrentCue ?? "",
            next = playbackStatus?.NextCue ?? "",
            fps = playbackStatus?.Fps ?? 0,
            error = playbackStatus?.Error ?? ""
        };
        var name = project.Name;
        var text = $"{(playing && !stopped ? "Lejátszás" : "Szünet / leállítva")} · blackout {(blackout ? "BE" : "KI")} · kimenet {(output.Checked ? "BE" : "KI")}";
        // The board, thumbnails and serialization run on webWorker; CaptureWebState returns the
        // full state (with playback and the status text), the hash of its content fields and
        // those fields.
        return await webWorker.RunAsync(() => CaptureWebState(media, catalog, name, text, playback, token), token);
    }
    /// <summary>
    /// The refresh button is revealed first. A failure while syncing the local cue board or show
    /// page is logged as a warning and never reaches the caller.
    /// </summary>
    private async Task WebContentChangedAsync(CancellationToken token)
    {
        if (webRefreshViews is not null)
        {
            webRefreshViews.Visible = true;
            webRefreshViews.Text = "További szerkesztőnézetek frissítése";
        }
        try
        {
            if (syncWebCueBoard is not null)
                await syncWebCueBoard(token);
            syncWebShowPage?.Invoke();
        }
        catch (Exception exception)
        {
            log.Write("Warning", "A helyi cue-nézet frissítése nem sikerült: " + exception.Message);
        }
    }
    /// <summary>
    /// Registration runs once per session, since webRegistered is reset on start and stop. Clearing
    /// webSnapshotKey and webFullPollAt makes the next snapshot count as new. If the service
    /// reports the feature disabled, the exception leaves webRegistered false, so a later call
    /// registers again.
    /// </summary>
    private async Task EnsureWebRegistered(WebRemoteClient client, CancellationToken token)
    {
        if (webRegistered) return;
        webSnapshotKey = "";
        webFullPollAt = DateTime.MinValue;
        webTimer.Interval = 2000;
        var response = await client.SendAsync(new
        {
            action = "register",
            name = Environment.MachineName,
            version = AppVersion.Current,
            platform = "Windows"
        }, token);
        if (!response.GetProperty("enabled").GetBoolean())
            throw new InvalidOperationException("A webes funkciót a superadmin még nem élesítette.");
        webRegistered = true;
    }
}
