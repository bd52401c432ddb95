/*
 * Appends session records, and reads or counts the ones for a single day.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface ISessionLogStore
{
    void Append(SessionLogEntry entry);

    IReadOnlyList<SessionLogEntry> GetForDay(DateOnly day);
    int CountForDay(DateOnly day);
}
