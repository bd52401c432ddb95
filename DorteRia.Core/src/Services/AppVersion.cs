using System.Reflection;

namespace DorteRia.Core.Services;

/// <summary>
/// The running program's version, read from the assembly at runtime, and
/// the parsing used to compare it against a release tag.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Read once, when the type is first used.
    /// </summary>
    private static readonly Version CurrentValue = ReadCurrent();

    public static Version Current => CurrentValue;

    public static string CurrentString => CurrentValue.ToString();

    /// <summary>
    /// Parses a release tag (accepts an optional leading "v" and drops any
    /// suffix after "-" or "+") into a comparable Version; returns null when
    /// the remainder is not a parseable version.
    /// </summary>
    public static Version? Parse(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        var s = raw.Trim();
        if (s.Length == 0)
        {
            return null;
        }
        if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            s = s[1..];
        }
        // "v1.4.2-beta+abc" gives 1.4.2. Version needs two to four parts, so "5" returns null.
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            s = s[..dash];
        }
        var plus = s.IndexOf('+');
        if (plus >= 0)
        {
            s = s[..plus];
        }
        return Version.TryParse(s, out var parsed) ? parsed : null;
    }

    public static bool IsNewerThanCurrent(Version? remote)
    {
        // Version treats a missing part as lower than zero, so 1.2.0 counts as newer than 1.2.
        return remote is not null && remote > Current;
    }

    private static Version ReadCurrent()
    {
        // The entry assembly can be null under some hosts, such as test runners.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is not null && Parse(informational) is { } parsed)
        {
            return parsed;
        }
        // Falls back to the assembly version, then to 0.0.
        return assembly.GetName().Version ?? new Version(0, 0);
    }
}
