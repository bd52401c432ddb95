using System.Globalization;

namespace DorteRia.Core.Storage;

/// <summary>
/// Converts between column values and model values. Dates are stored as invariant round-trip text,
/// and every reader tolerates DBNull and text it cannot parse, so one bad cell never fails a load.
/// </summary>
public static class DbValue
{
    public static object Text(DateTimeOffset? value) =>
        value is { } v ? v.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;

    public static object Text(DateOnly? value) =>
        value is { } v ? v.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;

    /// <summary>
    /// A null string must go in as DBNull, because a plain null is not accepted as a parameter value.
    /// </summary>
    public static object NullableText(string? value) => value is null ? DBNull.Value : value;

    public static string? ToText(object? value) => value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

    public static DateTimeOffset? ToDateTimeOffset(object? value) =>
        DateTimeOffset.TryParse(ToText(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;

    public static DateOnly? ToDateOnly(object? value) =>
        DateOnly.TryParse(ToText(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;

    public static int ToInt(object? value) => ToNullableInt(value) ?? 0;

    /// <summary>
    /// SQLite hands integers back as Int64; text that is not a whole number in range reads as null.
    /// </summary>
    public static int? ToNullableInt(object? value) => value switch
    {
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        int i => i,
        _ => int.TryParse(ToText(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
    };

    /// <summary>
    /// Enums are stored by member name. A missing or renamed member reads as the enum's zero value.
    /// </summary>
    public static T ToEnum<T>(object? value) where T : struct, Enum =>
        Enum.TryParse<T>(ToText(value), ignoreCase: false, out var parsed) && Enum.IsDefined(parsed) ? parsed : default;
}
