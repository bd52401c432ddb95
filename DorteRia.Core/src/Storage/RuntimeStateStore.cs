/*
 * Keeps the live runtime state as one row in the RuntimeState table under the fixed key Id = 1.
 * Load reads that row back, or returns null when none exists, and Save inserts the row or
 * overwrites it. Each call opens its own connection from the injected factory and disposes it
 * before returning, so no state is kept between calls. Load and Save must agree column for column:
 * enums are written as their names and timestamps and the date go through DbValue.Text, and Load
 * turns them back with the matching DbValue converters.
 */
using System.Globalization;
using DorteRia.Core.Models;
using DorteRia.Shared;
using Microsoft.Data.Sqlite;

namespace DorteRia.Core.Storage;

/// <summary>
/// Persists the live session state as a single row.
/// </summary>
public sealed class RuntimeStateStore : IRuntimeStateStore
{
    /// <summary>
    /// Every public method opens a fresh connection from this factory rather than holding one open.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    public RuntimeStateStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public RuntimeState? Load()
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The Id = 1 filter matches the constant key that Save writes, so this reads the only row
        // Save ever produces.
        command.CommandText =
            """
            SELECT FocusState, EnforcementMode, WorkSessionStartedAt, AccumulatedActiveSeconds,
                   UnconfirmedActiveSeconds, TodayDate, TodayActiveSeconds, TodayBreakSeconds,
                   BreakStartedAt, BreakEndsAt, LastHeartbeatAt, AppPid, UpdatedAt
            FROM RuntimeState WHERE Id = 1;
            """;

        using var reader = command.ExecuteReader();
        // Before the first Save the table has no row, so the caller gets null and must supply an
        // initial state itself.
        if (!reader.Read())
        {
            return null;
        }

        // UpdatedAt is the only timestamp given a fallback: its converter result is nullable, and
        // a missing value becomes DateTimeOffset.MinValue. AppPid is the only integer read as
        // nullable.
        return new RuntimeState
        {
            FocusState = DbValue.ToEnum<FocusState>(reader["FocusState"]),
            EnforcementMode = EnforcementModes.Parse(DbValue.ToText(reader["EnforcementMode"])),
            WorkSessionStartedAt = DbValue.ToDateTimeOffset(reader["WorkSessionStartedAt"]),
            AccumulatedActiveSeconds = DbValue.ToInt(reader["AccumulatedActiveSeconds"]),
            UnconfirmedActiveSeconds = DbValue.ToInt(reader["UnconfirmedActiveSeconds"]),
            TodayDate = DbValue.ToDateOnly(reader["TodayDate"]),
            TodayActiveSeconds = DbValue.ToInt(reader["TodayActiveSeconds"]),
            TodayBreakSeconds = DbValue.ToInt(reader["TodayBreakSeconds"]),
            BreakStartedAt = DbValue.ToDateTimeOffset(reader["BreakStartedAt"]),
            BreakEndsAt = DbValue.ToDateTimeOffset(reader["BreakEndsAt"]),
            LastHeartbeatAt = DbValue.ToDateTimeOffset(reader["LastHeartbeatAt"]),
            AppPid = DbValue.ToNullableInt(reader["AppPid"]),
            UpdatedAt = DbValue.ToDateTimeOffset(reader["UpdatedAt"]) ?? DateTimeOffset.MinValue,
        };
    }

    public void Save(RuntimeState state)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // ON CONFLICT(Id) makes the first Save insert row 1 and every later Save update it in
        // place. Each named parameter is bound once and used in both the VALUES list and the SET
        // list.
        command.CommandText =
            """
            INSERT INTO RuntimeState
                (Id, FocusState, EnforcementMode, WorkSessionStartedAt, AccumulatedActiveSeconds,
                 UnconfirmedActiveSeconds, TodayDate, TodayActiveSeconds, TodayBreakSeconds,
                 BreakStartedAt, BreakEndsAt, LastHeartbeatAt, AppPid, UpdatedAt)
            VALUES
                (1, @focusState, @mode, @workStarted, @accumulated,
                 @unconfirmed, @todayDate, @todaySeconds, @todayBreakSeconds,
                 @breakStarted, @breakEnds, @heartbeat, @pid, @updatedAt)
            ON CONFLICT(Id) DO UPDATE SET
                FocusState = @focusState, EnforcementMode = @mode,
                WorkSessionStartedAt = @workStarted, AccumulatedActiveSeconds = @accumulated,
                UnconfirmedActiveSeconds = @unconfirmed,
                TodayDate = @todayDate, TodayActiveSeconds = @todaySeconds, TodayBreakSeconds = @todayBreakSeconds,
                BreakStartedAt = @breakStarted, BreakEndsAt = @breakEnds,
                LastHeartbeatAt = @heartbeat, AppPid = @pid, UpdatedAt = @updatedAt;
            """;
        // Enums are stored by name, so renaming a FocusState or EnforcementMode member changes the
        // text written here, and Load must still be able to parse it.
        command.Parameters.AddWithValue("@focusState", state.FocusState.ToString());
        command.Parameters.AddWithValue("@mode", state.EnforcementMode.ToString());
        command.Parameters.AddWithValue("@workStarted", DbValue.Text(state.WorkSessionStartedAt));
        command.Parameters.AddWithValue("@accumulated", state.AccumulatedActiveSeconds);
        command.Parameters.AddWithValue("@unconfirmed", state.UnconfirmedActiveSeconds);
        command.Parameters.AddWithValue("@todayDate", DbValue.Text(state.TodayDate));
        command.Parameters.AddWithValue("@todaySeconds", state.TodayActiveSeconds);
        command.Parameters.AddWithValue("@todayBreakSeconds", state.TodayBreakSeconds);
        command.Parameters.AddWithValue("@breakStarted", DbValue.Text(state.BreakStartedAt));
        command.Parameters.AddWithValue("@breakEnds", DbValue.Text(state.BreakEndsAt));
        command.Parameters.AddWithValue("@heartbeat", DbValue.Text(state.LastHeartbeatAt));
        // The cast to object lets ?? mix int? with DBNull.Value, so a missing PID is stored as SQL
        // NULL.
        command.Parameters.AddWithValue("@pid", state.AppPid ?? (object)DBNull.Value);
        // UpdatedAt is formatted here with the round-trip "O" pattern and the invariant culture,
        // which keeps the offset, instead of going through DbValue.Text.
        command.Parameters.AddWithValue("@updatedAt", state.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }
}
