// Stand-in for the Windows Run-key startup registration on Linux/X11: an XDG autostart entry,
// ~/.config/autostart/DorteRia.desktop, started by the desktop session at login.
using DorteRia.Core.Services;
using DorteRia.Shared;

namespace DorteRia.Platform.Windows.Startup;

public sealed class RunKeyStartupRegistration : IStartupService
{
    // ApplicationData is $XDG_CONFIG_HOME, or ~/.config when that is unset. DoNotVerify, because
    // without it a missing folder gives an empty string and so a path relative to the working
    // directory.
    private static string EntryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "autostart",
        DorteRiaConstants.StartupRegistryValueName + ".desktop");

    public bool IsRegistered() => File.Exists(EntryPath);

    public void Register()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        File.WriteAllText(EntryPath,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            $"Name={DorteRiaConstants.AppDisplayName}\n" +
            // Quoted, because Exec is split on spaces and the path may hold some.
            $"Exec=\"{Environment.ProcessPath}\"\n");
    }

    public void Unregister() => File.Delete(EntryPath);
}
