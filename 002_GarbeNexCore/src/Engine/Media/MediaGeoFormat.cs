using System.Globalization;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 位置情報の表示形式 — ネストプロパティを primitives 形式へ橋渡しする
/// アダプタ境界の薄い変換層 (MediaFieldFormat と同じ扱い)。
/// </summary>
public static class MediaGeoFormat
{
    /// <summary>「緯度, 経度」の表示文字列 (値なしは null)。</summary>
    public static string? ToText(MediaGeoLocation? location)
        => location is null
            ? null
            : $"{location.Latitude.ToString("0.000000", CultureInfo.InvariantCulture)}, {location.Longitude.ToString("0.000000", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// 位置情報文字列を解析する。緯度・経度は有限値、緯度 ±90・経度 ±180 の範囲内限定
    /// (範囲外・非有限は false を返し、value は null のまま)。
    /// </summary>
    public static bool TryParse(string? text, out MediaGeoLocation? value)
    {
        // Cleared first so every false return leaves value null.
        value = null;
        // Null text becomes empty, which splits into one part and fails the two-part check.
        var parts = (text ?? "").Split(',');
        if (parts.Length != 2
            || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            return false;
        // Bounds are inclusive, so exactly 90 or 180 is accepted; NaN and infinity are rejected.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return false;
        value = new MediaGeoLocation(lat, lon);
        return true;
    }
}
