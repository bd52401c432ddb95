/*
 * Checks and bounds the four timing settings. Validate reports every range and cross-field breach
 * as a message, while Clamp pulls each field into its range on a clone and leaves the cross-field
 * rule unenforced.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Settings;

public sealed class SettingsValidator : ISettingsValidator
{
    public const int WorkSessionLimitMin = 15;
    public const int WorkSessionLimitMax = 180;
    public const int BreakDurationMin = 3;
    public const int BreakDurationMax = 60;
    public const int WarningBeforeBreakMin = 1;
    public const int WarningBeforeBreakMax = 15;
    public const int IdleThresholdMin = 30;
    public const int IdleThresholdMax = 600;

    /// <summary>
    /// Every check runs without stopping early, so all breaches are reported together; an empty
    /// list means the settings pass.
    /// </summary>
    public IReadOnlyList<string> Validate(BurnoutSettings settings)
    {
        var errors = new List<string>();
        if (settings.WorkSessionLimitMinutes is < WorkSessionLimitMin or > WorkSessionLimitMax)
        {
            errors.Add($"Work session limit must be between {WorkSessionLimitMin} and {WorkSessionLimitMax} minutes.");
        }
        if (settings.BreakDurationMinutes is < BreakDurationMin or > BreakDurationMax)
        {
            errors.Add($"Break duration must be between {BreakDurationMin} and {BreakDurationMax} minutes.");
        }
        if (settings.WarningBeforeBreakMinutes is < WarningBeforeBreakMin or > WarningBeforeBreakMax)
        {
            errors.Add($"Warning before break must be between {WarningBeforeBreakMin} and {WarningBeforeBreakMax} minutes.");
        }
        if (settings.IdleThresholdSeconds is < IdleThresholdMin or > IdleThresholdMax)
        {
            errors.Add($"Idle threshold must be between {IdleThresholdMin} and {IdleThresholdMax} seconds.");
        }
        // Runs even when either value is out of range; for example, a warning of 15 with a limit
        // of 15 fails here.
        if (settings.WarningBeforeBreakMinutes >= settings.WorkSessionLimitMinutes)
        {
            errors.Add("Warning before break must be smaller than the work session limit.");
        }
        return errors;
    }

    /// <summary>
    /// Clamps each field on its own. A limit of 10 becomes 15 and a warning of 20 becomes 15, a
    /// pair that Validate still rejects.
    /// </summary>
    public BurnoutSettings Clamp(BurnoutSettings settings)
    {
        var c = settings.Clone();
        c.WorkSessionLimitMinutes = Math.Clamp(c.WorkSessionLimitMinutes, WorkSessionLimitMin, WorkSessionLimitMax);
        c.BreakDurationMinutes = Math.Clamp(c.BreakDurationMinutes, BreakDurationMin, BreakDurationMax);
        c.WarningBeforeBreakMinutes = Math.Clamp(c.WarningBeforeBreakMinutes, WarningBeforeBreakMin, WarningBeforeBreakMax);
        c.IdleThresholdSeconds = Math.Clamp(c.IdleThresholdSeconds, IdleThresholdMin, IdleThresholdMax);
        return c;
    }
}
