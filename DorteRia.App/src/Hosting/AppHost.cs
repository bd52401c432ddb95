/*
 * Builds the generic host that runs the app and the loop that drives its break engine. Build
 * creates the data directory, registers the platform, storage, core, overlay, tray and view-model
 * services (nearly all as singletons) plus three hosted services, then builds the host and
 * initializes the database before returning it. BreakEngineHostedService loads the engine,
 * attaches the UI coordinator, waits on the shared UiReadyGate, and then ticks the engine once a
 * second, handing each new state to the coordinator. While the license reports an expired trial,
 * ticks are skipped unless a locked break is in progress.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DorteRia.App.Overlays;
using DorteRia.App.Services;
using DorteRia.App.Tray;
using DorteRia.App.ViewModels;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Security;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using DorteRia.Platform.Windows.Activity;
using DorteRia.Platform.Windows.Input;
using DorteRia.Platform.Windows.Machine;
using DorteRia.Platform.Windows.Processes;
using DorteRia.Platform.Windows.Startup;
using DorteRia.Shared;

namespace DorteRia.App.Hosting;

public static class AppHost
{
    public static IHost Build(string[] args)
    {
        // All app data lives under a single data directory.
        Directory.CreateDirectory(DorteRiaConstants.DataDirectory);

        // The command-line args passed here feed builder.Configuration, which the update-check
        // factory below reads.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        var services = builder.Services;

        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IUserActivityService, WindowsUserActivityService>();
        services.AddSingleton<IStartupService>(_ => new RunKeyStartupRegistration());
        services.AddSingleton<IMachineIdProvider, WindowsMachineIdProvider>();
        services.AddSingleton<IBreakKeyBlocker, BreakKeyBlocker>();

        // The concrete type is registered first and the interface forwards to it, so both resolve
        // to one shared instance; a plain interface-to-type registration would create a second,
        // separate one.
        services.AddSingleton<RunningAppsService>();
        services.AddSingleton<IRunningAppsService>(sp => sp.GetRequiredService<RunningAppsService>());

        // Core pieces are platform-independent — wired here, not inside Core.
        services.AddSingleton<ISqliteConnectionFactory>(_ =>
            new SqliteConnectionFactory(DorteRiaConstants.DatabasePath));
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IRuntimeStateStore, RuntimeStateStore>();
        services.AddSingleton<ISessionLogStore, SessionLogStore>();
        services.AddSingleton<IEmergencyUnlockLogStore, EmergencyUnlockLogStore>();
        services.AddSingleton<IDailyStatsStore, DailyStatsStore>();
        services.AddSingleton<ITimelineStore, TimelineStore>();
        services.AddSingleton<ILicenseStore, LicenseStore>();
        services.AddSingleton<ICustomizationStore, CustomizationStore>();
        services.AddSingleton<ISettingsValidator, SettingsValidator>();
        services.AddSingleton<DorteRia.Core.Security.ISecretHasher, DorteRia.Core.Security.Pbkdf2SecretHasher>();
        services.AddSingleton<Core.Services.IEmergencyUnlockService, Core.Services.EmergencyUnlockService>();
        services.AddSingleton<ILicenseActivationClient, LicenseActivationClient>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // UpdateCheckUrl comes from the environment or the command line (--UpdateCheckUrl=...).
        services.AddSingleton<IUpdateCheckClient>(_ =>
            new UpdateCheckClient(builder.Configuration["UpdateCheckUrl"] ?? UpdateCheckClient.VersionUrl));
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IBreakHoldSource, PauseAppHoldSource>();
        services.AddSingleton<Core.Services.BreakEngine>();

        services.AddSingleton<OverlayViewModel>();
        services.AddSingleton<IOverlayController, OverlayManager>();
        services.AddSingleton<UiReadyGate>();
        services.AddSingleton<UiBreakCoordinator>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<TrayController>();
        services.AddSingleton<TrayIconViewModel>();

        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<StatisticsViewModel>();
        services.AddSingleton<TimelineViewModel>();
        services.AddSingleton<CustomizeViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        // Transient, unlike the rest, so each resolve yields a fresh wizard view model rather than
        // reusing an earlier one's state.
        services.AddTransient<SetupWizardViewModel>();

        // Hosted services start only when the host runs. The engine and update loops both wait on
        // UiReadyGate; the watchdog does not.
        services.AddHostedService<BreakEngineHostedService>();
        services.AddHostedService<UpdateCheckHostedService>();
        services.AddHostedService<WatchdogService>();

        var host = builder.Build();
        // Runs after Build but before the caller can start the host, so the database is
        // initialized before any hosted service ticks.
        host.Services.GetRequiredService<DatabaseInitializer>().Initialize();
        return host;
    }
}

/// <summary>
/// Drives the engine's 1-second tick. The engine never touches the UI: it
/// records state, and the coordinator reacts to its events.
/// </summary>
public sealed class BreakEngineHostedService : BackgroundService
{
    private readonly Core.Services.BreakEngine _engine;
    private readonly UiBreakCoordinator _coordinator;
    private readonly UiReadyGate _uiReady;
    /// <summary>
    /// Status is read on every tick, so a license change takes effect within a second, without a
    /// restart.
    /// </summary>
    private readonly DorteRia.Core.Services.ILicenseService _license;

    public BreakEngineHostedService(Core.Services.BreakEngine engine, UiBreakCoordinator coordinator,
        UiReadyGate uiReady, DorteRia.Core.Services.ILicenseService license)
    {
        _engine = engine;
        _coordinator = coordinator;
        _uiReady = uiReady;
        _license = license;
    }

    /// <summary>
    /// Returning from ExecuteAsync ends only this loop, not the host. A startup failure is logged,
    /// and the engine then never ticks for the rest of the process's life.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _engine.Load();
            // The coordinator is attached before the wait, so it is subscribed before the first
            // Tick raises any events.
            _coordinator.Attach(_engine);
            // No tick until the tray UI is actually up.
            await _uiReady.Ready.WaitAsync(stoppingToken);
            // Pushes the freshly loaded state at once, so the UI shows it without waiting a second
            // for the first tick.
            _coordinator.Refresh(_engine.State, _engine.Settings, _engine.CurrentHold);
            CrashLog.Write("engine: ui ready, loop starting");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            CrashLog.Write("engine startup", ex);
            return;
        }

        // PeriodicTimer does not queue ticks. If a tick runs longer than a second, the missed ones
        // collapse into a single next tick instead of firing in a burst.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            var ticks = 0;
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // A break already in LockedBreak still ticks after expiry, so it runs to its
                    // end. Otherwise Tick and Refresh are both skipped.
                    if (_license.Status == DorteRia.Core.Services.LicenseStatus.TrialExpired
                        && _engine.State.FocusState != FocusState.LockedBreak)
                    {
                        // Trial over: no protection, but NEVER loudly.
                        if (ticks % 60 == 0) CrashLog.Write("engine: paused (trial expired, unlicensed)");
                        // The counter also advances while paused, so the paused message is written
                        // on counts 0, 60, 120 and so on: about once a minute.
                        ticks++;
                        continue;
                    }
                    // Tick must come before Refresh so the coordinator receives the state this
                    // tick produced.
                    _engine.Tick();
                    _coordinator.Refresh(_engine.State, _engine.Settings, _engine.CurrentHold);
                    // Diagnosis aid: one line every 30 s so a hang leaves a visible trail.
                    if (++ticks % 30 == 0)
                    {
                        // The counter is shared with the paused branch, so after a pause the
                        // 30-tick cadence continues from wherever the count stands.
                        CrashLog.Write($"diag: state={_engine.State.FocusState} work={_engine.State.AccumulatedActiveSeconds}s "
                            + $"unconfirmed={_engine.State.UnconfirmedActiveSeconds}s "
                            + $"idle={(int)_engine.LastIdle.TotalSeconds}s src={_engine.LastInputSource} "
                            + $"locked={_engine.LastLocked}"
                            + (_engine.CurrentHold is { } h ? $" hold={h}" : string.Empty));
                    }
                }
                catch (Exception ex)
                {
                    // One bad tick must not kill the loop.
                    CrashLog.Write("engine tick", ex);
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
