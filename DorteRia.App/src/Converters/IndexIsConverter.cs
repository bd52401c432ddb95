using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace DorteRia.App;

/// <summary>
/// Binds a group of radio buttons to one index: each button is checked when the index equals its
/// parameter, and checking it writes that parameter back. Unchecking writes nothing, because the
/// newly checked button already did.
/// </summary>
public sealed class IndexIsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int index && Parse(parameter) is { } wanted && index == wanted;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && Parse(parameter) is { } wanted ? wanted : BindingOperations.DoNothing;

    private static int? Parse(object? parameter) =>
        int.TryParse(parameter?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
}
