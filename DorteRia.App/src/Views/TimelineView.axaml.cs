/*
 * Code-behind that builds the timeline user control from its XAML.
 */
using Avalonia.Controls;

namespace DorteRia.App.Views;

public partial class TimelineView : UserControl
{
    public TimelineView()
    {
        // Generated call that loads the markup and its named controls.
        InitializeComponent(true);
    }
}
