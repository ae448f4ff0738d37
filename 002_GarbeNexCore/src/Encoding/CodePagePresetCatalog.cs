/*
 * Maps the stable preset keys stored in settings to ordered code-page lists, and chooses the
 * initial key at startup. Find looks up an entry by exact ordinal key. Resolve turns that entry
 * into code pages: null for "manual", UTF-8 alone for "other", and the EncodingCatalog language
 * preset of the entry's culture for language entries. ResolveStartup prefers a saved key, then a
 * saved enabled set mapped back through FindMatchingKey, and only then derives a key from the OS
 * culture. FindMatchingKey compares sets after adding UTF-8 and dropping code pages the catalog
 * does not offer.
 */
using System.Globalization;

namespace GarbeNex.Core.IO;

/// <summary>
/// 言語バリアント自動選択の順序付きテーブルと解決ロジック。
/// </summary>
public static class CodePagePresetCatalog
{
    /// <summary>全選択肢(表示順。手動 → 言語系 → その他)。</summary>
    public static IReadOnlyList<CodePagePresetEntry> All { get; } =
    [
        new("manual", null, CodePagePresetKind.Manual),
        new("ar", "ar", CodePagePresetKind.Language),
        new("bg", "bg", CodePagePresetKind.Language),
        new("cs", "cs", CodePagePresetKind.Language),
        new("da", "da", CodePagePresetKind.Language),
        new("de", "de", CodePagePresetKind.Language),
        new("el", "el", CodePagePresetKind.Language),
        new("en", "en", CodePagePresetKind.Language),
        new("es", "es", CodePagePresetKind.Language),
        new("et", "et", CodePagePresetKind.Language),
        new("fi", "fi", CodePagePresetKind.Language),
        new("fr", "fr", CodePagePresetKind.Language),
        new("ga", "ga", CodePagePresetKind.Language),
        new("he", "he", CodePagePresetKind.Language),
        new("hr", "hr", CodePagePresetKind.Language),
        new("hu", "hu", CodePagePresetKind.Language),
        new("it", "it", CodePagePresetKind.Language),
        new("ja", "ja", CodePagePresetKind.Language),
        new("ko", "ko", CodePagePresetKind.Language),
        new("lt", "lt", CodePagePresetKind.Language),
        new("lv", "lv", CodePagePresetKind.Language),
        new("pl", "pl", CodePagePresetKind.Language),
        new("pt", "pt", CodePagePresetKind.Language),
        new("ro", "ro", CodePagePresetKind.Language),
        new("ru", "ru", CodePagePresetKind.Language),
        new("sk", "sk", CodePagePresetKind.Language),
        new("sl", "sl", CodePagePresetKind.Language),
        new("sv", "sv", CodePagePresetKind.Language),
        new("th", "th", CodePagePresetKind.Language),
        new("tr", "tr", CodePagePresetKind.Language),
        new("uk", "uk", CodePagePresetKind.Language),
        new("vi", "vi", CodePagePresetKind.Language),
        new("zh-Hans", "zh-CN", CodePagePresetKind.Language),
        new("zh-Hant", "zh-TW", CodePagePresetKind.Language),
        new("other", null, CodePagePresetKind.Other),
    ];

