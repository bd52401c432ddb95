/*
 * Stores settings as text key/value rows in the Settings table. Load reads the whole table once
 * and lays the parsed values over a default BurnoutSettings, so a missing or unparsable key keeps
 * its default. Save writes the four timer keys and the enforcement mode in one transaction. The
 * other accessors each read or write a single key over a fresh connection and treat an empty
 * string as no value. Every write goes through Upsert, which also stamps UpdatedAt.
 */
using System.Globalization;
using DorteRia.Core.Models;
using DorteRia.Shared;
using Microsoft.Data.Sqlite;

namespace DorteRia.Core.Storage;

public sealed class SettingsStore : ISettingsStore
{
    // Non-timer keys stored alongside BurnoutSettings.
    private const string KeySetupComplete = "SetupComplete";
    private const string KeyGuardianHash = "GuardianSecretHash";

    private readonly ISqliteConnectionFactory _factory;

    public SettingsStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public BurnoutSettings Load()
    {
        // One query loads every row up front, so the key lookups below do not go back to the
        // database.
        var values = ReadAll();
        var settings = new BurnoutSettings();

        // Each timer value is applied only if it parses as an invariant integer. For example, "45"
        // becomes 45, while "abc" or a missing key keeps the default. No range check is made here.
        if (TryInt(values, "WorkSessionLimitMinutes", out var session))
        {
            settings.WorkSessionLimitMinutes = session;
        }

        if (TryInt(values, "BreakDurationMinutes", out var breakMinutes))
        {
            settings.BreakDurationMinutes = breakMinutes;
        }

        if (TryInt(values, "WarningBeforeBreakMinutes", out var warning))
        {
            settings.WarningBeforeBreakMinutes = warning;
        }

        if (TryInt(values, "IdleThresholdSeconds", out var idle))
        {
            settings.IdleThresholdSeconds = idle;
        }

        if (values.TryGetValue("EnforcementMode", out var mode))
        {
            settings.EnforcementMode = EnforcementModes.Parse(mode);
        }

        return settings;
    }

    public void Save(BurnoutSettings settings)
    {
        // These key names must match the ones Load looks up, or saved values will be ignored on
        // the next Load.
        var pairs = new Dictionary<string, string>
        {
            ["WorkSessionLimitMinutes"] = Int(settings.WorkSessionLimitMinutes),
            ["BreakDurationMinutes"] = Int(settings.BreakDurationMinutes),
            ["WarningBeforeBreakMinutes"] = Int(settings.WarningBeforeBreakMinutes),
            ["IdleThresholdSeconds"] = Int(settings.IdleThresholdSeconds),
            ["EnforcementMode"] = settings.EnforcementMode.ToString(),
        };

        using var connection = _factory.Open();
        // The five upserts commit together. If one throws, Commit is never reached, and disposing
        // the uncommitted transaction rolls back the ones already written.
        using var transaction = connection.BeginTransaction();
        foreach (var (key, value) in pairs)
        {
            Upsert(connection, transaction, key, value);
        }

        transaction.Commit();
    }

    public bool IsSetupComplete()
    {
        // A missing, empty or non-boolean value counts as false. bool.ToString writes "True" or
        // "False", which bool.TryParse accepts.
        return bool.TryParse(Get(KeySetupComplete), out var complete) && complete;
    }

    public void SetSetupComplete(bool complete)
    {
        Set(KeySetupComplete, complete.ToString());
    }

    public string? GetGuardianSecretHash()
    {
        var hash = Get(KeyGuardianHash);
        // Clearing works by storing an empty string, which reads back here as null.
        return string.IsNullOrEmpty(hash) ? null : hash;
    }

    public void SetGuardianSecretHash(string hash)
    {
        // A null hash is written as an empty string, which GetGuardianSecretHash then reports as
        // null.
        Set(KeyGuardianHash, hash ?? string.Empty);
    }

    public string? GetValue(string key)
    {
        // A null or empty key returns null without touching the database, and SetValue likewise
        // ignores it.
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        var value = Get(key);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public void SetValue(string key, string? value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        Set(key, value ?? string.Empty);
    }

    private Dictionary<string, string> ReadAll()
    {
        // Keys are compared case-sensitively. Upsert's ON CONFLICT(Key) requires Key to be unique,
        // so each key appears once.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Key, Value FROM Settings;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values[reader.GetString(0)] = reader.GetString(1);
        }

        return values;
    }

    private string? Get(string key)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = @key;";
        command.Parameters.AddWithValue("@key", key);
        // ExecuteScalar gives null when no row matches, and the `as string` cast also yields null
        // for a non-text value.
        return command.ExecuteScalar() as string;
    }

    private void Set(string key, string value)
    {
        using var connection = _factory.Open();
        Upsert(connection, null, key, value);
    }

    private static void Upsert(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string key,
        string value)
    {
        using var command = connection.CreateCommand();
        // Set passes a null transaction, so its single write runs in autocommit mode, while Save
        // passes its shared transaction.
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO Settings (Key, Value, UpdatedAt) VALUES (@key, @value, @updatedAt)
            ON CONFLICT(Key) DO UPDATE SET Value = @value, UpdatedAt = @updatedAt;
            """;
        command.Parameters.AddWithValue("@key", key);
        command.Parameters.AddWithValue("@value", value);
        // The stamp uses local time with its offset, in the round-trip "O" format.
        command.Parameters.AddWithValue("@updatedAt", DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static bool TryInt(IReadOnlyDictionary<string, string> values, string key, out int result)
    {
        // The out value is reset to 0 so it is defined on every path. Callers use it only when the
        // method returns true.
        result = 0;
        return values.TryGetValue(key, out var raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
