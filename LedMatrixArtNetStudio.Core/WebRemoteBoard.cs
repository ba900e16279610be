/*
 * Builds a read-only view of a project's sources and shows for a remote client, with a SHA-256
 * revision, and applies edit commands to the project. Apply first compares the payload's
 * boardRevision with a fresh Capture, so every edit must be made against the latest snapshot. It
 * then edits a copy or the given project, runs the project validator, and returns the result only
 * when no error-severity issue remains. Shows point to cues by index into the shared Cues list,
 * while cue positions in payloads count from 1.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LedMatrixArtNetStudio.Core;

public static class WebRemoteBoard
{
    /// <summary>
    /// Effects are listed first, then videos. Effects always carry the kind "Effect", and videos
    /// carry their SourceKind.
    /// </summary>
    public static WebRemoteBoardSnapshot Capture(StudioProject project)
    {
        var sources = project.Effects.Select(e => new WebRemoteSource(e.Id.ToString(), e.Name, "Effect"))
            .Concat(project.Videos.Select(v => new WebRemoteSource(v.Id.ToString(), v.Name, v.SourceKind.ToString())))
            .ToArray();
        // A show index past the end of Cues yields a placeholder cue with an empty source and the
        // last flag false, instead of failing. For real cues, that flag tells whether the cue's
        // source still appears among the listed sources.
        var shows = project.Shows.Select(s => new WebRemoteShow(s.Id.ToString(), s.Name, s.AutoAdvance, s.LoopShow, s.CueIndices.Select(i =>
            project.Cues.ElementAtOrDefault(i) is { } c ? new WebRemoteCue(c.Name, c.SourceId.ToString(), c.Type.ToString(), c.Duration, c.FadeIn, c.FadeOut, c.LoopCount, c.SpeedMultiplier, c.Brightness, sources.Any(x => x.Id == c.SourceId.ToString())) : new WebRemoteCue("Hiányzó cue", "", "", 0, 0, 0, 0, 1, 1, false)).ToArray())).ToArray();
        // The hash also covers the raw cue indices and the whole Cues list. So changes that don't
        // show in the snapshot, such as a cue no show uses, still change the revision.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { sources, shows, indices = project.Shows.Select(s => s.CueIndices), cues = project.Cues }, ProjectStorage.Options);
        return new(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), sources, shows);
    }

    public static void RequireRevision(StudioProject project, JsonElement payload)
    {
        // A missing boardRevision is rejected the same way as a stale one. The revision is
        // recomputed from the current project on every call.
        if (!payload.TryGetProperty("boardRevision", out var revision) || revision.GetString() != Capture(project).Revision)
            throw new InvalidOperationException("A cue-rács közben megváltozott. Frissítsd az állapotot.");
    }

    public static StudioProject Apply(StudioProject project, string kind, JsonElement payload, bool detached = false)
    {
        RequireRevision(project, payload);
        // With detached set, the caller's project is edited in place. Otherwise edits go to a
        // clone, and the original stays untouched when a later check throws.
        var working = detached ? project : ProjectStorage.Clone(project);
        if (kind == "show.create")
        {
            var name = payload.GetProperty("name").GetString()?.Trim() ?? "";
            if (name is { Length: < 1 or > 120 }) throw new ArgumentException("A show neve 1–120 karakter lehet.");
            working.Shows.Add(new() { Name = name });
            return working;
        }
        // Every kind other than show.create needs a show index counted from 0.
        var show = payload.GetProperty("show").GetInt32();
        if (show < 0 || show >= working.Shows.Count) throw new ArgumentException("A show nem található.");
        var target = working.Shows[show];
        if (kind == "show.options") { target.AutoAdvance = payload.GetProperty("autoAdvance").GetBoolean(); target.LoopShow = payload.GetProperty("loopShow").GetBoolean(); }
        else if (kind == "cue.add")
        {
            var id = Guid.Parse(payload.GetProperty("id").GetString()!);
            var effect = working.Effects.Find(e => e.Id == id);
            var video = working.Videos.Find(v => v.Id == id);
            if (effect is null && video is null) throw new ArgumentException("A forrás nem található.");
            // A video with no positive SourceDuration gets 10 seconds. An effect takes its default
            // duration and fades.
            var cue = effect is null ? new Cue { SourceId = id, Type = CueType.Video, Name = video!.Name, Duration = video.SourceDuration > 0 ? video.SourceDuration : 10 } : new Cue { SourceId = id, Type = CueType.Effect, Name = effect.Name, Duration = effect.DefaultDuration, FadeIn = effect.FadeIn, FadeOut = effect.FadeOut };
            // The new cue goes to the end of Cues and its index is appended to the show: with 3
            // existing cues, the show gains index 3.
            working.Cues.Add(cue); target.CueIndices.Add(working.Cues.Count - 1);
        }
        else
        {
            // Turns the sequence into a 0-based position, so sequence 1 is the show's first cue.
            var sequence = payload.GetProperty("sequence").GetInt32() - 1;
            if (sequence < 0 || sequence >= target.CueIndices.Count) throw new ArgumentException("A cue nem található.");
            if (kind == "cue.update")
            {
                var cue = working.Cues.ElementAtOrDefault(target.CueIndices[sequence]) ?? throw new ArgumentException("A cue nem található.");
                var name = payload.GetProperty("name").GetString()?.Trim() ?? "";
                if (name is { Length: < 1 or > 120 }) throw new ArgumentException("A cue neve 1–120 karakter lehet.");
                cue.Name = name; cue.Duration = Number("duration", .01, 604800); cue.FadeIn = Number("fadeIn", 0, 604800); cue.FadeOut = Number("fadeOut", 0, 604800);
                cue.SpeedMultiplier = Number("speedMultiplier", .01, 100); cue.Brightness = Number("brightness", 0, 1);
                cue.LoopCount = payload.GetProperty("loopCount").GetInt32(); if (cue.LoopCount is < 1 or > 10000) throw new ArgumentException("Érvénytelen ismétlésszám.");
            }
            else if (kind == "cue.remove") target.CueIndices.RemoveAt(sequence);
            else if (kind == "cue.move")
            {
                var to = payload.GetProperty("to").GetInt32() - 1;
                if (to < 0 || to >= target.CueIndices.Count) throw new ArgumentException("Érvénytelen célsorszám.");
                // Removing before inserting means moving sequence 1 to 3 in [a, b, c] gives [b, c,
                // a].
                var item = target.CueIndices[sequence]; target.CueIndices.RemoveAt(sequence); target.CueIndices.Insert(to, item);
            }
            else throw new ArgumentException("Ismeretlen rácsművelet.");
        }
        // Only error-severity issues block the edit, so warnings pass through.
        var errors = ProjectValidator.Validate(working).Where(i => i.Severity == Severity.Error).ToArray();
        if (errors.Length > 0) throw new ArgumentException(string.Join("\n", errors.Select(e => e.Message)));
        return working;

        // Reads a required number and rejects NaN and infinity along with out-of-range values.
        // Both bounds are inclusive.
        double Number(string key, double min, double max)
        {
            var value = payload.GetProperty(key).GetDouble();
            if (!(Math.Abs(value) <= double.MaxValue) || value < min || value > max) throw new ArgumentException("Érvénytelen cue-beállítás: " + key);
            return value;
        }
    }
}

public sealed record WebRemoteField(string Path, string Group, string Label, string Kind, object? Value, bool Editable, string[]? Choices = null);
public sealed record WebRemoteCatalogSnapshot(string Revision, IReadOnlyList<WebRemoteField> Fields, bool Truncated);
