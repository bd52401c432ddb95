// Stand-in for the Windows running-apps service on Linux/X11: the process list comes from
// Process.GetProcesses, and the windowed apps from the X top-level windows that carry _NET_WM_PID.
using System.Diagnostics;
using System.Runtime.InteropServices;
using DorteRia.App;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;

namespace DorteRia.Platform.Windows.Processes;

public sealed class RunningAppsService : IRunningAppsService
{
    public IReadOnlyCollection<string> RunningExeNames
    {
        get
        {
            // A set with the ordinal comparer, which PauseAppPolicy uses as given.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    var name = CustomizationValidator.NormalizeExeName(process.ProcessName);
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }
            return names;
        }
    }

    public IReadOnlyList<WindowedApp> ListWindowedApps()
    {
        var byExe = new Dictionary<string, WindowedApp>(StringComparer.Ordinal);
        // A connection of its own per listing: it runs on the thread pool, apart from the
        // activity service's connection.
        var display = X11Native.OpenDisplay();
        if (display == IntPtr.Zero)
        {
            CrashLog.Write("runningApps.x11: no X display");
            return [];
        }
        try
        {
            var pidAtom = X11Native.XInternAtom(display, "_NET_WM_PID", false);
            var nameAtom = X11Native.XInternAtom(display, "_NET_WM_NAME", false);
            var utf8Atom = X11Native.XInternAtom(display, "UTF8_STRING", false);
            foreach (var top in Children(display, X11Native.XDefaultRootWindow(display)))
            {
                // A reparenting window manager puts each client inside a frame of its own, so the
                // client with the properties is one level down.
                var candidates = new List<nuint> { top };
                candidates.AddRange(Children(display, top));
                foreach (var window in candidates)
                {
                    var pid = ReadPid(display, window, pidAtom);
                    var title = pid > 0 ? ReadName(display, window, nameAtom, utf8Atom) : null;
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }
                    var app = Describe(pid, title);
                    if (app != null && CustomizationValidator.IsAllowedPauseApp(app.ExeName))
                    {
                        byExe.TryAdd(app.ExeName, app);
                    }
                }
            }
        }
        finally
        {
            X11Native.CloseDisplay(display);
        }
        return byExe.Values.ToList();
    }

    private static List<nuint> Children(IntPtr display, nuint window)
    {
        var result = new List<nuint>();
        if (X11Native.XQueryTree(display, window, out _, out _, out var children, out var count) == 0)
        {
            return result;
        }
        if (children != IntPtr.Zero)
        {
            for (var i = 0; i < count; i++)
            {
                result.Add((nuint)Marshal.ReadIntPtr(children, i * IntPtr.Size));
            }
            X11Native.XFree(children);
        }
        return result;
    }

    private static int ReadPid(IntPtr display, nuint window, nuint pidAtom)
    {
        var data = GetProperty(display, window, pidAtom, X11Native.AnyPropertyType, out var format, out var count);
        if (data == IntPtr.Zero)
        {
            return 0;
        }
        // Format-32 items reach the client as C longs, so they are pointer-sized.
        var pid = format == 32 && count > 0 ? (int)Marshal.ReadIntPtr(data) : 0;
        X11Native.XFree(data);
        return pid;
    }

    /// <summary>
    /// _NET_WM_NAME is UTF-8 by definition; WM_NAME is the older property that some clients set
    /// alone.
    /// </summary>
    private static string? ReadName(IntPtr display, nuint window, nuint nameAtom, nuint utf8Atom)
    {
        var data = GetProperty(display, window, nameAtom, utf8Atom, out var format, out var count);
        if (data != IntPtr.Zero)
        {
            var name = format == 8 ? Marshal.PtrToStringUTF8(data, (int)count) : null;
            X11Native.XFree(data);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        if (X11Native.XFetchName(display, window, out var wmName) != 0 && wmName != IntPtr.Zero)
        {
            var name = Marshal.PtrToStringUTF8(wmName);
            X11Native.XFree(wmName);
            return name;
        }
        return null;
    }

    /// <summary>
    /// Returns the property's data, to be freed with XFree, or IntPtr.Zero when the window lacks
    /// it.
    /// </summary>
    private static IntPtr GetProperty(IntPtr display, nuint window, nuint property, nuint type, out int format, out nuint count)
    {
        // 1024 longs is 4 KiB, plenty for a pid or a title.
        const int Success = 0;
        var status = X11Native.XGetWindowProperty(display, window, property, 0, 1024, false, type,
            out _, out format, out count, out _, out var data);
        if (status != Success || data == IntPtr.Zero)
        {
            count = 0;
            return IntPtr.Zero;
        }
        return data;
    }

    private static WindowedApp? Describe(int pid, string title)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var path = ExecutablePath(pid);
            // The same name that RunningExeNames gives, so that a picked app holds the break even
            // when it runs through a link or an interpreter.
            var exeName = CustomizationValidator.NormalizeExeName(process.ProcessName);
            return exeName.Length == 0 ? null : new WindowedApp(exeName, process.ProcessName, title, path);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process exited after its window was listed.
            return null;
        }
    }

    private static string? ExecutablePath(int pid)
    {
        try
        {
            return File.ResolveLinkTarget($"/proc/{pid}/exe", returnFinalTarget: false)?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Another user's process: /proc hides its executable.
            return null;
        }
    }
}
