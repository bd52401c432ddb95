using Microsoft.Extensions.Hosting;
using DorteRia.Core.Services;

namespace DorteRia.App.Hosting;

/// <summary>
/// Checks for app updates once shortly after startup and then daily.
/// A failed check (no internet) is normal and never surfaces noise.
/// </summary>
public sealed class UpdateCheckHostedService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly IUpdateService _updates;
    private readonly UiReadyGate _uiReady;

    public UpdateCheckHostedService(IUpdateService updates, UiReadyGate uiReady)
    {
        _updates = updates;
        _uiReady = uiReady;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _uiReady.Ready.WaitAsync(stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        // First check shortly after the UI is up — never while it's building.
        try
        {
            await _updates.CheckAsync(stoppingToken);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            CrashLog.Write("update check (initial)", ex);
        }

        try
        {
            // The first tick arrives one interval after the timer is created, so the second check
            // comes about 24 hours after the first one finishes.
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await _updates.CheckAsync(stoppingToken);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    CrashLog.Write("update check (interval)", ex);
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
