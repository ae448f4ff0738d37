/*
 * Converts between Avalonia colors and "#RRGGBB" text, falling back to dark green when a string
 * cannot be parsed.
 */
namespace GarbeNex.App.Services;

using Avalonia.Media;

/// <summary>
/// ColorPicker 等が返す Hex 文字列から Color へ変換する。
/// </summary>
public static class ColorParseHelper
{
    public static Color ParseColorOrDefault(string? hex)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var color))
                return color;
        }
        catch { }
        return Color.FromRgb(0, 100, 0);
    }

    /// <summary>
    /// Alpha is not written, so a translucent color becomes opaque when its string is parsed back.
    /// </summary>
    public static string ToHexString(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
