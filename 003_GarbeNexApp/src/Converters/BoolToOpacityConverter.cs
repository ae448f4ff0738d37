/*
 * Gives full opacity for a boxed true and half opacity for false, null or any other value, so
 * bound content is dimmed rather than hidden. Converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace GarbeNex.App.Converters;

public sealed class BoolToOpacityConverter : IValueConverter
{
    public static readonly BoolToOpacityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? 1.0 : 0.5;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
