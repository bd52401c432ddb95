/*
 * Lays down the SQLite schema in one multi-statement batch, with tables and columns that match, by
 * name, what the stores insert and select. Initialize has to run before any store's first query,
 * because a query against a missing table fails. Every date and time column is TEXT, since DbValue
 * writes those values as round-trip text, and counters are INTEGER.
 */
namespace DorteRia.Core.Storage;

/// <summary>
/// Creates every table the stores read and write. Each statement runs only when its table or
/// index is missing, so it is safe on every start and never touches existing rows.
/// </summary>
public sealed class DatabaseInitializer
{
    /// <summary>
    /// This is the only state: each Initialize call opens its own connection and disposes it before
    /// returning.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    public DatabaseInitializer(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// IF NOT EXISTS checks only the name, so editing a column here leaves an existing database's
    /// table unchanged, and only new databases get the new layout.
    /// </summary>
    public void Initialize()
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The upserts depend on these keys. ON CONFLICT(Id) needs the INTEGER primary key of the
        // single-row tables, which the stores pin to 1, and ON CONFLICT(Date) needs the
        // DailyStats.Date key. License columns other than Id are nullable, so a row can hold only
        // FirstRunAt or only the license fields.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT NOT NULL PRIMARY KEY,
                Value TEXT NOT NULL,
                UpdatedAt TEXT);

            CREATE TABLE IF NOT EXISTS RuntimeState (
                Id INTEGER NOT NULL PRIMARY KEY,
                FocusState TEXT,
                EnforcementMode TEXT,
                WorkSessionStartedAt TEXT,
                AccumulatedActiveSeconds INTEGER NOT NULL DEFAULT 0,
                UnconfirmedActiveSeconds INTEGER NOT NULL DEFAULT 0,
                TodayDate TEXT,
                TodayActiveSeconds INTEGER NOT NULL DEFAULT 0,
                TodayBreakSeconds INTEGER NOT NULL DEFAULT 0,
                BreakStartedAt TEXT,
                BreakEndsAt TEXT,
                LastHeartbeatAt TEXT,
                AppPid INTEGER,
                UpdatedAt TEXT);

            CREATE TABLE IF NOT EXISTS TimelineEvents (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                Day TEXT NOT NULL,
                At TEXT NOT NULL,
                Kind TEXT NOT NULL,
                Detail TEXT);
            CREATE INDEX IF NOT EXISTS IX_TimelineEvents_Day ON TimelineEvents (Day);

            CREATE TABLE IF NOT EXISTS SessionLog (
                Id TEXT NOT NULL PRIMARY KEY,
                Day TEXT NOT NULL,
                StartedAt TEXT NOT NULL,
                EndedAt TEXT,
                WorkSeconds INTEGER NOT NULL,
                BreakSeconds INTEGER NOT NULL,
                CompletedNormally INTEGER NOT NULL,
                EmergencyUnlocked INTEGER NOT NULL,
                Mode TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS IX_SessionLog_Day ON SessionLog (Day);

            CREATE TABLE IF NOT EXISTS EmergencyUnlockLog (
                Id TEXT NOT NULL PRIMARY KEY,
                Day TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                Mode TEXT NOT NULL,
                RemainingBreakSeconds INTEGER NOT NULL,
                Reason TEXT,
                GuardianCodeUsed INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS IX_EmergencyUnlockLog_Day ON EmergencyUnlockLog (Day);

            CREATE TABLE IF NOT EXISTS DailyStats (
                Date TEXT NOT NULL PRIMARY KEY,
                WorkSeconds INTEGER NOT NULL,
                BreakSeconds INTEGER NOT NULL,
                BreaksCompleted INTEGER NOT NULL,
                UpdatedAt TEXT);

            CREATE TABLE IF NOT EXISTS License (
                Id INTEGER NOT NULL PRIMARY KEY,
                LicenseKey TEXT,
                LicensedEmail TEXT,
                ActivatedAt TEXT,
                LastOnlineValidatedAt TEXT,
                LastValidationToken TEXT,
                FirstRunAt TEXT);

            CREATE TABLE IF NOT EXISTS Customization (
                Id INTEGER NOT NULL PRIMARY KEY,
                Json TEXT NOT NULL,
                UpdatedAt TEXT);
            """;
        // No transaction wraps the batch. If a later statement fails, the earlier tables stay, and
        // the next start creates only what is still missing.
        command.ExecuteNonQuery();
    }
}
