using System.Globalization;
using DorteRia.Shared;

namespace DorteRia.App;

/// <summary>
/// The text the views show for times, modes and states, so every screen words them alike.
/// </summary>
public static class Display
{
    /// <summary>
    /// "mm:ss", with the minutes running past 59, so a 90-minute countdown reads "90:00". Negative
    /// spans show as "00:00".
    /// </summary>
    public static string Clock(TimeSpan span)
    {
        var seconds = Math.Max(0, (long)span.TotalSeconds);
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 60:00}:{seconds % 60:00}");
    }

    /// <summary>
    /// "0s" and "45s" below a minute, "12m" below an hour, "2h 07m" beyond.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        var seconds = Math.Max(0, (long)span.TotalSeconds);
        return seconds switch
        {
            < 60 => string.Create(CultureInfo.InvariantCulture, $"{seconds}s"),
            < 3600 => string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}m"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}h {seconds % 3600 / 60:00}m"),
        };
    }

    /// <summary>The mode titles the wizard and the settings slider use.</summary>
    public static string Mode(EnforcementMode mode) => mode switch
    {
        EnforcementMode.Notification => "Notification",
        EnforcementMode.NoWayOut => "No way out",
        _ => "Password-locked",
    };

    public static string State(FocusState state) => state switch
    {
        FocusState.SetupRequired => "Setup needed",
        FocusState.Idle => "Idle",
        FocusState.Working => "Working",
        FocusState.PreBreakWarning => "Break soon",
        FocusState.LockedBreak => "On break",
        FocusState.BreakCompleted => "Break done",
        FocusState.EmergencyUnlocked => "Unlocked early",
        FocusState.Suspended => "Paused",
        _ => state.ToString(),
    };
}
