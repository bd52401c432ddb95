// Shared Xlib and MIT-SCREEN-SAVER interop for the Linux/X11 stand-ins of the Windows platform
// layer. Only the calls the stand-ins make are declared.
using System.Runtime.InteropServices;

namespace DorteRia.Platform.Windows;

internal static class X11Native
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXss = "libXss.so.1";

    public const nuint AnyPropertyType = 0;
    public const int ScreenSaverOn = 1;

    /// <summary>
    /// Opens $DISPLAY, or returns IntPtr.Zero. No error handler is installed here: the App's X11
    /// platform has already installed one that records protocol errors instead of exiting, so a
    /// window that vanishes between listing it and reading its properties does no harm.
    /// </summary>
    public static IntPtr OpenDisplay() => XOpenDisplay(IntPtr.Zero);

    public static void CloseDisplay(IntPtr display) => XCloseDisplay(display);

    [StructLayout(LayoutKind.Sequential)]
    public struct XScreenSaverInfo
    {
        public nuint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle;
        public nuint EventMask;
    }

    [DllImport(LibX11)]
    private static extern IntPtr XOpenDisplay(IntPtr displayName);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport(LibX11)]
    public static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport(LibX11)]
    public static extern int XFree(IntPtr data);

    [DllImport(LibX11)]
    public static extern int XQueryTree(IntPtr display, nuint window, out nuint root, out nuint parent, out IntPtr children, out uint childCount);

    [DllImport(LibX11)]
    public static extern nuint XInternAtom(IntPtr display, string atomName, bool onlyIfExists);

    [DllImport(LibX11)]
    public static extern int XGetWindowProperty(IntPtr display, nuint window, nuint property, nint offset, nint length,
        bool delete, nuint requestedType, out nuint actualType, out int actualFormat, out nuint itemCount,
        out nuint bytesAfter, out IntPtr data);

    [DllImport(LibX11)]
    public static extern int XFetchName(IntPtr display, nuint window, out IntPtr name);

    [DllImport(LibXss)]
    public static extern int XScreenSaverQueryInfo(IntPtr display, nuint drawable, out XScreenSaverInfo info);
}
