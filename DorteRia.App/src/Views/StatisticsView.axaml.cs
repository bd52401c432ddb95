/*
 * Avalonia user control code-behind that only loads its markup-defined layout.
 */
using Avalonia.Controls;
using DorteRia.App.ViewModels;

namespace DorteRia.App.Views;

public partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
