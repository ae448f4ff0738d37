/*
 * Lists the installed font families whose CJK glyph is about twice as wide as a Latin letter, and
 * picks default fonts from them. GetCjkMonospaceFonts walks every family from SkiaSharp's default
 * font manager in case-insensitive name order. It keeps the families that contain the culture's
 * test character and pass the width measurement, and caches the result per culture.
 * GetPlainMonospaceFonts does a similar walk that checks only the fixed-pitch flag, and caches one
 * list. The default and UI methods consult the CJK list first and fall back to the plain list,
 * choosing a preferred name when one is present and otherwise the first name alphabetically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace GarbeNex.App.Services;

/// <summary>
/// CJK(日中韓)文字幅が英数字の約 2 倍(=全角モノスペース)であるフォントを、
/// ロケールの言語に応じて列挙する。
/// 使用例: Avalonia TextEditor などのコードエディタで日本語コメント・文字列の位置を揃える。
/// </summary>
public static class CjkMonospaceFontFinder
{
    /// <summary>プラットフォーム既知のモノスペース日本語フォント候補(優先順)。</summary>
    private static readonly string[] WinJaPreferred =
    [
        "MS Gothic",
        "BIZ UDGothic",
        "Yu Gothic",
        "Noto Sans Mono CJK JP"
    ];

    private static readonly string[] MacJaPreferred =
    [
        "Osaka-Mono",
        "Hiragino Sans",
        "Hiragino Kaku Gothic"
    ];

    private static readonly string[] LinuxJaPreferred =
    [
        "Noto Sans Mono CJK JP",
        "TakaoGothic",
        "IPAGothic"
    ];

    // CJK 非対応の等幅(英数字専用)フォント候補(優先順)
    private static readonly string[] WinPlainMonoPreferred =
        ["Consolas", "Cascadia Mono", "Cascadia Code"];

    private static readonly string[] MacPlainMonoPreferred =
        ["Menlo", "Monaco", "SF Mono"];

    private static readonly string[] LinuxPlainMonoPreferred =
        ["DejaVu Sans Mono", "Liberation Mono", "Ubuntu Mono", "Noto Sans Mono"];

    /// <summary>
    /// Set once by GetPlainMonospaceFonts; that list does not depend on culture, so a single cached
    /// value serves every caller.
    /// </summary>
    private static IReadOnlyList<string>? _plainMonoCache;

    // キャッシュ: ロケール文字列ごと
    private static readonly Dictionary<string, IReadOnlyList<string>> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 指定ロケールの CJK テスト文字を含み、その幅が英数字の約 2 倍になるフォントを列挙する(結果はキャッシュ)。
    /// </summary>
    public static IReadOnlyList<string> GetCjkMonospaceFonts(string culture)
    {
        // A blank culture is treated as Japanese: it is measured with the Japanese test character
        // and cached under that key.
        if (string.IsNullOrWhiteSpace(culture)) culture = "ja-JP";
        // Keys compare case-insensitively, so "ja-jp" and "ja-JP" share one entry; an empty result
        // is cached too, so a system with no match is not scanned again.
        if (_cache.TryGetValue(culture, out var cached)) return cached;

        var testChar = GetCjkTestChar(culture);
        var list = new List<string>();
        try
        {
            var manager = SKFontManager.Default;
            foreach (var family in manager.GetFontFamilies().OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(family)) continue;
                using var typeface = manager.MatchFamily(family);
                if (typeface is null) continue;
                // The glyph check runs first, so a family without the character is dropped before
                // any measuring.
                if (!typeface.ContainsGlyph(testChar)) continue;
                if (!IsCjkMonospaceByMeasurement(typeface, testChar)) continue;
                list.Add(family);
            }
        }
        catch
        {
            // 列挙に失敗したときは見つかった分だけで続行する
        }

        // A list cut short by an exception is still cached, so later calls for this culture return
        // the same partial result without retrying.
        _cache[culture] = list;
        return list;
    }

    /// <summary>指定ロケール向けに推奨される 1 つの CJK モノスペースフォント。</summary>
    public static string? GetDefaultCjkMonospaceFont(string culture)
    {
        var available = GetCjkMonospaceFonts(culture);
        if (available.Count == 0) return null;

        // Every culture gets the Windows Japanese candidates. The first candidate found in the
        // available list wins, compared case-insensitively, and it is returned with the casing the
        // font manager reported.
        var preferred = GetPreferredCandidates(culture);
        foreach (var candidate in preferred)
        {
            var match = available.FirstOrDefault(f => f.Equals(candidate, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        // When none of the candidates is installed, the alphabetically first measured family is
        // returned.
        return available[0];
    }

    /// <summary>
    /// 等幅フォント選択肢(UI 用)。CJK 幅が英数字の 2 倍のフォントがあればそれを返す。
    /// なければ固定ピッチのフォントを返す。
    /// </summary>
    public static IReadOnlyList<string> GetMonospaceFontsForUi(string culture)
    {
        // A non-empty CJK list is returned as is, so the UI then shows no plain fixed-pitch fonts
        // beside it.
        var cjk = GetCjkMonospaceFonts(culture);
        if (cjk.Count > 0) return cjk;
        return GetPlainMonospaceFonts();
    }

    /// <summary>
    /// 固定ピッチと報告されるフォントを名前順に列挙する(結果はキャッシュ)。
    /// </summary>
    public static IReadOnlyList<string> GetPlainMonospaceFonts()
    {
        if (_plainMonoCache is not null) return _plainMonoCache;

        var list = new List<string>();
        try
        {
            var manager = SKFontManager.Default;
            foreach (var family in manager.GetFontFamilies().OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(family)) continue;
                using var typeface = manager.MatchFamily(family);
                // Only the typeface's fixed-pitch flag is checked and no width is measured, so
                // this list includes fonts without CJK glyphs.
                if (typeface is null || !typeface.IsFixedPitch) continue;
                list.Add(family);
            }
        }
        catch
        {
            // 列挙に失敗したときは見つかった分だけで続行する
        }

        // As with the CJK list, a partial list left by an exception is kept for all later calls.
        _plainMonoCache = list;
        return list;
    }

    /// <summary>既定の等幅フォント。CJK モノスペースフォントを優先し、無ければ固定ピッチフォントから選ぶ。</summary>
    public static string? GetDefaultMonospaceFont(string culture)
    {
        var cjk = GetDefaultCjkMonospaceFont(culture);
        // A null or empty value here means no family passed the CJK measurement for this culture.
        if (!string.IsNullOrEmpty(cjk)) return cjk;

        var all = GetPlainMonospaceFonts();
        if (all.Count == 0) return null;

        // For example, if "Consolas" is missing but "Cascadia Mono" is installed, the latter is
        // returned; if no candidate exists, the first fixed-pitch name in alphabetical order is
        // used.
        foreach (var c in GetPlainMonoPreferredCandidates())
        {
            var match = all.FirstOrDefault(f => f.Equals(c, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return all[0];
    }

    /// <summary>
    /// Returns the Windows list on every platform.
    /// </summary>
    private static string[] GetPlainMonoPreferredCandidates() => WinPlainMonoPreferred;

    private static char GetCjkTestChar(string culture)
    {
        // 言語サブタグの基底(ko/ja)で判定し、中国語など他言語を誤って韓国語扱いしない。
        return culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? '한' : '日';
    }

    private static string[] GetPreferredCandidates(string culture)
    {
        return WinJaPreferred;
    }

    /// <summary>
    /// 既知フォント名に依存せず、CJK 文字の幅が英数字の約 2 倍かで線引きする。
    /// </summary>
    private static bool IsCjkMonospaceByMeasurement(SKTypeface tf, char cjkChar)
    {
        try
        {
            using var paint = new SKPaint
            {
                Typeface = tf,
                TextSize = 16f,
                IsAntialias = false
            };
            // 'M' gives the Latin width at 16 px. For example, M = 8 with 日 = 16 gives a ratio of
            // 2.0 and passes, while 日 = 13 gives 1.625 and fails.
            float wEn = paint.MeasureText("M");
            float wCjk = paint.MeasureText(cjkChar.ToString());
            // A zero width would make the ratio meaningless or divide by zero, so such a typeface
            // is rejected.
            if (wEn <= 0 || wCjk <= 0) return false;
            float ratio = wCjk / wEn;
            // Bounds are inclusive, so 2.2 passes and 1.79 fails.
            return ratio >= 1.8f && ratio <= 2.2f;
        }
        catch
        {
            return false; // 曖昧なら除外(英数専用フォントが混ざるのを防ぐ)
        }
    }
}
