/*
 * Appends emergency-unlock records and counts them, either for one local day or overall; each
 * method opens a connection from the factory for that call alone.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public sealed class EmergencyUnlockLogStore : IEmergencyUnlockLogStore
{
    private readonly ISqliteConnectionFactory _factory;

    public EmergencyUnlockLogStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Filed under the local date of CreatedAt, the same rule the timeline uses for its rows.
    /// </summary>
    public void Append(EmergencyUnlockEntry entry)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO EmergencyUnlockLog (Id, Day, CreatedAt, Mode, RemainingBreakSeconds, Reason, GuardianCodeUsed)
            VALUES (@id, @day, @created, @mode, @remaining, @reason, @guardian);
            """;
        // Id is the primary key, so appending the same entry twice fails on the second insert.
        command.Parameters.AddWithValue("@id", entry.Id.ToString());
        // LocalDateTime converts to this machine's zone before the date is taken, so an unlock at
        // 00:30 local is filed under the new day even when its UTC time is still on the previous
        // one.
        command.Parameters.AddWithValue("@day", DbValue.Text(DateOnly.FromDateTime(entry.CreatedAt.LocalDateTime)));
        command.Parameters.AddWithValue("@created", DbValue.Text(entry.CreatedAt));
        command.Parameters.AddWithValue("@mode", entry.Mode.ToString());
        command.Parameters.AddWithValue("@remaining", entry.RemainingBreakSeconds);
        command.Parameters.AddWithValue("@reason", DbValue.NullableText(entry.Reason));
        command.Parameters.AddWithValue("@guardian", entry.GuardianCodeUsed ? 1 : 0);
        command.ExecuteNonQuery();
    }

    public int CountForDay(DateOnly day)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM EmergencyUnlockLog WHERE Day = @day;";
        // The day is formatted by the same DbValue.Text call as in Append, so the text match finds
        // that day's rows and can use the Day index.
        command.Parameters.AddWithValue("@day", DbValue.Text(day));
        return DbValue.ToInt(command.ExecuteScalar());
    }

    public int TotalCount()
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM EmergencyUnlockLog;";
        return DbValue.ToInt(command.ExecuteScalar());
    }
}
