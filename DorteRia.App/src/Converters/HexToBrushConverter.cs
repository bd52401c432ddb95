using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorteRia.App;

/// <summary>
/// "#RRGGBB" text from a view model to a brush; text that is not a colour draws nothing.
/// </summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string text && Color.TryParse(text, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
