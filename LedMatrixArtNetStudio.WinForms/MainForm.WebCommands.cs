/*
 * Dispatches one remote command by its kind string, checks the matching local permission flag, and
 * then changes the project, output or playback state. Edits to effects, grids and settings follow
 * the same pattern. A copy of the project is built, and its revision is recorded. The change is
 * computed on that copy through webWorker. After the await, the copy's revision is compared with
 * the live project's, so a concurrent edit is refused. The result is then swapped in, refreshed
 * and autosaved, and the old references are put back and the error rethrown if any of those steps
 * fails.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using LedMatrixArtNetStudio.ArtNet;
using LedMatrixArtNetStudio.Core;
using LedMatrixArtNetStudio.Effects;

namespace LedMatrixArtNetStudio.WinForms;

public sealed partial class MainForm : Form
{
    private async Task HandleWebCommandCoreAsync(string kind, JsonElement payload, CancellationToken token)
    {
        // The generation is captured on entry. EnsureCurrent then fails the command as cancelled
        // once webGeneration differs from it, as well as when the token is cancelled.
        var generation = webGeneration;

        void EnsureCurrent()
        {
            token.ThrowIfCancellationRequested();
            if (generation != webGeneration)
                throw new OperationCanceledException(token);
        }

        EnsureCurrent();
        if (kind == "effect.create")
        {
            if (!webOptions.AllowSettings)
                throw new InvalidOperationException("Az effektszerkesztés helyben tiltott.");
            // The client must send the catalog revision it last saw. A mismatch means the project
            // changed since then, so the effect is not added.
            if (payload.GetProperty("revision").GetString() != WebRemoteCatalog.Capture(
                    project, true, webOptions.AllowOutput).Revision)
                throw new InvalidOperationException("A projekt közben megváltozott. Frissítsd az állapotot.");
            var type = payload.GetProperty("type").GetString()!;
            if (!EffectLibrary.Names.TryGetValue(type, out var defaultName))
                throw new ArgumentException("Ismeretlen effekt.");
            payload.TryGetProperty("draft", out var draft);
            var effect = WebRemoteEffectDraft.Create(type, defaultName, draft);
            // The effect is added before the refresh so the refresh sees it. If the refresh or the
            // autosave fails, it is removed again and the display is refreshed without it.
            project.Effects.Add(effect);
            try
            {
                await RefreshShowContentAsync(token);
                await AutosaveAsync();
            }
            catch (Exception failure)
            {
                project.Effects.Remove(effect);
                // No token is passed here, unlike the forward path, so the restore does not take
                // the request's cancellation token.
                await RefreshShowContentAsync();
                // Rethrowing through ExceptionDispatchInfo keeps the original exception's stack
                // trace rather than starting a new one at the catch.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            await WebContentChangedAsync(token);
        }
        else if (kind is "show.create" or "show.options" or "cue.add" or "cue.move"
                 or "cue.remove" or "cue.update")
        {
            if (!webOptions.AllowSettings)
                throw new InvalidOperationException("A rácsszerkesztés helyben tiltott.");
            // The original project reference and its cue and show collections are kept. This
            // allows detecting a swapped project and restoring the collections on failure.
            var oldProject = project;
            var oldCues = project.Cues;
            var oldShows = project.Shows;
            // Only effects, videos, cues and shows are carried into the source of the copy. The
            // third CopyAsync argument is always false on this path.
            var candidateSource = new StudioProject
            {
                Effects = project.Effects,
                Videos = project.Videos,
                Cues = project.Cues,
                Shows = project.Shows
            };
            var candidate = await CooperativeSnapshot.CopyAsync(candidateSource, token, false);
            // The revision is taken from the copy before the edit. It is compared against the live
            // project once the worker returns.
            var revision = WebRemoteBoard.Capture(candidate).Revision;
            var updated = await webWorker.RunAsync(() => ApplyWebBoard(
                candidate, kind, payload), token);
            EnsureCurrent();
            // A different project object or a changed board revision means another edit landed
            // during the await. Applying `updated` then would overwrite that edit.
            if (!ReferenceEquals(project, oldProject) ||
                WebRemoteBoard.Capture(project).Revision != revision)
            {
                throw new InvalidOperationException(
                    "A projekt közben megváltozott. Frissítsd az állapotot.");
            }
            // The on-air guard applies only while a show is actually playing in Show mode. A
            // paused or stopped show can be edited freely.
            if (mode == PlaybackMode.Show && !stopped && playing)
            {
                var before = WebRemoteBoard.Capture(project).Shows
                    .ElementAtOrDefault(onAirShowIndex);
                var after = WebRemoteBoard.Capture(updated).Shows
                    .ElementAtOrDefault(onAirShowIndex);
                // The edit is refused if the payload names the on-air show. It is also refused if
                // the serialized board of that show differs between before and after, as when cues
                // shared with another show are changed. ElementAtOrDefault yields null for an
                // out-of-range index, and both sides then serialize equal.
                if ((payload.TryGetProperty("show", out var selected) &&
                        selected.GetInt32() == onAirShowIndex) ||
                    JsonSerializer.Serialize(before) != JsonSerializer.Serialize(after))
                {
                    throw new InvalidOperationException(
                        "A kijátszott show rácsa futás közben nem szerkeszthető. Másik show-t szerkeszthetsz, " +
                        "ha nem változtatja a közösen használt aktív cue-kat; az aktív show-hoz előbb állítsd le a lejátszást.");
                }
            }
            try
            {
                // Only the cue and show collections are replaced. Other project fields keep their
                // current values.
                project.Cues = updated.Cues;
                project.Shows = updated.Shows;
                await RefreshShowContentAsync(token);
                await AutosaveAsync();
            }
            catch (Exception failure)
            {
                project.Cues = oldCues;
                project.Shows = oldShows;
                await RefreshShowContentAsync();
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            await WebContentChangedAsync(token);
        }
        else
        if (kind == "settings.patch")
        {
            if (!webOptions.AllowSettings)
                throw new InvalidOperationException("A beállításmódosítás helyben tiltott.");
            var changes = payload.GetProperty("changes");
            // A change set is hot when every key is Name or lies under Effects., Cues. or Shows.
            // An empty changes object also counts as hot, because All is true on no elements.
            var hot = changes.EnumerateObject().All(c =>
                c.Name == "Name" || c.Name.StartsWith("Effects.") ||
                c.Name.StartsWith("Cues.") || c.Name.StartsWith("Shows."));
            // && binds tighter than ||, so this reads (!hot && output on) || (!hot && playing and
            // not stopped). For example, a non-hot change with output off and playback stopped
            // passes.
            if (!hot && output.Checked || !hot && playing && !stopped)
            {
                throw new InvalidOperationException(
                    "Ez a beállítás motor-újraépítést igényel. A folyamatos kijátszás védelmében " +
                    "előbb állítsd le a lejátszást és kapcsold ki a kimenetet. Az effektparaméterek futás közben is módosíthatók.");
            }
            // Even hot cue or show timing changes are refused while a show plays. Effect
            // parameters and the name stay editable.
            if (mode == PlaybackMode.Show && playing && !stopped &&
                changes.EnumerateObject().Any(c => c.Name.StartsWith("Cues.") || c.Name.StartsWith("Shows.")))
                throw new InvalidOperationException("A futó show időzítése védett. Előbb állítsd le a lejátszást.");
            // Every field the hot path overwrites in place is saved, as is the project reference
            // the cold path replaces, so the catch can restore either case.
            var oldProject = project;
            var oldName = project.Name;
            var oldEffects = project.Effects;
            var oldCues = project.Cues;
            var oldShows = project.Shows;
            var oldLiveEffect = liveEffect;
            var oldOnAirEffect = onAirEffect;
            var candidate = await CooperativeSnapshot.CopyAsync(project, token, hot);
            var revision = WebRemoteCatalog.Capture(candidate, true, webOptions.AllowOutput).Revision;
            var final = await webWorker.RunAsync(
                () => ApplyWebCatalog(candidate, payload, changes, hot), token);
            EnsureCurrent();
            if (!ReferenceEquals(project, oldProject) ||
                WebRemoteCatalog.Capture(project, true, webOptions.AllowOutput).Revision != revision)
            {
                throw new InvalidOperationException(
                    "A projekt közben megváltozott. Frissítsd az állapotot.");
            }
            try
            {
                // A hot change copies four fields into the existing project object. A cold change
                // replaces the whole project, and the engine is then rebuilt through ApplyAsync.
                if (hot)
                {
                    project.Name = final.Name;
                    project.Effects = final.Effects;
                    project.Cues = final.Cues;
                    project.Shows = final.Shows;
                }
                else
                {
                    project = final;
                }
                // The live and on-air effects, as chosen now, are re-cloned by Id from the new
                // effect list. When the Id no longer exists, the current clone is kept.
                var liveSource = project.Effects.FirstOrDefault(e => e.Id == liveEffect.Id);
                if (liveSource != null) liveEffect = Clone(liveSource);
                var onAirSource = project.Effects.FirstOrDefault(e => e.Id == onAirEffect.Id);
                if (onAirSource != null) onAirEffect = Clone(onAirSource);
                if (hot)
                {
                    await RefreshShowContentAsync(token);
                    PublishCommand();
                }
                else
                {
                    await ApplyAsync();
                }
                await AutosaveAsync();
            }
            catch (Exception failure)
            {
                // The old reference is restored first, then its fields. The hot path had mutated
                // that same object, so restoring the reference alone would leave the new values in
                // it.
                project = oldProject;
                project.Name = oldName;
                project.Effects = oldEffects;
                project.Cues = oldCues;
                project.Shows = oldShows;
                liveEffect = oldLiveEffect;
                onAirEffect = oldOnAirEffect;
                if (hot)
                {
                    await RefreshShowContentAsync();
                    PublishCommand();
                }
                else
                {
                    await ApplyAsync();
                }
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            await WebContentChangedAsync(token);
        }
        else if (kind == "output.set")
        {
            if (!webOptions.AllowOutput) throw new InvalidOperationException("A kimenet távoli vezérlése helyben tiltott.");
            var enabled = payload.GetProperty("enabled").GetBoolean();
            // Enabling output needs a local adapter address, an engine and dry-run off. It also
            // needs every enabled controller with a node to have a confirmed status, and node
            // maintenance must not be active. Disabling skips all of these checks.
            if (enabled && string.IsNullOrWhiteSpace(project.NetworkSettings.LocalIp))
                throw new InvalidOperationException("Előbb válassz helyi hálózati adaptert a programban.");
            if (enabled && (engine == null || project.OutputSettings.DryRun))
                throw new InvalidOperationException("A motor nem kész vagy szimulációs módban van.");
            if (enabled && (nodeMaintenance || project.Controllers.Where(c => c.Enabled && c.Node != null)
                    .Any(ControllerNeedsConfiguration)))
                throw new InvalidOperationException("A node-ok állapota nincs igazolva. Helyi ellenőrzés szükséges.");
            output.Checked = enabled;
            // The property is read back after being set. A value that did not stick is reported as
            // a failure to start.
            if (output.Checked != enabled)
                throw new InvalidOperationException("A kimenet nem indítható; ellenőrizd az adaptert és a node-okat.");
            PublishCommand();
        }
        else
        {
            // Every remaining kind, including unknown ones, needs AllowPlayback. An unknown kind
            // with playback disallowed therefore gets the permission error rather than the
            // unknown-command error.
            if (!webOptions.AllowPlayback) throw new InvalidOperationException("A lejátszásvezérlés helyben tiltott.");
            switch (kind)
            {
            case "playback.play": Play(mode); break;
            case "playback.pause": Pause(); break;
            case "playback.stop": Stop(); break;
            case "playback.blackout":
                blackout = payload.GetProperty("enabled").GetBoolean();
                PublishCommand();
                break;
            case "effect.select":
                // Single throws when no effect, or more than one effect, has the requested Id. The
                // live effect is a clone, so edits to it do not touch the project's copy.
                liveEffect = Clone(project.Effects.Single(e =>
                    e.Id.ToString() == payload.GetProperty("effect").GetString()));
                Play(PlaybackMode.Effect);
                break;
            case "video.select":
                liveVideo = project.Videos.Single(v =>
                    v.Id.ToString() == payload.GetProperty("video").GetString());
                Play(PlaybackMode.Video);
                break;
            case "playback.seek":
                var seconds = payload.GetProperty("seconds").GetDouble();
                // NaN and infinities are rejected, as are values below 0 or above 604800. Both
                // ends are inclusive.
                if (double.IsNaN(seconds) || seconds is < 0 or > 604800)
                    throw new ArgumentException("Érvénytelen időpont.");
                DisarmSchedule();
                seekSeconds = seconds;
                // The version changes on every seek, so a repeated seek to the same second is
                // still a new request.
                seekVersion++;
                PublishCommand();
                break;
            case "cue.launch":
                WebRemoteBoard.RequireRevision(project, payload);
                var boardShow = payload.GetProperty("show").GetInt32();
                var boardCue = payload.GetProperty("sequence").GetInt32();
                // sequence is 1-based. For a show with 3 cue indices, values 1 to 3 pass, and
                // sequence 1 launches index 0.
                if (boardShow < 0 || boardShow >= project.Shows.Count ||
                    boardCue < 1 || boardCue > project.Shows[boardShow].CueIndices.Count)
                    throw new InvalidOperationException("A show / cue közben megváltozott.");
                // showIndex is set before the launch, so LaunchBoardCueAsync acts on the requested
                // show.
                showIndex = boardShow;
                await LaunchBoardCueAsync(boardCue - 1, true);
                break;
            default: throw new InvalidOperationException("Ismeretlen webes parancs.");
            }
        }
    }
}
