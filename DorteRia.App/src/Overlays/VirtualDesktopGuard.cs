using System.Runtime.InteropServices;

namespace DorteRia.App.Overlays;

/// <summary>
/// COM wrapper around IVirtualDesktopManager — windows that live on
/// another virtual desktop (Win+Tab) don't count as "over" the app.
/// </summary>
internal sealed class VirtualDesktopGuard
{
    /// <summary>
    /// Because the manager is only used when this class can be created, a missing or failing COM
    /// server leaves it null, and then every query fails open.
    /// </summary>
    private static readonly Guid ClsidVirtualDesktopManager = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    private readonly IVirtualDesktopManager? _manager;

    public VirtualDesktopGuard()
    {
        try
        {
            var type = Type.GetTypeFromCLSID(ClsidVirtualDesktopManager);
            if (type != null)
            {
                _manager = (IVirtualDesktopManager)Activator.CreateInstance(type)!;
            }
        }
        catch
        {
            _manager = null;
        }
    }

    /// <summary>
    /// True when at least one given window is on the CURRENT virtual desktop.
    /// Fails open (true) when the manager is unavailable or a HWND is bad —
    /// a covered app must never be missed because of a query glitch.
    /// </summary>
    public bool IsAnyOnCurrentDesktop(IEnumerable<nint> windowHandles)
    {
        if (_manager == null)
        {
            return true;
        }

        var anyChecked = false;
        foreach (var hwnd in windowHandles)
        {
            if (hwnd == IntPtr.Zero)
            {
                continue;
            }

            try
            {
                // A non-zero HRESULT neither confirms nor rules out this handle, so only a handle
                // whose query succeeds counts as checked.
                var status = _manager.IsWindowOnCurrentVirtualDesktop(hwnd, out var onCurrent);
                if (status == 0 && onCurrent != 0)
                {
                    return true;
                }

                anyChecked |= status == 0;
            }
            catch
            {
                return true; // fail open
            }
        }

        // Empty input, or only zero handles or failed queries, means nothing was checked, so this
        // fails open too.
        return !anyChecked;
    }
}
