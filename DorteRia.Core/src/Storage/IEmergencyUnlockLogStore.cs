/*
 * Appends unlock records and counts them for one day or in total.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface IEmergencyUnlockLogStore
{
    void Append(EmergencyUnlockEntry entry);
    int CountForDay(DateOnly day);
    int TotalCount();
}
