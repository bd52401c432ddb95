namespace DorteRia.App.Services;

/// <summary>
/// Opens the main window on a page. Safe to call from any thread.
/// </summary>
public interface IWindowService
{
    void ShowDashboard();

    void ShowSettings();
}
