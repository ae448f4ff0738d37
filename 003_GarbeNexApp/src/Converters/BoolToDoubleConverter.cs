/*
 * Maps a binding value to one of two configurable doubles. Only a boxed true selects TrueValue,
 * while false, null or any other value selects FalseValue. Converting back is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace GarbeNex.App.Converters;

public sealed class BoolToDoubleConverter : IValueConverter
{
    /// <summary>
    /// Preset that yields 80 when true and 0 otherwise, so a minimum height can collapse to
    /// nothing.
    /// </summary>
    public static readonly BoolToDoubleConverter MinHeightOrZero = new()
    {
        TrueValue = 80d,
        FalseValue = 0d
    };

    public double TrueValue { get; init; }
    public double FalseValue { get; init; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? TrueValue : FalseValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
