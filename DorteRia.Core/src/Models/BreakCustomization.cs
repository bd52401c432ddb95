/*
 * Holds break-screen options: which quote set to draw from, the user's own quotes, optional images
 * from a folder, and a list of apps to pause.
 */
namespace DorteRia.Core.Models;

public enum QuoteSource
{
    BuiltIn = 0,
    Mine = 1,
    Both = 2,
}

public sealed class BreakCustomization
{
    public QuoteSource QuoteSource { get; set; }

    public List<string> CustomQuotes { get; set; } = new();

    public bool ImagesEnabled { get; set; }
    public string? ImageFolder { get; set; }

    public bool PauseAppsEnabled { get; set; } = false;
    public List<PauseApp> PauseApps { get; set; } = new();

    /// <summary>
    /// Both lists are rebuilt and each PauseApp is cloned, so adding, removing or editing entries
    /// on the copy leaves the source unchanged.
    /// </summary>
    public BreakCustomization Clone() => new()
    {
        QuoteSource = QuoteSource,
        CustomQuotes = new List<string>(CustomQuotes),
        ImagesEnabled = ImagesEnabled,
        ImageFolder = ImageFolder,
        PauseAppsEnabled = PauseAppsEnabled,
        PauseApps = PauseApps.Select(a => a.Clone()).ToList(),
    };
}
