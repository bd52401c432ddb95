/*
 * Supervises the app and relaunches it if it exits while the saved runtime state still calls for
 * that. The app calls SpawnFor with its own PID, and TryRun in that helper starts a second copy in
 * the watch role. The watcher claims a per-PID named mutex, waits for the app to end, reads state
 * from the SQLite store and asks WatchdogPolicy whether to restart. Watch and Start log failures
 * to CrashLog instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DorteRia.Core.Services;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.App.Services;

/// <summary>
/// Overlay watchdog supervisor. The same executable run with
/// <c>--spawn-watchdog &lt;appPid&gt;</c> detaches a <c>--watchdog &lt;appPid&gt;</c>
/// process that waits for the app to exit; if the saved state still calls for
/// it then, it relaunches the app.
/// </summary>
internal static class Watchdog
{
    public const string SpawnArgument = "--spawn-watchdog";
    public const string WatchArgument = "--watchdog";

    /// <summary>
    /// Local\ places the name in the session's kernel-object namespace, and one name per app PID
    /// lets IsGuarding and Watch agree on which process is covered.
    /// </summary>
    public static string MutexName(int appPid)
        => $"Local\\DorteRia.Watchdog.{appPid}";

    /// <summary>
    /// Returns true when args carried either role, meaning this process's whole job was watchdog
    /// work. Spawn is checked first, so args holding both roles act as spawn.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (TryGetPid(args, SpawnArgument, out var watchedPid))
        {
            // This intermediate process only starts the watcher and then finishes, so the
            // watcher's parent is not the app.
            Start(WatchArgument, watchedPid);
            return true;
        }

        if (TryGetPid(args, WatchArgument, out var appPid))
        {
            Watch(appPid);
            return true;
        }

        return false;
    }

    public static void SpawnFor(int appPid) => Start(SpawnArgument, appPid);

    /// <summary>True if some live process already guards this app PID.</summary>
    public static bool IsGuarding(int appPid)
    {
        if (!Mutex.TryOpenExisting(MutexName(appPid), out var mutex))
        {
            return false;
        }

        mutex.Dispose();
        return true;
    }

    private static void Watch(int appPid)
    {
        // owned receives whether this call created the mutex, and with initiallyOwned false
        // nothing is acquired. The handle lives until Watch returns, and holding it is what
        // IsGuarding detects.
        using var guard = new Mutex(false, MutexName(appPid), out var owned);
        if (!owned)
        {
            return; // another watchdog already guards this app
        }

        try
        {
            Process? app;
            try
            {
                app = Process.GetProcessById(appPid);
            }
            catch (ArgumentException)
            {
                app = null; // already gone
            }

            if (app is not null)
            {
                using (app)
                using (var self = Process.GetCurrentProcess())
                {
                    if (!string.Equals(app.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase))
                    {
                        return; // PIDs recycle — what we are watching isn't our app
                    }

                    // Blocks with no timeout until the app exits. The relaunch check below runs
                    // only after that, or at once when the PID was already gone.
                    app.WaitForExit();
                }
            }

            if (!WatchdogPolicy.ShouldRelaunch(LoadState(), DateTimeOffset.Now))
            {
                return;
            }

            CrashLog.Write($"watchdog: app (pid {appPid}) exited during a locked break — relaunching");
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            info.WorkingDirectory = System.IO.Path.GetDirectoryName(path) ?? Environment.CurrentDirectory;
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            CrashLog.Write("watchdog", ex);
        }
    }

    private static RuntimeState? LoadState()
    {
        // Prefer read-only so this process doesn't compete for write locks with
        // the app it is watching; fall back to read-write if that fails.
        try
        {
            return new RuntimeStateStore(new SqliteConnectionFactory(DorteRiaConstants.DatabasePath, readOnly: true)).Load();
        }
        catch (Exception ex)
        {
            CrashLog.Write("watchdog: read-only state load failed, retrying read-write", ex);
            // If this read-write retry also throws, the exception reaches the catch in Watch,
            // which logs it and skips the relaunch.
            return new RuntimeStateStore(new SqliteConnectionFactory(DorteRiaConstants.DatabasePath)).Load();
        }
    }

    private static void Start(string role, int appPid)
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var info = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(path) ?? Environment.CurrentDirectory,
            };
            info.ArgumentList.Add(role);
            info.ArgumentList.Add(appPid.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            CrashLog.Write("watchdog: could not start " + role, ex);
        }
    }

    private static bool TryGetPid(string[] args, string name, out int pid)
    {
        pid = 0;
        // Array.IndexOf takes the first exact, case-sensitive match. For example, ["--watchdog",
        // "4120"] gives index 0 and pid 4120. A missing value, non-numeric text or "0" returns
        // false.
        var index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length
               && int.TryParse(args[index + 1], out pid)
               && pid > 0;
    }
}
