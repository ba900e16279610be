/*
 * One schedule row: which show runs, whether a daily clock time or the end of the previous row
 * starts it, and how long it runs.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;
public sealed class ShowScheduleEntry
{
    /// <summary>
    /// Hidden from the property grid, and matched against Show.Id by ShowScheduler.
    /// </summary>
    [Browsable(false)]
    public Guid ShowId { get; set; }
    [DisplayName("Indítás módja")] public ScheduleTrigger Trigger { get; set; }
    [DisplayName("Napi időpont (HH:mm:ss)")] public string ClockTime { get; set; } = "20:00:00";
    [DisplayName("Várakozás előző után (s)")] public double DelaySeconds { get; set; }
    [DisplayName("Futási idő (s; 0 = lista hossza)")] public double RunSeconds { get; set; }
    [DisplayName("Engedélyezve")] public bool Enabled { get; set; } = true;
}
