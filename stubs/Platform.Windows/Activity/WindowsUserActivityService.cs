// Stand-in for the Windows user activity service on Linux/X11: idle time and the "locked" state
// (screensaver on) come from the X server's MIT-SCREEN-SAVER extension.
using DorteRia.App;
using DorteRia.Core.Services;

namespace DorteRia.Platform.Windows.Activity;

public sealed class WindowsUserActivityService : IUserActivityService
{
    private readonly object _gate = new();
    private IntPtr _display;
    private bool _opened;

    public TimeSpan GetIdleTime() =>
        TryQuery(out var info) ? TimeSpan.FromMilliseconds(info.Idle) : TimeSpan.Zero;

    public bool IsSessionLocked() =>
        TryQuery(out var info) && info.State == X11Native.ScreenSaverOn;

    private bool TryQuery(out X11Native.XScreenSaverInfo info)
    {
        info = default;
        // One connection serves every tick; the lock keeps two callers off it at once.
        lock (_gate)
        {
            try
            {
                if (!_opened)
                {
                    _opened = true;
                    _display = X11Native.OpenDisplay();
                    if (_display == IntPtr.Zero)
                    {
                        CrashLog.Write("activity.x11: no X display; idle time reads as zero");
                    }
                }
                return _display != IntPtr.Zero
                    && X11Native.XScreenSaverQueryInfo(_display, X11Native.XDefaultRootWindow(_display), out info) != 0;
            }
            catch (DllNotFoundException ex)
            {
                // Without libXss there is nothing to ask; dropping the connection stops the retries.
                CrashLog.Write("activity.x11", ex);
                _display = IntPtr.Zero;
                return false;
            }
        }
    }
}
