/*
 * Checks UpdateService against a fake version check whose result each test sets, with a
 * SettingsStore on a temporary database that keeps the dismissed version across service instances.
 */
using DorteRia.Core.Services;
using DorteRia.Core.Storage;

namespace DorteRia.Tests.Core;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly FakeUpdateCheck _check = new();

    public void Dispose() => _db.Dispose();

    private UpdateService NewService() => new(_check, new SettingsStore(_db.Factory));

    [Fact]
    public async Task NewerVersion_IsAvailableUntilDismissed_AndStaysDismissedAfterRestart()
    {
        _check.Result = new VersionCheckResult(VersionCheckOutcome.Success, "v999.0.0", "http://dl", "http://notes");
        var service = NewService();
        var statuses = new List<UpdateStatus>();
        // Changed fires as the check starts and again as it ends, recording Checking and then
        // Available.
        service.Changed += () => statuses.Add(service.Status);

        await service.CheckAsync();

        Assert.Equal([UpdateStatus.Checking, UpdateStatus.Available], statuses);
        Assert.True(service.IsUpdateAvailable);
        Assert.Equal("http://dl", service.DownloadUrl);

        service.DismissCurrent();
        Assert.False(service.IsUpdateAvailable);

        // A new service on the same database still finds the update, but the dismissal stored
        // earlier keeps IsUpdateAvailable false.
        var restarted = NewService();
        await restarted.CheckAsync();
        Assert.Equal(UpdateStatus.Available, restarted.Status);
        Assert.False(restarted.IsUpdateAvailable);
    }

    [Fact]
    public async Task SameVersion_IsUpToDate_AndFailuresKeepTheirKind()
    {
        var service = NewService();
        // The fake reports the running version itself, so there is nothing newer.
        _check.Result = new VersionCheckResult(VersionCheckOutcome.Success, AppVersion.CurrentString, null, null);
        await service.CheckAsync();
        Assert.Equal(UpdateStatus.UpToDate, service.Status);

        _check.Result = new VersionCheckResult(VersionCheckOutcome.NetworkError, null, null, null);
        await service.CheckAsync();
        Assert.Equal(UpdateStatus.NetworkError, service.Status);

        _check.Result = new VersionCheckResult(VersionCheckOutcome.ServerError, null, null, null);
        await service.CheckAsync();
        Assert.Equal(UpdateStatus.ServerError, service.Status);
        Assert.False(service.IsUpdateAvailable);
    }

    [Fact]
    public void VersionTags_ParseWithPrefixAndSuffix()
    {
        // Parse trims spaces and drops the leading v and the -beta+abc suffix, while a lone number
        // or a word gives null.
        Assert.Equal(new Version(1, 4, 2), AppVersion.Parse(" v1.4.2-beta+abc "));
        Assert.Null(AppVersion.Parse("5"));
        Assert.Null(AppVersion.Parse("latest"));
    }
}
