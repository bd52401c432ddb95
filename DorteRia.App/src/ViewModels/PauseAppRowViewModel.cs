/*
 * Wraps a PauseApp as a list row whose Enabled flag can be toggled, and whose Remove command hands
 * the row to the owner's callback. ToModel builds a new PauseApp from the current values.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Core.Models;

namespace DorteRia.App.ViewModels;

public partial class PauseAppRowViewModel : ViewModelBase
{
    private readonly Action<PauseAppRowViewModel> _remove;

    public PauseAppRowViewModel(PauseApp app, Action<PauseAppRowViewModel> remove)
    {
        _remove = remove;
        ExeName = app.ExeName;
        DisplayName = app.DisplayName;
        Path = app.Path;
        // Setting the backing field skips the generated change notification during construction.
        _enabled = app.Enabled;
    }

    public string ExeName { get; }

    public string DisplayName { get; }

    public string Path { get; }

    /// <summary>
    /// An empty or whitespace display name falls back to the executable name, so "notepad" shows as
    /// "notepad.exe".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(DisplayName) ? ExeName + ".exe" : DisplayName;

    public string Detail => string.IsNullOrWhiteSpace(Path) ? ExeName + ".exe" : Path;

    [ObservableProperty]
    private bool _enabled;

    [RelayCommand]
    private void Remove() => _remove(this);

    public PauseApp ToModel() => new()
    {
        ExeName = ExeName,
        DisplayName = DisplayName,
        Path = Path,
        Enabled = Enabled,
    };
}
