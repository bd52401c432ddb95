namespace DorteRia.App.ViewModels;

/// <summary>One past day's work total and break.</summary>
public sealed class DayStatRow
{
    public string Label { get; init; } = "";

    public double Fraction { get; init; }

    public bool IsToday { get; init; }

    /// <summary>Human work total, e.g. "2h 07m".</summary>
    public string WorkText { get; init; } = "";

    /// <summary>Break summary text. Empty when none.</summary>
    public string PauseText { get; init; } = "";
}

/// <summary>
/// One week's row of preformatted text; unlike DayStatRow it carries no bar fraction or today flag.
/// </summary>
public sealed class WeekStatRow
{
    public string Label { get; init; } = "";

    public string RangeText { get; init; } = "";

    public string WorkText { get; init; } = "";

    public string AvgPerDayText { get; init; } = "";

    public string PauseText { get; init; } = "";
}
