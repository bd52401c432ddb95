// Stand-in for the Windows MachineGuid provider on Linux/X11: the systemd/D-Bus machine id in
// /etc/machine-id.
using DorteRia.App;
using DorteRia.Core.Services;

namespace DorteRia.Platform.Windows.Machine;

public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    private readonly Lazy<string> _machineId = new(ReadMachineId);

    public string MachineId => _machineId.Value;

    private static string ReadMachineId()
    {
        try
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception ex)
        {
            // An empty id makes license checks fail rather than the caller crash.
            CrashLog.Write("machineId.read", ex);
            return string.Empty;
        }
    }
}
