/*
 * Renders the main window and the setup wizard on the headless platform, to check that each view
 * builds from its view model.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorteRia.App.Overlays;
using DorteRia.App.ViewModels;
using DorteRia.App.Views;

namespace DorteRia.Tests.Ui;

public sealed class WindowsRenderTests
{
    /// <summary>
    /// Runs queued UI work and forces layout before searching, then expects exactly one view of the
    /// type in the visual tree, so only the active tab's view may be present.
    /// </summary>
    private static T Shown<T>(Window window) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return Assert.Single(window.GetVisualDescendants().OfType<T>());
    }

    [AvaloniaFact]
    public void MainWindow_RendersEachOfItsFiveTabs()
    {
        using var app = new AppGraph();
        var customize = app.NewCustomize(new NoopOverlayController());
        var main = new MainWindowViewModel(app.NewDashboard(), app.NewStatistics(), app.NewTimeline(), customize, app.NewSettings());
        var window = new MainWindow { DataContext = main };
        window.Show();

        Shown<DashboardView>(window);
        main.ShowStatisticsCommand.Execute(null);
        Shown<StatisticsView>(window);
        main.ShowTimelineCommand.Execute(null);
        Shown<TimelineView>(window);
        main.ShowCustomizeCommand.Execute(null);
        Shown<CustomizeView>(window);
        // Once the Customize tab has been shown, its view model's TopLevelProvider returns this
        // window.
        Assert.Same(window, customize.TopLevelProvider!());
        main.ShowSettingsCommand.Execute(null);
        Shown<SettingsView>(window);
        Assert.False(main.IsDashboardActive);
        Assert.True(main.IsSettingsActive);
    }

    [AvaloniaFact]
    public void SetupWizardWindow_Renders()
    {
        using var app = new AppGraph(setUp: false);
        var window = new SetupWizardWindow { DataContext = app.NewWizard() };
        window.Show();

        // A fresh wizard opens on the first of its three steps.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Step 1 of 3");
    }
}
