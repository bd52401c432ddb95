/*
 * Reports which configured pause app is currently holding off a break, reloading the customization
 * on every call and returning the matched app's label, or null.
 */
using DorteRia.Core.Storage;

namespace DorteRia.Core.Services;

public sealed class PauseAppHoldSource : IBreakHoldSource
{
    private readonly IRunningAppsService _running;
    private readonly ICustomizationStore _customization;

    public PauseAppHoldSource(IRunningAppsService running, ICustomizationStore customization)
    {
        _running = running;
        _customization = customization;
    }

    public string? CurrentHold()
    {
        var customization = _customization.Load();
        if (!customization.PauseAppsEnabled)
        {
            return null;
        }

        // Null when the feature is off or no enabled, allowed pause app is running.
        return PauseAppPolicy.Match(_running.RunningExeNames, customization)?.Label;
    }
}
