/*
 * Avalonia window code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace DorteRia.App.Views;

public partial class SetupWizardWindow : Window
{
    public SetupWizardWindow()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
