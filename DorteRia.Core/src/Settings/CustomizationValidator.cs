using DorteRia.Core.Models;

namespace DorteRia.Core.Settings;

/// <summary>
/// Normalization of the quote, image-folder and pause-app customization.
/// The program's own processes can never be pause apps.
/// </summary>
public static class CustomizationValidator
{
    public const int MaxQuoteLength = 300;
    public const int MaxQuotes = 1000;
    public const int MaxPauseApps = 100;

    /// <summary>
    /// Process names that are always running (system processes and the
    /// program itself) and so are never accepted as pause apps.
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "svchost", "csrss", "winlogon", "wininit", "sihost", "services",
        "lsass", "smss", "system", "idle", "registry", "fontdrvhost", "ctfmon", "taskhostw",
        "runtimebroker", "searchhost", "startmenuexperiencehost", "shellexperiencehost",
        "textinputhost", "applicationframehost", "conhost", "dllhost", "audiodg", "spoolsv",
        "memory compression", "dorteria.app", "dorteria"
    };

    /// <summary>
    /// Reduces a path or quoted name to a lower-case exe name: "\"C:\\Apps\\Foo.EXE\"" gives "foo".
    /// Blank input gives an empty string.
    /// </summary>
    public static string NormalizeExeName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }
        // Quotes are stripped before the path split, so a quoted full path still yields the file
        // name.
        var s = raw.Trim().Trim('"');
        var slash = s.LastIndexOfAny(['\\', '/']);
        if (slash >= 0)
        {
            s = s[(slash + 1)..];
        }
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            s = s[..^4];
        }
        // Lower-casing here lets the pause-app map below compare ordinally.
        return s.Trim().ToLowerInvariant();
    }

    public static bool IsAllowedPauseApp(string exeName)
    {
        var name = NormalizeExeName(exeName);
        // An empty name is never allowed.
        return name.Length > 0 && !AlwaysRunning.Contains(name);
    }

    /// <summary>
    /// Parses one quote per non-empty line.
    /// </summary>
    public static List<string> ParseQuotes(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }
        // Lines split on LF after folding CRLF; the per-line Trim also removes a stray CR.
        return text.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();
    }

    public static BreakCustomization Normalize(BreakCustomization input)
    {
        var c = input.Clone();

        // Quotes: trim, drop blanks (they'd otherwise render as an empty quote card).
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Truncation runs before the case-insensitive dedupe, so quotes sharing their first 300
        // characters collapse to the first one; the cap counts distinct quotes.
        c.CustomQuotes = input.CustomQuotes
            .Select(q => (q ?? string.Empty).Trim())
            .Where(q => q.Length > 0)
            .Select(q => q.Length > MaxQuoteLength ? q[..MaxQuoteLength].TrimEnd() : q)
            .Where(seen.Add)
            .Take(MaxQuotes)
            .ToList();

        c.ImageFolder = string.IsNullOrWhiteSpace(input.ImageFolder) ? null : input.ImageFolder.Trim();
        // Out-of-range enum values fall back to BuiltIn.
        if (!Enum.IsDefined(c.QuoteSource))
        {
            c.QuoteSource = QuoteSource.BuiltIn;
        }

        // Pause apps: normalized, deduplicated by exe name, always-running processes dropped, capped.
        var byExe = new Dictionary<string, PauseApp>(StringComparer.Ordinal);
        foreach (var app in input.PauseApps)
        {
            // Falls back to the path when no exe name is given.
            var exe = NormalizeExeName(string.IsNullOrWhiteSpace(app.ExeName) ? app.Path : app.ExeName);
            // The first entry for an exe wins; later duplicates are dropped with their settings.
            if (!IsAllowedPauseApp(exe) || byExe.ContainsKey(exe))
            {
                continue;
            }
            var pa = app.Clone();
            pa.ExeName = exe;
            pa.DisplayName = string.IsNullOrWhiteSpace(app.DisplayName) ? null : app.DisplayName.Trim();
            pa.Path = string.IsNullOrWhiteSpace(app.Path) ? null : app.Path.Trim();
            byExe[exe] = pa;
            if (byExe.Count >= MaxPauseApps)
            {
                break;
            }
        }
        c.PauseApps = byExe.Values.ToList();

        return c;
    }

    /// <summary>
    /// True when a save changed the effective pause rules: the enabled flag
    /// or the set of enabled pause apps.
    /// </summary>
    public static bool PauseRulesChanged(BreakCustomization before, BreakCustomization after)
    {
        // Only enabled apps count, sorted, so reordering or editing a disabled app is not a
        // change. E.g. "True|bar,foo".
        static string Key(BreakCustomization c) =>
            c.PauseAppsEnabled.ToString() + "|" +
            string.Join(",", c.PauseApps
                .Where(a => a.Enabled)
                .Select(a => NormalizeExeName(a.ExeName))
                .OrderBy(n => n, StringComparer.Ordinal));
        return Key(before) != Key(after);
    }
}