    /// <summary>キーから項目を引きます。</summary>
    public static CodePagePresetEntry? Find(string? key) =>
        key is null ? null : All.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// 指定キーが解決するコードページの順序付き一覧。"manual" は null、"other" は UTF-8,
    /// 言語系はそのカルチャーの <see cref="EncodingCatalog.GetLanguagePresetCodePages"/> の結果です。
    /// </summary>
    public static IReadOnlyList<int>? Resolve(string key)
    {
        // An unknown key returns null, exactly like "manual", so callers cannot tell the two apart
        // from the result.
        var entry = Find(key);
        if (entry is null)
            return null;

        switch (entry.Kind)
        {
            case CodePagePresetKind.Manual:
                return null;
            case CodePagePresetKind.Other:
                return [65001];
            default:
                // Every Language entry in All has a culture name, so the null-forgiving operator
                // holds for table entries; a name the runtime does not know gives null instead of
                // an exception.
                try
                {
                    return EncodingCatalog.GetLanguagePresetCodePages(CultureInfo.GetCultureInfo(entry.CultureName!));
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
        }
    }

    /// <summary>
    /// OS 表示カルチャーから初回既定の選択キーを決める規則。
    /// </summary>
    public static string ResolveKeyForOsCulture(CultureInfo? culture)
    {
        if (culture is null)
            return "manual";
        // A language with no table entry falls through to the preset probe below instead of being
        // matched by region.
        var iso = culture.TwoLetterISOLanguageName;

        // The table has no plain "zh" key, so Chinese is split by script: "zh-SG" gives "zh-Hans",
        // while "zh-HK" gives "zh-Hant".
        if (string.Equals(iso, "zh", StringComparison.OrdinalIgnoreCase))
            return IsSimplifiedChinese(culture.Name) ? "zh-Hans" : "zh-Hant";

        // Only the language part is used, so "de-AT" gives iso "de", which is a Language entry,
        // and "de" is returned.
        if (Find(iso) is { Kind: CodePagePresetKind.Language })
            return iso;

        // This point is reached only for languages missing from the table; "ja" never gets here
        // because it is listed.
        IReadOnlyList<int>? preset;
        try
        {
            preset = EncodingCatalog.GetLanguagePresetCodePages(culture);
        }
        catch
        {
            preset = null;
        }

        // 言語向け集合が解決できなければ "その他"
        if (preset is null)
            return "other";

        // A language without its own entry whose culture still yields a preset falls back to
        // "manual", not to a guessed entry.
        return "manual";
    }

    /// <summary>
    /// 起動時解決。
    /// <paramref name="savedPreset"/> は保存済み preset、<paramref name="savedEnabled"/> は保存済み Enabled。
    /// 戻り値の <c>PresetKey</c> はユーザー選択肢のキー、<c>EffectiveCodePages</c> は適用すべき値
    /// (保存値がある場合は null)。
    /// </summary>
    public static (string PresetKey, IReadOnlyList<int>? EffectiveCodePages) ResolveStartup(
        string? savedPreset,
        IReadOnlyList<int>? savedEnabled,
        CultureInfo? osCulture)
    {
        // A non-empty saved key is returned as stored, even if Find would not know it; the null
        // second value tells the caller to keep its saved enabled set.
        if (!string.IsNullOrEmpty(savedPreset))
            return (savedPreset, null);

        // With a saved set but no key, the key is recovered only when the set equals some preset
        // after normalization; otherwise it is "manual".
        if (savedEnabled is not null)
            return (FindMatchingKey(savedEnabled) ?? "manual", null);

        var key = ResolveKeyForOsCulture(osCulture);
        // For "manual", Resolve gives null, so the OS culture's own preset becomes the effective
        // set, and a null culture leaves it null. For "other", the effective set is [65001].
        var resolved = Resolve(key) ?? (osCulture is null ? null : EncodingCatalog.GetLanguagePresetCodePages(osCulture));
        return (key, resolved);
    }

    /// <summary>
    /// 手動での個別チェック変更がプリセットと実質集合一致したときの正規化規則。
    /// 指定集合 ∪ UTF-8 を有効候補と交差させたものが、同様に正規化したプリセット集合と
    /// 等しければそのキーを返します。
    /// </summary>
    public static string? FindMatchingKey(IReadOnlyList<int> enabledCodePages)
    {
        // An empty list returns null here, even though adding UTF-8 would otherwise make it equal
        // the "other" set {65001}.
        if (enabledCodePages is null || enabledCodePages.Count == 0)
            return null;
        // Only code pages the catalog actually offers count, so entries the runtime cannot provide
        // never block a match.
        var valid = new HashSet<int>(EncodingCatalog.GetAll().Select(i => i.CodePage));
        var current = new HashSet<int>(enabledCodePages)
        {
            65001,
        };
        current.IntersectWith(valid);

        // Entries are tried in table order and the first match wins, so "other" is checked last;
        // Resolve rebuilds each preset list on every call.
        foreach (var entry in All)
        {
            if (entry.Kind == CodePagePresetKind.Manual)
                continue;
            var resolved = Resolve(entry.Key);
            if (resolved is null)
                continue;

            var presetSet = new HashSet<int>(resolved)
            {
                65001,
            };
            presetSet.IntersectWith(valid);

            if (current.SetEquals(presetSet))
                return entry.Key;
        }

        return null;
    }

    /// <summary>
    /// A null or empty culture name counts as Simplified Chinese.
    /// </summary>
    private static bool IsSimplifiedChinese(string? name) =>
        string.IsNullOrEmpty(name)
        || name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase);
}
