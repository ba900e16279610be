/*
 * Runs a show schedule and defines the redundancy settings for senders. ShowScheduler validates
 * the entries once in its constructor, working out each row's run length and the first clock
 * occurrence of clock rows. After that the caller polls Tick with the wall clock time and an
 * elapsed-seconds counter on the same time base as the one passed to the constructor. Each Tick
 * returns at most one row to start, or a stop flag when the running row's time is up. Rows
 * triggered by "AfterPrevious" are armed only when the row before them ends, so a chain moves forward
 * one row at a time. Clock rows always take priority.
 */
using System.ComponentModel;
using System.Net.Sockets;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// StartRow stays -1 when nothing should start.
/// </summary>
public sealed record ScheduleAction(int StartRow = -1, bool Stop = false);
public sealed class ShowScheduler
{
    private readonly ShowScheduleEntry[] entries;
    /// <summary>
    /// due holds the elapsed time at which each "AfterPrevious" row may start. Infinity means the row is
    /// not armed.
    /// </summary>
    private readonly double[] durations, due;
    private readonly DateTime[] clocks;
    private double end;
    /// <summary>
    /// -1 while no scheduled row is running.
    /// </summary>
    private int active = -1;
    public int ActiveRow => active;
    public ShowScheduler(IReadOnlyList<ShowScheduleEntry> entries, IReadOnlyList<Show> shows, IReadOnlyList<Cue> cues, DateTime now, double elapsed)
    {
        this.entries = entries.ToArray(); durations = new double[entries.Count]; clocks = new DateTime[entries.Count]; due = [.. Enumerable.Repeat(double.PositiveInfinity, entries.Count)];
        var first = -1;
        for (var row = 0; row < entries.Count; row++)
        {
            // Disabled rows are skipped without any checks, so they may reference shows that no
            // longer exist.
            var entry = entries[row]; if (!entry.Enabled) continue; first = first < 0 ? row : first;
            var show = shows.FirstOrDefault(s => s.Id == entry.ShowId) ?? throw new ArgumentException($"Időzítés {row + 1}: hiányzó Cue-lista.");
            if (!show.AutoAdvance) throw new ArgumentException($"{show.Name}: időzítéshez kapcsolja be az automatikus léptetést.");
            // A zero RunSeconds uses the whole cue list. For example, a list of 90 s total gives a
            // duration of 90 s.
            durations[row] = entry.RunSeconds == 0 ? show.TotalDuration(cues) : entry.RunSeconds;
            // Checked after the duration is computed, so an empty list with RunSeconds 0 yields a
            // duration of 0 and is rejected here.
            if (!Enum.IsDefined(entry.Trigger) || !(Math.Abs(entry.RunSeconds) <= double.MaxValue) || entry.RunSeconds < 0 || !(Math.Abs(entry.DelaySeconds) <= double.MaxValue) || entry.DelaySeconds < 0 || !(Math.Abs(durations[row]) <= double.MaxValue) || durations[row] <= 0)
                throw new ArgumentException($"Időzítés {row + 1}: érvénytelen idő vagy üres lista.");
            if (entry.Trigger == ScheduleTrigger.Clock)
            {
                if (!TimeSpan.TryParseExact(entry.ClockTime, ["hh\\:mm", "hh\\:mm\\:ss"], System.Globalization.CultureInfo.InvariantCulture, out var time) || time.TotalDays >= 1) throw new ArgumentException("Óraidő formátuma: HH:mm:ss.");
                // A time already passed today moves to tomorrow. For example, 20:00 checked at
                // 21:30 becomes 20:00 the next day.
                clocks[row] = now.Date + time; if (clocks[row] < now) clocks[row] = clocks[row].AddDays(1);
            }
        }
        // Only the first enabled row can start from schedule creation. Later "AfterPrevious" rows wait
        // for the row before them to finish.
        if (first >= 0 && entries[first].Trigger == ScheduleTrigger.AfterPrevious) due[first] = elapsed + entries[first].DelaySeconds;
    }
    public ScheduleAction Tick(DateTime now, double elapsed)
    {
        var stop = false;
        if (active >= 0 && elapsed >= end)
        {
            // One schedule entry is one complete show run; chains are explicit rows.
            var next = active + 1; while (next < entries.Length && !entries[next].Enabled) next++;
            // The chain is timed from the planned end rather than the tick's elapsed value, so
            // late polling does not add up along the chain.
            if (next < entries.Length && entries[next].Trigger == ScheduleTrigger.AfterPrevious) due[next] = end + entries[next].DelaySeconds;
            active = -1; stop = true;
        }
        // Pass 0 checks only clock rows and pass 1 only chained rows, so a due clock row wins over
        // a due chained row. A start is returned even while another row is active, and if a run
        // ends on the same tick, the action carries the row and Stop stays false.
        for (var clockPass = 0; clockPass < 2; clockPass++) for (var row = 0; row < entries.Length; row++)
            {
                var entry = entries[row]; if (!entry.Enabled || (entry.Trigger == ScheduleTrigger.Clock) != (clockPass == 0)) continue;
                if (entry.Trigger == ScheduleTrigger.Clock ? now >= clocks[row] : elapsed >= due[row])
                {
                    if (entry.Trigger == ScheduleTrigger.Clock)
                    {
                        // A clock start cancels any waiting chained entry. Clock jobs have
                        // priority and are moved on to their next daily occurrence.
                        due.AsSpan().Fill(double.PositiveInfinity);
                        // Advances whole days until the time is strictly in the future. A schedule
                        // polled after several missed days therefore starts only once.
                        do clocks[row] = clocks[row].AddDays(1); while (clocks[row] <= now);
                    }
                    else due[row] = double.PositiveInfinity;
                    active = row; end = elapsed + durations[row]; return new(row);
                }
            }
        return new(Stop: stop);
    }
}

/// <summary>
/// Lets a property grid expand these settings in place under the ToString summary.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public sealed class SenderRedundancySettings
{
    public SenderRole Role { get; set; }
    public string PeerIp { get; set; } = "";
    public int HeartbeatPort { get; set; } = 6455;
    public int TakeoverDelayMs { get; set; } = 3000;
    /// <summary>
    /// Holds the name of an environment variable to read, not the key itself.
    /// </summary>
    public string KeyEnvironmentVariable { get; set; } = "LEDSTUDIO_REDUNDANCY_KEY";
    /// <summary>
    /// The default role shows a fixed label, and any other role shows the role and peer address.
    /// </summary>
    public override string ToString() => Role == default ? $"KI" : $"{Role} / {PeerIp}";
}
