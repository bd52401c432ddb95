/*
 * Wraps a WindowedApp as a list row whose Add command passes the row to the owner's callback.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Platform.Windows.Processes;

namespace DorteRia.App.ViewModels;

public partial class RunningAppRowViewModel : ViewModelBase
{
    private readonly Action<RunningAppRowViewModel> _add;

    public RunningAppRowViewModel(WindowedApp app, Action<RunningAppRowViewModel> add)
    {
        App = app;
        _add = add;
    }

    public WindowedApp App { get; }

    public string Title => App.Label;

    /// <summary>
    /// The window title is appended only when it differs from the label, so it is never shown
    /// twice.
    /// </summary>
    public string Detail => App.Label == App.Title
        ? App.ExeName + ".exe"
        : App.ExeName + ".exe · " + App.Title;

    [RelayCommand]
    private void Add() => _add(this);
}
