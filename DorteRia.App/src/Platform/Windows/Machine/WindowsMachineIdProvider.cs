using DorteRia.App;
using DorteRia.Core.Services;
using Microsoft.Win32;

namespace DorteRia.Platform.Windows.Machine;

/// <summary>
/// The MachineGuid Windows generates at install time.
/// </summary>
public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    private readonly Lazy<string> _machineId = new(ReadMachineGuid);

    public string MachineId => _machineId.Value;

    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit view, because a 32-bit process would otherwise be redirected to
            // WOW6432Node, which has no MachineGuid.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch (Exception ex)
        {
            // An empty id makes license checks fail rather than the caller crash.
            CrashLog.Write("machineId.read", ex);
            return string.Empty;
        }
    }
}
