using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorteRia.App.Views;

/// <summary>
/// Dashboard tab: the live status hero (mode + working/taking-a-break state), circular countdown,
/// today's stat tiles, the Start-break-now / Pause- and Resume-enforcement buttons, and the license and update banners.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    /// <summary>
    /// Loads DashboardView.axaml into this control; without this call the view renders nothing.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
