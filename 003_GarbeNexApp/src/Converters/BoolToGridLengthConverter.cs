/*
 * Maps a binding value to one of two Avalonia grid lengths, choosing TrueLength only for a boxed
 * true. Two shared presets cover star-or-zero and star-or-auto rows or columns, and converting
 * back throws.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace GarbeNex.App.Converters;

public sealed class BoolToGridLengthConverter : IValueConverter
{
    public static readonly BoolToGridLengthConverter StarOrZero = new()
    {
        TrueLength = new GridLength(1, GridUnitType.Star),
        FalseLength = new GridLength(0)
    };

    /// <summary>
    /// Unlike StarOrZero, the false case sizes to the content instead of collapsing to zero.
    /// </summary>
    public static readonly BoolToGridLengthConverter StarOrAuto = new()
    {
        TrueLength = new GridLength(1, GridUnitType.Star),
        FalseLength = GridLength.Auto
    };

    public GridLength TrueLength { get; init; }
    public GridLength FalseLength { get; init; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-bool and false values all fall through to FalseLength.
        return value is true ? TrueLength : FalseLength;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
