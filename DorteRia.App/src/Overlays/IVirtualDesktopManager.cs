using System.Runtime.InteropServices;

namespace DorteRia.App.Overlays;

/// <summary>
/// The Windows shell's virtual desktop COM interface (shobjidl_core.h). Only the first method of
/// its vtable is declared, because it is the only one called.
/// </summary>
[ComImport]
[Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IVirtualDesktopManager
{
    /// <summary>Returns an HRESULT; onCurrentDesktop is a Win32 BOOL.</summary>
    [PreserveSig]
    int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, out int onCurrentDesktop);
}
