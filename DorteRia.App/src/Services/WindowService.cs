using System;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using DorteRia.App.ViewModels;
using DorteRia.App.Views;

namespace DorteRia.App.Services;

/// <summary>
/// Backing of the <see cref="IWindowService"/> seam. The single
/// <see cref="MainWindow"/> is created once, kept alive across closes, and just
/// raised to the front.
/// </summary>
public sealed class WindowService : IWindowService
{
    private readonly IServiceProvider _services;
    private MainWindow? _window;

    /// <summary>
    /// Resolves the view model lazily, on first use.
    /// </summary>
    public WindowService(IServiceProvider services) => _services = services;

    public void ShowDashboard() => OnUi(vm =>
    {
        vm.ShowDashboard();
        ShowAndActivate();
    });

    public void ShowSettings() => OnUi(vm =>
    {
        vm.ShowSettings();
        ShowAndActivate();
    });

    // Hop to the UI thread first, then resolve the VM and touch the window there.
    private void OnUi(Action<MainWindowViewModel> action)
        => Dispatcher.UIThread.Post(() => action(EnsureWindow()));

    /// <summary>
    /// Must run on the UI thread. The window is created once and bound to the view model resolved
    /// at that time.
    /// </summary>
    private MainWindowViewModel EnsureWindow()
    {
        var vm = _services.GetRequiredService<MainWindowViewModel>();
        if (_window is null)
        {
            _window = new MainWindow { DataContext = vm };
            // Hide on close instead of destroying.
            _window.Closing += (_, e) =>
            {
                // Cancelling the close and hiding instead keeps the same window and its state for
                // the next show.
                e.Cancel = true;
                _window.Hide();
            };
        }

        return vm;
    }

    private void ShowAndActivate()
    {
        if (_window is null)
        {
            return;
        }

        // Show alone does not bring an already visible window forward. Activate raises it.
        _window.Show();
        _window.Activate();
    }
}
