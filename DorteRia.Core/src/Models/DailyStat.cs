/*
 * Per-day totals of work seconds, break seconds and completed breaks, plus the last update time.
 */
namespace DorteRia.Core.Models;

public sealed class DailyStat
{
    public DateOnly Date { get; set; }
    public int WorkSeconds { get; set; }
    public int BreakSeconds { get; set; }
    public int BreaksCompleted { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
