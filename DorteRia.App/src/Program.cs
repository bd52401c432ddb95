using Avalonia;
using DorteRia.App.Hosting;
using DorteRia.App.Services;
using Microsoft.Extensions.Hosting;

namespace DorteRia.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A watchdog role runs without any UI and must not take the single-instance lock.
        if (Watchdog.TryRun(args))
        {
            return 0;
        }

        using var singleInstance = new SingleInstanceService();
        if (!singleInstance.TryAcquire())
        {
            // A second launch brings the running instance's dashboard forward and leaves.
            singleInstance.SignalExistingInstance();
            return 0;
        }

        using var host = AppHost.Build(args);
        host.Start();
        try
        {
            return BuildAvaloniaApp(host.Services, singleInstance).StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The desktop lifetime has ended: stop the engine, update and watchdog loops.
            host.StopAsync().GetAwaiter().GetResult();
        }
    }

    private static AppBuilder BuildAvaloniaApp(IServiceProvider services, SingleInstanceService singleInstance)
        => AppBuilder.Configure(() => new App(services, singleInstance))
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
