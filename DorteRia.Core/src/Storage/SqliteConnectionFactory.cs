using Microsoft.Data.Sqlite;

namespace DorteRia.Core.Storage;

/// <summary>
/// Opens SQLite connections. Writable connections use WAL journaling, NORMAL synchronous mode and a
/// busy timeout; read-only connections use a busy timeout and query-only mode.
/// </summary>
public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _connectionString;
    private readonly bool _readOnly;

    public SqliteConnectionFactory(string databasePath, bool readOnly = false)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        };

        _connectionString = builder.ToString();
        _readOnly = readOnly;
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var pragma = connection.CreateCommand();
        // Read-only connections cannot switch the journal mode. busy_timeout=5000 makes a locked
        // database wait up to 5 seconds before failing.
        pragma.CommandText = _readOnly
            ? "PRAGMA busy_timeout=5000; PRAGMA query_only=TRUE;"
            : "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();

        return connection;
    }
}
