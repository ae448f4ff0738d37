/*
 * Builds and caches the list of encodings the runtime can create, formats dropdown labels from it,
 * and derives per-language default code-page sets. GetAll registers a fixed group of preferred
 * code pages with low priority numbers, then adds the remaining runtime encodings in display-name
 * order, and finally sorts everything by code page. The cached result feeds GetSelected, the label
 * builders and CodePagePresetCatalog. GetSelected filters the catalog but keeps UTF-8. The label
 * builders turn the result into strings that LabelHasBom and IsEnhanceNoChange recognize again.
 * GetLanguagePresetCodePages maps a culture to code pages from its TextInfo plus a fixed table
 * keyed by ANSI code page.
 */
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.IO;

/// <summary>
/// 利用可能なエンコーディング一覧を提供します。
/// </summary>
/// <remarks>
/// 優先候補(UTF-8 / Shift-JIS / EUC-JP / ISO-2022-JP / UTF-16 / UTF-32)を先に登録し、
/// 続けて <see cref="System.Text.Encoding.GetEncodings"/> の残りを追加します。
/// 一覧は常にコードページ昇順で返します。
/// </remarks>
public static class EncodingCatalog
{
    /// <summary>
    /// Holds the sorted array from the first completed GetAll call; later calls return it
    /// unchanged, so encodings that become available afterwards do not appear.
    /// </summary>
    private static IReadOnlyList<EncodingCatalogItem>? _cached;

    // コードページと表示名称の対応を示す一覧の表記に合わせ、生成の英語表記を上書きする。
    private static readonly Dictionary<int, string> _displayNameOverrides = new()
    {
        [1200] = "UTF-16 LE",
        [1201] = "UTF-16 BE",
        [12000] = "UTF-32 LE",
        [12001] = "UTF-32 BE",
        [65001] = "UTF-8",
        [932] = "Shift-JIS",
        [20932] = "JIS X 0208",
        [20127] = "ASCII",
    };

    /// <summary>
    /// A listed code page always gets the fixed name, so 932 shows as "Shift-JIS" whatever the
    /// runtime calls it; any other code page keeps the runtime name.
    /// </summary>
    private static string ResolveDisplayName(int codePage, string defaultName) =>
        _displayNameOverrides.TryGetValue(codePage, out var name) ? name : defaultName;

    /// <summary>
    /// 利用可能なエンコーディング候補を返します。
    /// </summary>
    /// <returns>コードページ順に並んだエンコーディング一覧。</returns>
    public static IReadOnlyList<EncodingCatalogItem> GetAll()
    {
        if (_cached is not null)
            return _cached;

        // The seen set keeps the preferred entries from being added a second time by the runtime
        // enumeration below.
        var list = new List<EncodingCatalogItem>(64);
        var seen = new HashSet<int>();

        // 表示の優先順。その他の候補は .NET の一覧から続けて追加します。
        AddIfAvailable(list, seen, 65001, 10);
        // Each preferred code page gets a priority of 10 to 80, below the 100 and up given to
        // runtime entries.
        AddIfAvailable(list, seen, 932, 20);
        AddIfAvailable(list, seen, 51932, 30);
        AddIfAvailable(list, seen, 50220, 40);
        AddIfAvailable(list, seen, 1200, 50);
        AddIfAvailable(list, seen, 1201, 60);
        AddIfAvailable(list, seen, 12000, 70);
        AddIfAvailable(list, seen, 12001, 80);

        // .NET 標準
        var priority = 100;
        // Runtime entries get priorities counting up from 100 in ordinal display-name order; the
        // final sort is by code page and ignores Priority.
        foreach (var info in System.Text.Encoding.GetEncodings().OrderBy(i => i.DisplayName, StringComparer.Ordinal))
        {
            // Entries with code page 0 and code pages already registered as preferred are skipped.
            if (info.CodePage == 0 || seen.Contains(info.CodePage))
                continue;

            // Runtime entries take their name from DisplayName and their WebName from Name, while
            // preferred entries use EncodingName and WebName from the Encoding object.
            list.Add(new EncodingCatalogItem(info.CodePage, ResolveDisplayName(info.CodePage, info.DisplayName), info.Name)
            {
                Priority = priority++,
            });
            seen.Add(info.CodePage);
        }

        // The returned array is sorted by ascending code page, whatever order the entries were
        // added in.
        _cached = list.OrderBy(i => i.CodePage).ToArray();
        return _cached;
    }

