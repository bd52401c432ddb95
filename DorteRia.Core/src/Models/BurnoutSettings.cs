/*
 * Timing limits in minutes, an idle threshold in seconds, and an enforcement mode, all with
 * defaults; Clone copies memberwise, so reassigning a property on the copy leaves the original
 * unchanged.
 */
using DorteRia.Shared;

namespace DorteRia.Core.Models;

public sealed class BurnoutSettings
{
    public int WorkSessionLimitMinutes { get; set; } = 60;
    public int BreakDurationMinutes { get; set; } = 10;
    public int WarningBeforeBreakMinutes { get; set; } = 5;
    public int IdleThresholdSeconds { get; set; } = 120;
    public EnforcementMode EnforcementMode { get; set; } = EnforcementMode.PasswordLocked;

    public BurnoutSettings Clone() => (BurnoutSettings)MemberwiseClone();
}
