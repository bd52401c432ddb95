/*
 * Checks LicenseService's trial clock and key activation against a temporary database, a fake
 * clock and a fixed machine id. The activation client counts its calls and always answers
 * ServerError, so any attempt to reach the activation client shows up in Calls.
 */
using DorteRia.Core.Services;
using DorteRia.Core.Storage;

namespace DorteRia.Tests.Core;

public sealed class LicenseTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly FakeClock _clock = new();
    private readonly CountingActivation _activation = new();

    public void Dispose() => _db.Dispose();

    private LicenseService NewService() =>
        new(new LicenseStore(_db.Factory), _clock, new FixedMachine(), _activation);

    [Fact]
    public void Trial_CountsWholeDaysFromTheFirstRun_AndExpiresAtFourteen()
    {
        var firstRun = _clock.Now;
        Assert.Equal(LicenseStatus.Trial, NewService().Status);
        Assert.Equal(14, NewService().TrialDaysLeft);

        // A later start keeps the first anchor rather than restarting the trial.
        _clock.Now = firstRun.AddDays(2.9);
        var service = NewService();
        // 2.9 days after the first run, only whole days count: 2 have passed, so 12 of the 14 are
        // left.
        Assert.Equal(12, service.TrialDaysLeft);
        Assert.Equal(firstRun, new LicenseStore(_db.Factory).GetOrInitFirstRunAt(_clock.Now));

        _clock.Now = firstRun.AddDays(14);
        Assert.Equal(0, service.TrialDaysLeft);
        Assert.Equal(LicenseStatus.TrialExpired, service.Status);
        Assert.Null(service.LicensedEmail);

        // Moving the clock back before the anchor never adds days beyond the trial length.
        _clock.Now = firstRun.AddDays(-3);
        // With the clock three days before the anchor, the days left stay capped at 14.
        Assert.Equal(14, service.TrialDaysLeft);
    }

    [Fact]
    public async Task KeyFailingTheOfflineCheck_IsRefusedWithoutAsking()
    {
        var service = NewService();
        var changed = 0;
        service.Changed += () => changed++;

        // The offline check alone rejects this key, so the client is never called, Changed never
        // fires and no key is stored.
        var result = await service.ActivateAsync("me@example.com", "SB2-" + new string('A', 86));

        Assert.Equal(ActivationOutcome.InvalidKey, result.Outcome);
        Assert.Equal(0, _activation.Calls);
        Assert.Equal(0, changed);
        Assert.Equal(LicenseStatus.Trial, service.Status);
        Assert.Null(new LicenseStore(_db.Factory).GetLicense().LicenseKey);
    }

    [Fact]
    public void StoredRecordWithoutAValidToken_StaysATrial()
    {
        // A record whose token fails verification does not license the app, but the record itself
        // is kept, as the stored email shows.
        new LicenseStore(_db.Factory).SetLicense(new StoredLicense("SB2-x", "me@example.com", _clock.Now, _clock.Now, "SB2A-forged"));

        var service = NewService();

        Assert.Equal(LicenseStatus.Trial, service.Status);
        Assert.Equal("me@example.com", new LicenseStore(_db.Factory).GetLicense().LicensedEmail);
    }

    private sealed class FixedMachine : IMachineIdProvider
    {
        public string MachineId => "test-machine";
    }

    private sealed class CountingActivation : ILicenseActivationClient
    {
        public int Calls { get; private set; }

        public Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(new ActivationResult(ActivationOutcome.ServerError, null, null));
        }
    }
}
