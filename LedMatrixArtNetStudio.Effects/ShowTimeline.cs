/*
 * Maps show playback time onto its ordered cue list. Cue durations are laid end to end, so
 * positions, start times and fade overlaps all come from summed TotalDuration values.
 */
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.Effects;

public readonly record struct CuePosition(
    int SequenceIndex,
    int CueIndex,
    double LocalTime,
    double Elapsed,
    double Remaining,
    bool Finished);

public static class ShowTimeline
{
    public static CuePosition Locate(Show show, IReadOnlyList<Cue> cues, double elapsed)
    {
        var total = show.TotalDuration(cues);
        if (total <= 0 || show.CueIndices.Count == 0)
            return new CuePosition(-1, -1, 0, 0, 0, true);
        var finished = !show.LoopShow && elapsed >= total;
        // Looping wraps the time, so with cues of 10 and 5 seconds, elapsed 17 becomes 2. Without
        // looping, time is clamped to 0..total.
        var local = show.LoopShow ? Math.Max(0, elapsed) % total : Math.Clamp(elapsed, 0, total);
        var start = 0.0;
        for (var i = 0; i < show.CueIndices.Count; i++)
        {
            var cueIdx = show.CueIndices[i];
            var duration = cues[cueIdx].TotalDuration;
            // The last cue also takes local == total. Elapsed 12 gives cue 1, local time 2,
            // remaining 3.
            if (local < start + duration || i == show.CueIndices.Count - 1)
                return new CuePosition(i, cueIdx, local - start, local, Math.Max(0, total - local), finished);
            start += duration;
        }
        return new CuePosition(-1, -1, 0, local, 0, true);
    }
    public static double StartOf(Show show, IReadOnlyList<Cue> cues, int sequenceIndex)
    {
        var start = 0.0;
        // An out-of-range index is clamped, so an index past the end returns the whole show
        // length.
        for (var i = 0; i < Math.Clamp(sequenceIndex, 0, show.CueIndices.Count); i++)
            start += cues[show.CueIndices[i]].TotalDuration;
        return start;
    }
    public static double TransitionDuration(Cue oldCue, Cue newCue)
        => Math.Min(newCue.TotalDuration, Math.Min(oldCue.FadeOut, newCue.FadeIn));
}
