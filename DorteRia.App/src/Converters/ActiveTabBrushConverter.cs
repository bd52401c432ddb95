using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorteRia.App;

/// <summary>
/// The tab label colour: the primary text colour for the active tab, the secondary one otherwise
/// (the TextPrimary and TextSecondary colours of App.axaml).
/// </summary>
public sealed class ActiveTabBrushConverter : IValueConverter
{
    private static readonly IBrush Active = new SolidColorBrush(Color.Parse("#F1F5F4"));
    private static readonly IBrush Inactive = new SolidColorBrush(Color.Parse("#A4ABB6"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Active : Inactive;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
