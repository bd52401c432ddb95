// Stand-in for the Windows low-level keyboard hook on Linux/X11: it intercepts no keys and only
// logs when blocking would start and stop.
using DorteRia.App;
using DorteRia.Core.Services;

namespace DorteRia.Platform.Windows.Input;

public sealed class BreakKeyBlocker : IBreakKeyBlocker
{
    public void Start(DateTimeOffset until) =>
        CrashLog.Write($"keyBlocker.start until {until:O} (stand-in, no keys blocked)");

    public void Stop() => CrashLog.Write("keyBlocker.stop (stand-in)");
}
