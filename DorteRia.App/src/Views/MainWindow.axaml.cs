/*
 * Defines the application's main window, built from its paired markup.
 */
using Avalonia.Controls;

namespace DorteRia.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the controls declared in markup before anything uses them.
        InitializeComponent();
    }
}
