/*
 * Appends timeline events and reads back the ones for a single day.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface ITimelineStore
{
    void Append(TimelineEvent entry);
    IReadOnlyList<TimelineEvent> GetForDay(DateOnly day);
}
