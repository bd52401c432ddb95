using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorteRia.App.Overlays;

/// <summary>
/// The warning and break toasts — caption-free, transparent windows that sit in the
/// bottom-right of the working area, above the taskbar. They show the bound title,
/// countdown and message, with a button that dismisses the toast.
/// </summary>
public partial class NotificationWindow : Window
{
    private const int EdgeMargin = 16;

    public NotificationWindow()
    {
        InitializeComponent();
        Opened += (_, _) => PositionBottomRight();
        // SizeToContent sets the height only after layout, and wrapping text can change it later,
        // so the toast is re-anchored whenever its size changes.
        SizeChanged += (_, _) => PositionBottomRight();
    }

    private void PositionBottomRight()
    {
        var screen = Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
        // With no screen reported, the window keeps whatever position it already has.
        if (screen is null)
        {
            return;
        }

        // Bounds are in device-independent units but WorkingArea is in pixels. At scaling 1.5, a
        // width of 380 becomes 570 pixels.
        var size = PixelSize.FromSize(Bounds.Size, RenderScaling);
        var area = screen.WorkingArea;
        Position = new PixelPoint(
            area.X + area.Width - size.Width - EdgeMargin,
            area.Y + area.Height - size.Height - EdgeMargin);
    }

    private void OnDismissClick(object sender, RoutedEventArgs e) => Close();
}
