/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;

namespace DorteRia.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
