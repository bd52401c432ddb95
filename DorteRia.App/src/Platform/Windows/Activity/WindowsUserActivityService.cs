using System.Runtime.InteropServices;
using DorteRia.Core.Services;

namespace DorteRia.Platform.Windows.Activity;

/// <summary>
/// Idle time from the last input Windows saw in this session, and the lock state from whether the
/// input desktop can be opened.
/// </summary>
public sealed class WindowsUserActivityService : IUserActivityService
{
    private const uint DESKTOP_SWITCHDESKTOP = 0x0100;

    public TimeSpan GetIdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info))
        {
            return TimeSpan.Zero;
        }
        // Both values are 32-bit tick counts, so the unsigned difference stays right when the
        // counter wraps after 49.7 days.
        var idleMs = unchecked(GetTickCount() - info.dwTime);
        return TimeSpan.FromMilliseconds(idleMs);
    }

    public bool IsSessionLocked()
    {
        // While the workstation is locked the input desktop is Winlogon's secure desktop, which a
        // user process cannot open.
        var desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        if (desktop == IntPtr.Zero)
        {
            return true;
        }
        CloseDesktop(desktop);
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr hDesktop);
}
