using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public sealed class DailyStatsStore : IDailyStatsStore
{
    private readonly ISqliteConnectionFactory _factory;

    public DailyStatsStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Work and break seconds are the day's running totals and replace the stored ones; the
    /// completed-breaks value is a delta and is added, so repeated writes never count a break twice.
    /// </summary>
    public void Upsert(DateOnly day, int workSeconds, int breakSeconds, int breaksCompletedDelta, DateTimeOffset now)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO DailyStats (Date, WorkSeconds, BreakSeconds, BreaksCompleted, UpdatedAt)
            VALUES (@date, @work, @break, @delta, @updatedAt)
            ON CONFLICT(Date) DO UPDATE SET
                WorkSeconds = @work, BreakSeconds = @break,
                BreaksCompleted = BreaksCompleted + @delta, UpdatedAt = @updatedAt;
            """;
        command.Parameters.AddWithValue("@date", DbValue.Text(day));
        command.Parameters.AddWithValue("@work", workSeconds);
        command.Parameters.AddWithValue("@break", breakSeconds);
        command.Parameters.AddWithValue("@delta", breaksCompletedDelta);
        command.Parameters.AddWithValue("@updatedAt", DbValue.Text(now));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Both ends are inclusive. The round-trip date text sorts and compares like the dates.
    /// </summary>
    public IReadOnlyList<DailyStat> GetRange(DateOnly from, DateOnly to)
    {
        var results = new List<DailyStat>();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Date, WorkSeconds, BreakSeconds, BreaksCompleted, UpdatedAt
            FROM DailyStats WHERE Date >= @from AND Date <= @to ORDER BY Date;
            """;
        command.Parameters.AddWithValue("@from", DbValue.Text(from));
        command.Parameters.AddWithValue("@to", DbValue.Text(to));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A row whose date cannot be read cannot be placed on any day, so it is skipped.
            if (DbValue.ToDateOnly(reader["Date"]) is not { } date)
            {
                continue;
            }

            results.Add(new DailyStat
            {
                Date = date,
                WorkSeconds = DbValue.ToInt(reader["WorkSeconds"]),
                BreakSeconds = DbValue.ToInt(reader["BreakSeconds"]),
                BreaksCompleted = DbValue.ToInt(reader["BreaksCompleted"]),
                UpdatedAt = DbValue.ToDateTimeOffset(reader["UpdatedAt"]) ?? DateTimeOffset.MinValue,
            });
        }

        return results;
    }
}
