/*
 * Keeps an append-only log of timeline events in TimelineEvents. Each row is tagged with the local
 * calendar day of its timestamp, so GetForDay can filter by plain equality on Day. On reading
 * back, rows whose kind no longer parses are skipped, and the rest are sorted in memory.
 */
using DorteRia.Core.Models;
using DorteRia.Shared;
using Microsoft.Data.Sqlite;

namespace DorteRia.Core.Storage;

public sealed class TimelineStore : ITimelineStore
{
    private readonly ISqliteConnectionFactory _factory;

    public TimelineStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public void Append(TimelineEvent entry)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO TimelineEvents (Day, At, Kind, Detail)
            VALUES (@day, @at, @kind, @detail);
            """;
        // The day comes from At.LocalDateTime, so it is the machine's local date when the row is
        // written. For example, 23:30 at +00:00 on a +02:00 machine is filed under the next day.
        command.Parameters.AddWithValue("@day", DbValue.Text(DateOnly.FromDateTime(entry.At.LocalDateTime)));
        command.Parameters.AddWithValue("@at", DbValue.Text(entry.At));
        command.Parameters.AddWithValue("@kind", entry.Kind.ToString());
        command.Parameters.AddWithValue("@detail", DbValue.NullableText(entry.Detail));
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<TimelineEvent> GetForDay(DateOnly day)
    {
        var results = new List<TimelineEvent>();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The query has no ORDER BY because ordering is done in memory at the end.
        command.CommandText = "SELECT Id, At, Kind, Detail FROM TimelineEvents WHERE Day = @day;";
        command.Parameters.AddWithValue("@day", DbValue.Text(day));

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A Kind name that the current enum does not define drops that row instead of failing
            // the whole read.
            if (!Enum.TryParse<TimelineEventKind>(DbValue.ToText(reader["Kind"]), out var kind))
            {
                continue;
            }

            results.Add(new TimelineEvent
            {
                Id = Convert.ToInt64(reader["Id"]),
                At = DbValue.ToDateTimeOffset(reader["At"]) ?? DateTimeOffset.MinValue,
                Kind = kind,
                Detail = reader["Detail"] as string,
            });
        }

        // Events are sorted by time, and rows with equal At are ordered by Id.
        return results.OrderBy(e => e.At).ThenBy(e => e.Id).ToList();
    }
}
