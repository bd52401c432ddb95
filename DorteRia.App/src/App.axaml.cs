/*
 * Starts the Avalonia desktop app once the framework is ready, but only when a service container
 * was supplied. It installs the tray icon, routes single-instance activations to the dashboard,
 * then opens the setup wizard if onboarding is unfinished, or settings if the trial has expired.
 * Last, it signals the UI-ready gate. Each stage is written to the crash log, and any exception is
 * logged and rethrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using DorteRia.App.Services;
using DorteRia.App.Tray;
using DorteRia.App.ViewModels;
using DorteRia.App.Views;
using DorteRia.Core.Services;
using DorteRia.Core.Storage;

namespace DorteRia.App;

public class App : Application
{
    private readonly IServiceProvider? _services;
    private readonly SingleInstanceService? _singleInstance;

    /// <summary>
    /// Leaves both fields null, so OnFrameworkInitializationCompleted skips all startup work and
    /// only calls the base method.
    /// </summary>
    public App()
    {
    }

    public App(IServiceProvider services, SingleInstanceService singleInstance)
    {
        _services = services;
        _singleInstance = singleInstance;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        try
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _services != null)
            {
                CrashLog.Write("framework init: begin");
                // With explicit shutdown, closing the wizard or any other window does not end the
                // process; the app lives on in the tray until Shutdown is called.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                _services.GetRequiredService<TrayController>().Install();
                CrashLog.Write("framework init: tray installed");

                var window = _services.GetRequiredService<IWindowService>();
                if (_singleInstance != null)
                {
                    // Subscribing before the listener starts means no activation can be raised
                    // while no handler is attached.
                    _singleInstance.Activated += window.ShowDashboard;
                    _singleInstance.StartActivationListener();
                }

                var settings = _services.GetRequiredService<ISettingsStore>();
                if (!settings.IsSetupComplete())
                {
                    ShowSetupWizard();
                    CrashLog.Write("framework init: wizard shown");
                }
                else if (_services.GetRequiredService<ILicenseService>().Status == LicenseStatus.TrialExpired)
                {
                    // Onboarding done but the trial has run out: open settings
                    // so the user can enter a paid key.
                    window.ShowSettings();
                    CrashLog.Write("framework init: license prompt shown (trial expired)");
                }

                // Signaled only after the tray and any first window are set up.
                _services.GetRequiredService<Hosting.UiReadyGate>().SignalReady();
                CrashLog.Write("framework init: done (ui ready signaled)");
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("OnFrameworkInitializationCompleted", ex);
            // Rethrown so a startup failure still surfaces after being logged.
            throw;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowSetupWizard()
    {
        var vm = _services!.GetRequiredService<SetupWizardViewModel>();
        var window = new SetupWizardWindow { DataContext = vm };
        vm.Completed += window.Close;
        window.Show();
    }
}
