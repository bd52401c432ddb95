/*
 * Empty abstract base giving view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorteRia.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
