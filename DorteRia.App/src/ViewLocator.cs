using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DorteRia.App.ViewModels;

namespace DorteRia.App;

/// <summary>
/// Finds the view for a page view model by name: DorteRia.App.ViewModels.XViewModel is shown by
/// DorteRia.App.Views.XView.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
        {
            return null;
        }

        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal);
        name = name[..^"ViewModel".Length] + "View";
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "No view for " + data.GetType().Name }
            : (Control)Activator.CreateInstance(type)!;
    }

    /// <summary>
    /// Lists give their rows an item template of their own, which wins over this one.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