    /// <summary>
    /// If GetEncoding rejects a code page, the exception is swallowed and the code page is not
    /// marked as seen, so the runtime enumeration may still add it later.
    /// </summary>
    private static void AddIfAvailable(List<EncodingCatalogItem> list, HashSet<int> seen, int codePage, int priority)
    {
        try
        {
            var enc = System.Text.Encoding.GetEncoding(codePage);
            list.Add(new EncodingCatalogItem(codePage, ResolveDisplayName(codePage, enc.EncodingName), enc.WebName)
            {
                Priority = priority,
            });
            seen.Add(codePage);
        }
        catch
        {
            // 環境上ネイティブコードページが欠ける場合は候補に出さない。
        }
    }

    /// <summary>
    /// 画面表示用のラベル文字列を生成します。
    /// </summary>
    /// <param name="item">候補項目。</param>
    /// <returns>"コードページ - 表示名" 形式の文字列(例: "932 - Shift-JIS")。</returns>
    public static string FormatLabel(EncodingCatalogItem item) => $"{item.CodePage} - {item.DisplayName}";

    /// <summary>先頭候補「変更しない」のラベルか。日本語 / 英語ラベルの明示同値。</summary>
    /// <remarks>UI ロケールに依らず両方の表記を受け付ける。</remarks>
    public static bool IsEnhanceNoChange(string? label) =>
        string.Equals(label, "変更しない", StringComparison.Ordinal)
        || string.Equals(label, "(no change)", StringComparison.Ordinal);

    /// <summary>候補「変更しない」のラベル。</summary>
    public static string GetEnhanceNoChangeLabel() =>
        UiLocaleHelper.IsJapaneseUiLocale() ? "変更しない" : "(no change)";

    /// <summary>
    /// BOM 付き候補を含むラベル一覧の末尾に「変更しない」を付けた、プルダウン用のラベル文字列を返します。
    /// </summary>
    public static IReadOnlyList<string> BuildEnhanceLabelList(IReadOnlyCollection<int> selected)
    {
        // The list is copied so that "no change" can be appended as the last item.
        var list = new List<string>(BuildLabelListWithBomVariant(selected));
        list.Add(GetEnhanceNoChangeLabel());
        return list;
    }

    /// <summary>
    /// BOM を持ち得る候補(UTF-8 / UTF-16 / UTF-32)に
    /// "with BOM" ラベルを追加してラベル文字列を返します。
    /// </summary>
    /// <param name="selected">選択済みコードページのセット。<see langword="null"/> は一覧すべて。</param>
    /// <returns>表示用ラベルの一覧。BOM 有りの項目は直後に BOM 無しがくるよう並ぶ。</returns>
    public static IReadOnlyList<string> BuildLabelListWithBomVariant(IReadOnlyCollection<int> selected)
    {
        // BOM を付けて書ける対象(UTF-8 / UTF-16 / UTF-32)。
        HashSet<int> bomSupporting =
        [
            65001,
            1200,
            1201,
            12000,
            12001,
        ];
        // Example: selected {932} gives 932 and 65001 in ascending order, so the labels are "932 -
        // Shift-JIS", "65001 - UTF-8 with BOM", "65001 - UTF-8".
        var list = new List<string>();
        bool utf8Found = false;
        foreach (var item in GetSelected(selected))
        {
            // 対象コードページなら BOM 付きを BOM 無しの直前に並べる(ユーザー要望追加)。
            if (bomSupporting.Contains(item.CodePage))
            {
                list.Add($"{item.CodePage} - {item.DisplayName} with BOM");
                if (item.CodePage == 65001)
                    utf8Found = true;
            }
            // Every item keeps its plain label, so a BOM-capable code page appears twice.
            list.Add(FormatLabel(item));
        }

        // UTF-8 が候補に無い場合も、BOM 付き UTF-8 を末尾に 1 件追加する(ユーザー要望追加)。
        if (!utf8Found)
            list.Add("65001 - UTF-8 with BOM");
        // utf8Found stays false only when the catalog has no 65001 at all, because GetSelected
        // always keeps UTF-8 when it exists.
        return list;
    }

