/*
 * Upsert creates or updates one day's row from seconds and a completed-break delta; GetRange reads
 * a span of dates.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface IDailyStatsStore
{
    void Upsert(DateOnly day, int workSeconds, int breakSeconds, int breaksCompletedDelta, DateTimeOffset now);
    IReadOnlyList<DailyStat> GetRange(DateOnly from, DateOnly to);
}
