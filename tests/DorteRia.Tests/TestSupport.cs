using DorteRia.Core.Services;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using Microsoft.Data.Sqlite;

namespace DorteRia.Tests;

/// <summary>A real SQLite file in a fresh temporary folder, with the schema created.</summary>
public sealed class TempDatabase : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dorteria-test-").FullName;

    public TempDatabase()
    {
        Path = System.IO.Path.Combine(_folder, "dorteria.db");
        Factory = new SqliteConnectionFactory(Path);
        new DatabaseInitializer(Factory).Initialize();
    }

    public string Path { get; }
    public SqliteConnectionFactory Factory { get; }

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared first to let the folder
        // be deleted; if deletion still fails with an IOException, the folder is left behind.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}

public sealed class FakeClock : IClock
{
    /// <summary>
    /// Starts at 9:00 local time on a fixed day, so every test begins from the same instant.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(new DateTime(2026, 3, 2, 9, 0, 0));

    public void Advance(TimeSpan by) => Now += by;
}

public sealed class FakeActivity : IUserActivityService
{
    public TimeSpan Idle { get; set; }
    public bool Locked { get; set; }

    public TimeSpan GetIdleTime() => Idle;
    public bool IsSessionLocked() => Locked;
}

public sealed class FakeUpdateCheck : IUpdateCheckClient
{
    public VersionCheckResult Result { get; set; } = new(VersionCheckOutcome.NetworkError, null, null, null);

    public Task<VersionCheckResult> FetchLatestAsync(CancellationToken ct = default) => Task.FromResult(Result);
}
