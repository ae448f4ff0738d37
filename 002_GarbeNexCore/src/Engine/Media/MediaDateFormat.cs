/*
 * Writes and parses metadata dates in a fixed invariant format, dropping the time part when it is
 * midnight.
 */
using System.Globalization;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// メタデータ日時表記の共通書式ヘルパ。
/// </summary>
public static class MediaDateFormat
{
    /// <summary>
    /// A null input gives null. Only the local clock part of the value is printed, and the offset
    /// is discarded.
    /// </summary>
    public static string? ToText(DateTimeOffset? date)
    {
        if (date is not { } d)
        {
            return null;
        }
        var value = d.DateTime;
        // Exactly midnight prints the date alone; any other time adds hours, minutes and seconds.
        return value.TimeOfDay == TimeSpan.Zero
            ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts the output of ToText plus a minutes-only form. Null, empty or unmatched text returns
    /// false with value left at default.
    /// </summary>
    public static bool TryParse(string? text, out DateTimeOffset value)
    {
        value = default;
        // 時刻なしに加えて時刻ありも受け付け、オフセット0の日時として復元する。
        string[] formats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm"];
        // Surrounding whitespace is trimmed first. Each format must match the whole string
        // exactly.
        if (!DateTime.TryParseExact(text?.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return false;
        }
        // Reuses the parsed clock ticks with a zero offset, so a value printed by ToText and
        // parsed back keeps the same clock reading.
        value = new DateTimeOffset(date.Ticks, TimeSpan.Zero);
        return true;
    }
}
