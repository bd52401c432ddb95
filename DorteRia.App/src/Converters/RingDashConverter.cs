using System.Globalization;
using Avalonia.Collections;
using Avalonia.Data.Converters;

namespace DorteRia.App;

/// <summary>
/// Turns a 0..1 fraction into a stroke dash array that draws that share of a ring. The parameter
/// is the ring's circumference in stroke-thickness units, which is how StrokeDashArray counts.
/// </summary>
public sealed class RingDashConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var fraction = Math.Clamp(value is double d ? d : 0, 0, 1);
        var circumference = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 0;
        // The gap is a whole circumference, so the dash never repeats around the ring.
        return new AvaloniaList<double> { fraction * circumference, circumference };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
