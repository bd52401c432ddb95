using Avalonia;
using Avalonia.Headless;
using DorteRia.App.Overlays;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;
using DorteRia.Platform.Windows.Processes;
using DorteRia.Shared;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DorteRia.Tests.Ui.HeadlessApp))]

namespace DorteRia.Tests.Ui;

/// <summary>The program's own App, with its styles and converters, on the headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DorteRia.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The App's stores, engine and view models joined as AppHost joins them, on a temporary database,
/// with a fake clock, fake input and a fake startup registration.
/// </summary>
public sealed class AppGraph : IDisposable
{
    /// <summary>
    /// The guardian password whose hash a seeded graph stores; tests type it to pass password
    /// checks.
    /// </summary>
    public const string Password = "open sesame";

    public TempDatabase Db { get; } = new();
    public FakeClock Clock { get; } = new();
    public FakeActivity Activity { get; } = new();
    public FakeStartup Startup { get; } = new();
    public FakeUpdateCheck UpdateCheck { get; } = new();
    public Pbkdf2SecretHasher Hasher { get; } = new();
    public SettingsStore Settings { get; }
    public CustomizationStore Customization { get; }
    public SessionLogStore Sessions { get; }
    public EmergencyUnlockLogStore Unlocks { get; }
    public DailyStatsStore Stats { get; }
    public TimelineStore Timeline { get; }
    public BreakEngine Engine { get; }
    public LicenseService License { get; }
    public UpdateService Updates { get; }

    /// <summary>
    /// mode takes effect only when setUp is true; with setUp false nothing is seeded, and the
    /// engine loads in the setup-required state that the wizard tests start from.
    /// </summary>
    public AppGraph(EnforcementMode mode = EnforcementMode.PasswordLocked, bool setUp = true)
    {
        Settings = new SettingsStore(Db.Factory);
        Customization = new CustomizationStore(Db.Factory);
        Sessions = new SessionLogStore(Db.Factory);
        Unlocks = new EmergencyUnlockLogStore(Db.Factory);
        Stats = new DailyStatsStore(Db.Factory);
        Timeline = new TimelineStore(Db.Factory);
        if (setUp)
        {
            // Seeding happens before the engine is built and loaded, so Engine.Load already sees
            // the chosen mode, the password hash and a completed setup.
            Settings.Save(new BurnoutSettings { EnforcementMode = mode });
            Settings.SetGuardianSecretHash(Hasher.Hash(Password));
            Settings.SetSetupComplete(true);
        }

        Engine = new BreakEngine(Clock, Activity, new RuntimeStateStore(Db.Factory), Settings, Sessions, Stats, Timeline,
            new PauseAppHoldSource(new RunningAppsService(), Customization));
        Engine.Load();
        License = new LicenseService(new LicenseStore(Db.Factory), Clock, new TestMachine(), new LicenseActivationClient());
        Updates = new UpdateService(UpdateCheck, Settings);
    }

    public OverlayViewModel NewOverlayModel() =>
        new(Engine, new EmergencyUnlockService(Hasher), Settings, Unlocks, Clock, Customization);

    /// <summary>
    /// NoBlocker's Start and Stop do nothing, so the overlay manager runs without a real key
    /// blocker.
    /// </summary>
    public OverlayManager NewOverlayManager() => new(NewOverlayModel(), new NoBlocker(), Customization);

    public DashboardViewModel NewDashboard() => new(Sessions, Unlocks, Engine, License, Updates);

    public SettingsViewModel NewSettings() => new(Settings, new SettingsValidator(), Hasher, Startup, Engine, License, Updates);

    public SetupWizardViewModel NewWizard() => new(Settings, new SettingsValidator(), Hasher, Startup, Engine);

    public CustomizeViewModel NewCustomize(IOverlayController overlay) =>
        new(Customization, Settings, Hasher, new RunningAppsService(), overlay);

    public StatisticsViewModel NewStatistics() => new(Stats, Engine, Clock);

    public TimelineViewModel NewTimeline() => new(Timeline, Clock);

    /// <summary>
    /// Only the database needs disposing, and disposing it deletes its temporary folder.
    /// </summary>
    public void Dispose() => Db.Dispose();

    private sealed class TestMachine : IMachineIdProvider
    {
        /// <summary>
        /// A fixed machine id, so license checks see the same machine in every test.
        /// </summary>
        public string MachineId => "test-machine";
    }

    private sealed class NoBlocker : IBreakKeyBlocker
    {
        public void Start(DateTimeOffset until) { }
        public void Stop() { }
    }
}

public sealed class FakeStartup : IStartupService
{
    /// <summary>
    /// Holds the outcome of the last Register or Unregister call, so tests can check whether saving
    /// asked for start-on-login.
    /// </summary>
    public bool Registered { get; private set; }
    public bool IsRegistered() => Registered;
    public void Register() => Registered = true;
    public void Unregister() => Registered = false;
}
