/*
 * Builds the system tray icon and its menu, and wires their clicks to the window service, the
 * break engine and the update service. Install must run once the Avalonia application exists,
 * since it registers the icon through Application.Current. After that, two subscriptions keep the
 * menu current: view-model property changes refresh the labels, tooltip and quit state, and
 * update-service changes show or hide the update entry.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using DorteRia.App.Services;
using DorteRia.App.ViewModels;
using DorteRia.Core.Services;

namespace DorteRia.App.Tray;

/// <summary>
/// Owns the system tray icon and its native menu.
/// </summary>
public sealed class TrayController
{
    private readonly TrayIconViewModel _vm;
    private readonly IWindowService _windows;
    private readonly BreakEngine _engine;
    private readonly IUpdateService _updates;
    private TrayIcon? _icon;
    private NativeMenuItem? _timeItem;
    private NativeMenuItem? _modeItem;
    private NativeMenuItem? _quitItem;
    private NativeMenuItem? _updateItem;

    public TrayController(TrayIconViewModel vm, IWindowService windows, BreakEngine engine, IUpdateService updates)
    {
        _vm = vm;
        _windows = windows;
        _engine = engine;
        _updates = updates;
    }

    public void Install()
    {
        var openItem = new NativeMenuItem { Header = "Open dashboard" };
        openItem.Click += (_, _) => _windows.ShowDashboard();

        // Both items are disabled, so they act as read-only labels whose headers
        // OnViewModelChanged rewrites.
        _timeItem = new NativeMenuItem { Header = _vm.TimeUntilBreakLabel, IsEnabled = false };
        _modeItem = new NativeMenuItem { Header = _vm.ModeLabel, IsEnabled = false };

        var settingsItem = new NativeMenuItem { Header = "Settings…" };
        settingsItem.Click += (_, _) => _windows.ShowSettings();

        var breakNowItem = new NativeMenuItem { Header = "Start break now" };
        breakNowItem.Click += (_, _) => _engine.ForceBreakNow();

        _updateItem = new NativeMenuItem
        {
            Header = "Update available…",
            IsVisible = _updates.IsUpdateAvailable,
        };
        _updateItem.Click += (_, _) => OpenDownload();

        _quitItem = new NativeMenuItem { Header = "Quit", IsEnabled = _vm.CanQuit };
        _quitItem.Click += (_, _) => Quit();

        var menu = new NativeMenu();
        menu.Items.Add(openItem);
        menu.Items.Add(_timeItem);
        menu.Items.Add(_modeItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(settingsItem);
        menu.Items.Add(breakNowItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(_updateItem);
        menu.Items.Add(_quitItem);

        _icon = new TrayIcon
        {
            Icon = LoadIcon(),
            ToolTipText = _vm.ToolTip,
            Menu = menu,
            IsVisible = true,
        };
        // Clicking the icon itself opens the dashboard, the same as the first menu entry.
        _icon.Clicked += (_, _) => _windows.ShowDashboard();

        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });

        _vm.PropertyChanged += OnViewModelChanged;
        _updates.Changed += OnUpdateChanged;
    }

    private void OnUpdateChanged()
    {
        // The update item is a UI object, so the visibility change is posted to the UI thread
        // whatever thread raised Changed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_updateItem is not null)
            {
                _updateItem.IsVisible = _updates.IsUpdateAvailable;
            }
        });
    }

    private void OpenDownload()
    {
        try
        {
            // When DownloadUrl is null, a fixed fallback address is used. UseShellExecute true
            // hands the address to the operating system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_updates.DownloadUrl ?? "https://downloads.example/download") { UseShellExecute = true });
        }
        catch
        {
            // Best-effort: a failed browser launch shouldn't break the tray.
        }
    }

    /// <summary>
    /// Every property change refreshes all four targets, whatever e.PropertyName names. Unlike
    /// OnUpdateChanged, this handler does not post, so it updates on the raising thread.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_timeItem is not null)
        {
            _timeItem.Header = _vm.TimeUntilBreakLabel;
        }

        if (_modeItem is not null)
        {
            _modeItem.Header = _vm.ModeLabel;
        }

        if (_quitItem is not null)
        {
            _quitItem.IsEnabled = _vm.CanQuit;
        }

        if (_icon is not null)
        {
            _icon.ToolTipText = _vm.ToolTip;
        }
    }

    /// <summary>
    /// The first asset that opens wins, so logo.png takes precedence over tray.png. If both fail,
    /// it returns null.
    /// </summary>
    private static WindowIcon? LoadIcon()
    {
        // Try known asset names in priority order.
        foreach (var assetName in new[] { "Assets/logo.png", "Assets/tray.png" })
        {
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://DorteRia.App/" + assetName));
                return new WindowIcon(stream);
            }
            catch
            {
                // Missing asset: fall through. A tray icon with no image still
                // shows its tooltip/menu, so this isn't fatal.
            }
        }

        return null;
    }

    private void Quit()
    {
        // CanQuit is re-read at click time, so a quit is refused whenever the view model currently
        // forbids it.
        if (!_vm.CanQuit)
        {
            return;
        }

        // Only a classic desktop lifetime is shut down; under any other lifetime, the click does
        // nothing.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }
}
