using Microsoft.Extensions.Hosting;

namespace DorteRia.App.Hosting;

/// <summary>
/// Keeps a Watchdog process alive for the lifetime of the app, starting a
/// new one whenever none is guarding this process.
/// </summary>
public sealed class WatchdogService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);

    // Minimum time between two spawns, so a freshly started Watchdog
    // gets time to come up before it is counted as missing.
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var appPid = Environment.ProcessId;
        // MinValue makes the first pass spawn at once, because UtcNow minus MinValue is far over
        // the grace. It also marks the first spawn for the quiet log.
        var lastSpawn = DateTimeOffset.MinValue;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // After a spawn, a missing guard is ignored for 10 s. At 2 s per check, that
                    // is about five passes.
                    if (!DorteRia.App.Services.Watchdog.IsGuarding(appPid)
                        && DateTimeOffset.UtcNow - lastSpawn > StartupGrace)
                    {
                        // Quiet on the first start; every later respawn is logged.
                        if (lastSpawn != DateTimeOffset.MinValue)
                        {
                            CrashLog.Write("watchdog: not running — starting a new one");
                        }
                        DorteRia.App.Services.Watchdog.SpawnFor(appPid);
                        lastSpawn = DateTimeOffset.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // Record it rather than let a BackgroundService crash
                    // take the host down with it.
                    CrashLog.Write("watchdog service", ex);
                }

                // The delay sits outside the inner try, so cancellation leaves through the outer
                // catch. A failed pass still waits before retrying instead of spinning.
                await Task.Delay(CheckInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