    /// <summary>指定したラベルが BOM 付きの表示名称か。</summary>
    public static bool LabelHasBom(string? label) =>
        !string.IsNullOrEmpty(label) && label.Contains("with BOM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 引数に含まれるコードページだけを抽出します。<see langword="null"/> なら全件返却。
    /// </summary>
    /// <param name="selected">含めるコードページ番号のセット。</param>
    /// <returns>条件を満たすコードページの一覧。</returns>
    public static IReadOnlyList<EncodingCatalogItem> GetSelected(IReadOnlyCollection<int>? selected)
    {
        // A null selection returns the whole cached array without filtering.
        var all = GetAll();
        if (selected is null)
            return all;
        // 規約: 選択集合に関わらず、
        // 候補集合には常に UTF-8 を含める(ユーザー要望追加)。
        return all.Where(i => i.CodePage == 65001 || selected.Contains(i.CodePage)).ToArray();
    }

    /// <summary>
    /// 言語バリアント自動選択の初期 Enabled 集合。保存済み値を優先し、
    /// 無ければ OS 表示カルチャーの言語向け集合、解決できなければ null(全候補)。
    /// 保存形式・保存タイミングは変わらない(次回起動以降は常に保存値が優先)。
    /// </summary>
    public static IReadOnlySet<int>? ResolveSelectedSet(IReadOnlyList<int>? saved, System.Globalization.CultureInfo? osUiCulture)
    {
        // A saved set always gains UTF-8. The preset path needs no such step, because every
        // non-null preset list already contains 65001.
        if (saved is not null)
        {
            return new HashSet<int>(saved)
            {
                65001,
            };
        }
        // A null culture gives the Japanese default list here, not null.
        var preset = GetLanguagePresetCodePages(osUiCulture);
        return preset is null ? null : new HashSet<int>(preset);
    }

    /// <summary>コードページ順(昇順)で並ぶ日本語ロケール既定 11 件。決定性のため定数で固定。</summary>
    public static readonly IReadOnlyList<int> JapaneseDefaultCodePages =
    [
        932,
        1200,
        1201,
        10001,
        20290,
        20932,
        50220,
        50221,
        50222,
        51932,
        65001,
    ];

    /// <summary>
    /// These are extra code pages keyed by a culture's ANSI code page; they are added only after
    /// the &gt;1 check.
    /// </summary>
    private static readonly Dictionary<int, int[]> _ansiExtraCodePages = new()
    {
        [949] = [1361, 20949, 50225, 51949],
        [936] = [20936, 50227, 51936, 52936, 54936],
        [950] = [20000, 20002, 50229, 51950],
        [1250] = [28592],
        [1251] = [20866, 21866, 28595],
        [1252] = [28591, 28605, 20127],
        [1253] = [28597],
        [1254] = [28599],
        [1255] = [28598, 38598],
        [1256] = [28596, 708],
        [1257] = [28594, 28603],
    };

    /// <summary>
    /// OS 表示カルチャーに対応する言語向けコードページ一覧を返します。
    /// 日本語(および null)は <see cref="JapaneseDefaultCodePages"/>、日本語以外は ANSI コードページ系の固定テーブル。
    /// カルチャー情報が取得できない、または ANSI が 0 / UTF-8 なら null(全候補)。
    /// </summary>
    public static IReadOnlyList<int>? GetLanguagePresetCodePages(System.Globalization.CultureInfo? culture)
    {
        // A null culture is treated as Japanese.
        if (culture is null)
            return JapaneseDefaultCodePages;

        // UI ロケール形式に依存する IsJapaneseUiLocale は使わず、
        // 引数カルチャーの TwoLetterISOLanguageName で判定する。
        if (string.Equals(culture.TwoLetterISOLanguageName, "ja", StringComparison.OrdinalIgnoreCase))
            return JapaneseDefaultCodePages;

        // Any exception while reading TextInfo gives null, which means all candidates.
        System.Globalization.TextInfo textInfo;
        try
        {
            textInfo = culture.TextInfo;
        }
        catch
        {
            return null;
        }

        var ansi = textInfo.ANSICodePage;

        // A culture whose ANSI code page is 0 or UTF-8 gets no language-specific set.
        if (ansi == 0 || ansi == 65001)
            return null;

        // The SortedSet merges duplicates and keeps the output in ascending order.
        var result = new SortedSet<int>
        {
            ansi,
            1200,
            1201,
            65001,
        };

        // Values of 0 and 1 are ignored, so missing OEM, Mac or EBCDIC code pages are never added.
        static void AddValid(SortedSet<int> set, int codePage)
        {
            if (codePage > 1)
                set.Add(codePage);
        }

        AddValid(result, textInfo.OEMCodePage);
        AddValid(result, textInfo.MacCodePage);
        AddValid(result, textInfo.EBCDICCodePage);

        // Example: ANSI 1251 yields 1200, 1201, 1251 and 65001, the OEM, Mac and EBCDIC values if
        // above 1, and 20866, 21866 and 28595.
        if (_ansiExtraCodePages.TryGetValue(ansi, out var extra))
        {
            foreach (var codePage in extra)
                AddValid(result, codePage);
        }

        // The returned array is in ascending code-page order.
        return result.ToArray();
    }
}
