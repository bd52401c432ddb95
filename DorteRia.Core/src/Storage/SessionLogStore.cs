/*
 * Writes one SessionLog row per session and reads a day's sessions back, sorted by start, or only
 * their count. Reads tolerate damaged cells instead of failing: an unreadable Id becomes
 * Guid.Empty, an unreadable StartedAt becomes MinValue, and the row is still returned.
 */
using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.Core.Storage;

public sealed class SessionLogStore : ISessionLogStore
{
    private readonly ISqliteConnectionFactory _factory;

    public SessionLogStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// A session is filed under the local date it ended, so a break that completes today counts
    /// toward today even when its work began yesterday.
    /// </summary>
    public void Append(SessionLogEntry entry)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO SessionLog
                (Id, Day, StartedAt, EndedAt, WorkSeconds, BreakSeconds, CompletedNormally, EmergencyUnlocked, Mode)
            VALUES
                (@id, @day, @started, @ended, @work, @break, @completed, @emergency, @mode);
            """;
        // A session without EndedAt is filed under its start date instead. One that started at
        // 23:50 and ended at 00:10 lands on the later day.
        var filedAt = entry.EndedAt ?? entry.StartedAt;
        command.Parameters.AddWithValue("@id", entry.Id.ToString());
        command.Parameters.AddWithValue("@day", DbValue.Text(DateOnly.FromDateTime(filedAt.LocalDateTime)));
        command.Parameters.AddWithValue("@started", DbValue.Text(entry.StartedAt));
        // A null EndedAt goes in as DBNull and reads back as null.
        command.Parameters.AddWithValue("@ended", DbValue.Text(entry.EndedAt));
        command.Parameters.AddWithValue("@work", entry.WorkSeconds);
        command.Parameters.AddWithValue("@break", entry.BreakSeconds);
        // Flags are stored as 0 or 1 and read back as nonzero, so any other nonzero value also
        // reads as true.
        command.Parameters.AddWithValue("@completed", entry.CompletedNormally ? 1 : 0);
        command.Parameters.AddWithValue("@emergency", entry.EmergencyUnlocked ? 1 : 0);
        // The mode is stored by member name, and GetForDay turns it back through
        // EnforcementModes.Parse.
        command.Parameters.AddWithValue("@mode", entry.Mode.ToString());
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<SessionLogEntry> GetForDay(DateOnly day)
    {
        var results = new List<SessionLogEntry>();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Id, StartedAt, EndedAt, WorkSeconds, BreakSeconds, CompletedNormally, EmergencyUnlocked, Mode
            FROM SessionLog WHERE Day = @day;
            """;
        command.Parameters.AddWithValue("@day", DbValue.Text(day));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SessionLogEntry
            {
                Id = Guid.TryParse(DbValue.ToText(reader["Id"]), out var id) ? id : Guid.Empty,
                StartedAt = DbValue.ToDateTimeOffset(reader["StartedAt"]) ?? DateTimeOffset.MinValue,
                EndedAt = DbValue.ToDateTimeOffset(reader["EndedAt"]),
                WorkSeconds = DbValue.ToInt(reader["WorkSeconds"]),
                BreakSeconds = DbValue.ToInt(reader["BreakSeconds"]),
                CompletedNormally = DbValue.ToInt(reader["CompletedNormally"]) != 0,
                EmergencyUnlocked = DbValue.ToInt(reader["EmergencyUnlocked"]) != 0,
                Mode = EnforcementModes.Parse(DbValue.ToText(reader["Mode"])),
            });
        }

        // The query has no ORDER BY, so sorting happens here on the parsed times. Rows whose
        // StartedAt could not be read sort first, and OrderBy is stable, so equal times keep the
        // reader's order.
        return results.OrderBy(e => e.StartedAt).ToList();
    }

    public int CountForDay(DateOnly day)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // This uses the same Day filter as GetForDay, so it equals the length of that list without
        // reading the rows.
        command.CommandText = "SELECT COUNT(*) FROM SessionLog WHERE Day = @day;";
        command.Parameters.AddWithValue("@day", DbValue.Text(day));
        return DbValue.ToInt(command.ExecuteScalar());
    }
}
