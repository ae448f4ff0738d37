using System.Globalization;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 項目値の形式 (および日時・数値の形式) を primitives 形式へ橋渡しする薄い変換層
/// (MediaMetadata のネストプロパティや primitives 形式の内部キーをそのまま露出しない)。
/// 取得値を正とし、整数キー値の上限検証・UI 表示専用属性の除外は保存側。
/// </summary>
internal static class MediaFieldFormat
{
    /// <summary>値を正規化する — 空文字は未設定、それ以外は取得値そのまま (UI の前後空白除去に引っ張られない)。</summary>
    public static string? Normalize(string? value)
        => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>日時を primitives 形式 (時刻帯を UTC+0 とした値) へ正規化する。MinValue は未設定扱い。</summary>
    public static DateTimeOffset? NormalizeDate(DateTime? date)
        => date is null || date.Value == DateTime.MinValue
            ? null
            : new DateTimeOffset(new DateTime(date.Value.Ticks, DateTimeKind.Unspecified), TimeSpan.Zero);

    /// <summary>「3/12」形式の番号+総数を primitives 値へ分解する (総数は整数解釈できる場合のみ)。</summary>
    public static (string Number, int? Total) SplitNumberTotal(string value)
    {
        // Only the first slash splits, so "3/12/1" gives number "3" and an unparsed total, which
        // becomes null.
        var slash = value.IndexOf('/');
        if (slash < 0) return (value.Trim(), null);
        var number = value[..slash].Trim();
        // NumberStyles.None rejects signs and separators, so "3/-1" or "3/1,000" keep the number
        // and drop the total.
        return int.TryParse(value[(slash + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var total)
            ? (number, total)
            : (number, null);
    }

    /// <summary>primitives の番号+総数を保存形式へ合成する (SplitNumberTotal の逆)。</summary>
    public static string? CombineNumberTotal(string? number, int? total)
    {
        // A null or empty number drops the total too, so (null, 12) gives null.
        if (string.IsNullOrEmpty(number)) return null;
        // Zero, negative or null totals are omitted: ("3", 12) gives "3/12", ("3", 0) gives "3".
        return total is > 0 ? $"{number}/{total}" : number;
    }
}
