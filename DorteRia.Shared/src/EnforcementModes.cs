/*
 * Helpers that group enforcement modes and turn stored text, including alternative names, into the
 * enum.
 */
namespace DorteRia.Shared;

public static class EnforcementModes
{
    public static bool IsProtected(this EnforcementMode mode)
    {
        // Every mode except Notification counts as protected.
        return mode != EnforcementMode.Notification;
    }

    public static EnforcementMode Parse(string? value)
    {
        // Matching is exact and case-sensitive. Null or unknown text falls back to PasswordLocked,
        // so Parse("strict") yields PasswordLocked only through the fallback.
        return value switch
        {
            nameof(EnforcementMode.Notification) or "Gentle" or "Focus" => EnforcementMode.Notification,
            nameof(EnforcementMode.PasswordLocked) or "GuardianLocked" or "Strict" => EnforcementMode.PasswordLocked,
            nameof(EnforcementMode.NoWayOut) or "Ironclad" => EnforcementMode.NoWayOut,
            _ => EnforcementMode.PasswordLocked,
        };
    }
}
