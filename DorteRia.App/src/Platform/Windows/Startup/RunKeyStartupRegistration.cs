using DorteRia.Core.Services;
using DorteRia.Shared;
using Microsoft.Win32;

namespace DorteRia.Platform.Windows.Startup;

/// <summary>
/// Start at login through the current user's Run key, which needs no elevation.
/// </summary>
public sealed class RunKeyStartupRegistration : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(DorteRiaConstants.StartupRegistryValueName) is string;
    }

    public void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // Quoted, because the Run entry is parsed as a command line and the path may hold spaces.
        key.SetValue(DorteRiaConstants.StartupRegistryValueName, $"\"{Environment.ProcessPath}\"", RegistryValueKind.String);
    }

    public void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(DorteRiaConstants.StartupRegistryValueName, throwOnMissingValue: false);
    }
}
