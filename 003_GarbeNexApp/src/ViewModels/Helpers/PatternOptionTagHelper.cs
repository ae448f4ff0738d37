/*
 * Reads and rewrites pattern option strings, which are runs of bracketed tags: runtime option
 * tags, a [CP_n] code page tag and a BOM flag tag. Each setter first strips every existing tag of
 * its kind and then appends at most one new tag. Repeated calls therefore keep a single copy, and
 * a null or non-positive argument clears the tag. When reading, the BOM and option tags are found
 * in either Japanese or English spelling. When writing, BuildOptString and SetBomFlag use the
 * spelling chosen by the current UI locale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Localization;

namespace GarbeNex.App.ViewModels.Helpers;

/// <summary>
/// パターンのオプション文字列(実行時オプションタグ・コードページ・BOMフラグ)を
/// 読み書きするヘルパー。
/// </summary>
public static class PatternOptionTagHelper
{
    /// <summary>
    /// Opt 文字列に指定タグ(またはその英語表記)が含まれるかを返す。
    /// </summary>
    public static bool ContainsTag(string? raw, string? tag)
    {
        // Null or empty input on either side counts as no match, so the tag mapping is never
        // consulted.
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(tag))
        {
            return false;
        }

        if (raw.Contains(tag, StringComparison.Ordinal))
        {
            return true;
        }

        // The English spelling lets a Japanese tag match a string that stores its English form. If
        // the mapping returns the tag unchanged, the second search is skipped because it would
        // repeat the first.
        string englishTag = OptionTagMapping.ToEnglish(tag);
        return englishTag != tag && raw.Contains(englishTag, StringComparison.Ordinal);
    }

    /// <summary>
    /// 選択中の実行時オプションタグから Opt 文字列を組み立て、
    /// ロケールに応じて和/英タグへ変換して返す。
    /// </summary>
    public static string BuildOptString(IEnumerable<OptionItemViewModel> items)
    {
        bool toEnglish = !UiLocaleHelper.IsJapaneseUiLocale();
        // Unchecked items and header rows are dropped, and the rest are joined in enumeration
        // order with no separator, so checked tags "[A]" and "[B]" give "[A][B]".
        return string.Concat(items
            .Where(i => i.IsChecked && !i.IsHeader)
            .Select(i => toEnglish ? OptionTagMapping.ToEnglish(i.Tag) : i.Tag));
    }

    /// <summary>
    /// Only digit runs match, so text such as "[CP_]" or "[CP_-1]" is neither removed nor
    /// extracted.
    /// </summary>
    private static readonly Regex CodePageRegex = new(@"\[CP_(\d+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Opt 文字列から [CP_####] を除去し、codePage が正の値なら再追加して返す。
    /// </summary>
    public static string SetCodePage(string? raw, int codePage)
    {
        // Every [CP_n] occurrence is removed before the new one is appended, so "x[CP_1][CP_2]"
        // with codePage 3 becomes "x[CP_3]", and with codePage 0 it becomes "x".
        string cleaned = CodePageRegex.Replace(raw ?? "", "");
        return codePage > 0 ? $"{cleaned}[CP_{codePage}]" : cleaned;
    }

    public static int? ExtractCodePage(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        Match m = CodePageRegex.Match(raw);
        // Only the first match is read. A digit run too large for int fails TryParse and yields
        // null instead of throwing.
        return m.Success && int.TryParse(m.Groups[1].Value, out int cp) ? cp : null;
    }

    /// <summary>
    /// 「50220 - shift_jis」のような "コードページ番号 - 名称" の表示ラベルから、
    /// 先頭のコードページ番号だけを切り出して返す。パース失敗時は null。
    /// </summary>
    public static int? ExtractCodePageFromDisplayLabel(string? label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return null;
        }

        // "50220 - shift_jis" のようにハイフンの前までがコードページ番号
        int sep = label.IndexOf(" - ", StringComparison.Ordinal);
        // A value of -1 means the separator is missing, and 0 means the label starts with it,
        // leaving no number; for "50220 - shift_jis", sep is 5 and "50220" is parsed.
        if (sep <= 0)
        {
            return null;
        }

        return int.TryParse(label.AsSpan(0, sep), out int cp) ? cp : null;
    }

    public static string SetBomFlag(string? raw, bool? withBom)
    {
        // BOMフラグタグは和/英どちらの表記も除去し、UI言語に従った表記で書き出す。
        string cleaned = (raw ?? "")
            .Replace("[BOM有]", "")
            .Replace("[BOM無]", "")
            .Replace("[WithBOM]", "")
            .Replace("[NoBOM]", "");
        // The flag tag follows the same locale check as BuildOptString, so "[A][BOM無]" with
        // withBom true under a non-Japanese UI becomes "[A][WithBOM]", while null only strips the
        // tag.
        bool toEnglish = !UiLocaleHelper.IsJapaneseUiLocale();
        string withBomTag = toEnglish ? "[WithBOM]" : "[BOM有]";
        string noBomTag = toEnglish ? "[NoBOM]" : "[BOM無]";
        return withBom == true ? cleaned + withBomTag
             : withBom == false ? cleaned + noBomTag
             : cleaned;
    }

    public static bool? ExtractBomFlag(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // [BOM有]/[WithBOM] はどちらも「BOMあり」を意味する別表記、[BOM無]/[NoBOM] は
        // 「BOMなし」を意味する別表記として、ロケールに関わらず両方を受理する。
        if (raw.Contains("[BOM有]", StringComparison.Ordinal))
        {
            return true;
        }

        if (raw.Contains("[BOM無]", StringComparison.Ordinal))
        {
            return false;
        }

        if (raw.Contains("[WithBOM]", StringComparison.Ordinal))
        {
            return true;
        }

        if (raw.Contains("[NoBOM]", StringComparison.Ordinal))
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// エンコード自動選択で codePage に切り替わったときに既定で設定すべき
    /// [BOM有]/[BOM無] フラグ。
    /// </summary>
    public static bool DefaultBomFlagForCodePage(int codePage) => codePage switch
    {
        1200 or 1201 or 12000 or 12001 => true, // UTF-16 / UTF-32 は通常 BOM あり
        65001 => false,                          // UTF-8 は通常 BOM なし
        _ => false
    };

    /// <summary>
    /// 表示ラベル(例 "65001 - utf_8 - with BOM")に "with BOM" が含まれるかで
    /// BOM の有無を判定する(大文字小文字は区別しない)。
    /// </summary>
    public static bool LabelHasBom(string? label) => !string.IsNullOrEmpty(label) && label.Contains("with BOM", StringComparison.OrdinalIgnoreCase);
}
