/*
 * Finds the first enabled, allowed pause app whose normalized exe name is running, checking apps
 * in list order, and returns null when the feature is off, the list is empty or nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorteRia.Core.Models;
using DorteRia.Core.Settings;

namespace DorteRia.Core.Services;

public static class PauseAppPolicy
{
    public static PauseApp? Match(IEnumerable<string> runningExeNames, BreakCustomization customization)
    {
        if (!customization.PauseAppsEnabled || customization.PauseApps.Count == 0)
        {
            return null;
        }

        // A set passed in is used as is, so its names must already be normalized to match; any
        // other sequence is normalized into an ordinal set here.
        var running = runningExeNames as IReadOnlySet<string>
            ?? new HashSet<string>(runningExeNames.Select(CustomizationValidator.NormalizeExeName), StringComparer.Ordinal);

        foreach (var app in customization.PauseApps)
        {
            if (!app.Enabled)
            {
                continue;
            }

            var exeName = CustomizationValidator.NormalizeExeName(app.ExeName);
            if (CustomizationValidator.IsAllowedPauseApp(exeName) && running.Contains(exeName))
            {
                return app;
            }
        }

        return null;
    }
}
