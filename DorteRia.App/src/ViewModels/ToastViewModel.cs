/*
 * Holds a toast's title, countdown text (starting at 00:00) and message as bindable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorteRia.App.ViewModels;

public partial class ToastViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _countdown = "00:00";

    [ObservableProperty]
    private string _message = string.Empty;
}
